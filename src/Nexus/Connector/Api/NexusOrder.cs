/*
 * Records that System.Text.Json fills from the service's order payloads, mapping its snake_case
 * JSON names onto properties. Each order carries its lines, a total in whole cents and optional
 * notes, and the ticket builder prints them.
 */
using System.Text.Json.Serialization;

namespace Nexus.Connector.Api;

/// <summary>An order as the service sends it: what its kitchen ticket prints.</summary>
public sealed record NexusOrder(
    [property: JsonPropertyName("ulid")] string Ulid,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<NexusOrderLine> Lines,
    [property: JsonPropertyName("total_cents")] long TotalCents,
    [property: JsonPropertyName("note")] string? Note = null);

/// <summary>
/// One line of an order; its printed amount is Quantity times UnitPriceCents, so 3 x 250 gives 750
/// cents.
/// </summary>
public sealed record NexusOrderLine(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("quantity")] int Quantity,
    [property: JsonPropertyName("unit_price_cents")] long UnitPriceCents,
    [property: JsonPropertyName("note")] string? Note = null);

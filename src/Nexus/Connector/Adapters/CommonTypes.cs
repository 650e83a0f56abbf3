/*
 * Defines the immutable records that point-of-sale adapters exchange: categories, products with
 * their variants and prices in cents, and the outcomes of submitting an order and testing a
 * connection.
 */
namespace Nexus.Connector.Adapters;

public sealed record PosCategory(string ExternalId, string Name, string? ParentExternalId = null);

public sealed record PosVariant(string ExternalId, string Name, long PriceCents);

public sealed record PosProduct(
    string ExternalId,
    string Name,
    string? CategoryExternalId,
    long PriceCents,
    bool IsAvailable,
    IReadOnlyList<PosVariant> Variants);

public sealed record SubmitOrderResult(bool Supported, bool Ok, string? ExternalOrderId, string? Message)
{
    /// <summary>
    /// Shared result for adapters that cannot write orders, with Supported and Ok both false and no
    /// external order id.
    /// </summary>
    public static readonly SubmitOrderResult NotSupported =
        new(false, false, null, "Écriture des commandes non prise en charge par cet adaptateur.");
}

public sealed record ConnectionTestResult(bool Ok, string Message);

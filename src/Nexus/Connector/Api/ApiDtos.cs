/*
 * Immutable records that mirror the connector API's JSON bodies. Each property's JsonPropertyName
 * fixes its snake_case wire name, so renaming a C# property leaves the JSON unchanged.
 * PendingPrintJobsResponse nests a list of PendingPrintJob, and ApiErrorEnvelope nests an
 * ApiError.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Connector.Api;

public sealed record PendingPrintJobsResponse(
    [property: JsonPropertyName("print_jobs")] IReadOnlyList<PendingPrintJob> PrintJobs);

public sealed record PendingPrintJob(
    [property: JsonPropertyName("ulid")] string Ulid,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("printer_name")] string PrinterName,
    [property: JsonPropertyName("copies")] int Copies,
    [property: JsonPropertyName("order")] NexusOrder Order);

public sealed record ConnectorErrorReport(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("occurred_at")] string OccurredAt);

public sealed record TokenRotationResponse([property: JsonPropertyName("token")] string Token);

/// <summary>
/// Details is optional and defaults to null. JsonElement keeps each detail value in its raw JSON
/// form, whatever its type.
/// </summary>
public sealed record ApiError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("details")] Dictionary<string, JsonElement>? Details = null);

public sealed record ApiErrorEnvelope([property: JsonPropertyName("error")] ApiError Error);

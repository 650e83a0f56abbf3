/*
 * Record types for the heartbeat exchange and printer descriptions, each property tied by
 * JsonPropertyName to a snake_case JSON key so System.Text.Json serializes and deserializes it
 * under that name. HeartbeatRequest nests a list of PrinterReport entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Nexus.Connector.Api;

/// <summary>
/// Detail defaults to null, so a printer can be reported with only a name and a status.
/// </summary>
public sealed record PrinterReport(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("detail")] string? Detail = null
);

public sealed record PrinterInventoryItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("connection")] string Connection,
    [property: JsonPropertyName("paper_width_mm")] int PaperWidthMm,
    [property: JsonPropertyName("is_default")] bool IsDefault,
    [property: JsonPropertyName("supports_status_feedback")] bool SupportsStatusFeedback,
    [property: JsonPropertyName("status")] string Status
);

/// <summary>
/// Clock is a plain string, so its format depends entirely on the code that fills it.
/// </summary>
public sealed record HeartbeatRequest(
    [property: JsonPropertyName("connector_version")] string ConnectorVersion,
    [property: JsonPropertyName("local_queue_depth")] int LocalQueueDepth,
    [property: JsonPropertyName("clock")] string Clock,
    [property: JsonPropertyName("pos")] Dictionary<string, string> Pos,
    [property: JsonPropertyName("printers")] IReadOnlyList<PrinterReport> Printers
);

/// <summary>
/// PosAssignment defaults to null, so a payload without pos_assignment still deserializes.
/// </summary>
public sealed record HeartbeatResponse(
    [property: JsonPropertyName("server_time")] string ServerTime,
    [property: JsonPropertyName("store_status")] StoreStatus StoreStatus,
    [property: JsonPropertyName("pending_orders")] int PendingOrders,
    [property: JsonPropertyName("pending_print_jobs")] int PendingPrintJobs,
    [property: JsonPropertyName("pos_assignment")] PosAssignment? PosAssignment = null
);

/*
 * Request and response records for reporting one print attempt's outcome, with JsonPropertyName
 * setting each snake_case field name. All status values travel as plain strings.
 */
using System.Text.Json.Serialization;

namespace Nexus.Connector.Api;

public sealed record PrintResultRequest(
    [property: JsonPropertyName("attempt_id")] string AttemptId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("printer_name")] string PrinterName,
    [property: JsonPropertyName("error_code")] string ErrorCode,
    [property: JsonPropertyName("error_message")] string ErrorMessage,
    [property: JsonPropertyName("occurred_at")] string OccurredAt,
    [property: JsonPropertyName("retrying")] bool Retrying);

public sealed record PrintResultResponse(
    [property: JsonPropertyName("print_job_status")] string PrintJobStatus,
    [property: JsonPropertyName("order_status")] string OrderStatus,
    [property: JsonPropertyName("action")] string Action);

/*
 * Each public method names an HTTP method, a path and an optional body and hands them to
 * SendAsync, which adds the bearer token when one is set, serializes the body as JSON and
 * deserializes the reply. Methods returning a plain Task parse the reply as a JsonElement and
 * discard it. A failed status always ends in an HttpRequestException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Nexus.Connector.Api;

/// <summary>
/// Every call the connector makes to the Nexus service, under api/connector/v1/ of the server.
/// Error replies carry an <see cref="ApiErrorEnvelope"/>, whose message becomes the exception's.
/// </summary>
public sealed class NexusApiClient
{
    /// <summary>
    /// Relative to the HttpClient's base address, which must end with a slash for this prefix to be
    /// appended rather than replace its last segment.
    /// </summary>
    private const string Prefix = "api/connector/v1/";
    /// <summary>
    /// Web defaults write camelCase property names and read names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public NexusApiClient(HttpClient http) => _http = http;

    /// <summary>The installation's token, sent once the PC is paired.</summary>
    public string? Token { get; set; }

    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken ct = default) =>
        SendAsync<ActivationResponse>(HttpMethod.Post, "activate", request, ct);

    public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default) =>
        SendAsync<HeartbeatResponse>(HttpMethod.Post, "heartbeat", request, ct);

    public Task<PendingOrdersResponse> GetPendingOrdersAsync(CancellationToken ct = default) =>
        SendAsync<PendingOrdersResponse>(HttpMethod.Get, "orders/pending", null, ct);

    public Task AcknowledgeOrderAsync(string orderUlid, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"orders/{orderUlid}/ack", null, ct);

    public Task MarkReadyAsync(string orderUlid, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"orders/{orderUlid}/ready", null, ct);

    public Task<PendingPrintJobsResponse> GetPendingPrintJobsAsync(CancellationToken ct = default) =>
        SendAsync<PendingPrintJobsResponse>(HttpMethod.Get, "print-jobs/pending", null, ct);

    public Task<PrintResultResponse> ReportPrintResultAsync(string jobUlid, PrintResultRequest request, CancellationToken ct = default) =>
        SendAsync<PrintResultResponse>(HttpMethod.Post, $"print-jobs/{jobUlid}/result", request, ct);

    /// <summary>
    /// Wrapped so the body is an object with a printers array, not a bare array.
    /// </summary>
    public Task SendPrintersAsync(IReadOnlyList<PrinterInventoryItem> printers, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "printers", new { printers }, ct);

    public Task SendCatalogAsync(object catalog, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "catalog", catalog, ct);

    public Task SendDiscoveryReportAsync(object report, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "discovery", report, ct);

    public Task ReportErrorAsync(ConnectorErrorReport report, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "errors", report, ct);

    public Task<TokenRotationResponse> RotateTokenAsync(CancellationToken ct = default) =>
        SendAsync<TokenRotationResponse>(HttpMethod.Post, "token/rotate", null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Prefix + path);
        // Token is read on each send, so setting it affects the next call; a null token sends no
        // Authorization header.
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so an error reply's envelope can be parsed.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ApiErrorEnvelope? envelope = null;
            // A body that is not JSON is ignored, and the status code and reason phrase become the
            // message.
            try { envelope = JsonSerializer.Deserialize<ApiErrorEnvelope>(text, Json); }
            catch (JsonException) { }
            throw new HttpRequestException(envelope?.Error?.Message ?? $"Nexus a répondu {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        // An empty success body is parsed as {} so calls that expect no content still yield a
        // value.
        return JsonSerializer.Deserialize<T>(string.IsNullOrEmpty(text) ? "{}" : text, Json)!;
    }
}

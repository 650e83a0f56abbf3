/*
 * Settings record whose interval fields hold whole seconds, read from JSON keys ending in _s.
 */
using System.Text.Json.Serialization;
namespace Nexus.Connector.Api;

public sealed record ConnectorConfig(
    [property: JsonPropertyName("heartbeat_interval_s")] int HeartbeatIntervalSeconds,
    [property: JsonPropertyName("poll_interval_s")] int PollIntervalSeconds,
    [property: JsonPropertyName("channel")] string Channel
);

/*
 * Positional records that System.Text.Json maps to and from the snake_case JSON of an activation
 * exchange: a request carrying a code and details of this machine and connector, and a response
 * nesting installation, store, token and configuration.
 */
using System.Text.Json.Serialization;

namespace Nexus.Connector.Api;

/// <summary>
/// The property target puts each JsonPropertyName on the generated property, where the serializer
/// reads it.
/// </summary>
public sealed record ActivationRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("installation_uuid")] string InstallationUuid,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("connector_version")] string ConnectorVersion);

/// <summary>
/// Installation nests the store records declared below.
/// </summary>
public sealed record ActivationResponse(
    [property: JsonPropertyName("installation")] InstallationInfo Installation,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("config")] ConnectorConfig Config);

public sealed record InstallationInfo(
    [property: JsonPropertyName("ulid")] string Ulid,
    [property: JsonPropertyName("store")] StoreInfo Store);

public sealed record StoreInfo(
    [property: JsonPropertyName("ulid")] string Ulid,
    [property: JsonPropertyName("name")] string Name);

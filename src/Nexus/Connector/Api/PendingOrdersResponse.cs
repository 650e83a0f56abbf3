namespace Nexus.Connector.Api;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Wire shape of `GET /orders/pending`.</summary>
public sealed record PendingOrdersResponse(
    [property: JsonPropertyName("orders")]
    IReadOnlyList<NexusOrder> Orders);

namespace Nexus.Connector.Api;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Brain derived `StoreStatus.status`.</summary>
public sealed record StoreStatus(
    [property: JsonPropertyName("can_order_now")]
    bool CanOrderNow,
    [property: JsonPropertyName("display_state")]
    string DisplayState,
    [property: JsonPropertyName("reasons")]
    IReadOnlyList<string> Reasons);

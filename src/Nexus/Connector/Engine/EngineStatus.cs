/*
 * Immutable value-equal record bundling engine activation, store identity, connectivity,
 * heartbeat, store status, local queue depth and last error.
 */
using Nexus.Connector.Api;

namespace Nexus.Connector.Engine;

public sealed record EngineStatus(
    bool Activated,
    string StoreName,
    bool Online,
    DateTimeOffset? LastHeartbeat,
    StoreStatus StoreStatus,
    int LocalQueueDepth,
    string LastError);

using Nexus.Connector.Api;

namespace Nexus.Connector.Adapters;

[Flags]
public enum PosCapability { None = 0, ReadCatalog = 1, WriteOrders = 2 }

public sealed record PosDetectionResult(bool Detected, string? SoftwareName, string? Version, string Message);

/// <summary>Source of the till's catalogue (and, where the till allows it, a place to write orders).</summary>
public interface IPosAdapter
{
    string Code { get; }
    PosCapability Capabilities { get; }
    Task<PosDetectionResult> DetectSoftwareAsync(CancellationToken ct);
    Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct);
    Task<IReadOnlyList<PosCategory>> GetCategoriesAsync(CancellationToken ct);
    Task<IReadOnlyList<PosProduct>> GetProductsAsync(CancellationToken ct);
    Task<SubmitOrderResult> SubmitOrderAsync(NexusOrder order, CancellationToken ct);
}

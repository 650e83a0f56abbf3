/*
 * Provides the fallback adapter used when no catalog source is configured or one cannot be loaded.
 * It declares no capabilities, detects no software, returns empty category and product lists, and
 * answers every order with the shared NotSupported result. All results are already-completed
 * tasks, and the cancellation tokens are ignored.
 */
using Nexus.Connector.Api;

namespace Nexus.Connector.Adapters;

/// <summary>
/// Logiciel de caisse inconnu / absent : rien à détecter ni à synchroniser.
/// Ne casse rien.
/// </summary>
public sealed class StandaloneAdapter : IPosAdapter
{
    public string Code => "standalone";

    public PosCapability Capabilities => PosCapability.None;

    public Task<PosDetectionResult> DetectSoftwareAsync(CancellationToken ct) =>
        Task.FromResult(new PosDetectionResult(false, null, null,
            "Mode autonome : aucun logiciel de caisse requis."));

    /// <summary>
    /// Reports success, since there is nothing to connect to in this mode.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct) =>
        Task.FromResult(new ConnectionTestResult(true, "Mode autonome."));

    public Task<IReadOnlyList<PosCategory>> GetCategoriesAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<PosCategory>>(Array.Empty<PosCategory>());

    public Task<IReadOnlyList<PosProduct>> GetProductsAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<PosProduct>>(Array.Empty<PosProduct>());

    public Task<SubmitOrderResult> SubmitOrderAsync(NexusOrder order, CancellationToken ct) =>
        Task.FromResult(SubmitOrderResult.NotSupported);
}

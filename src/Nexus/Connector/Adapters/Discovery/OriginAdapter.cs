/*
 * Delegates each catalogue call to a DatabaseAdapter built afresh for that call. Server origins
 * are read directly; a file origin is copied to the shadow directory whenever the copy is missing
 * or differs in length or last write time, and the copy takes the original's write time so later
 * comparisons match until the till writes again.
 */
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Api;

namespace Nexus.Connector.Adapters.Discovery;

/// <summary>
/// Reads a found or assigned origin through <see cref="DatabaseAdapter"/>. The till may hold its
/// file open, so a file origin is copied into the shadow directory whenever the original has
/// changed, and the copy is read.
/// </summary>
public sealed class OriginAdapter : IPosAdapter
{
    private readonly CatalogMapping _mapping;
    private readonly string _shadowDirectory;

    public OriginAdapter(PosOrigin origin, CatalogMapping mapping, string shadowDirectory)
    {
        Origin = origin;
        _mapping = mapping;
        _shadowDirectory = shadowDirectory;
    }

    public PosOrigin Origin { get; }
    public string Code => "origin";
    public PosCapability Capabilities => PosCapability.ReadCatalog;

    public Task<PosDetectionResult> DetectSoftwareAsync(CancellationToken ct) =>
        Task.FromResult(new PosDetectionResult(!Origin.IsFile || File.Exists(Origin.Location), Origin.Kind.ToString(), null, Origin.Describe()));

    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct)
    {
        // Only I/O and access errors, such as those of the copy, become a failed test; other
        // exceptions propagate.
        try { return await Inner().TestConnectionAsync(ct); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new ConnectionTestResult(false, ex.Message); }
    }

    public Task<IReadOnlyList<PosCategory>> GetCategoriesAsync(CancellationToken ct) => Inner().GetCategoriesAsync(ct);
    public Task<IReadOnlyList<PosProduct>> GetProductsAsync(CancellationToken ct) => Inner().GetProductsAsync(ct);
    public Task<SubmitOrderResult> SubmitOrderAsync(NexusOrder order, CancellationToken ct) => Task.FromResult(SubmitOrderResult.NotSupported);

    private DatabaseAdapter Inner()
    {
        if (!Origin.IsFile) return new DatabaseAdapter(Origin.Source(), _mapping);
        var original = new FileInfo(Origin.Location);
        var copy = new FileInfo(Path.Combine(_shadowDirectory, original.Name));
        if (!copy.Exists || copy.Length != original.Length || copy.LastWriteTimeUtc != original.LastWriteTimeUtc)
        {
            Directory.CreateDirectory(_shadowDirectory);
            // ReadWrite sharing lets the file be copied while the till keeps it open for writing.
            using (var from = new FileStream(original.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var to = File.Create(copy.FullName)) from.CopyTo(to);
            // Without this stamp the copy would keep its own write time and be redone on every
            // call.
            File.SetLastWriteTimeUtc(copy.FullName, original.LastWriteTimeUtc);
        }
        return new DatabaseAdapter(Origin.Source(copy.FullName), _mapping);
    }
}

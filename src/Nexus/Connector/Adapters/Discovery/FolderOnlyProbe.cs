namespace Nexus.Connector.Adapters.Discovery;

public sealed record InstalledSoftware(string Name, string? Publisher, string? Version, string? InstallLocation);

/// <summary>
/// Sonde sans registre : dossiers seulement.
/// N'apporte aucune donnée sur les logiciels installés ni sur les instances SQL.
/// </summary>
public sealed class FolderOnlyProbe : ISystemProbe
{
    private readonly string[] roots;
    public FolderOnlyProbe(params string[] roots) => this.roots = roots;

    /// <summary>
    /// Always empty, so detection can only rely on the search roots given to the constructor.
    /// </summary>
    public IReadOnlyList<InstalledSoftware> InstalledSoftware() => Array.Empty<InstalledSoftware>();
    public IReadOnlyList<string> SqlServerInstances() => Array.Empty<string>();
    public IEnumerable<string> SearchRoots() => roots;
}

namespace Nexus.Connector.Adapters.Discovery;

/// <summary>What this PC says of itself for the automatic search of the catalogue.</summary>
public interface ISystemProbe
{
    IReadOnlyList<InstalledSoftware> InstalledSoftware();
    IReadOnlyList<string> SqlServerInstances();
    IEnumerable<string> SearchRoots();
}

using Microsoft.Win32;
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Adapters.Discovery;

namespace Nexus.Connector.Windows;

/// <summary>What the registry says of this PC: installed software, SQL Server instances, and where tills keep their data.</summary>
public sealed class WindowsSystemProbe : ISystemProbe
{
    private static readonly string[] UninstallKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

    public IReadOnlyList<InstalledSoftware> InstalledSoftware() =>
        UninstallKeys.SelectMany(path =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key is null ? Array.Empty<InstalledSoftware>() : key.GetSubKeyNames().Select(name =>
            {
                using var entry = key.OpenSubKey(name);
                return entry?.GetValue("DisplayName") is string display
                    ? new InstalledSoftware(display, entry.GetValue("Publisher") as string, entry.GetValue("DisplayVersion") as string,
                        entry.GetValue("InstallLocation") as string)
                    : null;
            }).OfType<InstalledSoftware>().ToArray();
        }).ToList();

    /// <summary>"." for the default instance, ".\NAME" for a named one.</summary>
    public IReadOnlyList<string> SqlServerInstances()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        return key?.GetValueNames().Select(name => name == "MSSQLSERVER" ? "." : @".\" + name).ToList() ?? new List<string>();
    }

    /// <summary>The usual data folders, and the install folders of the software found.</summary>
    public IEnumerable<string> SearchRoots() =>
        DatabaseDiscovery.DefaultWindowsRoots()
            .Concat(InstalledSoftware().Select(s => s.InstallLocation).OfType<string>().Where(Directory.Exists))
            .Distinct(StringComparer.OrdinalIgnoreCase);
}

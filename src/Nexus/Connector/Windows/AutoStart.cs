/*
 * Turns launch at logon on or off by writing or deleting a value under the current user's Run key.
 * The value starts the current executable with --minimized. IsEnabled checks for a string value.
 */
using Microsoft.Win32;

namespace Nexus.Connector.Windows;

/// <summary>Démarrage automatique via la clé Run (CurrentUser, aucune élévation requise).</summary>
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "NexusConnector";

    public static bool IsEnabled
    {
        // A missing key yields null, so IsEnabled reads false.
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(Name) is string; }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so spaces in it survive.
        if (enabled) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --minimized");
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }
}

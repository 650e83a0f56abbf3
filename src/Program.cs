/*
 * Entry point. It sets visual styles, text rendering and per-monitor DPI awareness, then runs the
 * message loop on a ConnectorHost. It passes whether --minimized was given, the flag that
 * AutoStart writes.
 */
using Nexus.Connector.Windows;

/// <summary>
/// Initialisation de l'application (style moderne, DPI).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, otherwise WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new ConnectorHost(args.Contains("--minimized")));
    }
}

using Nexus.Connector.Windows;

/// <summary>
/// Initialisation de l'application (style moderne, DPI).
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first form is created, because SetCompatibleTextRenderingDefault throws
    /// once any window exists.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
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

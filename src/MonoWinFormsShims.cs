namespace System.Windows.Forms;

/// <summary>
/// What newer WinForms has and net48 and Mono's WinForms lack, so the lines that use it stand as
/// written: DPI mode has no effect there, and the placeholder is kept as the box's accessible
/// description.
/// </summary>
internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class MonoWinFormsShims
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? "";
            set => box.AccessibleDescription = value;
        }
    }
}

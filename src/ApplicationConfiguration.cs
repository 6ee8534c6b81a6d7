namespace VelteDor.Launcher;

/// <summary>
/// Visual styles, text rendering and DPI mode for the application, set once before the first form.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These have to run before any form or control is created, since Windows Forms reads them
        // at handle creation.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor scaling, so windows re-layout when dragged between screens with different
        // DPI.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

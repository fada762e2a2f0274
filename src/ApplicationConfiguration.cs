internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(defaultValue: false);
        // The DPI mode (PerMonitorV2) is set in App.config, the .NET Framework form of SetHighDpiMode.
    }
}

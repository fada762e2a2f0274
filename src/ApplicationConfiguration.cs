internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(defaultValue: false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

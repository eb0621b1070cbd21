/// <summary>
/// Sets process-wide WinForms defaults: visual styles, GDI-based text rendering by default, and
/// per-monitor V2 DPI awareness.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Visual styles and text rendering must be set before any window or message box is
        // created, or the default rendering stays in effect.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}

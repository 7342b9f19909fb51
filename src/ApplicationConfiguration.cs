namespace NorraRo.Soforthilfe;

// What the Windows Forms SDK generates for .NET 6 and later, written out for net48.
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

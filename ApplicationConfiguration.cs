// What the .NET Windows Forms SDK generates for a program's ApplicationConfiguration.Initialize();
// net48 has no such generator.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

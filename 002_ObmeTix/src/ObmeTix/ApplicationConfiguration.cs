namespace ObmeTix;

/// <summary>
/// The start-up settings the .NET WinForms template generates; net48 has no generator for them.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

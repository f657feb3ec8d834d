using System.Windows.Forms;

namespace IxdeTec;

/// <summary>
/// What the generated ApplicationConfiguration of .NET 6+ does, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

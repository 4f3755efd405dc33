using System.Windows.Forms;

namespace PTPCheck;

/// <summary>
/// The start-up settings that Program applies before the first window, in the form net48 has them.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/*
 * Windows Forms members of later .NET versions that the files call and net48 lacks. On net48 they
 * have no effect: SetHighDpiMode changes nothing and reports false, and PlaceholderText shows no
 * text and reads back empty.
 */
namespace System.Windows.Forms;

internal enum HighDpiMode { PerMonitorV2 }

internal static class WindowsFormsCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox textBox)
    {
        public string PlaceholderText { get => string.Empty; set { } }
    }
}

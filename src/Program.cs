/*
 * The start: sets the process defaults, initialises the native decoder, runs the main window and
 * shuts the decoder down once it closes.
 */
namespace NeuroCacheViewer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        OpenJpeg.Initialize();
        Application.Run(new MainForm());
        OpenJpeg.Shutdown();
    }
}

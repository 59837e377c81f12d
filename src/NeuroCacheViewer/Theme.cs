/*
 * Gives a window the dark frame that goes with the colours the forms set. Once the handle exists,
 * Windows is asked for the immersive dark title bar through DWM; elsewhere nothing is done.
 */
using System.Runtime.InteropServices;

namespace NeuroCacheViewer;

internal static class Theme
{
    private const int DwmUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static void Apply(Form form)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        form.HandleCreated += (_, _) =>
        {
            int enabled = 1;
            DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkMode, ref enabled, sizeof(int));
        };
    }
}

using System.Runtime.InteropServices;

namespace RemoteDesk.App.Native.Dpi;

public static class DpiAwarenessHelper
{
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// The monitor's effective DPI over 96, so 144 DPI gives 1.5. Returns 1.0 when the DPI cannot
    /// be read, including on systems without shcore (before Windows 8.1).
    /// </summary>
    public static double GetMonitorScaleFactor(IntPtr hMonitor)
    {
        try
        {
            if (GetDpiForMonitor(hMonitor, MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0)
            {
                return dpiX / 96.0;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return 1.0;
    }
}

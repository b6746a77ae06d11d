/*
 * Builds the monitor list and the virtual-screen rectangle from Win32 display queries, returning
 * fixed fallbacks off Windows or when the queries report nothing. EnumerateMonitors collects raw
 * entries in a callback, then sorts and indexes them so that a monitor flagged primary gets index
 * 0. GetVirtualScreenBounds reads the virtual-screen metrics and falls back to the primary screen
 * size.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RemoteDesk.App.Native.Dpi;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.Protocol.Messages;
using RECT = RemoteDesk.App.Native.Interop.RECT;

namespace RemoteDesk.App.Native.Capture;

public static class MonitorEnumerator
{
    public static IReadOnlyList<MonitorDescriptor> EnumerateMonitors()
    {
        // Off Windows no display API is called, so callers get zero monitors rather than a
        // fallback entry.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<MonitorDescriptor>();
        }

        var rawList = new List<(RECT Bounds, string Device, bool IsPrimary, double Scale)>(4);
        User32Interop.MonitorEnumProc proc = (IntPtr hMonitor, IntPtr _, ref RECT rcMonitor, IntPtr _) =>
        {
            MONITORINFOEXW info = new() { cbSize = Marshal.SizeOf<MONITORINFOEXW>() };
            // Entries whose info cannot be read fall to the else branch, which keeps a non-empty
            // callback rectangle with scale 1.0 and a generated name.
            if (User32Interop.GetMonitorInfoW(hMonitor, ref info) && info.rcMonitor.Width > 0 && info.rcMonitor.Height > 0)
            {
                bool isPrimary = (info.dwFlags & User32Interop.MONITORINFOF_PRIMARY) != 0;
                double scale = DpiAwarenessHelper.GetMonitorScaleFactor(hMonitor);
                // The fallback name counts accepted entries, so the third accepted monitor with a
                // blank device name becomes DISPLAY3.
                string device = string.IsNullOrWhiteSpace(info.szDevice) ? $"DISPLAY{rawList.Count + 1}" : info.szDevice.TrimEnd('\0');
                rawList.Add((info.rcMonitor, device, isPrimary, scale));
            }
            else if (rcMonitor.Width > 0 && rcMonitor.Height > 0)
            {
                // Without monitor info the primary flag is guessed: only the first accepted entry
                // is marked primary.
                rawList.Add((rcMonitor, $"DISPLAY{rawList.Count + 1}", rawList.Count == 0, 1.0));
            }

            // Returning true lets the enumeration continue over the remaining monitors.
            return true;
        };

        User32Interop.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
        // When nothing was accepted, one primary entry at the origin is built from the primary
        // screen metrics, at least 1x1.
        if (rawList.Count == 0)
        {
            int width = Math.Max(1, User32Interop.GetSystemMetrics(User32Interop.SM_CXSCREEN));
            int height = Math.Max(1, User32Interop.GetSystemMetrics(User32Interop.SM_CYSCREEN));
            return [new MonitorDescriptor(0, @"\\.\DISPLAY1", $"Display 1 ({width}x{height})", 0, 0, width, height, true, 1.0)];
        }

        // Primary first, then by left edge, then by top edge; for example a primary at (0,0)
        // precedes a monitor at (-1920,0), which precedes one at (1920,0).
        rawList.Sort((a, b) =>
        {
            if (a.IsPrimary != b.IsPrimary) return a.IsPrimary ? -1 : 1;
            int cmpX = a.Bounds.Left.CompareTo(b.Bounds.Left);
            return cmpX == 0 ? a.Bounds.Top.CompareTo(b.Bounds.Top) : cmpX;
        });

        MonitorDescriptor[] descriptors = new MonitorDescriptor[rawList.Count];
        // Index and label number follow the sorted order, not the enumeration order.
        for (int i = 0; i < rawList.Count; i++)
        {
            var item = rawList[i];
            RECT bounds = item.Bounds;
            string suffix = item.IsPrimary ? " [Primary]" : string.Empty;
            string label = $"Display {i + 1} ({bounds.Width}x{bounds.Height}){suffix}";
            descriptors[i] = new MonitorDescriptor(
                Index: i,
                DeviceName: item.Device,
                FriendlyName: label,
                Left: bounds.Left,
                Top: bounds.Top,
                Width: bounds.Width,
                Height: bounds.Height,
                IsPrimary: item.IsPrimary,
                ScaleFactor: item.Scale);
        }

        return descriptors;
    }

    public static PixelRect GetVirtualScreenBounds()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new PixelRect(0, 0, 1920, 1080);
        }

        int left = User32Interop.GetSystemMetrics(User32Interop.SM_XVIRTUALSCREEN);
        int top = User32Interop.GetSystemMetrics(User32Interop.SM_YVIRTUALSCREEN);
        int width = User32Interop.GetSystemMetrics(User32Interop.SM_CXVIRTUALSCREEN);
        int height = User32Interop.GetSystemMetrics(User32Interop.SM_CYVIRTUALSCREEN);

        // A non-positive virtual size falls back to the primary screen size at the origin, clamped
        // to at least 1.
        if (width <= 0 || height <= 0)
        {
            width = Math.Max(1, User32Interop.GetSystemMetrics(User32Interop.SM_CXSCREEN));
            height = Math.Max(1, User32Interop.GetSystemMetrics(User32Interop.SM_CYSCREEN));
            left = 0;
            top = 0;
        }

        return new PixelRect(left, top, width, height);
    }
}

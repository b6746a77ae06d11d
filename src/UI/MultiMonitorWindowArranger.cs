using System.Runtime.InteropServices;
using System.Windows;
using RemoteDesk.App.Native.Dpi;
using RemoteDesk.App.Native.Interop;
using RECT = RemoteDesk.App.Native.Interop.RECT;

namespace RemoteDesk.App.UI;

/// <summary>
/// Where one remote monitor's window goes, in WPF units. FillsWorkArea marks a window that has a
/// local monitor to itself and is maximized there.
/// </summary>
public readonly record struct RemoteWindowPlacement(
    int RemoteMonitorIndex,
    int LocalIndex,
    double DipLeft,
    double DipTop,
    double DipWidth,
    double DipHeight,
    bool FillsWorkArea);

/// <summary>
/// Lays out one window per remote monitor over the local monitors' work areas (split view).
/// </summary>
public static class MultiMonitorWindowArranger
{
    /// <summary>
    /// The local monitors' work areas, the primary first and the rest left to right (as the
    /// capture side orders monitors). Empty off Windows.
    /// </summary>
    public static IReadOnlyList<LocalMonitorWorkArea> QueryLocalMonitorWorkAreas()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<LocalMonitorWorkArea>();
        }

        var raw = new List<(RECT Work, bool IsPrimary, double Scale)>(4);
        User32Interop.MonitorEnumProc proc = (IntPtr hMonitor, IntPtr _, ref RECT _, IntPtr _) =>
        {
            MONITORINFOEXW info = new() { cbSize = Marshal.SizeOf<MONITORINFOEXW>() };
            if (User32Interop.GetMonitorInfoW(hMonitor, ref info) && info.rcWork.Width > 0 && info.rcWork.Height > 0)
            {
                raw.Add((info.rcWork, (info.dwFlags & User32Interop.MONITORINFOF_PRIMARY) != 0, DpiAwarenessHelper.GetMonitorScaleFactor(hMonitor)));
            }

            return true;
        };

        User32Interop.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
        raw.Sort((a, b) =>
        {
            if (a.IsPrimary != b.IsPrimary) return a.IsPrimary ? -1 : 1;
            int cmpX = a.Work.Left.CompareTo(b.Work.Left);
            return cmpX == 0 ? a.Work.Top.CompareTo(b.Work.Top) : cmpX;
        });

        var areas = new LocalMonitorWorkArea[raw.Count];
        for (int i = 0; i < raw.Count; i++)
        {
            RECT work = raw[i].Work;
            areas[i] = new LocalMonitorWorkArea(i, work.Left, work.Top, work.Width, work.Height, raw[i].Scale, raw[i].IsPrimary);
        }

        return areas;
    }

    /// <summary>
    /// One placement per remote index, in order. Remote monitor i goes to local monitor
    /// i mod localCount; a local monitor that takes several windows is split into equal columns.
    /// No local monitor gives no placement.
    /// </summary>
    public static IReadOnlyList<RemoteWindowPlacement> ComputeMatrixPlacements(IReadOnlyList<LocalMonitorWorkArea> localAreas, int[] remoteIndices)
    {
        if (localAreas is null || localAreas.Count == 0 || remoteIndices is null || remoteIndices.Length == 0)
        {
            return Array.Empty<RemoteWindowPlacement>();
        }

        int localCount = localAreas.Count;
        var placements = new RemoteWindowPlacement[remoteIndices.Length];
        for (int i = 0; i < remoteIndices.Length; i++)
        {
            LocalMonitorWorkArea area = localAreas[i % localCount];
            // Windows sharing this local monitor: those whose position has the same remainder.
            int sharing = (remoteIndices.Length - 1 - (i % localCount)) / localCount + 1;
            int column = i / localCount;
            double columnWidth = area.DipWidth / sharing;
            placements[i] = new RemoteWindowPlacement(
                remoteIndices[i],
                area.LocalIndex,
                area.DipLeft + column * columnWidth,
                area.DipTop,
                columnWidth,
                area.DipHeight,
                sharing == 1);
        }

        return placements;
    }

    /// <summary>
    /// Moves the window to the placement; a shown window that has its local monitor to itself is
    /// then maximized there (hence the second call after Show).
    /// </summary>
    public static void ApplyPlacementToWindow(Window window, in RemoteWindowPlacement placement)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = WindowState.Normal;
        window.Left = placement.DipLeft;
        window.Top = placement.DipTop;
        window.Width = placement.DipWidth;
        window.Height = placement.DipHeight;
        if (placement.FillsWorkArea && window.IsVisible)
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    public static string FormatMatrixButtonLabel(int localCount, int remoteCount, bool isSplit)
    {
        if (isSplit)
        {
            return "Gộp về 1 cửa sổ";
        }

        return localCount >= remoteCount
            ? $"Tách {remoteCount} màn hình ra {remoteCount} cửa sổ"
            : $"Tách {remoteCount} màn hình (trên {localCount} màn hình máy bạn)";
    }
}

/*
 * Describes how an attempt to start an elevated process ended, with the started process or an
 * error message when one is available.
 */
using System.Diagnostics;

namespace RemoteDesk.App.SystemServices.Elevation;

public enum ElevationLaunchStatus
{
    ElevatedProcessStarted,
    Started = ElevatedProcessStarted,
    LocalUacPromptStarted,
    UacDeclined,
    CancelledByUser = UacDeclined,
    PlatformUnsupported,
    Failed,
}

public sealed record ElevationLaunchResult(ElevationLaunchStatus Status, Process? Process = null, string? ErrorMessage = null);

using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Elevation;

/// <summary>
/// This process's privilege and the UAC relaunch of the service settings dialog.
/// </summary>
public interface IElevationCoordinator
{
    bool IsCurrentProcessElevated { get; }

    PrivilegeLevel GetCurrentProcessPrivilege();

    Task<int?> RunElevatedServiceConfigDialogAsync(ServiceConfigLaunchOptions options, CancellationToken ct);
}

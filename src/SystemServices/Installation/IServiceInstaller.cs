namespace RemoteDesk.App.SystemServices.Installation;

public enum ServiceInstallState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
}

/// <summary>
/// Installs, starts, removes and queries the background service.
/// </summary>
public interface IServiceInstaller
{
    ServiceInstallState QueryServiceState();

    Task InstallAndStartAsync(ServiceInstallSeed seed, CancellationToken ct = default);

    Task StopAndUninstallAsync(CancellationToken ct = default);
}

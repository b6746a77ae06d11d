/*
 * Installs, queries and removes a Windows service that runs the app's own executable with
 * --service as LocalSystem. InstallAndStartAsync saves the seed, adjusts the SAS policy, stops any
 * running instance, copies the binary and its companions into Program Files\RemoteDesk, creates or
 * rewrites the SCM entry, sets the description and restart-on-failure actions, starts the service
 * and polls until it runs. StopAndUninstallAsync first asks the running supervisor over the
 * control pipe to wind down, then stops and deletes the entry and removes the installed exe. Each
 * SCM handle is closed in a finally, service handles before the manager handle, and starting and
 * stopping share one 200 ms polling helper.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.App.SystemServices.Configuration;
using RemoteDesk.App.SystemServices.Ipc;

namespace RemoteDesk.App.SystemServices.Installation;

/// <summary>
/// Values handed to ServiceConfigStore.SaveSeed at the start of InstallAndStartAsync, so they are
/// written before any SCM call is made.
/// </summary>
public sealed record ServiceInstallSeed(
    string DeviceId,
    string DeviceSecret,
    string ServerUrl,
    string UnattendedPasswordVerifierHex);

/// <summary>
/// Registers the SYSTEM background service, writes seed configuration, and installs the SCM service.
/// The installer keeps the SCM registration narrow: <c>--service</c> in Program Files, no account
/// dependencies, automatic start.
/// </summary>
[SuppressMessage("Microsoft.Interoperability", "CA1416:Platform compatibility", Justification = "Windows-only SCM registration; installer is invoked from Windows UI.")]
public sealed class ScmServiceInstaller : IServiceInstaller
{
    /// <summary>
    /// Every SCM open, create and delete in this class looks the service up by this name, so
    /// changing it leaves an entry registered under the old name unreachable from here.
    /// </summary>
    public const string ServiceName = "RemoteDeskService";
    public const string ServiceDisplayName = "RemoteDesk Background Service";
    /// <summary>
    /// Applied through ChangeServiceConfig2W after each create or rewrite, since the CreateServiceW
    /// and ChangeServiceConfigW calls below pass no description.
    /// </summary>
    private const string ServiceDescriptionText = "Provides unattended remote support and Windows desktop session management for RemoteDesk.";

    /// <summary>
    /// Receives the seed in InstallAndStartAsync; the public constructor builds one from a null
    /// argument, while the internal constructor accepts a store from the caller.
    /// </summary>
    private readonly ServiceConfigStore _configStore;

    public ScmServiceInstaller()
        : this(new ServiceConfigStore(null))
    {
    }

    internal ScmServiceInstaller(ServiceConfigStore configStore)
    {
        _configStore = configStore;
    }

    /// <summary>
    /// Uses the least access that works: connect-only on the manager and query-status on the
    /// service. Running off Windows, a manager that cannot be opened, and a service that is missing
    /// or cannot be opened all read as NotInstalled.
    /// </summary>
    public ServiceInstallState QueryServiceState()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ServiceInstallState.NotInstalled;
        }

        var scm = Advapi32Kernel32WtsInterop.OpenSCManagerW(null, null, Advapi32Kernel32WtsInterop.SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
        {
            return ServiceInstallState.NotInstalled;
        }

        try
        {
            var service = Advapi32Kernel32WtsInterop.OpenServiceW(scm, ServiceName, Advapi32Kernel32WtsInterop.SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero)
            {
                return ServiceInstallState.NotInstalled;
            }

            try
            {
                // The buffer size passed must match the marshalled SERVICE_STATUS_PROCESS, or the
                // query fails.
                var size = (uint)Marshal.SizeOf<SERVICE_STATUS_PROCESS>();
                if (!Advapi32Kernel32WtsInterop.QueryServiceStatusEx(
                        service,
                        Advapi32Kernel32WtsInterop.SC_STATUS_PROCESS_INFO,
                        out var status,
                        size,
                        out _))
                {
                    // The service exists but its status could not be read, so it is reported as
                    // Stopped rather than NotInstalled.
                    return ServiceInstallState.Stopped;
                }

                return MapScmState(status.dwCurrentState);
            }
            finally
            {
                Advapi32Kernel32WtsInterop.CloseServiceHandle(service);
            }
        }
        finally
        {
            Advapi32Kernel32WtsInterop.CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Needs administrator rights, because the manager is opened with create-service access and the
    /// exe is written under Program Files. The seed and the SAS policy are written before any SCM
    /// call, so they stay in place if a later step throws.
    /// </summary>
    public async Task InstallAndStartAsync(ServiceInstallSeed seed, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(seed);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Service installation requires Windows.");
        }

        // The running executable is the source that gets copied into the install directory.
        var sourceExePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(sourceExePath) || !File.Exists(sourceExePath))
        {
            throw new FileNotFoundException("Could not locate running RemoteDesk executable.");
        }

        // Write seed configuration.
        _configStore.SaveSeed(seed);

        // Software SAS is a prerequisite for reliable remote user-session Ctrl+Alt+Del.
        // It is not fatal: a locked-down policy must not block install of the rest of the service
        // (remote input / screen / file transfer still work without remote Ctrl+Alt+Del).
        var sasOutcome = SoftwareSasPolicy.EnsureServicesMayGenerateSas();
        // Only these two outcomes are logged; any other outcome passes without a message.
        if (sasOutcome is SoftwareSasPolicyOutcome.Failed or SoftwareSasPolicyOutcome.ManagedPolicyLocked)
        {
            Trace.TraceWarning(
                $"RemoteDesk: {SoftwareSasPolicy.ValueName} policy not updated ({sasOutcome}); remote Ctrl+Alt+Del will fall back to Ctrl+Shift+Esc.");
        }

        // StopAndUninstallAsync rebuilds this same path to delete the installed exe, so the two
        // must change together.
        var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RemoteDesk");
        Directory.CreateDirectory(installDir);
        var targetExePath = Path.Combine(installDir, "RemoteDesk.exe");

        // Create-service access is requested in case no entry exists yet; a failure throws with
        // the Win32 error code.
        var hScm = Advapi32Kernel32WtsInterop.OpenSCManagerW(
            null, null,
            Advapi32Kernel32WtsInterop.SC_MANAGER_CONNECT | Advapi32Kernel32WtsInterop.SC_MANAGER_CREATE_SERVICE);
        if (hScm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open Service Control Manager. Administrator privileges are required.");
        }

        try
        {
            // Opened with stop and query rights only, to halt a running instance before its binary
            // is overwritten; a zero handle means there is nothing to stop.
            var existing = Advapi32Kernel32WtsInterop.OpenServiceW(
                hScm,
                ServiceName,
                Advapi32Kernel32WtsInterop.SERVICE_STOP | Advapi32Kernel32WtsInterop.SERVICE_QUERY_STATUS);

            if (existing != IntPtr.Zero)
            {
                try
                {
                    // Waits up to 15 s for SERVICE_STOPPED. The wait ends without error on
                    // timeout, so the copy below runs whether or not the old process has exited.
                    await StopServiceHandleAsync(existing, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                }
                finally
                {
                    Advapi32Kernel32WtsInterop.CloseServiceHandle(existing);
                }
            }

            // Overwriting Program Files\RemoteDesk\RemoteDesk.exe must happen only after the old
            // service handle is stopped.
            if (!string.Equals(Path.GetFullPath(sourceExePath), Path.GetFullPath(targetExePath), StringComparison.OrdinalIgnoreCase))
            {
                // Skipped when source and target resolve to the same file, compared
                // case-insensitively as Windows paths are, because the running exe is then already
                // the installed one.
                CopySourceBinaryWithCompanionFiles(sourceExePath, targetExePath);
            }

            // ImagePath is the resolved path of the binary SCM will actually launch. Keep the
            // plain quoted form rooted under Program Files; the \??\ prefix is a kernel object
            // path and is not a valid Win32 ImagePath form.
            var binaryPath = "\"" + targetExePath + "\" --service";

            // A second open with the rights to reconfigure and start; the earlier stop handle has
            // already been closed.
            var hService = Advapi32Kernel32WtsInterop.OpenServiceW(
                hScm,
                ServiceName,
                Advapi32Kernel32WtsInterop.SERVICE_CHANGE_CONFIG
                | Advapi32Kernel32WtsInterop.SERVICE_START
                | Advapi32Kernel32WtsInterop.SERVICE_QUERY_STATUS);

            if (hService == IntPtr.Zero)
            {
                // No entry exists yet, so one is registered. binaryPath wraps the exe path in
                // quotes so that a space in the Program Files path does not end the path before
                // --service, and a null start name runs the service as LocalSystem.
                hService = Advapi32Kernel32WtsInterop.CreateServiceW(
                    hScm,
                    ServiceName,
                    ServiceDisplayName,
                    Advapi32Kernel32WtsInterop.SERVICE_ALL_ACCESS,
                    Advapi32Kernel32WtsInterop.SERVICE_WIN32_OWN_PROCESS,
                    Advapi32Kernel32WtsInterop.SERVICE_AUTO_START,
                    Advapi32Kernel32WtsInterop.SERVICE_ERROR_NORMAL,
                    binaryPath,
                    null,
                    IntPtr.Zero,
                    dependencies: null,
                    serviceStartName: null,
                    password: null);

                if (hService == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to register RemoteDeskService.");
                }
            }
            else if (!Advapi32Kernel32WtsInterop.ChangeServiceConfigW(
                         hService,
                         Advapi32Kernel32WtsInterop.SERVICE_WIN32_OWN_PROCESS,
                         Advapi32Kernel32WtsInterop.SERVICE_AUTO_START,
                         Advapi32Kernel32WtsInterop.SERVICE_ERROR_NORMAL,
                         binaryPath,
                         null,
                         IntPtr.Zero,
                         null,
                         "LocalSystem",
                         null,
                         ServiceDisplayName))
            {
                // The error code is read before CloseServiceHandle, which could overwrite it. The
                // handle is closed here because the try/finally below has not been entered yet.
                var error = Marshal.GetLastWin32Error();
                Advapi32Kernel32WtsInterop.CloseServiceHandle(hService);
                throw new Win32Exception(error, "Failed to update RemoteDeskService configuration.");
            }

            try
            {
                // Neither ChangeServiceConfig2W result inside is checked, so installation
                // continues if either call fails.
                ConfigureDescriptionAndFailureActions(hService);

                // ERROR_SERVICE_ALREADY_RUNNING is the only start error tolerated, for example
                // when the earlier stop did not finish within its timeout.
                if (!Advapi32Kernel32WtsInterop.StartServiceW(hService, 0, IntPtr.Zero))
                {
                    var startError = Marshal.GetLastWin32Error();
                    if (startError != Advapi32Kernel32WtsInterop.ERROR_SERVICE_ALREADY_RUNNING)
                    {
                        throw new Win32Exception(startError, "Failed to start RemoteDeskService.");
                    }
                }

                // Polls every 200 ms for up to 15 s; on timeout it returns normally, so the method
                // still completes without error for a service that is slow to start.
                await WaitForServiceStateAsync(hService, Advapi32Kernel32WtsInterop.SERVICE_RUNNING, TimeSpan.FromSeconds(15), ct)
                    .ConfigureAwait(false);
            }
            finally
            {
                Advapi32Kernel32WtsInterop.CloseServiceHandle(hService);
            }
        }
        finally
        {
            Advapi32Kernel32WtsInterop.CloseServiceHandle(hScm);
        }
    }

    /// <summary>
    /// Unlike InstallAndStartAsync, this returns without doing anything off Windows. A service that
    /// is not installed or cannot be opened is skipped without error, and the exe removal further
    /// down still runs.
    /// </summary>
    public async Task StopAndUninstallAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Best-effort: ask the supervisor to wind down child agents BEFORE forcibly stopping
        // the SCM service.
        await using (var pipeClient = new NamedPipeServiceControlClient(NamedPipeServiceControlClient.DefaultControlPipeName, TokenImpersonationLevel.Impersonation))
        {
            try
            {
                // A single 2 s budget covers both connecting and the uninstall request. It is
                // linked to ct so caller cancellation also ends it, and the catch below swallows
                // that cancellation along with pipe errors.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(TimeSpan.FromSeconds(2));
                // Connecting gets 1 s of that budget; on false the uninstall request is not sent
                // and the SCM stop goes ahead.
                if (await pipeClient.TryConnectAndSubscribeAsync(TimeSpan.FromSeconds(1), connectCts.Token).ConfigureAwait(false))
                {
                    await pipeClient.PrepareForUninstallAsync(connectCts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // Supervisor already stopping or pipe unavailable — continue with SCM stop.
            }
        }

        // Here a failure to open the manager throws, whereas QueryServiceState treats the same
        // failure as not installed.
        var hScm = Advapi32Kernel32WtsInterop.OpenSCManagerW(null, null, Advapi32Kernel32WtsInterop.SC_MANAGER_CONNECT);
        if (hScm == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open Service Control Manager.");
        }

        try
        {
            // DELETE access is requested up front so the same handle can first stop the entry and
            // then delete it.
            var hService = Advapi32Kernel32WtsInterop.OpenServiceW(
                hScm,
                ServiceName,
                Advapi32Kernel32WtsInterop.SERVICE_STOP
                | Advapi32Kernel32WtsInterop.SERVICE_QUERY_STATUS
                | Advapi32Kernel32WtsInterop.DELETE);
            if (hService != IntPtr.Zero)
            {
                try
                {
                    await StopServiceHandleAsync(hService, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                    // DeleteService only marks the entry; SCM removes it once every handle to it
                    // is released, including this one, which is closed in the finally.
                    if (!Advapi32Kernel32WtsInterop.DeleteService(hService))
                    {
                        var deleteError = Marshal.GetLastWin32Error();
                        // A does-not-exist error means the entry is already gone, which is the
                        // intended end state.
                        if (deleteError != Advapi32Kernel32WtsInterop.ERROR_SERVICE_DOES_NOT_EXIST)
                        {
                            throw new Win32Exception(deleteError, "Failed to delete RemoteDeskService.");
                        }
                    }
                }
                finally
                {
                    Advapi32Kernel32WtsInterop.CloseServiceHandle(hService);
                }
            }
        }
        finally
        {
            Advapi32Kernel32WtsInterop.CloseServiceHandle(hScm);
        }

        // This is the same path InstallAndStartAsync writes to. Only the exe is removed; the
        // directory and the companion files copied beside it are left in place.
        var installedExePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "RemoteDesk",
            "RemoteDesk.exe");
        var currentExePath = Environment.ProcessPath;
        // Skipped when this process is itself running from the installed exe. A null ProcessPath
        // cannot match, so in that case deletion is attempted.
        if (File.Exists(installedExePath)
            && (currentExePath is null
                || !string.Equals(Path.GetFullPath(currentExePath), Path.GetFullPath(installedExePath), StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                File.Delete(installedExePath);
            }
            catch
            {
                // Deletion threw, for instance because the file is in use, so removal is scheduled
                // for the next reboot; a null destination with MOVEFILE_DELAY_UNTIL_REBOOT means
                // delete. The return value is not checked.
                Advapi32Kernel32WtsInterop.MoveFileExW(installedExePath, null, Advapi32Kernel32WtsInterop.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
        }
    }

    /// <summary>
    /// Copies the running executable plus companion .dll and .json files from the same directory
    /// when a matching deps.json file is present.
    /// </summary>
    private static void CopySourceBinaryWithCompanionFiles(string sourceExePath, string targetExePath)
    {
        // The exe is always copied under the fixed name RemoteDesk.exe, whatever the source file
        // is called; companion files follow only if the check below passes.
        File.Copy(sourceExePath, targetExePath, overwrite: true);

        var sourceDir = Path.GetDirectoryName(sourceExePath);
        var targetDir = Path.GetDirectoryName(targetExePath);
        if (string.IsNullOrEmpty(sourceDir) || string.IsNullOrEmpty(targetDir))
        {
            return;
        }

        // Example: for source C:\app\MyTool.exe the marker is C:\app\MyTool.deps.json. Without
        // that file only the exe is copied.
        var exeBase = Path.GetFileNameWithoutExtension(sourceExePath);
        var depsJson = exeBase + ".deps.json";
        if (!File.Exists(Path.Combine(sourceDir, depsJson)))
        {
            return;
        }

        // Only top-level files are enumerated. Every .dll and .json file found there is copied,
        // overwriting same-named files in the target directory.
        foreach (var path in Directory.EnumerateFiles(sourceDir))
        {
            var ext = Path.GetExtension(path);
            if (!ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = Path.GetFileName(path);
            var destination = Path.Combine(targetDir, name);
            File.Copy(path, destination, overwrite: true);
        }
    }

    /// <summary>
    /// SCM reads the failure actions through a raw pointer, so the structs are marshalled into
    /// unmanaged memory that must stay valid until ChangeServiceConfig2W returns.
    /// </summary>
    private static void ConfigureDescriptionAndFailureActions(IntPtr hService)
    {
        var description = new SERVICE_DESCRIPTIONW { lpDescription = ServiceDescriptionText };
        Advapi32Kernel32WtsInterop.ChangeServiceConfig2W(hService, Advapi32Kernel32WtsInterop.SERVICE_CONFIG_DESCRIPTION, ref description);

        // restart after 5s / 10s / 30s; reset counter after 1 day
        var actions = new[]
        {
            new SC_ACTION { Type = Advapi32Kernel32WtsInterop.SC_ACTION_RESTART, Delay = 5_000 },
            new SC_ACTION { Type = Advapi32Kernel32WtsInterop.SC_ACTION_RESTART, Delay = 10_000 },
            new SC_ACTION { Type = Advapi32Kernel32WtsInterop.SC_ACTION_RESTART, Delay = 30_000 }
        };

        // One contiguous block holding the three SC_ACTION structs back to back, which is the
        // layout lpsaActions expects.
        var actionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SC_ACTION>() * actions.Length);
        try
        {
            for (var i = 0; i < actions.Length; i++)
            {
                // Struct i goes at offset i × SizeOf<SC_ACTION>. fDeleteOld is false because the
                // block is freshly allocated and holds nothing to free.
                Marshal.StructureToPtr(
                    actions[i],
                    IntPtr.Add(actionsPtr, i * Marshal.SizeOf<SC_ACTION>()),
                    false);
            }

            // dwResetPeriod is in seconds: after 86,400 s (one day) without failures, SCM resets
            // the failure count and starts again at the 5 s action. With three actions, the first
            // failure restarts after 5 s, the second after 10 s, and the third and later ones
            // after 30 s.
            var failure = new SERVICE_FAILURE_ACTIONSW
            {
                dwResetPeriod = 86_400,
                cActions = (uint)actions.Length,
                lpsaActions = actionsPtr
            };

            Advapi32Kernel32WtsInterop.ChangeServiceConfig2W(
                hService,
                Advapi32Kernel32WtsInterop.SERVICE_CONFIG_FAILURE_ACTIONS,
                ref failure);
        }
        finally
        {
            // Freed after the call returns, since SCM keeps its own copy of the actions in the
            // stored configuration.
            Marshal.FreeHGlobal(actionsPtr);
        }
    }

    /// <summary>
    /// Returns at once when the service already reports SERVICE_STOPPED or the stop control reports
    /// it not active. Otherwise it sends stop and waits. A stop that fails with any other error
    /// still goes on to the wait, which then either sees SERVICE_STOPPED or runs out its timeout.
    /// </summary>
    private static async Task StopServiceHandleAsync(IntPtr hService, TimeSpan timeout, CancellationToken ct)
    {
        if (Advapi32Kernel32WtsInterop.QueryServiceStatusEx(
                hService,
                Advapi32Kernel32WtsInterop.SC_STATUS_PROCESS_INFO,
                out var currentStatus,
                (uint)Marshal.SizeOf<SERVICE_STATUS_PROCESS>(),
                out _)
            && currentStatus.dwCurrentState == Advapi32Kernel32WtsInterop.SERVICE_STOPPED)
        {
            return;
        }

        // GetLastWin32Error is read only when ControlService returns false, because &&
        // short-circuits, so a leftover code is never consulted after a successful call.
        if (!Advapi32Kernel32WtsInterop.ControlService(
                hService,
                Advapi32Kernel32WtsInterop.SERVICE_CONTROL_STOP,
                out _)
            && Marshal.GetLastWin32Error() == Advapi32Kernel32WtsInterop.ERROR_SERVICE_NOT_ACTIVE)
        {
            return;
        }

        await WaitForServiceStateAsync(hService, Advapi32Kernel32WtsInterop.SERVICE_STOPPED, timeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls every 200 ms until the status equals desiredState or the timeout elapses; a 15 s
    /// timeout allows about 75 polls. Timing out returns normally, and only cancellation through ct
    /// throws, either here or from Task.Delay.
    /// </summary>
    private static async Task WaitForServiceStateAsync(IntPtr hService, uint desiredState, TimeSpan timeout, CancellationToken ct)
    {
        // TickCount64 counts monotonic milliseconds, so changes to the wall clock neither stretch
        // nor cut the wait.
        var start = Environment.TickCount64;
        while (Environment.TickCount64 - start < timeout.TotalMilliseconds)
        {
            ct.ThrowIfCancellationRequested();

            // A failed query counts as not yet in the desired state, and the loop keeps polling.
            if (Advapi32Kernel32WtsInterop.QueryServiceStatusEx(
                    hService,
                    Advapi32Kernel32WtsInterop.SC_STATUS_PROCESS_INFO,
                    out var status,
                    (uint)Marshal.SizeOf<SERVICE_STATUS_PROCESS>(),
                    out _)
                && status.dwCurrentState == desiredState)
            {
                return;
            }

            await Task.Delay(200, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any state other than these three, such as paused, maps to Stopped.
    /// </summary>
    private static ServiceInstallState MapScmState(uint scmState) => scmState switch
    {
        Advapi32Kernel32WtsInterop.SERVICE_RUNNING => ServiceInstallState.Running,
        Advapi32Kernel32WtsInterop.SERVICE_START_PENDING => ServiceInstallState.StartPending,
        Advapi32Kernel32WtsInterop.SERVICE_STOP_PENDING => ServiceInstallState.StopPending,
        _ => ServiceInstallState.Stopped
    };
}

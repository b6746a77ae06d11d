/*
 * Reports the current process's privilege level and relaunches the current executable with
 * command-line flags, through the shell's "runas" verb when not already elevated. One launch fires
 * and returns the started process for an elevated session resume; the other waits for a
 * service-configuration run and returns its exit code. Both build their arguments by stripping
 * double quotes from values and wrapping them in quotes.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using RemoteDesk.App.Sessions;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Elevation;

/// <summary>
/// SeedConfigPath becomes --seed-config when not blank; AutoInstallAndClose appends --auto-install.
/// </summary>
public sealed record ServiceConfigLaunchOptions(
    string? SeedConfigPath = null,
    bool AutoInstallAndClose = false);

public sealed class UacElevationCoordinator : IElevationCoordinator
{
    public bool IsCurrentProcessElevated
    {
        get
        {
            PrivilegeLevel current = GetCurrentProcessPrivilege();
            // A LocalSystem process counts as elevated as well as an administrator one.
            return current is PrivilegeLevel.Admin or PrivilegeLevel.System;
        }
    }

    public PrivilegeLevel GetCurrentProcessPrivilege()
    {
        // Off Windows only a privileged/non-privileged split is possible, so System is never
        // reported there.
        if (!OperatingSystem.IsWindows())
        {
            return Environment.IsPrivilegedProcess
                ? PrivilegeLevel.Admin
                : PrivilegeLevel.User;
        }

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Checked before the Administrator role, because a LocalSystem token would otherwise be
        // reported as Admin.
        if (identity.IsSystem ||
            identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true)
        {
            return PrivilegeLevel.System;
        }

        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator)
            ? PrivilegeLevel.Admin
            : PrivilegeLevel.User;
    }

    public ElevationLaunchResult TryLaunchElevatedResume(string resumeToken, Uri serverUri)
    {
        if (string.IsNullOrWhiteSpace(resumeToken))
        {
            return new ElevationLaunchResult(
                ElevationLaunchStatus.Failed,
                null,
                "Resume token is required.");
        }

        ArgumentNullException.ThrowIfNull(serverUri);

        string processPath = Environment.ProcessPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return new ElevationLaunchResult(
                ElevationLaunchStatus.Failed,
                null,
                "Current executable path could not be resolved.");
        }

        string arguments =
            $"--elevated-resume \"{EscapeArgumentValue(resumeToken)}\" --server \"{EscapeArgumentValue(serverUri.AbsoluteUri)}\"";

        // Verb requires UseShellExecute; an already elevated process passes no verb, so the child
        // starts elevated without a UAC prompt.
        var startInfo = new ProcessStartInfo
        {
            FileName = processPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true,
            Verb = IsCurrentProcessElevated ? string.Empty : "runas"
        };

        try
        {
            Process? process = Process.Start(startInfo);
            // The started Process is returned undisposed; the caller owns it.
            return process is null
                ? new ElevationLaunchResult(
                    ElevationLaunchStatus.Failed,
                    null,
                    "Failed to start elevated host process.")
                : new ElevationLaunchResult(ElevationLaunchStatus.Started, process);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == UserFacingErrorFormatter.Win32ErrorCancelled)
        {
            // The user declining the UAC prompt is reported separately from other failures.
            return new ElevationLaunchResult(
                ElevationLaunchStatus.CancelledByUser,
                null,
                "UAC prompt was declined.");
        }
        catch (Exception ex)
        {
            return new ElevationLaunchResult(
                ElevationLaunchStatus.Failed,
                null,
                ex.Message);
        }
    }

    public async Task<int?> RunElevatedServiceConfigDialogAsync(
        ServiceConfigLaunchOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        string processPath = Environment.ProcessPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return null;
        }

        string arguments = BuildConfigureServiceArguments(options);
        var startInfo = new ProcessStartInfo
        {
            FileName = processPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true,
            Verb = IsCurrentProcessElevated ? string.Empty : "runas"
        };

        Process? proc;
        try
        {
            // Only the declined-prompt error is caught here; any other start failure propagates to
            // the caller.
            proc = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == UserFacingErrorFormatter.Win32ErrorCancelled)
        {
            return null;
        }

        if (proc is null)
        {
            return null;
        }

        using (proc)
        {
            // Cancelling the token ends the wait by throwing OperationCanceledException; the child
            // process keeps running.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            return proc.ExitCode;
        }
    }

    public static string BuildConfigureServiceArguments(ServiceConfigLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Example: path C:\cfg\seed.json with AutoInstallAndClose gives --configure-service
        // --seed-config "C:\cfg\seed.json" --auto-install.
        string args = string.IsNullOrWhiteSpace(options.SeedConfigPath)
            ? "--configure-service"
            : $"--configure-service --seed-config \"{EscapeArgumentValue(options.SeedConfigPath)}\"";

        return options.AutoInstallAndClose
            ? args + " --auto-install"
            : args;
    }

    private static string EscapeArgumentValue(string value)
    {
        // Quotes are removed, not escaped, so a value cannot close the surrounding quotes; a"b
        // becomes ab.
        return value.Replace("\"", string.Empty, StringComparison.Ordinal).Trim();
    }
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using RemoteDesk.App.Native.Interop;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// A desktop agent: this executable started by the service with the agent flag in a Windows
/// session, on that session's interactive desktop.
/// </summary>
internal sealed class SpawnedAgentProcess : IDisposable
{
    public required Process Process { get; init; }

    /// <summary>The Windows session the agent runs in.</summary>
    public uint SessionId { get; init; }

    /// <summary>
    /// The token the agent runs with: for User the signed-in user's; for System the service's own
    /// SYSTEM token, duplicated and moved into the session. Null when the session has no signed-in
    /// user (User) or a call fails.
    /// </summary>
    public static SafeAccessTokenHandle? TryCreateAgentToken(uint windowsSessionId, DesktopAgentExecutionMode mode)
    {
        if (mode == DesktopAgentExecutionMode.User)
        {
            if (Advapi32Kernel32WtsInterop.WTSQueryUserToken(windowsSessionId, out var userToken))
            {
                return userToken;
            }

            userToken.Dispose();
            return null;
        }

        if (!Advapi32Kernel32WtsInterop.OpenProcessToken(
                Advapi32Kernel32WtsInterop.GetCurrentProcess(),
                Advapi32Kernel32WtsInterop.TOKEN_DUPLICATE | Advapi32Kernel32WtsInterop.TOKEN_QUERY |
                Advapi32Kernel32WtsInterop.TOKEN_ASSIGN_PRIMARY | Advapi32Kernel32WtsInterop.TOKEN_ADJUST_DEFAULT |
                Advapi32Kernel32WtsInterop.TOKEN_ADJUST_SESSIONID,
                out var serviceToken))
        {
            serviceToken.Dispose();
            return null;
        }

        using (serviceToken)
        {
            // Setting the session id of a token needs SeTcbPrivilege (PrivilegeEnabler).
            uint sessionId = windowsSessionId;
            if (Advapi32Kernel32WtsInterop.DuplicateTokenEx(
                    serviceToken,
                    Advapi32Kernel32WtsInterop.MAXIMUM_ALLOWED,
                    IntPtr.Zero,
                    Advapi32Kernel32WtsInterop.SecurityImpersonation,
                    Advapi32Kernel32WtsInterop.TokenPrimary,
                    out var agentToken) &&
                Advapi32Kernel32WtsInterop.SetTokenInformation(agentToken, TOKEN_INFORMATION_CLASS.TokenSessionId, ref sessionId, sizeof(uint)))
            {
                return agentToken;
            }

            agentToken.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Starts this executable with <paramref name="arguments"/> under <paramref name="token"/> on
    /// winsta0\default, with the token's user environment; null when it cannot be started.
    /// </summary>
    public static SpawnedAgentProcess? TryStart(SafeAccessTokenHandle token, uint windowsSessionId, string arguments)
    {
        string? exePath = Environment.ProcessPath;
        if (exePath is null)
        {
            return null;
        }

        var commandLine = new StringBuilder($"\"{exePath}\" {arguments}");
        var startup = new STARTUPINFOW
        {
            cb = Marshal.SizeOf<STARTUPINFOW>(),
            lpDesktop = @"winsta0\default",
        };

        // Without an environment block the agent would inherit the service's (SYSTEM's) one.
        if (!Advapi32Kernel32WtsInterop.CreateEnvironmentBlock(out IntPtr environment, token, false))
        {
            environment = IntPtr.Zero;
        }

        PROCESS_INFORMATION info;
        try
        {
            if (!Advapi32Kernel32WtsInterop.CreateProcessAsUserW(
                    token,
                    exePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    Advapi32Kernel32WtsInterop.CREATE_UNICODE_ENVIRONMENT,
                    environment,
                    AppContext.BaseDirectory,
                    ref startup,
                    out info))
            {
                return null;
            }
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                Advapi32Kernel32WtsInterop.DestroyEnvironmentBlock(environment);
            }
        }

        try
        {
            return new SpawnedAgentProcess { Process = Process.GetProcessById((int)info.dwProcessId), SessionId = windowsSessionId };
        }
        catch (ArgumentException)
        {
            // The agent has already exited.
            return null;
        }
        finally
        {
            Advapi32Kernel32WtsInterop.CloseHandle(info.hThread);
            Advapi32Kernel32WtsInterop.CloseHandle(info.hProcess);
        }
    }

    /// <summary>
    /// The agent ends by itself when told to shut down or when its pipe closes; one still running
    /// two seconds later is ended here.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (!Process.WaitForExit(TimeSpan.FromSeconds(2)))
            {
                Process.Kill();
            }
        }
        catch
        {
            /* ignored */
        }

        Process.Dispose();
    }
}

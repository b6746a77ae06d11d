using RemoteDesk.App.Native.Interop;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// Turns on the privileges LocalSystem holds but has disabled, which starting the desktop agent
/// needs: the user's token (SeTcb), moving a token to another session (SeTcb), and
/// CreateProcessAsUser (SeAssignPrimaryToken, SeIncreaseQuota).
/// </summary>
internal static class PrivilegeEnabler
{
    private static readonly string[] ServicePrivileges =
    [
        "SeTcbPrivilege",
        "SeAssignPrimaryTokenPrivilege",
        "SeIncreaseQuotaPrivilege",
    ];

    /// <summary>A privilege the process does not hold is skipped; nothing here throws.</summary>
    public static void TryEnableServicePrivileges()
    {
        if (!Advapi32Kernel32WtsInterop.OpenProcessToken(
                Advapi32Kernel32WtsInterop.GetCurrentProcess(),
                Advapi32Kernel32WtsInterop.TOKEN_ADJUST_PRIVILEGES | Advapi32Kernel32WtsInterop.TOKEN_QUERY,
                out var token))
        {
            return;
        }

        using (token)
        {
            foreach (string name in ServicePrivileges)
            {
                if (!Advapi32Kernel32WtsInterop.LookupPrivilegeValueW(null, name, out var luid))
                {
                    continue;
                }

                var privileges = new TOKEN_PRIVILEGES
                {
                    PrivilegeCount = 1,
                    Luid = luid,
                    Attributes = Advapi32Kernel32WtsInterop.SE_PRIVILEGE_ENABLED,
                };
                Advapi32Kernel32WtsInterop.AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}

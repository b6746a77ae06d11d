using System.Text;
using RemoteDesk.App.Native.Interop;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// The Windows session on the physical console, and whether a user is signed in to it (a session
/// at the sign-in screen has no user token).
/// </summary>
internal readonly record struct InteractiveSessionState(uint SessionId, bool HasInteractiveUserToken);

/// <summary>
/// Finds the console session the desktop agent is started in. Needs the service's SeTcbPrivilege
/// for the user token.
/// </summary>
internal static class InteractiveSessionResolver
{
    /// <summary>Null while no session is attached to the console (for example during a session switch).</summary>
    public static InteractiveSessionState? TryResolveActiveSession()
    {
        uint sessionId = Advapi32Kernel32WtsInterop.WTSGetActiveConsoleSessionId();
        if (sessionId == Advapi32Kernel32WtsInterop.INVALID_SESSION_ID)
        {
            return null;
        }

        bool hasUser = Advapi32Kernel32WtsInterop.WTSQueryUserToken(sessionId, out var token);
        token.Dispose();
        return new InteractiveSessionState(sessionId, hasUser);
    }

    /// <summary>
    /// The signed-in console user's profile folder, or an empty string when nobody is signed in
    /// (the caller then falls back to the service's own profile).
    /// </summary>
    public static string TryResolveActiveUserProfilePath()
    {
        uint sessionId = Advapi32Kernel32WtsInterop.WTSGetActiveConsoleSessionId();
        if (sessionId == Advapi32Kernel32WtsInterop.INVALID_SESSION_ID ||
            !Advapi32Kernel32WtsInterop.WTSQueryUserToken(sessionId, out var token))
        {
            return string.Empty;
        }

        using (token)
        {
            uint size = 260;
            var path = new StringBuilder((int)size);
            return Advapi32Kernel32WtsInterop.GetUserProfileDirectoryW(token, path, ref size) ? path.ToString() : string.Empty;
        }
    }
}

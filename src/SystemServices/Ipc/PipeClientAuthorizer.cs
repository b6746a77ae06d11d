using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RemoteDesk.App.Native.Interop;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// DTO containing identity details of a connected client process on the <see cref="NamedPipeServerStream"/>.
/// </summary>
/// <param name="IsAuthenticated">True if the client identity has been authenticated.</param>
/// <param name="IsElevatedAdmin">True if the client is running with an elevated token or is SYSTEM.</param>
/// <param name="ClientProcessId">PID of the connected client process.</param>
/// <param name="ClientSessionId">Windows session ID of the connected client process.</param>
public readonly record struct PipeClientIdentityInfo(
    bool IsAuthenticated,
    bool IsElevatedAdmin,
    uint ClientProcessId,
    uint ClientSessionId);

/// <summary>
/// Verifies the identity of clients connecting to the named pipes, validating their token integrity and privileges.
/// </summary>
public static class PipeClientAuthorizer
{
    /// <summary>
    /// Coordinates the process ID, session ID, and checks if the connected client has High IL elevated Administrator token.
    /// </summary>
    /// <param name="pipeServer">The connected server pipe stream.</param>
    public static PipeClientIdentityInfo InspectConnectedClient(NamedPipeServerStream pipeServer)
    {
        ArgumentNullException.ThrowIfNull(pipeServer);

#pragma warning disable CA1416
        // Off Windows the caller is reported as unauthenticated, so the server drops it.
        if (!OperatingSystem.IsWindows())
        {
            return new PipeClientIdentityInfo(false, false, 0, 0);
        }

        // Retrieve process ID and Session ID using native P/Invoke
        _ = Advapi32Kernel32WtsInterop.GetNamedPipeClientProcessId(pipeServer.SafePipeHandle, out var pid);
        _ = Advapi32Kernel32WtsInterop.GetNamedPipeClientSessionId(pipeServer.SafePipeHandle, out var sessionId);

        bool isAuthenticated = false;
        bool isElevatedAdmin = false;

        // Run inside client impersonation scope to inspect token properties
        try
        {
            // The callback runs while impersonating the pipe client, so the token examined below
            // is the client's, not the service's.
            pipeServer.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent(ifImpersonating: true);
                if (identity is null)
                {
                    return;
                }

                // Only Identification level or higher is accepted. An anonymous-level token leaves
                // the caller unauthenticated.
                if (identity.ImpersonationLevel is not (TokenImpersonationLevel.Identification or TokenImpersonationLevel.Impersonation or TokenImpersonationLevel.Delegation))
                {
                    return;
                }

                isAuthenticated = identity.IsAuthenticated;
                if (!isAuthenticated)
                {
                    return;
                }

                // 1. Explicit Local System bypass (SYSTEM service account)
                if (identity.IsSystem || (identity.User is not null && identity.User.IsWellKnown(WellKnownSidType.LocalSystemSid)))
                {
                    isElevatedAdmin = true;
                    return;
                }

                // 2. Check if user is in local Administrators group
                var principal = new WindowsPrincipal(identity);
                var isAdminGroup = principal.IsInRole(WindowsBuiltInRole.Administrator);

                // 3. Check if token is elevated (High IL UAC elevation)
                var isTokenElevated = IsTokenElevated(identity.AccessToken);

                // 4. Verify Mandatory Integrity Level >= High (0x3000)
                var integrityRid = GetTokenIntegrityRid(identity.AccessToken);

                // All three conditions must hold. A filtered UAC token can list Administrators
                // group membership and still fail the elevation and integrity checks. 0x3000 is
                // High; System at 0x4000 also passes.
                isElevatedAdmin = isAdminGroup && isTokenElevated && integrityRid >= 0x3000;
            });
        }
        catch
        {
            // Impersonation denied or client disconnected during audit; reject.
            return new PipeClientIdentityInfo(false, false, pid, sessionId);
        }

        return new PipeClientIdentityInfo(isAuthenticated, isElevatedAdmin, pid, sessionId);
#pragma warning restore CA1416
    }

    /// <summary>
    /// Inspects token elevation status (UAC split token check).
    /// </summary>
    internal static bool IsTokenElevated(SafeAccessTokenHandle tokenHandle)
    {
        if (tokenHandle.IsInvalid)
        {
            return false;
        }

        // Buffer size comes from the managed layout of TOKEN_ELEVATION.
        var elevationSize = Marshal.SizeOf<TOKEN_ELEVATION>();
        var elevationPtr = Marshal.AllocHGlobal(elevationSize);

        try
        {
            if (!Advapi32Kernel32WtsInterop.GetTokenInformation(
                    tokenHandle,
                    TOKEN_INFORMATION_CLASS.TokenElevation,
                    elevationPtr,
                    (uint)elevationSize,
                    out _))
            {
                return false;
            }

            var elevation = Marshal.PtrToStructure<TOKEN_ELEVATION>(elevationPtr);
            return elevation.TokenIsElevated != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(elevationPtr);
        }
    }

    /// <summary>
    /// Extracts the mandatory integrity level RID from the token SID.
    /// Returns 0x2000 (Medium), 0x3000 (High), 0x4000 (System), etc.
    /// Returns 0 on failure (indicating Low or Missing IL).
    /// </summary>
    internal static int GetTokenIntegrityRid(SafeAccessTokenHandle tokenHandle)
    {
        if (tokenHandle.IsInvalid)
        {
            return 0;
        }

        // 1. Initial query to determine required buffer size
        _ = Advapi32Kernel32WtsInterop.GetTokenInformation(
            tokenHandle,
            TOKEN_INFORMATION_CLASS.TokenIntegrityLevel,
            IntPtr.Zero,
            0,
            out var requiredSize);

        // Zero means the size query produced nothing usable. The 4096 byte cap bounds the
        // allocation.
        if (requiredSize == 0 || requiredSize > 4096)
        {
            return 0;
        }

        var ptr = Marshal.AllocHGlobal((int)requiredSize);
        try
        {
            if (!Advapi32Kernel32WtsInterop.GetTokenInformation(
                    tokenHandle,
                    TOKEN_INFORMATION_CLASS.TokenIntegrityLevel,
                    ptr,
                    requiredSize,
                    out _))
            {
                return 0;
            }

            // 2. Parse TOKEN_MANDATORY_LABEL
            var label = Marshal.PtrToStructure<TOKEN_MANDATORY_LABEL>(ptr);
            if (label.Label.Sid == IntPtr.Zero)
            {
                return 0;
            }

            // 3. Get SubAuthority Count
            var subAuthorityCountPtr = Advapi32Kernel32WtsInterop.GetSidSubAuthorityCount(label.Label.Sid);
            if (subAuthorityCountPtr == IntPtr.Zero)
            {
                return 0;
            }

            var subAuthorityCount = Marshal.ReadByte(subAuthorityCountPtr);
            if (subAuthorityCount == 0)
            {
                return 0;
            }

            // 4. Retrieve the RID (the last sub-authority)
            var ridPtr = Advapi32Kernel32WtsInterop.GetSidSubAuthority(label.Label.Sid, subAuthorityCount - 1u);
            if (ridPtr == IntPtr.Zero)
            {
                return 0;
            }

            return Marshal.ReadInt32(ridPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}

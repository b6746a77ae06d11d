using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// Creates the control pipe's server instances. A pipe made by the SYSTEM service gives ordinary
/// users read access only by default, so the access rules are set explicitly: SYSTEM and
/// Administrators full control, authenticated users read/write. Who may do what is decided
/// afterwards by <see cref="PipeClientAuthorizer"/>.
/// </summary>
internal static class PipeSecurityFactory
{
    public static NamedPipeServerStream CreateControlPipeServer(
        string pipeName,
        int maxNumberOfServerInstances,
        bool includeCurrentUserOwnerForTesting)
    {
        // Off Windows a pipe is a Unix domain socket and takes no access rules.
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        // A test server runs as an ordinary user, who must own the pipe to open further
        // instances of it.
        if (includeCurrentUserOwnerForTesting)
        {
            using var current = WindowsIdentity.GetCurrent();
            if (current.User is not null)
            {
                security.SetOwner(current.User);
                security.AddAccessRule(new PipeAccessRule(current.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
        }

        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security);
    }

    /// <summary>
    /// The pipe to one desktop agent: one instance, which only SYSTEM (the service, or an agent
    /// started as SYSTEM) and <paramref name="agentUser"/> may open.
    /// </summary>
    public static NamedPipeServerStream CreateAgentPipeServer(string pipeName, SecurityIdentifier agentUser)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(agentUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security);
    }
}

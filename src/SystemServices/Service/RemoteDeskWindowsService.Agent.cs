using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// Starting the desktop agent: the SYSTEM service cannot show prompts on, or capture, the user's
/// desktop, so it starts this executable with <c>--desktop-agent --pipe &lt;name&gt; --mode
/// User|System</c> in the Windows session and talks to it over the agent pipe.
/// </summary>
internal sealed partial class RemoteDeskWindowsService
{
    /// <summary>How long a started agent has to open its pipe.</summary>
    private static readonly TimeSpan AgentConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Starts an agent in <paramref name="windowsSessionId"/> and waits for it to connect; null when
    /// it cannot be started or does not connect in time. An agent for a session
    /// (<paramref name="sessionIdForMonitors"/> set) sends its video through a newest-wins pump; a
    /// prompt-only agent sends none.
    /// </summary>
    private async Task<ConnectedAgentHandle?> TrySpawnConnectedAgentAsync(
        uint windowsSessionId,
        DesktopAgentExecutionMode mode,
        FramedWebSocket socket,
        string? sessionIdForMonitors,
        CancellationToken ct)
    {
        using var token = SpawnedAgentProcess.TryCreateAgentToken(windowsSessionId, mode);
        if (token is null)
        {
            _logger.LogWarning("No {Mode} token for Windows session {SessionId}; the desktop agent cannot start.", mode, windowsSessionId);
            return null;
        }

        SecurityIdentifier? agentUser;
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            agentUser = identity.User;
        }

        if (agentUser is null)
        {
            return null;
        }

        var pipeName = $"RemoteDesk.Agent.{Guid.NewGuid():N}";
        var pipe = PipeSecurityFactory.CreateAgentPipeServer(pipeName, agentUser);
        SpawnedAgentProcess? process = null;
        try
        {
            process = SpawnedAgentProcess.TryStart(token, windowsSessionId, $"--desktop-agent --pipe {pipeName} --mode {mode}");
            if (process is null)
            {
                _logger.LogWarning("The desktop agent could not be started in Windows session {SessionId}.", windowsSessionId);
                pipe.Dispose();
                return null;
            }

            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectCts.CancelAfter(AgentConnectTimeout);
                await pipe.WaitForConnectionAsync(connectCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The desktop agent did not connect to its pipe.");
            pipe.Dispose();
            process?.Dispose();
            return null;
        }

        var pumpCts = new CancellationTokenSource();
        var agent = new ConnectedAgentHandle
        {
            Process = process,
            Pipe = pipe,
            WriteLock = new SemaphoreSlim(1, 1),
            PumpCts = pumpCts,
            VideoPump = sessionIdForMonitors is null
                ? null
                : new ConflatedVideoSendPump(socket.SendBinaryAsync, pumpCts.Token),
        };
        agent.ReadPumpTask = PumpInboundFromAgentAsync(agent, socket, pumpCts.Token);
        return agent;
    }
}

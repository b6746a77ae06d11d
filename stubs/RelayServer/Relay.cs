// Stands in for the product's relay server, which this repository does not hold. Everything lives in
// memory: the device ID to registration token bindings, the registered hosts, pending connection
// attempts and sessions. Each connection has one receive loop; forwarding happens on the sender's
// loop, so each peer's messages arrive in the order it sent them.
using System.Net.WebSockets;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Models;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.RelayServer;

internal sealed class Relay
{
    private const int ConsentTimeoutSeconds = 30;

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<string, Host> _hosts = new();

    /// <summary>A connection is a host if its first message is RegisterHost, a viewer if it is ConnectRequest.</summary>
    public async Task RunConnectionAsync(FramedWebSocket socket, CancellationToken ct)
    {
        ControlMessage? first = null;
        using (var message = await ReceiveAsync(socket, ct))
        {
            if (message is { MessageType: WebSocketMessageType.Text } text)
            {
                ControlPacketSerializer.TryDeserialize(text.Span, out first);
            }
        }

        if (first is RegisterHostMessage)
        {
            var host = new Host(socket);
            try
            {
                await OnHostMessageAsync(host, first);
                await ReadLoopAsync(socket, m => OnHostMessageAsync(host, m), b => ForwardToViewersAsync(host, null, b), ct);
            }
            finally
            {
                await HostLeftAsync(host);
            }
        }
        else if (first is ConnectRequestMessage request)
        {
            var viewer = new Viewer(socket, NormalizeId(request.InitiatorDeviceId), request.InitiatorDisplayName);
            try
            {
                await ConnectAsync(viewer, request);
                await ReadLoopAsync(socket, m => OnViewerMessageAsync(viewer, m), b => ForwardToHostAsync(viewer, null, b), ct);
            }
            finally
            {
                await ViewerLeftAsync(viewer, null);
            }
        }
    }

    public HostsPresenceStatusResponse GetPresence(string? ids)
    {
        var hosts = new Dictionary<string, HostPresenceStatusItem>();
        lock (_gate)
        {
            foreach (var id in (ids ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                hosts[id] = new HostPresenceStatusItem { Online = _hosts.ContainsKey(NormalizeId(id)) };
            }
        }

        return new HostsPresenceStatusResponse { Hosts = hosts };
    }

    private async Task OnHostMessageAsync(Host host, ControlMessage message)
    {
        switch (message)
        {
            case RegisterHostMessage register:
                await RegisterAsync(host, register);
                break;
            case PingMessage { EndToEnd: false } ping:
                await SendAsync(host.Socket, Pong(ping));
                break;
            case AuthChallengeMessage challenge:
                Viewer? challenged;
                lock (_gate)
                {
                    host.Pending.TryGetValue(challenge.PendingSessionId, out challenged);
                }

                if (challenged is not null)
                {
                    await SendAsync(challenged.Socket, challenge);
                }

                break;
            case AuthVerifyResultMessage result:
                // The viewer answers only the first challenge, so a failure ends the attempt.
                if (TakePending(host, result.PendingSessionId) is { } verified)
                {
                    await (result.Success
                        ? StartAsync(host, verified, result.GrantedPrivilege)
                        : RejectAsync(verified, result.ErrorCode == ConnectErrorCode.None ? ConnectErrorCode.InvalidPassword : result.ErrorCode));
                }

                break;
            case ConsentDecisionMessage decision:
                if (TakePending(host, decision.PendingSessionId) is { } asked)
                {
                    await (decision.Choice switch
                    {
                        ConsentChoice.Allow => StartAsync(host, asked, decision.GrantedPrivilege),
                        ConsentChoice.Timeout => RejectAsync(asked, ConnectErrorCode.ApprovalTimedOut),
                        _ => RejectAsync(asked, ConnectErrorCode.RejectedByUser),
                    });
                }

                break;
            case HostPrivilegeChangedMessage changed:
                int epoch;
                lock (_gate)
                {
                    epoch = host.Session is { } session ? ++session.StreamEpoch : 0;
                }

                await ForwardToViewersAsync(host, new PrivilegeUpdatedMessage(changed.SessionId, changed.Privilege, changed.HostMode, epoch), default);
                break;
            case SessionEndMessage end:
                await EndHostSessionAsync(host, end.Reason == SessionEndReason.NormalClose ? end with { Reason = SessionEndReason.Kicked } : end);
                break;
            default:
                await ForwardToViewersAsync(host, message, default);
                break;
        }
    }

    private async Task OnViewerMessageAsync(Viewer viewer, ControlMessage message)
    {
        switch (message)
        {
            case PingMessage { EndToEnd: false } ping:
                await SendAsync(viewer.Socket, Pong(ping));
                break;
            case AuthResponseMessage response:
                Host? host;
                string? pendingId;
                lock (_gate)
                {
                    (host, pendingId) = (viewer.Host, viewer.PendingId);
                }

                if (host is not null && pendingId is not null)
                {
                    await SendAsync(host.Socket, response with { PendingSessionId = pendingId });
                }

                break;
            case ConnectCancelMessage:
                await ViewerLeftAsync(viewer, null);
                break;
            case SessionEndMessage end:
                await ViewerLeftAsync(viewer, end);
                break;
            default:
                await ForwardToHostAsync(viewer, message, default);
                break;
        }
    }

    private async Task RegisterAsync(Host host, RegisterHostMessage register)
    {
        var deviceId = NormalizeId(register.DeviceId);
        Host? replaced = null;
        bool accepted;
        lock (_gate)
        {
            // The first registration of an ID binds its token; another token for that ID is refused.
            accepted = _tokens.TryAdd(deviceId, register.RegistrationToken) || _tokens[deviceId] == register.RegistrationToken;
            if (accepted)
            {
                host.DeviceId = deviceId;
                host.DisplayName = register.DisplayName;
                host.HostMode = register.HostMode;
                _hosts.TryGetValue(deviceId, out replaced);
                _hosts[deviceId] = host;
            }
        }

        await SendAsync(host.Socket, new RegisterHostAckMessage(accepted, accepted ? null : "Mã máy này đã được đăng ký bởi một thiết bị khác."));
        if (replaced is not null && replaced != host)
        {
            await replaced.Socket.CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, "Replaced by a newer registration");
        }
    }

    private async Task ConnectAsync(Viewer viewer, ConnectRequestMessage request)
    {
        var targetId = NormalizeId(request.TargetDeviceId);
        var pendingId = Guid.NewGuid().ToString("N");
        var isSelf = targetId == viewer.DeviceId;
        Host? host;
        lock (_gate)
        {
            _hosts.TryGetValue(targetId, out host);
            if (host is not null && request.ProtocolVersion == 1 && (!isSelf || request.AllowLoopback))
            {
                viewer.Host = host;
                viewer.PendingId = pendingId;
                host.Pending[pendingId] = viewer;
            }
        }

        if (viewer.Host is null)
        {
            await RejectAsync(viewer, request.ProtocolVersion != 1 ? ConnectErrorCode.ProtocolMismatch
                : host is null ? ConnectErrorCode.TargetOffline
                : ConnectErrorCode.Loopback);
            return;
        }

        await SendAsync(host!.Socket, request.PreferredAuthMode == AuthMode.Password
            ? new AuthChallengeRequestMessage(pendingId, viewer.DeviceId, AuthCrypto.GenerateNonceHex())
            : new IncomingConsentPromptMessage(pendingId, viewer.DeviceId, viewer.DisplayName, ConsentTimeoutSeconds));
    }

    /// <summary>The first viewer opens the host's session; a later one joins it under the same session ID.</summary>
    private async Task StartAsync(Host host, Viewer viewer, PrivilegeLevel privilege)
    {
        Session session;
        Viewer[] viewers;
        lock (_gate)
        {
            if (viewer.Left)
            {
                return;
            }

            session = host.Session ??= new Session(Guid.NewGuid().ToString("N"), host);
            session.Viewers.Add(viewer);
            viewer.Session = session;
            viewers = session.Viewers.ToArray();
        }

        var started = new SessionStartedMessage(session.Id, viewer.DeviceId, viewer.DisplayName, host.DisplayName, privilege,
            host.HostMode, session.StreamEpoch, viewer.DeviceId == host.DeviceId, false);
        await SendAsync(host.Socket, started);
        await SendAsync(viewer.Socket, started);
        if (viewers.Length > 1)
        {
            await SendParticipantsAsync(session, viewers, forceKeyframe: true);
        }
    }

    private async Task ViewerLeftAsync(Viewer viewer, SessionEndMessage? end)
    {
        Host? pendingHost = null;
        string? pendingId;
        Session? session;
        Viewer[] remaining = [];
        lock (_gate)
        {
            viewer.Left = true;
            pendingId = viewer.PendingId;
            if (pendingId is not null && viewer.Host!.Pending.Remove(pendingId))
            {
                pendingHost = viewer.Host;
            }

            viewer.PendingId = null;
            session = viewer.Session;
            viewer.Session = null;
            if (session is not null && session.Viewers.Remove(viewer))
            {
                remaining = session.Viewers.ToArray();
                if (remaining.Length == 0 && session.Host.Session == session)
                {
                    session.Host.Session = null;
                }
            }
        }

        // The viewer may never have learned the pending ID; the relay names it for the host.
        if (pendingHost is not null)
        {
            await SendAsync(pendingHost.Socket, new ConnectCancelMessage(pendingId, pendingHost.DeviceId));
        }

        if (session is not null && remaining.Length == 0)
        {
            await SendAsync(session.Host.Socket, end ?? new SessionEndMessage(session.Id, SessionEndReason.PeerClosed, null));
        }
        else if (session is not null)
        {
            await SendParticipantsAsync(session, remaining, forceKeyframe: false);
        }

        await viewer.Socket.CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, "Session ended");
    }

    private async Task HostLeftAsync(Host host)
    {
        Viewer[] pending;
        lock (_gate)
        {
            if (_hosts.TryGetValue(host.DeviceId, out var current) && current == host)
            {
                _hosts.Remove(host.DeviceId);
            }

            pending = host.Pending.Values.ToArray();
            host.Pending.Clear();
            foreach (var viewer in pending)
            {
                viewer.PendingId = null;
            }
        }

        foreach (var viewer in pending)
        {
            await RejectAsync(viewer, ConnectErrorCode.TargetOffline);
        }

        await EndHostSessionAsync(host, null);
    }

    /// <summary>The viewers get the host's SessionEnd (a NormalClose as Kicked, or HostDisconnected) before their sockets close.</summary>
    private async Task EndHostSessionAsync(Host host, SessionEndMessage? end)
    {
        Session? session;
        Viewer[] viewers = [];
        lock (_gate)
        {
            session = host.Session;
            host.Session = null;
            if (session is not null)
            {
                viewers = session.Viewers.ToArray();
                session.Viewers.Clear();
                foreach (var viewer in viewers)
                {
                    viewer.Session = null;
                }
            }
        }

        foreach (var viewer in viewers)
        {
            await SendAsync(viewer.Socket, end ?? new SessionEndMessage(session!.Id, SessionEndReason.HostDisconnected, null));
            await viewer.Socket.CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, "Session ended");
        }
    }

    private Viewer? TakePending(Host host, string pendingId)
    {
        lock (_gate)
        {
            if (!host.Pending.Remove(pendingId, out var viewer))
            {
                return null;
            }

            viewer.PendingId = null;
            return viewer;
        }
    }

    private static async Task RejectAsync(Viewer viewer, ConnectErrorCode code)
    {
        await SendAsync(viewer.Socket, new ConnectRejectedMessage(code, null));
        await viewer.Socket.CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, "Rejected");
    }

    private static async Task SendParticipantsAsync(Session session, Viewer[] viewers, bool forceKeyframe)
    {
        var participants = new SessionParticipantsChangedMessage(session.Id, viewers.Length, viewers.Select(v => v.DisplayName).ToArray(), forceKeyframe);
        await SendAsync(session.Host.Socket, participants);
        foreach (var viewer in viewers)
        {
            await SendAsync(viewer.Socket, participants);
        }
    }

    /// <summary>Host to every viewer of its session: a control message, or else the binary packet unparsed.</summary>
    private async Task ForwardToViewersAsync(Host host, ControlMessage? message, ReadOnlyMemory<byte> packet)
    {
        Viewer[] viewers;
        lock (_gate)
        {
            viewers = host.Session?.Viewers.ToArray() ?? [];
        }

        foreach (var viewer in viewers)
        {
            await SendAsync(viewer.Socket, message, packet);
        }
    }

    private async Task ForwardToHostAsync(Viewer viewer, ControlMessage? message, ReadOnlyMemory<byte> packet)
    {
        Host? host;
        lock (_gate)
        {
            host = viewer.Session?.Host;
        }

        if (host is not null)
        {
            await SendAsync(host.Socket, message, packet);
        }
    }

    private static async Task ReadLoopAsync(FramedWebSocket socket, Func<ControlMessage, Task> onControl, Func<ReadOnlyMemory<byte>, Task> onBinary, CancellationToken ct)
    {
        while (await ReceiveAsync(socket, ct) is { } message)
        {
            using (message)
            {
                if (message.MessageType == WebSocketMessageType.Binary)
                {
                    await onBinary(message.Memory);
                }
                else if (ControlPacketSerializer.TryDeserialize(message.Span, out var control))
                {
                    await onControl(control);
                }
            }
        }
    }

    private static async Task<PooledWebSocketMessage?> ReceiveAsync(FramedWebSocket socket, CancellationToken ct)
    {
        try
        {
            return await socket.ReceiveMessageAsync(cancellationToken: ct);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    private static Task SendAsync(FramedWebSocket socket, ControlMessage message) => SendAsync(socket, message, default);

    // A peer that is gone ends through its own receive loop; a failed send to it is dropped here.
    private static async Task SendAsync(FramedWebSocket socket, ControlMessage? message, ReadOnlyMemory<byte> packet)
    {
        try
        {
            await (message is null ? socket.SendBinaryAsync(packet) : socket.SendControlAsync(message));
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException or OperationCanceledException)
        {
        }
    }

    private static PongMessage Pong(PingMessage ping) => new(ping.SentUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false, null);

    private static string NormalizeId(string? id) => DeviceIdentityHelper.TryNormalizeDeviceId(id, out var normalized) ? normalized : id?.Trim() ?? "";

    private sealed class Host(FramedWebSocket socket)
    {
        public FramedWebSocket Socket { get; } = socket;
        public string DeviceId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public HostExecutionMode HostMode { get; set; }
        public Dictionary<string, Viewer> Pending { get; } = new();
        public Session? Session { get; set; }
    }

    private sealed class Viewer(FramedWebSocket socket, string deviceId, string displayName)
    {
        public FramedWebSocket Socket { get; } = socket;
        public string DeviceId { get; } = deviceId;
        public string DisplayName { get; } = displayName;
        public Host? Host { get; set; }
        public string? PendingId { get; set; }
        public Session? Session { get; set; }
        public bool Left { get; set; }
    }

    private sealed class Session(string id, Host host)
    {
        public string Id { get; } = id;
        public Host Host { get; } = host;
        public List<Viewer> Viewers { get; } = new();
        public int StreamEpoch { get; set; } = 1;
    }
}

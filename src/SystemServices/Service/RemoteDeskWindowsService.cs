/*
 * Runs as a hosted background service that keeps one relay WebSocket open, registers the device on
 * it, and reconnects three seconds after each drop until the host stops. Relay control messages
 * are dispatched by type: connect authentication, consent and elevation prompts, session start and
 * end, and settings forwarded to the desktop agent over its pipe; binary packets go either to the
 * session's file transfer manager or to the agent. A named-pipe control server lets local UI read
 * status and submit decisions, which complete waiters keyed by session or request id. Session
 * state sits behind _stateLock, agent replacement is serialized by _agentSwapLock, and a 1.5 s
 * watchdog relaunches the agent when its process exits or the active Windows session changes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.SystemServices.Agent;
using RemoteDesk.App.SystemServices.Configuration;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// Long-running LocalSystem service: maintains relay registration, listens for local UI on named pipe,
/// and spawns interactive-session agents when sessions start.
/// </summary>
internal sealed partial class RemoteDeskWindowsService : BackgroundService, IServiceControlBackend
{
    private readonly ILogger<RemoteDeskWindowsService> _logger;
    private readonly ServiceConfigStore _configStore;
    private readonly NamedPipeServiceControlServer _pipeControlServer;
    /// <summary>
    /// Guards every mutable non-concurrent field below, including the controller id set. Callers
    /// copy what they need under it and do all awaited I/O after releasing it, because a lock
    /// statement cannot contain an await.
    /// </summary>
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Lets only one ReplaceActiveAgentAsync run at a time, so session start, the two elevation
    /// paths and the watchdog never interleave spawning a process with installing it as
    /// _activeAgent.
    /// </summary>
    private readonly SemaphoreSlim _agentSwapLock = new(1, 1);

    private ServicePersistedConfig _config;
    /// <summary>
    /// Generated fresh at each construction and held only in memory; HandleAuthResponseAsync reads
    /// it at verification time, so a rotation affects responses to challenges that were issued
    /// before it.
    /// </summary>
    private string _temporaryPassword;
    private bool _isServerConnected;
    private string? _lastError;
    private FramedWebSocket? _activeSocket;
    /// <summary>
    /// The linked source of the current connection attempt. Cancelling it ends that relay loop
    /// without stopping the service, and the outer loop then reconnects using whatever URL is in
    /// _config.
    /// </summary>
    private CancellationTokenSource? _reconnectConnectionCts;
    /// <summary>
    /// The current remote session. Null means no session; it is replaced with with-expressions when
    /// privilege or participants change, so snapshots taken earlier keep their old values.
    /// </summary>
    private ServiceActiveSessionSnapshot? _activeSession;
    /// <summary>
    /// _activePreset through _activeLocalInputBlocked are session settings replayed into each newly
    /// spawned agent. Session start resets all of them; teardown resets the streams, privacy and
    /// input flags but leaves preset and monitor index until the next session start.
    /// </summary>
    private VideoQualityPreset _activePreset;
    private int _activeMonitorIndex;
    /// <summary>
    /// Null means single-monitor mode using _activeMonitorIndex; an array is kept only when two or
    /// more monitors are streamed at once.
    /// </summary>
    private IReadOnlyList<int>? _activeMonitorStreams;
    private bool _activePrivacyScreen;
    private bool _activeLocalInputBlocked;
    private HostFileTransferManager? _activeFileTransferManager;
    private ConnectedAgentHandle? _activeAgent;
    /// <summary>
    /// Connect challenges keyed by pending session id. Each is removed when its response arrives,
    /// so a proof can be checked once, and expired entries are swept on the next challenge request.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingChallengeEntry> _pendingChallenges = new();
    private readonly MidSessionElevationGate _midSessionElevationGate = new();
    /// <summary>
    /// Waiters for local consent, prompt elevation, agent clipboard queries and clipboard staging
    /// acks. Each is created with RunContinuationsAsynchronously, so completing it from a pipe or
    /// agent handler does not run the waiting handler inline on that caller's thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ConsentChoice>> _pendingConsents = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingElevations = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IReadOnlyList<string>>> _pendingClipboardFileQueries = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingClipboardStageAcks = new();
    /// <summary>
    /// Controller device ids accepted as authors of a password elevation proof; ordinal comparison,
    /// so ids differing only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _activeControllerDeviceIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads the persisted config and creates the pipe server synchronously; the pipe server
    /// receives this instance as its backend but does not start listening until ExecuteAsync.
    /// </summary>
    public RemoteDeskWindowsService(ILogger<RemoteDeskWindowsService> logger)
    {
        _logger = logger;
        _configStore = new ServiceConfigStore();
        _config = _configStore.LoadOrCreateDefault();
        _temporaryPassword = DeviceIdentityHelper.GenerateTemporaryPassword();
        _pipeControlServer = new NamedPipeServiceControlServer(this);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Attempts to enable process privileges before any listener starts; its return value is
        // not used, so startup continues either way.
        PrivilegeEnabler.TryEnableServicePrivileges();
        _pipeControlServer.Start();

        // The watchdog starts before the first connection and runs for the whole service lifetime;
        // it is awaited in the outer finally, before the timer is disposed at method exit.
        using var sessionWatchdogTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(1500));
        var watchdogTask = MonitorSessionSwitchesAsync(sessionWatchdogTimer, stoppingToken);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                string serverUrl;
                // The URL is re-read on every iteration, so a change made by
                // SetServiceServerUrlAsync takes effect on the next reconnect.
                lock (_stateLock)
                {
                    serverUrl = _config.ServerUrl;
                }

                // Cancelled either by service stop or by a server URL change. It is disposed at
                // the end of each loop iteration.
                using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                lock (_stateLock)
                {
                    _reconnectConnectionCts = connectionCts;
                }

                try
                {
                    // A malformed persisted URL makes the Uri constructor throw; that lands in the
                    // general handler, so the service keeps retrying every 3 s and reports the
                    // message as the last error.
                    await ConnectAndRunRelayLoopAsync(new Uri(serverUrl), connectionCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // The error stays readable until the next registration succeeds.
                    SetConnectionState(false, ex.Message);
                    _logger.LogWarning(ex, "Relay connection loop interrupted; retrying shortly.");
                }
                finally
                {
                    // Runs on every exit from the relay loop, including clean closes, so the UI
                    // sees the disconnect. The active session is torn down because its agent and
                    // file manager are bound to the socket that just closed.
                    SetConnectionState(false, _lastError);
                    await TearDownActiveSessionAndAgentAsync().ConfigureAwait(false);
                }

                if (!stoppingToken.IsCancellationRequested)
                {
                    // On service stop this delay throws out of the loop into the outer finally
                    // rather than returning.
                    await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Teardown runs again here so a stop between iterations still releases the agent. The
            // watchdog observes the same stopping token, so awaiting it waits for its loop to
            // exit; any exception it raised is discarded.
            await TearDownActiveSessionAndAgentAsync().ConfigureAwait(false);
            await _pipeControlServer.DisposeAsync().ConfigureAwait(false);

            try
            {
                await watchdogTask.ConfigureAwait(false);
            }
            catch
            {
                /* ignored */
            }
        }
    }

    public uint? GetActiveInteractiveSessionId()
    {
        var state = InteractiveSessionResolver.TryResolveActiveSession();
        return state is null ? null : state.Value.SessionId;
    }

    /// <summary>
    /// TryRemove lets a waiter be completed once; a decision for an unknown or already resolved
    /// session id is dropped without error. The agent's prompt result also arrives through this
    /// method.
    /// </summary>
    public Task SubmitMidSessionElevationDecisionAsync(string sessionId, bool approved, CancellationToken ct)
    {
        if (_pendingElevations.TryRemove(sessionId, out var waiter))
        {
            waiter.TrySetResult(approved);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null or empty sessionId matches whichever session is active, while a non-matching id does
    /// nothing. The relay is told first when its socket is open; local teardown then runs whether
    /// or not that notice could be sent.
    /// </summary>
    public async Task DisconnectActiveSessionAsync(string? sessionId, CancellationToken ct)
    {
        FramedWebSocket? relaySocket;
        string? activeId;

        lock (_stateLock)
        {
            relaySocket = _activeSocket;
            activeId = _activeSession?.SessionId;
        }

        if (activeId is null || (!string.IsNullOrEmpty(sessionId) && !string.Equals(activeId, sessionId, StringComparison.Ordinal)))
        {
            return;
        }

        if (relaySocket is not null && relaySocket.IsOpen)
        {
            await relaySocket.SendControlAsync(
                    new SessionEndMessage(activeId, SessionEndReason.NormalClose, "Stopped by local user."), ct)
                .ConfigureAwait(false);
        }

        await TearDownActiveSessionAndAgentAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A null or whitespace verifier passes validation and clears the unattended password. The host
    /// re-registers on an open socket so the relay learns the new has-unattended flag, then the
    /// local UI gets a fresh status.
    /// </summary>
    public async Task SetUnattendedPasswordVerifierAsync(string? verifierHex, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(verifierHex) && !AuthCrypto.TryParseVerifierHex(verifierHex, out _))
        {
            throw new ArgumentException("Invalid unattended password verifier format.", nameof(verifierHex));
        }

        // The store returns the updated config, which replaces _config only after the call
        // returns, so a throwing store leaves memory unchanged.
        var updated = _configStore.UpdateUnattendedVerifier(verifierHex);

        FramedWebSocket? socket;
        lock (_stateLock)
        {
            _config = updated;
            socket = _activeSocket;
        }

        if (socket is not null && socket.IsOpen)
        {
            await SendRegisterHostAsync(socket, updated, ct).ConfigureAwait(false);
        }

        await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);
    }

    public async Task SetServiceServerUrlAsync(string serverUrl, CancellationToken ct)
    {
        // Only absolute ws or wss URIs pass; an http, https or relative value throws. AbsoluteUri
        // is what gets persisted, so the stored form is the normalized one.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ||
            (!string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Server URL must be an absolute ws:// or wss:// URI.", nameof(serverUrl));
        }

        var updated = _configStore.UpdateServerUrl(uri.AbsoluteUri);

        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            _config = updated;
            cts = _reconnectConnectionCts;
        }

        // Cancelling ends the current connection; the reconnect after the 3 s delay uses the new
        // URL. When no connection attempt has run yet, cts is null and the first loop iteration
        // picks the URL up.
        if (cts is not null)
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }

        await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the active session through the normal disconnect path, so the relay receives a
    /// SessionEnd before uninstall continues.
    /// </summary>
    public async Task PrepareForUninstallAsync(CancellationToken ct)
    {
        string? activeId;
        lock (_stateLock)
        {
            activeId = _activeSession?.SessionId;
        }

        if (activeId is not null)
        {
            await DisconnectActiveSessionAsync(activeId, ct).ConfigureAwait(false);
        }
    }

    public ServiceStatusSnapshot GetStatusSnapshot()
    {
        // HasUnattendedPassword is derived from whether a verifier is stored; the temporary
        // password is included as is, for display in the local UI.
        lock (_stateLock)
        {
            // IsServiceRunning is always true, because the snapshot comes from the running service
            // itself.
            return new ServiceStatusSnapshot(
                IsServiceRunning: true,
                IsServerConnected: _isServerConnected,
                DeviceId: _config.DeviceId,
                TemporaryPassword: _temporaryPassword,
                HasUnattendedPassword: !string.IsNullOrWhiteSpace(_config.UnattendedPasswordVerifierHex),
                ServerUrl: _config.ServerUrl,
                ActiveSession: _activeSession,
                LastError: _lastError);
        }
    }

    /// <summary>
    /// Clients that received the old password can no longer authenticate, because verification
    /// reads _temporaryPassword when the response arrives. The status broadcast is started but not
    /// awaited, so the method stays synchronous.
    /// </summary>
    public string RotateTemporaryPassword()
    {
        var password = DeviceIdentityHelper.GenerateTemporaryPassword();
        ServiceStatusSnapshot broadcastSnapshot;
        lock (_stateLock)
        {
            _temporaryPassword = password;
            broadcastSnapshot = GetStatusSnapshot();
        }

        _pipeControlServer.BroadcastStatusAsync(broadcastSnapshot, CancellationToken.None);
        return password;
    }

    /// <summary>
    /// Same one-shot pattern as elevation decisions: the first decision for a pending id wins and
    /// later ones are dropped.
    /// </summary>
    public Task SubmitConsentDecisionAsync(string pendingSessionId, ConsentChoice choice, CancellationToken ct)
    {
        if (_pendingConsents.TryRemove(pendingSessionId, out var waiter))
        {
            _ = waiter.TrySetResult(choice);
        }

        return Task.CompletedTask;
    }

    private async Task ConnectAndRunRelayLoopAsync(Uri serverUri, CancellationToken ct)
    {
        using var socket = new ClientWebSocket();
        // Sends WebSocket keep-alive frames every 20 s, so idle periods between sessions still
        // carry traffic.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        await socket.ConnectAsync(serverUri, ct).ConfigureAwait(false);

        var framed = new FramedWebSocket(socket);

        lock (_stateLock)
        {
            // Published before registration so other methods can send on it; registration itself
            // goes out right after, using a config snapshot.
            _activeSocket = framed;
        }

        ServicePersistedConfig cfg;
        lock (_stateLock)
        {
            cfg = _config;
        }

        await SendRegisterHostAsync(framed, cfg, ct).ConfigureAwait(false);

        try
        {
            while (!ct.IsCancellationRequested && framed.IsOpen)
            {
                // The received buffer is released at the end of each iteration, so each consumer
                // below is awaited before the loop continues instead of being started in the
                // background.
                using var message = await framed.ReceiveMessageAsync(cancellationToken: ct).ConfigureAwait(false);
                if (message is null)
                {
                    break;
                }

                if (message.Value.MessageType == WebSocketMessageType.Text)
                {
                    // Text frames carry control packets; one that cannot be decoded is skipped
                    // without closing the connection.
                    if (!ControlPacketSerializer.TryDeserialize(message.Value.Span, out var control) || control is null)
                    {
                        continue;
                    }

                    await HandleServerControlMessageAsync(framed, control, ct).ConfigureAwait(false);
                    continue;
                }

                // Frames that are neither text nor binary are ignored here.
                if (message.Value.MessageType != WebSocketMessageType.Binary)
                {
                    continue;
                }

                // Binary packets must carry the inbound direction and a readable packet type;
                // others are dropped.
                if (!BinaryPacketSerializer.ValidateDirection(message.Value.Span, isOutbound: false))
                {
                    continue;
                }

                if (!BinaryPacketSerializer.TryPeekPacketType(message.Value.Span, out var kind))
                {
                    continue;
                }

                // File transfer packets go to the current session's manager; with no session they
                // are dropped rather than forwarded to the agent.
                if (kind is BinaryPacketType.FileTransferBegin or BinaryPacketType.FileTransferChunk)
                {
                    HostFileTransferManager? fileMgr;
                    lock (_stateLock)
                    {
                        fileMgr = _activeFileTransferManager;
                    }

                    if (fileMgr is not null)
                    {
                        await fileMgr.TryHandleBinaryPacketAsync(message.Value.Memory, ct).ConfigureAwait(false);
                    }

                    continue;
                }

                // Any other binary packet is passed unchanged to the current agent.
                await ForwardBinaryToAgentAsync(message.Value.Memory, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_stateLock)
            {
                // Cleared only if it is still this connection's socket, so a socket published by a
                // later attempt is left in place.
                if (ReferenceEquals(_activeSocket, framed))
                {
                    _activeSocket = null;
                }
            }

            await framed.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static ValueTask SendRegisterHostAsync(FramedWebSocket socket, ServicePersistedConfig cfg, CancellationToken ct)
    {
        // The registration token is derived from the device id and the persisted device secret.
        // The message also advertises Admin privilege, service mode, whether an unattended
        // password is set, and the machine name.
        var token = DeviceIdentityHelper.ComputeRegistrationToken(cfg.DeviceId, cfg.DeviceSecret);
        var register = new RegisterHostMessage(
            cfg.DeviceId,
            token,
            PrivilegeLevel.Admin,
            HostExecutionMode.Service,
            !string.IsNullOrWhiteSpace(cfg.UnattendedPasswordVerifierHex),
            1,
            Environment.MachineName);
        return socket.SendControlAsync(register, ct);
    }

    private async Task HandleServerControlMessageAsync(FramedWebSocket socket, ControlMessage message, CancellationToken ct)
    {
        switch (message)
        {
            case RegisterHostAckMessage ack:
                // A successful ack clears the last error; a failed one shows the relay's error
                // message to the UI and marks the host disconnected.
                SetConnectionState(ack.Success, ack.Success ? null : ack.ErrorMessage);
                break;
            case PingMessage ping:
                // Echoes the sender's timestamp next to the host's own clock, plus EndToEnd and
                // ProbeId, so the requester can match the reply to its probe.
                await socket.SendControlAsync(
                        new PongMessage(ping.SentUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            EndToEnd: ping.EndToEnd, ProbeId: ping.ProbeId), ct)
                    .ConfigureAwait(false);
                break;

            case AuthChallengeRequestMessage authReq:
                await HandleAuthChallengeRequestAsync(socket, authReq, ct).ConfigureAwait(false);
                break;

            case AuthResponseMessage authResp:
                await HandleAuthResponseAsync(socket, authResp, ct).ConfigureAwait(false);
                break;

            case IncomingConsentPromptMessage prompt:
                // Run on the thread pool because it waits up to 45 s for a decision while the
                // receive loop must keep reading, notably the ConnectCancel that can resolve it
                // early.
                _ = Task.Run(() => HandleIncomingConsentAsync(socket, prompt, ct), CancellationToken.None);
                break;

            // Completing the waiter with Timeout makes the consent handler reply Timeout. The
            // local UI is told the prompt was cancelled even when no waiter existed.
            case ConnectCancelMessage cancelSess:
                if (!string.IsNullOrEmpty(cancelSess.PendingSessionId))
                {
                    if (_pendingConsents.TryRemove(cancelSess.PendingSessionId, out var waiter))
                    {
                        waiter.TrySetResult(ConsentChoice.Timeout);
                    }

                    await _pipeControlServer.BroadcastConsentCancelledAsync(cancelSess.PendingSessionId, ct).ConfigureAwait(false);
                }

                break;

            case SessionStartedMessage started:
                await HandleSessionStartedAsync(socket, started, ct).ConfigureAwait(false);
                break;

            case SelectMonitorMessage selectMonitor:
                // Forwarded to the agent first, then recorded, and the multi-stream list is
                // cleared so a replacement agent replays single-monitor mode.
                await ForwardControlToAgentAsync(
                        new AgentControlEnvelope(
                            AgentControlKind.SelectMonitor,
                            MonitorIndex: selectMonitor.MonitorIndex,
                            MonitorIndices: null),
                        ct)
                    .ConfigureAwait(false);
                lock (_stateLock)
                {
                    _activeMonitorIndex = selectMonitor.MonitorIndex;
                    _activeMonitorStreams = null;
                }

                break;

            case SetMonitorStreamsMessage setStreams:
            {
                // Example: [2] sets the index to 2 and clears streams; [0, 1] stores a copied
                // array and leaves the index unchanged; an empty or missing list is forwarded as
                // empty, clears streams and keeps the index.
                var streamIndices = setStreams.MonitorIndices ?? [];
                await ForwardControlToAgentAsync(
                        new AgentControlEnvelope(
                            AgentControlKind.SetMonitorStreams,
                            MonitorIndices: streamIndices),
                        ct)
                    .ConfigureAwait(false);
                lock (_stateLock)
                {
                    _activeMonitorStreams = streamIndices.Count >= 2 ? streamIndices.ToArray() : null;
                    if (streamIndices.Count == 1)
                    {
                        _activeMonitorIndex = streamIndices[0];
                    }
                }

                break;
            }

            case SetQualityPresetMessage quality:
                await ForwardControlToAgentAsync(
                        new AgentControlEnvelope(
                            AgentControlKind.SetQualityPreset,
                            QualityPreset: quality.Preset),
                        ct)
                    .ConfigureAwait(false);
                lock (_stateLock)
                {
                    _activePreset = quality.Preset;
                }

                break;

            case ClipboardSyncMessage clip:
                // Forwarded only and not stored, so an agent spawned later does not receive this
                // text.
                await ForwardControlToAgentAsync(new AgentControlEnvelope(
                            AgentControlKind.SetClipboardText,
                            ClipboardText: clip.Text),
                        ct)
                    .ConfigureAwait(false);
                break;

            case SessionChatMessage chat:
                // Blank chat is dropped, and a missing sender name is replaced with a fixed
                // fallback label.
                if (!string.IsNullOrWhiteSpace(chat.Text))
                {
                    await ForwardControlToAgentAsync(new AgentControlEnvelope(
                                AgentControlKind.DeliverIncomingChat,
                                SessionId: chat.SessionId,
                                ChatText: chat.Text,
                                ChatSentUnixMs: chat.SentUnixMs,
                                ChatSenderName: string.IsNullOrWhiteSpace(chat.SenderDisplayName)
                                    ? "Đối tác"
                                    : chat.SenderDisplayName),
                            ct)
                        .ConfigureAwait(false);
                }

                break;

            case SpecialActionMessage special:
            {
                // Locking the workstation and blocking local input need more than Standard
                // privilege; with no session the privilege defaults to Standard, so they are
                // refused. The refusal echoes the current privacy and input state with an info
                // message, and every other action is forwarded unchecked.
                if (special.Action is SpecialActionKind.LockWorkstation or SpecialActionKind.BlockLocalInput)
                {
                    PrivilegeLevel privilege;
                    string? sid;
                    bool privacy;
                    bool blocked;
                    lock (_stateLock)
                    {
                        privilege = _activeSession?.GrantedPrivilege ?? PrivilegeLevel.Standard;
                        sid = _activeSession?.SessionId;
                        privacy = _activePrivacyScreen;
                        blocked = _activeLocalInputBlocked;
                    }

                    if (privilege <= PrivilegeLevel.Standard)
                    {
                        if (sid is not null && socket.IsOpen)
                        {
                            await socket.SendControlAsync(new HostSystemStateChangedMessage(
                                    sid,
                                    privacy,
                                    blocked,
                                    InfoMessage: "Cần nâng quyền Admin để dùng tính năng này."),
                                ct)
                                .ConfigureAwait(false);
                        }

                        break;
                    }
                }

                await ForwardControlToAgentAsync(new AgentControlEnvelope(
                            AgentControlKind.SpecialAction,
                            SpecialAction: special.Action),
                        ct)
                    .ConfigureAwait(false);
                break;
            }

            case SessionParticipantsChangedMessage participants:
                await HandleSessionParticipantsChangedAsync(participants, ct).ConfigureAwait(false);
                break;

            case ElevationRequestMessage elevReq:
                // Prompt elevation, password elevation and clipboard pulls run on the thread pool
                // because each waits on a prompt or the agent; the challenge request runs inline
                // because it only issues and sends.
                _ = Task.Run(() => HandleMidSessionElevationAsync(socket, elevReq, ct), CancellationToken.None);
                break;

            case ElevationChallengeRequestMessage elevChallenge:
                await HandleElevationChallengeRequestAsync(socket, elevChallenge, ct).ConfigureAwait(false);
                break;

            case ElevationAuthRequestMessage elevAuth:
                _ = Task.Run(() => HandlePasswordElevationAuthAsync(socket, elevAuth, ct), CancellationToken.None);
                break;

            case PullHostClipboardFilesRequestMessage pullFiles:
                _ = Task.Run(() => HandlePullHostClipboardFilesAsync(pullFiles, ct), CancellationToken.None);
                break;

            case SessionEndMessage end:
                // Any SessionEnd tears down whatever session is active; its session id and reason
                // are not compared.
                await TearDownActiveSessionAndAgentAsync().ConfigureAwait(false);
                break;

            // Control messages not matched above are offered to the file transfer manager, and are
            // dropped when no session is active.
            default:
            {
                HostFileTransferManager? fileMgr;
                lock (_stateLock)
                {
                    fileMgr = _activeFileTransferManager;
                }

                if (fileMgr is not null)
                {
                    await fileMgr.TryHandleControlMessageAsync(message, ct).ConfigureAwait(false);
                }

                break;
            }
        }
    }

    private async Task HandleAuthChallengeRequestAsync(FramedWebSocket socket, AuthChallengeRequestMessage req, CancellationToken ct)
    {
        // Expired challenges are purged first, which also keeps the table from growing while no
        // responses arrive.
        SweepExpiredChallenges();

        var serviceNonce = AuthCrypto.GenerateNonceHex();
        // The nonce mixes the relay's nonce with a fresh one from this service, so the proof
        // depends on a value the relay does not choose alone.
        var combinedNonce = AuthCrypto.CombineNonces(req.ServerNonce, serviceNonce);

        string hostDeviceId;
        lock (_stateLock)
        {
            hostDeviceId = _config.DeviceId;
        }

        // Valid for 15 s and keyed by pending session id; a second request for the same id
        // overwrites the first challenge.
        _pendingChallenges[req.PendingSessionId] = new PendingChallengeEntry(
            req.ControllerDeviceId,
            combinedNonce,
            DateTimeOffset.UtcNow.AddSeconds(15));

        await socket.SendControlAsync(
                new AuthChallengeMessage(
                    req.PendingSessionId,
                    hostDeviceId,
                    combinedNonce),
                ct)
            .ConfigureAwait(false);
    }

    private async Task HandleAuthResponseAsync(FramedWebSocket socket, AuthResponseMessage resp, CancellationToken ct)
    {
        // The challenge is removed before checking, so a repeated response for the same pending
        // id, or one with no challenge, fails with AuthFailed.
        if (!_pendingChallenges.TryRemove(resp.PendingSessionId, out var challenge))
        {
            await socket.SendControlAsync(
                    new AuthVerifyResultMessage(resp.PendingSessionId, false,
                        MatchedCredentialKind.None, PrivilegeLevel.Standard, ConnectErrorCode.AuthFailed), ct)
                .ConfigureAwait(false);
            return;
        }

        // Example: a challenge issued at t expires at t+15 s; a response at t+16 s is rejected,
        // and the entry has already been removed above.
        if (challenge.ExpiresAt < DateTimeOffset.UtcNow)
        {
            await socket.SendControlAsync(
                new AuthVerifyResultMessage(resp.PendingSessionId, false,
                    MatchedCredentialKind.None, PrivilegeLevel.Standard, ConnectErrorCode.AuthFailed), ct);
            return;
        }

        ServicePersistedConfig cfg;
        string temporaryPassword;
        lock (_stateLock)
        {
            cfg = _config;
            temporaryPassword = _temporaryPassword;
        }

        // The temporary verifier is rebuilt from the device id and the current password. If no
        // valid unattended verifier is stored, parsing fails and unattendedReady excludes that
        // credential.
        var tempVerifier = AuthCrypto.ComputePasswordVerifier(cfg.DeviceId, temporaryPassword);

        bool unattendedReady = AuthCrypto.TryParseVerifierHex(cfg.UnattendedPasswordVerifierHex, out var unattendedBytes);

        // The proof is checked against both credentials using the pending id, both device ids and
        // the combined nonce; the result names the credential that matched, or None.
        var credential = AuthCrypto.EvaluateDualCredentials(
            tempVerifier.AsSpan(),
            tempSecretWasGenerated: !string.IsNullOrEmpty(temporaryPassword),
            unattendedBytes.AsSpan(),
            unattendedReady,
            resp.PendingSessionId,
            hostDeviceId: cfg.DeviceId,
            requestorDeviceId: challenge.ControllerDeviceId,
            combinedNonceHex: challenge.CombinedNonce,
            clientProofHex: resp.ProofHex);

        var resolved = InteractiveSessionResolver.TryResolveActiveSession();

        // The temporary password needs an active display session, reported as ConsentDenied when
        // there is none, and grants Admin.
        if (credential == MatchedCredentialKind.Temporary)
        {
            if (resolved is null)
            {
                await socket.SendControlAsync(
                        new AuthVerifyResultMessage(resp.PendingSessionId, false,
                            MatchedCredentialKind.None, PrivilegeLevel.Standard, ConnectErrorCode.ConsentDenied), ct)
                    .ConfigureAwait(false);
                return;
            }

            await socket.SendControlAsync(
                    new AuthVerifyResultMessage(resp.PendingSessionId, Success: true, MatchedCredentialKind.Temporary,
                        GrantedPrivilege: PrivilegeLevel.Admin, ErrorCode: ConnectErrorCode.None), ct)
                .ConfigureAwait(false);
            return;
        }

        // The unattended password needs a session with an interactive user token and grants only
        // Standard; Admin then needs prompt or password elevation later.
        if (credential == MatchedCredentialKind.Unattended)
        {
            if (resolved is null || !resolved.Value.HasInteractiveUserToken)
            {
                await socket.SendControlAsync(
                        new AuthVerifyResultMessage(resp.PendingSessionId, false, MatchedCredentialKind.None,
                            PrivilegeLevel.Standard, ConnectErrorCode.HostOfflineOrNoInteractiveDesktop), ct)
                    .ConfigureAwait(false);
                return;
            }

            await socket.SendControlAsync(
                new AuthVerifyResultMessage(resp.PendingSessionId, Success: true, MatchedCredentialKind.Unattended,
                    GrantedPrivilege: PrivilegeLevel.Standard, ErrorCode: ConnectErrorCode.None), ct);
            return;
        }

        await socket.SendControlAsync(
                new AuthVerifyResultMessage(resp.PendingSessionId, false, MatchedCredentialKind.None, PrivilegeLevel.Standard,
                    ConnectErrorCode.AuthFailed), ct)
            .ConfigureAwait(false);
    }

    private async Task HandleIncomingConsentAsync(FramedWebSocket socket, IncomingConsentPromptMessage prompt, CancellationToken ct)
    {
        var sessionState = InteractiveSessionResolver.TryResolveActiveSession();
        // Without an interactive user there is nobody to ask, so the host answers Timeout at once
        // with Standard privilege.
        if (sessionState is null || !sessionState.Value.HasInteractiveUserToken)
        {
            await socket.SendControlAsync(
                    new ConsentDecisionMessage(prompt.PendingSessionId, ConsentChoice.Timeout, PrivilegeLevel.Standard, false), ct)
                .ConfigureAwait(false);
            return;
        }

        // Example: a requested 60 s becomes 45, 2 becomes 5, and 20 stays 20.
        var timeoutSec = Math.Clamp(prompt.TimeoutSeconds, 5, 45);
        var waiter = new TaskCompletionSource<ConsentChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before any prompt is shown, so an immediate answer from the UI or agent finds
        // the waiter.
        _pendingConsents[prompt.PendingSessionId] = waiter;

        ConnectedAgentHandle? ephemeralPromptAgent = null;

        try
        {
            var broadcasted = await _pipeControlServer.BroadcastConsentPromptAsync(
                    new ServiceConsentRequestEvent(prompt.PendingSessionId, prompt.ControllerDeviceId,
                        prompt.ControllerDisplayName, timeoutSec), ct)
                .ConfigureAwait(false);

            // The local UI pipe is tried first. If no client received the prompt, the existing
            // agent is used, and failing that a short-lived user-mode agent is spawned just to
            // show it.
            if (!broadcasted)
            {
                var sentToExisting = false;
                ConnectedAgentHandle? existing;
                lock (_stateLock)
                {
                    existing = _activeAgent;
                }

                var consentPromptEnvelope = new AgentControlEnvelope(
                    AgentControlKind.PromptConsent,
                    RequestId: prompt.PendingSessionId,
                    ControllerDeviceId: prompt.ControllerDeviceId,
                    ControllerDisplayName: prompt.ControllerDisplayName,
                    TimeoutSeconds: timeoutSec,
                    ClipboardText: null);

                if (existing is not null && existing.Pipe is { IsConnected: true })
                {
                    try
                    {
                        await AgentPipeFraming.WriteControlAsync(existing.Pipe, consentPromptEnvelope, existing.WriteLock, ct)
                            .ConfigureAwait(false);
                        sentToExisting = true;
                    }
                    catch
                    {
                        /* ignored */
                    }
                }

                if (!sentToExisting)
                {
                    ephemeralPromptAgent = await TrySpawnConnectedAgentAsync(
                        sessionState.Value.SessionId,
                        DesktopAgentExecutionMode.User,
                        socket: socket,
                        sessionIdForMonitors: null,
                        ct).ConfigureAwait(false);

                    // If the spawn fails, no prompt is shown anywhere and the wait below runs to
                    // its timeout.
                    if (ephemeralPromptAgent is not null)
                    {
                        await AgentPipeFraming
                            .WriteControlAsync(ephemeralPromptAgent.Pipe, consentPromptEnvelope, ephemeralPromptAgent.WriteLock, ct)
                            .ConfigureAwait(false);
                    }
                }
            }

            ConsentChoice finalChoice;
            try
            {
                // A timeout becomes ConsentChoice.Timeout; cancellation of ct is not caught and
                // ends the handler without a reply, though the finally still cleans up.
                finalChoice = await waiter.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSec), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                finalChoice = ConsentChoice.Timeout;
            }

            // Only Allow grants Admin; Deny, Timeout and any other choice give Standard.
            var granted = finalChoice == ConsentChoice.Allow
                ? PrivilegeLevel.Admin
                : PrivilegeLevel.Standard;

            await socket.SendControlAsync(
                    new ConsentDecisionMessage(prompt.PendingSessionId, finalChoice, granted, false), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry by key whatever waiter it holds, then disposes the prompt-only
            // agent if one was spawned.
            _pendingConsents.TryRemove(prompt.PendingSessionId, out _);
            if (ephemeralPromptAgent is not null)
            {
                await ephemeralPromptAgent.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task HandleSessionStartedAsync(FramedWebSocket socket, SessionStartedMessage started, CancellationToken ct)
    {
        bool sessionAlreadyAttached = false;
        bool currentPrivacy = false;
        bool currentBlocked = false;

        // Re-attach case: same session id with a connected agent pipe. A further controller
        // joining an existing session takes this path and keeps the running agent instead of
        // spawning a new one.
        lock (_stateLock)
        {
            if (_activeSession is not null &&
                string.Equals(_activeSession.SessionId, started.SessionId, StringComparison.Ordinal) &&
                _activeAgent?.Pipe is { IsConnected: true })
            {
                sessionAlreadyAttached = true;
                currentPrivacy = _activePrivacyScreen;
                currentBlocked = _activeLocalInputBlocked;
                if (!string.IsNullOrWhiteSpace(started.ControllerDeviceId))
                {
                    _activeControllerDeviceIds.Add(started.ControllerDeviceId);
                }
            }
        }

        if (sessionAlreadyAttached)
        {
            // The agent is told about the new participant and asked for a keyframe, so the joining
            // controller gets a full picture instead of deltas.
            await ForwardControlToAgentAsync(new AgentControlEnvelope(
                        AgentControlKind.UpdateSessionParticipants,
                        SessionId: started.SessionId,
                        ControllerDeviceId: started.ControllerDeviceId,
                        ControllerDisplayName: started.ControllerDisplayName,
                        ControllerCount: 1,
                        ForceKeyframe: true),
                    ct)
                .ConfigureAwait(false);

            // Privacy or input-block state is resent only when one of them is on, since a
            // controller joining without these messages assumes both off.
            if ((currentPrivacy || currentBlocked) && socket.IsOpen)
            {
                await socket.SendControlAsync(
                        new HostSystemStateChangedMessage(started.SessionId, currentPrivacy, currentBlocked),
                        ct)
                    .ConfigureAwait(false);
            }

            return;
        }

        var sessionState = InteractiveSessionResolver.TryResolveActiveSession();
        if (sessionState is null)
        {
            await socket.SendControlAsync(
                    new SessionEndMessage(started.SessionId, SessionEndReason.Error, "No interactive Windows display session."), ct)
                .ConfigureAwait(false);
            return;
        }

        // Admin sessions run the agent in System mode and all others in User mode.
        DesktopAgentExecutionMode agentMode =
            started.GrantedPrivilege == PrivilegeLevel.Admin ? DesktopAgentExecutionMode.System : DesktopAgentExecutionMode.User;

        var isLoopbackSession = started.IsLoopback;

        // The send callbacks capture this socket and use CancellationToken.None, so file transfer
        // sends are not tied to this handler's token.
        var fileMgr = new HostFileTransferManager(
            started.SessionId,
            msg => socket.SendControlAsync(msg, CancellationToken.None),
            bin => socket.SendBinaryAsync(bin, CancellationToken.None),
            InteractiveSessionResolver.TryResolveActiveUserProfilePath,
            defaultUploadDirectoryOverride: null,
            onClipboardStageCompletedAsync: (stagedPaths, autoPaste, stageCt) =>
            {
                // Auto-paste after staging is suppressed for loopback sessions; staged files are
                // still placed on the clipboard, and the agent's ack is awaited for up to 5 s.
                var paste = autoPaste && !isLoopbackSession;
                return StageAgentClipboardFilesAsync(
                    stagedPaths,
                    paste,
                    TimeSpan.FromSeconds(5),
                    stageCt);
            });

        HostFileTransferManager? prevTransferMgr;
        lock (_stateLock)
        {
            // Settings are reset to defaults before the agent spawns, because
            // ReplaceActiveAgentAsync reads them to build the agent's StartSession.
            _activePreset = VideoQualityPreset.Balanced;
            _activeMonitorIndex = 0;
            _activeMonitorStreams = null;
            _activePrivacyScreen = false;
            _activeLocalInputBlocked = false;
            _activeControllerDeviceIds.Clear();
            if (!string.IsNullOrWhiteSpace(started.ControllerDeviceId))
            {
                _activeControllerDeviceIds.Add(started.ControllerDeviceId);
            }

            prevTransferMgr = _activeFileTransferManager;
            _activeFileTransferManager = fileMgr;
            _activeSession = new ServiceActiveSessionSnapshot(
                started.SessionId,
                started.ControllerDeviceId,
                started.ControllerDisplayName,
                started.GrantedPrivilege,
                started.IsLoopback,
                ControllerCount: 1,
                ControllerDisplayNames: null);
        }

        if (prevTransferMgr is not null)
        {
            // The previous file manager is disposed after the swap, outside the lock, so no new
            // packets reach it.
            await prevTransferMgr.DisposeAsync().ConfigureAwait(false);
        }

        // Status is broadcast before the agent spawns, so the UI shows the session even if the
        // spawn then fails and teardown broadcasts again.
        await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);

        var attached = await ReplaceActiveAgentAsync(
            sessionState.Value.SessionId,
            agentMode,
            socket,
            started.SessionId,
            started.ControllerDeviceId,
            started.ControllerDisplayName,
            started.GrantedPrivilege,
            ct).ConfigureAwait(false);

        if (!attached)
        {
            await socket.SendControlAsync(
                    new SessionEndMessage(started.SessionId, SessionEndReason.Error,
                        "Failed to start desktop session agent."), ct)
                .ConfigureAwait(false);
            await TearDownActiveSessionAndAgentAsync().ConfigureAwait(false);
        }
    }

    private async Task HandleMidSessionElevationAsync(FramedWebSocket socket, ElevationRequestMessage req, CancellationToken ct)
    {
        ServiceActiveSessionSnapshot? session;
        lock (_stateLock)
        {
            session = _activeSession;
        }

        // Requests for a session other than the active one are ignored without a reply; an Admin
        // session is answered with success at once.
        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        if (session.GrantedPrivilege == PrivilegeLevel.Admin)
        {
            await socket.SendControlAsync(
                    new ElevationResultMessage(session.SessionId, true, ElevationState.Elevated, PrivilegeLevel.Admin), ct)
                .ConfigureAwait(false);
            return;
        }

        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by session id, so a second prompt request for the same session replaces this
        // waiter; the finally below removes only this exact waiter.
        _pendingElevations[session.SessionId] = waiter;

        try
        {
            var prompted = await _pipeControlServer
                .BroadcastMidSessionElevationPromptAsync(
                    new ServiceMidSessionElevationEvent(session.SessionId, session.ControllerDeviceId, session.ControllerDisplayName, 30), ct)
                .ConfigureAwait(false);

            // The local UI pipe is tried first; the agent shows the prompt only when no UI client
            // received it.
            if (!prompted)
            {
                await ForwardControlToAgentAsync(
                        new AgentControlEnvelope(
                            AgentControlKind.PromptMidSessionElevation,
                            RequestId: session.SessionId,
                            ControllerDeviceId: session.ControllerDeviceId,
                            ControllerDisplayName: session.ControllerDisplayName,
                            TimeoutSeconds: 30),
                        ct)
                    .ConfigureAwait(false);
            }

            bool outcome = false;
            try
            {
                // 30 s to answer; a timeout replies TimedOut, and cancellation of ct is not caught
                // here, so no result is sent in that case.
                outcome = await waiter.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                await socket.SendControlAsync(
                        new ElevationResultMessage(session.SessionId, false, ElevationState.TimedOut,
                            session.GrantedPrivilege, ErrorMessage: "Host elevation confirmation timed out."), ct)
                    .ConfigureAwait(false);
                return;
            }

            if (!outcome)
            {
                await socket.SendControlAsync(
                        new ElevationResultMessage(session.SessionId, false, ElevationState.Denied,
                            session.GrantedPrivilege, ErrorMessage: "Host user declined elevation."), ct)
                    .ConfigureAwait(false);
                return;
            }

            // The session may have ended while the prompt was open; no SYSTEM agent is started
            // for it then.
            lock (_stateLock)
            {
                if (_activeSession?.SessionId != session.SessionId)
                {
                    return;
                }
            }

            // If no display session exists any more, the handler returns without sending a result.
            var adminState = InteractiveSessionResolver.TryResolveActiveSession();
            if (adminState is null)
            {
                return;
            }

            // The new SYSTEM agent replaces the current one; on failure the old agent stays in
            // place and the session keeps its privilege.
            var attached = await ReplaceActiveAgentAsync(
                adminState.Value.SessionId,
                DesktopAgentExecutionMode.System,
                socket,
                session.SessionId,
                session.ControllerDeviceId,
                session.ControllerDisplayName,
                PrivilegeLevel.Admin,
                ct).ConfigureAwait(false);

            if (!attached)
            {
                await socket.SendControlAsync(
                        new ElevationResultMessage(session.SessionId, false, ElevationState.Failed,
                            session.GrantedPrivilege, ErrorMessage: "Failed to launch elevated desktop agent."), ct)
                    .ConfigureAwait(false);
                return;
            }

            lock (_stateLock)
            {
                if (_activeSession is not null && _activeSession.SessionId == session.SessionId)
                {
                    _activeSession = _activeSession with { GrantedPrivilege = PrivilegeLevel.Admin };
                }
            }

            // The privilege change is sent before the elevation result, so the controller has the
            // new level when it sees success.
            await socket.SendControlAsync(
                    new HostPrivilegeChangedMessage(session.SessionId, PrivilegeLevel.Admin, HostExecutionMode.Service), ct)
                .ConfigureAwait(false);
            await socket.SendControlAsync(
                    new ElevationResultMessage(session.SessionId, true, ElevationState.Elevated, PrivilegeLevel.Admin), ct)
                .ConfigureAwait(false);
            await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);
        }
        finally
        {
            // Only this request's own waiter is removed; a newer one for the session stays.
            _pendingElevations.TryRemove(KeyValuePair.Create(session.SessionId, waiter));
        }
    }

    private async Task HandleElevationChallengeRequestAsync(
        FramedWebSocket socket,
        ElevationChallengeRequestMessage req,
        CancellationToken ct)
    {
        // Runs the shared sweep, which also purges expired elevation challenges in the gate.
        SweepExpiredChallenges();

        ServiceActiveSessionSnapshot? session;
        ServicePersistedConfig cfg;
        lock (_stateLock)
        {
            session = _activeSession;
            cfg = _config;
        }

        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // The gate issues a challenge bound to the session id, the controller's challenge id, the
        // device id and the stored unattended verifier; the returned message is sent unchanged.
        var challenge = _midSessionElevationGate.IssueChallenge(
            session.SessionId,
            req.ChallengeId,
            cfg.DeviceId,
            cfg.UnattendedPasswordVerifierHex);

        await socket.SendControlAsync(challenge, ct).ConfigureAwait(false);
    }

    private async Task HandlePasswordElevationAuthAsync(
        FramedWebSocket socket,
        ElevationAuthRequestMessage req,
        CancellationToken ct)
    {
        ServiceActiveSessionSnapshot? session;
        ServicePersistedConfig cfg;
        string[] registeredControllerIds;
        lock (_stateLock)
        {
            session = _activeSession;
            cfg = _config;
            // Example: a set {A, B} gives [A, B]; an empty set with session controller C gives
            // [C]; with no session it gives an empty array and the method returns below.
            registeredControllerIds = _activeControllerDeviceIds.Count > 0
                ? _activeControllerDeviceIds.ToArray()
                : session is not null ? [session.ControllerDeviceId] : [];
        }

        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // Any privilege above Standard counts as elevated, and the reply echoes the challenge id.
        if (session.GrantedPrivilege > PrivilegeLevel.Standard)
        {
            await socket.SendControlAsync(
                    new ElevationResultMessage(
                        session.SessionId,
                        Success: true,
                        State: ElevationState.Elevated,
                        Privilege: session.GrantedPrivilege,
                        ChallengeId: req.ChallengeId),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        // Example: [A, B] with session controller A stays [A, B]; [B] with controller A becomes
        // [B, A]. Capacity leaves room for that one append.
        var acceptableAuthors = new List<string>(registeredControllerIds.Length + 1);
        acceptableAuthors.AddRange(registeredControllerIds);
        if (!string.IsNullOrWhiteSpace(session.ControllerDeviceId) &&
            !acceptableAuthors.Contains(session.ControllerDeviceId, StringComparer.Ordinal))
        {
            acceptableAuthors.Add(session.ControllerDeviceId);
        }

        // The proof is checked and the challenge consumed in one call, so a proof cannot be reused
        // for a second elevation.
        var verify = _midSessionElevationGate.VerifyAndConsumeProof(
            session.SessionId,
            req.ChallengeId,
            cfg.DeviceId,
            cfg.UnattendedPasswordVerifierHex,
            acceptableAuthors,
            req.ProofHex);

        if (verify.Status != MidSessionElevationAuthStatus.Verified)
        {
            // Expired, unknown or wrong-password proofs report Denied; any other failure status
            // reports Failed. The gate's user message is passed through as the error text.
            var failState = verify.Status is MidSessionElevationAuthStatus.ChallengeInvalidOrExpired
                or MidSessionElevationAuthStatus.AuthenticationFailed
                ? ElevationState.Denied
                : ElevationState.Failed;

            await socket.SendControlAsync(
                    new ElevationResultMessage(
                        session.SessionId,
                        Success: false,
                        State: failState,
                        Privilege: session.GrantedPrivilege,
                        ErrorMessage: verify.UserMessage,
                        ChallengeId: req.ChallengeId),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        var adminState = InteractiveSessionResolver.TryResolveActiveSession();
        if (adminState is null)
        {
            await socket.SendControlAsync(
                    new ElevationResultMessage(
                        session.SessionId,
                        Success: false,
                        State: ElevationState.Failed,
                        Privilege: session.GrantedPrivilege,
                        ErrorMessage: "Không tìm thấy phiên màn hình Windows đang hoạt động.",
                        ChallengeId: req.ChallengeId),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        var attached = await ReplaceActiveAgentAsync(
            adminState.Value.SessionId,
            DesktopAgentExecutionMode.System,
            socket,
            session.SessionId,
            session.ControllerDeviceId,
            session.ControllerDisplayName,
            PrivilegeLevel.Admin,
            ct).ConfigureAwait(false);

        if (!attached)
        {
            await socket.SendControlAsync(
                    new ElevationResultMessage(
                        session.SessionId,
                        Success: false,
                        State: ElevationState.Failed,
                        Privilege: session.GrantedPrivilege,
                        ErrorMessage: "Không thể khởi chạy tác nhân SYSTEM nâng quyền.",
                        ChallengeId: req.ChallengeId),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        lock (_stateLock)
        {
            if (_activeSession is not null && _activeSession.SessionId == session.SessionId)
            {
                _activeSession = _activeSession with { GrantedPrivilege = PrivilegeLevel.Admin };
            }
        }

        await socket.SendControlAsync(
                new HostPrivilegeChangedMessage(session.SessionId, PrivilegeLevel.Admin, HostExecutionMode.Service),
                ct)
            .ConfigureAwait(false);
        await socket.SendControlAsync(
                new ElevationResultMessage(
                    session.SessionId,
                    Success: true,
                    State: ElevationState.Elevated,
                    Privilege: PrivilegeLevel.Admin,
                    ChallengeId: req.ChallengeId),
                ct)
            .ConfigureAwait(false);
        await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);
    }

    private async Task HandlePullHostClipboardFilesAsync(PullHostClipboardFilesRequestMessage req, CancellationToken ct)
    {
        HostFileTransferManager? fileMgr;
        string? activeId;
        lock (_stateLock)
        {
            fileMgr = _activeFileTransferManager;
            activeId = _activeSession?.SessionId;
        }

        // Needs a file manager and a matching session id; otherwise the request is dropped without
        // a reply.
        if (fileMgr is null || activeId is null || !string.Equals(activeId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // Waits up to 4 s for the agent's path list; on no agent, timeout or error the list is
        // empty and still handed to the manager with the transfer id.
        var paths = await QueryAgentClipboardFilesAsync(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
        await fileMgr.HandleClipboardFilesPullAsync(req.TransferId, paths, ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<string>> QueryAgentClipboardFilesAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Each query gets a unique id, so concurrent queries complete their own waiters when the
        // agent's ClipboardFilesResult arrives.
        var requestId = Guid.NewGuid().ToString("N");
        var waiter = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingClipboardFileQueries[requestId] = waiter;

        try
        {
            ConnectedAgentHandle? agent;
            lock (_stateLock)
            {
                agent = _activeAgent;
            }

            if (agent?.Pipe is not { IsConnected: true })
            {
                return Array.Empty<string>();
            }

            await AgentPipeFraming.WriteControlAsync(
                agent.Pipe,
                new AgentControlEnvelope(
                    AgentControlKind.QueryClipboardFiles,
                    RequestId: requestId),
                agent.WriteLock,
                ct).ConfigureAwait(false);

            // Registered before the request is written, so a fast reply finds the waiter. A
            // timeout, cancellation or write error all return an empty list.
            return await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch
        {
            return Array.Empty<string>();
        }
        finally
        {
            _pendingClipboardFileQueries.TryRemove(requestId, out _);
        }
    }

    private async Task StageAgentClipboardFilesAsync(
        IReadOnlyList<string> stagedPaths,
        bool autoPasteAfterStage,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // An empty list sends nothing to the agent and returns at once.
        if (stagedPaths is null || stagedPaths.Count == 0)
        {
            return;
        }

        var requestId = Guid.NewGuid().ToString("N");
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingClipboardStageAcks[requestId] = waiter;

        try
        {
            ConnectedAgentHandle? agent;
            lock (_stateLock)
            {
                agent = _activeAgent;
            }

            if (agent?.Pipe is not { IsConnected: true })
            {
                return;
            }

            await AgentPipeFraming.WriteControlAsync(
                agent.Pipe,
                new AgentControlEnvelope(
                    AgentControlKind.SetClipboardFiles,
                    RequestId: requestId,
                    ClipboardFilePaths: stagedPaths,
                    AutoPasteAfterStage: autoPasteAfterStage),
                agent.WriteLock,
                ct).ConfigureAwait(false);

            // Waits for the agent's ack up to the timeout; the acknowledged value is not used, and
            // failures are swallowed so the file transfer continues.
            await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch
        {
            /* ignored */
        }
        finally
        {
            _pendingClipboardStageAcks.TryRemove(requestId, out _);
        }
    }

    private async Task<bool> ReplaceActiveAgentAsync(
        uint windowsSessionId,
        DesktopAgentExecutionMode mode,
        FramedWebSocket socket,
        string? remoteSessionId,
        string? controllerDeviceId,
        string? controllerDisplayName,
        PrivilegeLevel privilege,
        CancellationToken ct)
    {
        // Cancellation while waiting throws before anything is spawned.
        await _agentSwapLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The new agent is spawned before the old one is touched, so a failed spawn leaves the
            // current agent running and returns false.
            var spawned = await TrySpawnConnectedAgentAsync(
                windowsSessionId,
                mode,
                socket,
                remoteSessionId,
                ct).ConfigureAwait(false);
            if (spawned is null)
            {
                return false;
            }

            VideoQualityPreset preset;
            int monitorIdx;
            IReadOnlyList<int>? monitorStreams;
            int participantCount;
            IReadOnlyList<string>? participantNames;
            bool privacyActive;
            // Settings are read after the spawn so changes made during it are included. The
            // blocked-input flag is cleared, while the privacy screen flag is replayed to the new
            // agent.
            lock (_stateLock)
            {
                preset = _activePreset;
                monitorIdx = _activeMonitorIndex;
                monitorStreams = _activeMonitorStreams;
                participantCount = _activeSession?.ControllerCount ?? 1;
                participantNames = _activeSession?.ControllerDisplayNames;
                privacyActive = _activePrivacyScreen;
                _activeLocalInputBlocked = false;
            }

            ConnectedAgentHandle? previous;
            lock (_stateLock)
            {
                // The swap happens under the lock so forwarding helpers switch to the new pipe at
                // once; the old agent is disposed afterwards, outside the lock.
                previous = _activeAgent;
                _activeAgent = spawned;
            }

            if (previous is not null)
            {
                await previous.DisposeAsync().ConfigureAwait(false);
            }

            // If this StartSession write throws, the exception reaches the caller after the swap
            // lock is released, and the new agent stays installed.
            await AgentPipeFraming.WriteControlAsync(
                spawned.Pipe,
                new AgentControlEnvelope(
                    AgentControlKind.StartSession,
                    SessionId: remoteSessionId,
                    ControllerDeviceId: controllerDeviceId,
                    ControllerDisplayName: controllerDisplayName,
                    Privilege: privilege,
                    QualityPreset: preset,
                    MonitorIndex: monitorIdx,
                    MonitorIndices: monitorStreams,
                    ControllerCount: participantCount,
                    ControllerDisplayNames: participantNames,
                    PrivacyScreenActive: privacyActive),
                spawned.WriteLock,
                ct).ConfigureAwait(false);

            return true;
        }
        finally
        {
            _agentSwapLock.Release();
        }
    }

    /// <summary>
    /// Pump agent pipe → relay/controller. Video frames are routed through a <see cref="ConflatedVideoSendPump"/>
    /// (newest-wins); other packets and control envelopes flow in order.
    /// </summary>
    private async Task PumpInboundFromAgentAsync(ConnectedAgentHandle agent, FramedWebSocket socket, CancellationToken ct)
    {
        try
        {
            // Ends when the pipe disconnects, ct is cancelled or a null frame arrives; any
            // exception ends the pump silently, with no teardown of the session.
            while (!ct.IsCancellationRequested && agent.Pipe.IsConnected)
            {
                using var envelope = await AgentPipeFraming.ReadFrameAsync(agent.Pipe, ct).ConfigureAwait(false);
                if (envelope is null)
                {
                    break;
                }

                if (envelope.Value.Channel == AgentPipeChannel.BinaryPacket)
                {
                    // Binary packets must carry the outbound direction and a readable type, and
                    // are dropped while the relay socket is closed.
                    if (socket.IsOpen && BinaryPacketSerializer.ValidateDirection(envelope.Value.Span, isOutbound: true) &&
                        BinaryPacketSerializer.TryPeekPacketType(envelope.Value.Span, out var peekedType))
                    {
                        if ((peekedType == BinaryPacketType.DeltaVideoFrame || peekedType == BinaryPacketType.SegmentRepairFrame) &&
                            agent.VideoPump is not null)
                        {
                            // Video frames are handed to the agent's conflation pump without
                            // awaiting, so the read loop is not held back by socket sends; without
                            // a pump they are sent directly like other packets.
                            agent.VideoPump.EnqueueLatestFrame(envelope.Value.Span);
                        }
                        else
                        {
                            await socket.SendBinaryAsync(envelope.Value.Memory, ct).ConfigureAwait(false);
                        }
                    }

                    continue;
                }

                // Envelopes that cannot be deserialized are skipped.
                var control = AgentPipeFraming.DeserializeControl(envelope.Value.Span);
                if (control is null)
                {
                    continue;
                }

                await HandleControlFromAgentAsync(control, socket, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            /* ignored */
        }
    }

    private async Task HandleControlFromAgentAsync(AgentControlEnvelope ctrl, FramedWebSocket socket, CancellationToken ct)
    {
        // The session id is read once, so every case works with the session that was active when
        // the envelope arrived.
        string? sid;
        lock (_stateLock)
        {
            sid = _activeSession?.SessionId;
        }

        switch (ctrl.Kind)
        {
            case AgentControlKind.MonitorsUpdated:
                // Monitor lists are sent only during a session with an open socket, with the
                // agent's current monitor index.
                if (sid is null || ctrl.Monitors is null || !socket.IsOpen)
                {
                    break;
                }

                await socket.SendControlAsync(
                        new MonitorListMessage(
                            sid,
                            ctrl.Monitors,
                            ctrl.MonitorIndex),
                        ct)
                    .ConfigureAwait(false);
                break;

            case AgentControlKind.LocalClipboardChanged:
                if (sid is not null && !string.IsNullOrEmpty(ctrl.ClipboardText) && socket.IsOpen)
                {
                    await socket.SendControlAsync(
                            new ClipboardSyncMessage(sid, ctrl.ClipboardText),
                            ct)
                        .ConfigureAwait(false);
                }

                break;

            case AgentControlKind.LocalUserClickedDisconnect:
                // A disconnect clicked on the host desktop follows the same path as one from the
                // local UI, including the SessionEnd to the relay.
                if (sid is not null)
                {
                    await DisconnectActiveSessionAsync(sid, ct).ConfigureAwait(false);
                }

                break;

            // Consent and elevation answers are routed to the same methods as the local UI, so
            // whichever answer arrives first wins.
            case AgentControlKind.ConsentPromptResult:
                if (!string.IsNullOrEmpty(ctrl.RequestId))
                {
                    await SubmitConsentDecisionAsync(ctrl.RequestId, ctrl.ConsentChoice, ct).ConfigureAwait(false);
                }

                break;

            case AgentControlKind.MidSessionElevationResult:
                if (!string.IsNullOrEmpty(ctrl.RequestId))
                {
                    await SubmitMidSessionElevationDecisionAsync(ctrl.RequestId, ctrl.Approved, ct).ConfigureAwait(false);
                }

                break;

            case AgentControlKind.LocalOutgoingChatSubmitted:
                if (sid is not null && !string.IsNullOrWhiteSpace(ctrl.ChatText) && socket.IsOpen)
                {
                    // Outgoing chat gets a new id, the machine name as sender id and a fixed host
                    // label; the text is trimmed, and a zero or negative agent timestamp is
                    // replaced with the current time.
                    await socket.SendControlAsync(
                            new SessionChatMessage(
                                sid,
                                Guid.NewGuid().ToString("N"),
                                Environment.MachineName,
                                "Host",
                                ctrl.ChatText.Trim(),
                                ctrl.ChatSentUnixMs > 0
                                    ? ctrl.ChatSentUnixMs
                                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                            ct)
                        .ConfigureAwait(false);
                }

                break;

            case AgentControlKind.HostSystemStateUpdated:
                if (sid is not null)
                {
                    // Stored so re-attaching controllers and replacement agents see the current
                    // privacy and input state.
                    lock (_stateLock)
                    {
                        _activePrivacyScreen = ctrl.PrivacyScreenActive;
                        _activeLocalInputBlocked = ctrl.LocalInputBlocked;
                    }

                    if (socket.IsOpen)
                    {
                        await socket.SendControlAsync(
                                new HostSystemStateChangedMessage(
                                    sid,
                                    ctrl.PrivacyScreenActive,
                                    ctrl.LocalInputBlocked,
                                    ctrl.InfoMessage),
                                ct)
                            .ConfigureAwait(false);
                    }
                }

                break;

            case AgentControlKind.ClipboardFilesResult:
                if (!string.IsNullOrEmpty(ctrl.RequestId) &&
                    _pendingClipboardFileQueries.TryRemove(ctrl.RequestId, out var queryWaiter))
                {
                    // Completes the matching query waiter; a missing path list becomes empty, and
                    // late replies after a timeout find no waiter and are dropped.
                    queryWaiter.TrySetResult(ctrl.ClipboardFilePaths ?? Array.Empty<string>());
                }

                break;

            case AgentControlKind.ClipboardFilesAvailable:
                if (sid is not null && socket.IsOpen)
                {
                    // The summary yields the paths to advertise and their total byte size for the
                    // controller.
                    var (paths, totalBytes) = HostFileTransferManager.SummarizeClipboardPaths(ctrl.ClipboardFilePaths);
                    await socket.SendControlAsync(
                            new HostClipboardFilesAvailableMessage(sid, paths, totalBytes),
                            ct)
                        .ConfigureAwait(false);
                }

                break;

            case AgentControlKind.SetClipboardFilesAck:
                if (!string.IsNullOrEmpty(ctrl.RequestId) &&
                    _pendingClipboardStageAcks.TryRemove(ctrl.RequestId, out var stageWaiter))
                {
                    // Completes the staging waiter with the agent's approved flag; unknown ids are
                    // ignored.
                    stageWaiter.TrySetResult(ctrl.Approved);
                }

                break;
        }
    }

    private async Task ForwardBinaryToAgentAsync(ReadOnlyMemory<byte> packet, CancellationToken ct)
    {
        ConnectedAgentHandle? agent;
        lock (_stateLock)
        {
            agent = _activeAgent;
        }

        // Packets are dropped when no agent pipe is connected, and write errors are swallowed so
        // the relay loop keeps running.
        if (agent?.Pipe is not { IsConnected: true })
        {
            return;
        }

        try
        {
            await AgentPipeFraming
                .WriteBinaryPacketAsync(agent.Pipe, packet, agent.WriteLock, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            /* ignored */
        }
    }

    private async Task ForwardControlToAgentAsync(AgentControlEnvelope envelope, CancellationToken ct)
    {
        ConnectedAgentHandle? agent;
        lock (_stateLock)
        {
            agent = _activeAgent;
        }

        // The handle's WriteLock goes along with each write, so envelopes from the relay loop,
        // background handlers and the watchdog do not interleave on the pipe.
        if (agent?.Pipe is not { IsConnected: true })
        {
            return;
        }

        try
        {
            await AgentPipeFraming.WriteControlAsync(agent.Pipe, envelope, agent.WriteLock, ct).ConfigureAwait(false);
        }
        catch
        {
            /* ignored */
        }
    }

    private async Task MonitorSessionSwitchesAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                ConnectedAgentHandle? agent;
                ServiceActiveSessionSnapshot? snap;
                FramedWebSocket? socket;

                lock (_stateLock)
                {
                    agent = _activeAgent;
                    snap = _activeSession;
                    socket = _activeSocket;
                }

                // Only checked while a session, an agent and an open relay socket all exist.
                if (agent is null || snap is null || socket is null || !socket.IsOpen)
                {
                    continue;
                }

                var resolved = InteractiveSessionResolver.TryResolveActiveSession();
                if (resolved is null)
                {
                    continue;
                }

                // The agent is relaunched when its process has exited or when the active display
                // session differs from the one it was spawned into.
                var agentProcessExited = agent.Process.Process.HasExited;
                var switchingSessions = resolved.Value.SessionId != agent.Process.SessionId;

                if (!agentProcessExited && !switchingSessions)
                {
                    continue;
                }

                var modeNeeded = snap.GrantedPrivilege == PrivilegeLevel.Admin
                    ? DesktopAgentExecutionMode.System
                    : DesktopAgentExecutionMode.User;

                // A User-mode agent needs an interactive user token; without one the session is
                // ended instead of relaunched.
                if (modeNeeded == DesktopAgentExecutionMode.User && !resolved.Value.HasInteractiveUserToken)
                {
                    await DisconnectActiveSessionAsync(snap.SessionId, ct).ConfigureAwait(false);
                    continue;
                }

                // The result is discarded; after a failed spawn the old agent stays installed, so
                // the next tick sees the same condition and tries again.
                _ = await ReplaceActiveAgentAsync(
                    resolved.Value.SessionId,
                    modeNeeded,
                    socket,
                    snap.SessionId,
                    snap.ControllerDeviceId,
                    snap.ControllerDisplayName,
                    snap.GrantedPrivilege,
                    ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            /* shutdown */
        }
    }

    /// <summary>
    /// Sync multi-controller UI summary for the service tray.
    /// </summary>
    private async Task HandleSessionParticipantsChangedAsync(SessionParticipantsChangedMessage msg, CancellationToken ct)
    {
        string? controllerDevice = null;
        string? displaySummary = null;
        PrivilegeLevel grant = PrivilegeLevel.Standard;
        bool updated = false;

        lock (_stateLock)
        {
            // Updates for a session other than the active one are ignored.
            if (_activeSession is not null && string.Equals(_activeSession.SessionId, msg.SessionId, StringComparison.Ordinal))
            {
                // Example: a reported count of 0 is stored as 1; missing names become an empty
                // array, and the name list is copied.
                var count = Math.Max(1, msg.ControllerCount);
                var names = msg.ControllerDisplayNames?.ToArray() ?? [];
                // The summary replaces the stored display name, and the same value is sent to the
                // agent and shown in the tray status.
                displaySummary = AgentPipeFraming.FormatParticipantSummary(_activeSession.ControllerDisplayName, count, names);
                _activeSession = _activeSession with
                {
                    ControllerDisplayName = displaySummary,
                    ControllerCount = count,
                    ControllerDisplayNames = names,
                };
                controllerDevice = _activeSession.ControllerDeviceId;
                grant = _activeSession.GrantedPrivilege;
                updated = true;
            }
        }

        if (!updated)
        {
            return;
        }

        await ForwardControlToAgentAsync(new AgentControlEnvelope(
                    AgentControlKind.UpdateSessionParticipants,
                    SessionId: msg.SessionId,
                    ControllerDeviceId: controllerDevice,
                    ControllerDisplayName: displaySummary,
                    Privilege: grant,
                    ControllerCount: Math.Max(1, msg.ControllerCount),
                    ControllerDisplayNames: msg.ControllerDisplayNames,
                    ForceKeyframe: msg.ForceKeyframe),
                ct)
            .ConfigureAwait(false);

        await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), ct).ConfigureAwait(false);
    }

    private async Task TearDownActiveSessionAndAgentAsync()
    {
        ConnectedAgentHandle? agent;
        bool hadSession;
        HostFileTransferManager? fileMgr;
        lock (_stateLock)
        {
            // Everything session-bound is detached under the lock first, so concurrent handlers
            // see no session while disposal runs outside it.
            agent = _activeAgent;
            _activeAgent = null;
            fileMgr = _activeFileTransferManager;
            _activeFileTransferManager = null;
            _activeMonitorStreams = null;
            _activePrivacyScreen = false;
            _activeLocalInputBlocked = false;
            _activeControllerDeviceIds.Clear();
            hadSession = _activeSession is not null;
            _activeSession = null;
        }

        // Outstanding elevation challenges in the gate are dropped with the session.
        _midSessionElevationGate.ClearAll();

        // Pending clipboard waiters are completed with empty or false results so their handlers
        // return now instead of waiting out their timeouts; TryRemove guards against completing
        // one that its own method already removed.
        foreach (var (requestId, waiter) in _pendingClipboardFileQueries)
        {
            if (_pendingClipboardFileQueries.TryRemove(requestId, out _))
            {
                waiter.TrySetResult(Array.Empty<string>());
            }
        }

        foreach (var (requestId, waiter) in _pendingClipboardStageAcks)
        {
            if (_pendingClipboardStageAcks.TryRemove(requestId, out _))
            {
                waiter.TrySetResult(false);
            }
        }

        // The file manager is disposed before the agent.
        if (fileMgr is not null)
        {
            await fileMgr.DisposeAsync().ConfigureAwait(false);
        }

        if (agent is not null)
        {
            await agent.DisposeAsync().ConfigureAwait(false);
        }

        // A teardown with no session broadcasts nothing, so repeated calls after the first stay
        // quiet.
        if (hadSession)
        {
            await _pipeControlServer.BroadcastStatusAsync(GetStatusSnapshot(), CancellationToken.None).ConfigureAwait(false);
        }
    }

    private void SetConnectionState(bool connected, string? error)
    {
        ServiceStatusSnapshot snapshot;
        lock (_stateLock)
        {
            _isServerConnected = connected;
            _lastError = error;
            snapshot = GetStatusSnapshot();
        }

        // The broadcast is started without awaiting, so this can be called from synchronous code
        // and from the receive loop.
        _ = _pipeControlServer.BroadcastStatusAsync(snapshot, CancellationToken.None);
    }

    private void SweepExpiredChallenges()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var (id, entry) in _pendingChallenges)
        {
            // Entries whose response never arrives stay until the next challenge request runs this
            // sweep.
            if (entry.ExpiresAt < now)
            {
                _pendingChallenges.TryRemove(id, out _);
            }
        }

        _midSessionElevationGate.SweepExpired();
    }

    /// <summary>
    /// Tracks an agent process + its agent pipe + service-side pump tasks.
    /// </summary>
    private sealed class ConnectedAgentHandle : IAsyncDisposable
    {
        public required SpawnedAgentProcess Process { get; init; }
        public required NamedPipeServerStream Pipe { get; init; }
        public required SemaphoreSlim WriteLock { get; init; }
        /// <summary>
        /// Cancelled during disposal to stop this agent's service-side pump tasks.
        /// </summary>
        public required CancellationTokenSource PumpCts { get; init; }

        /// <summary>
        /// Newest-wins video conflation pump for this agent.
        /// </summary>
        public ConflatedVideoSendPump? VideoPump { get; set; }

        /// <summary>
        /// The agent's read pump, awaited for up to one second during disposal.
        /// </summary>
        public Task? ReadPumpTask { get; set; }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The agent gets 400 ms to accept a shutdown request while the pipe is still open;
                // a failure or timeout here does not stop the rest of the cleanup.
                using var shutdownCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
                if (Pipe.IsConnected)
                {
                    await AgentPipeFraming
                        .WriteControlAsync(
                            Pipe,
                            new AgentControlEnvelope(AgentControlKind.ShutdownAgent),
                            WriteLock,
                            shutdownCts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                /* ignored */
            }

            try
            {
                // Pumps are cancelled after the shutdown request so the read loop stops before the
                // pipe underneath it is disposed.
                await PumpCts.CancelAsync().ConfigureAwait(false);
            }
            catch
            {
                /* ignored */
            }

            if (ReadPumpTask is not null)
            {
                try
                {
                    // Waits at most one second for the read pump to finish; if it hangs, disposal
                    // continues anyway.
                    await ReadPumpTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
                catch
                {
                    /* ignored */
                }
            }

            if (VideoPump is not null)
            {
                await VideoPump.DisposeAsync().ConfigureAwait(false);
            }

            try
            {
                // Each step is wrapped on its own, so a failure in one still lets the pipe,
                // process, lock and token source be released.
                Pipe.Dispose();
            }
            catch
            {
                /* ignored */
            }

            Process.Dispose();
            WriteLock.Dispose();
            PumpCts.Dispose();
        }
    }

    /// <summary>
    /// Pending connect challenge: requesting controller, combined nonce and expiry.
    /// </summary>
    private sealed record PendingChallengeEntry(
        string ControllerDeviceId,
        string CombinedNonce,
        DateTimeOffset ExpiresAt);
}

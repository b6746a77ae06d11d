using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.Sessions.Transport;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Service;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// The portable host: registers this PC on the relay from the logged-on user's process and serves
/// its sessions, following the rules of the service's host loop (RemoteDeskWindowsService) where
/// it has them. The desktop work of a session is a <see cref="HostDesktopSession"/>; every send
/// goes through one <see cref="PriorityWebSocketChannel"/> per relay connection.
/// </summary>
public sealed class PortableHostSessionOrchestrator : IHostSessionOrchestrator
{
    private const string AdminRequiredMessage = "Cần nâng quyền Admin để dùng tính năng này.";
    private const string ServiceRequiredMessage = "Tính năng này cần Dịch vụ nền RemoteDesk trên máy đối tác.";
    private const string ProcessNotElevatedMessage =
        "RemoteDesk trên máy đối tác không chạy với quyền Quản trị viên nên không thể nâng quyền Admin.";

    private readonly Func<IScreenCapturer> _screenCapturerFactory;
    private readonly IInputInjector _inputInjector;
    private readonly IElevationCoordinator _elevationCoordinator;
    private readonly IHostOverlayPresenter _overlayPresenter;
    private readonly SafeClipboardSynchronizer? _clipboardSynchronizer;
    /// <summary>
    /// Guards the state fields below; never held across an await.
    /// </summary>
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Keyed by pending session ID. An entry is removed on its first response, or by the sweep once
    /// expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingChallengeEntry> _pendingChallenges = new();
    /// <summary>
    /// Keyed by pending session ID. The consent handler and the cancel message both try to remove
    /// an entry, and only the side that removes it disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingConsents = new();
    private readonly MidSessionElevationGate _midSessionElevationGate = new();
    /// <summary>
    /// Every controller that joined the current session may author an elevation proof.
    /// </summary>
    private readonly HashSet<string> _activeControllerDeviceIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Published before registration is sent, so chat and disconnect can enqueue on it while the
    /// loop runs.
    /// </summary>
    private PriorityWebSocketChannel? _activeChannel;
    private bool _isServerConnected;
    private string? _lastError;
    private ActiveHostSessionInfo? _activeSession;
    private HostDesktopSession? _activeDesktop;
    private HostFileTransferManager? _activeFileTransferManager;

    // Set by RunPortableHostLoopAsync for its run.
    private string _deviceId = string.Empty;
    /// <summary>
    /// Until a loop sets it, this yields an empty array. That counts as no temporary password, and
    /// zeroing it does nothing.
    /// </summary>
    private Func<byte[]> _temporaryPasswordVerifier = Array.Empty<byte>;
    /// <summary>
    /// Null or empty means no unattended password is ready.
    /// </summary>
    private Func<byte[]?> _unattendedPasswordVerifier = () => null;
    private Func<bool> _autoElevateAdmin = () => false;

    public PortableHostSessionOrchestrator(
        Func<IScreenCapturer> screenCapturerFactory,
        IInputInjector inputInjector,
        IElevationCoordinator elevationCoordinator,
        IHostOverlayPresenter overlayPresenter,
        SafeClipboardSynchronizer? clipboardSynchronizer = null)
    {
        ArgumentNullException.ThrowIfNull(screenCapturerFactory);
        ArgumentNullException.ThrowIfNull(inputInjector);
        ArgumentNullException.ThrowIfNull(elevationCoordinator);
        ArgumentNullException.ThrowIfNull(overlayPresenter);

        _screenCapturerFactory = screenCapturerFactory;
        _inputInjector = inputInjector;
        _elevationCoordinator = elevationCoordinator;
        _overlayPresenter = overlayPresenter;
        _clipboardSynchronizer = clipboardSynchronizer;
    }

    public event EventHandler? StatusChanged;

    /// <summary>A controller's chat message; nothing is answered to it.</summary>
    public event EventHandler<SessionChatMessage>? ChatMessageReceived;

    public bool IsServerConnected
    {
        get { lock (_stateLock) return _isServerConnected; }
    }

    public string? LastConnectionError
    {
        get { lock (_stateLock) return _lastError; }
    }

    public ActiveHostSessionInfo? CurrentSession
    {
        get { lock (_stateLock) return _activeSession; }
    }

    public async Task RunPortableHostLoopAsync(
        Uri serverUri,
        string deviceId,
        string registrationToken,
        Func<byte[]> temporaryPasswordVerifier,
        Func<byte[]?> unattendedPasswordVerifier,
        CancellationToken ct,
        Func<bool> autoElevateAdmin)
    {
        ArgumentNullException.ThrowIfNull(serverUri);
        // These are overwritten on every call, and the handlers read them through the fields for
        // as long as the loop runs.
        _deviceId = deviceId;
        _temporaryPasswordVerifier = temporaryPasswordVerifier;
        _unattendedPasswordVerifier = unattendedPasswordVerifier;
        _autoElevateAdmin = autoElevateAdmin;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectAndRunRelayLoopAsync(serverUri, registrationToken, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The error stays readable until the next registration succeeds.
                SetConnectionState(false, ex.Message);
            }
            finally
            {
                // Every disconnect from the relay also ends the active session.
                SetConnectionState(false, LastConnectionError);
                await TearDownActiveSessionAsync().ConfigureAwait(false);
            }

            try
            {
                // As the service: 3 seconds between attempts.
                await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay also ends the loop, without another attempt.
                break;
            }
        }
    }

    /// <summary>Tells the relay the session ended (the reason as its details) and ends it here.</summary>
    public async Task DisconnectActiveSessionAsync(string reason)
    {
        PriorityWebSocketChannel? channel;
        string? sessionId;
        lock (_stateLock)
        {
            channel = _activeChannel;
            sessionId = _activeSession?.SessionId;
        }

        // Without an active session nothing is sent and nothing is torn down.
        if (sessionId is null)
        {
            return;
        }

        // The channel can be null if the relay already dropped. The local teardown still runs.
        channel?.EnqueueControl(new SessionEndMessage(sessionId, SessionEndReason.NormalClose, reason));
        await TearDownActiveSessionAsync().ConfigureAwait(false);
    }

    /// <summary>Sends the host user's chat message to the session's controllers.</summary>
    public Task SendChatMessageAsync(string text)
    {
        PriorityWebSocketChannel? channel;
        string? sessionId;
        lock (_stateLock)
        {
            channel = _activeChannel;
            sessionId = _activeSession?.SessionId;
        }

        // Whitespace-only text is not sent, and sent text is trimmed.
        if (sessionId is not null && channel is not null && !string.IsNullOrWhiteSpace(text))
        {
            channel.EnqueueControl(new SessionChatMessage(
                sessionId,
                Guid.NewGuid().ToString("N"),
                Environment.MachineName,
                "Host",
                text.Trim(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await TearDownActiveSessionAsync().ConfigureAwait(false);
    }

    private async Task ConnectAndRunRelayLoopAsync(Uri serverUri, string registrationToken, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        // Keep-alive pings every 20 seconds let a silently dropped relay connection be noticed.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            await socket.ConnectAsync(serverUri, ct).ConfigureAwait(false);
        }
        catch
        {
            // The socket is disposed here only when the connect fails. After that it is wrapped in
            // the channel, which the finally below disposes.
            socket.Dispose();
            throw;
        }

        var channel = new PriorityWebSocketChannel(new FramedWebSocket(socket));
        lock (_stateLock)
        {
            _activeChannel = channel;
        }

        try
        {
            // Registration goes first; the ack sets the connected state.
            var unattended = _unattendedPasswordVerifier();
            // The registration reports only whether an unattended password exists, never the
            // verifier itself.
            channel.EnqueueControl(new RegisterHostMessage(
                _deviceId,
                registrationToken,
                PrivilegeLevel.Admin,
                HostExecutionMode.ForegroundUser,
                unattended is { Length: > 0 },
                1,
                Environment.MachineName));
            if (unattended is not null)
            {
                // The verifier copy is zeroed as soon as its presence has been read.
                CryptographicOperations.ZeroMemory(unattended);
            }

            // Ends on cancellation, on a closed channel, or on a null message.
            while (!ct.IsCancellationRequested && channel.IsOpen)
            {
                // Each message is disposed at the end of its iteration. Its data is therefore
                // handed to handlers that are awaited, not kept.
                using var message = await channel.ReceiveMessageAsync(ct: ct).ConfigureAwait(false);
                if (message is null)
                {
                    break;
                }

                if (message.Value.MessageType == WebSocketMessageType.Text)
                {
                    // Text frames that fail to parse are skipped, and the loop goes on.
                    if (ControlPacketSerializer.TryDeserialize(message.Value.Span, out var control) && control is not null)
                    {
                        await HandleServerControlMessageAsync(channel, control, ct).ConfigureAwait(false);
                    }

                    continue;
                }

                // Non-binary frames, frames with the wrong direction and frames of unknown type
                // are dropped.
                if (message.Value.MessageType != WebSocketMessageType.Binary ||
                    !BinaryPacketSerializer.ValidateDirection(message.Value.Span, isOutbound: false) ||
                    !BinaryPacketSerializer.TryPeekPacketType(message.Value.Span, out var kind))
                {
                    continue;
                }

                HostFileTransferManager? fileMgr;
                HostDesktopSession? desktop;
                lock (_stateLock)
                {
                    fileMgr = _activeFileTransferManager;
                    desktop = _activeDesktop;
                }

                // As the service routes them: file packets to the file manager, the rest to the
                // desktop. Without an active session they are dropped.
                if (kind is BinaryPacketType.FileTransferBegin or BinaryPacketType.FileTransferChunk)
                {
                    if (fileMgr is not null)
                    {
                        await fileMgr.TryHandleBinaryPacketAsync(message.Value.Memory, ct).ConfigureAwait(false);
                    }

                    continue;
                }

                desktop?.HandleBinaryPacket(message.Value.Span);
            }
        }
        finally
        {
            lock (_stateLock)
            {
                // The field is cleared only if no other channel has replaced it.
                if (ReferenceEquals(_activeChannel, channel))
                {
                    _activeChannel = null;
                }
            }

            // The session is torn down before the channel is disposed. The desktop and the file
            // manager enqueue into this channel until they are stopped.
            await TearDownActiveSessionAsync().ConfigureAwait(false);
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task HandleServerControlMessageAsync(PriorityWebSocketChannel channel, ControlMessage message, CancellationToken ct)
    {
        // The desktop is captured once, before the switch, and each case works with that snapshot.
        HostDesktopSession? desktop;
        lock (_stateLock)
        {
            desktop = _activeDesktop;
        }

        switch (message)
        {
            case RegisterHostAckMessage ack:
                // A successful ack clears any earlier error.
                SetConnectionState(ack.Success, ack.Success ? null : ack.ErrorMessage);
                break;

            case PingMessage ping:
                // The sender's timestamp is echoed back with this host's time, along with the
                // end-to-end flag and probe ID.
                channel.EnqueueControl(new PongMessage(ping.SentUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    EndToEnd: ping.EndToEnd, ProbeId: ping.ProbeId));
                break;

            case AuthChallengeRequestMessage authReq:
                HandleAuthChallengeRequest(channel, authReq);
                break;

            case AuthResponseMessage authResp:
                HandleAuthResponse(channel, authResp);
                break;

            case IncomingConsentPromptMessage prompt:
                // The local user's answer can take seconds; the receive loop keeps running.
                _ = Task.Run(() => HandleIncomingConsentAsync(channel, prompt, ct), CancellationToken.None);
                break;

            case ConnectCancelMessage cancelSess:
                // Closing the prompt makes its handler answer Timeout.
                if (!string.IsNullOrEmpty(cancelSess.PendingSessionId) &&
                    _pendingConsents.TryRemove(cancelSess.PendingSessionId, out var promptCts))
                {
                    promptCts.Cancel();
                    promptCts.Dispose();
                }

                break;

            case SessionStartedMessage started:
                // This is awaited inline, so the messages that follow already see the new session.
                await HandleSessionStartedAsync(channel, started).ConfigureAwait(false);
                break;

            case SelectMonitorMessage selectMonitor:
                desktop?.SelectMonitor(selectMonitor.MonitorIndex);
                break;

            case SetMonitorStreamsMessage setStreams:
                desktop?.SetMonitorStreams(setStreams.MonitorIndices);
                break;

            case SetQualityPresetMessage quality:
                desktop?.SetQualityPreset(quality.Preset);
                break;

            case ClipboardSyncMessage clip:
                if (desktop is not null)
                {
                    await desktop.ApplyRemoteClipboardTextAsync(clip.Text).ConfigureAwait(false);
                }

                break;

            case SessionChatMessage chat:
                if (!string.IsNullOrWhiteSpace(chat.Text))
                {
                    ChatMessageReceived?.Invoke(this, chat);
                }

                break;

            case SpecialActionMessage special:
                HandleSpecialAction(channel, desktop, special.Action);
                break;

            case SessionParticipantsChangedMessage participants:
                HandleSessionParticipantsChanged(desktop, participants);
                break;

            case ElevationRequestMessage elevReq:
                // The prompt can wait up to 30 seconds, so it runs off the receive loop.
                _ = Task.Run(() => HandleMidSessionElevationAsync(channel, elevReq, ct), CancellationToken.None);
                break;

            case ElevationChallengeRequestMessage elevChallenge:
                HandleElevationChallengeRequest(channel, elevChallenge);
                break;

            case ElevationAuthRequestMessage elevAuth:
                HandlePasswordElevationAuth(channel, elevAuth);
                break;

            case PullHostClipboardFilesRequestMessage pullFiles:
                // Zipping folders can take a while, so this runs off the receive loop.
                _ = Task.Run(() => HandlePullHostClipboardFilesAsync(pullFiles, ct), CancellationToken.None);
                break;

            // This ends whatever session is active, as the service does.
            case SessionEndMessage:
                // This ends the active session whatever session ID the message carries.
                await TearDownActiveSessionAsync().ConfigureAwait(false);
                break;

            // File-transfer control and anything else goes to the file manager, if a session
            // exists.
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

    private void HandleAuthChallengeRequest(PriorityWebSocketChannel channel, AuthChallengeRequestMessage req)
    {
        // Expired entries are also dropped here, because unanswered challenges are otherwise never
        // removed.
        SweepExpiredChallenges();

        // The proof covers a nonce generated here as well as the relay's.
        var combinedNonce = AuthCrypto.CombineNonces(req.ServerNonce, AuthCrypto.GenerateNonceHex());

        // One entry per pending session, 15 seconds, single use; a newer request replaces it.
        _pendingChallenges[req.PendingSessionId] = new PendingChallengeEntry(
            req.ControllerDeviceId,
            combinedNonce,
            DateTimeOffset.UtcNow.AddSeconds(15));

        channel.EnqueueControl(new AuthChallengeMessage(req.PendingSessionId, _deviceId, combinedNonce));
    }

    private void HandleAuthResponse(PriorityWebSocketChannel channel, AuthResponseMessage resp)
    {
        // The entry is removed even when it has expired, so a challenge answers at most one
        // response. A missing entry and an expired one fail the same way.
        if (!_pendingChallenges.TryRemove(resp.PendingSessionId, out var challenge) || challenge.ExpiresAt < DateTimeOffset.UtcNow)
        {
            channel.EnqueueControl(new AuthVerifyResultMessage(resp.PendingSessionId, false,
                MatchedCredentialKind.None, PrivilegeLevel.Standard, ConnectErrorCode.AuthFailed));
            return;
        }

        // Both verifiers are read now, so a rotated password is the one that counts.
        var temporary = _temporaryPasswordVerifier();
        var unattended = _unattendedPasswordVerifier();
        MatchedCredentialKind credential;
        try
        {
            credential = AuthCrypto.EvaluateDualCredentials(
                temporary,
                tempSecretWasGenerated: temporary.Length > 0,
                unattended,
                unattendedReady: unattended is { Length: > 0 },
                resp.PendingSessionId,
                hostDeviceId: _deviceId,
                requestorDeviceId: challenge.ControllerDeviceId,
                combinedNonceHex: challenge.CombinedNonce,
                clientProofHex: resp.ProofHex);
        }
        finally
        {
            // Both copies are zeroed whether or not the evaluation throws.
            CryptographicOperations.ZeroMemory(temporary);
            if (unattended is not null)
            {
                CryptographicOperations.ZeroMemory(unattended);
            }
        }

        switch (credential)
        {
            // The temporary password grants Admin.
            case MatchedCredentialKind.Temporary:
                channel.EnqueueControl(new AuthVerifyResultMessage(resp.PendingSessionId, Success: true, MatchedCredentialKind.Temporary,
                    GrantedPrivilege: PrivilegeLevel.Admin, ErrorCode: ConnectErrorCode.None));
                break;

            // The unattended password grants Standard, or Admin when auto-elevation is on and this
            // process can grant it.
            case MatchedCredentialKind.Unattended:
                // Both conditions are needed. With auto-elevation off, or a non-elevated process,
                // the grant stays Standard.
                var granted = _autoElevateAdmin() && _elevationCoordinator.IsCurrentProcessElevated
                    ? PrivilegeLevel.Admin
                    : PrivilegeLevel.Standard;
                channel.EnqueueControl(new AuthVerifyResultMessage(resp.PendingSessionId, Success: true, MatchedCredentialKind.Unattended,
                    GrantedPrivilege: granted, ErrorCode: ConnectErrorCode.None));
                break;

            default:
                channel.EnqueueControl(new AuthVerifyResultMessage(resp.PendingSessionId, false, MatchedCredentialKind.None,
                    PrivilegeLevel.Standard, ConnectErrorCode.AuthFailed));
                break;
        }
    }

    private async Task HandleIncomingConsentAsync(PriorityWebSocketChannel channel, IncomingConsentPromptMessage prompt, CancellationToken ct)
    {
        // Example: a requested 0 s becomes 5 s, and 120 s becomes 45 s.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(prompt.TimeoutSeconds, 5, 45));
        // Linked to the loop's token, so stopping the host also closes the prompt.
        var promptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Registered before the prompt is shown, so a ConnectCancel that arrives meanwhile can
        // find it.
        _pendingConsents[prompt.PendingSessionId] = promptCts;

        ConsentChoice choice;
        try
        {
            choice = await _overlayPresenter.ShowIncomingConsentAsync(
                    prompt.ControllerDeviceId,
                    prompt.ControllerDisplayName ?? prompt.ControllerDeviceId,
                    timeout,
                    allowUnattendedOption: true,
                    promptCts.Token)
                .WaitAsync(timeout, ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            choice = ConsentChoice.Timeout;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancelled by the controller (ConnectCancel).
            choice = ConsentChoice.Timeout;
        }
        finally
        {
            // Whichever side removes the entry disposes it.
            if (_pendingConsents.TryRemove(prompt.PendingSessionId, out var own))
            {
                own.Dispose();
            }
        }

        // Only an explicit Allow grants Admin.
        var granted = choice == ConsentChoice.Allow ? PrivilegeLevel.Admin : PrivilegeLevel.Standard;
        channel.EnqueueControl(new ConsentDecisionMessage(prompt.PendingSessionId, choice, granted, false));
    }

    private async Task HandleSessionStartedAsync(PriorityWebSocketChannel channel, SessionStartedMessage started)
    {
        // Non-null only when this message adds a controller to the session already running.
        HostDesktopSession? joinedDesktop = null;
        lock (_stateLock)
        {
            // The same session again means another controller joined it.
            if (_activeSession is not null && string.Equals(_activeSession.SessionId, started.SessionId, StringComparison.Ordinal))
            {
                joinedDesktop = _activeDesktop;
                if (!string.IsNullOrWhiteSpace(started.ControllerDeviceId))
                {
                    _activeControllerDeviceIds.Add(started.ControllerDeviceId);
                }
            }
        }

        if (joinedDesktop is not null)
        {
            // The joining viewer needs the monitor list and a full frame.
            joinedDesktop.ForceKeyframe();
            SendMonitorList(channel, started.SessionId, joinedDesktop);
            return;
        }

        // Any previous session is ended before the new one is built, so only one desktop and one
        // file manager exist at a time.
        await TearDownActiveSessionAsync().ConfigureAwait(false);

        var sessionId = started.SessionId;
        // Video frames go out through the channel's video queue.
        var desktop = new HostDesktopSession(_screenCapturerFactory, _inputInjector, channel.EnqueueVideoFrame, _clipboardSynchronizer);
        var fileMgr = new HostFileTransferManager(
            sessionId,
            msg =>
            {
                channel.EnqueueControl(msg);
                return ValueTask.CompletedTask;
            },
            packet =>
            {
                // File data packets use the channel's high-priority binary queue.
                channel.EnqueueHighPriorityBinary(packet.Span);
                return ValueTask.CompletedTask;
            },
            onClipboardStageCompletedAsync: (stagedPaths, autoPaste, stageCt) =>
                // Auto-paste after staging is turned off for loopback sessions, as in the service.
                desktop.StageClipboardFilesAsync(stagedPaths, autoPaste && !started.IsLoopback, stageCt));
        var session = new ActiveHostSessionInfo(
            sessionId,
            started.ControllerDeviceId,
            started.ControllerDisplayName ?? started.ControllerDeviceId,
            started.GrantedPrivilege,
            started.IsLoopback);

        // Session, desktop and file manager are published together under the lock, so readers
        // never see a mix of old and new.
        lock (_stateLock)
        {
            _activeSession = session;
            _activeDesktop = desktop;
            _activeFileTransferManager = fileMgr;
            // The set is reset for the new session and seeded with its first controller.
            _activeControllerDeviceIds.Clear();
            if (!string.IsNullOrWhiteSpace(started.ControllerDeviceId))
            {
                _activeControllerDeviceIds.Add(started.ControllerDeviceId);
            }
        }

        // A new session begins with the Balanced preset on monitor 0, as in the service.
        desktop.MonitorsChanged += (_, _) => SendMonitorList(channel, sessionId, desktop);
        desktop.LocalClipboardTextChanged += (_, text) => channel.EnqueueControl(new ClipboardSyncMessage(sessionId, text));
        desktop.LocalClipboardFilesChanged += (_, paths) =>
        {
            // The controllers learn what a pull would bring, as the agent announces it to the service.
            var (names, totalBytes) = HostFileTransferManager.SummarizeClipboardPaths(paths);
            channel.EnqueueControl(new HostClipboardFilesAvailableMessage(sessionId, names, totalBytes));
        };
        desktop.Start();
        // The session bar is shown before StatusChanged is raised.
        ShowSessionBar(session);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task HandlePullHostClipboardFilesAsync(PullHostClipboardFilesRequestMessage req, CancellationToken ct)
    {
        HostFileTransferManager? fileMgr;
        string? activeId;
        HostDesktopSession? desktop;
        lock (_stateLock)
        {
            fileMgr = _activeFileTransferManager;
            activeId = _activeSession?.SessionId;
            desktop = _activeDesktop;
        }

        // Requests for a session other than the active one are ignored, as are requests when no
        // session is active.
        if (fileMgr is null || desktop is null || activeId is null || !string.Equals(activeId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // The files last copied here; none gives the manager's "nothing copied" answer.
        await fileMgr.HandleClipboardFilesPullAsync(req.TransferId, desktop.LocalClipboardFiles, ct).ConfigureAwait(false);
    }

    private static void SendMonitorList(PriorityWebSocketChannel channel, string sessionId, HostDesktopSession desktop)
    {
        channel.EnqueueControl(new MonitorListMessage(sessionId, desktop.GetMonitors(), desktop.ActiveMonitorIndex));
    }

    private void ShowSessionBar(ActiveHostSessionInfo session)
    {
        _overlayPresenter.ShowOrUpdateSessionBar(
            session.ControllerDeviceId,
            session.ControllerDisplayName,
            session.GrantedPrivilege,
            () =>
            {
                // The bar's disconnect button does not wait for the call to finish.
                _ = DisconnectActiveSessionAsync("LocalUserDisconnected");
            });
    }

    private void HandleSpecialAction(PriorityWebSocketChannel channel, HostDesktopSession? desktop, SpecialActionKind action)
    {
        ActiveHostSessionInfo? session;
        lock (_stateLock)
        {
            session = _activeSession;
        }

        // A special action arriving without an active session is ignored, with nothing sent back.
        if (session is null || desktop is null)
        {
            return;
        }

        // As the service: locking the workstation and blocking local input need more than
        // Standard privilege; below that the controller gets the state with an info message.
        if ((action is SpecialActionKind.LockWorkstation or SpecialActionKind.BlockLocalInput) &&
            session.GrantedPrivilege <= PrivilegeLevel.Standard)
        {
            channel.EnqueueControl(new HostSystemStateChangedMessage(session.SessionId, false, false, InfoMessage: AdminRequiredMessage));
            return;
        }

        // A process of the user can play input; Ctrl+Alt+Del, the privacy screen and blocking
        // local input need the service and its agent.
        if (!desktop.TryPlaySpecialAction(action))
        {
            channel.EnqueueControl(new HostSystemStateChangedMessage(session.SessionId, false, false, InfoMessage: ServiceRequiredMessage));
        }
    }

    private void HandleSessionParticipantsChanged(HostDesktopSession? desktop, SessionParticipantsChangedMessage msg)
    {
        lock (_stateLock)
        {
            // Only the active session is updated.
            if (_activeSession is null || !string.Equals(_activeSession.SessionId, msg.SessionId, StringComparison.Ordinal))
            {
                return;
            }
        }

        // A count below 1 is raised to 1.
        _overlayPresenter.UpdateSessionBarParticipants(Math.Max(1, msg.ControllerCount), msg.ControllerDisplayNames ?? Array.Empty<string>());
        if (msg.ForceKeyframe)
        {
            desktop?.ForceKeyframe();
        }
    }

    private async Task HandleMidSessionElevationAsync(PriorityWebSocketChannel channel, ElevationRequestMessage req, CancellationToken ct)
    {
        ActiveHostSessionInfo? session;
        lock (_stateLock)
        {
            session = _activeSession;
        }

        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // An Admin session gets success at once, without a prompt.
        if (session.GrantedPrivilege == PrivilegeLevel.Admin)
        {
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, true, ElevationState.Elevated, PrivilegeLevel.Admin));
            return;
        }

        // A process without admin rights has none to grant.
        if (!_elevationCoordinator.IsCurrentProcessElevated)
        {
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, false, ElevationState.Failed,
                session.GrantedPrivilege, ErrorMessage: ProcessNotElevatedMessage));
            return;
        }

        bool approved;
        try
        {
            // The prompt timeout and the wait are both 30 seconds, as in the service.
            approved = await _overlayPresenter.ShowMidSessionElevationPromptAsync(
                    session.ControllerDeviceId,
                    session.ControllerDisplayName,
                    TimeSpan.FromSeconds(30),
                    ct)
                .WaitAsync(TimeSpan.FromSeconds(30), ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, false, ElevationState.TimedOut,
                session.GrantedPrivilege, ErrorMessage: "Host elevation confirmation timed out."));
            return;
        }

        if (!approved)
        {
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, false, ElevationState.Denied,
                session.GrantedPrivilege, ErrorMessage: "Host user declined elevation."));
            return;
        }

        // The prompt path has no challenge, so the result carries none.
        GrantAdmin(channel, session.SessionId, challengeId: null);
    }

    private void HandleElevationChallengeRequest(PriorityWebSocketChannel channel, ElevationChallengeRequestMessage req)
    {
        SweepExpiredChallenges();

        ActiveHostSessionInfo? session;
        lock (_stateLock)
        {
            session = _activeSession;
        }

        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // Without admin rights no challenge is issued: the controller learns why at once.
        if (!_elevationCoordinator.IsCurrentProcessElevated)
        {
            // The challenge field is empty and the flag false, and the reason and the controller's
            // challenge ID go with them.
            channel.EnqueueControl(new ElevationChallengeMessage(session.SessionId, _deviceId, string.Empty, false,
                ProcessNotElevatedMessage, req.ChallengeId));
            return;
        }

        // The verifier is read fresh, so a password changed since the session began is the one
        // challenged.
        channel.EnqueueControl(_midSessionElevationGate.IssueChallenge(session.SessionId, req.ChallengeId, _deviceId, ReadUnattendedVerifierHex()));
    }

    private void HandlePasswordElevationAuth(PriorityWebSocketChannel channel, ElevationAuthRequestMessage req)
    {
        ActiveHostSessionInfo? session;
        string[] acceptableAuthors;
        lock (_stateLock)
        {
            session = _activeSession;
            // Every controller seen in the session plus the original one may author the proof.
            acceptableAuthors = session is null ? [] : _activeControllerDeviceIds.Append(session.ControllerDeviceId).Distinct(StringComparer.Ordinal).ToArray();
        }

        if (session is null || !string.Equals(session.SessionId, req.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // Above Standard, success is echoed without checking the proof.
        if (session.GrantedPrivilege > PrivilegeLevel.Standard)
        {
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, Success: true, State: ElevationState.Elevated,
                Privilege: session.GrantedPrivilege, ChallengeId: req.ChallengeId));
            return;
        }

        // The challenge is consumed here, so one proof cannot elevate twice.
        var verify = _midSessionElevationGate.VerifyAndConsumeProof(
            session.SessionId,
            req.ChallengeId,
            _deviceId,
            ReadUnattendedVerifierHex(),
            acceptableAuthors,
            req.ProofHex);

        if (verify.Status != MidSessionElevationAuthStatus.Verified)
        {
            // An invalid or expired challenge and a wrong password are Denied; a lockout is Failed.
            var failState = verify.Status is MidSessionElevationAuthStatus.ChallengeInvalidOrExpired
                or MidSessionElevationAuthStatus.AuthenticationFailed
                ? ElevationState.Denied
                : ElevationState.Failed;
            channel.EnqueueControl(new ElevationResultMessage(session.SessionId, Success: false, State: failState,
                Privilege: session.GrantedPrivilege, ErrorMessage: verify.UserMessage, ChallengeId: req.ChallengeId));
            return;
        }

        GrantAdmin(channel, session.SessionId, req.ChallengeId);
    }

    private void GrantAdmin(PriorityWebSocketChannel channel, string sessionId, string? challengeId)
    {
        ActiveHostSessionInfo? updated = null;
        lock (_stateLock)
        {
            // Upgraded only if the same session is still active.
            if (_activeSession is not null && _activeSession.SessionId == sessionId)
            {
                // The with-expression makes a new record. Anyone holding the old instance keeps
                // seeing the old privilege.
                _activeSession = updated = _activeSession with { GrantedPrivilege = PrivilegeLevel.Admin };
            }
        }

        channel.EnqueueControl(new HostPrivilegeChangedMessage(sessionId, PrivilegeLevel.Admin, HostExecutionMode.ForegroundUser));
        channel.EnqueueControl(new ElevationResultMessage(sessionId, true, ElevationState.Elevated, PrivilegeLevel.Admin, ChallengeId: challengeId));
        // The bar and the status event are updated only when the session was still active to
        // upgrade.
        if (updated is not null)
        {
            ShowSessionBar(updated);
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private string ReadUnattendedVerifierHex()
    {
        var bytes = _unattendedPasswordVerifier();
        if (bytes is not { Length: > 0 })
        {
            return string.Empty;
        }

        // Uppercase hex, two characters per byte: the bytes 0x0A and 0xFF give "0AFF".
        var hex = Convert.ToHexString(bytes);
        // The byte copy is zeroed once it has been converted to hex.
        CryptographicOperations.ZeroMemory(bytes);
        return hex;
    }

    private async Task TearDownActiveSessionAsync()
    {
        bool hadSession;
        HostDesktopSession? desktop;
        HostFileTransferManager? fileMgr;
        // Detached under the lock, so concurrent teardowns each dispose only what they took.
        lock (_stateLock)
        {
            // Teardown can run several times for one disconnect. Only a call that actually found a
            // session hides the bar and raises the event.
            hadSession = _activeSession is not null;
            _activeSession = null;
            desktop = _activeDesktop;
            _activeDesktop = null;
            fileMgr = _activeFileTransferManager;
            _activeFileTransferManager = null;
            _activeControllerDeviceIds.Clear();
        }

        // Challenges issued for the ended session are dropped.
        _midSessionElevationGate.ClearAll();

        if (desktop is not null)
        {
            // The desktop is disposed before the file manager, and each is disposed by only the
            // teardown that detached it.
            await desktop.DisposeAsync().ConfigureAwait(false);
        }

        if (fileMgr is not null)
        {
            await fileMgr.DisposeAsync().ConfigureAwait(false);
        }

        if (hadSession)
        {
            _overlayPresenter.HideSessionBar();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetConnectionState(bool connected, string? error)
    {
        bool changed;
        lock (_stateLock)
        {
            // The event fires only when the connected flag or the error text changes, so the
            // repeated calls on disconnect stay quiet.
            changed = _isServerConnected != connected || !string.Equals(_lastError, error, StringComparison.Ordinal);
            _isServerConnected = connected;
            _lastError = error;
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SweepExpiredChallenges()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary allows removal during this enumeration.
        foreach (var (id, entry) in _pendingChallenges)
        {
            // Strictly earlier than now, so an entry that expires this very instant still counts
            // as valid.
            if (entry.ExpiresAt < now)
            {
                _pendingChallenges.TryRemove(id, out _);
            }
        }

        // The mid-session elevation challenges are swept on the same occasions.
        _midSessionElevationGate.SweepExpired();
    }

    /// <summary>
    /// Pending connect challenge: requesting controller, combined nonce and expiry.
    /// </summary>
    private sealed record PendingChallengeEntry(
        string ControllerDeviceId,
        string CombinedNonce,
        DateTimeOffset ExpiresAt);
}

/*
 * Runs the controller side of one remote session over a WebSocket. ConnectAsync resets the
 * per-session fields, opens the socket, starts a receive loop and a three-second keep-alive loop,
 * and sends a connect request. It then waits on a completion source that the receive side settles
 * when the session starts, is rejected or the socket closes. Incoming binary packets go to the
 * frame decoder or the file transfer manager, and text packets become control messages handled in
 * one switch that updates state fields and raises events. Outgoing input and control messages are
 * queued on a priority channel only while Connected. CleanupSessionResourcesAsync tears everything
 * down in a fixed order before each new connect, on disconnect and on dispose.
 */
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.Sessions.Rendering;
using RemoteDesk.App.Sessions.Transport;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// Client-side orchestration to connect to Relay and receive the remote screen.
/// </summary>
public sealed class ClientSessionOrchestrator : IClientSessionOrchestrator, IAsyncDisposable
{
    /// <summary>
    /// Held only by SetState, so the same-value check and the write of _state happen as one step.
    /// Every other reader reads _state without it.
    /// </summary>
    private readonly Lock _stateLock = new();

    /// <summary>
    /// This and the fields down to _connectTcs belong to one connection.
    /// CleanupSessionResourcesAsync swaps each one out to null with Interlocked.Exchange, so a
    /// second concurrent cleanup finds nothing left to release.
    /// </summary>
    private PriorityWebSocketChannel? _channel;
    private ZeroAllocFrameDecoder? _frameDecoder;
    private ClientFileTransferManager? _fileTransferManager;
    private CancellationTokenSource? _sessionCts;
    private Task? _receiveTask;
    private Task? _pingTask;
    /// <summary>
    /// Awaited at the end of ConnectAsync. It gets true on SessionStarted, an exception on
    /// rejection, loop failure or early close, and a cancellation from the caller's token.
    /// </summary>
    private TaskCompletionSource<bool>? _connectTcs;
    /// <summary>
    /// Receives every decoded frame that has no monitor index, or whose monitor index has no sink
    /// registered in _monitorFrameSinks.
    /// </summary>
    private Func<DecodedStagingFrame, CancellationToken, ValueTask>? _primaryRenderCallback;
    /// <summary>
    /// Per-monitor frame sinks keyed by monitor index. Cleanup never clears this map, so
    /// registrations stay in place across reconnects until they are unregistered.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, Func<DecodedStagingFrame, CancellationToken, ValueTask>> _monitorFrameSinks = new();
    /// <summary>
    /// Completed by the receive loop when an ElevationChallengeMessage matches
    /// _pendingElevationChallengeId. Only ElevateWithPasswordAsync waits on it.
    /// </summary>
    private TaskCompletionSource<ElevationChallengeMessage>? _pendingElevationChallengeTcs;
    /// <summary>
    /// Completed by PrivilegeUpdated or a matching ElevationResult. It lets
    /// ElevateWithPasswordAsync finish without polling _elevationState.
    /// </summary>
    private TaskCompletionSource<ElevationFeedbackEventArgs>? _pendingElevationOutcomeTcs;
    /// <summary>
    /// Correlation id that ElevateWithPasswordAsync creates for one attempt. Replies carrying a
    /// different non-blank id are dropped.
    /// </summary>
    private string? _pendingElevationChallengeId;
    private string? _localDeviceId;
    private string? _localDisplayName;
    private string? _targetDeviceId;
    private string? _remoteHostDisplayName;
    /// <summary>
    /// Set from the AuthChallenge before the session exists. It is sent back in ConnectCancel when
    /// a handshake is aborted, and it may still be null in approval-only mode.
    /// </summary>
    private string? _pendingSessionId;
    private string? _sessionId;
    private ClientSessionState _state = ClientSessionState.Idle;
    private PrivilegeLevel _remotePrivilege = PrivilegeLevel.User;
    private HostExecutionMode _remoteHostMode = HostExecutionMode.ForegroundUser;
    private ElevationState _elevationState = ElevationState.None;
    private VideoQualityPreset _qualityPreset = VideoQualityPreset.Balanced;
    private IReadOnlyList<MonitorDescriptor> _remoteMonitors = [];
    private int _activeMonitorIndex;
    private IReadOnlyList<int> _activeMonitorStreams = [];
    /// <summary>
    /// Never below 1, because the participants handler clamps the server's count with Math.Max(1,
    /// ...).
    /// </summary>
    private int _connectedControllerCount = 1;
    private IReadOnlyList<string> _connectedControllerNames = [];
    /// <summary>
    /// Reset to 1 on each connect, then taken from SessionStarted and PrivilegeUpdated.
    /// </summary>
    private int _streamEpoch = 1;
    private bool _isViewOnly;
    private bool _isLoopbackSession;
    private bool _remotePrivacyScreenActive;
    private bool _remoteLocalInputBlocked;
    private IReadOnlyList<string> _remoteClipboardFileNames = [];
    private long _remoteClipboardFilesTotalBytes;
    private readonly EndToEndPingProbe _endToEndProbe = new();
    /// <summary>
    /// The RTT and bitrate fields are read and written with Interlocked or Volatile, because the
    /// receive loop, the keep-alive loop and UI readers run on different threads.
    /// </summary>
    private long _roundTripLatencyMs = 0;
    /// <summary>
    /// Stored as 0 or 1 and written together with _roundTripLatencyMs. It tells whether the last
    /// counted pong was classified as end-to-end.
    /// </summary>
    private int _latestRttIsEndToEnd;
    private long _latestBitrateKbps = 0;
    /// <summary>
    /// Bytes counted since _bitrateWindowStartTick. SampleIncomingBitrateIfDue turns them into kbps
    /// and resets both fields.
    /// </summary>
    private long _bitrateWindowBytes = 0;
    private long _bitrateWindowStartTick = System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>
    /// Password verifier derived from the normalized target id and the connect password. It stays
    /// in memory only until the challenge proof is built, or until the attempt fails, and is then
    /// zeroed.
    /// </summary>
    private byte[]? _pendingPasswordVerifier;
    private ConnectErrorCode _lastErrorCode = ConnectErrorCode.None;
    private string? _lastErrorMessage;
    private string? _lastTechnicalError;
    private SessionEndReason? _endReason;
    private string? _connectedSessionPassword;
    /// <summary>
    /// Set to 1 once by DisposeAsync. ConnectAsync refuses to start after that.
    /// </summary>
    private int _disposed;

    public ClientSessionState State => _state;
    public string? SessionId => _sessionId;
    public string? TargetDeviceId => _targetDeviceId;
    public string? RemoteHostDisplayName => _remoteHostDisplayName;
    public PrivilegeLevel RemotePrivilege => _remotePrivilege;
    public HostExecutionMode RemoteHostMode => _remoteHostMode;
    public ElevationState ElevationState => _elevationState;
    public VideoQualityPreset CurrentQualityPreset => _qualityPreset;
    public IReadOnlyList<MonitorDescriptor> RemoteMonitors => _remoteMonitors;
    public int ActiveMonitorIndex => _activeMonitorIndex;
    public IReadOnlyList<int> ActiveMonitorStreams => _activeMonitorStreams;
    public int ConnectedControllerCount => _connectedControllerCount;
    public IReadOnlyList<string> ConnectedControllerNames => _connectedControllerNames;
    public int StreamEpoch => _streamEpoch;
    /// <summary>
    /// Changing view-only mode raises StateChanged only when the value actually flips. The send
    /// methods read this flag on every call, so the change takes effect on the next input.
    /// </summary>
    public bool IsViewOnly
    {
        get => _isViewOnly;
        set
        {
            if (_isViewOnly != value)
            {
                _isViewOnly = value;
                RaiseStateChanged();
            }
        }
    }
    public bool IsLoopbackSession => _isLoopbackSession;
    /// <summary>
    /// RoundTripLatencyMs and LatestRttMs read the same field. Both use Interlocked.Read, so a
    /// 64-bit value is never seen half-written.
    /// </summary>
    public long RoundTripLatencyMs => Interlocked.Read(ref _roundTripLatencyMs);

    public long LatestRttMs => Interlocked.Read(ref _roundTripLatencyMs);

    public bool IsLatestRttEndToEnd => Volatile.Read(ref _latestRttIsEndToEnd) != 0;

    public long LatestBitrateKbps => Interlocked.Read(ref _latestBitrateKbps);
    public bool RemotePrivacyScreenActive => _remotePrivacyScreenActive;
    public bool RemoteLocalInputBlocked => _remoteLocalInputBlocked;
    public IReadOnlyList<string> RemoteClipboardFileNames => _remoteClipboardFileNames;
    public long RemoteClipboardFilesTotalBytes => _remoteClipboardFilesTotalBytes;
    public string? ConnectedSessionPassword => _connectedSessionPassword;
    /// <summary>
    /// Falls back to the machine name when no connect has stored a display name yet.
    /// </summary>
    public string LocalDisplayName => _localDisplayName ?? Environment.MachineName;
    public ConnectErrorCode LastErrorCode => _lastErrorCode;
    public string? LastErrorMessage => _lastErrorMessage;
    public string? LastTechnicalError => _lastTechnicalError;
    public SessionEndReason? EndReason => _endReason;
    /// <summary>
    /// With no live file transfer manager, this reports the Downloads subfolder under the user
    /// profile.
    /// </summary>
    public string DefaultDownloadDirectory => _fileTransferManager?.DefaultDownloadDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RemoteDesk");

    public event EventHandler? StateChanged;
    public event EventHandler<string>? RemoteClipboardReceived;
    public event EventHandler<ElevationFeedbackEventArgs>? ElevationFeedbackReceived;
    public event EventHandler<RemoteDesk.App.Sessions.Files.FileTransferProgressSnapshot>? FileTransferProgressChanged;
    public event EventHandler<RemoteDesk.Protocol.Messages.FileBrowserListResponseMessage>? RemoteDirectoryListingReceived;
    public event EventHandler<RemoteDesk.Protocol.Messages.SessionChatMessage>? ChatMessageReceived;
    public event EventHandler<HostSystemStateChangedMessage>? HostSystemStateChanged;
    public event EventHandler<HostClipboardFilesAvailableMessage>? RemoteClipboardFilesAvailable;

    /// <summary>
    /// Returns only once the session is Connected. It throws when the socket can't open, the
    /// request can't be sent, the server rejects the attempt, or the socket closes before
    /// SessionStarted arrives.
    /// </summary>
    public async Task ConnectAsync(
        Uri serverUri,
        string localDeviceId,
        string localDisplayName,
        string targetDeviceId,
        string? password,
        bool allowLoopback,
        bool startViewOnly,
        Func<DecodedStagingFrame, CancellationToken, ValueTask> renderFrameCallback,
        CancellationToken ct = default)
    {
        // Checked before any state is touched, so a disposed instance is never reset or
        // reconnected.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(serverUri);
        ArgumentNullException.ThrowIfNull(renderFrameCallback);

        // Both ids are normalized before use. The loopback check at 161 and the password verifier
        // therefore see the same form the server compares.
        string normalizedLocal = DeviceIdentityHelper.NormalizeDeviceId(localDeviceId);
        string normalizedTarget = DeviceIdentityHelper.NormalizeDeviceId(targetDeviceId);
        // A blank or whitespace display name becomes the machine name. Any other name is trimmed.
        string safeDisplayName = string.IsNullOrWhiteSpace(localDisplayName) ? Environment.MachineName : localDisplayName.Trim();

        // Releases any previous channel, decoder, loops and secrets before the fields are
        // overwritten. Both flags are false, so no SessionEnd or cancel is sent to the old peer.
        await CleanupSessionResourcesAsync(sendSessionEnd: false, sendCancelIfPending: false).ConfigureAwait(false);

        _localDeviceId = normalizedLocal;
        _localDisplayName = safeDisplayName;
        _targetDeviceId = normalizedTarget;
        _remoteHostDisplayName = null;
        _pendingSessionId = null;
        _sessionId = null;
        // An empty password is stored as null, so ConnectedSessionPassword reads null for
        // approval-only sessions.
        _connectedSessionPassword = string.IsNullOrEmpty(password) ? null : password;
        _isViewOnly = startViewOnly;
        // A target id that normalizes to the local id is treated as loopback from the start.
        // SessionStarted can also set this flag, but never clears it.
        _isLoopbackSession = string.Equals(normalizedLocal, normalizedTarget, StringComparison.Ordinal);
        _remotePrivacyScreenActive = false;
        _remoteLocalInputBlocked = false;
        _remoteClipboardFileNames = Array.Empty<string>();
        _remoteClipboardFilesTotalBytes = 0;
        // The RTT and bitrate counters are reset with Interlocked so the measurement loops never
        // read a mix of old and new values.
        Interlocked.Exchange(ref _roundTripLatencyMs, 0);
        Interlocked.Exchange(ref _latestBitrateKbps, 0);
        Interlocked.Exchange(ref _bitrateWindowBytes, 0);
        Interlocked.Exchange(ref _bitrateWindowStartTick, System.Diagnostics.Stopwatch.GetTimestamp());
        _lastErrorCode = ConnectErrorCode.None;
        _lastErrorMessage = null;
        _lastTechnicalError = null;
        _endReason = null;
        _elevationState = ElevationState.None;
        _remoteMonitors = Array.Empty<MonitorDescriptor>();
        _activeMonitorIndex = 0;
        _activeMonitorStreams = Array.Empty<int>();
        _connectedControllerCount = 1;
        _connectedControllerNames = Array.Empty<string>();
        _streamEpoch = 1;
        // The primary callback is replaced per connect. The monitor sinks in _monitorFrameSinks
        // are left as they are.
        _primaryRenderCallback = renderFrameCallback;

        var passwordProvided = !string.IsNullOrEmpty(password);
        if (passwordProvided)
        {
            // The verifier is kept until the AuthChallenge arrives. That handler builds the proof
            // from it and zeroes it right away.
            _pendingPasswordVerifier = AuthCrypto.ComputePasswordVerifier(normalizedTarget, password!);
        }

        // With RunContinuationsAsynchronously, the caller's continuation after ConnectAsync
        // doesn't run inline on the receive loop thread that completes this source.
        var connectTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _connectTcs = connectTcs;

        // A fresh token source for this session. Both loops get its token, and cleanup cancels and
        // disposes it.
        _sessionCts = new CancellationTokenSource();
        SetState(ClientSessionState.Connecting);

        var ws = new ClientWebSocket();
        // Lets the socket layer send its own keep-alives every 20 seconds, alongside the
        // three-second ping loop below.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        try
        {
            // Only the socket open uses the caller's token. After this point the loops run on
            // _sessionCts.
            await ws.ConnectAsync(serverUri, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A canceled open is not reported as an error. The socket and verifier are released,
            // and the state goes to Disconnected with no error text set.
            ws.Dispose();
            ZeroPendingVerifier();
            SetState(ClientSessionState.Disconnected);
            throw;
        }
        catch (Exception ex)
        {
            // Any other open failure leaves ConnectErrorCode.InternalServerError, a technical
            // diagnostic and a user message, then moves to Faulted before rethrowing.
            ws.Dispose();
            ZeroPendingVerifier();
            _lastErrorCode = ConnectErrorCode.InternalServerError;
            _lastTechnicalError = UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex);
            _lastErrorMessage = UserFacingErrorFormatter.FormatException(
                ex,
                "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.");
            SetState(ClientSessionState.Faulted);
            throw;
        }

        _channel = new PriorityWebSocketChannel(new FramedWebSocket(ws));
        // The decoder gets two callbacks: one that routes each decoded frame to a monitor sink or
        // the primary callback, and one that queues a frame ack for the last rendered sequence.
        _frameDecoder = new ZeroAllocFrameDecoder(RouteDecodedFrameAsync, SendFrameAckAsync);

        // The token is captured once, so both loops keep the token of this session even after
        // cleanup nulls _sessionCts.
        var sessionToken = _sessionCts.Token;
        // Both loops start before the request goes out, so no reply from the server is missed.
        _receiveTask = Task.Run(() => RunReceiveLoopAsync(sessionToken));
        _pingTask = Task.Run(() => RunKeepAliveLoopAsync(sessionToken));

        var authMode = passwordProvided ? AuthMode.Password : AuthMode.ApprovalOnly;
        // With a password the attempt waits for an AuthChallenge. Without one it waits for the
        // remote side to approve.
        SetState(passwordProvided ? ClientSessionState.WaitingChallenge : ClientSessionState.WaitingApproval);

        try
        {
            // Sent at once instead of queued, so a send failure surfaces here and is handled in
            // the catch below.
            await _channel.SendControlImmediateAsync(new ConnectRequestMessage(
                TargetDeviceId: normalizedTarget,
                InitiatorDeviceId: normalizedLocal,
                InitiatorDisplayName: safeDisplayName,
                PreferredAuthMode: authMode,
                AllowLoopback: allowLoopback,
                ProtocolVersion: 1), ct).ConfigureAwait(false);
        }
        catch
        {
            // A request that fails or is canceled while sending ends the attempt as a disconnect
            // does: socket, loops and verifier are released.
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }

        // After the request is sent, canceling the caller's token aborts the handshake in the
        // background, which sends ConnectCancel, and fails the awaited task with cancellation. The
        // registration is released when ConnectAsync returns.
        using var ctr = ct.Register(() =>
        {
            // Discarded on purpose. AbortPendingHandshakeAsync catches its own exceptions, and the
            // callback must not block the thread that cancels.
            _ = AbortPendingHandshakeAsync();
            connectTcs.TrySetCanceled(ct);
        });

        // If SessionStarted arrives first, later cancellation of ct does nothing, because
        // TrySetCanceled on a completed source has no effect.
        await connectTcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Sequence 0 is never acknowledged. Acks are also dropped unless the channel is open and the
    /// session is Connected, so none are sent during the handshake.
    /// </summary>
    public ValueTask SendFrameAckAsync(uint lastRenderedFrameSeq)
    {
        var ch = _channel;
        if (ch is null || !ch.IsOpen || _state != ClientSessionState.Connected || lastRenderedFrameSeq == 0)
        {
            return ValueTask.CompletedTask;
        }

        // The packet is built in a stack buffer of the serializer's fixed ack size and handed to
        // the channel's high-priority binary queue.
        Span<byte> buffer = stackalloc byte[BinaryPacketSerializer.FrameAckSize];
        var ack = new FrameAckPacket(lastRenderedFrameSeq);
        BinaryPacketSerializer.WriteFrameAck(buffer, ack);
        ch.EnqueueHighPriorityBinary(buffer);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// View-only mode drops all mouse input, including button releases.
    /// </summary>
    public ValueTask SendMouseInputAsync(MouseInputPacket packet)
    {
        var ch = _channel;
        if (ch is null || !ch.IsOpen || _state != ClientSessionState.Connected || _isViewOnly)
        {
            return ValueTask.CompletedTask;
        }

        Span<byte> buffer = stackalloc byte[BinaryPacketSerializer.MouseInputSize];
        BinaryPacketSerializer.WriteMouseInput(buffer, packet);
        // Moves take the channel's coalescing path. Every other mouse action is queued on its own
        // at high priority.
        if (packet.Action == MouseAction.Move)
        {
            ch.EnqueueCoalescedMouseMove(buffer);
        }
        else
        {
            ch.EnqueueHighPriorityBinary(buffer);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Same gating and queue choice as SendMouseInputAsync, with the packet wrapped together with
    /// the target monitor index.
    /// </summary>
    public ValueTask SendTargetedMouseInputAsync(byte monitorIndex, MouseInputPacket packet)
    {
        var ch = _channel;
        if (ch is null || !ch.IsOpen || _state != ClientSessionState.Connected || _isViewOnly)
        {
            return ValueTask.CompletedTask;
        }

        Span<byte> buffer = stackalloc byte[BinaryPacketSerializer.TargetedMouseInputSize];
        var targeted = new TargetedMouseInputPacket(monitorIndex, packet);
        BinaryPacketSerializer.WriteTargetedMouseInput(buffer, targeted);
        if (packet.Action == MouseAction.Move)
        {
            ch.EnqueueCoalescedMouseMove(buffer);
        }
        else
        {
            ch.EnqueueHighPriorityBinary(buffer);
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask SendKeyboardInputAsync(KeyboardInputPacket packet)
    {
        // View-only still lets key-ups and release-all through, so an emergency release leaves no
        // key held on the host.
        var ch = _channel;
        if (ch is null || !ch.IsOpen || _state != ClientSessionState.Connected ||
            (_isViewOnly && packet.Action is not (KeyboardAction.KeyUp or KeyboardAction.ReleaseAll)))
        {
            return ValueTask.CompletedTask;
        }

        // Key packets always go to the high-priority queue. There is no coalescing path for keys.
        Span<byte> buffer = stackalloc byte[BinaryPacketSerializer.KeyboardInputSize];
        BinaryPacketSerializer.WriteKeyboardInput(buffer, packet);
        ch.EnqueueHighPriorityBinary(buffer);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Asks the host for elevation by its approval flow, without a password. The result comes back
    /// later through ElevationResult or PrivilegeUpdated.
    /// </summary>
    public Task RequestElevationAsync(CancellationToken ct = default)
    {
        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        // Only a User-level session asks. A request already pending is not sent twice.
        if (_remotePrivilege != PrivilegeLevel.User || _elevationState == ElevationState.Pending)
        {
            return Task.CompletedTask;
        }

        // Set to Pending before the message is queued, so the UI shows the request at once. A
        // reply later overwrites this state.
        _elevationState = ElevationState.Pending;
        RaiseStateChanged();
        ch.EnqueueControl(new ElevationRequestMessage(sid));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Password elevation runs as a round trip: request a challenge, build a proof from the admin
    /// password and the challenge nonce, send it, and wait for the outcome. Blank passwords, a
    /// session that isn't connected, and an Admin or higher privilege all return at once.
    /// </summary>
    public async Task ElevateWithPasswordAsync(string adminPassword, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(adminPassword))
        {
            return;
        }

        var ch = _channel;
        var sid = _sessionId;
        var localId = _localDeviceId;
        if (ch is null || !ch.IsOpen || sid is null || localId is null || _state != ClientSessionState.Connected)
        {
            return;
        }

        if (_remotePrivilege >= PrivilegeLevel.Admin)
        {
            return;
        }

        // A fresh correlation id per attempt. The challenge and result handlers compare it with
        // the ids on replies.
        var challengeId = Guid.NewGuid().ToString("N");
        var challengeTcs = new TaskCompletionSource<ElevationChallengeMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var outcomeTcs = new TaskCompletionSource<ElevationFeedbackEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The id and both completion sources are published before the request is sent, so a fast
        // reply on the receive loop finds them.
        Volatile.Write(ref _pendingElevationChallengeId, challengeId);
        Interlocked.Exchange(ref _pendingElevationChallengeTcs, challengeTcs);
        Interlocked.Exchange(ref _pendingElevationOutcomeTcs, outcomeTcs);

        _elevationState = ElevationState.Pending;
        RaiseStateChanged();

        try
        {
            await ch.SendControlImmediateAsync(
                new ElevationChallengeRequestMessage(sid, challengeId),
                ct).ConfigureAwait(false);

            // Waits up to 10 seconds for a challenge or for a direct outcome. WaitAsync throws
            // TimeoutException when time runs out, and the catch below handles it.
            var challengeReady = await Task.WhenAny(
                challengeTcs.Task,
                outcomeTcs.Task).WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);

            // An outcome that arrives first, such as a PrivilegeUpdated or a result, has already
            // raised its feedback event, so nothing more is done here.
            if (ReferenceEquals(challengeReady, outcomeTcs.Task))
            {
                await outcomeTcs.Task.ConfigureAwait(false);
                return;
            }

            var challenge = await challengeTcs.Task.ConfigureAwait(false);

            // A challenge that says password elevation is unavailable, or that carries no nonce,
            // ends the attempt as Denied. The host's reason is used when present, otherwise a
            // built-in message.
            if (!challenge.PasswordElevationAvailable || string.IsNullOrWhiteSpace(challenge.CombinedNonce))
            {
                var unavailableReason = !string.IsNullOrWhiteSpace(challenge.UnavailableReason)
                    ? challenge.UnavailableReason!
                    : "Máy đích chưa bật mật khẩu cố định để nâng quyền Admin tự động.";
                _elevationState = ElevationState.Denied;
                RaiseStateChanged();
                ElevationFeedbackReceived?.Invoke(
                    this,
                    new ElevationFeedbackEventArgs(false, ElevationState.Denied, _remotePrivilege, unavailableReason));
                return;
            }

            // The challenge's target id is used when it normalizes. Otherwise the connected target
            // id is used, and the raw challenge id only when no target is stored.
            var targetDeviceId = DeviceIdentityHelper.TryNormalizeDeviceId(challenge.TargetDeviceId, out var normalizedTarget)
                ? normalizedTarget
                : _targetDeviceId ?? challenge.TargetDeviceId;

            // Unlike the connect path, the admin password is trimmed before the verifier is
            // derived.
            var verifier = AuthCrypto.ComputePasswordVerifier(targetDeviceId, adminPassword.Trim());
            string proofHex;
            try
            {
                proofHex = AuthCrypto.ComputeChallengeProofHex(
                    verifier,
                    challenge.SessionId,
                    targetDeviceId,
                    localId,
                    challenge.CombinedNonce);
            }
            finally
            {
                // The verifier is zeroed in finally, so it is wiped even when building the proof
                // throws.
                CryptographicOperations.ZeroMemory(verifier);
            }

            await ch.SendControlImmediateAsync(
                new ElevationAuthRequestMessage(challenge.SessionId, proofHex, challengeId),
                ct).ConfigureAwait(false);

            // The outcome gets a longer 25-second wait, leaving time for the host to verify the
            // proof and switch privilege.
            await outcomeTcs.Task.WaitAsync(TimeSpan.FromSeconds(25), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A timeout is reported only if privilege is still below Admin. A PrivilegeUpdated
            // that arrives in the meantime has already moved the state to Elevated.
            if (_remotePrivilege < PrivilegeLevel.Admin)
            {
                _elevationState = ElevationState.TimedOut;
                RaiseStateChanged();
                ElevationFeedbackReceived?.Invoke(
                    this,
                    new ElevationFeedbackEventArgs(false, ElevationState.TimedOut, _remotePrivilege,
                        "Hết thời gian chờ xác thực nâng quyền Admin."));
            }
        }
        finally
        {
            // CompareExchange clears only this attempt's values. If a newer attempt has already
            // replaced them, its id and sources stay in place.
            Interlocked.CompareExchange(ref _pendingElevationChallengeId, null, challengeId);
            Interlocked.CompareExchange(ref _pendingElevationChallengeTcs, null, challengeTcs);
            Interlocked.CompareExchange(ref _pendingElevationOutcomeTcs, null, outcomeTcs);
        }
    }

    /// <summary>
    /// Selecting one monitor clears any multi-stream selection before the request is queued. The
    /// index is not range-checked here.
    /// </summary>
    public Task SelectMonitorAsync(int monitorIndex, CancellationToken ct = default)
    {
        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        _activeMonitorStreams = Array.Empty<int>();
        _activeMonitorIndex = monitorIndex;
        RaiseStateChanged();
        ch.EnqueueControl(new SelectMonitorMessage(sid, monitorIndex));
        return Task.CompletedTask;
    }

    /// <summary>
    /// With zero or one entry this becomes a single-monitor selection, and an empty list selects 0.
    /// Example: [3, 1, 3] becomes [3, 1] with monitor 3 active. [2, 2, -1] becomes [2] and goes to
    /// SelectMonitorAsync(2).
    /// </summary>
    public Task SelectMonitorStreamsAsync(IReadOnlyList<int> monitorIndices, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(monitorIndices);

        if (monitorIndices.Count <= 1)
        {
            var single = monitorIndices.Count == 1 ? monitorIndices[0] : 0;
            return SelectMonitorAsync(single, ct);
        }

        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        // Negative indices are dropped and duplicates removed, keeping first-seen order, so
        // normalized[0] is the first valid index the caller gave.
        var normalized = monitorIndices.Where(i => i >= 0).Distinct().ToArray();
        if (normalized.Length <= 1)
        {
            var single = normalized.Length == 1 ? normalized[0] : 0;
            return SelectMonitorAsync(single, ct);
        }

        _activeMonitorStreams = normalized;
        _activeMonitorIndex = normalized[0];
        RaiseStateChanged();
        ch.EnqueueControl(new SetMonitorStreamsMessage(sid, normalized));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registering again for the same index replaces the earlier sink. Frames for that index then
    /// stop reaching the primary callback.
    /// </summary>
    public void RegisterMonitorFrameSink(int monitorIndex, Func<DecodedStagingFrame, CancellationToken, ValueTask> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _monitorFrameSinks[monitorIndex] = sink;
    }

    public void UnregisterMonitorFrameSink(int monitorIndex)
    {
        _monitorFrameSinks.TryRemove(monitorIndex, out _);
    }

    /// <summary>
    /// Returns an empty list when no session has created a file transfer manager.
    /// </summary>
    public IReadOnlyList<FileTransferProgressSnapshot> GetFileTransfersSnapshot()
    {
        return _fileTransferManager?.GetTransfersSnapshot() ?? Array.Empty<FileTransferProgressSnapshot>();
    }

    /// <summary>
    /// Unlike the input methods, the file operations throw InvalidOperationException when not
    /// Connected, so the caller can show why nothing happened.
    /// </summary>
    public Task<RemoteDesk.Protocol.Messages.FileBrowserListResponseMessage> RequestRemoteDirectoryListAsync(string? directoryPath = null, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để duyệt tệp từ xa.");
        }
        return manager.RequestDirectoryListAsync(directoryPath, ct);
    }

    public Task<string> UploadFilesToRemoteAsync(IReadOnlyList<string> localPaths, string? remoteTargetDirectoryPath = null, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để gửi tệp tin.");
        }
        return manager.StartUploadFilesAsync(localPaths, remoteTargetDirectoryPath, ct);
    }

    public Task<string> DownloadFilesFromRemoteAsync(IReadOnlyList<string> remoteFilePaths, string? localSaveDirectoryPath = null, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để tải tệp tin.");
        }
        return manager.RequestDownloadFilesAsync(remoteFilePaths, localSaveDirectoryPath, ct);
    }

    public Task<string> PullRemoteClipboardFilesAsync(string? localSaveDirectoryPath = null, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để tải tệp từ Clipboard máy đối tác.");
        }

        return manager.RequestHostClipboardFilesPullAsync(localSaveDirectoryPath, ct);
    }

    public Task<IReadOnlyList<string>> PullRemoteClipboardFilesToLocalClipboardAsync(CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để đồng bộ tệp từ Clipboard máy đối tác.");
        }

        return manager.PullRemoteClipboardFilesToLocalClipboardAsync(ct);
    }

    public Task<string> StageClipboardFilesToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        CancellationToken ct = default) =>
        StageClipboardFilesToRemoteAsync(localFileOrFolderPaths, autoPasteAfterStage, null, ct);

    public Task<string> StageClipboardFilesToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        string? remoteTargetDirectoryPath,
        CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        if (manager is null || _state != ClientSessionState.Connected)
        {
            throw new InvalidOperationException("Phiên điều khiển chưa kết nối để dán tệp hoặc thư mục sang máy đối tác.");
        }

        return manager.StartClipboardPasteToRemoteAsync(localFileOrFolderPaths, autoPasteAfterStage, remoteTargetDirectoryPath, ct);
    }

    /// <summary>
    /// Wait and cancel complete at once when there is no manager. With no session, a transfer id
    /// has nothing left to wait on.
    /// </summary>
    public Task WaitForFileTransferCompletionAsync(string transferId, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        return manager is null ? Task.CompletedTask : manager.WaitForTransferCompletionAsync(transferId, ct);
    }

    public Task CancelFileTransferAsync(string transferId, string? reason = null, CancellationToken ct = default)
    {
        var manager = _fileTransferManager;
        return manager is null ? Task.CompletedTask : manager.CancelTransferAsync(transferId, reason, ct);
    }

    /// <summary>
    /// The preset is stored even when not connected. The SessionStarted handler sends it to the
    /// host when the next session begins.
    /// </summary>
    public Task SetQualityPresetAsync(VideoQualityPreset preset, CancellationToken ct = default)
    {
        _qualityPreset = preset;
        RaiseStateChanged();

        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        ch.EnqueueControl(new SetQualityPresetMessage(sid, preset));
        return Task.CompletedTask;
    }

    public Task SendCtrlShiftEscAsync(CancellationToken ct = default)
    {
        return SendSpecialActionAsync(SpecialActionKind.CtrlShiftEsc, ct);
    }

    public Task SendReleaseAllInputsAsync(CancellationToken ct = default)
    {
        return SendSpecialActionAsync(SpecialActionKind.ReleaseAllInputs, ct);
    }

    /// <summary>
    /// View-only mode lets only ReleaseAllInputs through, for the same reason as key-ups in
    /// SendKeyboardInputAsync.
    /// </summary>
    public Task SendSpecialActionAsync(SpecialActionKind action, CancellationToken ct = default)
    {
        if (_isViewOnly && action != SpecialActionKind.ReleaseAllInputs)
        {
            return Task.CompletedTask;
        }

        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        ch.EnqueueControl(new SpecialActionMessage(sid, action));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Chat text is trimmed, capped and sent at once rather than queued, so send errors reach the
    /// caller.
    /// </summary>
    public async Task SendChatMessageAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return;
        }

        var trimmed = text.Trim();
        if (trimmed.Length > 2000)
        {
            // The cap is 2000 UTF-16 units. If unit 1999 is a high surrogate, the cut is made at
            // 1999 so a surrogate pair isn't split. Example: with 2500 chars and a pair at
            // 1999–2000, 1999 chars are kept.
            var cut = char.IsHighSurrogate(trimmed[1999]) ? 1999 : 2000;
            trimmed = trimmed[..cut];
        }

        var msg = new SessionChatMessage(
            sid,
            Guid.NewGuid().ToString("N"),
            LocalDisplayName,
            "Controller",
            trimmed,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Nothing adds the controller's own message to ChatMessageReceived here. Only messages
        // received from the channel raise that event.
        await ch.SendControlImmediateAsync(msg, ct).ConfigureAwait(false);
    }

    public Task SendClipboardTextAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Task.CompletedTask;
        }

        var ch = _channel;
        var sid = _sessionId;
        if (ch is null || !ch.IsOpen || sid is null || _state != ClientSessionState.Connected)
        {
            return Task.CompletedTask;
        }

        // The text goes through the truncation helper with a limit of 131072. If the result is
        // empty, nothing is sent.
        var payload = RemoteDesk.App.Sessions.Clipboard.ClipboardEchoGuard.TruncateToMaxUtf8Boundary(
            text,
            131072);
        if (payload.Length > 0)
        {
            ch.EnqueueControl(new ClipboardSyncMessage(sid, payload));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Which goodbye to send is decided from the state at call time. A Connected session sends
    /// SessionEnd with the reason. Any state before the session starts sends ConnectCancel, and
    /// other states send neither.
    /// </summary>
    public async Task DisconnectAsync(string reason = "UserDisconnect")
    {
        var shouldSendSessionEnd = _state == ClientSessionState.Connected;
        var shouldSendCancel = _state is ClientSessionState.Connecting
            or ClientSessionState.WaitingApproval
            or ClientSessionState.WaitingChallenge;

        await CleanupSessionResourcesAsync(shouldSendSessionEnd, shouldSendCancel, reason).ConfigureAwait(false);

        // Rejected and Faulted are kept so the error stays visible. Every other state ends as
        // Disconnected.
        if (_state != ClientSessionState.Rejected && _state != ClientSessionState.Faulted)
        {
            SetState(ClientSessionState.Disconnected);
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the cancellation callback in ConnectAsync, so every exception is
    /// swallowed. It sends ConnectCancel but leaves the state unchanged.
    /// </summary>
    private async Task AbortPendingHandshakeAsync()
    {
        try
        {
            await CleanupSessionResourcesAsync(sendSessionEnd: false, sendCancelIfPending: true).ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The probe is asked for an end-to-end ping only when Connected with a session id. Before
    /// that, pings test only the link to the server.
    /// </summary>
    private PingMessage CreateKeepAlivePing()
    {
        return _endToEndProbe.CreatePing(
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            _state == ClientSessionState.Connected && !string.IsNullOrEmpty(_sessionId));
    }

    /// <summary>
    /// Every three seconds it forces a bitrate sample, so the reading falls toward zero when no
    /// video is arriving, and queues a keep-alive ping. It stops on cancellation or when the
    /// channel is gone or closed.
    /// </summary>
    private async Task RunKeepAliveLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var ch = _channel;
                if (ch is null || !ch.IsOpen)
                {
                    break;
                }

                SampleIncomingBitrateIfDue(forceDecaySample: true);
                ch.EnqueueControl(CreateKeepAlivePing());
            }
        }
        catch (OperationCanceledException)
        {
            // normal cancel
        }
    }

    /// <summary>
    /// Reads messages until the channel reports a close or the session token is canceled. A failure
    /// moves the session to Disconnected or Faulted, and so does a normal end while the session is
    /// still in one of the states listed below.
    /// </summary>
    private async Task RunReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // The channel is captured once. Cleanup can null _channel while a receive is in
            // progress, and this loop keeps using the instance it started with.
            PriorityWebSocketChannel? channel = _channel;
            if (channel is null)
            {
                return;
            }

            while (!ct.IsCancellationRequested)
            {
                PooledWebSocketMessage? maybeMessage = await channel
                    .ReceiveMessageAsync(
                        262144,
                        4194304,
                        ct)
                    .ConfigureAwait(false);
                // A null message means the channel has closed, which ends the loop normally.
                if (maybeMessage is not { } message)
                {
                    break;
                }

                // The pooled message is disposed after its handler returns. A handler that keeps
                // the bytes past that point must copy them, as the file transfer case does.
                using (message)
                {
                    if (message.MessageType == WebSocketMessageType.Binary)
                    {
                        await HandleBinaryPacketAsync(message.Span, ct).ConfigureAwait(false);
                        continue;
                    }

                    // Close and any other non-text frames are skipped.
                    if (message.MessageType != WebSocketMessageType.Text)
                    {
                        continue;
                    }

                    // Text that doesn't deserialize into a control message is ignored, and the
                    // loop goes on.
                    if (ControlPacketSerializer.TryDeserialize(message.Span, out ControlMessage? control) &&
                        control is not null)
                    {
                        await HandleControlMessageAsync(control, ct).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (Exception ex)
        {
            // Each failure replaces the technical diagnostic. The user message is set only if none
            // exists yet, so a rejection or SessionEnd detail is kept.
            _lastTechnicalError = UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex);
            if (_lastErrorMessage is null)
                _lastErrorMessage = UserFacingErrorFormatter.FormatException(ex, "Mất kết nối tới Máy chủ Relay.");

            // Fails a connect that is still waiting. If the session was already established,
            // TrySetException does nothing.
            _connectTcs?.TrySetException(ex);
            if (_state == ClientSessionState.Connected)
            {
                // A live session that fails counts as disconnected with reason Error, unless a
                // reason was already recorded. A failure during the handshake is Faulted, and
                // Rejected stays Rejected.
                _endReason ??= SessionEndReason.Error;
                SetState(ClientSessionState.Disconnected);
            }
            else if (_state != ClientSessionState.Rejected)
            {
                SetState(ClientSessionState.Faulted);
            }
            return;
        }

        // On a normal end, the verifier is wiped and any pending connect fails, using the stored
        // error message when there is one.
        ZeroPendingVerifier();
        _connectTcs?.TrySetException(new InvalidOperationException(_lastErrorMessage ?? "Kết nối đã đóng trước khi phiên bắt đầu."));

        // Pre-session states and a session that ended without a SessionEnd message are moved to
        // Disconnected here.
        if (_state == ClientSessionState.Connecting
            || _state == ClientSessionState.WaitingApproval
            || _state == ClientSessionState.WaitingChallenge
            || _state == ClientSessionState.Authenticating
            || _state == ClientSessionState.Connected)
        {
            // PeerClosed is used only when no SessionEnd or error has set a reason. A SessionEnd
            // already leaves Disconnected, which is not in this list.
            _endReason ??= SessionEndReason.PeerClosed;
            SetState(ClientSessionState.Disconnected);
        }
    }

    /// <summary>
    /// A frame with a monitor index that has a registered sink goes to that sink. Every other
    /// frame, including one with an index but no sink, goes to the primary callback, or is dropped
    /// if there is none.
    /// </summary>
    private ValueTask RouteDecodedFrameAsync(DecodedStagingFrame frame, CancellationToken ct)
    {
        if (frame.MonitorIndex is int monitorIndex && _monitorFrameSinks.TryGetValue(monitorIndex, out var sink))
        {
            return sink(frame, ct);
        }

        var primary = _primaryRenderCallback;
        return primary?.Invoke(frame, ct) ?? ValueTask.CompletedTask;
    }

    /// <summary>
    /// Packets that fail the serializer's direction check, or whose type can't be read, are dropped
    /// before any work is done.
    /// </summary>
    private Task HandleBinaryPacketAsync(ReadOnlySpan<byte> span, CancellationToken ct)
    {
        if (!BinaryPacketSerializer.ValidateDirection(span, isOutbound: true) ||
            !BinaryPacketSerializer.TryPeekPacketType(span, out var packetType))
        {
            return Task.CompletedTask;
        }

        switch (packetType)
        {
            case BinaryPacketType.VideoFrame:
                // Bytes are counted before parsing, so the bitrate includes video packets that
                // fail to parse.
                RecordIncomingVideoBytes(span.Length);
                if (BinaryPacketSerializer.TryReadVideoFrame(span, out var header, out var compressedPayload))
                {
                    // The decoder is read through ?. because cleanup may have nulled it while this
                    // packet was in flight.
                    _frameDecoder?.SubmitCompressedFrame(header, compressedPayload);
                }
                break;
            case BinaryPacketType.MultiMonitorVideoFrame:
                RecordIncomingVideoBytes(span.Length);
                if (BinaryPacketSerializer.TryReadMultiMonitorVideoFrame(span, out var multiMonitorHeader, out var multiMonitorPayload))
                {
                    _frameDecoder?.SubmitCompressedFrame(
                        multiMonitorHeader.Frame,
                        multiMonitorPayload,
                        multiMonitorHeader.MonitorIndex);
                }
                break;
            case BinaryPacketType.FileTransferChunk:
            case BinaryPacketType.FileTransferEnd:
                var fileManager = _fileTransferManager;
                if (fileManager is not null)
                {
                    // Copied to a heap array because the pooled message buffer is released when
                    // this method returns, while the file manager's handler can run on after that.
                    byte[] copy = span.ToArray();
                    return fileManager.TryHandleBinaryPacketAsync(copy, ct);
                }
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Counts the bytes into the current window and samples only once at least a second has passed
    /// since the window opened.
    /// </summary>
    private void RecordIncomingVideoBytes(int byteCount)
    {
        if (byteCount <= 0)
        {
            return;
        }

        Interlocked.Add(ref _bitrateWindowBytes, byteCount);
        SampleIncomingBitrateIfDue(forceDecaySample: false);
    }

    /// <summary>
    /// kbps is bytes × 8 / elapsed ms. Example: 250000 bytes over 1000 ms gives 2000 kbps. Normal
    /// calls sample after at least 1000 ms, forced calls after at least 250 ms.
    /// </summary>
    private void SampleIncomingBitrateIfDue(bool forceDecaySample)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var windowStart = Interlocked.Read(ref _bitrateWindowStartTick);
        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(windowStart, now).TotalMilliseconds;
        if (elapsedMs < 1000 && !forceDecaySample)
        {
            return;
        }

        if (elapsedMs < 250)
        {
            return;
        }

        // Only the caller whose CompareExchange moves the window start closes the window. A
        // concurrent sampler sees a different start and returns without touching the byte count.
        if (Interlocked.CompareExchange(ref _bitrateWindowStartTick, now, windowStart) != windowStart)
        {
            return;
        }

        var bytes = Interlocked.Exchange(ref _bitrateWindowBytes, 0);
        // Math.Max(1.0, ...) keeps the divisor away from zero. The outer Math.Max keeps the
        // published value from going negative.
        var kbps = (long)Math.Round(bytes * 8.0 / Math.Max(1.0, elapsedMs));
        Interlocked.Exchange(ref _latestBitrateKbps, Math.Max(0, kbps));
    }

    /// <summary>
    /// Handles one control message at a time on the receive loop. Each case updates fields before
    /// raising events, so handlers read the new state. Unknown types go to the file transfer
    /// manager.
    /// </summary>
    private async Task HandleControlMessageAsync(ControlMessage control, CancellationToken ct)
    {
        switch (control)
        {
            case AuthChallengeMessage challenge:
                // The pending session id is stored even in approval-only mode, so a later
                // ConnectCancel can name it.
                _pendingSessionId = challenge.PendingSessionId;
                {
                    var verifier = _pendingPasswordVerifier;
                    // A proof is sent only when a password was given at connect. Without a
                    // verifier, the challenge is left unanswered.
                    if (verifier is not null && _localDeviceId is not null && _targetDeviceId is not null && _channel is not null)
                    {
                        var proofHex = AuthCrypto.ComputeChallengeProofHex(
                            verifier,
                            challenge.PendingSessionId,
                            _targetDeviceId,
                            _localDeviceId,
                            challenge.CombinedNonce);

                        // The verifier is zeroed before sending. A second challenge in the same
                        // attempt therefore finds no verifier and gets no reply.
                        ZeroPendingVerifier();
                        await _channel.SendControlImmediateAsync(
                            new AuthResponseMessage(challenge.PendingSessionId, proofHex), ct).ConfigureAwait(false);
                    }
                }
                break;

            // Rejected is set before the connect wait fails, so a caller catching the exception
            // already sees the rejected state and message.
            case ConnectRejectedMessage rejected:
                ZeroPendingVerifier();
                _lastErrorCode = rejected.ErrorCode;
                _lastErrorMessage = FormatRejectionMessage(rejected);
                SetState(ClientSessionState.Rejected);
                _connectTcs?.TrySetException(new InvalidOperationException(_lastErrorMessage));
                break;

            // SessionStarted makes the session live: it stores what the host reports, switches to
            // Connected, creates the file transfer manager for the session, and only then releases
            // ConnectAsync.
            case SessionStartedMessage started:
                ZeroPendingVerifier();
                _sessionId = started.SessionId;
                _remoteHostDisplayName = string.IsNullOrWhiteSpace(started.HostDisplayName) ? null : started.HostDisplayName.Trim();
                _remotePrivilege = started.GrantedPrivilege;
                _remoteHostMode = started.HostMode;
                _streamEpoch = started.StreamEpoch;
                // Combined with OR, so a loopback found locally from equal ids stays set even if
                // the host reports false.
                _isLoopbackSession = started.IsLoopback || _isLoopbackSession;
                _elevationState = started.ElevationPending ? ElevationState.Pending : ElevationState.None;

                SetState(ClientSessionState.Connected);
                InitializeClientFileTransferManager(started.SessionId);
                _connectTcs?.TrySetResult(true);

                if (_channel is not null)
                {
                    // Sends the preset the user chose before or during the handshake. The host
                    // then streams at that quality from the start.
                    _channel.EnqueueControl(new SetQualityPresetMessage(started.SessionId, _qualityPreset));
                }

                // An immediate ping gives an RTT reading without waiting for the first keep-alive
                // tick.
                _channel?.EnqueueControl(CreateKeepAlivePing());
                break;

            case MonitorListMessage monitorList:
                // A null list from the server becomes empty, so RemoteMonitors is never null.
                _remoteMonitors = monitorList.Monitors ?? Array.Empty<MonitorDescriptor>();
                _activeMonitorIndex = monitorList.ActiveMonitorIndex;
                RaiseStateChanged();
                break;

            case SessionParticipantsChangedMessage participants:
                // The count is clamped to at least 1, counting this controller, and null names
                // become an empty list.
                _connectedControllerCount = Math.Max(1, participants.ControllerCount);
                _connectedControllerNames = participants.ControllerDisplayNames ?? Array.Empty<string>();
                RaiseStateChanged();
                break;
            // Blank chat messages are dropped without an event.
            case SessionChatMessage chat:
                if (!string.IsNullOrWhiteSpace(chat.Text))
                {
                    ChatMessageReceived?.Invoke(this, chat);
                }
                break;

            case HostSystemStateChangedMessage hostState:
                _remotePrivacyScreenActive = hostState.PrivacyScreenActive;
                _remoteLocalInputBlocked = hostState.LocalInputBlocked;
                RaiseStateChanged();
                HostSystemStateChanged?.Invoke(this, hostState);
                break;

            // Only the names and total size are recorded here. Fetching the files is a separate
            // call through PullRemoteClipboardFilesAsync.
            case HostClipboardFilesAvailableMessage clipHost:
                _remoteClipboardFileNames = clipHost.ItemNames ?? Array.Empty<string>();
                _remoteClipboardFilesTotalBytes = Math.Max(0, clipHost.TotalBytes);
                RaiseStateChanged();
                RemoteClipboardFilesAvailable?.Invoke(this, clipHost);
                break;

            // A challenge with a blank id is accepted. One with a non-blank id that doesn't match
            // the pending attempt is dropped. With no attempt pending, the null source makes the
            // result a no-op.
            case ElevationChallengeMessage elevationChallenge:
                var expectedChallenge = Volatile.Read(ref _pendingElevationChallengeId);
                if (!string.IsNullOrWhiteSpace(elevationChallenge.ChallengeId) &&
                    !string.Equals(elevationChallenge.ChallengeId, expectedChallenge, StringComparison.Ordinal))
                {
                    break;
                }

                _pendingElevationChallengeTcs?.TrySetResult(elevationChallenge);
                break;

            case ClipboardSyncMessage clip:
                if (string.IsNullOrEmpty(clip.Text))
                {
                    break;
                }

                RemoteClipboardReceived?.Invoke(this, clip.Text);
                break;

            case PrivilegeUpdatedMessage priv:
                // The decoder is moved to the new stream epoch before the other fields change, so
                // frames from this point are judged against the epoch the host just announced.
                _frameDecoder?.AdvanceStreamEpoch(priv.StreamEpoch);
                _remotePrivilege = priv.Privilege;
                _remoteHostMode = priv.HostMode;
                _streamEpoch = priv.StreamEpoch;
                _elevationState = ElevationState.Elevated;
                RaiseStateChanged();
                // A privilege update counts as a successful elevation. It raises feedback and also
                // completes a waiting ElevateWithPasswordAsync.
                var privOutcome = new ElevationFeedbackEventArgs(
                    true,
                    ElevationState.Elevated,
                    priv.Privilege,
                    $"Đã nâng quyền phiên lên {FormatPrivilegeLabel(priv.Privilege)}.");
                ElevationFeedbackReceived?.Invoke(this, privOutcome);
                _pendingElevationOutcomeTcs?.TrySetResult(privOutcome);
                // After the privilege change the last monitor selection is sent again: the
                // multi-stream list when there are two or more entries, or the single index when
                // it is -1.
                if (_activeMonitorStreams.Count >= 2 && _sessionId is not null)
                {
                    _channel?.EnqueueControl(new SetMonitorStreamsMessage(_sessionId, _activeMonitorStreams));
                }
                else if (_activeMonitorIndex == -1 && _sessionId is not null)
                {
                    _channel?.EnqueueControl(new SelectMonitorMessage(_sessionId, -1));
                }
                break;

            // Same id filter as the challenge case. The result then overwrites privilege and
            // elevation state, whether or not it reports success.
            case ElevationResultMessage elevationResult:
                var expectedChallengeId = Volatile.Read(ref _pendingElevationChallengeId);
                if (!string.IsNullOrWhiteSpace(elevationResult.ChallengeId) &&
                    !string.Equals(elevationResult.ChallengeId, expectedChallengeId, StringComparison.Ordinal))
                {
                    break;
                }

                _remotePrivilege = elevationResult.CurrentPrivilege;
                _elevationState = elevationResult.State;
                RaiseStateChanged();

                // The host's message takes priority. Otherwise the text depends on Success, with
                // the privilege label included on success.
                var message = !string.IsNullOrWhiteSpace(elevationResult.Message)
                    ? elevationResult.Message!
                    : elevationResult.Success
                        ? $"Đã nâng quyền lên {FormatPrivilegeLabel(elevationResult.CurrentPrivilege)}."
                        : "Máy đích đã từ chối yêu cầu nâng quyền (hoặc hết thời gian chờ). Phiên quyền thường vẫn tiếp tục.";

                var elevationOutcome = new ElevationFeedbackEventArgs(
                    elevationResult.Success,
                    elevationResult.State,
                    elevationResult.CurrentPrivilege,
                    message);

                ElevationFeedbackReceived?.Invoke(this, elevationOutcome);
                _pendingElevationOutcomeTcs?.TrySetResult(elevationOutcome);
                break;

            // Host pings are answered at once, echoing the send time, end-to-end flag and probe
            // id, plus the local time of the reply.
            case PingMessage ping:
                _channel?.EnqueueControl(new PongMessage(
                    ping.SentUnixMs,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ping.EndToEnd,
                    ping.ProbeId));
                break;

            case PongMessage pong:
                // The probe classifies each pong. Stale ones are ignored, so an old echo can't
                // overwrite a newer RTT.
                var pongClass = _endToEndProbe.Classify(pong);
                if (pongClass == PongClassification.StaleIgnored)
                {
                    break;
                }

                // RTT is local now minus the echoed send time, floored at 0 to absorb clock steps.
                // Example: sent at 1000 and received at 1045 gives 45 ms.
                var rttMs = Math.Max(
                    0,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - pong.EchoUnixMs);
                Interlocked.Exchange(ref _roundTripLatencyMs, rttMs);
                Volatile.Write(
                    ref _latestRttIsEndToEnd,
                    pongClass == PongClassification.EndToEnd ? 1 : 0);
                SampleIncomingBitrateIfDue(forceDecaySample: false);

                RaiseStateChanged();
                break;

            // The host's reason and details are stored before the state changes, so StateChanged
            // handlers can read them. The socket itself is left for the receive loop or a
            // disconnect to close.
            case SessionEndMessage end:
                _endReason = end.Reason;
                if (!string.IsNullOrWhiteSpace(end.Details))
                {
                    _lastErrorMessage = end.Details;
                }

                SetState(ClientSessionState.Disconnected);
                break;

            default:
                // Every message type not handled above is offered to the file transfer manager.
                // Its accept or ignore result is discarded.
                var fileManager = _fileTransferManager;
                if (fileManager is not null)
                {
                    _ = await fileManager.TryHandleControlMessageAsync(control, ct).ConfigureAwait(false);
                }
                break;
        }
    }

    /// <summary>
    /// Releases a session in a fixed order: wipe secrets and cancel elevation waits; take all
    /// resources atomically; dispose the file manager and decoder; send SessionEnd or ConnectCancel
    /// and close within 2 seconds; cancel and await both loops; dispose the channel last.
    /// </summary>
    private async Task CleanupSessionResourcesAsync(
        bool sendSessionEnd,
        bool sendCancelIfPending,
        string? details = null)
    {
        // Secrets are wiped first, so they are gone even if a later step throws.
        ZeroPendingVerifier();
        _connectedSessionPassword = null;
        Volatile.Write(ref _pendingElevationChallengeId, null);
        // A waiting ElevateWithPasswordAsync gets a canceled task instead of waiting out its
        // timeout.
        Interlocked.Exchange(ref _pendingElevationChallengeTcs, null)?.TrySetCanceled();
        Interlocked.Exchange(ref _pendingElevationOutcomeTcs, null)?.TrySetCanceled();

        var ch = Interlocked.Exchange(ref _channel, null);
        var decoder = Interlocked.Exchange(ref _frameDecoder, null);
        var fileManager = Interlocked.Exchange(ref _fileTransferManager, null);
        var cts = Interlocked.Exchange(ref _sessionCts, null);
        var receiveTask = Interlocked.Exchange(ref _receiveTask, null);
        var pingTask = Interlocked.Exchange(ref _pingTask, null);

        if (fileManager is not null)
        {
            try
            {
                await fileManager.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }
        }

        if (decoder is not null)
        {
            // The decoder's DisposeAsync is not wrapped in a catch, unlike the file manager's, so
            // an exception from it ends cleanup at this point.
            await decoder.DisposeAsync().ConfigureAwait(false);
        }

        if (ch is not null && ch.IsOpen)
        {
            // One two-second budget covers the goodbye message and the close handshake together.
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                // SessionEnd takes priority when both flags are set. ConnectCancel needs a stored
                // target id, but its pending session id may be null.
                if (sendSessionEnd && _sessionId is not null)
                {
                    await ch.SendControlImmediateAsync(new SessionEndMessage(
                        _sessionId,
                        SessionEndReason.UserDisconnect,
                        details), closeCts.Token).ConfigureAwait(false);
                }
                else if (sendCancelIfPending && _targetDeviceId is not null)
                {
                    await ch.SendControlImmediateAsync(new ConnectCancelMessage(
                        _pendingSessionId,
                        _targetDeviceId), closeCts.Token).ConfigureAwait(false);
                }

                await ch.CloseGracefullyAsync(
                    WebSocketCloseStatus.NormalClosure,
                    details ?? "Disconnect",
                    closeCts.Token).ConfigureAwait(false);

                // Gives the receive loop up to 750 ms to see the close and end on its own before
                // its token is canceled below.
                if (receiveTask is not null)
                {
                    try
                    {
                        await receiveTask.WaitAsync(TimeSpan.FromMilliseconds(750)).ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        // The token is canceled only after the close attempt, so the receive loop can still read
        // the peer's close reply.
        if (cts is not null)
        {
            await cts.CancelAsync().ConfigureAwait(false);
            cts.Dispose();
        }

        if (receiveTask is not null)
        {
            try
            {
                await receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }
        }

        if (pingTask is not null)
        {
            try
            {
                await pingTask.ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }
        }

        // The channel is disposed last, after both loops that read it have finished.
        if (ch is not null)
        {
            await ch.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Exchanging to null first means two concurrent callers can't both zero the array, and no
    /// caller sees a half-cleared verifier.
    /// </summary>
    private void ZeroPendingVerifier()
    {
        var verifier = Interlocked.Exchange(ref _pendingPasswordVerifier, null);
        if (verifier is not null)
        {
            CryptographicOperations.ZeroMemory(verifier);
        }
    }

    /// <summary>
    /// Raises StateChanged only on a real change, and outside the lock, so handlers that read state
    /// or call back in don't run while the lock is held.
    /// </summary>
    private void SetState(ClientSessionState next)
    {
        lock (_stateLock)
        {
            if (_state == next)
            {
                return;
            }

            _state = next;
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// Creates the file transfer manager for a session id. Any earlier manager is disposed without
    /// being awaited.
    /// </summary>
    private void InitializeClientFileTransferManager(string sessionId)
    {
        var existing = Interlocked.Exchange(ref _fileTransferManager, null);
        if (existing is not null)
        {
            _ = existing.DisposeAsync();
        }

        var manager = new ClientFileTransferManager(
            sessionId,
            msg =>
            {
                // Both send callbacks read _channel at send time. After cleanup nulls it, or once
                // it closes, outgoing file messages are silently dropped.
                var ch = _channel;
                if (ch is not null && ch.IsOpen)
                {
                    ch.EnqueueControl(msg);
                }
                return ValueTask.CompletedTask;
            },
            packet =>
            {
                var ch = _channel;
                if (ch is not null && ch.IsOpen)
                {
                    ch.EnqueueHighPriorityBinary(packet.Span);
                }
                return ValueTask.CompletedTask;
            });

        // Manager events are raised again with this orchestrator as sender, so subscribers don't
        // have to follow manager replacements.
        manager.TransferProgressChanged += (_, snap) => FileTransferProgressChanged?.Invoke(this, snap);
        manager.DirectoryListingReceived += (_, resp) => RemoteDirectoryListingReceived?.Invoke(this, resp);

        _fileTransferManager = manager;
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Admin and System have their own labels. Every other level, including User, gets the
    /// ordinary-user label.
    /// </summary>
    private static string FormatPrivilegeLabel(PrivilegeLevel level) => level switch
    {
        PrivilegeLevel.Admin => "Quản trị viên (Admin)",
        PrivilegeLevel.System => "SYSTEM (Dịch vụ hệ thống)",
        _ => "Quyền thường (User)"
    };

    /// <summary>
    /// Known error codes map to fixed messages, with remaining attempts or the retry delay added
    /// when the server sends them. Unknown codes use the server's message, or a generic one when it
    /// is blank.
    /// </summary>
    private static string FormatRejectionMessage(ConnectRejectedMessage rejected)
    {
        return rejected.ErrorCode switch
        {
            ConnectErrorCode.TargetOffline => "Máy đối tác hiện không trực tuyến hoặc chưa mở RemoteDesk.",
            ConnectErrorCode.SessionBusy => "Máy đối tác đang bận trong một phiên điều khiển khác.",
            ConnectErrorCode.InvalidPassword => rejected.RemainingAttempts is int remaining
                ? $"Sai mật khẩu kết nối (còn {remaining} lần thử)."
                : "Sai mật khẩu kết nối.",
            ConnectErrorCode.PasswordNotConfigured => "Máy đối tác không bật xác thực bằng mật khẩu.",
            ConnectErrorCode.TemporarilyLockedOut => rejected.RetryAfterSeconds is int retry
                ? $"Nhập sai quá nhiều lần. Vui lòng thử lại sau {retry} giây."
                : "Tạm khóa kết nối do nhập sai mật khẩu quá số lần quy định.",
            ConnectErrorCode.RejectedByUser => "Người dùng máy đối tác đã từ chối yêu cầu kết nối.",
            ConnectErrorCode.ApprovalTimedOut => "Hết thời gian chờ máy đối tác chấp nhận kết nối.",
            ConnectErrorCode.SecureDesktopUnavailable => "Máy đối tác đang ở màn hình khóa/đăng nhập Windows (cần Mật khẩu cố định với Dịch vụ nền để truy cập).",
            ConnectErrorCode.Loopback => "Kết nối tự lặp (Loopback) bị chặn bởi máy chủ.",
            ConnectErrorCode.ProtocolMismatch => "Phiên bản giao thức không tương thích với máy chủ.",
            _ => string.IsNullOrWhiteSpace(rejected.Message)
                ? "Yêu cầu kết nối bị từ chối."
                : rejected.Message
        };
    }

    /// <summary>
    /// Only the first call disconnects. Later calls return at once, and ConnectAsync refuses to run
    /// after the flag is set.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await DisconnectAsync("Disposed").ConfigureAwait(false);
    }
}

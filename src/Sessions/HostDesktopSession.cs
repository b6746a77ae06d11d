using System.Buffers;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// The desktop side of one hosted session, apart from any connection: captures the screen into
/// video packets paced by the viewers' frame acks, plays their mouse and keyboard packets and the
/// special actions that are input, follows the monitor selection, monitor streams and quality
/// preset, and carries the clipboard both ways. The portable host drives it from the relay
/// connection; the desktop agent can drive it from the agent pipe.
/// </summary>
public sealed class HostDesktopSession : IAsyncDisposable
{
    /// <summary>
    /// The viewer's decoder holds two frames at most; more unacknowledged frames only add delay.
    /// </summary>
    public const int MaxUnacknowledgedFrames = 2;

    /// <summary>
    /// Acks are cumulative. A viewer that stays silent this long (frames lost, a decoder reset)
    /// does not stop the stream: the next frame goes out anyway.
    /// </summary>
    public const int AckStallTimeoutMs = 1000;

    /// <summary>
    /// An unchanged screen is still sent again after this long.
    /// </summary>
    public const int MaxStaticIntervalMs = 1000;

    /// <summary>
    /// About 30 frames a second at most.
    /// </summary>
    public const int CaptureIntervalMs = 33;

    private readonly IInputInjector _inputInjector;
    private readonly Action<byte[], int> _sendVideoPacket;
    private readonly SafeClipboardSynchronizer? _clipboardSynchronizer;
    private readonly Func<bool>? _followInputDesktop;
    private readonly MultiMonitorCaptureGroup _capture;
    private readonly SemaphoreSlim _ackSignal = new(0);
    private readonly CancellationTokenSource _cts = new();

    private Task? _captureTask;
    private VideoQualityPreset _preset = VideoQualityPreset.Balanced;
    private uint _lastSentFrameSeq;
    private uint _lastAckedFrameSeq;
    private long _lastAckTick;
    private int _forceKeyframe;
    private IReadOnlyList<string> _localClipboardFiles = [];
    private int _disposed;

    /// <param name="sendVideoPacket">
    /// Takes a buffer rented from <see cref="ArrayPool{T}.Shared"/> holding one whole video packet
    /// of the given length, and returns it to the pool once sent or dropped (as
    /// PriorityWebSocketChannel.EnqueueVideoFrame does).
    /// </param>
    /// <param name="clipboardSynchronizer">This desktop's clipboard; null leaves the clipboard out.</param>
    /// <param name="followInputDesktop">
    /// Moves the calling thread to the input desktop and says whether that is the secure desktop;
    /// the SYSTEM agent's, called before each capture and before input is played.
    /// </param>
    public HostDesktopSession(
        Func<IScreenCapturer> capturerFactory,
        IInputInjector inputInjector,
        Action<byte[], int> sendVideoPacket,
        SafeClipboardSynchronizer? clipboardSynchronizer = null,
        Func<bool>? followInputDesktop = null)
    {
        ArgumentNullException.ThrowIfNull(capturerFactory);
        ArgumentNullException.ThrowIfNull(inputInjector);
        ArgumentNullException.ThrowIfNull(sendVideoPacket);

        _inputInjector = inputInjector;
        _sendVideoPacket = sendVideoPacket;
        _capture = new MultiMonitorCaptureGroup(capturerFactory);
        _capture.DisplayConfigurationChanged += OnDisplayConfigurationChanged;
        _clipboardSynchronizer = clipboardSynchronizer;
        _followInputDesktop = followInputDesktop;
        if (clipboardSynchronizer is not null)
        {
            clipboardSynchronizer.LocalClipboardReadyToSend += OnLocalClipboardReadyToSend;
            clipboardSynchronizer.LocalClipboardFilesChanged += OnLocalClipboardFilesChanged;
            // The portable host keeps one synchronizer across sessions: files an earlier session
            // saw are news to this one when copied again.
            clipboardSynchronizer.MarkLocalClipboardFilesConsumedOrOverridden();
        }
    }

    /// <summary>Raised after <see cref="Start"/> and whenever the monitor layout changes.</summary>
    public event EventHandler? MonitorsChanged;

    /// <summary>Text copied here (while the synchronizer's auto sync is on), capped at 131072 UTF-8 bytes.</summary>
    public event EventHandler<string>? LocalClipboardTextChanged;

    /// <summary>Files copied here, or null once the clipboard holds none.</summary>
    public event EventHandler<IReadOnlyList<string>?>? LocalClipboardFilesChanged;

    /// <summary>The files last copied here during the session.</summary>
    public IReadOnlyList<string> LocalClipboardFiles => Volatile.Read(ref _localClipboardFiles);

    public IReadOnlyList<MonitorDescriptor> GetMonitors() => _capture.GetMonitors();

    /// <summary>The single captured monitor (-1 = all), or the first of several streams.</summary>
    public int ActiveMonitorIndex =>
        _capture.SubscribedMonitorIndices is { Count: >= 2 } streams ? streams[0] : _capture.ActiveSingleMonitorIndex;

    /// <summary>Starts the capture loop on the given preset and monitor choice.</summary>
    public void Start(VideoQualityPreset preset = VideoQualityPreset.Balanced, int monitorIndex = 0, IReadOnlyList<int>? monitorStreams = null)
    {
        _preset = preset;
        if (monitorStreams is { Count: >= 2 })
        {
            _capture.SetMonitorStreams(monitorStreams);
        }
        else
        {
            _capture.SelectSingleMonitor(monitorIndex);
        }

        MonitorsChanged?.Invoke(this, EventArgs.Empty);
        _lastAckTick = Environment.TickCount64;
        _captureTask ??= Task.Run(() => RunCaptureLoopAsync(_cts.Token));
    }

    /// <summary>-1 captures all monitors as one picture.</summary>
    public void SelectMonitor(int monitorIndex)
    {
        _capture.SelectSingleMonitor(monitorIndex);
    }

    /// <summary>Two or more indices stream each monitor on its own; fewer select one monitor.</summary>
    public void SetMonitorStreams(IReadOnlyList<int>? monitorIndices)
    {
        _capture.SetMonitorStreams(monitorIndices ?? []);
    }

    public void SetQualityPreset(VideoQualityPreset preset)
    {
        _preset = preset;
    }

    /// <summary>The next frame is a full keyframe, e.g. for a viewer that just joined.</summary>
    public void ForceKeyframe()
    {
        _capture.ForceNextKeyframe();
        Volatile.Write(ref _forceKeyframe, 1);
    }

    /// <summary>
    /// Plays the special actions that are input (see <see cref="IInputInjector.TryInjectSpecialAction"/>);
    /// false for the others.
    /// </summary>
    public bool TryPlaySpecialAction(SpecialActionKind action)
    {
        FollowInputDesktop();
        return _inputInjector.TryInjectSpecialAction(action);
    }

    /// <summary>
    /// Takes a viewer's frame ack, mouse or keyboard packet; false for any other packet. A plain
    /// mouse packet lands on the captured area, a targeted one on that monitor.
    /// </summary>
    public bool HandleBinaryPacket(ReadOnlySpan<byte> packet)
    {
        if (Volatile.Read(ref _disposed) != 0 || !BinaryPacketSerializer.TryPeekPacketType(packet, out var type))
        {
            return false;
        }

        switch (type)
        {
            case BinaryPacketType.FrameAck when BinaryPacketSerializer.TryReadFrameAck(packet, out var ack):
                // Acks from several viewers and out of order only ever move the mark forward.
                if (ack.LastRenderedFrameSeq > Volatile.Read(ref _lastAckedFrameSeq) &&
                    ack.LastRenderedFrameSeq <= Volatile.Read(ref _lastSentFrameSeq))
                {
                    Volatile.Write(ref _lastAckedFrameSeq, ack.LastRenderedFrameSeq);
                }

                Volatile.Write(ref _lastAckTick, Environment.TickCount64);
                _ackSignal.Release();
                return true;

            case BinaryPacketType.MouseInput when BinaryPacketSerializer.TryReadMouseInput(packet, out var mouse):
                FollowInputDesktop();
                _inputInjector.InjectMouse(mouse, _capture.ActiveMonitorBounds);
                return true;

            case BinaryPacketType.TargetedMouseInput when BinaryPacketSerializer.TryReadTargetedMouseInput(packet, out var targeted):
                FollowInputDesktop();
                _inputInjector.InjectMouse(targeted.Packet, _capture.GetMonitorBounds(targeted.MonitorIndex));
                return true;

            case BinaryPacketType.KeyboardInput when BinaryPacketSerializer.TryReadKeyboardInput(packet, out var key):
                FollowInputDesktop();
                _inputInjector.InjectKeyboard(key);
                return true;

            default:
                return false;
        }
    }

    public Task ApplyRemoteClipboardTextAsync(string text) =>
        _clipboardSynchronizer?.ApplyRemoteClipboardTextAsync(text) ?? Task.CompletedTask;

    /// <summary>
    /// Puts files received from a viewer on the clipboard; with auto-paste, Ctrl+V then pastes them
    /// into the focused window.
    /// </summary>
    public async Task StageClipboardFilesAsync(IReadOnlyList<string> stagedPaths, bool autoPasteAfterStage, CancellationToken ct)
    {
        if (_clipboardSynchronizer is null || stagedPaths.Count == 0)
        {
            return;
        }

        await _clipboardSynchronizer.ApplyRemoteClipboardFilesAsync(stagedPaths, ct).ConfigureAwait(false);
        if (autoPasteAfterStage)
        {
            FollowInputDesktop();
            _inputInjector.InjectKeyboard(new KeyboardInputPacket(KeyboardAction.KeyDown, 0x11));
            _inputInjector.InjectKeyboard(new KeyboardInputPacket(KeyboardAction.KeyDown, 'V'));
            _inputInjector.InjectKeyboard(new KeyboardInputPacket(KeyboardAction.KeyUp, 'V'));
            _inputInjector.InjectKeyboard(new KeyboardInputPacket(KeyboardAction.KeyUp, 0x11));
        }
    }

    private void OnLocalClipboardReadyToSend(object? sender, string text)
    {
        // The viewer caps what it sends the same way.
        var payload = ClipboardEchoGuard.TruncateToMaxUtf8Boundary(text, 131072);
        if (payload.Length > 0)
        {
            LocalClipboardTextChanged?.Invoke(this, payload);
        }
    }

    private void OnLocalClipboardFilesChanged(object? sender, IReadOnlyList<string>? paths)
    {
        Volatile.Write(ref _localClipboardFiles, paths ?? []);
        LocalClipboardFilesChanged?.Invoke(this, paths);
    }

    private async Task RunCaptureLoopAsync(CancellationToken ct)
    {
        var jpeg = new ArrayBufferWriter<byte>(256 * 1024);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // At most MaxUnacknowledgedFrames are in flight; a stalled viewer is given up on
                // after AckStallTimeoutMs.
                var unacknowledged = Volatile.Read(ref _lastSentFrameSeq) - Volatile.Read(ref _lastAckedFrameSeq);
                var sinceAck = Environment.TickCount64 - Volatile.Read(ref _lastAckTick);
                if (unacknowledged >= MaxUnacknowledgedFrames && sinceAck < AckStallTimeoutMs)
                {
                    await _ackSignal.WaitAsync(TimeSpan.FromMilliseconds(AckStallTimeoutMs - sinceAck), ct).ConfigureAwait(false);
                    continue;
                }

                if (unacknowledged >= MaxUnacknowledgedFrames)
                {
                    Volatile.Write(ref _lastAckedFrameSeq, Volatile.Read(ref _lastSentFrameSeq));
                    Volatile.Write(ref _lastAckTick, Environment.TickCount64);
                }

                CaptureAndSendFrame(jpeg);
                await Task.Delay(CaptureIntervalMs, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CaptureAndSendFrame(ArrayBufferWriter<byte> jpeg)
    {
        FollowInputDesktop();
        jpeg.ResetWrittenCount();
        var preset = _preset;
        var multiStream = _capture.IsMultiStreamActive;
        byte monitorIndex = 0;
        CapturedFrameMetadata metadata;
        var captured = multiStream
            ? _capture.TryCaptureNextChangedMonitorFrame(preset, MaxStaticIntervalMs, jpeg, out monitorIndex, out metadata, out _)
            : _capture.TryCaptureSingleStreamFrame(preset, MaxStaticIntervalMs, jpeg, out metadata, out _);
        if (!captured || jpeg.WrittenCount == 0)
        {
            return;
        }

        var header = new VideoFrameHeader
        {
            Width = metadata.Width,
            Height = metadata.Height,
            CursorX = metadata.CursorX,
            CursorY = metadata.CursorY,
            Flags = Interlocked.Exchange(ref _forceKeyframe, 0) != 0 ? metadata.Flags | VideoFrameFlags.ForceKeyframe : metadata.Flags,
            FrameSeq = Volatile.Read(ref _lastSentFrameSeq) + 1,
        };

        var packet = ArrayPool<byte>.Shared.Rent(BinaryPacketSerializer.MultiMonitorVideoFrameHeaderSize + jpeg.WrittenCount);
        var length = multiStream
            ? BinaryPacketSerializer.WriteMultiMonitorVideoFrame(packet, new MultiMonitorVideoFrameHeader(monitorIndex, header), jpeg.WrittenSpan)
            : BinaryPacketSerializer.WriteVideoFrame(packet, header, jpeg.WrittenSpan);
        Volatile.Write(ref _lastSentFrameSeq, header.FrameSeq);
        _sendVideoPacket(packet, length);
    }

    /// <summary>
    /// With <c>followInputDesktop</c>, the calling thread captures and plays input on the input
    /// desktop, and the capture marks its frames while that is the secure desktop.
    /// </summary>
    private void FollowInputDesktop()
    {
        if (_followInputDesktop is not null)
        {
            _capture.SetSecureDesktopHint(_followInputDesktop());
        }
    }

    private void OnDisplayConfigurationChanged(object? sender, EventArgs e)
    {
        MonitorsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops the capture loop, lets go of every key and button still held, leaves the clipboard and
    /// frees the capturers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _cts.CancelAsync().ConfigureAwait(false);
        if (_captureTask is not null)
        {
            await _captureTask.ConfigureAwait(false);
        }

        FollowInputDesktop();
        _inputInjector.ReleaseAll();
        if (_clipboardSynchronizer is not null)
        {
            _clipboardSynchronizer.LocalClipboardReadyToSend -= OnLocalClipboardReadyToSend;
            _clipboardSynchronizer.LocalClipboardFilesChanged -= OnLocalClipboardFilesChanged;
        }

        _capture.DisplayConfigurationChanged -= OnDisplayConfigurationChanged;
        _capture.Dispose();
        _cts.Dispose();
        _ackSignal.Dispose();
    }
}

using System.Diagnostics;
using System.Windows.Media.Imaging;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Input;
using RemoteDesk.App.Sessions.Rendering;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.ViewModels;

/// <summary>Companion screen view-model; mirrors one secondary remote monitor stream and targeted input.</summary>
public sealed class CompanionMonitorViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IClientSessionOrchestrator _session;
    private readonly Action _openFileTransferAction;
    private readonly Func<Task> _mergeMonitorsCallbackAsync;
    private readonly Func<IReadOnlyList<string>, Task> _dropFilesCallbackAsync;
    private readonly Action? _notifyRemoteCopyCutAction;
    private readonly Func<(bool Has, IReadOnlyList<string> Paths)>? _tryGetSmartPasteFilesFunc;
    private readonly Func<IReadOnlyList<string>, Task>? _executeSmartPasteCallbackAsync;
    private WriteableBitmap? _videoBitmap;
    private int _frameWidth;
    private int _frameHeight;
    private double _remoteCursorX;
    private double _remoteCursorY;
    private bool _showOverlayCursor;
    private bool _lastFrameHasUnbakedCursor;
    private bool _isSecureDesktopFrame;
    private bool _isDragOverActive;
    private double _measuredFps;
    private long _fpsWindowStartTimestamp = Stopwatch.GetTimestamp();
    private int _fpsFrameCounter;
    private int _disposed;

    public CompanionMonitorViewModel(
        IClientSessionOrchestrator session,
        MonitorDescriptor monitor,
        Action openFileTransferAction,
        Func<Task> mergeMonitorsCallbackAsync,
        Func<IReadOnlyList<string>, Task> dropFilesCallbackAsync,
        Action? notifyRemoteCopyCutAction = null,
        Func<(bool Has, IReadOnlyList<string> Paths)>? tryGetSmartPasteFilesFunc = null,
        Func<IReadOnlyList<string>, Task>? executeSmartPasteCallbackAsync = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(openFileTransferAction);
        ArgumentNullException.ThrowIfNull(mergeMonitorsCallbackAsync);
        ArgumentNullException.ThrowIfNull(dropFilesCallbackAsync);

        _session = session;
        Monitor = monitor;
        MonitorIndex = monitor.Index;
        _openFileTransferAction = openFileTransferAction;
        _mergeMonitorsCallbackAsync = mergeMonitorsCallbackAsync;
        _dropFilesCallbackAsync = dropFilesCallbackAsync;
        _notifyRemoteCopyCutAction = notifyRemoteCopyCutAction;
        _tryGetSmartPasteFilesFunc = tryGetSmartPasteFilesFunc;
        _executeSmartPasteCallbackAsync = executeSmartPasteCallbackAsync;

        InputTracker = new PressedInputTracker();
        SelfGuard = new SelfConnectionGuard();

        // Enabled only while the session is Connected. OnSessionStateChanged re-evaluates it.
        OpenFileTransferCommand = new RelayCommand(_openFileTransferAction, () => IsSessionLive);
        MergeMonitorsCommand = new AsyncRelayCommand(_mergeMonitorsCallbackAsync);

        // The sink is keyed by monitor index and removed again in DisposeAsync.
        _session.RegisterMonitorFrameSink(MonitorIndex, RenderDecodedStagingFrameAsync);
        _session.StateChanged += OnSessionStateChanged;
    }

    /// <summary>Shared orchestrator that owns the remote session.</summary>
    public IClientSessionOrchestrator Session => _session;

    /// <summary>Topology descriptor for this mirrored monitor stream.</summary>
    public MonitorDescriptor Monitor { get; }

    /// <summary>Zero-based logical index identifying this secondary workspace.</summary>
    public int MonitorIndex { get; }

    /// <summary>Per-window pressed input registry used for independent release cleanup.</summary>
    public PressedInputTracker InputTracker { get; }

    /// <summary>Defensive mirror loop prevention for this companion window.</summary>
    public SelfConnectionGuard SelfGuard { get; }

    /// <summary>Opens the file transfer workspace.</summary>
    public RelayCommand OpenFileTransferCommand { get; }

    /// <summary>Invokes the monitor merge callback.</summary>
    public AsyncRelayCommand MergeMonitorsCommand { get; }

    public string FormattedTargetId
    {
        get
        {
            // If the id cannot be normalized, the raw id is shown, or "---" when it is null.
            return DeviceIdentityHelper.TryNormalizeDeviceId(_session.TargetDeviceId, out var normalized)
                ? DeviceIdentityHelper.FormatDeviceId(normalized)
                : _session.TargetDeviceId ?? "---";
        }
    }

    /// <summary>
    /// MonitorIndex is zero-based but shown one-based, so index 0 reads "Màn hình 1".
    /// </summary>
    public string MonitorBadgeLabel => $"Màn hình {MonitorIndex + 1} • {Monitor.Width}×{Monitor.Height}";

    /// <summary>
    /// A blank host display name is left out of the title.
    /// </summary>
    public string WindowTitle =>
        string.IsNullOrWhiteSpace(_session.RemoteHostDisplayName)
            ? $"RemoteDesk — {FormattedTargetId} • Màn hình {MonitorIndex + 1}"
            : $"RemoteDesk — {_session.RemoteHostDisplayName} ({FormattedTargetId}) • Màn hình {MonitorIndex + 1}";

    /// <summary>
    /// Any privilege level other than Admin or System is shown as "User".
    /// </summary>
    public string PrivilegeBadgeText => _session.RemotePrivilege switch
    {
        PrivilegeLevel.Admin => "Admin",
        PrivilegeLevel.System => "SYSTEM",
        _ => "User"
    };

    public bool IsSessionLive => _session.State == ClientSessionState.Connected;

    public bool IsViewOnly => _session.IsViewOnly;
    public bool IsActiveInputCapture => IsSessionLive && !IsViewOnly;

    public WriteableBitmap? VideoBitmap
    {
        get => _videoBitmap;
        private set
        {
            if (SetProperty(ref _videoBitmap, value))
            {
                OnPropertyChanged(nameof(HasVideoFrame));
                OnPropertyChanged(nameof(ShowWaitingOverlay));
            }
        }
    }

    public bool HasVideoFrame => _videoBitmap != null;

    public bool ShowWaitingOverlay => !HasVideoFrame;

    public int FrameWidth
    {
        get => _frameWidth;
        private set => SetProperty(ref _frameWidth, value);
    }

    public int FrameHeight
    {
        get => _frameHeight;
        private set => SetProperty(ref _frameHeight, value);
    }

    public double RemoteCursorX { get => _remoteCursorX; private set => SetProperty(ref _remoteCursorX, value); }
    public double RemoteCursorY { get => _remoteCursorY; private set => SetProperty(ref _remoteCursorY, value); }
    public bool ShowOverlayCursor { get => _showOverlayCursor; private set => SetProperty(ref _showOverlayCursor, value); }
    public bool IsSecureDesktopFrame { get => _isSecureDesktopFrame; private set => SetProperty(ref _isSecureDesktopFrame, value); }

    public bool IsDragOverActive
    {
        get => _isDragOverActive;
        set => SetProperty(ref _isDragOverActive, value);
    }

    public string TelemetryText
    {
        get
        {
            // The width stays 0 until the first frame arrives, so placeholder text is shown
            // instead of metrics.
            if (_frameWidth <= 0)
                return "Đang nhận hình ảnh màn hình phụ...";
            return $"{_frameWidth}×{_frameHeight} • {_measuredFps:0} FPS • {_session.RoundTripLatencyMs} ms";
        }
    }

    /// <summary>Sends a pointer sample tagged with this monitor index.</summary>
    public ValueTask SendTargetedMouseAsync(MouseInputPacket packet)
    {
        // The index is clamped into byte range. A negative index becomes 0 and anything above 255
        // becomes 255 instead of wrapping.
        var clampedIndex = (byte)Math.Clamp(MonitorIndex, 0, 255);
        return _session.SendTargetedMouseInputAsync(clampedIndex, packet);
    }

    public Task HandleDroppedFilesAsync(IReadOnlyList<string> localPaths) => _dropFilesCallbackAsync(localPaths);

    public void NotifyRemoteCopyCutShortcutSent() => _notifyRemoteCopyCutAction?.Invoke();

    public bool TryInterceptSmartPaste()
    {
        // Smart paste is intercepted only when both optional delegates were supplied. Otherwise
        // the caller handles the paste normally.
        if (_tryGetSmartPasteFilesFunc == null || _executeSmartPasteCallbackAsync == null)
            return false;

        var (has, paths) = _tryGetSmartPasteFilesFunc();
        // An empty path list counts as nothing to paste.
        if (!has || paths.Count == 0)
            return false;

        // Returns true at once so the caller can treat the paste as handled. The flush and the
        // paste run afterwards without being awaited here.
        _ = FlushAndExecuteSmartPasteAsync(paths);
        return true;
    }

    private async Task FlushAndExecuteSmartPasteAsync(IReadOnlyList<string> localPaths)
    {
        // Held buttons and keys are released on the remote side before the paste callback runs.
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
        if (_executeSmartPasteCallbackAsync != null)
            await _executeSmartPasteCallbackAsync(localPaths).ConfigureAwait(true);
    }

    /// <summary>Pushes decoded pixels directly to the creator-thread WriteableBitmap.</summary>
    public async ValueTask RenderDecodedStagingFrameAsync(DecodedStagingFrame frame, CancellationToken ct)
    {
        var dispatcher = OwnerDispatcher;
        // Frames are marshalled only when called off the owner thread and its dispatcher is still
        // running. Otherwise the frame is applied inline on the calling thread.
        if (dispatcher != null && !dispatcher.CheckAccess() &&
            !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished && dispatcher.Thread.IsAlive)
        {
            await dispatcher.InvokeAsync(() => ApplyFrameOnUiThread(frame), System.Windows.Threading.DispatcherPriority.Render, ct);
        }
        else
        {
            ApplyFrameOnUiThread(frame);
        }
    }

    /// <summary>Releases only this window's synthesized inputs, preserving shared session state.</summary>
    public async Task FlushAllPressedInputsToRemoteAsync()
    {
        var (pendingUps, keyUps) = InputTracker.FlushAllPressedInputs();
        var monIdx = (byte)Math.Clamp(MonitorIndex, 0, 255);

        // Mouse releases are sent targeted at this monitor and key releases through the plain
        // keyboard path. Each send is awaited in turn, so the remote side receives them in the
        // tracker's order.
        foreach (var up in pendingUps)
        {
            await _session.SendTargetedMouseInputAsync(monIdx, up).ConfigureAwait(false);
        }
        foreach (var keyUp in keyUps)
        {
            await _session.SendKeyboardInputAsync(keyUp).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past this exchange, so a repeated DisposeAsync never
        // unregisters the sink or flushes inputs twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Unsubscribing and unregistering come before the flush, so no state callbacks or frames
        // reach this instance while its held inputs are being released.
        _session.StateChanged -= OnSessionStateChanged;
        _session.UnregisterMonitorFrameSink(MonitorIndex);
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(false);
    }

    private void ApplyFrameOnUiThread(in DecodedStagingFrame frame)
    {
        var localBitmap = _videoBitmap;
        // The copy may hand back a different bitmap through the ref. The property is reassigned
        // only then, so HasVideoFrame and ShowWaitingOverlay are raised only when the bitmap is
        // replaced.
        frame.CopyToWriteableBitmap(ref localBitmap);
        if (!ReferenceEquals(localBitmap, _videoBitmap))
        {
            VideoBitmap = localBitmap;
        }

        FrameWidth = frame.Header.Width;
        FrameHeight = frame.Header.Height;
        IsSecureDesktopFrame = frame.Header.Flags.HasFlag(VideoFrameFlags.SecureDesktop);

        var hasCursorMetadata = frame.Header.Flags.HasFlag(VideoFrameFlags.HasCursorMetadata);
        var cursorBakedInto = frame.Header.Flags.HasFlag(VideoFrameFlags.CursorBakedIntoImage);
        // A cursor needs an overlay only when the frame carries cursor metadata and the cursor is
        // not already drawn into the image. Frames without it leave the last cursor position
        // unchanged.
        _lastFrameHasUnbakedCursor = hasCursorMetadata && !cursorBakedInto;

        if (_lastFrameHasUnbakedCursor)
        {
            RemoteCursorX = frame.Header.CursorX;
            RemoteCursorY = frame.Header.CursorY;
        }

        // The overlay cursor shows only in view-only mode. OnSessionStateChanged recomputes it
        // because IsViewOnly can change without a new frame.
        ShowOverlayCursor = IsViewOnly && _lastFrameHasUnbakedCursor;

        _fpsFrameCounter++;
        var elapsedMs = Stopwatch.GetElapsedTime(_fpsWindowStartTimestamp).TotalMilliseconds;
        // The frame rate is averaged over windows of at least one second. For example, 45 frames
        // over 1500 ms gives 30 FPS, and the counter then restarts.
        if (elapsedMs >= 1000.0)
        {
            _measuredFps = _fpsFrameCounter * 1000.0 / elapsedMs;
            _fpsFrameCounter = 0;
            _fpsWindowStartTimestamp = Stopwatch.GetTimestamp();
            OnPropertyChanged(nameof(TelemetryText));
        }
        else if (_measuredFps == 0d)
        {
            OnPropertyChanged(nameof(TelemetryText));
        }
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        // These getters read the session directly and have no setters, so every value derived from
        // session state is re-raised here.
        DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(PrivilegeBadgeText));
            OnPropertyChanged(nameof(IsSessionLive));
            OnPropertyChanged(nameof(IsViewOnly));
            OnPropertyChanged(nameof(IsActiveInputCapture));
            ShowOverlayCursor = IsViewOnly && _lastFrameHasUnbakedCursor;
            OnPropertyChanged(nameof(TelemetryText));
            OpenFileTransferCommand.NotifyCanExecuteChanged();
        });
    }
}

/// <summary>Row projection of a remote file entry for WPF data binding.</summary>
public sealed class RemoteFileEntryItemViewModel : ObservableObject
{
    private readonly Action _onSelectionChanged;
    private bool _isSelected;

    public RemoteFileEntryItemViewModel(
        RemoteFileEntry entry,
        Action<string> openDirectoryAction,
        Action<string> downloadFileAction,
        Action onSelectionChanged)
    {
        Entry = entry;
        _onSelectionChanged = onSelectionChanged;
        Name = entry.Name;
        FullPath = entry.FullPath;
        IsDirectory = entry.IsDirectory;
        IsFile = !entry.IsDirectory;
        SizeText = entry.IsDirectory ? "Thư mục" : FileTransferViewModel.FormatByteSize(entry.SizeBytes);
        // A zero or negative timestamp means no modification time and gives an empty text.
        ModifiedText = entry.LastModifiedUnixMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(entry.LastModifiedUnixMs).ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : string.Empty;
        PrimaryActionCommand = new RelayCommand(() =>
        {
            if (IsDirectory)
                openDirectoryAction(FullPath);
            else
                downloadFileAction(FullPath);
        });
    }

    public RemoteFileEntry Entry { get; }
    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public bool IsFile { get; }
    public string SizeText { get; }
    public string ModifiedText { get; }
    public string PrimaryActionText => IsDirectory ? "Mở" : "Tải về";
    public RelayCommand PrimaryActionCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only files can be selected. Setting this on a directory is ignored and the callback
            // is not raised.
            if (!IsFile) return;
            if (SetProperty(ref _isSelected, value))
                _onSelectionChanged();
        }
    }
}

/// <summary>
/// Progress row for one upload or download, refreshed in place from successive progress snapshots.
/// </summary>
public sealed class FileTransferJobItemViewModel : ObservableObject
{
    private double _progressPercent;
    private bool _canCancel;
    private bool _isFaulted;
    private string _titleText = string.Empty;
    private string _metricsText = string.Empty;

    public FileTransferJobItemViewModel(FileTransferProgressSnapshot snapshot, Func<string, Task> cancelActionAsync)
    {
        TransferId = snapshot.TransferId;
        IsUpload = snapshot.Direction == FileTransferDirection.Upload;
        DirectionBadgeText = IsUpload ? "Gửi lên" : "Tải về";
        // CancelCommand must be assigned before ApplySnapshot runs, because the CanCancel setter
        // calls CancelCommand.NotifyCanExecuteChanged and would hit a null command otherwise.
        CancelCommand = new AsyncRelayCommand(
            () => cancelActionAsync(TransferId),
            () => CanCancel);
        ApplySnapshot(snapshot);
    }

    public string TransferId { get; }
    public bool IsUpload { get; }
    public string DirectionBadgeText { get; }
    public AsyncRelayCommand CancelCommand { get; }

    public string TitleText { get => _titleText; private set => SetProperty(ref _titleText, value); }
    public double ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
    public string MetricsText { get => _metricsText; private set => SetProperty(ref _metricsText, value); }

    public bool CanCancel
    {
        get => _canCancel;
        private set
        {
            if (SetProperty(ref _canCancel, value))
                CancelCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsFaulted { get => _isFaulted; private set => SetProperty(ref _isFaulted, value); }

    public void ApplySnapshot(FileTransferProgressSnapshot snapshot)
    {
        var fileLabel = string.IsNullOrWhiteSpace(snapshot.CurrentFileName) ? "Đang truyền tệp..." : snapshot.CurrentFileName;
        // The file counter is clamped to 1..TotalFiles. For example, CurrentFileIndex 2 of 5 files
        // shows "(3/5 tệp)".
        TitleText = snapshot.TotalFiles > 1
            ? $"{fileLabel} ({Math.Clamp(snapshot.CurrentFileIndex + 1, 1, snapshot.TotalFiles)}/{snapshot.TotalFiles} tệp)"
            : fileLabel;

        // With a known total, 256 of 1024 bytes gives 25%. With a total of zero, only a completed
        // transfer shows 100%.
        var percent = snapshot.TotalBytes > 0
            ? Math.Clamp(snapshot.BytesTransferred * 100.0 / snapshot.TotalBytes, 0, 100)
            : ((snapshot.Status == FileTransferStatus.Completed) ? 100.0 : 0.0);
        ProgressPercent = percent;

        // Cancellation is offered only while the transfer is pending or in progress.
        CanCancel = snapshot.Status is FileTransferStatus.PendingAccept or FileTransferStatus.InProgress;
        IsFaulted = snapshot.Status == FileTransferStatus.Failed;

        MetricsText = snapshot.Status switch
        {
            FileTransferStatus.PendingAccept => "Đang khởi tạo phiên truyền tệp...",
            FileTransferStatus.InProgress => $"{percent:0}%  •  {FileTransferViewModel.FormatByteSize(snapshot.BytesTransferred)} / {FileTransferViewModel.FormatByteSize(snapshot.TotalBytes)}  •  {FileTransferViewModel.FormatSpeed(snapshot.SpeedBytesPerSecond)}",
            FileTransferStatus.Completed => string.IsNullOrWhiteSpace(snapshot.SavedDirectoryPath)
                ? $"Hoàn tất ({FileTransferViewModel.FormatByteSize(snapshot.TotalBytes)})"
                : $"Hoàn tất ({FileTransferViewModel.FormatByteSize(snapshot.TotalBytes)}) — Đã lưu tại: {snapshot.SavedDirectoryPath}",
            FileTransferStatus.Cancelled => "Đã hủy truyền tệp.",
            FileTransferStatus.Failed => string.IsNullOrWhiteSpace(snapshot.ErrorMessage)
                ? "Truyền tệp thất bại."
                : UserFacingErrorFormatter.TranslateRawMessage(snapshot.ErrorMessage, "Truyền tệp thất bại."),
            _ => string.Empty
        };
    }
}

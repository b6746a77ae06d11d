/*
 * Drives the viewer window for one remote-control session. It turns session events into bindable
 * properties, banners and command states, and turns user actions into calls on the session
 * orchestrator. Decoded frames enter through RenderDecodedStagingFrameAsync and are copied into
 * one reused bitmap on the UI thread, which also feeds the FPS and telemetry text. Clipboard text
 * and files flow both ways through SafeClipboardSynchronizer, and _clipboardOwnerSide records
 * which side copied last so smart paste only pushes local files. Monitor switches, view-only
 * entry, elevation, smart paste and system keys first flush held keys and buttons. DisposeAsync
 * unhooks the handlers, flushes input and disposes the session it was given.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.Sessions.Input;
using RemoteDesk.App.Sessions.Rendering;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.ViewModels;

/// <summary>
/// Coordinates the active remote desktop viewing session.
/// </summary>
public sealed class RemoteViewerViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Ngưỡng tối đa (64 MB) để tự động đồng bộ tệp Copy từ máy đối tác về máy mình
    /// trước khi người dùng bấm Paste (Ctrl+V).
    /// Tệp/Thư mục vượt ngưỡng sẽ báo gợi ý tải thủ công để tránh tiêu tốn băng thông/ổ cứng.
    /// </summary>
    public const long MaxAutoClipboardFilesSyncBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Every state read and outgoing call goes through this orchestrator. DisposeAsync disposes it,
    /// so this view model owns the session's lifetime once constructed.
    /// </summary>
    private readonly IClientSessionOrchestrator _session;
    private readonly IClientConfigStore _configStore;
    /// <summary>
    /// Records keys and buttons currently held, so FlushAllPressedInputsToRemoteAsync can send the
    /// matching releases. A new tracker is created when none is injected.
    /// </summary>
    private readonly PressedInputTracker _inputTracker;
    private readonly SelfConnectionGuard _selfGuard;
    private readonly SafeClipboardSynchronizer _clipboardSync;
    /// <summary>
    /// Performs the actual reconnect. When it is null, ShowReconnectButton is false and
    /// CanReconnect can never become true.
    /// </summary>
    private readonly Func<RemoteViewerViewModel, CancellationToken, Task>? _reconnectCallbackAsync;

    /// <summary>
    /// Returns the local monitor count for the matrix button label. SafeGetLocalMonitorCount wraps
    /// it so that an exception or a value below 1 counts as one monitor.
    /// </summary>
    private readonly Func<int> _queryLocalMonitorCount;
    /// <summary>
    /// Reads file paths from the local clipboard. The constructor can replace the default WPF
    /// clipboard reader with another function.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _readClipboardFilesFunc;
    private readonly string? _screenshotDirectoryOverride;

    /// <summary>
    /// A single bitmap reused across frames. ApplyFrameOnUiThread writes into it and only replaces
    /// it when the frame copy hands back a different instance.
    /// </summary>
    private WriteableBitmap? _videoBitmap;

    private MonitorOptionViewModel? _selectedMonitorOption;
    private QualityPresetOptionViewModel? _selectedQualityOption;
    /// <summary>
    /// The count of monitors last reported by the session, set in RebuildMonitorSelector. A value
    /// above one enables the all-monitors option and the matrix command.
    /// </summary>
    private int _remotePhysicalMonitorCount;

    /// <summary>
    /// The monitor that receives primary-viewport mouse input while split mode is on. It is taken
    /// from the first index passed to SetMultiMonitorSplitStateAsync.
    /// </summary>
    private int _primarySplitMonitorIndex;
    private bool _isMultiMonitorSplitActive;
    private bool _isDragOverActive;

    private int _frameWidth;
    private int _frameHeight;
    private double _remoteCursorX;
    private double _remoteCursorY;
    private bool _showOverlayCursor;
    /// <summary>
    /// True when the last frame carried a cursor position that was not drawn into the image.
    /// RefreshSessionProperties reads it again when view-only mode changes.
    /// </summary>
    private bool _lastFrameHasUnbakedCursor;
    private bool _isSecureDesktopFrame;
    private bool _autoClipboardEnabled;

    /// <summary>
    /// Holds the rate of the last closed window of one second or more. _lastActiveFps keeps the
    /// last window with at least three frames and at least 3 FPS, so TelemetryText can still show
    /// an earlier rate for a static screen.
    /// </summary>
    private double _measuredFps;
    private double _lastActiveFps;
    private int _fpsFrameCounter;
    /// <summary>
    /// Start of the current FPS counting window. It is reset whenever a window of at least one
    /// second is closed, either by a frame or by RolloverIdleFpsWindowIfExpired.
    /// </summary>
    private long _fpsWindowStartTimestamp = Stopwatch.GetTimestamp();
    private string? _bannerMessage;
    private bool _isBannerWarning;
    /// <summary>
    /// Set only while RebuildMonitorSelector rewrites the selector, so the monitor and quality
    /// setters skip their side effects during that time.
    /// </summary>
    private bool _suppressSelectorCallbacks;
    /// <summary>
    /// Gate for the session-ended overlay. A session that never reached Connected shows no overlay
    /// when it fails.
    /// </summary>
    private bool _hasEverConnected;
    /// <summary>
    /// Set before any disconnect this side starts, so the resulting state change is not shown as an
    /// unexpected end. It is cleared only when a reconnect attempt begins.
    /// </summary>
    private bool _isLocalDisconnectRequested;
    private bool _isSessionEndedOverlayVisible;

    private string _sessionEndedTitle = "Phiên điều khiển đã kết thúc";
    private string _sessionEndedReasonText = "Kết nối với máy đối tác đã đóng.";

    private bool _isReconnecting;
    private bool _isChatDrawerOpen;
    private int _unreadChatCount;
    private string _chatDraftText = string.Empty;
    private bool _isSystemMenuOpen;

    private bool _isElevationMenuOpen;
    private string _elevationPasswordInput = string.Empty;
    /// <summary>
    /// Records which side copied last. It is LocalFiles while local file copies are pending, and
    /// Remote after remote text or files, a pull, or a forwarded copy or cut. It becomes None when
    /// local text replaces local files.
    /// </summary>
    private ClipboardOwnerSide _clipboardOwnerSide;

    /// <summary>
    /// Stays 0 until DisposeAsync swaps it to 1 with Interlocked, so teardown runs once even if it
    /// is called concurrently.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Cancelled at disposal to stop the file staging and background clipboard sync started with
    /// its token.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>Giới hạn lịch sử tin nhắn trò chuyện.</summary>
    private const int MaxChatHistoryEntries = 200;
    /// <summary>
    /// Maximum characters in one chat message. Both sent and received text are trimmed first and
    /// then cut to this length.
    /// </summary>
    private const int MaxChatMessageLength = 2000;

    /// <summary>
    /// Only the session and the config store are required; every other collaborator has a default.
    /// Construction already sends the chosen quality preset to the session and subscribes to its
    /// events.
    /// </summary>
    public RemoteViewerViewModel(
        IClientSessionOrchestrator session,
        IClientConfigStore configStore,
        SelfConnectionPolicy selfPolicy,
        PressedInputTracker? inputTracker = null,
        SelfConnectionGuard? selfGuard = null,
        SafeClipboardSynchronizer? clipboardSync = null,
        Func<RemoteViewerViewModel, CancellationToken, Task>? reconnectCallbackAsync = null,
        Func<int>? queryLocalMonitorCount = null,
        Func<IReadOnlyList<string>>? readClipboardFileDropOverride = null,
        string? screenshotDirectoryOverride = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(configStore);

        _session = session;
        _configStore = configStore;
        _inputTracker = inputTracker ?? new PressedInputTracker();
        _selfGuard = selfGuard ?? new SelfConnectionGuard();
        _clipboardSync = clipboardSync ?? new SafeClipboardSynchronizer();
        _reconnectCallbackAsync = reconnectCallbackAsync;

        // By default, counts the local monitor work areas reported by MultiMonitorWindowArranger.
        _queryLocalMonitorCount = queryLocalMonitorCount ?? (() => MultiMonitorWindowArranger.QueryLocalMonitorWorkAreas().Count);
        _readClipboardFilesFunc = readClipboardFileDropOverride ?? DefaultReadClipboardFileDrop;
        _screenshotDirectoryOverride = screenshotDirectoryOverride;

        // A session already connected at construction counts as connected, so a later drop can
        // show the ended overlay.
        if (_session.State == ClientSessionState.Connected)
        {
            _hasEverConnected = true;
        }

        QualityOptions =
        [
            new QualityPresetOptionViewModel(VideoQualityPreset.MaximumDetail, "Siêu nét (Gốc 1:1)"),
            new QualityPresetOptionViewModel(VideoQualityPreset.Sharp, "Nét cao (HD)"),
            new QualityPresetOptionViewModel(VideoQualityPreset.Balanced, "Cân bằng"),
            new QualityPresetOptionViewModel(VideoQualityPreset.HighSpeed, "Tốc độ cao (4G)")
        ];

        // Uses the saved preferred preset. If no option matches, index 1 (Sharp) is used, so
        // _selectedQualityOption is never null afterwards; the AutoClipboardEnabled setter relies
        // on this.
        _selectedQualityOption = QualityOptions.FirstOrDefault(q => q.Preset == _configStore.PreferredQuality) ?? QualityOptions[1];
        // The returned task is discarded, so a failure here does not surface from the constructor.
        _ = _session.SetQualityPresetAsync(_selectedQualityOption.Preset);

        // Auto clipboard sync is on only when the self-connection policy does not disable it and
        // the stored preference enables it.
        _autoClipboardEnabled = !selfPolicy.DisableAutoClipboard && _configStore.AutoClipboardSync;
        _clipboardSync.AutoSyncEnabled = _autoClipboardEnabled;
        _clipboardSync.LocalClipboardReadyToSend += OnLocalClipboardReadyToSend;
        _clipboardSync.LocalClipboardFilesChanged += OnLocalClipboardFilesChanged;

        // Prefills the elevation password box so password elevation can be used without typing,
        // when a password is known.
        _elevationPasswordInput = ResolveDefaultElevationPasswordPrefill();

        // All three elevation commands depend on CanRequestElevation. The password command also
        // needs a non-blank password.
        OpenElevationMenuCommand = new RelayCommand(ToggleOrOpenElevationMenu, () => CanRequestElevation);
        ElevateWithPasswordCommand = new AsyncRelayCommand(ElevateWithAdminPasswordAsync, () => CanElevateWithPassword);
        RequestElevationCommand = new AsyncRelayCommand(RequestAdminElevationAsync, () => CanRequestElevation);

        // Each system-key command closes the system menu, releases held input, sends one special
        // action and shows its feedback banner. These commands are enabled only while the session
        // is live and not view-only.
        SendCtrlShiftEscCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.CtrlShiftEsc, "Đã gửi lệnh mở Task Manager (Ctrl+Shift+Esc) tới máy đối tác."), () => CanExecuteControlAction);
        ShowDesktopCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.WinD, "Đã gửi lệnh Hiện Desktop (Win+D) tới máy đối tác."), () => CanExecuteControlAction);
        OpenRunDialogCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.WinR, "Đã gửi lệnh mở hộp thoại Run (Win+R) tới máy đối tác."), () => CanExecuteControlAction);
        OpenExplorerCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.WinE, "Đã gửi lệnh mở File Explorer (Win+E) tới máy đối tác."), () => CanExecuteControlAction);
        SendCtrlAltDelCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.CtrlAltDel, "Đã gửi tổ hợp bảo mật Ctrl+Alt+Del tới máy đối tác."), () => CanExecuteControlAction);
        LockWorkstationCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.WinL, "Đã gửi lệnh khóa máy (Win+L) tới máy đối tác."), () => CanExecuteControlAction);

        // The two toggles pass no feedback text, so no banner appears. Their menu texts follow
        // PrivacyScreenActive and LocalInputBlocked as the session reports them.
        TogglePrivacyScreenCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.TogglePrivacyScreen), () => CanExecuteControlAction);
        ToggleBlockLocalInputCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.ToggleBlockInput), () => CanExecuteControlAction);
        // Wake display stays available in view-only mode, because its predicate checks only
        // IsSessionLive.
        WakeDisplayCommand = new AsyncRelayCommand(() => ExecuteSystemActionInternalAsync(SpecialActionKind.WakeDisplay, "Đã gửi lệnh đánh thức màn hình tới máy đối tác."), () => IsSessionLive);

        ToggleSystemMenuCommand = new RelayCommand(() => IsSystemMenuOpen = !IsSystemMenuOpen, () => IsSessionLive);
        CaptureScreenshotCommand = new RelayCommand(() => CaptureScreenshotToFile(), () => CanCaptureScreenshot);

        ToggleChatDrawerCommand = new RelayCommand(() => IsChatDrawerOpen = !IsChatDrawerOpen);
        CloseChatDrawerCommand = new RelayCommand(() => IsChatDrawerOpen = false);
        SendChatCommand = new AsyncRelayCommand(SendDraftChatAsync, () => CanSendChat);
        // Blank text, or a session that is not live, sends nothing. The send task is discarded, so
        // its failures are not observed here.
        SendQuickChatCommand = new RelayCommand<string>(text =>
        {
            if (!string.IsNullOrWhiteSpace(text) && IsSessionLive)
            {
                _ = SendOutgoingChatTextAsync(text);
            }
        }, _ => IsSessionLive);

        SendClipboardNowCommand = new AsyncRelayCommand(SendCurrentClipboardManuallyAsync, () => IsSessionLive);
        SendClipboardFilesCommand = new AsyncRelayCommand(SendClipboardFilesAsync, () => IsSessionLive);
        PullRemoteClipboardFilesCommand = new AsyncRelayCommand(PullRemoteClipboardFilesAsync, () => IsSessionLive);
        OpenFileTransferCommand = new RelayCommand(() => RequestOpenFileTransferWindow?.Invoke(this, EventArgs.Empty), () => IsSessionLive);
        ToggleMultiMonitorMatrixCommand = new RelayCommand(() => RequestToggleMultiMonitorMatrix?.Invoke(this, EventArgs.Empty), () => IsSessionLive && HasMultipleMonitors);
        // Index -1 means all monitors. RebuildMonitorSelector adds that option first whenever the
        // remote has more than one monitor.
        SwitchAllMonitorsCommand = new AsyncRelayCommand(() => SelectMonitorDirectlyAsync(-1), () => IsSessionLive && HasMultipleMonitors && !IsMultiMonitorSplitActive);
        ToggleViewOnlyCommand = new AsyncRelayCommand(ToggleViewOnlyModeAsync, () => IsSessionLive);

        // Disconnect and close have no enable predicate, so they keep working after the session
        // has ended.
        DisconnectCommand = new AsyncRelayCommand(DisconnectByLocalOperatorAsync);
        ReconnectCommand = new AsyncRelayCommand(ReconnectSessionAsync, () => CanReconnect);
        CloseWindowCommand = new RelayCommand(RequestImmediateWindowClose);

        // Each handler hooked here is unhooked in DisposeAsync, so the two lists must stay
        // matched.
        _session.StateChanged += OnSessionStateChanged;
        _session.RemoteClipboardReceived += OnRemoteClipboardReceived;
        _session.ElevationFeedbackReceived += OnElevationFeedbackReceived;
        _session.FileTransferProgressChanged += OnFileTransferProgressChanged;
        _session.ChatMessageReceived += OnSessionChatMessageReceived;
        _session.HostSystemStateChanged += OnHostSystemStateChanged;
        _session.RemoteClipboardFilesAvailable += OnRemoteClipboardFilesAvailable;

        // Only a banner is shown here. View-only itself is read from the session's IsViewOnly.
        if (selfPolicy.IsSelfConnection && selfPolicy.ForceViewOnly)
        {
            ShowBanner("Chế độ tự kết nối trên 1 máy: Đang bật Chỉ xem để tránh khóa chuột vô hạn.", isWarning: false);
        }
    }

    public event EventHandler? RequestCloseWindow;
    public event EventHandler? RequestOpenFileTransferWindow;
    public event EventHandler? RequestToggleMultiMonitorMatrix;
    public event EventHandler? ChatMessageAppended;

    public IClientSessionOrchestrator Session => _session;
    public PressedInputTracker InputTracker => _inputTracker;
    public SelfConnectionGuard SelfGuard => _selfGuard;
    public SafeClipboardSynchronizer ClipboardSynchronizer => _clipboardSync;

    public IReadOnlyList<QualityPresetOptionViewModel> QualityOptions { get; }
    public ObservableCollection<MonitorOptionViewModel> MonitorOptions { get; } = new();
    public ObservableCollection<SessionChatEntryViewModel> ChatMessages { get; } = new();

    /// <summary>
    /// Notifications fire only when the bitmap instance changes, such as on the first frame or when
    /// the frame copy replaces the bitmap. Ordinary frames therefore raise none of these.
    /// </summary>
    public WriteableBitmap? VideoBitmap
    {
        get => _videoBitmap;
        private set
        {
            if (SetProperty(ref _videoBitmap, value))
            {
                OnPropertyChanged(nameof(FrameSource));
                OnPropertyChanged(nameof(HasVideoFrame));
                OnPropertyChanged(nameof(CanCaptureScreenshot));
                OnPropertyChanged(nameof(ShowInitialConnectingOverlay));
                CaptureScreenshotCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public BitmapSource? FrameSource => _videoBitmap;
    public bool HasVideoFrame => _videoBitmap is not null;
    public bool CanCaptureScreenshot => _videoBitmap is not null;

    /// <summary>
    /// The connecting overlay covers the view until the first frame arrives, unless the ended
    /// overlay is already shown.
    /// </summary>
    public bool ShowInitialConnectingOverlay => !HasVideoFrame && !IsSessionEndedOverlayVisible;

    /// <summary>
    /// A Connected state is not enough on its own. While the ended overlay is up, every command
    /// gated on being live stays disabled.
    /// </summary>
    public bool IsSessionLive => _session.State == ClientSessionState.Connected && !_isSessionEndedOverlayVisible;

    public bool IsActiveInputCapture => IsSessionLive && !IsViewOnly;

    public bool CanExecuteControlAction => IsSessionLive && !IsViewOnly;

    public bool IsLocalDisconnectRequested => _isLocalDisconnectRequested;

    /// <summary>
    /// Showing the overlay closes both menus. Every flag derived from IsSessionLive is re-raised
    /// and all command predicates are queried again.
    /// </summary>
    public bool IsSessionEndedOverlayVisible
    {
        get => _isSessionEndedOverlayVisible;
        private set
        {
            if (SetProperty(ref _isSessionEndedOverlayVisible, value))
            {
                if (value)
                {
                    IsSystemMenuOpen = false;
                    IsElevationMenuOpen = false;
                }

                OnPropertyChanged(nameof(ShowInitialConnectingOverlay));
                OnPropertyChanged(nameof(IsSessionLive));
                OnPropertyChanged(nameof(IsActiveInputCapture));
                OnPropertyChanged(nameof(CanExecuteControlAction));
                OnPropertyChanged(nameof(CanReconnect));
                OnPropertyChanged(nameof(CanSendChat));
                NotifyActionCommandsCanExecuteChanged();
            }
        }
    }

    public bool IsReconnecting
    {
        get => _isReconnecting;
        private set
        {
            if (SetProperty(ref _isReconnecting, value))
            {
                OnPropertyChanged(nameof(CanReconnect));
                OnPropertyChanged(nameof(ReconnectButtonText));
                ReconnectCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Reconnect is possible only from the ended overlay, with a callback present and no attempt
    /// already running.
    /// </summary>
    public bool CanReconnect => _isSessionEndedOverlayVisible && !_isReconnecting && _reconnectCallbackAsync is not null;

    public bool ShowReconnectButton => _reconnectCallbackAsync is not null;

    public string ReconnectButtonText => _isReconnecting ? "Đang kết nối lại..." : "Kết nối lại";

    public string SessionEndedTitle
    {
        get => _sessionEndedTitle;
        private set => SetProperty(ref _sessionEndedTitle, value);
    }

    public string SessionEndedReasonText
    {
        get => _sessionEndedReasonText;
        private set => SetProperty(ref _sessionEndedReasonText, value);
    }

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

    public double RemoteCursorX
    {
        get => _remoteCursorX;
        private set => SetProperty(ref _remoteCursorX, value);
    }

    public double RemoteCursorY
    {
        get => _remoteCursorY;
        private set => SetProperty(ref _remoteCursorY, value);
    }

    public bool ShowOverlayCursor
    {
        get => _showOverlayCursor;
        private set => SetProperty(ref _showOverlayCursor, value);
    }

    public bool IsSecureDesktopFrame
    {
        get => _isSecureDesktopFrame;
        private set => SetProperty(ref _isSecureDesktopFrame, value);
    }

    /// <summary>
    /// Falls back to the raw target id when it cannot be normalized, and to "---" when the id is
    /// null.
    /// </summary>
    public string FormattedTargetId => DeviceIdentityHelper.TryNormalizeDeviceId(_session.TargetDeviceId, out var normalizedId)
        ? DeviceIdentityHelper.FormatDeviceId(normalizedId)
        : _session.TargetDeviceId ?? "---";

    public string WindowTitle => string.IsNullOrWhiteSpace(_session.RemoteHostDisplayName)
        ? $"RemoteDesk — Điều khiển {FormattedTargetId} [{PrivilegeBadgeText}]"
        : $"RemoteDesk — Điều khiển {_session.RemoteHostDisplayName} ({FormattedTargetId}) [{PrivilegeBadgeText}]";

    public PrivilegeLevel CurrentPrivilege => _session.RemotePrivilege;

    /// <summary>
    /// Any privilege other than Admin or System, including Standard, shows as User.
    /// </summary>
    public string PrivilegeBadgeText => _session.RemotePrivilege switch
    {
        PrivilegeLevel.Admin => "Admin",
        PrivilegeLevel.System => "SYSTEM",
        _ => "User"
    };

    /// <summary>
    /// Clamped to at least one so the badge never shows zero. The multiple-viewers badge appears
    /// from two controllers upward.
    /// </summary>
    public int ConnectedControllerCount => Math.Max(1, _session.ConnectedControllerCount);

    public bool ShowMultipleViewersBadge => ConnectedControllerCount > 1;

    public string MultipleViewersBadgeText => $"{ConnectedControllerCount} người đang xem";

    /// <summary>
    /// Lists the controller names when the session provides any; otherwise it repeats the badge
    /// text.
    /// </summary>
    public string MultipleViewersTooltip
    {
        get
        {
            var names = _session.ConnectedControllerNames;
            if (names is null || names.Count == 0)
            {
                return MultipleViewersBadgeText;
            }

            return $"Người đang điều khiển/xem ({ConnectedControllerCount}): {string.Join(", ", names)}";
        }
    }

    public bool PrivacyScreenActive => _session.RemotePrivacyScreenActive;

    public bool LocalInputBlocked => _session.RemoteLocalInputBlocked;

    public bool HasRemoteMaintenanceBadge => PrivacyScreenActive || LocalInputBlocked;

    /// <summary>
    /// Both flags give the combined text and one flag gives its own text. With neither flag set the
    /// text is empty, and HasRemoteMaintenanceBadge is false.
    /// </summary>
    public string RemoteMaintenanceBadgeText => PrivacyScreenActive switch
    {
        true when LocalInputBlocked => "Đang che màn hình • Đã khóa chuột phím",
        true => "Đang che màn hình đích",
        false when LocalInputBlocked => "Đã khóa chuột phím đích",
        _ => string.Empty
    };

    public string PrivacyMenuActionText => PrivacyScreenActive ? "Tắt che màn hình đích (Đang bật)" : "Che màn hình đích";

    public string BlockInputMenuActionText => LocalInputBlocked ? "Mở khóa chuột phím đích (Đang khóa)" : "Khóa chuột phím đích";

    public bool IsSystemMenuOpen
    {
        get => _isSystemMenuOpen;
        set => SetProperty(ref _isSystemMenuOpen, value);
    }

    /// <summary>
    /// Opening the drawer resets the unread count. While it is open, incoming messages do not
    /// increase the count.
    /// </summary>
    public bool IsChatDrawerOpen
    {
        get => _isChatDrawerOpen;
        set
        {
            if (SetProperty(ref _isChatDrawerOpen, value) && value)
            {
                UnreadChatCount = 0;
            }
        }
    }

    public int UnreadChatCount
    {
        get => _unreadChatCount;
        private set
        {
            if (SetProperty(ref _unreadChatCount, value))
            {
                OnPropertyChanged(nameof(HasUnreadChat));
                OnPropertyChanged(nameof(UnreadChatBadgeText));
            }
        }
    }

    public bool HasUnreadChat => _unreadChatCount > 0;

    /// <summary>
    /// Counts above nine collapse: 12 unread shows "9+", while 7 shows "7".
    /// </summary>
    public string UnreadChatBadgeText => _unreadChatCount > 9 ? "9+" : _unreadChatCount.ToString();

    public string ChatDraftText
    {
        get => _chatDraftText;
        set
        {
            if (SetProperty(ref _chatDraftText, value))
            {
                OnPropertyChanged(nameof(CanSendChat));
                SendChatCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool CanSendChat => IsSessionLive && !string.IsNullOrWhiteSpace(_chatDraftText);

    public bool ShowEmptyChatHint => ChatMessages.Count == 0;

    /// <summary>
    /// Elevation is offered only at Standard privilege and not while a request is pending, so a
    /// second request cannot be sent on top of a pending one.
    /// </summary>
    public bool CanRequestElevation => IsSessionLive
        && _session.RemotePrivilege == PrivilegeLevel.Standard
        && _session.ElevationState != ElevationState.Pending;

    public bool IsElevationPending => _session.ElevationState == ElevationState.Pending;

    public string ElevationButtonText => IsElevationPending ? "Đang chờ xác nhận UAC..." : "Yêu cầu quyền Admin";

    public string ElevationButtonShortText => IsElevationPending ? "Chờ UAC..." : "Admin";

    public bool ShowElevationButton => _session.RemotePrivilege == PrivilegeLevel.Standard;

    public bool IsElevationMenuOpen
    {
        get => _isElevationMenuOpen;
        set => SetProperty(ref _isElevationMenuOpen, value);
    }

    public string ElevationPasswordInput
    {
        get => _elevationPasswordInput;
        set
        {
            if (SetProperty(ref _elevationPasswordInput, value))
            {
                OnPropertyChanged(nameof(CanElevateWithPassword));
                ElevateWithPasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool CanElevateWithPassword => CanRequestElevation && !string.IsNullOrWhiteSpace(_elevationPasswordInput);

    /// <summary>
    /// File names come from the session. The badge caps at "99+", so 150 items show "99+", and the
    /// tooltip names at most the first three.
    /// </summary>
    public int RemoteClipboardFilesCount => _session.RemoteClipboardFileNames.Count;
    public bool HasRemoteClipboardFiles => RemoteClipboardFilesCount > 0;
    public string RemoteClipboardFilesBadgeText => RemoteClipboardFilesCount > 99 ? "99+" : RemoteClipboardFilesCount.ToString();
    public string PullRemoteClipboardFilesTooltip => HasRemoteClipboardFiles
        ? $"Tải ngay {RemoteClipboardFilesCount} mục vừa Copy trên máy đích ({string.Join(", ", _session.RemoteClipboardFileNames.Take(3))}) về thư mục Downloads\\RemoteDesk"
        : "Tải tệp hoặc thư mục đang được Copy (Ctrl+C) trong Clipboard của máy đối tác về thư mục Downloads\\RemoteDesk";

    /// <summary>
    /// A user selection starts an unawaited monitor switch. RebuildMonitorSelector sets the field
    /// directly under _suppressSelectorCallbacks, so its updates never trigger a switch. A null
    /// value changes the selection without switching.
    /// </summary>
    public MonitorOptionViewModel? SelectedMonitorOption
    {
        get => _selectedMonitorOption;
        set
        {
            if (SetProperty(ref _selectedMonitorOption, value) && !_suppressSelectorCallbacks && value is not null)
            {
                _ = SwitchMonitorInternalAsync(value.Index);
            }
        }
    }

    public bool HasMultipleMonitors => _remotePhysicalMonitorCount > 1;

    public bool ShowSingleStreamMonitorSelector => HasMultipleMonitors && !_isMultiMonitorSplitActive;

    public bool IsMultiMonitorSplitActive
    {
        get => _isMultiMonitorSplitActive;
        private set
        {
            if (SetProperty(ref _isMultiMonitorSplitActive, value))
            {
                OnPropertyChanged(nameof(ShowSingleStreamMonitorSelector));
                OnPropertyChanged(nameof(MultiMonitorMatrixButtonText));
                SwitchAllMonitorsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public int PrimarySplitMonitorIndex => _primarySplitMonitorIndex;

    /// <summary>
    /// The remote count is raised to at least two before formatting. A remote reporting zero or one
    /// monitors is therefore still labeled as two.
    /// </summary>
    public string MultiMonitorMatrixButtonText => MultiMonitorWindowArranger
        .FormatMatrixButtonLabel(SafeGetLocalMonitorCount(), Math.Max(2, _remotePhysicalMonitorCount), _isMultiMonitorSplitActive);

    public bool IsDragOverActive
    {
        get => _isDragOverActive;
        set => SetProperty(ref _isDragOverActive, value);
    }

    /// <summary>
    /// Null is ignored. A real change saves the preset together with the current auto-clipboard
    /// flag and sends it to the session, unless selector callbacks are suppressed.
    /// </summary>
    public QualityPresetOptionViewModel? SelectedQualityOption
    {
        get => _selectedQualityOption;
        set
        {
            if (value is not null && SetProperty(ref _selectedQualityOption, value) && !_suppressSelectorCallbacks)
            {
                _configStore.SetPreferences(value.Preset, _autoClipboardEnabled);
                _ = _session.SetQualityPresetAsync(value.Preset);
            }
        }
    }

    /// <summary>
    /// View-only state lives on the session; this property only reads it. RefreshSessionProperties
    /// raises its change notifications.
    /// </summary>
    public bool IsViewOnly => _session.IsViewOnly;

    public string ViewOnlyButtonText => IsViewOnly ? "Chế độ: Chỉ xem" : "Đang điều khiển";

    public bool AutoClipboardEnabled
    {
        get => _autoClipboardEnabled;
        set
        {
            // Self-connection safety safeguard: Prevents catastrophic clipboard echo loops.
            if (_session.IsLoopbackSession && value)
            {
                ShowBanner("Tự đồng bộ Clipboard được tắt trong chế độ tự kết nối trên cùng máy để tránh vòng lặp.", isWarning: true);
                return;
            }

            // Only an actual change is saved, alongside the current quality preset. Turning sync
            // on also polls the local clipboard at once, instead of waiting for the next clipboard
            // change. Turning it off is never blocked, even in loopback sessions.
            if (SetProperty(ref _autoClipboardEnabled, value))
            {
                _clipboardSync.AutoSyncEnabled = value;
                _configStore.SetPreferences(_selectedQualityOption!.Preset, value);

                if (value)
                {
                    _ = _clipboardSync.PollLocalClipboardUpdateAsync();
                }
            }
        }
    }

    public ClipboardOwnerSide CurrentClipboardOwnerSide => _clipboardOwnerSide;

    /// <summary>
    /// Bandwidth example: 2500 kbps gives "2.5 Mbps". A value between 0 and 0.1 Mbps, such as 50
    /// kbps, uses two decimals ("0.05 Mbps") so it does not round to one decimal. RTT is prefixed
    /// with E2E when the session marks it as end to end.
    /// </summary>
    public string TelemetryText
    {
        get
        {
            var rtt = _session.LatestRttMs;
            var latencyText = _session.IsLatestRttEndToEnd ? $"E2E {rtt} ms" : $"{rtt} ms";
            var mbps = _session.LatestBitrateKbps / 1000.0;
            var bandwidth = mbps > 0.0 && mbps < 0.1 ? $"{mbps:0.00} Mbps" : $"{mbps:0.0} Mbps";

            // Once a frame has arrived, a window of at least 3 FPS shows its own rate. Otherwise
            // the last active rate is shown with the static marker, or the static marker alone if
            // no active window was ever seen.
            if (_frameWidth > 0)
            {
                var fpsText = _measuredFps >= 3.0
                    ? $"{_measuredFps:0} FPS"
                    : _lastActiveFps >= 3.0 ? $"{_lastActiveFps:0} FPS (Tĩnh)" : "Tĩnh";
                return $"{_frameWidth}×{_frameHeight} • {fpsText} • {latencyText} • {bandwidth}";
            }

            // Before any frame arrives, RTT and bandwidth are appended only once a positive RTT is
            // known.
            return rtt <= 0 ? "Đang nhận hình ảnh..." : $"Đang nhận hình ảnh... • {latencyText} • {bandwidth}";
        }
    }

    public string? BannerMessage
    {
        get => _bannerMessage;
        private set
        {
            if (SetProperty(ref _bannerMessage, value))
            {
                OnPropertyChanged(nameof(HasBanner));
            }
        }
    }

    public bool HasBanner => !string.IsNullOrWhiteSpace(_bannerMessage);

    public bool IsBannerWarning
    {
        get => _isBannerWarning;
        private set => SetProperty(ref _isBannerWarning, value);
    }

    public RelayCommand OpenElevationMenuCommand { get; }
    public AsyncRelayCommand ElevateWithPasswordCommand { get; }
    public AsyncRelayCommand RequestElevationCommand { get; }
    public AsyncRelayCommand SendCtrlShiftEscCommand { get; }
    public AsyncRelayCommand ShowDesktopCommand { get; }
    public AsyncRelayCommand OpenRunDialogCommand { get; }
    public AsyncRelayCommand OpenExplorerCommand { get; }
    public AsyncRelayCommand SendCtrlAltDelCommand { get; }
    public AsyncRelayCommand LockWorkstationCommand { get; }
    public AsyncRelayCommand TogglePrivacyScreenCommand { get; }
    public AsyncRelayCommand ToggleBlockLocalInputCommand { get; }
    public AsyncRelayCommand WakeDisplayCommand { get; }
    public RelayCommand ToggleSystemMenuCommand { get; }
    public RelayCommand CaptureScreenshotCommand { get; }
    public RelayCommand ToggleChatDrawerCommand { get; }
    public RelayCommand CloseChatDrawerCommand { get; }
    public AsyncRelayCommand SendChatCommand { get; }
    public RelayCommand<string?> SendQuickChatCommand { get; }
    public AsyncRelayCommand SendClipboardNowCommand { get; }
    public AsyncRelayCommand SendClipboardFilesCommand { get; }
    public AsyncRelayCommand PullRemoteClipboardFilesCommand { get; }
    public RelayCommand OpenFileTransferCommand { get; }
    public RelayCommand ToggleMultiMonitorMatrixCommand { get; }
    public AsyncRelayCommand SwitchAllMonitorsCommand { get; }
    public AsyncRelayCommand ToggleViewOnlyCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand ReconnectCommand { get; }
    public RelayCommand CloseWindowCommand { get; }

    /// <summary>
    /// Lets the window mark a close that it started itself, so the following disconnect is not
    /// reported with the ended overlay.
    /// </summary>
    public void MarkLocalDisconnectInitiated() => _isLocalDisconnectRequested = true;

    /// <summary>
    /// Saves the current bitmap as a PNG and returns its full path. It returns null when there is
    /// no frame or saving throws, and both outcomes are reported in the banner.
    /// </summary>
    public string? CaptureScreenshotToFile(string? customDirectory = null)
    {
        var bitmap = _videoBitmap;
        if (bitmap == null)
        {
            ShowBanner("Chưa có khung hình từ máy đối tác để chụp ảnh.", isWarning: true);
            return null;
        }

        try
        {
            // Directory priority: the argument, then the constructor override, then a RemoteDesk
            // folder under the user's Pictures folder. Blank strings count as absent.
            var rootDir = !string.IsNullOrWhiteSpace(customDirectory)
                ? customDirectory
                : !string.IsNullOrWhiteSpace(_screenshotDirectoryOverride)
                    ? _screenshotDirectoryOverride
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RemoteDesk");

            Directory.CreateDirectory(rootDir);

            string targetCode = DeviceIdentityHelper.TryNormalizeDeviceId(_session.TargetDeviceId, out var norm) ? norm : "Session";
            // The name uses the normalized target id, or "Session" when normalization fails, plus
            // a local timestamp down to milliseconds. Repeated captures within one second
            // therefore get distinct names.
            string fileName = $"RemoteDesk_{targetCode}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
            string fullPath = Path.Combine(rootDir, fileName);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                encoder.Save(fileStream);
            }

            ShowBanner("Đã lưu ảnh chụp màn hình: " + fullPath, isWarning: false);
            return fullPath;
        }
        catch (Exception exception)
        {
            ShowBanner(UserFacingErrorFormatter.FormatException(exception, "Không thể lưu ảnh chụp màn hình."), isWarning: true);
            return null;
        }
    }

    public Task ExecuteSpecialActionAsync(SpecialActionKind action) => ExecuteSystemActionInternalAsync(action);

    /// <summary>
    /// In split mode the main viewport sends to _primarySplitMonitorIndex clamped into a byte, so
    /// 300 becomes 255 and -1 becomes 0. Otherwise the packet goes out untargeted.
    /// </summary>
    public ValueTask SendPrimaryViewportMouseAsync(MouseInputPacket packet)
    {
        if (_isMultiMonitorSplitActive)
        {
            return _session.SendTargetedMouseInputAsync((byte)Math.Clamp(_primarySplitMonitorIndex, 0, 255), packet);
        }

        return _session.SendMouseInputAsync(packet);
    }

    /// <summary>
    /// Held input is flushed before the streams change, so no key or button stays pressed across
    /// the switch.
    /// </summary>
    public async Task SetMultiMonitorSplitStateAsync(bool isSplitActive, IReadOnlyList<int>? splitMonitorIndices = null)
    {
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);

        // Split mode needs at least two indices. A split request with fewer falls through to the
        // single-stream branch below.
        if (isSplitActive && splitMonitorIndices is { Count: >= 2 })
        {
            _primarySplitMonitorIndex = splitMonitorIndices[0];
            IsMultiMonitorSplitActive = true;
            await _session.SelectMonitorStreamsAsync(splitMonitorIndices).ConfigureAwait(true);
            ShowBanner($"Đã bật chế độ đa màn hình ({splitMonitorIndices.Count} cửa sổ). Bấm \"Gộp về 1 cửa sổ\" để quay lại.", isWarning: false);
        }
        else
        {
            IsMultiMonitorSplitActive = false;
            // Leaving split mode returns to all monitors (-1) when the remote has several, or to
            // monitor 0 otherwise. The selector is then rebuilt around that index.
            var fallbackIndex = _remotePhysicalMonitorCount > 1 ? -1 : 0;
            await _session.SelectMonitorAsync(fallbackIndex).ConfigureAwait(true);
            RebuildMonitorSelector(_session.RemoteMonitors, fallbackIndex);
        }
    }

    /// <summary>
    /// If a matching option exists, setting SelectedMonitorOption starts the switch and this
    /// returns at once without waiting for it. Otherwise the switch runs directly and its task is
    /// returned.
    /// </summary>
    public Task SelectMonitorDirectlyAsync(int monitorIndex)
    {
        var option = MonitorOptions.FirstOrDefault(m => m.Index == monitorIndex);
        if (option is not null)
        {
            SelectedMonitorOption = option;
            return Task.CompletedTask;
        }
        return SwitchMonitorInternalAsync(monitorIndex);
    }

    /// <summary>
    /// Returns silently when there are no paths, the session is not live, or none of the paths
    /// names an existing file or directory.
    /// </summary>
    public async Task UploadDroppedFilesAsync(IReadOnlyList<string> localFilePaths)
    {
        if (localFilePaths is null || localFilePaths.Count == 0 || !IsSessionLive)
        {
            return;
        }

        var validItems = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(localFilePaths);
        if (validItems.Count == 0)
        {
            return;
        }

        // File Drag & Drop = Push ngay — Truyền thẳng sang Máy đích và nạp vào Clipboard máy đích
        try
        {
            // Stages without auto paste: the items are pushed and placed on the remote clipboard,
            // and the user pastes them there. The transfer window is then requested.
            await _session.StageClipboardFilesToRemoteAsync(validItems, autoPasteAfterStage: false, _disposeCts.Token).ConfigureAwait(true);
            ShowBanner($"Đang gửi & nạp {validItems.Count} mục vào Clipboard máy đối tác (nhấn Ctrl+V trên máy đích để dán)...", false);
            RequestOpenFileTransferWindow?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ShowBanner(UserFacingErrorFormatter.FormatException(ex, "Không thể bắt đầu gửi tệp sang máy đối tác."), true);
        }
    }

    /// <summary>
    /// After a forwarded copy or cut, the remote owns the clipboard. Pending local files are marked
    /// consumed so smart paste will not push them.
    /// </summary>
    public void NotifyRemoteCopyCutShortcutSent()
    {
        _clipboardOwnerSide = ClipboardOwnerSide.Remote;
        _clipboardSync.MarkLocalClipboardFilesConsumedOrOverridden();
    }

    /// <summary>
    /// Succeeds only when local files are the latest copy and the session is live, in control mode
    /// and not loopback. The clipboard is read again, so files deleted since the copy drop out. On
    /// false, localPaths is an empty array.
    /// </summary>
    public bool TryGetPendingLocalClipboardFilesForSmartPaste(out IReadOnlyList<string> localPaths)
    {
        localPaths = Array.Empty<string>();
        if (!IsSessionLive || IsViewOnly || _session.IsLoopbackSession || _clipboardOwnerSide != ClipboardOwnerSide.LocalFiles)
        {
            return false;
        }

        var current = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(_readClipboardFilesFunc());
        if (current.Count == 0)
        {
            return false;
        }

        localPaths = current;
        return true;
    }

    /// <summary>
    /// Ownership moves to Remote before the transfer starts, so a repeated paste does not send the
    /// same files again. Cancellation from disposal ends quietly, and other failures go to the
    /// banner.
    /// </summary>
    public async Task ExecuteSmartPasteLocalFilesToRemoteAsync(IReadOnlyList<string> localPaths)
    {
        if (localPaths is null || localPaths.Count == 0 || !IsSessionLive || IsViewOnly || _session.IsLoopbackSession)
        {
            return;
        }

        var validPaths = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(localPaths);
        if (validPaths.Count == 0)
        {
            return;
        }

        _clipboardOwnerSide = ClipboardOwnerSide.Remote;
        _clipboardSync.MarkLocalClipboardFilesConsumedOrOverridden();

        try
        {
            // Held input is released before staging with auto paste, so no key held on this side
            // stays down on the remote during the paste.
            await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
            ShowBanner($"Đang truyền & dán tự động {validPaths.Count} mục từ Clipboard sang máy đối tác...", isWarning: false);
            await _session.StageClipboardFilesToRemoteAsync(validPaths, autoPasteAfterStage: true, _disposeCts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowBanner(UserFacingErrorFormatter.FormatException(ex, "Không thể dán tệp từ Clipboard sang máy đối tác."), true);
        }
    }

    /// <summary>
    /// Applies a decoded frame, crossing to the owner dispatcher at Render priority when called
    /// from another thread.
    /// </summary>
    public async ValueTask RenderDecodedStagingFrameAsync(DecodedStagingFrame frame, CancellationToken ct)
    {
        var dispatcher = OwnerDispatcher;
        // The dispatcher is used only when it exists, is not the current thread, and is neither
        // shutting down nor on a dead thread.
        if (dispatcher is not null && !dispatcher.CheckAccess()
            && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished && dispatcher.Thread.IsAlive)
        {
            await dispatcher.InvokeAsync(() => ApplyFrameOnUiThread(frame), DispatcherPriority.Render, ct);
        }
        else
        {
            // Runs inline in every other case: already on the UI thread, no dispatcher, or a
            // dispatcher that is stopping. Nothing is queued to a dispatcher that will not run it.
            ApplyFrameOnUiThread(frame);
        }
    }

    /// <summary>
    /// Mouse releases go first, through SendPrimaryViewportMouseAsync so split mode targets the
    /// primary monitor, and key-ups follow. With nothing held, both loops send nothing.
    /// </summary>
    public async Task FlushAllPressedInputsToRemoteAsync()
    {
        var (mouseReleases, keyUps) = _inputTracker.FlushAllPressedInputs();

        foreach (var packet in mouseReleases)
        {
            await SendPrimaryViewportMouseAsync(packet).ConfigureAwait(false);
        }

        foreach (var packet in keyUps)
        {
            await _session.SendKeyboardInputAsync(packet).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The latest call wins. There is no queue, so a later banner replaces an earlier one.
    /// </summary>
    public void ShowBanner(string message, bool isWarning)
    {
        BannerMessage = message;
        IsBannerWarning = isWarning;
    }

    public void ClearBanner() => BannerMessage = null;

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Marked as a local disconnect first, so a state change raised during teardown does not
        // show the ended overlay.
        _isLocalDisconnectRequested = true;
        // Cancelling first stops staging and background sync that hold this token, before the
        // session is disposed.
        await _disposeCts.CancelAsync().ConfigureAwait(false);

        _clipboardSync.LocalClipboardReadyToSend -= OnLocalClipboardReadyToSend;
        _clipboardSync.LocalClipboardFilesChanged -= OnLocalClipboardFilesChanged;
        _session.StateChanged -= OnSessionStateChanged;
        _session.RemoteClipboardReceived -= OnRemoteClipboardReceived;
        _session.ElevationFeedbackReceived -= OnElevationFeedbackReceived;
        _session.FileTransferProgressChanged -= OnFileTransferProgressChanged;
        _session.ChatMessageReceived -= OnSessionChatMessageReceived;
        _session.HostSystemStateChanged -= OnHostSystemStateChanged;
        _session.RemoteClipboardFilesAvailable -= OnRemoteClipboardFilesAvailable;

        // Held input is released while the session still exists. The clipboard synchronizer is
        // disposed next, and the session last.
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(false);
        _clipboardSync.Dispose();

        await _session.DisposeAsync().ConfigureAwait(false);
        _disposeCts.Dispose();
    }

    /// <summary>
    /// Closes the system menu and releases held input before sending the action, so a modifier held
    /// locally cannot combine with the special key sequence.
    /// </summary>
    private async Task ExecuteSystemActionInternalAsync(SpecialActionKind action, string? feedbackMessage = null)
    {
        IsSystemMenuOpen = false;
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
        await _session.SendSpecialActionAsync(action).ConfigureAwait(true);

        if (!string.IsNullOrWhiteSpace(feedbackMessage))
        {
            ShowBanner(feedbackMessage, isWarning: false);
        }
    }

    /// <summary>
    /// The draft is cleared before sending, so the box empties at once and SendChatCommand is
    /// disabled while the send runs.
    /// </summary>
    private async Task SendDraftChatAsync()
    {
        var textToSend = _chatDraftText;
        ChatDraftText = string.Empty;
        await SendOutgoingChatTextAsync(textToSend).ConfigureAwait(true);
    }

    /// <summary>
    /// Blank text is dropped. The rest is trimmed and cut to MaxChatMessageLength, so 2500
    /// characters keep the first 2000. The local echo is added before the send, so it appears even
    /// if sending throws.
    /// </summary>
    private async Task SendOutgoingChatTextAsync(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return;
        }

        var cleanText = rawText.Trim();
        if (cleanText.Length > MaxChatMessageLength)
        {
            cleanText = cleanText[..MaxChatMessageLength];
        }

        var localEntry = new SessionChatEntryViewModel("Bạn", cleanText, DateTimeOffset.Now.ToString("HH:mm"), true);
        AppendChatEntryOnUi(localEntry);

        await _session.SendChatMessageAsync(cleanText).ConfigureAwait(true);
    }

    /// <summary>
    /// Blank incoming text is ignored. The rest is trimmed and cut the same way as outgoing text.
    /// </summary>
    private void OnSessionChatMessageReceived(object? sender, SessionChatMessage msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Text)) return;

        var cleanText = msg.Text.Trim();
        if (cleanText.Length > MaxChatMessageLength)
        {
            cleanText = cleanText[..MaxChatMessageLength];
        }

        // Sender name fallback: the message's display name, then the remote host name, then the
        // formatted target id.
        var senderName = string.IsNullOrWhiteSpace(msg.SenderDisplayName) ? _session.RemoteHostDisplayName ?? FormattedTargetId : msg.SenderDisplayName.Trim();
        // A positive send time is shown in local time; zero or a negative value uses the receive
        // time.
        var ts = msg.SentUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(msg.SentUnixMs).ToLocalTime() : DateTimeOffset.Now;

        // The entry is added on the UI thread. The unread count rises only while the drawer is
        // closed.
        DispatchToUi(() =>
        {
            var entry = new SessionChatEntryViewModel(senderName, cleanText, ts.ToString("HH:mm"), false);
            AppendChatEntryOnUi(entry);

            if (!_isChatDrawerOpen)
            {
                UnreadChatCount++;
            }
        });
    }

    /// <summary>
    /// History is capped at MaxChatHistoryEntries by removing the oldest entries, so adding the
    /// 201st message drops the first.
    /// </summary>
    private void AppendChatEntryOnUi(SessionChatEntryViewModel entry)
    {
        ChatMessages.Add(entry);
        while (ChatMessages.Count > MaxChatHistoryEntries)
        {
            ChatMessages.RemoveAt(0);
        }

        OnPropertyChanged(nameof(ShowEmptyChatHint));
        ChatMessageAppended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refreshes every session-derived property on the UI thread, then shows any info text from the
    /// host.
    /// </summary>
    private void OnHostSystemStateChanged(object? sender, HostSystemStateChangedMessage stateMsg)
    {
        DispatchToUi(() =>
        {
            RefreshSessionProperties();
            if (!string.IsNullOrWhiteSpace(stateMsg.InfoMessage))
            {
                // A message containing the fixed phrase checked here is shown as a warning; any
                // other message is shown as info.
                var isWarning = stateMsg.InfoMessage.Contains("Cần nâng quyền", StringComparison.OrdinalIgnoreCase);
                ShowBanner(stateMsg.InfoMessage, isWarning);
            }
        });
    }

    /// <summary>
    /// The flag is set before disconnecting, so the state change this causes closes the window
    /// instead of showing the ended overlay.
    /// </summary>
    private async Task DisconnectByLocalOperatorAsync()
    {
        _isLocalDisconnectRequested = true;
        await _session.DisconnectAsync("ViewerToolbarDisconnect").ConfigureAwait(true);
        RequestImmediateWindowClose();
    }

    /// <summary>
    /// Returns at once without a callback or while an attempt is running. IsReconnecting also keeps
    /// OnSessionStateChanged from showing the overlay during the attempt.
    /// </summary>
    private async Task ReconnectSessionAsync()
    {
        if (_reconnectCallbackAsync is null || _isReconnecting)
        {
            return;
        }

        IsReconnecting = true;
        // The callback receives a token that cancels after 35 seconds, and the source is disposed
        // when the method ends.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(35));

        try
        {
            // Cleared before the attempt, so a later unexpected drop of the new connection can
            // show the overlay again.
            _isLocalDisconnectRequested = false;
            await _reconnectCallbackAsync(this, timeoutCts.Token).ConfigureAwait(true);

            _hasEverConnected = true;
            IsSessionEndedOverlayVisible = false;
            ClearBanner();
            RefreshSessionProperties();
        }
        catch (Exception exception)
        {
            // On failure the overlay stays up with a new title. The session's last error,
            // translated, is preferred over the exception text.
            SessionEndedTitle = "Không thể kết nối lại";
            SessionEndedReasonText = !string.IsNullOrWhiteSpace(_session.LastErrorMessage)
                ? UserFacingErrorFormatter.TranslateRawMessage(_session.LastErrorMessage!, "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.")
                : UserFacingErrorFormatter.FormatException(exception, "Đã xảy ra lỗi không mong muốn. Vui lòng thử lại.");
        }
        finally
        {
            IsReconnecting = false;
        }
    }

    private void RequestImmediateWindowClose()
    {
        RequestCloseWindow?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called on the UI thread for each decoded frame. It updates the bitmap, frame size, cursor
    /// overlay and the FPS window.
    /// </summary>
    private void ApplyFrameOnUiThread(in DecodedStagingFrame frame)
    {
        var target = _videoBitmap;
        // The copy may replace target through the ref parameter. Only a different instance is
        // assigned to VideoBitmap, which raises its dependent notifications.
        frame.CopyToWriteableBitmap(ref target);
        if (!ReferenceEquals(target, _videoBitmap))
        {
            VideoBitmap = target;
        }

        FrameWidth = frame.Header.Width;
        FrameHeight = frame.Header.Height;
        // Marks frames flagged as the secure-desktop fallback, so the view can show that state.
        IsSecureDesktopFrame = frame.Header.Flags.HasFlag(VideoFrameFlags.SecureDesktopFallback);

        var hasCursorPayload = frame.Header.Flags.HasFlag(VideoFrameFlags.HasCursor);
        var cursorBakedIn = frame.Header.Flags.HasFlag(VideoFrameFlags.CursorBakedIn);
        // A cursor counts as unbaked when the frame carries cursor data that was not drawn into
        // the image. Only then are the overlay coordinates updated.
        _lastFrameHasUnbakedCursor = hasCursorPayload && !cursorBakedIn;

        if (_lastFrameHasUnbakedCursor)
        {
            RemoteCursorX = frame.Header.CursorX;
            RemoteCursorY = frame.Header.CursorY;
        }

        // The overlay cursor is drawn only in view-only mode. In control mode it stays hidden even
        // when the frame carries an unbaked cursor.
        ShowOverlayCursor = IsViewOnly && _lastFrameHasUnbakedCursor;

        // Example: 45 frames counted once 1500 ms have passed gives 30 FPS, which also becomes
        // _lastActiveFps. Two frames in 1000 ms gives 2 FPS, which updates _measuredFps but keeps
        // the older active rate.
        _fpsFrameCounter++;
        var elapsed = Stopwatch.GetElapsedTime(_fpsWindowStartTimestamp);
        if (elapsed.TotalMilliseconds >= 1000.0)
        {
            var currentFps = _fpsFrameCounter * 1000.0 / elapsed.TotalMilliseconds;
            if (_fpsFrameCounter >= 3 && currentFps >= 3.0)
            {
                _lastActiveFps = currentFps;
            }

            _measuredFps = currentFps;
            _fpsFrameCounter = 0;
            _fpsWindowStartTimestamp = Stopwatch.GetTimestamp();
            OnPropertyChanged(nameof(TelemetryText));
        }
        else if (_measuredFps == 0.0)
        {
            OnPropertyChanged(nameof(TelemetryText));
        }
    }

    /// <summary>
    /// Opening the menu with an empty box refills it from the session or saved password. A value
    /// already entered is kept.
    /// </summary>
    private void ToggleOrOpenElevationMenu()
    {
        if (!_isElevationMenuOpen && string.IsNullOrWhiteSpace(_elevationPasswordInput))
        {
            ElevationPasswordInput = ResolveDefaultElevationPasswordPrefill();
        }

        IsElevationMenuOpen = !_isElevationMenuOpen;
    }

    /// <summary>
    /// Lookup order: the password used for the current connection, then the one saved for the
    /// normalized target id, then an empty string.
    /// </summary>
    private string ResolveDefaultElevationPasswordPrefill()
    {
        if (!string.IsNullOrEmpty(_session.ConnectedSessionPassword))
        {
            return _session.ConnectedSessionPassword;
        }

        if (DeviceIdentityHelper.TryNormalizeDeviceId(_session.TargetDeviceId, out var normalizedTargetId)
            && _configStore.TryGetSavedTargetPassword(normalizedTargetId, out var savedPassword)
            && !string.IsNullOrEmpty(savedPassword))
        {
            return savedPassword;
        }

        return string.Empty;
    }

    /// <summary>
    /// The password is trimmed. An empty result, or elevation that is no longer allowed, returns
    /// without a banner. Properties are refreshed afterwards so the pending state and privilege
    /// badge follow the session.
    /// </summary>
    private async Task ElevateWithAdminPasswordAsync()
    {
        var pwd = _elevationPasswordInput.Trim();
        if (pwd.Length == 0 || !CanRequestElevation)
        {
            return;
        }

        IsElevationMenuOpen = false;
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
        ShowBanner("Đang xác thực mật khẩu Admin để nâng quyền tự động (0-click trên máy đích)...", isWarning: false);
        await _session.ElevateWithPasswordAsync(pwd).ConfigureAwait(true);
        RefreshSessionProperties();
    }

    /// <summary>
    /// Closes the menu, releases held input and shows a waiting banner before the request.
    /// Properties are refreshed afterwards so IsElevationPending disables further requests.
    /// </summary>
    private async Task RequestAdminElevationAsync()
    {
        IsElevationMenuOpen = false;
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
        ShowBanner("Đang chờ người dùng máy đối tác xác nhận nâng quyền Admin (UAC)...", isWarning: false);
        await _session.RequestElevationAsync().ConfigureAwait(true);
        RefreshSessionProperties();
    }

    private async Task PullRemoteClipboardFilesAsync()
    {
        if (!IsSessionLive) return;

        // Pulling gives ownership to the remote, so pending local files are no longer offered to
        // smart paste.
        _clipboardOwnerSide = ClipboardOwnerSide.Remote;
        _clipboardSync.MarkLocalClipboardFilesConsumedOrOverridden();

        try
        {
            ShowBanner("Đang tải & đồng bộ tệp vừa Copy từ Clipboard máy đối tác...", isWarning: false);
            RequestOpenFileTransferWindow?.Invoke(this, EventArgs.Empty);

            // Staged paths are placed on the local clipboard for Ctrl+V on this machine. If none
            // come back, the session's direct pull runs with no save folder given.
            var stagedPaths = await _session.PullRemoteClipboardFilesToLocalClipboardAsync(_disposeCts.Token).ConfigureAwait(true);
            if (stagedPaths.Count > 0)
            {
                // Đẩy đường dẫn vào Clipboard máy mình → Người dùng nhấn Ctrl+V tại máy mình để dán ngay
                await _clipboardSync.ApplyRemoteClipboardFilesAsync(stagedPaths, _disposeCts.Token).ConfigureAwait(true);
                ShowBanner($"Đã đồng bộ {stagedPaths.Count} mục vừa Copy từ máy đối tác — Nhấn Ctrl+V tại máy bạn để dán ngay.", false);
            }
            else
            {
                // Fallback: Gửi yêu cầu tải tệp qua phiên
                await _session.PullRemoteClipboardFilesAsync(localSaveDirectoryPath: null, _disposeCts.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowBanner(UserFacingErrorFormatter.FormatException(ex, "Không thể tải tệp từ Clipboard máy đối tác."), true);
        }
    }

    /// <summary>
    /// Ownership moves to Remote on the raising thread, while the badges and banner update through
    /// DispatchToUi.
    /// </summary>
    private void OnRemoteClipboardFilesAvailable(object? sender, HostClipboardFilesAvailableMessage e)
    {
        _clipboardOwnerSide = ClipboardOwnerSide.Remote;
        _clipboardSync.MarkLocalClipboardFilesConsumedOrOverridden();

        DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(RemoteClipboardFilesCount));
            OnPropertyChanged(nameof(HasRemoteClipboardFiles));
            OnPropertyChanged(nameof(RemoteClipboardFilesBadgeText));
            OnPropertyChanged(nameof(PullRemoteClipboardFilesTooltip));

            if (e.ItemNames is { Count: > 0 })
            {
                // Auto sync runs only when it is enabled, the session is not loopback, and the
                // announced size is between 0 and 67,108,864 bytes. A larger size gets a
                // manual-download hint that shows the limit as 64 MB. A negative size, or sync
                // turned off, gets the plain hint.
                if (_autoClipboardEnabled && !_session.IsLoopbackSession && e.TotalBytes <= MaxAutoClipboardFilesSyncBytes && e.TotalBytes >= 0)
                {
                    ShowBanner($"Đang đồng bộ tự động {e.ItemNames.Count} mục vừa Copy từ máy đối tác...", false);
                    _ = AutoSyncRemoteClipboardFilesInBackgroundAsync(e.ItemNames.Count, _disposeCts.Token);
                }
                else if (e.TotalBytes > MaxAutoClipboardFilesSyncBytes)
                {
                    ShowBanner($"Máy đối tác vừa Copy {e.ItemNames.Count} mục (> {MaxAutoClipboardFilesSyncBytes / 1024 / 1024} MB) — Bấm \"Tải tệp Copy từ máy đích\" trên thanh công cụ để tải nhanh.", false);
                }
                else
                {
                    ShowBanner($"Máy đối tác vừa Copy {e.ItemNames.Count} mục vào Clipboard — Bấm \"Tải tệp Copy từ máy đích\" để tải ngay.", false);
                }
            }
        });
    }

    /// <summary>
    /// Runs unawaited, with ConfigureAwait(false), so banner updates go through DispatchToUi.
    /// Cancellation ends it quietly, and other errors become a warning banner.
    /// </summary>
    private async Task AutoSyncRemoteClipboardFilesInBackgroundAsync(int expectedCount, CancellationToken ct)
    {
        try
        {
            var stagedPaths = await _session.PullRemoteClipboardFilesToLocalClipboardAsync(ct).ConfigureAwait(false);
            // A cancellation seen after the pull skips placing the paths on the local clipboard.
            if (stagedPaths.Count > 0 && !ct.IsCancellationRequested)
            {
                await _clipboardSync.ApplyRemoteClipboardFilesAsync(stagedPaths, ct).ConfigureAwait(false);

                var countValue = stagedPaths.Count > 0 ? stagedPaths.Count : expectedCount;
                DispatchToUi(() =>
                {
                    ShowBanner($"Đã đồng bộ {countValue} mục vừa Copy từ máy đối tác — Nhấn Ctrl+V tại máy bạn để dán ngay.", false);
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DispatchToUi(() => ShowBanner(UserFacingErrorFormatter.FormatException(ex, "Không thể tải tệp từ Clipboard máy đối tác."), true));
        }
    }

    /// <summary>
    /// Held input is released before the session switches monitors, so no key or button stays
    /// pressed on the previous target.
    /// </summary>
    private async Task SwitchMonitorInternalAsync(int monitorIndex)
    {
        await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
        await _session.SelectMonitorAsync(monitorIndex).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the local clipboard as text. Null or empty text shows a warning and sends nothing.
    /// </summary>
    private async Task SendCurrentClipboardManuallyAsync()
    {
        var text = await _clipboardSync.TryReadOutboundClipboardNowAsync().ConfigureAwait(true);
        if (string.IsNullOrEmpty(text))
        {
            ShowBanner("Clipboard hiện tại không chứa văn bản để gửi.", isWarning: true);
            return;
        }

        await _session.SendClipboardTextAsync(text).ConfigureAwait(true);
        ShowBanner("Đã gửi văn bản Clipboard sang máy đối tác.", isWarning: false);
    }

    /// <summary>
    /// The reader's list is passed to UploadDroppedFilesAsync, which normalizes it again and checks
    /// that the session is live.
    /// </summary>
    private async Task SendClipboardFilesAsync()
    {
        var dropped = _readClipboardFilesFunc();
        if (dropped.Count == 0)
        {
            ShowBanner("Clipboard hiện không chứa tệp tin nào (hãy Copy tệp trong File Explorer trước).", isWarning: true);
            return;
        }

        await UploadDroppedFilesAsync(dropped).ConfigureAwait(true);
    }

    /// <summary>
    /// Any clipboard exception yields an empty array. Blank entries are skipped, and the rest are
    /// normalized to existing files or folders.
    /// </summary>
    private static IReadOnlyList<string> DefaultReadClipboardFileDrop()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var dropList = System.Windows.Clipboard.GetFileDropList();
                var paths = new List<string>(dropList.Count);
                foreach (string? path in dropList)
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        paths.Add(path);
                    }
                }
                return SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(paths);
            }
        }
        catch
        {
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Treats the local machine as having at least one monitor, including when the query throws.
    /// </summary>
    private int SafeGetLocalMonitorCount()
    {
        try
        {
            return Math.Max(1, _queryLocalMonitorCount());
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Only completions and failures that carry an error message produce banners; other progress
    /// snapshots are ignored here.
    /// </summary>
    private void OnFileTransferProgressChanged(object? sender, FileTransferProgressSnapshot snapshot)
    {
        if (snapshot.Status == FileTransferStatus.Completed)
        {
            DispatchToUi(() =>
            {
                var actionName = snapshot.Direction == FileTransferDirection.Push ? "Đã gửi xong tệp" : "Đã tải xong tệp";
                var dirSuffix = !string.IsNullOrWhiteSpace(snapshot.SavedDirectoryPath) ? " (" + snapshot.SavedDirectoryPath + ")" : string.Empty;
                ShowBanner(actionName + ": " + snapshot.CurrentFileName + dirSuffix, false);
            });
        }
        else if (snapshot.Status == FileTransferStatus.Failed && !string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
        {
            DispatchToUi(() =>
            {
                ShowBanner(UserFacingErrorFormatter.TranslateRawMessage(snapshot.ErrorMessage!, "Truyền tệp thất bại."), true);
            });
        }
    }

    /// <summary>
    /// Switches between control and view-only modes on the session, then refreshes every derived
    /// property and command.
    /// </summary>
    private async Task ToggleViewOnlyModeAsync()
    {
        if (!_session.IsViewOnly)
        {
            // Held input is released before the flag flips, because IsActiveInputCapture turns
            // false with it.
            await FlushAllPressedInputsToRemoteAsync().ConfigureAwait(true);
            _session.IsViewOnly = true;
            ShowBanner("Đã chuyển sang chế độ Chỉ xem (không gửi chuột/phím).", isWarning: false);
        }
        else
        {
            _session.IsViewOnly = false;
            // In loopback sessions, returning to control mode leaves a warning banner; otherwise
            // any banner is cleared.
            if (_session.IsLoopbackSession)
            {
                ShowBanner("Cảnh báo tự kết nối: Đã bật gửi chuột/phím trên cùng máy! Nhấn Ctrl+Alt+End để nhả khẩn cấp.", isWarning: true);
            }
            else
            {
                ClearBanner();
            }
        }

        RefreshSessionProperties();
    }

    /// <summary>
    /// A non-empty list makes local files the owner. An empty list resets ownership only if local
    /// files owned it, so a Remote owner is kept.
    /// </summary>
    private void OnLocalClipboardFilesChanged(object? sender, IReadOnlyList<string>? paths)
    {
        if (paths is { Count: > 0 })
        {
            _clipboardOwnerSide = ClipboardOwnerSide.LocalFiles;
        }
        else if (_clipboardOwnerSide == ClipboardOwnerSide.LocalFiles)
        {
            _clipboardOwnerSide = ClipboardOwnerSide.None;
        }
    }

    /// <summary>
    /// New local text replaces pending local files. The text is sent, without awaiting, only with
    /// auto sync on, a live session and no loopback.
    /// </summary>
    private void OnLocalClipboardReadyToSend(object? sender, string text)
    {
        if (_clipboardOwnerSide == ClipboardOwnerSide.LocalFiles)
        {
            _clipboardOwnerSide = ClipboardOwnerSide.None;
        }

        if (_autoClipboardEnabled && !_session.IsLoopbackSession && IsSessionLive)
        {
            _ = _session.SendClipboardTextAsync(text);
        }
    }

    /// <summary>
    /// Ownership moves to Remote even when auto sync is off. The text is applied locally only when
    /// sync is on, the session is live and it is not loopback.
    /// </summary>
    private void OnRemoteClipboardReceived(object? sender, string remoteText)
    {
        _clipboardOwnerSide = ClipboardOwnerSide.Remote;
        _clipboardSync.MarkLocalClipboardFilesConsumedOrOverridden();

        if (_autoClipboardEnabled && !_session.IsLoopbackSession && IsSessionLive)
        {
            _ = _clipboardSync.ApplyRemoteClipboardTextAsync(remoteText);
        }
    }

    /// <summary>
    /// A failed elevation shows as a warning. The refresh then updates the privilege badge and the
    /// elevation commands.
    /// </summary>
    private void OnElevationFeedbackReceived(object? sender, ElevationFeedbackEventArgs e)
    {
        DispatchToUi(() =>
        {
            ShowBanner(e.Message, isWarning: !e.Success);
            RefreshSessionProperties();
        });
    }

    /// <summary>
    /// All updates run on the UI thread. Reaching Connected hides the ended overlay. Any other
    /// state may show it, depending on the conditions below.
    /// </summary>
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        DispatchToUi(() =>
        {
            if (_session.State == ClientSessionState.Connected)
            {
                _hasEverConnected = true;
                if (_isSessionEndedOverlayVisible)
                {
                    IsSessionEndedOverlayVisible = false;
                }
            }
            else
            {
                // The overlay needs an earlier connection, no local disconnect and no reconnect in
                // progress. The state must also be Disconnected, Failed or Kicked; other states
                // only refresh properties.
                var shouldShowEndedOverlay = _hasEverConnected
                                             && !_isLocalDisconnectRequested
                                             && !_isReconnecting
                                             && _session.State is ClientSessionState.Disconnected
                                             or ClientSessionState.Failed
                                             or ClientSessionState.Kicked;

                if (shouldShowEndedOverlay)
                {
                    SessionEndedTitle = "Phiên điều khiển đã kết thúc";
                    SessionEndedReasonText = FormatSessionEndReason(_session);
                    IsSessionEndedOverlayVisible = true;
                }
            }

            RefreshSessionProperties();
        });
    }

    /// <summary>
    /// Maps the end reason to text. For relay-offline and unlisted reasons, a translated last error
    /// is preferred over the generic text.
    /// </summary>
    private static string FormatSessionEndReason(IClientSessionOrchestrator session) =>
        session.EndReason switch
        {
            SessionEndReason.Kicked => "Người dùng tại máy đối tác đã bấm dừng phiên điều khiển.",
            SessionEndReason.HostDisconnected => "Máy đối tác đã ngắt kết nối hoặc đóng ứng dụng RemoteDesk.",
            SessionEndReason.SessionSuperseded => "Phiên đã được chuyển sang một kết nối điều khiển mới.",
            SessionEndReason.RelayHostOffline => !string.IsNullOrWhiteSpace(session.LastErrorMessage)
                ? UserFacingErrorFormatter.TranslateRawMessage(session.LastErrorMessage!, "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.")
                : "Mất kết nối mạng tới Máy chủ Relay.",
            _ => !string.IsNullOrWhiteSpace(session.LastErrorMessage)
                ? UserFacingErrorFormatter.TranslateRawMessage(session.LastErrorMessage!, "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.")
                : "Phiên làm việc từ xa đã kết thúc."
        };

    /// <summary>
    /// Raises every property read from the session, re-queries command predicates and rebuilds the
    /// monitor list. State handlers call it after any session change.
    /// </summary>
    private void RefreshSessionProperties()
    {
        OnPropertyChanged(nameof(FormattedTargetId));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(CurrentPrivilege));
        OnPropertyChanged(nameof(PrivilegeBadgeText));
        OnPropertyChanged(nameof(ConnectedControllerCount));
        OnPropertyChanged(nameof(ShowMultipleViewersBadge));
        OnPropertyChanged(nameof(MultipleViewersBadgeText));
        OnPropertyChanged(nameof(MultipleViewersTooltip));
        OnPropertyChanged(nameof(PrivacyScreenActive));
        OnPropertyChanged(nameof(LocalInputBlocked));
        OnPropertyChanged(nameof(HasRemoteMaintenanceBadge));
        OnPropertyChanged(nameof(RemoteMaintenanceBadgeText));
        OnPropertyChanged(nameof(PrivacyMenuActionText));
        OnPropertyChanged(nameof(BlockInputMenuActionText));
        OnPropertyChanged(nameof(CanRequestElevation));
        OnPropertyChanged(nameof(CanElevateWithPassword));
        OnPropertyChanged(nameof(IsElevationPending));
        OnPropertyChanged(nameof(ElevationButtonText));
        OnPropertyChanged(nameof(ElevationButtonShortText));
        OnPropertyChanged(nameof(ShowElevationButton));
        OnPropertyChanged(nameof(RemoteClipboardFilesCount));
        OnPropertyChanged(nameof(HasRemoteClipboardFiles));
        OnPropertyChanged(nameof(RemoteClipboardFilesBadgeText));
        OnPropertyChanged(nameof(PullRemoteClipboardFilesTooltip));
        OnPropertyChanged(nameof(IsViewOnly));
        OnPropertyChanged(nameof(ViewOnlyButtonText));

        ShowOverlayCursor = IsViewOnly && _lastFrameHasUnbakedCursor;

        // Closes the elevation menu once privilege rises above Standard, because the elevation
        // commands no longer apply.
        if (_session.RemotePrivilege > PrivilegeLevel.Standard && _isElevationMenuOpen)
        {
            IsElevationMenuOpen = false;
        }

        // The password is refilled only when the box is empty, so text the user typed is never
        // overwritten.
        if (string.IsNullOrEmpty(_elevationPasswordInput))
        {
            var prefill = ResolveDefaultElevationPasswordPrefill();
            if (!string.IsNullOrEmpty(prefill))
            {
                ElevationPasswordInput = prefill;
            }
        }

        OnPropertyChanged(nameof(IsSessionLive));
        OnPropertyChanged(nameof(IsActiveInputCapture));
        OnPropertyChanged(nameof(CanExecuteControlAction));
        OnPropertyChanged(nameof(CanSendChat));

        // With no frames arriving, ApplyFrameOnUiThread never closes the FPS window. This rollover
        // lets the telemetry fall back to the static display.
        RolloverIdleFpsWindowIfExpired();
        OnPropertyChanged(nameof(TelemetryText));

        NotifyActionCommandsCanExecuteChanged();

        RebuildMonitorSelector(_session.RemoteMonitors, _session.ActiveMonitorIndex);
    }

    /// <summary>
    /// Closes the FPS window exactly as ApplyFrameOnUiThread does, but raises no notification
    /// itself. For example, no frames for two seconds gives 0 FPS, while _lastActiveFps is kept.
    /// </summary>
    private void RolloverIdleFpsWindowIfExpired()
    {
        var elapsed = Stopwatch.GetElapsedTime(_fpsWindowStartTimestamp);
        if (elapsed.TotalMilliseconds >= 1000.0)
        {
            var currentFps = _fpsFrameCounter * 1000.0 / elapsed.TotalMilliseconds;
            if (_fpsFrameCounter >= 3 && currentFps >= 3.0)
            {
                _lastActiveFps = currentFps;
            }

            _measuredFps = currentFps;
            _fpsFrameCounter = 0;
            _fpsWindowStartTimestamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Re-queries every command that has an enable predicate. Disconnect, close and the chat drawer
    /// commands have none.
    /// </summary>
    private void NotifyActionCommandsCanExecuteChanged()
    {
        OpenElevationMenuCommand.NotifyCanExecuteChanged();
        ElevateWithPasswordCommand.NotifyCanExecuteChanged();
        RequestElevationCommand.NotifyCanExecuteChanged();
        SendCtrlShiftEscCommand.NotifyCanExecuteChanged();
        ShowDesktopCommand.NotifyCanExecuteChanged();
        OpenRunDialogCommand.NotifyCanExecuteChanged();
        OpenExplorerCommand.NotifyCanExecuteChanged();
        SendCtrlAltDelCommand.NotifyCanExecuteChanged();
        LockWorkstationCommand.NotifyCanExecuteChanged();
        TogglePrivacyScreenCommand.NotifyCanExecuteChanged();
        ToggleBlockLocalInputCommand.NotifyCanExecuteChanged();
        WakeDisplayCommand.NotifyCanExecuteChanged();
        ToggleSystemMenuCommand.NotifyCanExecuteChanged();
        CaptureScreenshotCommand.NotifyCanExecuteChanged();
        SendChatCommand.NotifyCanExecuteChanged();
        SendQuickChatCommand.NotifyCanExecuteChanged();
        SendClipboardNowCommand.NotifyCanExecuteChanged();
        SendClipboardFilesCommand.NotifyCanExecuteChanged();
        PullRemoteClipboardFilesCommand.NotifyCanExecuteChanged();
        OpenFileTransferCommand.NotifyCanExecuteChanged();
        ToggleMultiMonitorMatrixCommand.NotifyCanExecuteChanged();
        SwitchAllMonitorsCommand.NotifyCanExecuteChanged();
        ToggleViewOnlyCommand.NotifyCanExecuteChanged();
        ReconnectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An empty monitor list changes nothing, so the previous options and count remain.
    /// </summary>
    private void RebuildMonitorSelector(IReadOnlyList<MonitorDescriptor> monitors, int activeIndex)
    {
        if (monitors.Count == 0)
        {
            return;
        }

        var previousPhysicalCount = _remotePhysicalMonitorCount;
        _remotePhysicalMonitorCount = monitors.Count;

        // Three monitors need four options, an all-monitors entry with index -1 followed by one
        // per monitor. A single monitor needs one option.
        var desiredOptionCount = monitors.Count > 1 ? monitors.Count + 1 : monitors.Count;
        var isStructurallyIdentical = MonitorOptions.Count == desiredOptionCount;

        if (isStructurallyIdentical)
        {
            var offset = monitors.Count > 1 ? 1 : 0;
            // The list is kept only if the counts match, the all-monitors entry comes first when
            // required, and every monitor index lines up in order. Otherwise it is rebuilt.
            if (monitors.Count > 1 && MonitorOptions[0].Index != -1)
            {
                isStructurallyIdentical = false;
            }
            else
            {
                for (var i = 0; i < monitors.Count; i++)
                {
                    if (MonitorOptions[i + offset].Index != monitors[i].Index)
                    {
                        isStructurallyIdentical = false;
                        break;
                    }
                }
            }
        }

        // Suppression covers both the rebuild and the reselection, so neither starts a monitor
        // switch or saves a preference.
        _suppressSelectorCallbacks = true;
        try
        {
            if (!isStructurallyIdentical)
            {
                MonitorOptions.Clear();

                if (monitors.Count > 1)
                {
                    MonitorOptions.Add(new MonitorOptionViewModel(-1, $"Tất cả màn hình ({monitors.Count} màn ghép)"));
                }

                foreach (var monitor in monitors)
                {
                    var primarySuffix = monitor.IsPrimary ? " (Chính)" : string.Empty;
                    var label = $"Màn hình {monitor.Index + 1}{primarySuffix} • {monitor.Width}×{monitor.Height}";
                    MonitorOptions.Add(new MonitorOptionViewModel(monitor.Index, label));
                }

                OnPropertyChanged(nameof(HasMultipleMonitors));
                OnPropertyChanged(nameof(ShowSingleStreamMonitorSelector));
                OnPropertyChanged(nameof(MultiMonitorMatrixButtonText));
                ToggleMultiMonitorMatrixCommand.NotifyCanExecuteChanged();
                SwitchAllMonitorsCommand.NotifyCanExecuteChanged();
            }
            else if (previousPhysicalCount != monitors.Count)
            {
                OnPropertyChanged(nameof(HasMultipleMonitors));
                OnPropertyChanged(nameof(ShowSingleStreamMonitorSelector));
                OnPropertyChanged(nameof(MultiMonitorMatrixButtonText));
                ToggleMultiMonitorMatrixCommand.NotifyCanExecuteChanged();
                SwitchAllMonitorsCommand.NotifyCanExecuteChanged();
            }

            // Selects the active index if present, otherwise the first real monitor, otherwise the
            // first option. An active index of -1 picks the all-monitors entry when it exists.
            var targetOption = MonitorOptions.FirstOrDefault(o => o.Index == activeIndex)
                               ?? MonitorOptions.FirstOrDefault(o => o.Index >= 0)
                               ?? MonitorOptions.FirstOrDefault();

            // The field is set directly and notified manually, so the property setter's switch
            // never runs.
            if (!Equals(_selectedMonitorOption, targetOption))
            {
                _selectedMonitorOption = targetOption;
                OnPropertyChanged(nameof(SelectedMonitorOption));
            }
        }
        finally
        {
            _suppressSelectorCallbacks = false;
        }
    }
}

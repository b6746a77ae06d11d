/*
 * Drives the main window. It shows HostModeCoordinator state as bindable properties, edits
 * settings through IClientConfigStore and runs outbound connections to a target device id. The
 * computed properties read the coordinator each time they are read, so RefreshBoundProperties
 * re-raises their notifications; it runs on every coordinator StateChanged and after settings
 * actions. ConnectToTargetAsync stores target, server, password and remember flag in the
 * _pendingConnect fields before it calls the injected viewer-window delegate.
 * ExecuteOutboundSessionHandshakeAsync reads those fields, and the attempt's finally block clears
 * them. A polling loop marks recent sessions online from the relay server's HTTP status endpoint.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.Sessions.Rendering;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Models;

namespace RemoteDesk.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// How long a copy button shows its copied label; a second copy within this window restarts the
    /// two seconds rather than adding to them.
    /// </summary>
    private static readonly TimeSpan CopyBadgeDuration = TimeSpan.FromSeconds(2.0);
    /// <summary>
    /// A toast stays 3.5 s after the latest ShowTransientFeedback call, so a message shown at 0 s
    /// and another at 2 s is cleared at 5.5 s.
    /// </summary>
    private static readonly TimeSpan ToastAutoDismissDuration = TimeSpan.FromSeconds(3.5);
    /// <summary>
    /// Window in which a second click on rotate or clear counts as the confirmation; after it the
    /// button returns to its normal label and the next click only arms again.
    /// </summary>
    private static readonly TimeSpan TwoStepConfirmDuration = TimeSpan.FromSeconds(3.5);
    /// <summary>
    /// Spacing between presence refreshes in RunPresencePollingLoopAsync, measured with
    /// _timeProvider so an injected provider controls it.
    /// </summary>
    private static readonly TimeSpan PresencePollInterval = TimeSpan.FromSeconds(20.0);

    private readonly IClientConfigStore _configStore;
    private readonly HostModeCoordinator _hostCoordinator;
    private readonly IElevationCoordinator _elevationCoordinator;
    /// <summary>
    /// Optional; when null, SaveUnattendedAndInstallAdminServiceAsync takes the elevated-dialog
    /// path even if this process is elevated.
    /// </summary>
    private readonly IServiceInstaller? _serviceInstaller;
    /// <summary>
    /// Called once per connect attempt for a fresh orchestrator; the attempt disposes it on failure
    /// or cancellation.
    /// </summary>
    private readonly Func<IClientSessionOrchestrator> _clientOrchestratorFactory;
    /// <summary>
    /// Gets the orchestrator, the self-connection policy and the attempt's token;
    /// ConnectToTargetAsync awaits it, so the attempt counts as in progress until this task
    /// completes.
    /// </summary>
    private readonly Func<IClientSessionOrchestrator, SelfConnectionPolicy, CancellationToken, Task> _openViewerWindowAsync;
    private readonly Action _openLocalElevatedServiceDialogAction;
    private readonly TimeProvider _timeProvider;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Default launches this executable through the runas verb; the app is shut down only when this
    /// reports a successful launch.
    /// </summary>
    private readonly Func<bool> _tryLaunchSelfAsAdminFunc;
    private readonly Action _shutdownCurrentAppAction;
    /// <summary>
    /// Token source of the attempt in progress, set by ConnectToTargetAsync and nulled in its
    /// finally block; cancelling it is how both the cancel button and the mid-knock switch stop an
    /// attempt.
    /// </summary>
    private CancellationTokenSource? _activeConnectCts;
    /// <summary>
    /// Task of the latest attempt started through ConnectWithTrackedTaskAsync;
    /// SwitchConnectingToPasswordAsync awaits it so the old attempt's cleanup finishes before the
    /// new one starts.
    /// </summary>
    private Task? _activeConnectTask;
    /// <summary>
    /// True only while SwitchConnectingToPasswordAsync waits for the attempt it cancelled, so that
    /// attempt's cancellation handler shows no cancel banner.
    /// </summary>
    private bool _suppressCancelBannerOnSwitch;
    /// <summary>
    /// Non-null while polling has been started and not stopped; the connect paths check it to
    /// decide whether to refresh presence after an attempt.
    /// </summary>
    private CancellationTokenSource? _presenceLoopCts;
    /// <summary>
    /// Cap on ids per status request: with 30 usable recent entries only the first 25 in list order
    /// are sent, and the other 5 show offline after each snapshot because they never enter the
    /// online set.
    /// </summary>
    private const int MaxPresenceIdsPerQuery = 25;
    /// <summary>
    /// Lets the status response bind regardless of the casing of JSON property names.
    /// </summary>
    private static readonly JsonSerializerOptions PresenceJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Shared by every instance that gets no HttpClient injected; pooled connections are recycled
    /// after two minutes, a TCP connect gives up after 4 s and a whole request after 5 s.
    /// </summary>
    private static readonly HttpClient SharedPresenceHttpClient = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2.0),
        ConnectTimeout = TimeSpan.FromSeconds(4.0)
    })
    {
        Timeout = TimeSpan.FromSeconds(5.0)
    };

    /// <summary>
    /// Token sources for the auto-reset delays; each is replaced on a new trigger and cancelled in
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _toastDismissCts;
    private CancellationTokenSource? _copyIdBadgeCts;
    private CancellationTokenSource? _copyPwdBadgeCts;
    private CancellationTokenSource? _confirmRotateCts;
    private CancellationTokenSource? _confirmClearUnattendedCts;

    /// <summary>
    /// Pending-connect state, written by ConnectToTargetAsync before the viewer opens and cleared
    /// in its finally block; a null target id means no attempt is pending.
    /// </summary>
    private string? _pendingConnectTargetId;
    private Uri? _pendingConnectServerUri;
    /// <summary>
    /// Null both when no attempt is pending and when the attempt started without a password, which
    /// IsAwaitingRemoteConsent relies on.
    /// </summary>
    private string? _pendingConnectPasswordSnapshot;
    private bool _pendingRememberPasswordSnapshot;

    /// <summary>
    /// Rebuilt in full by ReloadRecentSessions; presence updates only flip IsOnline on the existing
    /// items.
    /// </summary>
    public ObservableCollection<RecentSessionItemViewModel> RecentSessions { get; } = [];

    /// <summary>
    /// Raised after a recent entry is picked, and for the prompt each time it opens or rejects an
    /// empty password, so the view can move keyboard focus.
    /// </summary>
    public event EventHandler? RequestFocusTargetPassword;
    public event EventHandler? RequestFocusPromptPassword;

    public MainWindowViewModel(
        IClientConfigStore configStore,
        HostModeCoordinator hostCoordinator,
        IElevationCoordinator elevationCoordinator,
        Func<IClientSessionOrchestrator> clientOrchestratorFactory,
        Func<IClientSessionOrchestrator, SelfConnectionPolicy, CancellationToken, Task> openViewerWindowAsync,
        Action openLocalElevatedServiceDialogAction,
        TimeProvider? timeProvider = null,
        HttpClient? httpClient = null,
        Func<bool>? tryLaunchSelfAsAdminOverride = null,
        Action? shutdownCurrentAppAction = null,
        IServiceInstaller? serviceInstaller = null)
    {
        // Only the required collaborators are checked; the last five parameters are optional and
        // get defaults below.
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(hostCoordinator);
        ArgumentNullException.ThrowIfNull(elevationCoordinator);
        ArgumentNullException.ThrowIfNull(clientOrchestratorFactory);
        ArgumentNullException.ThrowIfNull(openViewerWindowAsync);
        ArgumentNullException.ThrowIfNull(openLocalElevatedServiceDialogAction);

        _configStore = configStore;
        _hostCoordinator = hostCoordinator;
        _elevationCoordinator = elevationCoordinator;
        _serviceInstaller = serviceInstaller;
        _clientOrchestratorFactory = clientOrchestratorFactory;
        _openViewerWindowAsync = openViewerWindowAsync;
        _openLocalElevatedServiceDialogAction = openLocalElevatedServiceDialogAction;
        // The injected clock drives every delay and the polling timer; the system clock is the
        // default.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Falls back to the static shared client set up above.
        _httpClient = httpClient ?? SharedPresenceHttpClient;
        _tryLaunchSelfAsAdminFunc = tryLaunchSelfAsAdminOverride ?? DefaultTryLaunchSelfAsAdmin;
        // The default shutdown goes through the current WPF Application and does nothing when
        // there is none.
        _shutdownCurrentAppAction = shutdownCurrentAppAction ?? (() => System.Windows.Application.Current?.Shutdown());

        // Assigned to the field rather than the property, so no change notification is raised
        // before the commands exist.
        _serverUrlInput = _hostCoordinator.EffectiveServerUrl;

        // Commands must be built before anything sets properties such as TargetDeviceIdInput or
        // IsConnecting, because those setters call NotifyCanExecuteChanged on them.
        CopyDeviceIdCommand = new RelayCommand(CopyDeviceId);
        CopyTempPasswordCommand = new RelayCommand(CopyTemporaryPassword);
        ToggleTempPasswordVisibilityCommand = new RelayCommand(() => IsTempPasswordVisible = !IsTempPasswordVisible);
        RotateTempPasswordCommand = new AsyncRelayCommand(HandleRotateTemporaryPasswordClickAsync);
        ToggleServerEditorCommand = new RelayCommand(ToggleServerEditor);
        CloseServerEditorCommand = new RelayCommand(CloseServerEditor);
        RetryServerConnectionCommand = new AsyncRelayCommand(RetryServerConnectionAsync);
        ApplyServerUrlCommand = new AsyncRelayCommand(ApplyServerUrlAsync);
        ToggleAdvancedAccessCommand = new RelayCommand(() => IsAdvancedAccessExpanded = !IsAdvancedAccessExpanded);
        ToggleUnattendedEditorCommand = new RelayCommand(OpenOrToggleUnattendedEditor);
        CancelUnattendedEditorCommand = new RelayCommand(CancelUnattendedEditor);
        ToggleUnattendedPasswordRevealCommand = new RelayCommand(() => IsUnattendedPasswordRevealed = !IsUnattendedPasswordRevealed);
        SavePortableUnattendedPasswordCommand = new RelayCommand(SavePortableUnattendedPassword);
        SaveAndInstallAdminServiceCommand = new AsyncRelayCommand(SaveUnattendedAndInstallAdminServiceAsync);
        ClearPortableUnattendedPasswordCommand = new RelayCommand(HandleClearPortableUnattendedClick);
        OpenServiceSettingsCommand = new AsyncRelayCommand(() => OpenServiceSettingsWithUacIfNeededAsync(false));
        // This command and the connect and switch commands carry CanExecute predicates; the code
        // that changes a predicate's inputs raises NotifyCanExecuteChanged on them.
        RestartPortableAsAdminCommand = new RelayCommand(RestartPortableAsAdmin, () => CanRestartPortableAsAdmin);
        // Uses CancellationToken.None, so a disconnect, once started, cannot be cancelled from
        // this view model.
        DisconnectInboundSessionCommand = new AsyncRelayCommand(() => _hostCoordinator.DisconnectActiveInboundSessionAsync(CancellationToken.None));
        ConnectRemoteCommand = new AsyncRelayCommand(ConnectWithTrackedTaskAsync, () => CanConnectRemote);
        CancelConnectCommand = new RelayCommand(CancelPendingConnection, () => _isConnecting);
        SwitchConnectingToPasswordCommand = new AsyncRelayCommand(SwitchConnectingToPasswordAsync, () => CanSwitchConnectingToPassword);
        ConfirmPasswordConnectCommand = new AsyncRelayCommand(ConfirmPasswordConnectAsync);
        ConnectWithoutPasswordCommand = new AsyncRelayCommand(ConnectWithoutPasswordAsync);
        CancelPasswordPromptCommand = new RelayCommand(ClosePasswordPrompt);
        RefreshPresenceCommand = new AsyncRelayCommand(() => RefreshRecentHostsPresenceAsync());

        // Coordinator changes are routed through DispatchToUi before RefreshBoundProperties runs.
        _hostCoordinator.StateChanged += (_, _) => DispatchToUi(RefreshBoundProperties);
        // Fills RecentSessions before the first binding; no item is online yet because the
        // presence set starts empty.
        ReloadRecentSessions();
    }

    /// <summary>
    /// Read from the coordinator on each get, like most host-derived properties here;
    /// RefreshBoundProperties raises the change.
    /// </summary>
    public string FormattedDeviceId => _hostCoordinator.FormattedEffectiveDeviceId;

    /// <summary>
    /// While hidden, a fixed six-dot mask is shown whatever the real password's length.
    /// </summary>
    public string TemporaryPasswordDisplay =>
        _isTempPasswordVisible ? _hostCoordinator.EffectiveTemporaryPassword : "••••••";

    private bool _isTempPasswordVisible;
    public bool IsTempPasswordVisible
    {
        get => _isTempPasswordVisible;
        set
        {
            // Both dependent texts are raised only when the flag actually changed.
            if (SetProperty(ref _isTempPasswordVisible, value))
            {
                OnPropertyChanged(nameof(TemporaryPasswordDisplay));
                OnPropertyChanged(nameof(TempPasswordVisibilityButtonText));
            }
        }
    }

    public string TempPasswordVisibilityButtonText =>
        _isTempPasswordVisible ? "Ẩn" : "Hiện";

    /// <summary>
    /// Set and reset by TriggerCopyIdBadgeAsync, which raises CopyIdButtonText itself because this
    /// field has no property setter.
    /// </summary>
    private bool _isDeviceIdCopiedFeedback;
    public string CopyIdButtonText =>
        _isDeviceIdCopiedFeedback ? "✓ Đã chép" : "Sao chép ID";

    private bool _isTempPwdCopiedFeedback;
    public string CopyTempPasswordButtonText =>
        _isTempPwdCopiedFeedback ? "✓ Đã chép" : "Sao chép";

    /// <summary>
    /// Arms the two-step rotate: HandleRotateTemporaryPasswordClickAsync sets it, and
    /// AutoResetRotateConfirmationAsync clears it after TwoStepConfirmDuration.
    /// </summary>
    private bool _isConfirmingTempRotate;
    public string RotateTempPasswordButtonText =>
        _isConfirmingTempRotate ? "Xác nhận đổi?" : "Đổi mới";

    /// <summary>
    /// Same two-step pattern for clearing the unattended password, reset by
    /// AutoResetClearUnattendedConfirmationAsync.
    /// </summary>
    private bool _isConfirmingClearUnattended;
    public string ClearUnattendedButtonText =>
        _isConfirmingClearUnattended ? "Xác nhận xóa?" : "Xóa mật khẩu";

    public bool IsServerOnline => _hostCoordinator.IsHostConnectedToServer;

    public bool ShowServerOfflineControls => !_hostCoordinator.IsHostConnectedToServer;

    /// <summary>
    /// Dims the local id and password while the host is not connected to the server.
    /// </summary>
    public double LocalCredentialsOpacity =>
        _hostCoordinator.IsHostConnectedToServer ? 1.0 : 0.68;

    public string ServerStatusPillText
    {
        get
        {
            if (_hostCoordinator.IsHostConnectedToServer)
            {
                return "Đã kết nối máy chủ";
            }

            // Keep the generic placeholder only until a connection error has been recorded.
            return string.IsNullOrWhiteSpace(_hostCoordinator.HostConnectionError)
                ? "Đang kết nối máy chủ..."
                : "Chưa kết nối máy chủ";
        }
    }

    /// <summary>
    /// Falls back to a generic connecting text when the coordinator has no localized error.
    /// </summary>
    public string ServerConnectionStatusText =>
        _hostCoordinator.IsHostConnectedToServer
            ? "Đã kết nối máy chủ điều phối — Sẵn sàng nhận kết nối"
            : (_hostCoordinator.LocalizedHostConnectionError ?? "Đang kết nối tới máy chủ điều phối...");

    public string ServerDiagnosticTooltip =>
        _hostCoordinator.IsHostConnectedToServer
            ? "Đã kết nối máy chủ điều phối • Nhấn để kiểm tra lại"
            : ServerConnectionStatusText.Replace("wss://", string.Empty, StringComparison.OrdinalIgnoreCase)
                                        .Replace("ws://", string.Empty, StringComparison.OrdinalIgnoreCase) +
              " • Nhấn để thử kết nối lại";

    private bool _isServerEditorOpen;
    public bool IsServerEditorOpen
    {
        get => _isServerEditorOpen;
        set
        {
            // Opening reloads the input from the effective URL and drops any edit left from an
            // earlier session; closing through this setter keeps the text, so CloseServerEditor
            // resets it first.
            if (SetProperty(ref _isServerEditorOpen, value) && value)
            {
                ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
            }
        }
    }

    public bool IsServiceBackendActive => _hostCoordinator.IsServiceBackendActive;

    /// <summary>
    /// True for every state other than NotInstalled, the start and stop pending states included.
    /// </summary>
    public bool IsServiceInstalled => _hostCoordinator.ServiceInstallState != ServiceInstallState.NotInstalled;

    public bool ShowOneClickAdminServiceSetup => !_hostCoordinator.IsServiceBackendActive;

    /// <summary>
    /// In service mode a non-elevated process must go through the UAC dialog;
    /// SavePortableUnattendedPassword, HandleClearPortableUnattendedClick and ApplyServerUrlAsync
    /// all check this first.
    /// </summary>
    public bool RequiresUacUnlockForServiceSettings =>
        _hostCoordinator.IsServiceBackendActive && !_elevationCoordinator.IsCurrentProcessElevated;

    public bool CanEditPortableSettingsDirectly => !RequiresUacUnlockForServiceSettings;

    /// <summary>
    /// Predicate of RestartPortableAsAdminCommand, rechecked inside RestartPortableAsAdmin: true
    /// only in portable mode from a Standard-privilege process.
    /// </summary>
    public bool CanRestartPortableAsAdmin =>
        !_hostCoordinator.IsServiceBackendActive
        && _hostCoordinator.CurrentProcessPrivilege == PrivilegeLevel.Standard;

    /// <summary>
    /// Writes straight to the config store with no backing field; it raises itself and
    /// AdvancedAccessSummaryText only when the stored value differs.
    /// </summary>
    public bool UnattendedAutoElevateAdmin
    {
        get => _configStore.UnattendedAutoElevateAdmin;
        set
        {
            if (_configStore.UnattendedAutoElevateAdmin != value)
            {
                _configStore.SetUnattendedAutoElevateAdmin(value);
                OnPropertyChanged(nameof(UnattendedAutoElevateAdmin));
                OnPropertyChanged(nameof(AdvancedAccessSummaryText));
            }
        }
    }

    /// <summary>
    /// Service mode takes precedence over process privilege; otherwise Admin and System get their
    /// own labels and any other level gets the run-now label.
    /// </summary>
    public string RuntimeModeBadgeText
    {
        get
        {
            if (_hostCoordinator.IsServiceBackendActive)
            {
                return "Dịch vụ chạy nền";
            }

            return _hostCoordinator.CurrentProcessPrivilege switch
            {
                PrivilegeLevel.Admin => "Quyền Quản trị viên",
                PrivilegeLevel.System => "Quyền Hệ thống",
                _ => "Chế độ chạy ngay"
            };
        }
    }

    private bool _isAdvancedAccessExpanded;
    public bool IsAdvancedAccessExpanded
    {
        get => _isAdvancedAccessExpanded;
        set
        {
            if (SetProperty(ref _isAdvancedAccessExpanded, value))
            {
                OnPropertyChanged(nameof(AdvancedAccessToggleText));
            }
        }
    }

    public string AdvancedAccessToggleText =>
        _isAdvancedAccessExpanded ? "Thu gọn ▴" : "Thiết lập ▸";

    public string AdvancedAccessSummaryText
    {
        get
        {
            string passwordStatus = HasUnattendedPassword ? "Mật khẩu cố định: Đã bật" : "Mật khẩu cố định: Chưa đặt";
            // Only Running and NotInstalled are named; Stopped and both pending states get the
            // installed label.
            string serviceStatus = _hostCoordinator.ServiceInstallState switch
            {
                ServiceInstallState.Running => "Dịch vụ nền: Đang chạy",
                ServiceInstallState.NotInstalled => "Dịch vụ nền: Chưa cài",
                _ => "Dịch vụ nền: Đã cài"
            };

            return $"{passwordStatus}  •  {serviceStatus}";
        }
    }

    public string ServiceInstallStatusText
    {
        get
        {
            // NotInstalled has no arm of its own and, like any unnamed state, gets the default
            // text.
            return _hostCoordinator.ServiceInstallState switch
            {
                ServiceInstallState.Running => "Đang chạy nền — Hỗ trợ điều khiển qua bảng UAC và màn hình khóa Windows",
                ServiceInstallState.Stopped => "Đã cài đặt trên máy nhưng hiện đang tạm dừng",
                ServiceInstallState.StartPending => "Đang khởi động dịch vụ chạy nền...",
                ServiceInstallState.StopPending => "Đang dừng dịch vụ chạy nền...",
                _ => "Chưa cài đặt — Bạn vẫn dùng ngay được mà không cần cài đặt"
            };
        }
    }

    public string ServiceActionButtonText =>
        _hostCoordinator.ServiceInstallState != ServiceInstallState.NotInstalled
            ? "Quản lý Dịch vụ & Mật khẩu SYSTEM (UAC)"
            : "Cài đặt Dịch vụ & Mật khẩu SYSTEM (UAC)";

    public bool HasUnattendedPassword => _hostCoordinator.EffectiveHasUnattendedPassword;

    /// <summary>
    /// True only when the service backend is active and an unattended password exists; either one
    /// alone gives false.
    /// </summary>
    public bool IsServiceAndUnattendedReady => IsServiceBackendActive && HasUnattendedPassword;

    public string UnattendedStatusText =>
        HasUnattendedPassword
            ? "Đã bật mật khẩu cố định để vào máy từ xa không cần người ngồi trực"
            : "Chưa đặt mật khẩu cố định";

    private bool _isUnattendedEditorOpen;
    public bool IsUnattendedEditorOpen
    {
        get => _isUnattendedEditorOpen;
        set => SetProperty(ref _isUnattendedEditorOpen, value);
    }

    private bool _isUnattendedPasswordRevealed;
    public bool IsUnattendedPasswordRevealed
    {
        get => _isUnattendedPasswordRevealed;
        set
        {
            if (SetProperty(ref _isUnattendedPasswordRevealed, value))
            {
                OnPropertyChanged(nameof(UnattendedRevealButtonText));
            }
        }
    }

    public string UnattendedRevealButtonText => _isUnattendedPasswordRevealed ? "Ẩn" : "Hiện";

    private string _newUnattendedPasswordInput = string.Empty;
    public string NewUnattendedPasswordInput
    {
        get => _newUnattendedPasswordInput;
        set => SetProperty(ref _newUnattendedPasswordInput, value);
    }

    private string _serverUrlInput;
    public string ServerUrlInput
    {
        get => _serverUrlInput;
        set => SetProperty(ref _serverUrlInput, value);
    }

    public bool HasActiveInboundSession => _hostCoordinator.ActiveInboundSession is not null;

    public string ActiveInboundSessionText
    {
        get
        {
            // Read once so the null check and the fields below use the same session object.
            var active = _hostCoordinator.ActiveInboundSession;
            if (active is null)
            {
                return string.Empty;
            }

            // A controller id that normalizes is shown formatted; otherwise the raw id is shown
            // unchanged.
            string controllerId = DeviceIdentityHelper.TryNormalizeDeviceId(active.ControllerDeviceId, out string cleanControllerId)
                ? DeviceIdentityHelper.FormatDeviceId(cleanControllerId)
                : active.ControllerDeviceId;

            string accessLevel = active.GrantedPrivilege switch
            {
                PrivilegeLevel.Admin => "Quản trị viên (Admin)",
                PrivilegeLevel.System => "Hệ thống (SYSTEM)",
                _ => "Quyền thường"
            };

            return $"Đang được điều khiển bởi {controllerId} ({active.ControllerDisplayName}) • {accessLevel}";
        }
    }

    private string _targetDeviceIdInput = string.Empty;
    public string TargetDeviceIdInput
    {
        get => _targetDeviceIdInput;
        set
        {
            // Input is reformatted on every set, so the stored text can differ from what the view
            // sent; dependents are raised only if the formatted text changed.
            string formatted = FormatPartialDeviceIdInput(value);
            if (SetProperty(ref _targetDeviceIdInput, formatted))
            {
                OnPropertyChanged(nameof(ShowTargetIdWatermark));
                OnPropertyChanged(nameof(HasValidTargetDeviceId));
                OnPropertyChanged(nameof(CanConnectRemote));
                OnPropertyChanged(nameof(IsSelfTargetEntered));

                // The loopback override applies only to a self target, so typing any other id
                // switches it off.
                if (!IsSelfTargetEntered)
                {
                    AllowLoopbackInputOverride = false;
                }

                // For a complete id with a saved non-empty password, the password is filled in and
                // remember is turned on; otherwise the typed password is left as it is.
                if (DeviceIdentityHelper.TryNormalizeDeviceId(formatted, out string cleanTarget) &&
                    _configStore.TryGetSavedTargetPassword(cleanTarget, out string? savedPassword) &&
                    !string.IsNullOrEmpty(savedPassword))
                {
                    TargetPasswordInput = savedPassword;
                    RememberTargetPassword = true;
                }

                ConnectRemoteCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool ShowTargetIdWatermark => string.IsNullOrEmpty(_targetDeviceIdInput);

    /// <summary>
    /// Valid means DeviceIdentityHelper can normalize the text; CanConnectRemote and the connect
    /// command depend on this.
    /// </summary>
    public bool HasValidTargetDeviceId =>
        DeviceIdentityHelper.TryNormalizeDeviceId(_targetDeviceIdInput, out _);

    public bool CanConnectRemote => !_isConnecting && HasValidTargetDeviceId;

    private string _targetPasswordInput = string.Empty;
    public string TargetPasswordInput
    {
        get => _targetPasswordInput;
        set
        {
            if (SetProperty(ref _targetPasswordInput, value))
            {
                OnPropertyChanged(nameof(ShowTargetPasswordWatermark));
            }
        }
    }

    public bool ShowTargetPasswordWatermark => string.IsNullOrEmpty(_targetPasswordInput);

    /// <summary>
    /// Starts true and is set back to true after a successful handshake and on each recent pick.
    /// </summary>
    private bool _rememberTargetPassword = true;
    public bool RememberTargetPassword
    {
        get => _rememberTargetPassword;
        set => SetProperty(ref _rememberTargetPassword, value);
    }

    /// <summary>
    /// True when the typed id matches either the config store's id or the coordinator's effective
    /// id.
    /// </summary>
    public bool IsSelfTargetEntered =>
        SelfConnectionGuard.IsSelfTarget(
            _targetDeviceIdInput,
            _configStore.DeviceId,
            _hostCoordinator.EffectiveDeviceId);

    /// <summary>
    /// Passed to SelfConnectionGuard.EvaluatePolicy; reset whenever the typed id stops being a self
    /// target.
    /// </summary>
    private bool _allowLoopbackInputOverride;
    public bool AllowLoopbackInputOverride
    {
        get => _allowLoopbackInputOverride;
        set => SetProperty(ref _allowLoopbackInputOverride, value);
    }

    private bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            // Raises every property and command predicate derived from the connecting flag, so the
            // connect, cancel and switch buttons update together.
            if (SetProperty(ref _isConnecting, value))
            {
                OnPropertyChanged(nameof(CanConnectRemote));
                OnPropertyChanged(nameof(IsAwaitingRemoteConsent));
                OnPropertyChanged(nameof(CanSwitchConnectingToPassword));
                ConnectRemoteCommand.NotifyCanExecuteChanged();
                CancelConnectCommand.NotifyCanExecuteChanged();
                SwitchConnectingToPasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>True while connecting but no password was supplied.</summary>
    public bool IsAwaitingRemoteConsent => _isConnecting && _pendingConnectPasswordSnapshot is null;

    /// <summary>True when a password has been typed while a passwordless attempt is awaiting consent.</summary>
    public bool CanSwitchConnectingToPassword =>
        IsAwaitingRemoteConsent && !string.IsNullOrEmpty(_midKnockPasswordInput);

    /// <summary>
    /// Password typed while a passwordless attempt waits; cleared when the switch uses it and in
    /// every attempt's finally block.
    /// </summary>
    private string _midKnockPasswordInput = string.Empty;
    public string MidKnockPasswordInput
    {
        get => _midKnockPasswordInput;
        set
        {
            if (SetProperty(ref _midKnockPasswordInput, value))
            {
                OnPropertyChanged(nameof(CanSwitchConnectingToPassword));
                SwitchConnectingToPasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Set only by OpenPasswordPromptForTarget and ClosePasswordPrompt.
    /// </summary>
    private bool _isConnectPasswordPromptOpen;
    public bool IsConnectPasswordPromptOpen
    {
        get => _isConnectPasswordPromptOpen;
        private set => SetProperty(ref _isConnectPasswordPromptOpen, value);
    }

    private string _promptTargetDeviceId = string.Empty;
    public string PromptTargetDeviceId
    {
        get => _promptTargetDeviceId;
        private set => SetProperty(ref _promptTargetDeviceId, value);
    }

    private string _promptTargetTitle = string.Empty;
    public string PromptTargetTitle
    {
        get => _promptTargetTitle;
        private set => SetProperty(ref _promptTargetTitle, value);
    }

    private string _promptPasswordInput = string.Empty;
    public string PromptPasswordInput
    {
        get => _promptPasswordInput;
        set => SetProperty(ref _promptPasswordInput, value);
    }

    /// <summary>
    /// Reset to true each time the prompt opens; ClosePasswordPrompt leaves it alone.
    /// </summary>
    private bool _promptRememberPassword = true;
    public bool PromptRememberPassword
    {
        get => _promptRememberPassword;
        set => SetProperty(ref _promptRememberPassword, value);
    }

    private string? _promptPasswordError;
    public string? PromptPasswordError
    {
        get => _promptPasswordError;
        private set
        {
            if (SetProperty(ref _promptPasswordError, value))
            {
                OnPropertyChanged(nameof(HasPromptPasswordError));
            }
        }
    }

    public bool HasPromptPasswordError => !string.IsNullOrWhiteSpace(_promptPasswordError);

    private string? _statusFeedbackMessage;
    public string? StatusFeedbackMessage
    {
        get => _statusFeedbackMessage;
        private set
        {
            if (SetProperty(ref _statusFeedbackMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusFeedback));
            }
        }
    }

    public bool HasStatusFeedback => !string.IsNullOrWhiteSpace(_statusFeedbackMessage);

    private string? _connectProgressMessage;
    public string? ConnectProgressMessage
    {
        get => _connectProgressMessage;
        private set
        {
            if (SetProperty(ref _connectProgressMessage, value))
            {
                OnPropertyChanged(nameof(HasConnectProgress));
            }
        }
    }

    public bool HasConnectProgress => !string.IsNullOrWhiteSpace(_connectProgressMessage);

    private string? _connectErrorMessage;
    /// <summary>User-facing banner text for a failed connection.</summary>
    public string? ConnectErrorMessage
    {
        get => _connectErrorMessage;
        private set
        {
            if (SetProperty(ref _connectErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasConnectError));
            }
        }
    }

    public bool HasConnectError => !string.IsNullOrWhiteSpace(_connectErrorMessage);

    private string? _connectErrorTechnicalDetail;
    /// <summary>Technical diagnostics behind the last failed connection, kept apart from the user banner.
    /// Cleared at the start of every attempt.</summary>
    public string? ConnectErrorTechnicalDetail
    {
        get => _connectErrorTechnicalDetail;
        private set => SetProperty(ref _connectErrorTechnicalDetail, value);
    }

    /// <summary>
    /// Raised by ReloadRecentSessions after it rebuilds the list.
    /// </summary>
    public bool HasRecentSessions => RecentSessions.Count > 0;

    public RelayCommand CopyDeviceIdCommand { get; }

    public RelayCommand CopyTempPasswordCommand { get; }

    public RelayCommand ToggleTempPasswordVisibilityCommand { get; }

    public AsyncRelayCommand RotateTempPasswordCommand { get; }

    public RelayCommand ToggleServerEditorCommand { get; }

    public RelayCommand CloseServerEditorCommand { get; }

    public AsyncRelayCommand RetryServerConnectionCommand { get; }

    public AsyncRelayCommand ApplyServerUrlCommand { get; }

    public RelayCommand ToggleAdvancedAccessCommand { get; }

    public RelayCommand ToggleUnattendedEditorCommand { get; }

    public RelayCommand CancelUnattendedEditorCommand { get; }

    public RelayCommand ToggleUnattendedPasswordRevealCommand { get; }

    public RelayCommand SavePortableUnattendedPasswordCommand { get; }

    public AsyncRelayCommand SaveAndInstallAdminServiceCommand { get; }

    public RelayCommand ClearPortableUnattendedPasswordCommand { get; }

    public AsyncRelayCommand OpenServiceSettingsCommand { get; }

    public RelayCommand RestartPortableAsAdminCommand { get; }

    public AsyncRelayCommand DisconnectInboundSessionCommand { get; }

    /// <summary>
    /// Its CanExecute is CanConnectRemote: no attempt in progress and a target id that normalizes.
    /// </summary>
    public AsyncRelayCommand ConnectRemoteCommand { get; }

    /// <summary>
    /// Enabled only while an attempt is in progress.
    /// </summary>
    public RelayCommand CancelConnectCommand { get; }

    /// <summary>Mid-knock escalation: aborts the in-flight passwordless connect and reconnects with the
    /// just-typed password. Only meaningful while IsAwaitingRemoteConsent.</summary>
    public AsyncRelayCommand SwitchConnectingToPasswordCommand { get; }

    public AsyncRelayCommand ConfirmPasswordConnectCommand { get; }

    public AsyncRelayCommand ConnectWithoutPasswordCommand { get; }

    public RelayCommand CancelPasswordPromptCommand { get; }

    /// <summary>Manual refresh of the recent hosts' online status.</summary>
    public AsyncRelayCommand RefreshPresenceCommand { get; }

    /// <summary>
    /// Stops any earlier loop first, so starting twice leaves a single loop; the loop's task is
    /// discarded and the loop ends on cancellation.
    /// </summary>
    public void StartPresencePolling()
    {
        StopPresencePolling();

        var loopCts = new CancellationTokenSource();
        _presenceLoopCts = loopCts;
        _ = RunPresencePollingLoopAsync(loopCts.Token);
    }

    /// <summary>
    /// Nulls _presenceLoopCts, which the connect paths then read as polling being off.
    /// </summary>
    public void StopPresencePolling() => CancelAndDispose(ref _presenceLoopCts);

    /// <summary>
    /// Best-effort single-shot snapshot of the recent hosts' presence; a failed request marks them all
    /// offline instead of surfacing an error banner, and a cancellation applies nothing.
    /// </summary>
    public async Task RefreshRecentHostsPresenceAsync(CancellationToken ct = default)
    {
        // Blank ids are skipped and do not count toward the 25-id cap.
        var ids = new List<string>();
        foreach (var item in RecentSessions)
        {
            if (string.IsNullOrWhiteSpace(item.NormalizedId))
            {
                continue;
            }

            if (ids.Count < MaxPresenceIdsPerQuery)
            {
                ids.Add(item.NormalizedId);
            }
        }

        // With no usable ids no request is made, and existing IsOnline flags are left untouched.
        if (ids.Count == 0)
        {
            return;
        }

        // Prefers the coordinator's effective server URL and falls back to the typed input; if
        // neither yields an HTTP base, nothing is requested or changed.
        if (!ServerUriHelper.TryDeriveHttpBaseUri(_hostCoordinator.EffectiveServerUrl, out Uri? baseUri) &&
            !ServerUriHelper.TryDeriveHttpBaseUri(_serverUrlInput, out baseUri))
        {
            return;
        }

        // The path is resolved against baseUri by the usual relative-URI rules, so whether the
        // base ends in a slash decides which of its path segments are kept.
        var requestUri = new Uri(baseUri, $"api/hosts/status?ids={string.Join(',', ids)}");

        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every update
            // below goes through DispatchToUi.
            using var response = await _httpClient.GetAsync(requestUri, ct).ConfigureAwait(false);
            // A non-success status counts as no data, and every recent host is shown offline.
            if (!response.IsSuccessStatusCode)
            {
                DispatchToUi(() => ApplyPresenceSnapshot(null));
                return;
            }

            await using Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // A null payload or a null Hosts member reaches ApplyPresenceSnapshot as null, which
            // also marks every host offline.
            HostsPresenceStatusResponse? payload = await JsonSerializer.DeserializeAsync<HostsPresenceStatusResponse>(
                body,
                PresenceJsonOptions,
                ct).ConfigureAwait(false);

            DispatchToUi(() => ApplyPresenceSnapshot(payload?.Hosts));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // shutdown / poll cancellation — nothing to apply
        }
        catch
        {
            // Any other failure lands here, including the shared client's 5 s timeout: it surfaces
            // as a cancellation while ct is not cancelled, so the filter above does not catch it.
            DispatchToUi(() => ApplyPresenceSnapshot(null));
        }
    }

    /// <summary>
    /// The computed properties have no backing fields, so this raises each of them by name; a new
    /// coordinator-derived property must be added here or its binding goes stale.
    /// </summary>
    public void RefreshBoundProperties()
    {
        OnPropertyChanged(nameof(FormattedDeviceId));
        OnPropertyChanged(nameof(TemporaryPasswordDisplay));
        OnPropertyChanged(nameof(IsServerOnline));
        OnPropertyChanged(nameof(ShowServerOfflineControls));
        OnPropertyChanged(nameof(LocalCredentialsOpacity));
        OnPropertyChanged(nameof(ServerStatusPillText));
        OnPropertyChanged(nameof(ServerConnectionStatusText));
        OnPropertyChanged(nameof(ServerDiagnosticTooltip));
        OnPropertyChanged(nameof(IsServiceBackendActive));
        OnPropertyChanged(nameof(IsServiceInstalled));
        OnPropertyChanged(nameof(ShowOneClickAdminServiceSetup));
        OnPropertyChanged(nameof(RequiresUacUnlockForServiceSettings));
        OnPropertyChanged(nameof(CanEditPortableSettingsDirectly));
        OnPropertyChanged(nameof(CanRestartPortableAsAdmin));
        OnPropertyChanged(nameof(UnattendedAutoElevateAdmin));
        OnPropertyChanged(nameof(RuntimeModeBadgeText));
        // The restart command's predicate reads coordinator state, so its CanExecute is
        // re-evaluated together with the properties.
        RestartPortableAsAdminCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(AdvancedAccessSummaryText));
        OnPropertyChanged(nameof(ServiceInstallStatusText));
        OnPropertyChanged(nameof(ServiceActionButtonText));
        OnPropertyChanged(nameof(HasUnattendedPassword));
        OnPropertyChanged(nameof(IsServiceAndUnattendedReady));
        OnPropertyChanged(nameof(UnattendedStatusText));
        OnPropertyChanged(nameof(HasActiveInboundSession));
        OnPropertyChanged(nameof(ActiveInboundSessionText));
        OnPropertyChanged(nameof(IsSelfTargetEntered));

        // Refills the server URL input only when it is blank, no attempt is running and the editor
        // is closed, so a user's edit is never overwritten.
        if (!_isConnecting && !_isServerEditorOpen && string.IsNullOrWhiteSpace(_serverUrlInput))
        {
            ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
        }
    }

    private async Task RunPresencePollingLoopAsync(CancellationToken ct)
    {
        // One refresh runs immediately, then one every 20 seconds. A refresh that outlasts the
        // interval delays the next tick instead of overlapping it. The loop resumes on the
        // starting (UI) thread, which owns the RecentSessions each refresh enumerates.
        await RefreshRecentHostsPresenceAsync(ct).ConfigureAwait(true);

        // The timer runs on _timeProvider and is disposed when the loop exits.
        using var timer = new PeriodicTimer(PresencePollInterval, _timeProvider);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(true))
            {
                await RefreshRecentHostsPresenceAsync(ct).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
    }

    /// <summary>
    /// Rebuilds the online set from scratch, so any id absent from the snapshot goes offline; a
    /// null snapshot marks all offline.
    /// </summary>
    private void ApplyPresenceSnapshot(Dictionary<string, HostPresenceStatusItem>? hosts)
    {
        _onlineRecentHostIds.Clear();
        if (hosts is not null)
        {
            foreach ((string rawId, HostPresenceStatusItem status) in hosts)
            {
                // Keys are normalized before matching, so a formatted key still matches an item's
                // NormalizedId; keys that fail to normalize are dropped.
                if (status.Online &&
                    DeviceIdentityHelper.TryNormalizeDeviceId(rawId, out string cleanId))
                {
                    _onlineRecentHostIds.Add(cleanId);
                }
            }
        }

        // Worked case: for items A and B, with a snapshot saying A online and B offline, A gets
        // IsOnline true and B false, and an item missing from the response also gets false.
        foreach (var item in RecentSessions)
        {
            item.IsOnline = _onlineRecentHostIds.Contains(item.NormalizedId);
        }
    }

    private void ToggleServerEditor()
    {
        IsServerEditorOpen = !IsServerEditorOpen;
    }

    /// <summary>
    /// Discards unapplied edits before closing, because the setter keeps the text on close.
    /// </summary>
    private void CloseServerEditor()
    {
        ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
        IsServerEditorOpen = false;
    }

    private async Task RetryServerConnectionAsync()
    {
        // Shown before the retry; success posts no new toast, so this one times out on its own.
        ShowTransientFeedback("Đang thử kết nối lại tới Máy chủ Relay...");

        try
        {
            await _hostCoordinator.RetryConnectionNowAsync().ConfigureAwait(true);
            // Properties are refreshed here as well as on StateChanged, and presence is queried
            // again against the possibly changed connection.
            RefreshBoundProperties();
            _ = RefreshRecentHostsPresenceAsync();
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Đã xảy ra lỗi không mong muốn. Vui lòng thử lại."));
        }
    }

    private void CopyDeviceId()
    {
        // Copies the formatted id as displayed; clipboard failures are ignored, and the badge and
        // toast still show.
        TryCopyToClipboard(FormattedDeviceId);
        _ = TriggerCopyIdBadgeAsync();
        ShowTransientFeedback("Đã sao chép ID máy này vào Clipboard.");
    }

    private void CopyTemporaryPassword()
    {
        TryCopyToClipboard(_hostCoordinator.EffectiveTemporaryPassword);
        _ = TriggerCopyPwdBadgeAsync();
        ShowTransientFeedback("Đã sao chép mật khẩu tạm thời vào Clipboard.");
    }

    /// <summary>
    /// The first click only arms the confirmation and starts its reset timer; a second click within
    /// TwoStepConfirmDuration rotates the password.
    /// </summary>
    private async Task HandleRotateTemporaryPasswordClickAsync()
    {
        if (!_isConfirmingTempRotate)
        {
            _isConfirmingTempRotate = true;
            OnPropertyChanged(nameof(RotateTempPasswordButtonText));
            _ = AutoResetRotateConfirmationAsync();
            return;
        }

        // The reset timer is cancelled before disarming, so its callback cannot flip the state
        // during the rotation.
        CancelAndDispose(ref _confirmRotateCts);
        _isConfirmingTempRotate = false;
        OnPropertyChanged(nameof(RotateTempPasswordButtonText));

        try
        {
            await _hostCoordinator.RotateTemporaryPasswordAsync().ConfigureAwait(true);
            // TemporaryPasswordDisplay reads the new password from the coordinator, so only the
            // notification is needed.
            OnPropertyChanged(nameof(TemporaryPasswordDisplay));
            ShowTransientFeedback("Đã tạo mật khẩu phiên tạm thời mới.");
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Không thể đổi mật khẩu phiên tạm thời."));
        }
    }

    /// <summary>
    /// Closing by toggle wipes the draft and hides it again, as CancelUnattendedEditor does.
    /// </summary>
    private void OpenOrToggleUnattendedEditor()
    {
        IsUnattendedEditorOpen = !IsUnattendedEditorOpen;
        if (!IsUnattendedEditorOpen)
        {
            NewUnattendedPasswordInput = string.Empty;
            IsUnattendedPasswordRevealed = false;
        }
    }

    private void CancelUnattendedEditor()
    {
        NewUnattendedPasswordInput = string.Empty;
        IsUnattendedPasswordRevealed = false;
        IsUnattendedEditorOpen = false;
    }

    private void SavePortableUnattendedPassword()
    {
        // In service mode without elevation the change has to go through the elevated dialog; the
        // typed draft stays in the editor.
        if (RequiresUacUnlockForServiceSettings)
        {
            _ = OpenServiceSettingsWithUacIfNeededAsync(false);
            return;
        }

        // Length is counted on the raw text, spaces included: six spaces fail the whitespace
        // check, but three letters plus three spaces pass.
        if (string.IsNullOrWhiteSpace(_newUnattendedPasswordInput) || _newUnattendedPasswordInput.Length < 6)
        {
            ShowTransientFeedback("Mật khẩu cố định phải có ít nhất 6 ký tự.");
            return;
        }

        // Saved exactly as typed, without trimming; then the draft is wiped and the editor closed.
        _configStore.SetUnattendedPassword(_newUnattendedPasswordInput);
        NewUnattendedPasswordInput = string.Empty;
        IsUnattendedPasswordRevealed = false;
        IsUnattendedEditorOpen = false;
        RefreshBoundProperties();
        ShowTransientFeedback("Đã lưu mật khẩu cố định an toàn trên máy này.");
    }

    private async Task SaveUnattendedAndInstallAdminServiceAsync()
    {
        // Three cases: a typed draft is trimmed, checked and saved; no draft and no stored
        // password reopens the editor; no draft with a stored password keeps the stored one.
        if (!string.IsNullOrWhiteSpace(_newUnattendedPasswordInput))
        {
            string trimmedInput = _newUnattendedPasswordInput.Trim();
            // Checked after trimming, so three letters with spaces around them count as three
            // characters and are rejected.
            if (trimmedInput.Length < 6)
            {
                // Expand & keep editor open exactly like the "no-password-typed-at-all" branch below,
                // so the error has a visible input to correct.
                IsAdvancedAccessExpanded = true;
                IsUnattendedEditorOpen = true;
                ShowTransientFeedback("Mật khẩu cố định phải có ít nhất 6 ký tự trước khi cài Dịch vụ Admin nền.");
                return;
            }

            // Saved before any install attempt, so the password stays set even if the install
            // below fails.
            _configStore.SetUnattendedPassword(trimmedInput);
            NewUnattendedPasswordInput = string.Empty;
            IsUnattendedPasswordRevealed = false;
            IsUnattendedEditorOpen = false;
        }
        else if (!_configStore.HasUnattendedPassword)
        {
            IsAdvancedAccessExpanded = true;
            IsUnattendedEditorOpen = true;
            ShowTransientFeedback("Vui lòng nhập mật khẩu cố định (tối thiểu 6 ký tự) rồi bấm lại Lưu & Cài Dịch vụ Admin nền.");
            return;
        }

        try
        {
            // Installs in-process only when already elevated and an installer was supplied;
            // otherwise the elevated dialog installs with autoInstallAndClose and does its own
            // refresh and feedback, which is why that branch returns early.
            if (_elevationCoordinator.IsCurrentProcessElevated && _serviceInstaller is not null)
            {
                // The seed is read from the config store after the save above, so it reflects the
                // store's state including any password just saved.
                var seed = new ServiceInstallSeed(
                    _configStore.DeviceId,
                    _configStore.GetDeviceSecret(),
                    _configStore.ServerUrl,
                    _configStore.GetUnattendedPasswordVerifierHex());

                // CancellationToken.None: once started, the install is not tied to any UI
                // cancellation.
                await _serviceInstaller.InstallAndStartAsync(seed, CancellationToken.None).ConfigureAwait(true);
            }
            else
            {
                await OpenServiceSettingsWithUacIfNeededAsync(true).ConfigureAwait(true);
                return;
            }

            // Same tail as OpenServiceSettingsWithUacIfNeededAsync: reload coordinator state,
            // resync the URL input, then refresh bindings and presence.
            await _hostCoordinator.RefreshAfterServiceConfigurationAsync().ConfigureAwait(true);
            ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
            RefreshBoundProperties();
            _ = RefreshRecentHostsPresenceAsync();
            ShowTransientFeedback("Đã lưu mật khẩu cố định và kích hoạt Dịch vụ Admin nền (SYSTEM — 0-click từ xa).");
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Không thể cài đặt Dịch vụ Admin nền."));
        }
    }

    private void HandleClearPortableUnattendedClick()
    {
        if (RequiresUacUnlockForServiceSettings)
        {
            _ = OpenServiceSettingsWithUacIfNeededAsync(false);
            return;
        }

        // Two-step like rotate: the first click arms for TwoStepConfirmDuration, and a second
        // click within that window clears the password.
        if (!_isConfirmingClearUnattended)
        {
            _isConfirmingClearUnattended = true;
            OnPropertyChanged(nameof(ClearUnattendedButtonText));
            _ = AutoResetClearUnattendedConfirmationAsync();
            return;
        }

        CancelAndDispose(ref _confirmClearUnattendedCts);
        _isConfirmingClearUnattended = false;
        OnPropertyChanged(nameof(ClearUnattendedButtonText));

        // Passing null removes the stored unattended password.
        _configStore.SetUnattendedPassword(null);
        NewUnattendedPasswordInput = string.Empty;
        IsUnattendedPasswordRevealed = false;
        IsUnattendedEditorOpen = false;
        RefreshBoundProperties();
        ShowTransientFeedback("Đã xóa mật khẩu cố định.");
    }

    private async Task ApplyServerUrlAsync()
    {
        // Service mode without elevation goes through the elevated dialog instead of changing the
        // URL here.
        if (RequiresUacUnlockForServiceSettings)
        {
            await OpenServiceSettingsWithUacIfNeededAsync(false).ConfigureAwait(true);
            return;
        }

        try
        {
            // Sends the raw input, then reads the effective URL back so the box shows what the
            // coordinator kept; on failure the editor stays open with the typed text.
            await _hostCoordinator.ApplyPortableServerUrlAndRestartAsync(_serverUrlInput).ConfigureAwait(true);
            ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
            IsServerEditorOpen = false;
            RefreshBoundProperties();
            _ = RefreshRecentHostsPresenceAsync();
            ShowTransientFeedback("Đã cập nhật địa chỉ Máy chủ Relay và kết nối lại.");
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Địa chỉ Máy chủ Relay không hợp lệ (ví dụ: wss://ten-mien.com/ws)."));
        }
    }

    private void RestartPortableAsAdmin()
    {
        // Checked again because the method can be reached without going through the command's
        // CanExecute.
        if (!CanRestartPortableAsAdmin)
        {
            return;
        }

        try
        {
            // Shuts down only after a launch is reported; a false return means no process was
            // started and this instance keeps running.
            if (_tryLaunchSelfAsAdminFunc())
            {
                _shutdownCurrentAppAction();
            }
            else
            {
                ShowTransientFeedback("Đã hủy hộp thoại cấp quyền Quản trị viên (UAC) — tiếp tục chạy ở quyền thường.");
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == UserFacingErrorFormatter.Win32ErrorCancelled)
        {
            // Declining the UAC prompt surfaces as a Win32Exception with the cancelled error code
            // and gets the same message as a false return.
            ShowTransientFeedback("Đã hủy hộp thoại cấp quyền Quản trị viên (UAC) — tiếp tục chạy ở quyền thường.");
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Không thể khởi chạy lại ứng dụng với quyền Quản trị viên (Admin)."));
        }
    }

    private static bool DefaultTryLaunchSelfAsAdmin()
    {
        // Without a resolvable executable path there is nothing to relaunch.
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return false;
        }

        // Shell execute with the runas verb asks Windows to start the executable elevated, which
        // brings up the UAC prompt.
        var startInfo = new ProcessStartInfo(processPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };

        using Process? launched = Process.Start(startInfo);
        // Only the Process handle is disposed here; the launched process keeps running.
        return launched is not null;
    }

    /// <summary>
    /// Elevated: opens the in-process dialog. Not elevated: runs the elevated dialog with the
    /// config file path, and a null exit code is taken as UAC being declined, while any non-null
    /// code, zero or not, goes on to the refresh.
    /// </summary>
    private async Task OpenServiceSettingsWithUacIfNeededAsync(bool autoInstallAndClose)
    {
        try
        {
            if (_elevationCoordinator.IsCurrentProcessElevated)
            {
                _openLocalElevatedServiceDialogAction();
            }
            else
            {
                int? exitCode = await _elevationCoordinator
                    .RunElevatedServiceConfigDialogAsync(
                        new ServiceConfigLaunchOptions(_configStore.ConfigFilePath, autoInstallAndClose),
                        CancellationToken.None)
                    .ConfigureAwait(true);
                if (!exitCode.HasValue)
                {
                    ShowTransientFeedback("Đã hủy hộp thoại cấp quyền Quản trị viên (UAC).");
                    return;
                }
            }

            // Reloads coordinator state after either dialog, because the service configuration may
            // have changed outside this process.
            await _hostCoordinator.RefreshAfterServiceConfigurationAsync().ConfigureAwait(true);
            ServerUrlInput = _hostCoordinator.EffectiveServerUrl;
            RefreshBoundProperties();
            _ = RefreshRecentHostsPresenceAsync();
            // The message depends on whether the dialog was asked to install and close.
            ShowTransientFeedback(autoInstallAndClose
                ? "Đã lưu mật khẩu cố định và kích hoạt Dịch vụ Admin nền (SYSTEM — 0-click từ xa)."
                : "Đã đồng bộ cài đặt Dịch vụ chạy nền.");
        }
        catch (Exception ex)
        {
            ShowTransientFeedback(UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Không thể mở cài đặt dịch vụ chạy nền."));
        }
    }

    private Task ConnectWithTrackedTaskAsync()
    {
        // Covers both the banner's Connect button and the password prompt's confirm path, since
        // ConfirmPasswordConnectAsync/ConnectWithoutPasswordAsync both delegate here.
        Task task = ConnectToTargetAsync();
        // Stored after ConnectToTargetAsync has run up to its first await or early return, so for
        // a started attempt IsConnecting and the pending fields are already set.
        _activeConnectTask = task;
        return task;
    }

    private async Task ConnectToTargetAsync()
    {
        // Both error fields are cleared first, so a validation failure below replaces the previous
        // banner.
        ConnectErrorMessage = null;
        ConnectErrorTechnicalDetail = null;
        // Read before TargetDeviceIdInput is rewritten below, because that setter can load a saved
        // password; the attempt keeps what the boxes held when it started. An empty box means
        // passwordless.
        string? typedPassword = string.IsNullOrEmpty(_targetPasswordInput) ? null : _targetPasswordInput;
        bool rememberPassword = _rememberTargetPassword;

        // Validation failures return before any state is touched, so IsConnecting stays false and
        // no orchestrator is created.
        if (!DeviceIdentityHelper.TryNormalizeDeviceId(_targetDeviceIdInput, out string cleanTargetId))
        {
            ConnectErrorMessage = "Vui lòng nhập đủ ID đối tác gồm 9 chữ số (ví dụ: 123 456 789).";
            return;
        }

        string formattedTarget = DeviceIdentityHelper.FormatDeviceId(cleanTargetId);
        // Rewrites the box in its formatted form.
        TargetDeviceIdInput = formattedTarget;

        // Same fallback order as presence: the coordinator URL first, then the typed input, each
        // normalized to a WebSocket URI.
        if (!ServerUriHelper.TryNormalizeServerWebSocketUri(_hostCoordinator.EffectiveServerUrl, out Uri? serverUri) &&
            !ServerUriHelper.TryNormalizeServerWebSocketUri(_serverUrlInput, out serverUri))
        {
            ConnectErrorMessage = "Địa chỉ Máy chủ Relay không hợp lệ. Hãy mở mục Máy chủ trên thanh tiêu đề để kiểm tra.";
            return;
        }

        // Decided from the normalized id, both local ids and the loopback override, then passed to
        // the viewer delegate unchanged.
        SelfConnectionPolicy selfPolicy = SelfConnectionGuard.EvaluatePolicy(
            cleanTargetId,
            _configStore.DeviceId,
            _hostCoordinator.EffectiveDeviceId,
            _allowLoopbackInputOverride);

        // Pending-connect snapshot: remember exactly which target, server, password and remember setting
        // this attempt used, so the handshake runs with the same values.
        _pendingConnectTargetId = cleanTargetId;
        _pendingConnectServerUri = serverUri;
        _pendingConnectPasswordSnapshot = typedPassword;
        _pendingRememberPasswordSnapshot = rememberPassword;

        // Cancels itself after 50 seconds, so a target that never answers ends in the cancellation
        // branch; disposed when the method exits, after the finally block has nulled the field.
        using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(50.0));
        _activeConnectCts = connectCts;
        IsConnecting = true;
        // Raised again explicitly because the IsConnecting setter raises nothing when the flag did
        // not change.
        OnPropertyChanged(nameof(IsAwaitingRemoteConsent));
        OnPropertyChanged(nameof(CanSwitchConnectingToPassword));
        SwitchConnectingToPasswordCommand.NotifyCanExecuteChanged();
        // Wording varies by attempt shape: with a password typed the attempt verifies it, so only the
        // passwordless attempt actually waits on Chấp nhận.
        ConnectProgressMessage = typedPassword is null
            ? $"Đang chờ người dùng máy {formattedTarget} bấm Chấp nhận..."
            : $"Đang xác thực mật khẩu với máy {formattedTarget}...";

        // Created only after the in-progress state is set; owned by this attempt until failure or
        // cancellation disposes it.
        IClientSessionOrchestrator clientSession = _clientOrchestratorFactory();
        try
        {
            await clientSession.SetQualityPresetAsync(_configStore.PreferredQuality, connectCts.Token).ConfigureAwait(true);

            // The attempt lasts as long as this delegate's task; if it completes without an
            // exception, the attempt ends with no banner.
            await _openViewerWindowAsync(clientSession, selfPolicy, connectCts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A deliberate switch to a password suppresses the banner, while a user cancel or the
            // 50 s timeout shows it.
            if (!_suppressCancelBannerOnSwitch)
            {
                ConnectErrorMessage = "Đã hủy yêu cầu kết nối (hoặc quá thời gian chờ phản hồi).";
            }

            // Disposed after the banner decision; the orchestrator is not reused.
            await clientSession.DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Disposed first; its last error code and message are still read below.
            await clientSession.DisposeAsync().ConfigureAwait(true);

            // A wrong password is reported as Unauthorized: forget the saved password and ask again
            // instead of showing a generic error.
            if (clientSession.LastErrorCode == ConnectErrorCode.Unauthorized)
            {
                // The saved password is cleared and the list reloaded before the prompt opens, so
                // a later quick connect finds no saved password and prompts instead of retrying
                // the same one.
                _configStore.SetSavedTargetPassword(cleanTargetId, null);
                ReloadRecentSessions();
                OpenPasswordPromptForTarget(cleanTargetId, "Mật khẩu không đúng — vui lòng nhập lại mật khẩu của máy đối tác.");
                return;
            }

            // The technical detail and the user banner are set separately; the banner prefers the
            // orchestrator's last raw message, translated, and falls back to formatting the
            // exception.
            ConnectErrorTechnicalDetail = UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex);
            ConnectErrorMessage = !string.IsNullOrWhiteSpace(clientSession.LastErrorMessage)
                ? UserFacingErrorFormatter.TranslateRawMessage(clientSession.LastErrorMessage, fallbackVietnameseMessage: "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.")
                : UserFacingErrorFormatter.FormatException(ex, fallbackVietnameseMessage: "Đã xảy ra lỗi không mong muốn. Vui lòng thử lại.");
        }
        finally
        {
            // Runs on every outcome: clearing the pending fields lets IsAwaitingRemoteConsent and
            // the handshake fallbacks see no attempt, and nulling the token source makes cancel a
            // no-op after the attempt.
            _pendingConnectPasswordSnapshot = null;
            _pendingRememberPasswordSnapshot = false;
            _pendingConnectTargetId = null;
            _pendingConnectServerUri = null;
            _activeConnectCts = null;
            // Drop any half-typed escalation text whether this attempt succeeded, failed, or was
            // cancelled — never leak a stale mid-knock password draft into a later attempt.
            MidKnockPasswordInput = string.Empty;
            // Set after the pending fields are cleared, so the notifications it raises see the
            // final state.
            IsConnecting = false;
            ConnectProgressMessage = null;

            // Refresh presence after every attempt while the polling loop is running.
            if (_presenceLoopCts is not null)
            {
                _ = RefreshRecentHostsPresenceAsync();
            }
        }
    }

    /// <summary>Mid-knock escalation: abort the in-flight passwordless attempt and reconnect using the
    /// just-typed password. _suppressCancelBannerOnSwitch skips the usual "Đã hủy yêu cầu kết nối"
    /// banner for this deliberate switch.</summary>
    private async Task SwitchConnectingToPasswordAsync()
    {
        // Repeats the command's CanExecute check: it proceeds only for a passwordless attempt in
        // progress with a non-empty draft.
        if (!IsAwaitingRemoteConsent || string.IsNullOrEmpty(_midKnockPasswordInput))
        {
            return;
        }

        // The draft is taken and cleared before cancelling, so the old attempt's finally, which
        // also clears it, finds nothing left to lose.
        string newPassword = _midKnockPasswordInput;
        MidKnockPasswordInput = string.Empty;

        Task? previousTask = _activeConnectTask;
        // Set before Cancel so the old attempt's cancellation handler already sees it, and reset
        // only after that attempt has fully finished.
        _suppressCancelBannerOnSwitch = true;
        try
        {
            _activeConnectCts?.Cancel();
            if (previousTask is not null)
            {
                try
                {
                    // Awaiting lets the old attempt's finally reset IsConnecting and the pending
                    // fields before the new attempt starts.
                    await previousTask.ConfigureAwait(true);
                }
                catch
                {
                    // the cancelled attempt already handled its own exception in
                    // ConnectToTargetAsync's catch blocks — nothing extra to handle here
                }
            }
        }
        finally
        {
            _suppressCancelBannerOnSwitch = false;
        }

        // Only now does the new password go into the box, so the fresh attempt records it as a
        // password attempt.
        TargetPasswordInput = newPassword;
        await ConnectWithTrackedTaskAsync().ConfigureAwait(true);
    }

    /// <summary>Runs the outbound handshake for the current connect attempt, using the pending-connect
    /// snapshot when one exists, then records the session and the remembered password.</summary>
    public async Task ExecuteOutboundSessionHandshakeAsync(
        IClientSessionOrchestrator clientSession,
        SelfConnectionPolicy selfPolicy,
        Func<DecodedStagingFrame, CancellationToken, ValueTask> renderCallback,
        CancellationToken ct = default)
    {
        // Prefers the pending value; with no attempt pending it falls back to the current boxes.
        string cleanTargetId = _pendingConnectTargetId ?? DeviceIdentityHelper.NormalizeDeviceId(_targetDeviceIdInput);

        // Server order: the pending URI, then the coordinator URL, then the typed input.
        Uri? serverUri = _pendingConnectServerUri;
        if (serverUri is null &&
            !ServerUriHelper.TryNormalizeServerWebSocketUri(_hostCoordinator.EffectiveServerUrl, out serverUri))
        {
            ServerUriHelper.TryNormalizeServerWebSocketUri(_serverUrlInput, out serverUri);
        }

        string? passwordToUse = _pendingConnectPasswordSnapshot ?? (string.IsNullOrEmpty(_targetPasswordInput) ? null : _targetPasswordInput);
        // The pending remember flag counts only while an attempt is pending, which is detected by
        // the target id field rather than the flag, since false is a valid stored value.
        bool rememberPasswordToUse = _pendingConnectTargetId is not null ? _pendingRememberPasswordSnapshot : _rememberTargetPassword;

        await clientSession.ConnectAsync(
            serverUri!,
            _hostCoordinator.EffectiveDeviceId,
            Environment.MachineName,
            cleanTargetId,
            passwordToUse,
            selfPolicy.IsSelfConnection,
            selfPolicy.ForceViewOnly,
            renderCallback,
            ct).ConfigureAwait(true);

        // Recorded only after ConnectAsync returns, so a failed handshake leaves the recent list
        // unchanged.
        _configStore.RecordRecentSession(cleanTargetId, clientSession.RemoteHostDisplayName);

        // Remember with a password saves it, and not remembering erases any saved one; remembering
        // with no password leaves an existing saved password untouched.
        if (rememberPasswordToUse && !string.IsNullOrEmpty(passwordToUse))
        {
            _configStore.SetSavedTargetPassword(cleanTargetId, passwordToUse);
        }
        else if (!rememberPasswordToUse)
        {
            _configStore.SetSavedTargetPassword(cleanTargetId, null);
        }

        // After success the boxes are reset so the next target starts clean, and the list is
        // rebuilt to include this session.
        TargetPasswordInput = string.Empty;
        RememberTargetPassword = true;
        ReloadRecentSessions();
    }

    /// <summary>Snapshot of the in-flight connect attempt's own target + password, falling back to the
    /// current input values when no attempt is pending.</summary>
    public (string CleanTargetId, string? Password) GetPendingTargetCredentialsSnapshot()
    {
        // Same fallback as the handshake: pending values first, otherwise the boxes, where an
        // empty password box gives null.
        string cleanTargetId = _pendingConnectTargetId ?? DeviceIdentityHelper.NormalizeDeviceId(_targetDeviceIdInput);
        string? password = _pendingConnectPasswordSnapshot ?? (string.IsNullOrEmpty(_targetPasswordInput) ? null : _targetPasswordInput);
        return (cleanTargetId, password);
    }

    /// <summary>Variant of <see cref="ExecuteOutboundSessionHandshakeAsync"/> taking its credentials
    /// directly (see <see cref="GetPendingTargetCredentialsSnapshot"/>) rather than from the current
    /// input-box state.</summary>
    public async Task ReconnectOutboundSessionAsync(
        IClientSessionOrchestrator clientSession,
        string cleanTargetId,
        string? passwordSnapshot,
        SelfConnectionPolicy selfPolicy,
        Func<DecodedStagingFrame, CancellationToken, ValueTask> renderCallback,
        CancellationToken ct = default)
    {
        // Unlike the handshake, there is no pending-URI step, and it throws when neither URL
        // normalizes.
        Uri serverUri = ServerUriHelper.TryNormalizeServerWebSocketUri(_hostCoordinator.EffectiveServerUrl, out Uri? hostUri)
            ? hostUri
            : ServerUriHelper.TryNormalizeServerWebSocketUri(_serverUrlInput, out Uri? inputUri)
                ? inputUri
                : throw new InvalidOperationException("Địa chỉ Máy chủ Relay không hợp lệ. Vui lòng kiểm tra mục Máy chủ trên cửa sổ chính.");

        // Applies the preferred quality preset before connecting, as ConnectToTargetAsync does.
        await clientSession.SetQualityPresetAsync(_configStore.PreferredQuality, ct).ConfigureAwait(true);

        await clientSession.ConnectAsync(
            serverUri,
            _hostCoordinator.EffectiveDeviceId,
            Environment.MachineName,
            cleanTargetId,
            passwordSnapshot,
            selfPolicy.IsSelfConnection,
            selfPolicy.ForceViewOnly,
            renderCallback,
            ct).ConfigureAwait(true);

        // Only the recent entry is updated; saved passwords and the input boxes are not touched.
        _configStore.RecordRecentSession(cleanTargetId, clientSession.RemoteHostDisplayName);
        ReloadRecentSessions();

        // Only refresh when the presence polling loop is actually running.
        if (_presenceLoopCts is not null)
        {
            _ = RefreshRecentHostsPresenceAsync();
        }
    }

    /// <summary>
    /// Only signals cancellation; cleanup runs in ConnectToTargetAsync's handlers and finally.
    /// Exceptions from Cancel are ignored.
    /// </summary>
    private void CancelPendingConnection()
    {
        try
        {
            _activeConnectCts?.Cancel();
        }
        catch
        {
            // ignore
        }
    }

    private void SelectRecentForInput(string normalizedTargetId)
    {
        // The id setter may already load a saved password; the assignments below also blank the
        // box when none exists, so the previous target's password is not carried over.
        TargetDeviceIdInput = DeviceIdentityHelper.FormatDeviceId(normalizedTargetId);
        if (_configStore.TryGetSavedTargetPassword(normalizedTargetId, out string? savedPassword) &&
            !string.IsNullOrEmpty(savedPassword))
        {
            TargetPasswordInput = savedPassword;
            RememberTargetPassword = true;
        }
        else
        {
            TargetPasswordInput = string.Empty;
            RememberTargetPassword = true;
        }

        RequestFocusTargetPassword?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ignored while an attempt is in progress; with a saved password it connects at once,
    /// otherwise it opens the prompt.
    /// </summary>
    private void QuickConnectRecent(string normalizedTargetId)
    {
        if (_isConnecting)
        {
            return;
        }

        string formatted = DeviceIdentityHelper.FormatDeviceId(normalizedTargetId);
        TargetDeviceIdInput = formatted;

        if (_configStore.TryGetSavedTargetPassword(normalizedTargetId, out string? savedPassword) &&
            !string.IsNullOrEmpty(savedPassword))
        {
            TargetPasswordInput = savedPassword;
            RememberTargetPassword = true;

            // Goes through the command so the CanConnectRemote checks still apply.
            if (ConnectRemoteCommand.CanExecute(null))
            {
                ConnectRemoteCommand.Execute(null);
            }

            return;
        }

        // No saved password: open the prompt instead of connecting blindly.
        TargetPasswordInput = string.Empty;
        RememberTargetPassword = true;
        OpenPasswordPromptForTarget(normalizedTargetId, errorMessage: null);
    }

    private void OpenPasswordPromptForTarget(string cleanTargetId, string? errorMessage)
    {
        string formatted = DeviceIdentityHelper.FormatDeviceId(cleanTargetId);
        // Ordinal match against normalized ids, used to find a title for the prompt.
        RecentSessionItemViewModel? existing = RecentSessions.FirstOrDefault(r => string.Equals(r.NormalizedId, cleanTargetId, StringComparison.Ordinal));

        TargetDeviceIdInput = formatted;
        PromptTargetDeviceId = formatted;
        // The title becomes the entry's title followed by the formatted id in parentheses when the
        // entry has a non-blank title, and is just the id otherwise.
        PromptTargetTitle = existing is not null && !string.IsNullOrWhiteSpace(existing.EffectiveTitle)
            ? existing.EffectiveTitle + " (" + formatted + ")"
            : formatted;
        PromptPasswordInput = string.Empty;
        PromptRememberPassword = true;
        // Null for a fresh prompt; set after an Unauthorized failure.
        PromptPasswordError = errorMessage;
        IsConnectPasswordPromptOpen = true;

        RequestFocusPromptPassword?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An empty input keeps the prompt open with an error; otherwise the values are copied out
    /// before ClosePasswordPrompt clears the prompt box, then moved into the main boxes for a
    /// normal attempt.
    /// </summary>
    private Task ConfirmPasswordConnectAsync()
    {
        if (string.IsNullOrEmpty(_promptPasswordInput))
        {
            PromptPasswordError = "Vui lòng nhập mật khẩu của máy đối tác hoặc bấm Xin phép không mật khẩu.";
            RequestFocusPromptPassword?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        string typed = _promptPasswordInput;
        bool remember = _promptRememberPassword;

        ClosePasswordPrompt();

        TargetPasswordInput = typed;
        RememberTargetPassword = remember;
        return ConnectWithTrackedTaskAsync();
    }

    /// <summary>
    /// An empty password box makes ConnectToTargetAsync start a passwordless attempt that waits for
    /// consent; RememberTargetPassword is left as it is.
    /// </summary>
    private Task ConnectWithoutPasswordAsync()
    {
        ClosePasswordPrompt();
        TargetPasswordInput = string.Empty;
        return ConnectWithTrackedTaskAsync();
    }

    private void ClosePasswordPrompt()
    {
        IsConnectPasswordPromptOpen = false;
        PromptPasswordInput = string.Empty;
        PromptPasswordError = null;
    }

    private void TogglePinRecent(string normalizedTargetId)
    {
        // Each list edit is persisted to the store first, then the list is rebuilt from it.
        _configStore.TogglePinRecentSession(normalizedTargetId);
        ReloadRecentSessions();
    }

    private void SaveRecentAlias(string normalizedTargetId, string customAlias)
    {
        _configStore.SetRecentSessionAlias(normalizedTargetId, customAlias);
        ReloadRecentSessions();
    }

    private void RemoveRecent(string normalizedTargetId)
    {
        _configStore.RemoveRecentSession(normalizedTargetId);
        // Also dropped from the online set, so an id added again later starts offline until the
        // next snapshot.
        _onlineRecentHostIds.Remove(normalizedTargetId);
        ReloadRecentSessions();
    }

    /// <summary>
    /// Normalized ids reported online by the last snapshot, compared ordinally; kept across list
    /// rebuilds.
    /// </summary>
    private readonly HashSet<string> _onlineRecentHostIds = new(StringComparer.Ordinal);

    private void ReloadRecentSessions()
    {
        // One timestamp for the whole rebuild, so every item is built against the same time.
        DateTimeOffset nowUtc = _timeProvider.GetUtcNow();
        RecentSessions.Clear();
        foreach (RecentSessionEntry entry in _configStore.RecentSessions)
        {
            // Re-applies the last known presence, so a rebuild between polls does not blank the
            // online markers.
            bool online = _onlineRecentHostIds.Contains(entry.TargetDeviceId);
            // Each item gets callbacks into this view model for pick, quick connect, pin, alias
            // and remove.
            RecentSessions.Add(new RecentSessionItemViewModel(entry, nowUtc, online, SelectRecentForInput, QuickConnectRecent, TogglePinRecent, SaveRecentAlias, RemoveRecent));
        }

        OnPropertyChanged(nameof(HasRecentSessions));
    }

    private void ShowTransientFeedback(string message)
    {
        // Every call replaces the current message and restarts the dismiss timer.
        StatusFeedbackMessage = message;
        _ = ScheduleToastDismissAsync();
    }

    private async Task ScheduleToastDismissAsync()
    {
        // Cancels the previous dismiss first, so only the newest message's timer can clear it.
        CancelAndDispose(ref _toastDismissCts);
        var cts = new CancellationTokenSource();
        _toastDismissCts = cts;

        try
        {
            // Resumes off the UI thread, so the clear goes through DispatchToUi.
            await Task.Delay(ToastAutoDismissDuration, _timeProvider, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
            {
                DispatchToUi(() =>
                {
                    // Clears only if no newer timer has replaced this one; an older callback sees
                    // a different or null field and does nothing.
                    if (ReferenceEquals(_toastDismissCts, cts))
                    {
                        StatusFeedbackMessage = null;
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Shows the copied label at once and reverts it after CopyBadgeDuration; a second copy within
    /// two seconds cancels the first revert.
    /// </summary>
    private async Task TriggerCopyIdBadgeAsync()
    {
        CancelAndDispose(ref _copyIdBadgeCts);
        var cts = new CancellationTokenSource();
        _copyIdBadgeCts = cts;
        _isDeviceIdCopiedFeedback = true;
        OnPropertyChanged(nameof(CopyIdButtonText));

        try
        {
            await Task.Delay(CopyBadgeDuration, _timeProvider, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
            {
                DispatchToUi(() =>
                {
                    if (ReferenceEquals(_copyIdBadgeCts, cts))
                    {
                        _isDeviceIdCopiedFeedback = false;
                        OnPropertyChanged(nameof(CopyIdButtonText));
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Same pattern as the id badge, with its own token source, so the two badges time out
    /// independently.
    /// </summary>
    private async Task TriggerCopyPwdBadgeAsync()
    {
        CancelAndDispose(ref _copyPwdBadgeCts);
        var cts = new CancellationTokenSource();
        _copyPwdBadgeCts = cts;
        _isTempPwdCopiedFeedback = true;
        OnPropertyChanged(nameof(CopyTempPasswordButtonText));

        try
        {
            await Task.Delay(CopyBadgeDuration, _timeProvider, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
            {
                DispatchToUi(() =>
                {
                    if (ReferenceEquals(_copyPwdBadgeCts, cts))
                    {
                        _isTempPwdCopiedFeedback = false;
                        OnPropertyChanged(nameof(CopyTempPasswordButtonText));
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Disarms the rotate confirmation after TwoStepConfirmDuration unless a confirming click
    /// cancels this timer first.
    /// </summary>
    private async Task AutoResetRotateConfirmationAsync()
    {
        CancelAndDispose(ref _confirmRotateCts);
        var cts = new CancellationTokenSource();
        _confirmRotateCts = cts;
        try
        {
            await Task.Delay(TwoStepConfirmDuration, _timeProvider, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
            {
                DispatchToUi(() =>
                {
                    if (ReferenceEquals(_confirmRotateCts, cts))
                    {
                        _isConfirmingTempRotate = false;
                        OnPropertyChanged(nameof(RotateTempPasswordButtonText));
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Same timeout and reset logic, for the clear confirmation.
    /// </summary>
    private async Task AutoResetClearUnattendedConfirmationAsync()
    {
        CancelAndDispose(ref _confirmClearUnattendedCts);
        var cts = new CancellationTokenSource();
        _confirmClearUnattendedCts = cts;
        try
        {
            await Task.Delay(TwoStepConfirmDuration, _timeProvider, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested)
            {
                DispatchToUi(() =>
                {
                    if (ReferenceEquals(_confirmClearUnattendedCts, cts))
                    {
                        _isConfirmingClearUnattended = false;
                        OnPropertyChanged(nameof(ClearUnattendedButtonText));
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Exchange takes and nulls the field in one step, so repeated calls, such as
    /// StopPresencePolling followed by Dispose, cancel and dispose each source only once.
    /// </summary>
    private static void CancelAndDispose(ref CancellationTokenSource? ctsField)
    {
        var cts = Interlocked.Exchange(ref ctsField, null);
        if (cts is not null)
        {
            try
            {
                // Cancel can throw when a registered callback throws; that is ignored so disposal
                // still happens.
                cts.Cancel();
            }
            catch
            {
                // ignore
            }

            cts.Dispose();
        }
    }

    private static void TryCopyToClipboard(string text)
    {
        try
        {
            // With copy: false the data is not kept on the clipboard after this application exits;
            // failures such as a clipboard held by another process are ignored.
            Clipboard.SetDataObject(text, copy: false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Stops polling and cancels every pending timer; the ReferenceEquals checks then turn any
    /// callbacks already queued into no-ops, because the fields are now null.
    /// </summary>
    public void Dispose()
    {
        StopPresencePolling();
        CancelAndDispose(ref _toastDismissCts);
        CancelAndDispose(ref _copyIdBadgeCts);
        CancelAndDispose(ref _copyPwdBadgeCts);
        CancelAndDispose(ref _confirmRotateCts);
        CancelAndDispose(ref _confirmClearUnattendedCts);
    }
}

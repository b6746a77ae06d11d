/*
 * Drives a dialog that installs, starts, stops and removes a background Windows service, and edits
 * the relay server address and a fixed unattended password. Each setting is written first to the
 * local seed config store. When the service reports Running and the IPC pipe connects, the setting
 * is also pushed to the live service through the control client. Each operation ends by re-reading
 * InstallState from the installer and reporting its outcome through SetFeedback. InitializeAsync
 * should run once after construction: it reads the service state, pulls the device ID, server URL
 * and password state from a running service, and in auto-install mode installs and then closes the
 * dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.App.ViewModels;

/// <summary>
/// ViewModel điều khiển bảng điều khiển cấu hình và quản lý Dịch vụ chạy nền (Windows Service) như ứng dụng truy cập từ xa cấp cao.
/// </summary>
public sealed class ServiceConfigViewModel : ObservableObject
{
    private readonly IClientConfigStore _seedConfigStore;
    private readonly IServiceInstaller _serviceInstaller;
    private readonly IServiceControlClient _serviceClient;
    private readonly Action _closeDialogAction;
    private readonly bool _autoInstallAndClose;
    /// <summary>
    /// Starts at 0 and is flipped to 1 by Interlocked.Exchange in InitializeAsync, so the
    /// auto-install path runs at most once even if InitializeAsync is called again.
    /// </summary>
    private int _autoInstallTriggered;

    /// <summary>
    /// Holds the last state read through SafeQueryInstallState; IsServiceInstalled,
    /// IsServiceRunning and both display texts are computed from it.
    /// </summary>
    private ServiceInstallState _installState;
    private string _deviceId = string.Empty;
    private string _serverUrl = string.Empty;
    private string _newUnattendedPassword = string.Empty;
    private bool _isPasswordRevealed;
    private bool _isServerUrlSectionVisible;
    private bool _hasUnattendedPassword;
    private string? _statusMessage;
    private string? _technicalDiagnostic;
    private bool _isError;

    public ServiceConfigViewModel(
        IClientConfigStore seedConfigStore,
        IServiceInstaller serviceInstaller,
        IServiceControlClient serviceClient,
        Action closeDialogAction,
        bool autoInstallAndClose = false)
    {
        ArgumentNullException.ThrowIfNull(seedConfigStore);
        ArgumentNullException.ThrowIfNull(serviceInstaller);
        ArgumentNullException.ThrowIfNull(serviceClient);
        ArgumentNullException.ThrowIfNull(closeDialogAction);

        _seedConfigStore = seedConfigStore;
        _serviceInstaller = serviceInstaller;
        _serviceClient = serviceClient;
        _closeDialogAction = closeDialogAction;
        _autoInstallAndClose = autoInstallAndClose;

        // Initial values come from the local store; TrySyncFromRunningServiceAsync may later
        // replace the device ID and URL with the values the running service reports.
        _deviceId = _seedConfigStore.DeviceId;
        _serverUrl = _seedConfigStore.ServerUrl;
        _hasUnattendedPassword = _seedConfigStore.HasUnattendedPassword;

        // Install is enabled in every state except Running, so it also acts as a restart when the
        // service is Stopped. Uninstall is enabled in every state except NotInstalled, including
        // the pending ones; the InstallState setter re-evaluates both.
        InstallServiceCommand = new AsyncRelayCommand(InstallAndStartServiceAsync, () => !IsServiceRunning);
        UninstallServiceCommand = new AsyncRelayCommand(UninstallServiceAsync, () => IsServiceInstalled);
        TogglePasswordRevealCommand = new RelayCommand(() => IsPasswordRevealed = !IsPasswordRevealed);
        SaveUnattendedPasswordCommand = new AsyncRelayCommand(SaveUnattendedPasswordAsync);
        ClearUnattendedPasswordCommand = new AsyncRelayCommand(ClearUnattendedPasswordAsync);
        SaveServerUrlCommand = new AsyncRelayCommand(SaveServerUrlAsync);
        ToggleServerUrlSectionCommand = new RelayCommand(() => IsServerUrlSectionVisible = !IsServerUrlSectionVisible);
        CloseCommand = new RelayCommand(closeDialogAction);
    }

    /// <summary>
    /// ID thiết bị hiển thị sao chép sạch sẽ thành dạng "ABC DEF GHI". Trả về ID gốc nếu không chuẩn hóa được.
    /// </summary>
    public string FormattedDeviceId
    {
        get
        {
            // Falls back to the raw _deviceId, so an ID that cannot be normalized, including an
            // empty one, is displayed unchanged instead of failing.
            if (DeviceIdentityHelper.TryNormalizeDeviceId(_deviceId, out string normalized))
            {
                return DeviceIdentityHelper.FormatDeviceId(normalized);
            }
            return _deviceId;
        }
    }

    public ServiceInstallState InstallState
    {
        get => _installState;
        private set
        {
            // The dependent properties and both commands' CanExecute are refreshed only when the
            // value actually changes; without these calls the buttons would keep their previous
            // enabled state.
            if (SetProperty(ref _installState, value))
            {
                OnPropertyChanged(nameof(IsServiceInstalled));
                OnPropertyChanged(nameof(IsServiceRunning));
                OnPropertyChanged(nameof(ServiceStateText));
                OnPropertyChanged(nameof(InstallServiceButtonText));
                InstallServiceCommand.NotifyCanExecuteChanged();
                UninstallServiceCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsServiceInstalled => _installState != ServiceInstallState.NotInstalled;

    public bool IsServiceRunning => _installState == ServiceInstallState.Running;

    /// <summary>
    /// Running and Stopped get their own labels; NotInstalled and both pending states fall through
    /// to the install label.
    /// </summary>
    public string InstallServiceButtonText => _installState switch
    {
        ServiceInstallState.Running => "Dịch vụ đang chạy",
        ServiceInstallState.Stopped => "Khởi động lại Dịch vụ",
        _ => "Cài đặt & Chạy Dịch vụ"
    };

    public string ServiceStateText => _installState switch
    {
        ServiceInstallState.Running => "Đang hoạt động (Hỗ trợ điều khiển qua bảng UAC và màn hình khóa)",
        ServiceInstallState.Stopped => "Đã cài đặt (Đang tạm dừng)",
        ServiceInstallState.StartPending => "Đang khởi động...",
        ServiceInstallState.StopPending => "Đang dừng...",
        _ => "Chưa cài đặt"
    };

    public string ServerUrl
    {
        get => _serverUrl;
        set => SetProperty(ref _serverUrl, value);
    }

    public bool IsServerUrlSectionVisible
    {
        get => _isServerUrlSectionVisible;
        set => SetProperty(ref _isServerUrlSectionVisible, value);
    }

    public string NewUnattendedPassword
    {
        get => _newUnattendedPassword;
        set => SetProperty(ref _newUnattendedPassword, value);
    }

    public bool IsPasswordRevealed
    {
        get => _isPasswordRevealed;
        set
        {
            if (SetProperty(ref _isPasswordRevealed, value))
            {
                OnPropertyChanged(nameof(PasswordRevealButtonText));
            }
        }
    }

    public string PasswordRevealButtonText => _isPasswordRevealed ? "Ẩn" : "Hiện";

    /// <summary>
    /// Cờ xác nhận dịch vụ nền đã thiết lập mật khẩu cố định truy cập (được đồng bộ khi khởi tạo).
    /// </summary>
    public bool HasUnattendedPassword
    {
        get => _hasUnattendedPassword;
        private set
        {
            if (SetProperty(ref _hasUnattendedPassword, value))
            {
                OnPropertyChanged(nameof(UnattendedPasswordStateText));
            }
        }
    }

    public string UnattendedPasswordStateText => _hasUnattendedPassword
        ? "Đã thiết lập mật khẩu cố định (hỗ trợ mở máy tại màn hình khóa)"
        : "Chưa thiết lập mật khẩu cố định";

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    /// <summary>
    /// A message that is only whitespace counts as no message.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(_statusMessage);

    /// <summary>
    /// Chuỗi chẩn đoán kỹ thuật đã tách riêng khỏi <see cref="StatusMessage"/>.
    /// </summary>
    public string? TechnicalDiagnostic
    {
        get => _technicalDiagnostic;
        private set => SetProperty(ref _technicalDiagnostic, value);
    }

    public bool IsError
    {
        get => _isError;
        private set => SetProperty(ref _isError, value);
    }

    public AsyncRelayCommand InstallServiceCommand { get; }
    public AsyncRelayCommand UninstallServiceCommand { get; }
    public RelayCommand TogglePasswordRevealCommand { get; }
    public AsyncRelayCommand SaveUnattendedPasswordCommand { get; }
    public AsyncRelayCommand ClearUnattendedPasswordCommand { get; }
    public AsyncRelayCommand SaveServerUrlCommand { get; }
    public RelayCommand ToggleServerUrlSectionCommand { get; }
    public RelayCommand CloseCommand { get; }

    /// <summary>
    /// Khởi tạo ViewModel: đọc trạng thái Service bằng IPC.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The state is read before anything else, because whether to sync from the service depends
        // on it.
        InstallState = SafeQueryInstallState();

        if (InstallState == ServiceInstallState.Running)
        {
            // The service is queried only when it is Running; otherwise the dialog keeps the
            // values loaded from the store.
            await TrySyncFromRunningServiceAsync(ct).ConfigureAwait(true);
        }

        if (_autoInstallAndClose && Interlocked.Exchange(ref _autoInstallTriggered, 1) == 0)
        {
            await InstallAndStartServiceAsync().ConfigureAwait(true);
            // The dialog closes only if the state re-read after installing is Running and the last
            // feedback was not an error, so a failed install leaves the dialog open with its
            // message.
            if (IsServiceRunning && !IsError)
            {
                _closeDialogAction();
            }
        }
    }

    private async Task InstallAndStartServiceAsync()
    {
        try
        {
            // The URL is validated and normalized before anything is written; an invalid URL
            // returns without touching the store or the installer.
            if (!ServerUriHelper.TryNormalizeServerWebSocketUri(_serverUrl, out Uri? canonicalUri))
            {
                SetFeedback("Địa chỉ Máy chủ Relay không hợp lệ (ví dụ: wss://ten-mien.com/ws).", true);
                return;
            }

            // The canonical form is written back to both the bound property and the store, so the
            // seed built below carries the normalized URL.
            ServerUrl = canonicalUri.ToString();
            _seedConfigStore.SetServerUrl(ServerUrl);

            // An empty or whitespace field keeps whatever password the store already has. A
            // non-empty value shorter than 6 characters aborts before installing, by which point
            // the URL has already been saved: for example, "abc12" (5 characters) stops here,
            // while "abc123" passes.
            if (!string.IsNullOrWhiteSpace(_newUnattendedPassword))
            {
                if (_newUnattendedPassword.Length < 6)
                {
                    SetFeedback("Mật khẩu cố định phải có ít nhất 6 ký tự.", true);
                    return;
                }

                _seedConfigStore.SetUnattendedPassword(_newUnattendedPassword);
                NewUnattendedPassword = string.Empty;
                IsPasswordRevealed = false;
            }

            // The seed is read back from the store after the writes above, so it includes the new
            // password's verifier and the normalized URL.
            var seed = new ServiceInstallSeed(
                _seedConfigStore.DeviceId,
                _seedConfigStore.GetDeviceSecret(),
                _seedConfigStore.ServerUrl,
                _seedConfigStore.GetUnattendedPasswordVerifierHex());

            SetFeedback("Đang cài đặt và khởi chạy Dịch vụ chạy nền...", false);
            await _serviceInstaller.InstallAndStartAsync(seed).ConfigureAwait(true);

            // The state is re-read after installing, and the sync then pulls the service's own
            // device ID and URL and reconciles the password flag; the sync itself returns quietly
            // if the pipe cannot connect.
            InstallState = SafeQueryInstallState();
            await TrySyncFromRunningServiceAsync().ConfigureAwait(true);

            SetFeedback("Đã cài đặt và khởi chạy Dịch vụ chạy nền thành công!", false);
        }
        catch (Exception ex)
        {
            // The state is still re-queried on failure so the buttons reflect whatever part of the
            // install took effect.
            InstallState = SafeQueryInstallState();
            SetFeedback(
                UserFacingErrorFormatter.FormatException(ex, "Không thể cài đặt Dịch vụ chạy nền. Hãy đảm bảo cửa sổ này đang chạy quyền Admin."),
                true,
                UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex));
        }
    }

    private async Task UninstallServiceAsync()
    {
        try
        {
            SetFeedback("Đang dừng và gỡ Dịch vụ chạy nền...", false);

            var isConnected = _serviceClient.IsConnected;
            if (!isConnected)
            {
                try
                {
                    // This attempt uses a 1.5-second timeout, shorter than the 2 seconds used by
                    // EnsurePipeConnectedAsync.
                    isConnected = await _serviceClient.TryConnectAndSubscribeAsync(TimeSpan.FromSeconds(1.5)).ConfigureAwait(true);
                }
                catch
                {
                    // A subscribe that fails throws; the service then counts as not reached.
                }
            }

            // The service is notified before it is stopped only when the pipe is connected.
            // Failures of that notice are swallowed so the uninstall below still runs.
            if (isConnected)
            {
                try
                {
                    await _serviceClient.PrepareForUninstallAsync().ConfigureAwait(true);
                }
                catch
                {
                    // Ignore remote pipe timeout exceptions as service might shut down connection while draining sessions
                }
            }

            // Stop-and-uninstall runs whether or not the service was reached over IPC.
            await _serviceInstaller.StopAndUninstallAsync().ConfigureAwait(true);

            InstallState = SafeQueryInstallState();
            SetFeedback("Đã gỡ Dịch vụ chạy nền thành công. Ứng dụng trở về chế độ mở chạy ngay.", false);
        }
        catch (Exception ex)
        {
            InstallState = SafeQueryInstallState();
            SetFeedback(
                UserFacingErrorFormatter.FormatException(ex, "Không thể gỡ Dịch vụ chạy nền."),
                true,
                UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex));
        }
    }

    private async Task SaveUnattendedPasswordAsync()
    {
        // Unlike the install path, an empty field is rejected here; whitespace or fewer than 6
        // characters both fail.
        if (string.IsNullOrWhiteSpace(_newUnattendedPassword) || _newUnattendedPassword.Length < 6)
        {
            SetFeedback("Mật khẩu cố định phải có ít nhất 6 ký tự.", true);
            return;
        }

        try
        {
            // The verifier is derived from the current _deviceId, which may already hold the ID
            // reported by the service, together with the password. Only the hex verifier is stored
            // and sent.
            var verifierHex = AuthCrypto.ComputePasswordVerifierHex(_deviceId, _newUnattendedPassword);
            _seedConfigStore.SetUnattendedPasswordVerifierHex(verifierHex);

            // The store is updated first. The service is updated only when it is Running and the
            // pipe connects; otherwise only the store holds the new verifier, and the method still
            // reports success.
            var serviceReachable = InstallState == ServiceInstallState.Running;
            if (serviceReachable)
            {
                serviceReachable = await EnsurePipeConnectedAsync().ConfigureAwait(true);
            }

            if (serviceReachable)
            {
                await _serviceClient.SetUnattendedPasswordVerifierAsync(verifierHex).ConfigureAwait(true);
            }

            NewUnattendedPassword = string.Empty;
            IsPasswordRevealed = false;
            // The flag becomes true whether or not the service received the verifier.
            HasUnattendedPassword = true;

            SetFeedback("Đã cập nhật Mật khẩu cố định cho truy cập từ xa.", false);
        }
        catch (Exception ex)
        {
            SetFeedback(
                UserFacingErrorFormatter.FormatException(ex, "Không thể lưu Mật khẩu cố định."),
                true,
                UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex));
        }
    }

    private async Task ClearUnattendedPasswordAsync()
    {
        try
        {
            // Clearing writes null to the store and, when the service is reachable, sends a null
            // verifier through the same Running-then-connect check as saving.
            _seedConfigStore.SetUnattendedPassword(null);

            var serviceReachable = InstallState == ServiceInstallState.Running;
            if (serviceReachable)
            {
                serviceReachable = await EnsurePipeConnectedAsync().ConfigureAwait(true);
            }

            if (serviceReachable)
            {
                await _serviceClient.SetUnattendedPasswordVerifierAsync(null).ConfigureAwait(true);
            }

            NewUnattendedPassword = string.Empty;
            IsPasswordRevealed = false;
            HasUnattendedPassword = false;

            SetFeedback("Đã xóa Mật khẩu cố định.", false);
        }
        catch (Exception ex)
        {
            SetFeedback(
                UserFacingErrorFormatter.FormatException(ex, "Không thể xóa Mật khẩu cố định."),
                true,
                UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex));
        }
    }

    private async Task SaveServerUrlAsync()
    {
        // Validation runs outside the try, so an invalid URL only sets feedback and writes
        // nothing.
        if (!ServerUriHelper.TryNormalizeServerWebSocketUri(_serverUrl, out Uri? canonicalUri))
        {
            SetFeedback("Địa chỉ Máy chủ Relay không hợp lệ (ví dụ: wss://ten-mien.com/ws).", true);
            return;
        }

        try
        {
            ServerUrl = canonicalUri.ToString();
            _seedConfigStore.SetServerUrl(ServerUrl);

            var serviceReachable = InstallState == ServiceInstallState.Running;
            if (serviceReachable)
            {
                serviceReachable = await EnsurePipeConnectedAsync().ConfigureAwait(true);
            }

            if (serviceReachable)
            {
                await _serviceClient.SetServiceServerUrlAsync(ServerUrl).ConfigureAwait(true);
            }

            SetFeedback("Đã cập nhật địa chỉ Máy chủ Relay thành công.", false);
        }
        catch (Exception ex)
        {
            SetFeedback(
                UserFacingErrorFormatter.FormatException(ex, "Không thể cập nhật địa chỉ Máy chủ Relay."),
                true,
                UserFacingErrorFormatter.FormatTechnicalDiagnostic(ex));
        }
    }

    private async Task TrySyncFromRunningServiceAsync(CancellationToken ct = default)
    {
        // When the pipe cannot connect, the method returns without changing any value.
        if (!await EnsurePipeConnectedAsync(ct).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            var status = await _serviceClient.GetStatusAsync(ct).ConfigureAwait(true);

            // A blank device ID or URL from the service never overwrites the local values.
            if (!string.IsNullOrWhiteSpace(status.DeviceId))
            {
                _deviceId = status.DeviceId;
                OnPropertyChanged(nameof(FormattedDeviceId));
            }

            if (!string.IsNullOrWhiteSpace(status.ServerUrl))
            {
                ServerUrl = status.ServerUrl;
            }

            // Tự động nạp lại mật khẩu cố định nếu cài đặt ở chế độ mở chạy ngay bị ghi đè thành rỗng
            if (!status.HasUnattendedPassword
                && _seedConfigStore.HasUnattendedPassword
                && string.Equals(_deviceId, _seedConfigStore.DeviceId, StringComparison.Ordinal))
            {
                // Reached only when the service has no password, the store has one, and the device
                // IDs match ordinally, so a verifier tied to another device ID is never pushed.
                // The early return keeps the final line below from resetting the flag to false.
                var verifierHex = _seedConfigStore.GetUnattendedPasswordVerifierHex();
                if (!string.IsNullOrWhiteSpace(verifierHex))
                {
                    await _serviceClient.SetUnattendedPasswordVerifierAsync(verifierHex, ct).ConfigureAwait(true);
                    HasUnattendedPassword = true;
                    return;
                }
            }

            // Otherwise the flag mirrors the service's report; any exception during the sync
            // leaves the current values unchanged.
            HasUnattendedPassword = status.HasUnattendedPassword;
        }
        catch
        {
            // Bỏ qua lỗi đồng bộ cấu hình ban đầu
        }
    }

    /// <summary>
    /// Reuses an existing connection; otherwise it makes one 2-second connect-and-subscribe
    /// attempt. Any exception is mapped to false, so callers treat the service as unreachable.
    /// </summary>
    private async Task<bool> EnsurePipeConnectedAsync(CancellationToken ct = default)
    {
        if (_serviceClient.IsConnected)
        {
            return true;
        }

        try
        {
            return await _serviceClient.TryConnectAndSubscribeAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(true);
        }
        catch
        {
            return false;
        }
    }

    private ServiceInstallState SafeQueryInstallState()
    {
        try
        {
            return _serviceInstaller.QueryServiceState();
        }
        catch
        {
            // Any query failure is reported as NotInstalled, which enables Install and disables
            // Uninstall.
            return ServiceInstallState.NotInstalled;
        }
    }

    /// <summary>
    /// All three values are set together, so a success message also clears the diagnostic left by
    /// an earlier error, since diagnostic defaults to null.
    /// </summary>
    private void SetFeedback(string message, bool isError, string? diagnostic = null)
    {
        StatusMessage = message;
        IsError = isError;
        TechnicalDiagnostic = diagnostic;
    }
}

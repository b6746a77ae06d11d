/*
 * Chooses between two host backends: a portable host loop run in this process, and an installed
 * Windows Service reached through a control client. RefreshBackendBindingAsync runs once from
 * StartAsync and then every four seconds. When the service reports Running and the client
 * connects, it switches to the service and stops the portable loop. Otherwise it falls back and
 * restarts the loop if none is running. The Effective* and connection properties read the latest
 * service snapshot while the service backend is active, and the config store or portable host
 * otherwise. Service events are turned into overlay prompts whose answers go back to the service,
 * and every state change raises StateChanged.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// Coordinates the application's host-mode split-brain architecture:
/// * Portable mode uses the classic portable <see cref="IHostSessionOrchestrator"/> host loop.
/// * Installed mode uses the perpetual Windows Service first if the backend is running and connected.
/// </summary>
public sealed class HostModeCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Collaborators checked for null in the constructor; the service client and portable host are
    /// also disposed by DisposeAsync, so this coordinator owns their lifetime.
    /// </summary>
    private readonly IClientConfigStore _configStore;
    private readonly IHostSessionOrchestrator _portableHost;
    private readonly IServiceControlClient _serviceClient;
    private readonly IServiceInstaller _serviceInstaller;
    private readonly IElevationCoordinator _elevationCoordinator;
    private readonly IHostOverlayPresenter _overlayPresenter;

    // Portable host loop state
    private CancellationTokenSource? _portableLoopCts;
    /// <summary>
    /// Null when no portable loop has been started or after StopPortableHostLoopAsync; a completed
    /// task counts as stopped for RefreshBackendBindingAsync.
    /// </summary>
    private Task? _portableLoopTask;

    // Service connection health monitoring state
    private CancellationTokenSource? _monitorCts;
    /// <summary>
    /// Set by StartAsync and awaited by DisposeAsync so the monitor finishes before the hosts are
    /// disposed.
    /// </summary>
    private Task? _monitorTask;

    // Portable temporary password verifier state
    private string _portableTempPassword;
    /// <summary>
    /// Paired with _portableTempPassword and replaced together under _tempPwdLock, so a reader
    /// never sees a verifier for a different password than the one displayed.
    /// </summary>
    private byte[] _portableTempVerifier;
    private readonly Lock _tempPwdLock = new();

    /// <summary>
    /// Last status received from the service; cleared to null when falling back to portable mode,
    /// so the Effective* properties fall back to the config store.
    /// </summary>
    private ServiceStatusSnapshot? _latestServiceSnapshot;
    /// <summary>
    /// Open consent prompts keyed by pending session ID with ordinal comparison; each source lets a
    /// cancellation from the service close its prompt.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _serviceConsentPrompts = new(StringComparer.Ordinal);
    private ServiceInstallState _serviceInstallState;
    private bool _isUsingServiceBackend;
    /// <summary>
    /// Int rather than bool so DisposeAsync can use Interlocked.Exchange to run its teardown once.
    /// </summary>
    private int _disposed;

    public HostModeCoordinator(
        IClientConfigStore configStore,
        IHostSessionOrchestrator portableHost,
        IServiceControlClient serviceClient,
        IServiceInstaller serviceInstaller,
        IElevationCoordinator elevationCoordinator,
        IHostOverlayPresenter overlayPresenter)
    {
        // Every dependency must be non-null; a null argument throws before any event is
        // subscribed.
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(portableHost);
        ArgumentNullException.ThrowIfNull(serviceClient);
        ArgumentNullException.ThrowIfNull(serviceInstaller);
        ArgumentNullException.ThrowIfNull(elevationCoordinator);
        ArgumentNullException.ThrowIfNull(overlayPresenter);

        _configStore = configStore;
        _portableHost = portableHost;
        _serviceClient = serviceClient;
        _serviceInstaller = serviceInstaller;
        _elevationCoordinator = elevationCoordinator;
        _overlayPresenter = overlayPresenter;

        // Generate initial portable temporary password verifier
        _portableTempPassword = DeviceIdentityHelper.GenerateTemporaryPassword(6);
        // The verifier is derived from the config store's device ID and the new password, so the
        // portable host can check a password without holding it in plain text.
        _portableTempVerifier = AuthCrypto.ComputePasswordVerifier(_configStore.DeviceId, _portableTempPassword);

        // Route portable host notifications
        _portableHost.StatusChanged += OnPortableHostStatusChanged;

        // Route service backend notifications
        _serviceClient.StatusUpdated += OnServiceStatusUpdated;
        // These handlers are removed again in DisposeAsync in the same set, so the disposed
        // coordinator no longer receives callbacks.
        _serviceClient.IncomingConsentRequested += OnServiceIncomingConsentRequested;
        _serviceClient.IncomingConsentCancelled += OnServiceIncomingConsentCancelled;
        _serviceClient.MidSessionElevationRequested += OnServiceMidSessionElevationRequested;
    }

    /// <summary>Raised whenever overall host connectivity or configuration backend changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// True only after RefreshBackendBindingAsync has connected to a running service; it selects
    /// which source every Effective* property reads.
    /// </summary>
    public bool IsServiceBackendActive => _isUsingServiceBackend;

    public ServiceInstallState ServiceInstallState => _serviceInstallState;

    public PrivilegeLevel CurrentProcessPrivilege => _elevationCoordinator.GetCurrentProcessPrivilege();

    public string EffectiveDeviceId
    {
        get
        {
            // The service's device ID wins only when it is non-blank; otherwise the local config
            // store's ID is used even in service mode.
            if (_isUsingServiceBackend && !string.IsNullOrWhiteSpace(_latestServiceSnapshot?.DeviceId))
                return _latestServiceSnapshot.DeviceId;
            return _configStore.DeviceId;
        }
    }

    public string FormattedEffectiveDeviceId
    {
        get
        {
            var raw = EffectiveDeviceId;
            // If the ID cannot be normalized it is shown exactly as stored, so an unexpected
            // format is never hidden.
            return DeviceIdentityHelper.TryNormalizeDeviceId(raw, out var normalized)
                ? DeviceIdentityHelper.FormatDeviceId(normalized)
                : raw;
        }
    }

    public string EffectiveTemporaryPassword
    {
        get
        {
            // A blank service password falls through to the portable password, read under the lock
            // because rotation can replace it from another thread.
            if (_isUsingServiceBackend && _latestServiceSnapshot != null && !string.IsNullOrWhiteSpace(_latestServiceSnapshot.TemporaryPassword))
                return _latestServiceSnapshot.TemporaryPassword;

            using (_tempPwdLock.EnterScope())
            {
                return _portableTempPassword;
            }
        }
    }

    public bool EffectiveHasUnattendedPassword
    {
        get
        {
            // Unlike the string properties, this trusts the snapshot's flag whenever a snapshot
            // exists, even if it is false.
            if (_isUsingServiceBackend && _latestServiceSnapshot != null)
                return _latestServiceSnapshot.HasUnattendedPassword;
            return _configStore.HasUnattendedPassword;
        }
    }

    public string EffectiveServerUrl
    {
        get
        {
            if (_isUsingServiceBackend && _latestServiceSnapshot != null && !string.IsNullOrWhiteSpace(_latestServiceSnapshot.ServerUrl))
                return _latestServiceSnapshot.ServerUrl;
            return _configStore.ServerUrl;
        }
    }

    public bool IsHostConnectedToServer
    {
        get
        {
            if (!_isUsingServiceBackend)
                return _portableHost.IsServerConnected;

            // In service mode with no snapshot yet, the host is reported as disconnected rather
            // than falling back to the portable host.
            return _latestServiceSnapshot?.IsServerConnected ?? false;
        }
    }

    public string? HostConnectionError
    {
        get
        {
            if (!_isUsingServiceBackend)
                return _portableHost.LastConnectionError;

            return _latestServiceSnapshot?.LastError;
        }
    }

    public string? LocalizedHostConnectionError
    {
        get
        {
            // Returns null when there is no error, so callers can test for null instead of
            // checking for an empty string.
            if (string.IsNullOrWhiteSpace(HostConnectionError))
                return null;

            // The raw error is passed with a fixed fallback text for the formatter to use.
            return UserFacingErrorFormatter.TranslateRawMessage(
                HostConnectionError,
                "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.");
        }
    }

    public ActiveHostSessionInfo? ActiveInboundSession
    {
        get
        {
            if (_isUsingServiceBackend)
            {
                // The service's session record is copied into the same ActiveHostSessionInfo type
                // the portable host returns, so callers need not know which backend is active.
                if (_latestServiceSnapshot?.ActiveSession is { } svc)
                {
                    return new ActiveHostSessionInfo(
                        svc.SessionId,
                        svc.ControllerDeviceId,
                        svc.ControllerDisplayName,
                        svc.GrantedPrivilege,
                        svc.IsLoopback);
                }
                return null;
            }
            return _portableHost.CurrentSession;
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // Main Lifecycle
    // ──────────────────────────────────────────────────────────────────────

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The linked source is cancelled by either the caller's token or DisposeAsync, and the
        // same token drives both the first refresh and the monitor loop.
        _monitorCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Initial backend check
        await RefreshBackendBindingAsync(_monitorCts.Token).ConfigureAwait(false);

        // Start periodic health monitor task
        _monitorTask = Task.Run(() => RunServiceHealthMonitorLoopAsync(_monitorCts.Token));
    }

    public async Task<string> RotateTemporaryPasswordAsync(CancellationToken ct = default)
    {
        // The service generates the password only while it is both selected and connected;
        // otherwise a portable password is generated locally, even in service mode.
        if (_isUsingServiceBackend && _serviceClient.IsConnected)
        {
            var pwd = await _serviceClient.RotateTemporaryPasswordAsync(ct).ConfigureAwait(false);
            if (_latestServiceSnapshot != null)
            {
                // The cached snapshot is patched with the new password so
                // EffectiveTemporaryPassword shows it at once, before the service sends its next
                // status update.
                _latestServiceSnapshot = _latestServiceSnapshot with { TemporaryPassword = pwd };
            }
            RaiseStateChanged();
            return pwd;
        }

        var newPwd = DeviceIdentityHelper.GenerateTemporaryPassword(6);
        // The verifier is computed outside the lock, and only the swap of the pair is locked,
        // keeping the lock short.
        var newVerifier = AuthCrypto.ComputePasswordVerifier(_configStore.DeviceId, newPwd);
        using (_tempPwdLock.EnterScope())
        {
            _portableTempPassword = newPwd;
            _portableTempVerifier = newVerifier;
        }
        RaiseStateChanged();
        return newPwd;
    }

    public async Task ApplyPortableServerUrlAndRestartAsync(string serverUrl, CancellationToken ct = default)
    {
        // The URL is always saved; only the portable loop is restarted, because it reads ServerUrl
        // when it starts, while the service backend is left untouched.
        _configStore.SetServerUrl(serverUrl);
        if (!_isUsingServiceBackend)
        {
            await StopPortableHostLoopAsync().ConfigureAwait(false);
            StartPortableHostLoop();
        }
        RaiseStateChanged();
    }

    public async Task RetryConnectionNowAsync(CancellationToken ct = default)
    {
        if (_isUsingServiceBackend)
        {
            // Poke service or rebind
            await RefreshBackendBindingAsync(ct).ConfigureAwait(false);
            RaiseStateChanged();
            return;
        }

        // The loop is fully stopped before a new one starts, so two loops never register with the
        // server at once.
        await StopPortableHostLoopAsync().ConfigureAwait(false);
        StartPortableHostLoop();
        RaiseStateChanged();
    }

    public async Task DisconnectActiveInboundSessionAsync(CancellationToken ct = default)
    {
        if (_isUsingServiceBackend)
        {
            // Does nothing when no session is known or the client is disconnected; no error is
            // reported to the caller.
            if (_latestServiceSnapshot?.ActiveSession is { } session && _serviceClient.IsConnected)
            {
                await _serviceClient.DisconnectActiveSessionAsync(session.SessionId, ct).ConfigureAwait(false);
            }
        }
        else
        {
            await _portableHost.DisconnectActiveSessionAsync("LocalUserDisconnected").ConfigureAwait(false);
        }
    }

    // Re-evaluate state after the service configuration changes
    public async Task RefreshAfterServiceConfigurationAsync(CancellationToken ct = default)
    {
        // The config is reloaded first so that a fallback to the portable loop inside the refresh
        // uses the new settings.
        _configStore.Reload();
        await RefreshBackendBindingAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call sees 1 and returns at once, making disposal idempotent.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _portableHost.StatusChanged -= OnPortableHostStatusChanged;
        _serviceClient.StatusUpdated -= OnServiceStatusUpdated;
        _serviceClient.IncomingConsentRequested -= OnServiceIncomingConsentRequested;
        _serviceClient.IncomingConsentCancelled -= OnServiceIncomingConsentCancelled;
        _serviceClient.MidSessionElevationRequested -= OnServiceMidSessionElevationRequested;

        if (_monitorCts != null)
        {
            // The monitor is cancelled and awaited before the portable loop stops, so a tick
            // cannot start a new loop after it has been stopped.
            await _monitorCts.CancelAsync().ConfigureAwait(false);
            _monitorCts.Dispose();
            _monitorCts = null;
        }

        if (_monitorTask != null)
        {
            // Errors and cancellation from the monitor task are swallowed so teardown always
            // reaches the host disposal below.
            try { await _monitorTask.ConfigureAwait(false); } catch { }
        }

        await StopPortableHostLoopAsync().ConfigureAwait(false);
        await _portableHost.DisposeAsync().ConfigureAwait(false);
        await _serviceClient.DisposeAsync().ConfigureAwait(false);
    }

    // ──────────────────────────────────────────────────────────────────────
    // Health Monitoring & Backend Rebinding Logic
    // ──────────────────────────────────────────────────────────────────────

    private async Task RunServiceHealthMonitorLoopAsync(CancellationToken ct)
    {
        // Every four seconds; WaitForNextTickAsync throws on cancellation, which the catch below
        // turns into a normal exit.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await RefreshBackendBindingAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshBackendBindingAsync(CancellationToken ct)
    {
        ServiceInstallState installState;
        try
        {
            // A failing query counts as NotInstalled, which sends the code down the portable
            // fallback path.
            installState = _serviceInstaller.QueryServiceState();
        }
        catch
        {
            installState = ServiceInstallState.NotInstalled;
        }

        // Detect changes in configuration & installation
        bool stateChanged = _serviceInstallState != installState;
        _serviceInstallState = installState;

        if (installState == ServiceInstallState.Running)
        {
            // Attempt connection and fetch snapshot
            bool isConnected = _serviceClient.IsConnected;
            // Connecting is tried only when not already connected, with a 1.5-second limit so a
            // stalled service cannot hold up the four-second cycle for long.
            if (!isConnected)
            {
                try
                {
                    isConnected = await _serviceClient.TryConnectAndSubscribeAsync(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
                }
                catch
                {
                    isConnected = false;
                }
            }

            if (isConnected)
            {
                try
                {
                    // If fetching the status fails, the previous snapshot is kept and the switch
                    // to the service still happens.
                    _latestServiceSnapshot = await _serviceClient.GetStatusAsync(ct).ConfigureAwait(false);
                    SyncServiceOverlayBar(_latestServiceSnapshot);
                }
                catch { }

                if (!_isUsingServiceBackend)
                {
                    _isUsingServiceBackend = true;
                    // Quiet down portable host loop to prevent competing server registrations
                    await StopPortableHostLoopAsync().ConfigureAwait(false);
                    // The sync above ran before the flag was set; the service's session bar shows now.
                    SyncServiceOverlayBar(_latestServiceSnapshot);
                    stateChanged = true;
                }

                if (stateChanged) RaiseStateChanged();
                return;
            }
        }

        // Fallback to portable host
        if (_isUsingServiceBackend)
        {
            // Example: the service stops while active, so the state is no longer Running. The flag
            // clears, the snapshot is dropped, the bar hides, and the portable loop starts below.
            _isUsingServiceBackend = false;
            _latestServiceSnapshot = null;
            _overlayPresenter.HideSessionBar();
            stateChanged = true;
        }

        // A loop that ended on its own, such as after an error, also counts as not running, so
        // each fallback tick restarts it.
        if (_portableLoopTask == null || _portableLoopTask.IsCompleted)
        {
            StartPortableHostLoop();
            stateChanged = true;
        }

        if (stateChanged) RaiseStateChanged();
    }

    // ──────────────────────────────────────────────────────────────────────
    // Portable Host Loop Management
    // ──────────────────────────────────────────────────────────────────────

    private void StartPortableHostLoop()
    {
        // An unusable configured URL is replaced by the default server URL rather than stopping
        // the loop from starting.
        if (!ServerUriHelper.TryNormalizeServerWebSocketUri(_configStore.ServerUrl, out var serverUri))
        {
            ServerUriHelper.TryNormalizeServerWebSocketUri(ServerUriHelper.DefaultServerUrl, out serverUri);
        }

        var cts = new CancellationTokenSource();
        // A loop that a refresh started while a restart was stopping is canceled here, not orphaned.
        Interlocked.Exchange(ref _portableLoopCts, cts)?.Cancel();

        // The device ID and registration token are read once here, so changing them needs a
        // restart, while the verifier delegates are called again by the host and pick up rotations
        // without one.
        var deviceId = _configStore.DeviceId;
        var registrationToken = _configStore.ComputeRegistrationToken();

        _portableLoopTask = Task.Run(() => _portableHost.RunPortableHostLoopAsync(
            serverUri,
            deviceId,
            registrationToken,
            GetPortableTempVerifier,
            _configStore.GetUnattendedPasswordVerifierBytes,
            cts.Token,
            () => _configStore.UnattendedAutoElevateAdmin));
    }

    /// <summary>
    /// Both fields are swapped to null before use, so two concurrent stops cannot cancel or await
    /// the same loop twice.
    /// </summary>
    private async Task StopPortableHostLoopAsync()
    {
        var cts = Interlocked.Exchange(ref _portableLoopCts, null);
        if (cts != null)
        {
            await cts.CancelAsync().ConfigureAwait(false);
            cts.Dispose();
        }

        var task = Interlocked.Exchange(ref _portableLoopTask, null);
        if (task != null)
        {
            // Any exception from the ended loop is swallowed; stopping is expected to end it with
            // cancellation.
            try { await task.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so the host cannot change the shared array and a
    /// rotation cannot replace it while it is being copied.
    /// </summary>
    private byte[] GetPortableTempVerifier()
    {
        using (_tempPwdLock.EnterScope())
        {
            return (byte[])_portableTempVerifier.Clone();
        }
    }

    private void OnPortableHostStatusChanged(object? sender, EventArgs e)
    {
        RaiseStateChanged();
    }

    // ──────────────────────────────────────────────────────────────────────
    // Service Host Event Routing
    // ──────────────────────────────────────────────────────────────────────

    private void OnServiceStatusUpdated(object? sender, ServiceStatusSnapshot snapshot)
    {
        // Pushed updates replace the snapshot before the overlay is synced and listeners are told,
        // so handlers read the new values.
        _latestServiceSnapshot = snapshot;
        SyncServiceOverlayBar(snapshot);
        RaiseStateChanged();
    }

    private void SyncServiceOverlayBar(ServiceStatusSnapshot? snapshot)
    {
        // No overlay changes while in portable mode; the portable host is left to handle its own
        // session UI.
        if (!_isUsingServiceBackend)
        {
            return;
        }

        if (snapshot?.ActiveSession is { } active)
        {
            _overlayPresenter.ShowOrUpdateSessionBar(
                active.ControllerDeviceId,
                active.ControllerDisplayName,
                active.GrantedPrivilege,
                () =>
                {
                    // The disconnect runs fire-and-forget from the overlay's callback; its result
                    // is not observed.
                    _ = DisconnectActiveInboundSessionAsync();
                });

            // The count is at least 1, so a reported 0 shows as 1 controller; missing names become
            // an empty list.
            _overlayPresenter.UpdateSessionBarParticipants(
                Math.Max(1, active.ControllerCount),
                active.ControllerDisplayNames ?? Array.Empty<string>());
        }
        else
        {
            _overlayPresenter.HideSessionBar();
        }
    }

    private void OnServiceIncomingConsentRequested(object? sender, ServiceConsentRequestEvent e)
    {
        // The source is stored before the prompt starts so that a cancel event arriving at any
        // time can close this prompt.
        var cts = new CancellationTokenSource();
        _serviceConsentPrompts[e.PendingSessionId] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // The service's timeout is clamped to 5–120 seconds; for example 2 becomes 5 and
                // 300 becomes 120.
                var timeout = TimeSpan.FromSeconds(Math.Clamp(e.TimeoutSeconds, 5, 120));
                var choice = await _overlayPresenter.ShowIncomingConsentAsync(
                    e.ControllerDeviceId,
                    e.ControllerDisplayName,
                    timeout,
                    allowUnattendedOption: true,
                    cts.Token).ConfigureAwait(false);

                // If the service cancelled the request meanwhile, no decision is sent for it.
                if (!cts.IsCancellationRequested)
                {
                    await _serviceClient.SubmitConsentDecisionAsync(
                        e.PendingSessionId,
                        choice,
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                // Whichever of this cleanup or the cancel handler removes the entry disposes the
                // source, so it is disposed once.
                if (_serviceConsentPrompts.TryRemove(e.PendingSessionId, out var oldCts))
                {
                    oldCts.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// Unknown or already finished IDs are ignored because TryRemove fails.
    /// </summary>
    private void OnServiceIncomingConsentCancelled(object? sender, string pendingSessionId)
    {
        if (_serviceConsentPrompts.TryRemove(pendingSessionId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Unlike consent prompts, these are not tracked, so they cannot be cancelled by the service
    /// and always send a decision once the prompt returns.
    /// </summary>
    private void OnServiceMidSessionElevationRequested(object? sender, ServiceMidSessionElevationEvent e)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Same 5–120 second clamp as the consent prompt.
                var timeout = TimeSpan.FromSeconds(Math.Clamp(e.TimeoutSeconds, 5, 120));
                var approved = await _overlayPresenter.ShowMidSessionElevationPromptAsync(
                    e.ControllerDeviceId,
                    e.ControllerDisplayName,
                    timeout,
                    CancellationToken.None).ConfigureAwait(false);

                await _serviceClient.SubmitMidSessionElevationDecisionAsync(
                    e.SessionId,
                    approved,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        });
    }

    /// <summary>
    /// Raised on whichever thread triggered the change, including the monitor and service event
    /// threads, so UI subscribers must marshal to their own thread.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}

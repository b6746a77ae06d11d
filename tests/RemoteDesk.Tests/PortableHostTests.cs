using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Transport;
using RemoteDesk.RelayServer;

namespace RemoteDesk.Tests;

/// <summary>One relay replacement, in process, for the portable host tests.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public Uri WsUri { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The bound address is read from Urls once
        // StartAsync has run.
        _app = RelayServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        WsUri = new Uri(_app.Urls.First().Replace("http://", "ws://") + "/ws");
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public class PortableHostTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private const string TempPassword = "123456";
    private const string UnattendedPassword = "unattended-pw";

    /// <summary>Two 1920×1080 monitors side by side; each capture is 4 KB standing in for a JPEG.</summary>
    private sealed class FakeCapturer : IScreenCapturer
    {
        /// <summary>
        /// Each capture is 4100 bytes, so the viewer's measured bitrate becomes nonzero.
        /// </summary>
        private static readonly byte[] Jpeg = [0xFF, 0xD8, .. new byte[4096], 0xFF, 0xD9];

        public int ActiveMonitorIndex { get; private set; }
        public PixelRect ActiveMonitorBounds => GetMonitorBounds(ActiveMonitorIndex);
        /// <summary>
        /// Math.Max maps the all-monitors index -1 onto monitor 0. Index 1 starts at x = 1920.
        /// </summary>
        public PixelRect GetMonitorBounds(int index) => new(Math.Max(0, index) * 1920, 0, 1920, 1080);
        public IReadOnlyList<MonitorDescriptor> GetMonitors() =>
            [new(0, "D1", "Display 1", 0, 0, 1920, 1080, true, 1.0), new(1, "D2", "Display 2", 1920, 0, 1920, 1080, false, 1.0)];
        public void SelectMonitor(int monitorIndex) => ActiveMonitorIndex = monitorIndex;
        public event EventHandler? DisplayConfigurationChanged { add { } remove { } }
        public void Dispose() { }

        public bool TryCaptureJpegFrame(VideoQualityPreset preset, IBufferWriter<byte> jpegOutput, out CapturedFrameMetadata metadata)
        {
            jpegOutput.Write(Jpeg);
            metadata = new CapturedFrameMetadata(1920, 1080, 5, 5, VideoFrameFlags.None, false);
            return true;
        }
    }

    private sealed class FakeInjector : IInputInjector
    {
        /// <summary>
        /// Packets are enqueued on the host's threads while the test polls Count, so the queue must
        /// be concurrent.
        /// </summary>
        public readonly ConcurrentQueue<object> Played = new();
        public void InjectMouse(in MouseInputPacket packet, PixelRect? targetBounds = null) => Played.Enqueue((packet, targetBounds));
        public void InjectTargetedMouse(in TargetedMouseInputPacket packet) => Played.Enqueue(packet);
        public void InjectKeyboard(in KeyboardInputPacket packet) => Played.Enqueue(packet);
        public void ReleaseAll() { }

        public bool TryInjectSpecialAction(SpecialActionKind action)
        {
            Played.Enqueue(action);
            // Every action is reported as performed except TogglePrivacyScreen.
            return action != SpecialActionKind.TogglePrivacyScreen;
        }
    }

    private sealed class FakeOverlay : IHostOverlayPresenter
    {
        public ConsentChoice Consent = ConsentChoice.Allow;
        /// <summary>
        /// BarShown is set from the host's threads and polled by the test, hence volatile.
        /// </summary>
        public volatile bool BarShown;
        public Action? BarDisconnect;
        public void ShowOrUpdateSessionBar(string id, string name, PrivilegeLevel privilege, Action onDisconnect) => (BarShown, BarDisconnect) = (true, onDisconnect);
        public void UpdateSessionBarParticipants(int controllerCount, IReadOnlyList<string> displayNames) { }
        public void HideSessionBar() => BarShown = false;
        /// <summary>
        /// Answers at once with Consent and ignores the timeout.
        /// </summary>
        public Task<ConsentChoice> ShowIncomingConsentAsync(string deviceId, string displayName, TimeSpan timeout, bool allowUnattendedOption, CancellationToken ct) => Task.FromResult(Consent);
        public Task<bool> ShowMidSessionElevationPromptAsync(string deviceId, string displayName, TimeSpan timeout, CancellationToken ct) => Task.FromResult(true);
    }

    private sealed class FakeElevation(bool elevated) : IElevationCoordinator
    {
        public bool IsCurrentProcessElevated => elevated;
        /// <summary>
        /// Privilege follows elevation: Admin when elevated, otherwise Standard.
        /// </summary>
        public PrivilegeLevel GetCurrentProcessPrivilege() => elevated ? PrivilegeLevel.Admin : PrivilegeLevel.Standard;
        public Task<int?> RunElevatedServiceConfigDialogAsync(ServiceConfigLaunchOptions options, CancellationToken ct) => Task.FromResult<int?>(null);
    }

    /// <summary>The portable host on the relay under a fresh ID, with the verifiers of the two passwords.</summary>
    private sealed class Host : IAsyncDisposable
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _loop;

        public Host(Uri relayUri, bool elevated)
        {
            Orchestrator = new PortableHostSessionOrchestrator(() => new FakeCapturer(), Injector, new FakeElevation(elevated), Overlay);
            // The loop receives verifier factories rather than passwords. They are invoked each
            // time the host needs a verifier.
            _loop = Task.Run(() => Orchestrator.RunPortableHostLoopAsync(relayUri, Id, "token-" + Id,
                () => AuthCrypto.ComputePasswordVerifier(Id, TempPassword),
                () => AuthCrypto.ComputePasswordVerifier(Id, UnattendedPassword), _cts.Token, () => false));
        }

        public string Id { get; } = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        public FakeInjector Injector { get; } = new();
        public FakeOverlay Overlay { get; } = new();
        public PortableHostSessionOrchestrator Orchestrator { get; }

        /// <summary>
        /// Cancel first, then wait for the loop to end, failing after Timeout rather than hanging.
        /// Only then dispose the orchestrator the loop was using.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _cts.CancelAsync();
            await _loop.WaitAsync(Timeout);
            await Orchestrator.DisposeAsync();
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        // The condition is checked once more so one met right at the deadline still passes, and a
        // failure is reported at this assert.
        Assert.True(condition());
    }

    private async Task<Host> StartHostAsync(bool elevated = false)
    {
        var host = new Host(relay.WsUri, elevated);
        // Viewers connect only after the host reports its relay connection.
        await WaitUntil(() => host.Orchestrator.IsServerConnected);
        return host;
    }

    private async Task<ClientSessionOrchestrator> ConnectAsync(Host host, string? password)
    {
        var viewer = new ClientSessionOrchestrator();
        // "111222333" and "Viewer" identify the viewer side. A null password asks the host's local
        // user for consent instead.
        await viewer.ConnectAsync(relay.WsUri, "111222333", "Viewer", host.Id, password, false, false, (_, _) => ValueTask.CompletedTask)
            .WaitAsync(Timeout);
        return viewer;
    }

    [Fact]
    public async Task TemporaryPassword_GrantsAdmin_VideoReachesTheViewer_AndTheBarEndsTheSession()
    {
        await using var host = await StartHostAsync();
        await using var viewer = await ConnectAsync(host, TempPassword);

        // The temporary password yields Admin even though this host is not elevated.
        Assert.Equal(PrivilegeLevel.Admin, viewer.RemotePrivilege);
        await WaitUntil(() => host.Orchestrator.CurrentSession?.GrantedPrivilege == PrivilegeLevel.Admin);
        // The frames are counted as they arrive; the JPEG decode (WPF) does not run here.
        await WaitUntil(() => viewer.LatestBitrateKbps > 0 && viewer.RemoteMonitors.Count == 2);
        Assert.True(host.Overlay.BarShown);

        // This acts as pressing disconnect on the host's session bar. The viewer records the end
        // as Kicked.
        host.Overlay.BarDisconnect!();
        await WaitUntil(() => viewer.State == ClientSessionState.Disconnected && host.Orchestrator.CurrentSession is null && !host.Overlay.BarShown);
        Assert.Equal(SessionEndReason.Kicked, viewer.EndReason);
    }

    [Fact]
    public async Task WrongPassword_IsRejectedAsUnauthorized()
    {
        await using var host = await StartHostAsync();
        await using var viewer = new ClientSessionOrchestrator();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            viewer.ConnectAsync(relay.WsUri, "111222333", "Viewer", host.Id, "654321", false, false, (_, _) => ValueTask.CompletedTask).WaitAsync(Timeout));
        Assert.Equal(ConnectErrorCode.Unauthorized, viewer.LastErrorCode);
        Assert.Null(host.Orchestrator.CurrentSession);
    }

    [Theory]
    [InlineData(ConsentChoice.Allow)]
    [InlineData(ConsentChoice.Deny)]
    public async Task ApprovalMode_FollowsTheLocalUsersAnswer(ConsentChoice answer)
    {
        await using var host = await StartHostAsync();
        // With no password, the connection depends on this consent answer.
        host.Overlay.Consent = answer;

        if (answer == ConsentChoice.Allow)
        {
            await using var viewer = await ConnectAsync(host, null);
            Assert.Equal(PrivilegeLevel.Admin, viewer.RemotePrivilege);
            return;
        }

        await using var refused = new ClientSessionOrchestrator();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            refused.ConnectAsync(relay.WsUri, "111222333", "Viewer", host.Id, null, false, false, (_, _) => ValueTask.CompletedTask).WaitAsync(Timeout));
        Assert.Equal(ConnectErrorCode.RejectedByUser, refused.LastErrorCode);
    }

    [Fact]
    public async Task MouseKeyAndSpecialKeys_ReachTheInjector()
    {
        await using var host = await StartHostAsync();
        await using var viewer = await ConnectAsync(host, TempPassword);

        var click = new MouseInputPacket(MouseAction.ButtonDown, MouseButtonKind.Left, 0.5f, 0.5f);
        await viewer.SendMouseInputAsync(click);
        await viewer.SendTargetedMouseInputAsync(1, click);
        await viewer.SendKeyboardInputAsync(new KeyboardInputPacket(KeyboardAction.KeyDown, 0x41));
        await viewer.SendSpecialActionAsync(SpecialActionKind.WinD);
        // Waiting for all four packets keeps the comparison below from racing the host. The queue
        // keeps arrival order.
        await WaitUntil(() => host.Injector.Played.Count == 4);

        // A plain packet lands on the captured monitor, a targeted one on its own monitor.
        Assert.Equal<object>(
            [(click, (PixelRect?)new PixelRect(0, 0, 1920, 1080)), (click, (PixelRect?)new PixelRect(1920, 0, 1920, 1080)),
                new KeyboardInputPacket(KeyboardAction.KeyDown, 0x41), SpecialActionKind.WinD],
            host.Injector.Played);
    }

    [Fact]
    public async Task ViewOnly_DropsInputButLetsKeyReleasesThrough()
    {
        await using var host = await StartHostAsync();
        await using var viewer = await ConnectAsync(host, TempPassword);
        viewer.IsViewOnly = true;

        await viewer.SendMouseInputAsync(new MouseInputPacket(MouseAction.ButtonDown, MouseButtonKind.Left, 0.5f, 0.5f));
        await viewer.SendKeyboardInputAsync(new KeyboardInputPacket(KeyboardAction.KeyDown, 0x41));
        await viewer.SendKeyboardInputAsync(new KeyboardInputPacket(KeyboardAction.KeyUp, 0x41));
        await viewer.SendKeyboardInputAsync(new KeyboardInputPacket(KeyboardAction.ReleaseAll));
        await WaitUntil(() => host.Injector.Played.Count == 2);

        // Key-downs and the click are dropped, but key-up and release-all still arrive, so nothing
        // stays held on the host.
        Assert.Equal<object>(
            [new KeyboardInputPacket(KeyboardAction.KeyUp, 0x41), new KeyboardInputPacket(KeyboardAction.ReleaseAll)],
            host.Injector.Played);
    }

    [Fact]
    public async Task UploadAndDownload_GoThroughTheHost()
    {
        await using var host = await StartHostAsync();
        await using var viewer = await ConnectAsync(host, TempPassword);
        var dir = Directory.CreateTempSubdirectory("rd-host-").FullName;
        try
        {
            var local = Path.Combine(dir, "up.bin");
            // 150,000 random bytes, compared in full after each direction, so any corruption in
            // transit shows up.
            var bytes = new byte[150_000];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(local, bytes);
            var remoteDir = Directory.CreateDirectory(Path.Combine(dir, "remote")).FullName;

            await viewer.WaitForFileTransferCompletionAsync(await viewer.UploadFilesToRemoteAsync([local], remoteDir)).WaitAsync(Timeout);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(remoteDir, "up.bin")));

            var downloads = Path.Combine(dir, "down");
            await viewer.WaitForFileTransferCompletionAsync(
                await viewer.DownloadFilesFromRemoteAsync([Path.Combine(remoteDir, "up.bin")], downloads)).WaitAsync(Timeout);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(downloads, "up.bin")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Chat_TravelsBothWays()
    {
        await using var host = await StartHostAsync();
        await using var viewer = await ConnectAsync(host, TempPassword);
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raised the event.
        var atHost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var atViewer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Orchestrator.ChatMessageReceived += (_, m) => atHost.TrySetResult(m.Text);
        viewer.ChatMessageReceived += (_, m) => atViewer.TrySetResult(m.Text);

        await viewer.SendChatMessageAsync("xin chào");
        // Leading and trailing spaces are trimmed in transit, as the assertion below expects.
        await host.Orchestrator.SendChatMessageAsync("  chào bạn ");

        Assert.Equal("xin chào", await atHost.Task.WaitAsync(Timeout));
        Assert.Equal("chào bạn", await atViewer.Task.WaitAsync(Timeout));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnattendedPassword_GrantsStandard_AndOnlyAnElevatedHostGrantsAdmin(bool elevated)
    {
        await using var host = await StartHostAsync(elevated);
        await using var viewer = await ConnectAsync(host, UnattendedPassword);
        // The unattended password grants only Standard, whether or not the host is elevated.
        Assert.Equal(PrivilegeLevel.Standard, viewer.RemotePrivilege);

        // Below Admin, locking the workstation is refused with the service's notice.
        var notice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.HostSystemStateChanged += (_, m) => notice.TrySetResult(m.InfoMessage);
        await viewer.SendSpecialActionAsync(SpecialActionKind.WinL);
        Assert.Contains("Cần nâng quyền", await notice.Task.WaitAsync(Timeout));
        Assert.Empty(host.Injector.Played);

        // Sending the unattended password again requests elevation. An elevated host raises the
        // session to Admin; a non-elevated one denies and stays at Standard.
        await viewer.ElevateWithPasswordAsync(UnattendedPassword).WaitAsync(Timeout);
        var expected = elevated ? PrivilegeLevel.Admin : PrivilegeLevel.Standard;
        await WaitUntil(() => viewer.RemotePrivilege == expected && host.Orchestrator.CurrentSession?.GrantedPrivilege == expected);
        Assert.Equal(elevated ? ElevationState.Elevated : ElevationState.Denied, viewer.ElevationState);
    }

    [Fact]
    public async Task DesktopSession_PacesFramesByAcks_AndTagsMonitorStreams()
    {
        var sent = new ConcurrentQueue<byte[]>();
        await using var desktop = new HostDesktopSession(() => new FakeCapturer(), new FakeInjector(), (buffer, length) =>
        {
            // The buffer is rented and goes back to the pool right away, so its used length is
            // copied out first.
            sent.Enqueue(buffer[..length]);
            ArrayPool<byte>.Shared.Return(buffer);
        });
        desktop.Start();

        // Without acks, the session stops sending after MaxUnacknowledgedFrames frames.
        await WaitUntil(() => sent.Count >= HostDesktopSession.MaxUnacknowledgedFrames);
        var waited = Stopwatch.StartNew();
        await Task.Delay(300);
        // Past the stall timeout a frame goes without an ack, so a slow machine only checks the start.
        if (waited.ElapsedMilliseconds < HostDesktopSession.AckStallTimeoutMs / 2)
        {
            Assert.Equal(HostDesktopSession.MaxUnacknowledgedFrames, sent.Count);
        }

        desktop.SetMonitorStreams([0, 1]);
        var before = sent.Count;
        // Acking sequence number `before` covers every frame sent so far, which reopens the
        // window.
        Span<byte> ack = stackalloc byte[BinaryPacketSerializer.FrameAckSize];
        BinaryPacketSerializer.WriteFrameAck(ack, new FrameAckPacket((uint)before));
        Assert.True(desktop.HandleBinaryPacket(ack));
        // Two more frames are expected, one per subscribed monitor.
        await WaitUntil(() => sent.Count >= before + 2);

        var frames = sent.ToArray();
        Assert.True(BinaryPacketSerializer.TryReadVideoFrame(frames[1], out var second, out _));
        // Sequence numbers start at 1, so the second frame carries 2.
        Assert.Equal(2u, second.FrameSeq);
        Assert.True(BinaryPacketSerializer.TryReadMultiMonitorVideoFrame(frames[before], out var third, out _));
        Assert.True(BinaryPacketSerializer.TryReadMultiMonitorVideoFrame(frames[before + 1], out var fourth, out _));
        // Monitors 0 and 1, in either order, sum to 1. Numbering continues without a gap across
        // the switch to tagged frames.
        Assert.Equal((1, (uint)before + 2), (third.MonitorIndex + fourth.MonitorIndex, fourth.Frame.FrameSeq));
    }

    [Fact]
    public async Task RelayClosingTheSocketCleanlyMidSession_EndsTheViewersSession()
    {
        // A relay that starts the session, then closes the socket without a SessionEnd.
        await using var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext context) =>
        {
            await using var socket = new FramedWebSocket(await context.WebSockets.AcceptWebSocketAsync());
            // The viewer's first message is read and discarded. This relay starts the session
            // whatever it contains.
            using (await socket.ReceiveMessageAsync()) { }
            await socket.SendControlAsync(new SessionStartedMessage("s1", "111222333", "Viewer", "PC-A", PrivilegeLevel.Admin,
                HostExecutionMode.ForegroundUser, 1, false, false));
            await socket.CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, "Relay stopping");
            while (await socket.ReceiveMessageAsync() is { } rest) rest.Dispose();
        });
        await app.StartAsync();
        await using var viewer = new ClientSessionOrchestrator();

        // This relay never checks the target ID.
        await viewer.ConnectAsync(new Uri(app.Urls.First().Replace("http://", "ws://") + "/ws"), "111222333", "Viewer", "123456789",
            null, false, false, (_, _) => ValueTask.CompletedTask).WaitAsync(Timeout);

        await WaitUntil(() => viewer.State == ClientSessionState.Disconnected);
        Assert.Equal(SessionEndReason.PeerClosed, viewer.EndReason);
    }

    /// <summary>Answers every call with its return type's default, or what the handler gives.</summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        private Func<string, object?[], object?>? _handler;

        public static T Create(Func<string, object?[], object?> handler)
        {
            // DispatchProxy builds the instance itself, so the handler can only be set after
            // creation.
            var proxy = DispatchProxy.Create<T, Stub<T>>();
            ((Stub<T>)(object)proxy)._handler = handler;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            // When the handler returns null, a default is used: a completed Task, a Task<T>
            // holding default(T), or a default value type. A default ValueTask is already
            // complete. References and void get null.
            return _handler!(method.Name, args ?? [])
                ?? (type == typeof(Task) ? Task.CompletedTask
                    : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
                        ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()).Invoke(null, [null])
                        : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }

    private sealed class FakeInstaller(ServiceInstallState state) : IServiceInstaller
    {
        public ServiceInstallState QueryServiceState() => state;
        public Task InstallAndStartAsync(ServiceInstallSeed seed, CancellationToken ct = default) => Task.CompletedTask;
        public Task StopAndUninstallAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    [Theory]
    [InlineData(ServiceInstallState.NotInstalled, true)]
    [InlineData(ServiceInstallState.Running, false)]
    public async Task Coordinator_RunsThePortableLoopOnlyWithoutTheService(ServiceInstallState state, bool portable)
    {
        var dir = Directory.CreateTempSubdirectory("rd-hmc-").FullName;
        var store = new ClientConfigStore(Path.Combine(dir, "client-config.json"));
        store.SetServerUrl("127.0.0.1:5099");
        var loop = new TaskCompletionSource<object?[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var portableHost = Stub<IHostSessionOrchestrator>.Create((name, args) => name == nameof(IHostSessionOrchestrator.RunPortableHostLoopAsync)
            && loop.TrySetResult(args) ? Task.Delay(System.Threading.Timeout.Infinite, (CancellationToken)args[5]!) : null);
        var service = Stub<IServiceControlClient>.Create((name, _) => name == "get_IsConnected" ? true : null);
        var coordinator = new HostModeCoordinator(store, portableHost, service, new FakeInstaller(state), new FakeElevation(false), new FakeOverlay());
        try
        {
            await coordinator.StartAsync();
            Assert.Equal(!portable, coordinator.IsServiceBackendActive);
            if (!portable)
            {
                // While the service is running, the portable loop is never started.
                Assert.False(loop.Task.IsCompleted);
                return;
            }

            var args = await loop.Task.WaitAsync(Timeout);
            Assert.Equal(["ws://127.0.0.1:5099/ws", store.DeviceId, store.ComputeRegistrationToken()], [args[0]!.ToString(), args[1], args[2]]);
            // The temporary verifier is read on demand: a rotation reaches the running loop.
            var verifier = (Func<byte[]>)args[3]!;
            Assert.Equal(AuthCrypto.ComputePasswordVerifier(store.DeviceId, coordinator.EffectiveTemporaryPassword), verifier());
            await coordinator.RotateTemporaryPasswordAsync();
            Assert.Equal(AuthCrypto.ComputePasswordVerifier(store.DeviceId, coordinator.EffectiveTemporaryPassword), verifier());
        }
        finally
        {
            await coordinator.DisposeAsync();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Coordinator_RetryWhileARefreshRuns_LeavesOnlyTheLastLoopUncanceled()
    {
        var dir = Directory.CreateTempSubdirectory("rd-hmc-").FullName;
        var store = new ClientConfigStore(Path.Combine(dir, "client-config.json"));
        var tokens = new ConcurrentQueue<CancellationToken>();
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each loop runs until canceled and then ends once the test releases it.
        var portableHost = Stub<IHostSessionOrchestrator>.Create((name, args) =>
        {
            if (name != nameof(IHostSessionOrchestrator.RunPortableHostLoopAsync)) return null;
            tokens.Enqueue((CancellationToken)args[5]!);
            return Task.Delay(System.Threading.Timeout.Infinite, (CancellationToken)args[5]!).ContinueWith(_ => release.Task).Unwrap();
        });
        var coordinator = new HostModeCoordinator(store, portableHost, Stub<IServiceControlClient>.Create((_, _) => null),
            new FakeInstaller(ServiceInstallState.NotInstalled), new FakeElevation(false), new FakeOverlay());
        try
        {
            await coordinator.StartAsync();
            await WaitUntil(() => tokens.Count == 1);

            // The retry waits for the first loop to end; a refresh (as the monitor's tick) starts one meanwhile.
            var retry = coordinator.RetryConnectionNowAsync();
            // Each poll calls the refresh again, until one has completed and a second loop has
            // started.
            await WaitUntil(() => coordinator.RefreshAfterServiceConfigurationAsync().IsCompleted && tokens.Count == 2);
            release.SetResult();
            await retry.WaitAsync(Timeout);
            // The third loop belongs to the retry and starts only after the first loop has ended.
            await WaitUntil(() => tokens.Count >= 3);

            // Every loop except the newest must have been canceled.
            Assert.All(tokens.SkipLast(1), t => Assert.True(t.IsCancellationRequested));
            Assert.False(tokens.Last().IsCancellationRequested);
        }
        finally
        {
            await coordinator.DisposeAsync();
            Directory.Delete(dir, recursive: true);
        }
    }
}

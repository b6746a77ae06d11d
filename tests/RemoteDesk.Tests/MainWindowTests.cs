using System.Net.WebSockets;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.UI;
using RemoteDesk.App.ViewModels;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.Tests;

/// <summary>The main window's view model over the real host coordinator and config store, as App builds it.</summary>
public sealed class MainWindowTests(RelayFixture relay) : IClassFixture<RelayFixture>, IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly string _dir = Directory.CreateTempSubdirectory("rd-main-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static T Stub<T>(Func<string, object?[], object?>? handler = null) where T : class =>
        PortableHostTests.Stub<T>.Create(handler ?? ((_, _) => null));

    private ClientConfigStore CreateStore(string relayUrl)
    {
        var store = new ClientConfigStore(Path.Combine(_dir, "client-config.json"));
        store.SetServerUrl(relayUrl);
        return store;
    }

    /// <summary>The viewer delegate runs the handshake as App's does, with no window to render into.</summary>
    private static MainWindowViewModel CreateViewModel(ClientConfigStore store, Func<IClientSessionOrchestrator> sessions)
    {
        var coordinator = new HostModeCoordinator(store, Stub<IHostSessionOrchestrator>(), Stub<IServiceControlClient>(),
            Stub<IServiceInstaller>(), Stub<IElevationCoordinator>(), Stub<IHostOverlayPresenter>());
        // vm is declared before it is assigned so the viewer delegate can capture it. The delegate
        // runs only during a connect, and by then the constructor has returned.
        MainWindowViewModel? vm = null;
        vm = new MainWindowViewModel(store, coordinator, Stub<IElevationCoordinator>(), sessions,
            (session, policy, ct) => vm!.ExecuteOutboundSessionHandshakeAsync(session, policy, (_, _) => ValueTask.CompletedTask, ct),
            () => { });
        return vm;
    }

    [Fact]
    public async Task Presence_ShowsARegisteredHostOnline_AndAnUnknownOneOffline()
    {
        // Random nine-digit IDs keep this test's hosts apart from the others registered on the
        // shared relay.
        string onlineId = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        string offlineId = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(relay.WsUri, CancellationToken.None);
        await using var host = new FramedWebSocket(ws);
        await host.SendControlAsync(new RegisterHostMessage(onlineId, "token", PrivilegeLevel.User, HostExecutionMode.ForegroundUser, false, 1, "PC-A"));
        // The relay answers once the host is registered.
        using (await host.ReceiveMessageAsync().AsTask().WaitAsync(Timeout)) { }

        var store = CreateStore(relay.WsUri.AbsoluteUri);
        store.RecordRecentSession(onlineId, "PC-A");
        store.RecordRecentSession(offlineId, null);
        using var vm = CreateViewModel(store, () => Stub<IClientSessionOrchestrator>());

        await vm.RefreshRecentHostsPresenceAsync().WaitAsync(Timeout);

        // The most recently recorded session is listed first, so offlineId comes before onlineId.
        Assert.Equal([(offlineId, false), (onlineId, true)], vm.RecentSessions.Select(r => (r.NormalizedId, r.IsOnline)));
    }

    [Theory]
    [InlineData(ConnectErrorCode.Unauthorized, true)]
    [InlineData(ConnectErrorCode.TargetOffline, false)]
    public async Task Connect_WrongPassword_ForgetsTheSavedOne_AndOpensThePrompt(ConnectErrorCode code, bool wrongPassword)
    {
        var store = CreateStore("ws://127.0.0.1:1/ws");
        store.RecordRecentSession("123456789", "PC-B");
        store.SetSavedTargetPassword("123456789", "old-pw");
        object?[]? connectArgs = null;
        var session = Stub<IClientSessionOrchestrator>((name, args) =>
        {
            if (name == nameof(IClientSessionOrchestrator.ConnectAsync))
            {
                connectArgs = args;
                // The rejection is signalled by the faulted task. The kind of rejection is read
                // from LastErrorCode, answered below.
                return Task.FromException(new InvalidOperationException("rejected"));
            }

            // Property reads reach the proxy under their getter name, "get_" followed by the
            // property name.
            return name == "get_" + nameof(IClientSessionOrchestrator.LastErrorCode) ? code : null;
        });
        using var vm = CreateViewModel(store, () => session);

        // Typing the ID fills in its saved password.
        vm.TargetDeviceIdInput = "123 456 789";
        await vm.ConnectRemoteCommand.ExecuteAsync(null).WaitAsync(Timeout);

        // Index 4 is the password argument of ConnectAsync.
        Assert.Equal("old-pw", connectArgs![4]);
        Assert.Equal(wrongPassword, vm.IsConnectPasswordPromptOpen);
        Assert.Equal(wrongPassword, vm.HasPromptPasswordError);
        Assert.Equal(!wrongPassword, vm.HasConnectError);
        // The saved password is forgotten only on Unauthorized. Any other error keeps it and shows
        // a plain connect error instead of the prompt.
        Assert.Equal(!wrongPassword, store.TryGetSavedTargetPassword("123456789", out _));
        // Connecting is cleared on both failure paths.
        Assert.False(vm.IsConnecting);
    }
}

using System.Windows;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.UI;
using RemoteDesk.App.ViewModels;

namespace RemoteDesk.App;

/// <summary>
/// The WPF application of the windowed modes; created on Program.Main's STA thread, which becomes
/// the UI thread.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// The main window over the real classes: the portable host and the service pipe behind
    /// HostModeCoordinator, the client sessions behind the viewer windows.
    /// </summary>
    public int RunInteractiveUi()
    {
        var configStore = new ClientConfigStore();
        var dependencies = new WpfHostDependencies(
            () => new GdiBitBltScreenCapturer(),
            new SendInputInjector(),
            new UacElevationCoordinator(),
            new NamedPipeServiceControlClient(),
            new ScmServiceInstaller());
        var overlayPresenter = new WpfHostOverlayPresenter();
        // The portable host's side of the clipboard; it listens on the main window once that has a handle.
        var hostClipboard = new SafeClipboardSynchronizer { AutoSyncEnabled = true };
        var portableHost = new PortableHostSessionOrchestrator(
            dependencies.ScreenCapturerFactory,
            dependencies.InputInjector,
            dependencies.ElevationCoordinator,
            overlayPresenter,
            hostClipboard);
        // The host user's side of the session chat, as the desktop agent shows it in service mode.
        HostChatWindow? chatWindow = null;
        portableHost.ChatMessageReceived += (_, chat) => Dispatcher.InvokeAsync(() =>
        {
            if (chatWindow is null)
            {
                chatWindow = new HostChatWindow(text => _ = portableHost.SendChatMessageAsync(text));
                chatWindow.Closed += (_, _) => chatWindow = null;
            }

            chatWindow.AppendMessage(chat.SenderDisplayName, chat.Text, DateTimeOffset.FromUnixTimeMilliseconds(chat.SentUnixMs));
            chatWindow.Show();
        });
        var hostCoordinator = new HostModeCoordinator(
            configStore,
            portableHost,
            dependencies.ServiceControlClient,
            dependencies.ServiceInstaller,
            dependencies.ElevationCoordinator,
            overlayPresenter);

        MainWindowViewModel? viewModel = null;
        viewModel = new MainWindowViewModel(
            configStore,
            hostCoordinator,
            dependencies.ElevationCoordinator,
            () => new ClientSessionOrchestrator(),
            (session, selfPolicy, ct) => OpenViewerWindowAsync(viewModel!, configStore, session, selfPolicy, ct),
            () => ShowServiceConfigDialog(configStore, dependencies.ServiceInstaller, dependencies.ServiceControlClient),
            serviceInstaller: dependencies.ServiceInstaller);
        // UI.MainWindow: in namespace RemoteDesk.App a bare MainWindow means Application.MainWindow.
        var mainWindow = new UI.MainWindow(viewModel);
        mainWindow.SourceInitialized += (_, _) => hostClipboard.AttachToWindow(mainWindow);

        Startup += async (_, _) => await hostCoordinator.StartAsync().ConfigureAwait(true);
        try
        {
            return Run(mainWindow);
        }
        finally
        {
            viewModel.Dispose();
            hostCoordinator.DisposeAsync().AsTask().GetAwaiter().GetResult();
            hostClipboard.Dispose();
        }
    }

    /// <summary>
    /// The service settings dialog as its own process (started elevated by
    /// UacElevationCoordinator.RunElevatedServiceConfigDialogAsync); the parent only waits for the exit.
    /// </summary>
    public int RunServiceConfigDialog(string? seedConfigPath, bool autoInstallAndClose)
    {
        var serviceClient = new NamedPipeServiceControlClient();
        try
        {
            ServiceConfigWindow? window = null;
            var viewModel = new ServiceConfigViewModel(
                new ClientConfigStore(seedConfigPath),
                new ScmServiceInstaller(),
                serviceClient,
                () => window?.Close(),
                autoInstallAndClose);
            window = new ServiceConfigWindow(viewModel);
            return Run(window);
        }
        finally
        {
            serviceClient.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Connects the session while the main window shows the progress (and the cancel and password
    /// controls of a wait for consent), then shows the viewer. Returns when the handshake ends.
    /// </summary>
    private static async Task OpenViewerWindowAsync(
        MainWindowViewModel mainViewModel,
        IClientConfigStore configStore,
        IClientSessionOrchestrator session,
        SelfConnectionPolicy selfPolicy,
        CancellationToken ct)
    {
        // Taken now: a reconnect later uses this attempt's target and password, not the boxes'.
        var credentials = mainViewModel.GetPendingTargetCredentialsSnapshot();
        var viewer = new RemoteViewerViewModel(
            session,
            configStore,
            selfPolicy,
            reconnectCallbackAsync: (rv, rct) => mainViewModel.ReconnectOutboundSessionAsync(
                rv.Session, credentials.CleanTargetId, credentials.Password, selfPolicy, rv.RenderDecodedStagingFrameAsync, rct));
        var window = new RemoteViewerWindow(viewer);
        try
        {
            await mainViewModel.ExecuteOutboundSessionHandshakeAsync(session, selfPolicy, viewer.RenderDecodedStagingFrameAsync, ct).ConfigureAwait(true);
        }
        catch
        {
            // Closing disposes the viewer's view model, which never reached a session to end.
            window.Close();
            throw;
        }

        window.Show();
    }

    /// <summary>The in-process dialog of an elevated main window; modal, so the caller refreshes after it.</summary>
    private void ShowServiceConfigDialog(IClientConfigStore configStore, IServiceInstaller serviceInstaller, IServiceControlClient serviceClient)
    {
        ServiceConfigWindow? dialog = null;
        dialog = new ServiceConfigWindow(new ServiceConfigViewModel(configStore, serviceInstaller, serviceClient, () => dialog?.Close()))
        {
            Owner = MainWindow
        };
        dialog.ShowDialog();
    }
}

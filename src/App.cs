using System.Windows;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.UI;
using RemoteDesk.App.ViewModels;

namespace RemoteDesk.App;

/// <summary>
/// The WPF application of the windowed modes; created on Program.Main's STA thread.
/// </summary>
public sealed class App : Application
{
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
}

using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.SystemServices.Elevation;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;

namespace RemoteDesk.App.UI;

/// <summary>The WPF host's dependency set, passed as ONE parameter object.</summary>
public sealed record WpfHostDependencies(
    Func<IScreenCapturer> ScreenCapturerFactory,
    IInputInjector InputInjector,
    IElevationCoordinator ElevationCoordinator,
    IServiceControlClient ServiceControlClient,
    IServiceInstaller ServiceInstaller);

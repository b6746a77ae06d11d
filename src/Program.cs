using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesk.App.SystemServices;
using RemoteDesk.App.SystemServices.Service;
using RemoteDesk.App.UI;

namespace RemoteDesk.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        switch (ParseMode(args))
        {
            // The admin relaunch (no arguments) and the elevated resume start the same main window;
            // the relay URL comes from the config store.
            case AppCliMode.InteractiveUi:
            case AppCliMode.ElevatedResume:
                return RunInteractiveUi();
            case AppCliMode.Service:
                return ServiceModeRunner.Run(args);
            case AppCliMode.DesktopAgent:
                // The form the service's agent spawner writes: --desktop-agent --pipe <name> --mode
                // User|System. The overlay factory runs on the agent's own STA thread.
                return DesktopAgentRunner.Run(
                    ReadOptionValue(args, "--pipe")!,
                    Enum.Parse<DesktopAgentExecutionMode>(ReadOptionValue(args, "--mode")!),
                    () => new WpfHostOverlayPresenter());
            case AppCliMode.ConfigureService:
                return RunServiceConfigDialog(args);
            default:
                Console.Error.WriteLine($"Unknown command line: {string.Join(' ', args)}");
                return 2;
        }
    }

    // The WPF modes run in methods of their own: Main itself then loads no WPF assembly, so an
    // unknown flag (and the service) starts without it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunInteractiveUi() => new App().RunInteractiveUi();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunServiceConfigDialog(string[] args) =>
        new App().RunServiceConfigDialog(ReadOptionValue(args, "--seed-config"), args.Contains("--auto-install"));

    /// <summary>Turns the command line into a start mode; null for an unknown flag.</summary>
    public static AppCliMode? ParseMode(string[] args) => args.FirstOrDefault() switch
    {
        null => AppCliMode.InteractiveUi,
        "--service" => AppCliMode.Service,
        "--configure-service" => AppCliMode.ConfigureService,
        "--elevated-resume" => AppCliMode.ElevatedResume,
        "--desktop-agent" => AppCliMode.DesktopAgent,
        _ => null,
    };

    /// <summary>The value after a flag (<c>--seed-config &lt;path&gt;</c>); null when absent.</summary>
    public static string? ReadOptionValue(string[] args, string flag)
    {
        int index = Array.IndexOf(args, flag);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

/// <summary>
/// Startup modes; each member has an explicit numeric value.
/// </summary>
public enum AppCliMode
{
    InteractiveUi = 0,
    ElevatedResume = 1,
    Service = 2,
    DesktopAgent = 3,
    ConfigureService = 4,
}

public enum DesktopAgentExecutionMode
{
    User = 0,
    System = 1
}

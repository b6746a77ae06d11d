using Microsoft.Extensions.DependencyInjection;

namespace RemoteDesk.App;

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

/*
 * Builds a generic host that runs under the Windows service lifetime with a fixed service name,
 * registers RemoteDeskWindowsService as its hosted work, and blocks until the host shuts down.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace RemoteDesk.App.SystemServices.Service;

public static class ServiceModeRunner
{
    public const string ServiceName = "RemoteDeskService";

    public static int Run(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = ServiceName;
        });
        builder.Services.AddHostedService<RemoteDeskWindowsService>();

        using var host = builder.Build();
        // Blocks until the host stops; the host is disposed when Run returns.
        host.Run();
        // Reached only after a normal shutdown, so the exit code is always zero.
        return 0;
    }
}

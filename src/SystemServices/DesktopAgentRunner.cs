/*
 * Runs the desktop agent to completion on the calling thread: checks the pipe name and overlay
 * factory, builds a DesktopAgentRuntime, blocks on its ExecuteAsync and returns the resulting exit
 * code, disposing the runtime afterwards.
 */
using System;
using System.Runtime.Versioning;
using RemoteDesk.App.SystemServices.Agent;
using RemoteDesk.App.UI;

namespace RemoteDesk.App.SystemServices;

/// <summary>Thin entry façade that runs the desktop agent and returns its exit code.</summary>
[SupportedOSPlatform("windows")]
public static class DesktopAgentRunner
{
    public static int Run(string agentPipeName, DesktopAgentExecutionMode executionMode, Func<IHostOverlayPresenter> overlayPresenterFactory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentPipeName);
        ArgumentNullException.ThrowIfNull(overlayPresenterFactory);

        using DesktopAgentRuntime runtime = new(agentPipeName, executionMode, overlayPresenterFactory);
        // GetAwaiter().GetResult() rethrows the runtime's original exception rather than wrapping
        // it in an AggregateException.
        return runtime.ExecuteAsync().GetAwaiter().GetResult();
    }
}

using System.Windows.Threading;

namespace RemoteDesk.App.ViewModels;

/// <summary>
/// The toolkit's ObservableObject plus the dispatcher of the thread that created the view model,
/// so state raised from session threads reaches bindings on the UI thread.
/// </summary>
public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly Thread _ownerThread = Thread.CurrentThread;
    private Dispatcher? _ownerDispatcher;

    /// <summary>The dispatcher of the thread that created the view model; null while that thread has none.</summary>
    protected Dispatcher? OwnerDispatcher => _ownerDispatcher ??= Dispatcher.FromThread(_ownerThread);

    /// <summary>
    /// Runs inline on the creating thread, or when there is no dispatcher to queue on (that thread
    /// has none, or off Windows, where WPF is absent); otherwise queues the action on the owner
    /// dispatcher and returns at once.
    /// </summary>
    protected void DispatchToUi(Action action)
    {
        if (Thread.CurrentThread == _ownerThread || !OperatingSystem.IsWindows() || !TryQueueOnOwnerDispatcher(action))
        {
            action();
        }
    }

    private bool TryQueueOnOwnerDispatcher(Action action)
    {
        var dispatcher = OwnerDispatcher;
        if (dispatcher is null)
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }
}

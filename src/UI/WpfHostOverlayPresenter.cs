using System.Windows.Threading;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;

namespace RemoteDesk.App.UI;

/// <summary>
/// WPF windows for the host's prompts and session bar. The presenter belongs to the thread that
/// creates it, which must be an STA thread running a Dispatcher (the UI thread, or the desktop
/// agent's own overlay thread); every member may be called from any thread and marshals onto it.
/// </summary>
public sealed class WpfHostOverlayPresenter : IHostOverlayPresenter
{
    private readonly Dispatcher _dispatcher;

    /// <summary>Read and written only on the dispatcher thread.</summary>
    private HostSessionBarWindow? _sessionBar;

    public WpfHostOverlayPresenter()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public void ShowOrUpdateSessionBar(string controllerDeviceId, string controllerDisplayName, PrivilegeLevel privilege, Action onDisconnect)
    {
        string text = $"Đang được điều khiển bởi {FormatController(controllerDeviceId, controllerDisplayName)} • {FormatPrivilege(privilege)}";

        _ = _dispatcher.InvokeAsync(() =>
        {
            if (_sessionBar is null)
            {
                _sessionBar = new HostSessionBarWindow();
                // Also covers a bar closed by the user (Alt+F4), so the next update opens a new one.
                _sessionBar.Closed += (_, _) => _sessionBar = null;
            }

            _sessionBar.SetController(text, onDisconnect);
            _sessionBar.Show();
        });
    }

    public void UpdateSessionBarParticipants(int controllerCount, IReadOnlyList<string> displayNames)
    {
        // The text is built on the calling thread, so a list the caller changes later is not read.
        string text = displayNames.Count > 0
            ? $"{controllerCount} người đang kết nối: {string.Join(", ", displayNames)}"
            : $"{controllerCount} người đang kết nối";

        // Calls are queued in order, so this lands after the ShowOrUpdateSessionBar made just before
        // it. Without a bar there is nothing to update.
        _ = _dispatcher.InvokeAsync(() => _sessionBar?.SetParticipants(text));
    }

    public void HideSessionBar()
    {
        _ = _dispatcher.InvokeAsync(() => _sessionBar?.Close());
    }

    public Task<ConsentChoice> ShowIncomingConsentAsync(string deviceId, string displayName, TimeSpan timeout, bool allowUnattendedOption, CancellationToken ct)
    {
        // ConsentChoice has no answer beyond Allow, Deny and Timeout, and no caller reads anything
        // else, so allowUnattendedOption adds nothing to this prompt.
        return ShowPromptAsync(
            "RemoteDesk - Yêu cầu kết nối",
            $"{FormatController(deviceId, displayName)} muốn kết nối và điều khiển máy tính này.",
            timeout,
            ct);
    }

    public async Task<bool> ShowMidSessionElevationPromptAsync(string deviceId, string displayName, TimeSpan timeout, CancellationToken ct)
    {
        var choice = await ShowPromptAsync(
            "RemoteDesk - Yêu cầu quyền Quản trị viên",
            $"{FormatController(deviceId, displayName)} yêu cầu quyền Quản trị viên (Admin) trên máy tính này.",
            timeout,
            ct).ConfigureAwait(false);

        // Deny and Timeout both refuse.
        return choice == ConsentChoice.Allow;
    }

    /// <summary>
    /// Shows a modeless topmost prompt and completes when it closes: Allow after the Allow button,
    /// Timeout when the time runs out or <paramref name="ct"/> is cancelled first, Deny otherwise.
    /// </summary>
    private async Task<ConsentChoice> ShowPromptAsync(string title, string message, TimeSpan timeout, CancellationToken ct)
    {
        // A prompt withdrawn before it opens is not shown at all.
        if (ct.IsCancellationRequested)
        {
            return ConsentChoice.Timeout;
        }

        var answer = new TaskCompletionSource<ConsentChoice>(TaskCreationOptions.RunContinuationsAsynchronously);

        await _dispatcher.InvokeAsync(() =>
        {
            var window = new HostPromptWindow(
                title,
                message,
                $"Tự động từ chối sau {(int)timeout.TotalSeconds} giây nếu không trả lời.");

            // Both flags are touched only on the dispatcher thread, so an answer given just as the
            // time runs out is kept and the window is never closed twice.
            bool expired = false;
            bool closed = false;

            var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
            expiry.CancelAfter(timeout);
            var registration = expiry.Token.Register(() => _dispatcher.InvokeAsync(() =>
            {
                if (closed)
                {
                    return;
                }

                expired = true;
                window.Close();
            }));

            window.Closed += (_, _) =>
            {
                closed = true;
                registration.Dispose();
                expiry.Dispose();
                answer.TrySetResult(window.Approved
                    ? ConsentChoice.Allow
                    : expired ? ConsentChoice.Timeout : ConsentChoice.Deny);
            };

            window.Show();
            window.Activate();
        }).Task.ConfigureAwait(false);

        return await answer.Task.ConfigureAwait(false);
    }

    private static string FormatController(string deviceId, string displayName)
    {
        string id = DeviceIdentityHelper.TryNormalizeDeviceId(deviceId, out string? cleanId)
            ? DeviceIdentityHelper.FormatDeviceId(cleanId)
            : deviceId;

        return string.IsNullOrWhiteSpace(displayName) ? id : $"{id} ({displayName})";
    }

    private static string FormatPrivilege(PrivilegeLevel privilege) => privilege switch
    {
        PrivilegeLevel.Admin => "Quản trị viên (Admin)",
        PrivilegeLevel.System => "Hệ thống (SYSTEM)",
        PrivilegeLevel.Observe => "Chỉ xem",
        _ => "Quyền thường"
    };
}

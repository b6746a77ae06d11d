using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.UI;

namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>
/// The desktop agent's STA thread, running a Dispatcher: it owns the overlay presenter (prompts and
/// session bar), the clipboard listener, the chat window, the privacy screen and the local input
/// block. Every member may be called from any thread.
/// </summary>
internal sealed class DesktopAgentUiThread : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _onChatSubmitted;
    /// <summary>Kept in fields so the delegates live as long as Windows may call them.</summary>
    private readonly User32Interop.LowLevelHookProc _keyboardHookProc;
    private readonly User32Interop.LowLevelHookProc _mouseHookProc;

    /// <summary>The fields below are touched only on the dispatcher thread.</summary>
    private readonly List<Window> _privacyCovers = [];
    private HostChatWindow? _chatWindow;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;

    /// <param name="overlayPresenterFactory">Called on the new thread, which the presenter then belongs to.</param>
    /// <param name="onChatSubmitted">Takes what the host user sends in the chat window.</param>
    public DesktopAgentUiThread(Func<IHostOverlayPresenter> overlayPresenterFactory, Action<string> onChatSubmitted)
    {
        _onChatSubmitted = onChatSubmitted;
        _keyboardHookProc = OnKeyboardHook;
        _mouseHookProc = OnMouseHook;

        Dispatcher? dispatcher = null;
        IHostOverlayPresenter? presenter = null;
        SafeClipboardSynchronizer? clipboard = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            presenter = overlayPresenterFactory();

            // The clipboard listener needs a window handle; this window is never shown.
            var listenerWindow = new Window();
            new WindowInteropHelper(listenerWindow).EnsureHandle();
            clipboard = new SafeClipboardSynchronizer { AutoSyncEnabled = true };
            clipboard.AttachToWindow(listenerWindow);

            ready.Set();
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "RemoteDesk agent UI",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();

        _dispatcher = dispatcher!;
        OverlayPresenter = presenter!;
        Clipboard = clipboard!;
    }

    public IHostOverlayPresenter OverlayPresenter { get; }

    public SafeClipboardSynchronizer Clipboard { get; }

    /// <summary>Opens the chat window (again, if the user closed it) with the controller's message.</summary>
    public void ShowIncomingChat(string senderName, string text, DateTimeOffset sentAt)
    {
        _ = _dispatcher.InvokeAsync(() =>
        {
            if (_chatWindow is null)
            {
                _chatWindow = new HostChatWindow(_onChatSubmitted);
                _chatWindow.Closed += (_, _) => _chatWindow = null;
            }

            _chatWindow.AppendMessage(senderName, text, sentAt);
            _chatWindow.Show();
        });
    }

    /// <summary>
    /// Covers every monitor with a black, click-through window that captures leave out, so the
    /// local user sees nothing while the controller sees the desktop. False when Windows cannot
    /// leave the cover out of capture (before Windows 10 2004); then nothing is covered.
    /// </summary>
    public Task<bool> SetPrivacyScreenAsync(bool active) => _dispatcher.InvokeAsync(() =>
    {
        CloseCovers();
        if (!active)
        {
            return true;
        }

        // Before Windows 10 2004 SetWindowDisplayAffinity takes WDA_EXCLUDEFROMCAPTURE as WDA_MONITOR
        // and succeeds, which would show the controller black covers.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            return false;
        }

        foreach (var monitor in MonitorEnumerator.EnumerateMonitors())
        {
            var cover = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Background = Brushes.Black,
            };
            IntPtr hwnd = new WindowInteropHelper(cover).EnsureHandle();
            // Layered (AllowsTransparency) and transparent to the mouse, so the controller's
            // clicks reach the windows beneath.
            long exStyle = User32Interop.GetWindowLongPtrW(hwnd, User32Interop.GWL_EXSTYLE).ToInt64();
            User32Interop.SetWindowLongPtrW(hwnd, User32Interop.GWL_EXSTYLE, new IntPtr(
                exStyle | User32Interop.WS_EX_TRANSPARENT | User32Interop.WS_EX_NOACTIVATE | User32Interop.WS_EX_TOOLWINDOW));
            _privacyCovers.Add(cover);
            if (!User32Interop.SetWindowDisplayAffinity(hwnd, User32Interop.WDA_EXCLUDEFROMCAPTURE))
            {
                CloseCovers();
                return false;
            }

            cover.Show();
            User32Interop.SetWindowPos(hwnd, User32Interop.HWND_TOPMOST, monitor.Left, monitor.Top, monitor.Width, monitor.Height,
                User32Interop.SWP_NOACTIVATE | User32Interop.SWP_SHOWWINDOW);
        }

        return true;
    }).Task;

    /// <summary>
    /// Swallows the local keyboard and mouse while the controller's injected input still passes
    /// (Ctrl+Alt+Del still reaches Windows). False when the hooks cannot be set.
    /// </summary>
    public Task<bool> SetLocalInputBlockedAsync(bool blocked) => _dispatcher.InvokeAsync(() =>
    {
        if (!blocked)
        {
            Unhook();
            return true;
        }

        if (_keyboardHook != IntPtr.Zero)
        {
            return true;
        }

        IntPtr module = Advapi32Kernel32WtsInterop.GetModuleHandleW(null);
        _keyboardHook = User32Interop.SetWindowsHookExW(User32Interop.WH_KEYBOARD_LL, _keyboardHookProc, module, 0);
        _mouseHook = User32Interop.SetWindowsHookExW(User32Interop.WH_MOUSE_LL, _mouseHookProc, module, 0);
        if (_keyboardHook == IntPtr.Zero || _mouseHook == IntPtr.Zero)
        {
            Unhook();
            return false;
        }

        return true;
    }).Task;

    private IntPtr OnKeyboardHook(int code, IntPtr wParam, IntPtr lParam) =>
        code >= 0 && (Marshal.ReadInt32(lParam, 8) & User32Interop.LLKHF_INJECTED) == 0
            ? new IntPtr(1)
            : User32Interop.CallNextHookEx(_keyboardHook, code, wParam, lParam);

    private IntPtr OnMouseHook(int code, IntPtr wParam, IntPtr lParam) =>
        code >= 0 && (Marshal.ReadInt32(lParam, 12) & User32Interop.LLMHF_INJECTED) == 0
            ? new IntPtr(1)
            : User32Interop.CallNextHookEx(_mouseHook, code, wParam, lParam);

    private void Unhook()
    {
        if (_keyboardHook != IntPtr.Zero)
        {
            User32Interop.UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = IntPtr.Zero;
        }

        if (_mouseHook != IntPtr.Zero)
        {
            User32Interop.UnhookWindowsHookEx(_mouseHook);
            _mouseHook = IntPtr.Zero;
        }
    }

    private void CloseCovers()
    {
        foreach (var cover in _privacyCovers)
        {
            cover.Close();
        }

        _privacyCovers.Clear();
    }

    /// <summary>Gives the local user the screen and input back, then ends the thread.</summary>
    public void Dispose()
    {
        if (_dispatcher.HasShutdownStarted)
        {
            return;
        }

        _dispatcher.Invoke(() =>
        {
            Unhook();
            CloseCovers();
            _chatWindow?.Close();
            Clipboard.Dispose();
        });
        _dispatcher.InvokeShutdown();
    }
}

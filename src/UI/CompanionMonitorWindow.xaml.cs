/*
 * Shows one remote monitor of a live session in a WPF window and forwards local keyboard, mouse,
 * wheel and file-drop input to it through its view model. Most input handlers first check that the
 * session is live and not view-only. Viewport points are mapped to frame coordinates with
 * ViewportCoordinateMapper, the view model's InputTracker turns events into packets, and the
 * packets are sent without awaiting. Inputs that are still pressed are flushed to the remote when
 * the window deactivates or focus leaves it, so nothing stays latched. A raw window-procedure hook
 * supplies horizontal wheel input; it is installed on SourceInitialized and removed on Closing,
 * where the view model is disposed once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Input;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.ViewModels;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.UI;

public partial class CompanionMonitorWindow : Window
{
    /// <summary>
    /// Windows message id for horizontal wheel scrolling, matched in WndProc.
    /// </summary>
    private const int WmMouseHWheel = 0x020E;

    private readonly CompanionMonitorViewModel _viewModel;
    /// <summary>
    /// Receives the view model's MonitorIndex when the window closes without CloseProgrammatically;
    /// may be null.
    /// </summary>
    private readonly Action<int>? _onUserClosedCompanion;

    private HwndSource? _hwndSource;
    /// <summary>
    /// Read in OnWindowClosing to skip the user-close callback for closes started by code.
    /// </summary>
    private bool _isProgrammaticClose;
    /// <summary>
    /// Makes the teardown in OnWindowClosing run at most once.
    /// </summary>
    private bool _isDisposed;

    public CompanionMonitorWindow(
        CompanionMonitorViewModel viewModel,
        Action<int>? onUserClosedCompanion = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        _onUserClosedCompanion = onUserClosedCompanion;

        InitializeComponent();

        DataContext = _viewModel;

        // The hook needs the native window handle, which only exists from SourceInitialized
        // onward.
        SourceInitialized += OnSourceInitialized;
        Deactivated += OnWindowDeactivated;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewKeyUp += OnWindowPreviewKeyUp;
        PreviewTextInput += OnWindowPreviewTextInput;
        LostKeyboardFocus += OnWindowLostKeyboardFocus;
        Closing += OnWindowClosing;

        // Unsubscribed in OnWindowClosing so the disposed view model no longer drives this window.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    public CompanionMonitorViewModel ViewModel => _viewModel;

    public void CloseProgrammatically()
    {
        // Must be set before Close(), because Closing is raised from inside that call.
        _isProgrammaticClose = true;
        Close();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        _hwndSource = HwndSource.FromHwnd(handle);
        _hwndSource?.AddHook(WndProc);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only cursor position and overlay visibility reposition the dot; a resize of the viewport
        // or frame alone does not move it here.
        if (e.PropertyName is nameof(CompanionMonitorViewModel.RemoteCursorX)
            or nameof(CompanionMonitorViewModel.RemoteCursorY)
            or nameof(CompanionMonitorViewModel.ShowOverlayCursor))
        {
            UpdateOverlayCursorPosition();
        }
    }

    private void UpdateOverlayCursorPosition()
    {
        // Returns early, leaving the dot where it was, when the overlay is hidden, no content
        // bounds can be computed, or a frame dimension is not positive.
        if (!_viewModel.ShowOverlayCursor ||
            !ViewportCoordinateMapper.TryComputeUniformContentBounds(
                ViewportContainer.ActualWidth,
                ViewportContainer.ActualHeight,
                _viewModel.FrameWidth,
                _viewModel.FrameHeight,
                out var bounds) ||
            _viewModel.FrameWidth <= 0 ||
            _viewModel.FrameHeight <= 0)
        {
            return;
        }

        // Scales the remote cursor into the rendered content and shifts it 6 units left and up;
        // e.g. offset 40, rendered width 800, frame width 1920 and cursor 960 give 40 + 0.5 * 800
        // - 6 = 434.
        var left = bounds.OffsetX + (_viewModel.RemoteCursorX / _viewModel.FrameWidth) * bounds.RenderedWidth - 6;
        var top = bounds.OffsetY + (_viewModel.RemoteCursorY / _viewModel.FrameHeight) * bounds.RenderedHeight - 6;

        Canvas.SetLeft(RemoteCursorDot, left);
        Canvas.SetTop(RemoteCursorDot, top);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Once this window is no longer in the foreground, release the local capture and
        // flush every still-pressed input on the remote in one place.
        ReleaseLocalMouseCapture();
        // Started without awaiting, so deactivation handling does not wait on the network.
        _viewModel.FlushAllPressedInputsToRemoteAsync();
    }

    private void OnWindowLostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus that moves between elements of this window keeps pressed state; only focus going
        // to nothing or outside the window flushes.
        if (e.NewFocus is null || !IsAncestorOf(e.NewFocus as DependencyObject))
        {
            _viewModel.FlushAllPressedInputsToRemoteAsync();
        }
    }

    private void OnWindowPreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // WPF reports Alt-modified keys as Key.System with the real key in SystemKey, so both are
        // passed to get the key actually pressed.
        var effectiveKey = PressedInputTracker.ResolveEffectiveKey(
            e.Key,
            e.SystemKey,
            Key.None);

        // Classification runs before the view-only check so the hotkeys below work in every mode.
        var route = ViewerKeyboardRouting.ClassifyPreviewKeyDown(
            _viewModel.IsSessionLive,
            effectiveKey,
            Keyboard.Modifiers,
            e.OriginalSource);

        // Global hotkeys are checked even while view-only/control requested.
        switch (route)
        {
            case ViewerKeyDownRoute.Ignore:
                return;

            // Drops local capture, releases everything held on the remote, and switches the
            // session to view-only so later input is no longer forwarded.
            case ViewerKeyDownRoute.EmergencyRelease:
                e.Handled = true;
                ReleaseLocalMouseCapture();
                _ = _viewModel.FlushAllPressedInputsToRemoteAsync();
                _viewModel.Session.IsViewOnly = true;
                return;

            case ViewerKeyDownRoute.OpenFileTransfer:
                e.Handled = true;
                if (_viewModel.OpenFileTransferCommand.CanExecute(null))
                {
                    _viewModel.OpenFileTransferCommand.Execute(null);
                }
                return;
        }

        // Keys aimed at a local button outside the viewport stay local.
        if (!ViewportContainer.IsKeyboardFocusWithin && e.OriginalSource is System.Windows.Controls.Button)
        {
            return;
        }

        // Such keys never reach InputTracker, so no press is recorded and no later key-up is
        // paired with it.
        if (route == ViewerKeyDownRoute.LocalControlOwnsKey || _viewModel.IsViewOnly)
        {
            return;
        }

        // Requires Control as the only modifier; repeats are skipped so one held shortcut notifies
        // once.
        if (Keyboard.Modifiers == ModifierKeys.Control && !e.IsRepeat)
        {
            // Ctrl+C/X on the remote: let the view model know a copy/cut shortcut was sent.
            if (effectiveKey is Key.C or Key.X)
            {
                _viewModel.NotifyRemoteCopyCutShortcutSent();
            }
            else if (effectiveKey == Key.V && _viewModel.TryInterceptSmartPaste())
            {
                e.Handled = true;
                return;
            }
        }

        // The event is marked handled only when the tracker produces a packet to forward.
        if (_viewModel.InputTracker.TryHandleKeyDown(
                e.Key,
                e.SystemKey,
                e.IsRepeat,
                out var packet))
        {
            e.Handled = true;
            _ = _viewModel.Session.SendKeyboardInputAsync(packet);
        }
    }

    private void OnWindowPreviewKeyUp(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // View-only is deliberately not checked, so releases of keys pressed before switching
        // still reach the tracker.
        if (!_viewModel.IsSessionLive)
        {
            return;
        }

        var upEffectiveKey = PressedInputTracker.ResolveEffectiveKey(e.Key, e.SystemKey, Key.None);
        // Swallows the release of the emergency chord, whose key-down never reached the tracker.
        if (SelfConnectionGuard.IsEmergencyReleaseChord(upEffectiveKey, Keyboard.Modifiers))
        {
            e.Handled = true;
            return;
        }

        // The packet is sent whenever the tracker yields one, even in view-only mode or without
        // viewport focus, so an earlier forwarded press is released on the remote.
        if (_viewModel.InputTracker.TryHandleKeyUp(
                e.Key,
                e.SystemKey,
                out var packet))
        {
            // The release is only swallowed locally while the viewport has focus and
            // input is being forwarded.
            if (ViewportContainer.IsKeyboardFocusWithin && !_viewModel.IsViewOnly)
            {
                e.Handled = true;
            }

            _ = _viewModel.Session.SendKeyboardInputAsync(packet);
        }
    }

    private void OnWindowPreviewTextInput(object? sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Unlike key-down, text is forwarded only while the viewport itself holds keyboard focus.
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly || !ViewportContainer.IsKeyboardFocusWithin)
        {
            return;
        }

        // An empty result leaves the event unhandled so local controls still receive the text.
        var packets = _viewModel.InputTracker.HandleTextInput(e.Text);
        if (packets.Count == 0)
        {
            return;
        }

        e.Handled = true;
        foreach (var packet in packets)
        {
            _ = _viewModel.Session.SendKeyboardInputAsync(packet);
        }
    }

    private void OnViewportMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly)
        {
            return;
        }

        // While dragging, points outside the rendered content are clamped to its edge instead of
        // dropped, so the remote drag follows the pointer to the border.
        var clampToContent = ViewportContainer.IsMouseCaptured || _viewModel.InputTracker.HasAnyPressedMouseButton;

        if (!TryMapMouseEventPosition(
                e.GetPosition(ViewportContainer),
                clampToContent,
                out var normalizedX,
                out var normalizedY))
        {
            return;
        }

        if (_viewModel.InputTracker.TryRecordMouseMove(normalizedX, normalizedY, out var packet))
        {
            _ = _viewModel.SendTargetedMouseAsync(packet);
        }
    }

    private void OnViewportMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_viewModel.IsSessionLive)
        {
            return;
        }

        // Claim focus on any click inside the monitor, even when view-only, so switching
        // between multiple open companion windows routes keystrokes only to the one the
        // operator actually last clicked.
        ViewportContainer.Focus();
        Keyboard.Focus(ViewportContainer);

        // Focus is taken first, so a view-only click still selects this window for keystrokes.
        if (_viewModel.IsViewOnly)
        {
            return;
        }

        var buttonKind = MapWpfMouseButton(e.ChangedButton);
        // Presses outside the rendered content are not clamped and are ignored, so they start no
        // capture and no remote press.
        if (buttonKind == MouseButtonKind.None
            || !TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: false, out var normalizedX, out var normalizedY))
        {
            return;
        }

        // Capture keeps move and up events arriving at the viewport after the pointer leaves it,
        // until every button is released.
        ViewportContainer.CaptureMouse();
        e.Handled = true;

        foreach (var packet in _viewModel.InputTracker.RecordMouseButton(buttonKind, true, normalizedX, normalizedY))
        {
            _ = _viewModel.SendTargetedMouseAsync(packet);
        }
    }

    private void OnViewportMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_viewModel.IsSessionLive)
        {
            // Capture is dropped even after the session ends so the local pointer is not left
            // captured.
            ReleaseLocalMouseCapture();
            return;
        }

        var buttonKind = MapWpfMouseButton(e.ChangedButton);
        if (buttonKind == MouseButtonKind.None)
        {
            return;
        }

        // Releases are allowed to land outside the content area (e.g. past the companion
        // monitor's edge while still dragging) and are clamped to it; if mapping fails the
        // centre of the content is used, since a latched press must always be explicitly
        // released on the remote.
        if (!TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: true, out var normalizedX, out var normalizedY))
        {
            normalizedX = 0.5f;
            normalizedY = 0.5f;
        }

        var packets = _viewModel.InputTracker.RecordMouseButton(buttonKind, false, normalizedX, normalizedY);
        foreach (var packet in packets)
        {
            _ = _viewModel.SendTargetedMouseAsync(packet);
        }

        // Capture stays while any other button is still held.
        if (!_viewModel.InputTracker.HasAnyPressedMouseButton && ViewportContainer.IsMouseCaptured)
        {
            ViewportContainer.ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    private void OnViewportMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly)
        {
            return;
        }

        if (!TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: false, out var normalizedX, out var normalizedY))
        {
            return;
        }

        e.Handled = true;
        // The WPF delta goes through unscaled; one standard wheel notch is 120.
        foreach (var packet in _viewModel.InputTracker.RecordMouseWheel(e.Delta, isHorizontal: false, normalizedX, normalizedY))
        {
            _ = _viewModel.SendTargetedMouseAsync(packet);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Classic WPF exposes no event for horizontal wheel scrolling (trackpad sideways
        // swipes, tilt wheels), so the raw message is picked up here.
        if (msg == WmMouseHWheel && _viewModel.IsSessionLive && !_viewModel.IsViewOnly && ViewportContainer.IsMouseOver)
        {
            // The high word of wParam is the signed wheel delta; the cast to short turns 0xFF88
            // into -120 and 0x0078 into 120.
            var delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
            // The message carries screen coordinates, so the position is read from Mouse relative
            // to the viewport instead.
            var viewportPt = Mouse.GetPosition(ViewportContainer);

            if (delta != 0 &&
                TryMapMouseEventPosition(viewportPt, clampOutsideContent: false, out var normalizedX, out var normalizedY))
            {
                // Marking the message handled stops WPF from processing it further.
                handled = true;
                foreach (var packet in _viewModel.InputTracker.RecordMouseWheel(
                             delta,
                             isHorizontal: true,
                             normalizedX,
                             normalizedY))
                {
                    _ = _viewModel.SendTargetedMouseAsync(packet);
                }
            }
        }

        // Zero is returned for every message; the handled flag alone decides whether WPF
        // continues.
        return IntPtr.Zero;
    }

    private void OnViewportDragOver(object sender, DragEventArgs e)
    {
        // Only file drops during a live session are accepted, as copies; IsDragOverActive mirrors
        // that result for the view.
        e.Effects = _viewModel.IsSessionLive && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        _viewModel.IsDragOverActive = e.Effects != DragDropEffects.None;
        e.Handled = true;
    }

    private void OnViewportDragLeave(object sender, DragEventArgs e)
    {
        _viewModel.IsDragOverActive = false;
    }

    private async void OnViewportFileDrop(object sender, DragEventArgs e)
    {
        // Cleared first so the drag indicator resets even when the drop is rejected below.
        _viewModel.IsDragOverActive = false;

        if (!_viewModel.IsSessionLive || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths || droppedPaths.Length == 0)
        {
            return;
        }

        // An empty result after normalization means nothing is handed to the view model.
        var normalized = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(droppedPaths);
        if (normalized.Count == 0)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread; as an async void handler, exceptions
        // surface on the dispatcher.
        await _viewModel.HandleDroppedFilesAsync(normalized).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns false when the point cannot be mapped; with clampOutsideContent, points outside the
    /// content are pulled to it, which the mouse-up fallback pairs with a centre of 0.5.
    /// </summary>
    private bool TryMapMouseEventPosition(
        Point viewportPt,
        bool clampOutsideContent,
        out float normX,
        out float normY)
    {
        return ViewportCoordinateMapper.TryMapToNormalized(
            viewportPt.X,
            viewportPt.Y,
            ViewportContainer.ActualWidth,
            ViewportContainer.ActualHeight,
            _viewModel.FrameWidth,
            _viewModel.FrameHeight,
            clampOutsideContent,
            out normX,
            out normY);
    }

    private void ReleaseLocalMouseCapture()
    {
        if (ViewportContainer.IsMouseCaptured)
        {
            ViewportContainer.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// e.Cancel is never set, and because this handler is async void the window finishes closing
    /// before DisposeAsync completes.
    /// </summary>
    private async void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_isDisposed)
        {
            return;
        }

        // Set before the first await so a repeated Closing returns at once.
        _isDisposed = true;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        if (_hwndSource is not null)
        {
            // Removing the hook stops WndProc from using the view model during and after disposal.
            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }

        ReleaseLocalMouseCapture();

        try
        {
            await _viewModel.DisposeAsync().ConfigureAwait(true);
        }
        catch
        {
            // Teardown errors are ignored while the window closes.
        }

        // Runs after disposal has finished or failed; programmatic closes never invoke the
        // callback.
        if (!_isProgrammaticClose)
        {
            _onUserClosedCompanion?.Invoke(_viewModel.MonitorIndex);
        }
    }

    /// <summary>
    /// Unlisted buttons map to None, which both button handlers treat as nothing to send.
    /// </summary>
    private static MouseButtonKind MapWpfMouseButton(System.Windows.Input.MouseButton button) => button switch
    {
        System.Windows.Input.MouseButton.Left => MouseButtonKind.Left,
        System.Windows.Input.MouseButton.Middle => MouseButtonKind.Middle,
        System.Windows.Input.MouseButton.Right => MouseButtonKind.Right,
        System.Windows.Input.MouseButton.XButton1 => MouseButtonKind.XButton1,
        System.Windows.Input.MouseButton.XButton2 => MouseButtonKind.XButton2,
        _ => MouseButtonKind.None
    };
}

/*
 * Runs the window for a live remote-desktop session. Keyboard, text, mouse, wheel and file-drop
 * input over the viewport becomes key packets or normalized mouse packets, which are sent through
 * the view model's session. Events from the view model open the file transfer window, split the
 * session into one companion window per remote monitor, scroll the chat or close the window. Every
 * deferred dispatcher callback checks the _isClosingCleanly flag, so no new window opens once
 * closing has begun. Closing runs once: it unsubscribes from the view model, closes child windows,
 * removes the message hook and disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RemoteDesk.App.Sessions.Input;
using RemoteDesk.App.Sessions.Safety;
using RemoteDesk.App.ViewModels;
using RemoteDesk.App.Sessions.Clipboard;

namespace RemoteDesk.App.UI;

public partial class RemoteViewerWindow : Window
{
    /// <summary>
    /// Window message number for the horizontal mouse wheel. WPF raises no routed event for it, so
    /// WndProc intercepts the raw message.
    /// </summary>
    private const int WmMouseHWheel = 0x020E;

    /// <summary>
    /// Holds the session state and commands and is also the DataContext, so XAML bindings and these
    /// handlers act on the same instance.
    /// </summary>
    private readonly RemoteViewerViewModel _viewModel;
    /// <summary>
    /// The single tracked file transfer window, or null. Its Closed handler clears it only while it
    /// is still the tracked instance.
    /// </summary>
    private FileTransferWindow? _fileTransferWindow;
    /// <summary>
    /// Kept so the WndProc hook can be removed during closing.
    /// </summary>
    private HwndSource? _hwndSource;
    /// <summary>
    /// Reentrancy guard for the password sync. It is true while code writes to either side, so the
    /// change notification that write raises on the other side does not write back.
    /// </summary>
    private bool _suppressElevationPasswordSync;
    /// <summary>
    /// Set when closing starts. Deferred callbacks check it and skip their window work, and
    /// OnWindowClosing uses it to run its teardown only once.
    /// </summary>
    private bool _isClosingCleanly;

    // Danh sách quản lý cửa sổ chia nhỏ màn hình
    private readonly List<CompanionMonitorWindow> _companionWindows = new List<CompanionMonitorWindow>();

    /// <summary>
    /// Throws on a null view model before any binding is set up. The view-model subscriptions made
    /// here are undone in OnWindowClosing.
    /// </summary>
    public RemoteViewerWindow(RemoteViewerViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _viewModel = viewModel;

        InitializeComponent();
        DataContext = _viewModel;

        SourceInitialized += OnSourceInitialized;
        Deactivated += OnWindowDeactivated;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewKeyUp += OnWindowPreviewKeyUp;
        PreviewTextInput += OnWindowPreviewTextInput;
        LostKeyboardFocus += OnWindowLostKeyboardFocus;
        Closing += OnWindowClosing;

        _viewModel.RequestCloseWindow += OnViewModelRequestCloseWindow;
        _viewModel.RequestOpenFileTransferWindow += OnViewModelRequestOpenFileTransferWindow;
        _viewModel.RequestToggleMultiMonitorMatrix += OnViewModelRequestToggleMultiMonitorMatrix;
        _viewModel.ChatMessageAppended += OnViewModelChatMessageAppended;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Attached here rather than in the constructor, once the native window exists.
        _viewModel.ClipboardSynchronizer.AttachToWindow(this);

        // The HWND exists only from SourceInitialized on. The hook lets WndProc see raw messages
        // such as the horizontal wheel.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        _hwndSource = HwndSource.FromHwnd(hwnd);
        _hwndSource?.AddHook(WndProc);
    }

    /// <summary>
    /// Each check returns after acting, so one notification triggers at most one of these actions.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any change to the cursor coordinates or to overlay visibility repositions the overlay
        // dot.
        if (e.PropertyName is nameof(RemoteViewerViewModel.RemoteCursorX)
            or nameof(RemoteViewerViewModel.RemoteCursorY)
            or nameof(RemoteViewerViewModel.ShowOverlayCursor))
        {
            UpdateOverlayCursorPosition();
            return;
        }

        // Only the change to visible matters. When the overlay hides, nothing happens here.
        if (e.PropertyName == nameof(RemoteViewerViewModel.IsSessionEndedOverlayVisible) && _viewModel.IsSessionEndedOverlayVisible)
        {
            ReleaseLocalMouseCapture();
            CloseAllCompanionWindowsProgrammatically(); // Đóng các cửa sổ màn hình phụ khi phiên kết thúc
            return;
        }

        // Keeps the PasswordBox in step with the view model, because PasswordBox.Password cannot
        // be data-bound.
        if (e.PropertyName == nameof(RemoteViewerViewModel.ElevationPasswordInput))
        {
            SyncElevationPasswordBoxFromViewModel();
        }
    }

    /// <summary>
    /// Keeps at most one transfer window through this path. A loaded existing window is restored
    /// from minimized and activated instead of creating another.
    /// </summary>
    private void OnViewModelRequestOpenFileTransferWindow(object? sender, EventArgs e)
    {
        // Queued on the dispatcher, so the closing flag is read when the work actually runs rather
        // than when the request arrives.
        Dispatcher.BeginInvoke(() =>
        {
            if (_isClosingCleanly) return;
            if (_fileTransferWindow is { IsLoaded: true })
            {
                if (_fileTransferWindow.WindowState == WindowState.Minimized)
                {
                    _fileTransferWindow.WindowState = WindowState.Normal;
                }
                _fileTransferWindow.Activate();
                return;
            }

            // Each new transfer window gets its own view model over the same session.
            FileTransferViewModel ftVm = new FileTransferViewModel(_viewModel.Session);
            FileTransferWindow win = new FileTransferWindow(ftVm);
            // The identity check stops a late Closed from an older window from clearing a newer
            // tracked one.
            win.Closed += (_, _) =>
            {
                if (_fileTransferWindow == win)
                {
                    _fileTransferWindow = null;
                }
            };
            _fileTransferWindow = win;
            win.Show();
            win.Activate();
        });
    }

    // ==================== Cửa sổ Phân rã Đa màn hình ====================
    private void OnViewModelRequestToggleMultiMonitorMatrix(object? sender, EventArgs e)
    {
        // Wrapped as Func<Task> so the async toggle runs on the UI thread. The dispatcher does not
        // await the task it returns.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            if (_isClosingCleanly) return;

            // Nếu đang mở chế độ phân rã -> Tiến hành đóng sạch và ghép lại thành 1 màn hình duy nhất
            if (_viewModel.IsMultiMonitorSplitActive || _companionWindows.Count > 0)
            {
                // Either the view-model flag or any live companion counts as split. A partly split
                // state therefore merges instead of opening a second set of windows.
                await MergeCompanionWindowsToSingleAsync().ConfigureAwait(true);
                return;
            }

            // Nếu chế độ đơn -> Tiến hành mở phân rã màn hình
            await OpenMultiMonitorMatrixWindowsAsync().ConfigureAwait(true);
        }));
    }

    /// <summary>
    /// The main window takes placement 0, and each further remote monitor gets a companion window
    /// with the placement at the same index.
    /// </summary>
    private async Task OpenMultiMonitorMatrixWindowsAsync()
    {
        IReadOnlyList<RemoteDesk.Protocol.Messages.MonitorDescriptor> remoteMonitors = _viewModel.Session.RemoteMonitors;
        // With fewer than two remote monitors there is nothing to split, and the split state stays
        // unchanged.
        if (remoteMonitors.Count < 2)
        {
            return;
        }

        // Leftover companions are closed first so no monitor ends up with two windows.
        CloseAllCompanionWindowsProgrammatically();

        // Remote monitor indices in descriptor order; placement i is paired with
        // remoteMonitors[i].
        int[] remoteIndices = remoteMonitors.Select(m => m.Index).ToArray();
        IReadOnlyList<LocalMonitorWorkArea> localAreas = MultiMonitorWindowArranger.QueryLocalMonitorWorkAreas();
        // The loop below stops at the shorter of the monitor list and the placement list. For
        // example, three remote monitors with two placements create only one companion, for
        // remoteMonitors[1].
        IReadOnlyList<RemoteWindowPlacement> placements = MultiMonitorWindowArranger.ComputeMatrixPlacements(localAreas, remoteIndices);

        // If there are no placements, the split state is not changed.
        if (placements.Count == 0)
        {
            return;
        }

        // The view model enters split state before any window moves. ConfigureAwait(true) resumes
        // on the UI thread, which the window calls below need.
        await _viewModel.SetMultiMonitorSplitStateAsync(true, remoteIndices).ConfigureAwait(true);
        // The window may have begun closing during the await; no companion is created then.
        if (_isClosingCleanly) return;

        // Đưa cửa sổ chính chiếm vị trí vùng [0]
        RemoteWindowPlacement mainPlacement = placements[0];
        MultiMonitorWindowArranger.ApplyPlacementToWindow(this, in mainPlacement);

        // Tạo cửa sổ phụ tương ứng cho phần tử [1], [2], ...
        for (int i = 1; i < remoteMonitors.Count && i < placements.Count; i++)
        {
            RemoteDesk.Protocol.Messages.MonitorDescriptor remoteMon = remoteMonitors[i];
            RemoteWindowPlacement targetPlacement = placements[i];

            // The companion's callbacks lead into this window's view model. File transfer,
            // merging, drops, copy/cut notices and smart paste therefore behave as they do in the
            // main viewport.
            CompanionMonitorViewModel compVm = new CompanionMonitorViewModel(
                _viewModel.Session,
                remoteMon,
                openFileTransferAction: () => OnViewModelRequestOpenFileTransferWindow(this, EventArgs.Empty),
                mergeMonitorsCallbackAsync: MergeCompanionWindowsToSingleAsync,
                dropFilesCallbackAsync: async (files) =>
                {
                    await _viewModel.UploadDroppedFilesAsync(files).ConfigureAwait(true);
                },
                notifyRemoteCopyCutAction: () =>
                {
                    _viewModel.NotifyRemoteCopyCutShortcutSent();
                },
                tryGetSmartPasteFilesFunc: () =>
                {
                    bool hasPending = _viewModel.TryGetPendingLocalClipboardFilesForSmartPaste(out IReadOnlyList<string>? files);
                    return (hasPending, files);
                },
                executeSmartPasteCallbackAsync: async (paths) =>
                {
                    await _viewModel.ExecuteSmartPasteLocalFilesToRemoteAsync(paths).ConfigureAwait(true);
                });

            // Bắt đóng cửa sổ vật lý đa màn hình (ALT+F4)
            CompanionMonitorWindow companionWin = new CompanionMonitorWindow(compVm, closedIdx =>
            {
                // Runs when a companion closes by itself and removes it by monitor index. If it
                // was the last one and split is still on outside of closing, the split state is
                // switched off without awaiting.
                _companionWindows.RemoveAll(w => w.ViewModel.MonitorIndex == closedIdx);
                if (_companionWindows.Count == 0 && _viewModel.IsMultiMonitorSplitActive && !_isClosingCleanly)
                {
                    _ = _viewModel.SetMultiMonitorSplitStateAsync(false);
                }
            });
            // Tracked before it is shown, so the close callback can always find it in the list.
            _companionWindows.Add(companionWin);
            // Placement is applied before Show so the window first appears at its target. It is
            // applied again after Show so the window's bounds end at the target once it is on
            // screen.
            MultiMonitorWindowArranger.ApplyPlacementToWindow(companionWin, in targetPlacement);
            companionWin.Show();
            MultiMonitorWindowArranger.ApplyPlacementToWindow(companionWin, in targetPlacement);
        }
    }

    /// <summary>
    /// Used both by the toggle and as every companion's merge callback. Windows close first, then
    /// the split state is cleared.
    /// </summary>
    private async Task MergeCompanionWindowsToSingleAsync()
    {
        CloseAllCompanionWindowsProgrammatically();
        await _viewModel.SetMultiMonitorSplitStateAsync(false).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies and then clears the list before closing anything. A close callback that edits
    /// _companionWindows therefore cannot alter the collection being iterated.
    /// </summary>
    private void CloseAllCompanionWindowsProgrammatically()
    {
        if (_companionWindows.Count == 0) return;
        CompanionMonitorWindow[] snapshot = _companionWindows.ToArray();
        _companionWindows.Clear();
        foreach (CompanionMonitorWindow win in snapshot)
        {
            // Exceptions are discarded, so one failing window does not stop the rest from closing.
            try
            {
                win.CloseProgrammatically();
            }
            catch
            {
            }
        }
    }
    // =====================================================================

    private void OnViewModelRequestCloseWindow(object? sender, EventArgs e)
    {
        // Close is requested only if teardown has not already started; the loaded state does not
        // change the action.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosingCleanly && IsLoaded)
            {
                Close();
            }
            else if (!_isClosingCleanly)
            {
                Close();
            }
        });
    }

    /// <summary>
    /// Places the dot over the remote cursor inside the letterboxed frame. Example: OffsetX 40,
    /// cursor X 960 in a 1920-wide frame and RenderedWidth 800 give 40 + 400 − 6 = 434, shifting
    /// the dot 6 units left and up.
    /// </summary>
    private void UpdateOverlayCursorPosition()
    {
        // Leaves the dot where it is when the overlay is off, when no content bounds can be
        // computed, or when a frame dimension is not positive. The last check keeps the divisions
        // below from using a zero size.
        if (!_viewModel.ShowOverlayCursor
            || !ViewportCoordinateMapper.TryComputeUniformContentBounds(
                ViewportContainer.ActualWidth,
                ViewportContainer.ActualHeight,
                _viewModel.FrameWidth,
                _viewModel.FrameHeight,
                out ContentViewportBounds metrics)
            || _viewModel.FrameWidth <= 0 || _viewModel.FrameHeight <= 0)
        {
            return;
        }

        double pxX = metrics.OffsetX + (_viewModel.RemoteCursorX / _viewModel.FrameWidth * metrics.RenderedWidth) - 6d;
        double pxY = metrics.OffsetY + (_viewModel.RemoteCursorY / _viewModel.FrameHeight * metrics.RenderedHeight) - 6d;

        Canvas.SetLeft(RemoteCursorDot, pxX);
        Canvas.SetTop(RemoteCursorDot, pxY);
    }

    /// <summary>
    /// Key-up and button-up events that happen while the window is inactive do not reach it.
    /// Capture is dropped and every still-held input is released on the remote side.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        ReleaseLocalMouseCapture();
        _ = _viewModel.FlushAllPressedInputsToRemoteAsync();
    }

    /// <summary>
    /// Flushes only when focus leaves this window's element tree; moving focus between its own
    /// elements keeps held inputs.
    /// </summary>
    private void OnWindowLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is null || !IsAncestorOf(e.NewFocus as DependencyObject))
        {
            _ = _viewModel.FlushAllPressedInputsToRemoteAsync();
        }
    }

    /// <summary>
    /// The classification runs first and can handle hotkeys. Otherwise a key is forwarded only if
    /// it came through the viewport or a Button or CheckBox and the session is not view-only.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The same resolved key is used for the classification and for the Ctrl shortcuts below.
        Key effectiveKey = PressedInputTracker.ResolveEffectiveKey(e.Key, e.SystemKey);

        ViewerKeyDownRoute route = ViewerKeyboardRouting.ClassifyPreviewKeyDown(
            _viewModel.IsSessionLive,
            effectiveKey,
            Keyboard.Modifiers,
            e.OriginalSource);

        // Any route not listed falls through to the forwarding steps.
        switch (route)
        {
            case ViewerKeyDownRoute.Ignore:
            case ViewerKeyDownRoute.LocalControlOwnsKey:
                return;
            case ViewerKeyDownRoute.EmergencyRelease:
                e.Handled = true;
                HandleEmergencyReleaseHotkey();
                return;
            case ViewerKeyDownRoute.OpenFileTransfer:
                e.Handled = true;
                if (_viewModel.OpenFileTransferCommand.CanExecute(null))
                {
                    _viewModel.OpenFileTransferCommand.Execute(null);
                }
                return;
        }

        // Keys from outside the viewport, other than from a Button or CheckBox, stay local and are
        // not marked handled.
        bool allowViewportKeyboardFromEmbed = ViewportContainer.IsKeyboardFocusWithin
                                              || (e.OriginalSource is Button or CheckBox);
        if (!allowViewportKeyboardFromEmbed)
        {
            return;
        }

        if (_viewModel.IsViewOnly)
        {
            return;
        }

        // CTRL+C / CTRL+X — ghi nhận thao tác sao chép/cắt gửi sang máy từ xa; CTRL+V — dán tệp cục bộ
        if (Keyboard.Modifiers == ModifierKeys.Control && !e.IsRepeat)
        {
            // Ctrl+C and Ctrl+X are only recorded. The keystroke still falls through and is sent,
            // so the remote machine performs the copy or cut.
            if (effectiveKey == Key.C || effectiveKey == Key.X)
            {
                _viewModel.NotifyRemoteCopyCutShortcutSent();
            }
            else if (effectiveKey == Key.V &&
                     _viewModel.TryGetPendingLocalClipboardFilesForSmartPaste(out IReadOnlyList<string>? localFilePaths))
            {
                // Ctrl+V with pending local clipboard files is consumed here and becomes a file
                // transfer. Without pending files, the keystroke is sent like any other.
                e.Handled = true;
                _ = _viewModel.ExecuteSmartPasteLocalFilesToRemoteAsync(localFilePaths);
                return;
            }
        }

        // The tracker decides whether a key-down yields a packet. Handled is set only then, so
        // keys it declines keep their normal local behaviour.
        if (_viewModel.InputTracker.TryHandleKeyDown(e.Key, e.SystemKey, e.IsRepeat, out RemoteDesk.Protocol.Binary.KeyboardInputPacket packet))
        {
            e.Handled = true;
            _ = _viewModel.Session.SendKeyboardInputAsync(packet);
        }
    }

    /// <summary>
    /// Unlike key-down, this path is not limited by viewport focus or view-only mode; the tracker
    /// alone decides whether a release packet is produced.
    /// </summary>
    private void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!_viewModel.IsSessionLive)
        {
            return;
        }

        Key effectiveKey = PressedInputTracker.ResolveEffectiveKey(e.Key, e.SystemKey);
        // The key-up of the emergency chord is swallowed, so its release is never forwarded.
        if (SelfConnectionGuard.IsEmergencyReleaseChord(effectiveKey, Keyboard.Modifiers))
        {
            e.Handled = true;
            return;
        }

        if (_viewModel.InputTracker.TryHandleKeyUp(e.Key, e.SystemKey, out RemoteDesk.Protocol.Binary.KeyboardInputPacket packet))
        {
            // The event is marked handled only when the viewport owns focus and input is allowed,
            // but the packet is sent in every case.
            if (ViewportContainer.IsKeyboardFocusWithin && !_viewModel.IsViewOnly)
            {
                e.Handled = true;
            }
            _ = _viewModel.Session.SendKeyboardInputAsync(packet);
        }
    }

    /// <summary>
    /// Converts typed text into keyboard packets through the tracker. If it returns no packets, the
    /// event stays unhandled for local controls.
    /// </summary>
    private void OnWindowPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly)
        {
            return;
        }

        if (!ViewportContainer.IsKeyboardFocusWithin)
        {
            return;
        }

        IReadOnlyList<RemoteDesk.Protocol.Binary.KeyboardInputPacket> packets = _viewModel.InputTracker.HandleTextInput(e.Text);
        if (packets.Count > 0)
        {
            e.Handled = true;
            foreach (RemoteDesk.Protocol.Binary.KeyboardInputPacket packet in packets)
            {
                _ = _viewModel.Session.SendKeyboardInputAsync(packet);
            }
        }
    }

    /// <summary>
    /// Clamping is requested while capture is held or any button is down, so a drag that leaves the
    /// frame can still report a position. Without it, points that fail to map are dropped.
    /// </summary>
    private void OnViewportMouseMove(object sender, MouseEventArgs e)
    {
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly)
        {
            return;
        }

        bool clamp = ViewportContainer.IsMouseCaptured
                     || _viewModel.InputTracker.HasAnyPressedMouseButton;
        if (!TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clamp, out float normX, out float normY))
        {
            return;
        }

        // When the tracker declines the move, nothing is sent.
        if (_viewModel.InputTracker.TryRecordMouseMove(normX, normY, out RemoteDesk.Protocol.Binary.MouseInputPacket packet))
        {
            _ = _viewModel.SendPrimaryViewportMouseAsync(packet);
        }
    }

    /// <summary>
    /// A click moves keyboard focus into the viewport even in view-only mode; the button itself is
    /// sent only when interaction is allowed.
    /// </summary>
    private void OnViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_viewModel.IsSessionLive)
        {
            return;
        }

        ViewportContainer.Focus();
        Keyboard.Focus(ViewportContainer);

        if (_viewModel.IsViewOnly)
        {
            return;
        }

        // Unmapped buttons and clicks whose position cannot be mapped are ignored, and the mouse
        // is not captured.
        RemoteDesk.Protocol.Enums.MouseButtonKind kind = MapWpfMouseButton(e.ChangedButton);
        if (kind == RemoteDesk.Protocol.Enums.MouseButtonKind.None
            || !TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: false, out float normX, out float normY))
        {
            return;
        }

        // Capture keeps later moves and the matching button-up coming to the viewport while the
        // pointer is outside it.
        ViewportContainer.CaptureMouse();
        e.Handled = true;

        // One button change can yield several packets. Each is sent in order and none is awaited.
        IReadOnlyList<RemoteDesk.Protocol.Binary.MouseInputPacket> packets =
            _viewModel.InputTracker.RecordMouseButton(kind, isDown: true, normX, normY);
        foreach (RemoteDesk.Protocol.Binary.MouseInputPacket packet in packets)
        {
            _ = _viewModel.SendPrimaryViewportMouseAsync(packet);
        }
    }

    /// <summary>
    /// View-only is not checked here, so a button pressed before switching to view-only still gets
    /// its release sent.
    /// </summary>
    private void OnViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        // With no live session, only local capture is dropped.
        if (!_viewModel.IsSessionLive)
        {
            ReleaseLocalMouseCapture();
            return;
        }

        RemoteDesk.Protocol.Enums.MouseButtonKind kind = MapWpfMouseButton(e.ChangedButton);
        if (kind == RemoteDesk.Protocol.Enums.MouseButtonKind.None)
        {
            return;
        }

        // Release positions are mapped with clamping. If mapping still fails, the frame centre
        // (0.5, 0.5) is used so the release is still sent.
        if (!TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: true, out float normX, out float normY))
        {
            normX = 0.5f;
            normY = 0.5f;
        }

        IReadOnlyList<RemoteDesk.Protocol.Binary.MouseInputPacket> packets =
            _viewModel.InputTracker.RecordMouseButton(kind, isDown: false, normX, normY);
        foreach (RemoteDesk.Protocol.Binary.MouseInputPacket packet in packets)
        {
            _ = _viewModel.SendPrimaryViewportMouseAsync(packet);
        }

        // Capture is kept until the tracker reports no pressed button. In a two-button drag,
        // releasing one button keeps capture.
        if (!_viewModel.InputTracker.HasAnyPressedMouseButton && ViewportContainer.IsMouseCaptured)
        {
            ViewportContainer.ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Handles the vertical wheel only; the horizontal wheel arrives through WndProc.
    /// </summary>
    private void OnViewportMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_viewModel.IsSessionLive || _viewModel.IsViewOnly)
        {
            return;
        }

        if (!TryMapMouseEventPosition(e.GetPosition(ViewportContainer), clampOutsideContent: false, out float normX, out float normY))
        {
            return;
        }

        e.Handled = true;

        IReadOnlyList<RemoteDesk.Protocol.Binary.MouseInputPacket> packets =
            _viewModel.InputTracker.RecordMouseWheel(e.Delta, isHorizontal: false, normX, normY);
        foreach (RemoteDesk.Protocol.Binary.MouseInputPacket packet in packets)
        {
            _ = _viewModel.SendPrimaryViewportMouseAsync(packet);
        }
    }

    /// <summary>
    /// Acts only on the horizontal wheel message while the session is live, interactive and the
    /// pointer is over the viewport. For all other messages, handled stays false and zero is
    /// returned, so normal processing continues.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmMouseHWheel && _viewModel.IsSessionLive && !_viewModel.IsViewOnly && ViewportContainer.IsMouseOver)
        {
            // The delta is the signed high word of wParam. A high word of 0xFF88 becomes −120
            // after the short cast, and 0x0078 becomes 120.
            int delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
            // The message's own position is in screen coordinates, so the viewport-relative point
            // is read from WPF instead.
            Point pt = Mouse.GetPosition(ViewportContainer);
            // A zero delta, or a point that cannot be mapped, leaves the message unhandled.
            if (delta != 0 && TryMapMouseEventPosition(pt, clampOutsideContent: false, out float normX, out float normY))
            {
                handled = true;
                IReadOnlyList<RemoteDesk.Protocol.Binary.MouseInputPacket> packets =
                    _viewModel.InputTracker.RecordMouseWheel(delta, isHorizontal: true, normX, normY);
                foreach (RemoteDesk.Protocol.Binary.MouseInputPacket packet in packets)
                {
                    _ = _viewModel.SendPrimaryViewportMouseAsync(packet);
                }
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Local capture is released first in every case, then the self-guard chooses an action from
    /// the current view-only state.
    /// </summary>
    private void HandleEmergencyReleaseHotkey()
    {
        ReleaseLocalMouseCapture();

        EmergencyHotkeyAction action = _viewModel.SelfGuard.EvaluateEmergencyHotkey(_viewModel.IsViewOnly);
        if (action == EmergencyHotkeyAction.SwitchToViewOnlyAndFlushInput)
        {
            _ = _viewModel.FlushAllPressedInputsToRemoteAsync();
            // Held inputs are flushed without awaiting, and the session itself is switched to
            // view-only.
            _viewModel.Session.IsViewOnly = true;
            _viewModel.ShowBanner("Đã nhả khẩn cấp toàn bộ phím/chuột và chuyển sang Chỉ xem. Nhấn Ctrl+Alt+End lần nữa để đóng phiên.", isWarning: true);
            return;
        }

        if (action == EmergencyHotkeyAction.DisconnectImmediately)
        {
            // The disconnect is marked as local before Close starts teardown.
            _viewModel.MarkLocalDisconnectInitiated();
            Close();
        }
    }

    /// <summary>
    /// Passes the viewport's current size and the frame size to the mapper together with the clamp
    /// choice. A false return means the point produced no coordinates.
    /// </summary>
    private bool TryMapMouseEventPosition(Point viewportPt, bool clampOutsideContent, out float normX, out float normY)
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

    /// <summary>
    /// Does nothing when the viewport holds no capture.
    /// </summary>
    private void ReleaseLocalMouseCapture()
    {
        if (ViewportContainer.IsMouseCaptured)
        {
            ViewportContainer.ReleaseMouseCapture();
        }
    }

    private void OnDismissBannerClicked(object sender, RoutedEventArgs e)
    {
        _viewModel.ClearBanner();
    }

    private void OnToolsMenuItemClicked(object sender, RoutedEventArgs e)
    {
        // Only clicks that originate on a Button close the system menu; other clicks inside it
        // leave it open.
        if (e.OriginalSource is Button)
        {
            _viewModel.IsSystemMenuOpen = false;
        }
    }
    /// <summary>
    /// Before the password popup takes focus, held input is released so nothing stays pressed
    /// remotely. The box is refilled from the view model, and focus is set in a queued dispatcher
    /// call.
    /// </summary>
    private void OnElevationPopupOpened(object? sender, EventArgs e)
    {
        ReleaseLocalMouseCapture();
        _viewModel.FlushAllPressedInputsToRemoteAsync();

        SyncElevationPasswordBoxFromViewModel();

        Dispatcher.BeginInvoke(() =>
        {
            ElevationAdminPasswordBox.Focus();
            Keyboard.Focus(ElevationAdminPasswordBox);
        });
    }

    private void OnElevationPasswordBoxChanged(object sender, RoutedEventArgs e)
    {
        // Skips writes caused by SyncElevationPasswordBoxFromViewModel itself.
        if (_suppressElevationPasswordSync || sender is not PasswordBox box)
        {
            return;
        }

        // The flag stops the resulting ElevationPasswordInput notification from writing the same
        // text back into the box.
        _suppressElevationPasswordSync = true;
        try
        {
            _viewModel.ElevationPasswordInput = box.Password;
        }
        finally
        {
            _suppressElevationPasswordSync = false;
        }
    }

    private void OnElevationPasswordBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Enter submits; Enter with any modifier is not handled here.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (_viewModel.ElevateWithPasswordCommand.CanExecute(null))
            {
                _viewModel.ElevateWithPasswordCommand.Execute(null);
            }
        }
    }

    private void SyncElevationPasswordBoxFromViewModel()
    {
        // Skips when a sync is already in progress or the texts already match ordinally, avoiding
        // a redundant write to the box.
        if (_suppressElevationPasswordSync
            || string.Equals(ElevationAdminPasswordBox.Password, _viewModel.ElevationPasswordInput, StringComparison.Ordinal))
        {
            return;
        }

        _suppressElevationPasswordSync = true;
        try
        {
            ElevationAdminPasswordBox.Password = _viewModel.ElevationPasswordInput;
        }
        finally
        {
            _suppressElevationPasswordSync = false;
        }
    }

    private void OnViewModelChatMessageAppended(object? sender, EventArgs e)
    {
        // The scroll is queued on the dispatcher instead of running inside the event.
        Dispatcher.BeginInvoke(() =>
        {
            ViewerChatScrollViewer.ScrollToEnd();
        });
    }

    /// <summary>
    /// Focusing the chat input releases capture and flushes held inputs, so typing into chat leaves
    /// nothing pressed remotely.
    /// </summary>
    private void OnViewerChatInputGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ReleaseLocalMouseCapture();
        _ = _viewModel.FlushAllPressedInputsToRemoteAsync();
    }

    private void OnViewerChatInputKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Enter sends; Enter with any modifier is not handled here.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (_viewModel.SendChatCommand.CanExecute(null))
            {
                _viewModel.SendChatCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Accepts only file drops during a live session and mirrors that decision into
    /// IsDragOverActive. The event is always marked handled.
    /// </summary>
    private void OnViewportDragOver(object sender, DragEventArgs e)
    {
        if (_viewModel.IsSessionLive && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            _viewModel.IsDragOverActive = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            _viewModel.IsDragOverActive = false;
        }
        e.Handled = true;
    }

    private void OnViewportDragLeave(object sender, DragEventArgs e)
    {
        _viewModel.IsDragOverActive = false;
    }

    /// <summary>
    /// Paths are normalized to existing files or directories, and the upload starts only if at
    /// least one path remains. The flag is cleared first, even when the drop is rejected.
    /// </summary>
    private async void OnViewportFileDrop(object sender, DragEventArgs e)
    {
        _viewModel.IsDragOverActive = false;

        if (!_viewModel.IsSessionLive || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            List<string> normalized = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(paths);
            if (normalized.Count > 0)
            {
                await _viewModel.UploadDroppedFilesAsync(normalized).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Async void: Closing returns to WPF at the first await, so the close is never cancelled and
    /// disposal finishes after the window has started closing.
    /// </summary>
    private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isClosingCleanly)
        {
            return;
        }

        // Set before anything else, so a repeated Close and the deferred callbacks stop early.
        _isClosingCleanly = true;
        // Unsubscribing first means no view-model event reaches this window during the rest of the
        // teardown.
        _viewModel.RequestCloseWindow -= OnViewModelRequestCloseWindow;
        _viewModel.RequestOpenFileTransferWindow -= OnViewModelRequestOpenFileTransferWindow;
        _viewModel.RequestToggleMultiMonitorMatrix -= OnViewModelRequestToggleMultiMonitorMatrix;
        _viewModel.ChatMessageAppended -= OnViewModelChatMessageAppended;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        // Chủ động đóng sạch toàn bộ cửa sổ đa màn hình con khi tắt cửa sổ chính
        CloseAllCompanionWindowsProgrammatically();

        // Close failures are discarded, and the reference is cleared in every case.
        if (_fileTransferWindow is not null)
        {
            try
            {
                _fileTransferWindow.Close();
            }
            catch
            {
            }
            _fileTransferWindow = null;
        }

        // Removing the hook stops WndProc from running after teardown.
        if (_hwndSource is not null)
        {
            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }

        ReleaseLocalMouseCapture();

        // Exceptions from disposal are discarded.
        try
        {
            await _viewModel.DisposeAsync().ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps the five WPF buttons to protocol kinds. Any other value gives None, which the mouse
    /// handlers treat as a reason to ignore the event.
    /// </summary>
    private static RemoteDesk.Protocol.Enums.MouseButtonKind MapWpfMouseButton(MouseButton button) => button switch
    {
        MouseButton.Left => RemoteDesk.Protocol.Enums.MouseButtonKind.Left,
        MouseButton.Right => RemoteDesk.Protocol.Enums.MouseButtonKind.Right,
        MouseButton.Middle => RemoteDesk.Protocol.Enums.MouseButtonKind.Middle,
        MouseButton.XButton1 => RemoteDesk.Protocol.Enums.MouseButtonKind.X1,
        MouseButton.XButton2 => RemoteDesk.Protocol.Enums.MouseButtonKind.X2,
        _ => RemoteDesk.Protocol.Enums.MouseButtonKind.None
    };
}

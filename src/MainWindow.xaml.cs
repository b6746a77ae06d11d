/*
 * Runs this window's remote-support sessions: a viewer connection started from the remote number
 * box, a host wait that answers incoming requests, and the consent dialogs shown to the local
 * user. Both session paths install a CancellationTokenSource in the shared session field and run
 * network work on the thread pool. They marshal UI changes back through the Dispatcher and end in
 * EndSession, after which StartReady can re-arm hosting. Incoming frames are decoded on the UI
 * thread and sized by UpdatePictureSize; fullscreen moves the same viewer surface between the tab
 * and a borderless window. Device registration, the access password and startup preferences are
 * persisted through LocalSecurity.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;

namespace RemoteDesk.App;

public partial class MainWindow
{
    /// <summary>
    /// Shows a modal allow/deny prompt on the UI thread. The task yields true only if allow was
    /// clicked and the token was still uncancelled when the dialog returned. It yields false at
    /// once when the window is closing or the token is already cancelled.
    /// </summary>
    private Task<bool> AskConsentAsync(string peer, CancellationToken token)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            if (closing || token.IsCancellationRequested)
            {
                return false;
            }

            // While a request is pending, any shown invite is cleared and copying is disabled.
            InviteText.Clear();
            CopyButton.IsEnabled = false;
            var dialog = new Window
            {
                Title = "Ekran paylaşımına izin verilsin mi?",
                Owner = this,
                Width = 560,
                Height = 450,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("Surface"),
                ShowInTaskbar = false,
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = "Ekran izleme isteği: " + peer +
                       ".\n\nİzin verirseniz birincil ekranınızın TAMAMI görünür. Yalnızca beklediğiniz kişiyse onaylayın. Erişim düzeyi yukarıdaki istekte belirtilmiştir.\n\n45 saniye içinde onaylanmayan istek reddedilir.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Ink"),
                FontSize = 15
            });

            var accepted = false;
            // Shares the main window's resources, so brushes and styles inside the dialog resolve
            // the same way as in the main window.
            dialog.Resources = Resources;
            // Deny is both the default and the cancel button, so Enter and Escape refuse rather
            // than grant.
            var deny = new WpfButton { Content = "Reddet", IsCancel = true, IsDefault = true, Margin = new Thickness(0, 16, 0, 8), Padding = new Thickness(10) };
            var allow = new WpfButton { Content = "Ekranımı paylaşmaya izin ver", Padding = new Thickness(10) };
            deny.Click += (_, _) => dialog.Close();
            allow.Click += (_, _) =>
            {
                // Re-checks the token, so a click that lands after cancellation cannot grant
                // access.
                accepted = !token.IsCancellationRequested;
                dialog.Close();
            };

            panel.Children.Add(deny);
            panel.Children.Add(allow);
            dialog.Content = panel;
            // Cancellation may be signalled from any thread, so Close is posted to the Dispatcher.
            // Disposing the registration when the lambda returns stops a later cancel from
            // reaching the closed dialog.
            using var registration = token.Register(() => Dispatcher.BeginInvoke(new Action(() => dialog.Close())));
            // ShowDialog runs a nested message loop and blocks this callback until the dialog
            // closes, so the task completes only after a choice or a cancellation.
            dialog.ShowDialog();
            // Checked again to cover a cancellation that arrives between the click and this
            // return.
            return accepted && !token.IsCancellationRequested;
        }).Task;
    }

    /// <summary>
    /// Enter in the remote number box behaves like the Connect button; marking the key handled
    /// stops further routing.
    /// </summary>
    private void RemoteCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Connect_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Permission prompt for an incoming request, completing with Deny, ViewOnly or ViewAndControl.
    /// The requested flag only changes the first sentence: both allow buttons are offered whatever
    /// was asked.
    /// </summary>
    private Task<AccessDecision> ChooseAccessAsync(bool requested, CancellationToken token)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            if (closing || token.IsCancellationRequested)
            {
                return AccessDecision.Deny;
            }

            InviteText.Clear();
            CopyButton.IsEnabled = false;
            var dialog = new Window
            {
                Title = "Uzak destek izni",
                Owner = this,
                Width = 580,
                Height = 500,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("Surface"),
                ShowInTaskbar = false,
                Topmost = true
            };

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = (requested ? "Karşı taraf fare ve klavye denetimi istiyor." : "Karşı taraf ekranınızı izlemek istiyor.") +
                       "\n\nBirincil ekranınızın TAMAMI gönderilir. Yalnızca bu isteği bekliyorsanız onaylayın; şifreler hiçbir zaman yayınlanmaz.\n\n" +
                       "45 saniye içinde seçim yapılmazsa bağlantı reddedilir. Paylaşım her zaman durdurulabilir.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Ink"),
                FontSize = 15
            });

            // Starts at Deny, so closing by Escape, the title bar or cancellation refuses.
            var choice = AccessDecision.Deny;
            dialog.Resources = Resources;
            var deny = new WpfButton { Content = "Reddet", IsCancel = true, IsDefault = true, Margin = new Thickness(0, 16, 0, 8), Padding = new Thickness(10) };
            var view = new WpfButton { Content = "Yalnızca izlemeye izin ver", Padding = new Thickness(10) };
            var control = new WpfButton { Content = "İzleme ve denetime izin ver", Padding = new Thickness(10) };
            deny.Click += (_, _) => dialog.Close();
            view.Click += (_, _) =>
            {
                choice = token.IsCancellationRequested ? AccessDecision.Deny : AccessDecision.ViewOnly;
                dialog.Close();
            };
            control.Click += (_, _) =>
            {
                choice = token.IsCancellationRequested ? AccessDecision.Deny : AccessDecision.ViewAndControl;
                dialog.Close();
            };

            panel.Children.Add(deny);
            panel.Children.Add(view);
            panel.Children.Add(control);
            dialog.Content = panel;
            // Same cancellation handling as the consent prompt: a cancel posts Close, and the
            // dialog then returns the default Deny.
            using var registration = token.Register(() => Dispatcher.BeginInvoke(new Action(() => dialog.Close())));
            dialog.ShowDialog();
            return choice;
        }).Task;
    }

    /// <summary>
    /// Viewer path: it validates the target, takes over from a waiting host session if there is
    /// one, then runs the connection until it ends. Once the session source exists, the finally
    /// block tears it down and re-arms hosting.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a switch is running or an active session exists; a host that is only
        // waiting for callers may be replaced.
        if (switchingConnection || (session != null && !hostWaiting))
        {
            return;
        }

        var target = RemoteCodeText.Text.Trim();
        var password = RemotePasswordBox.Password;
        var control = RequestControlBox.IsChecked == true;
        // Captured now because the finally block clears both the password box and the remember
        // check box.
        var passwordToRemember = RememberRemotePasswordBox.IsChecked == true && password.Length > 0 ? password : null;
        // Targets starting with RD1| or RD2| are old invitation strings; they skip number
        // normalization and take the view-only legacy path below.
        var legacy = target.StartsWith("RD1|") || target.StartsWith("RD2|");
        try
        {
            if (!legacy)
            {
                target = DeviceApi.NormalizeNumber(target);
            }

            // Compared after normalization, so this device's own number is rejected in any
            // accepted input form, and the message goes to the status line.
            if (target == device?.Number)
            {
                throw new FormatException("Bu cihazın kendi numarasına bağlanamazsınız. Sandbox veya diğer bilgisayarın numarasını girin.");
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            return;
        }
        // Only numbered targets are kept for reconnect; legacy invitations leave reconnectTarget
        // null, so EndSession keeps the reconnect button hidden.
        reconnectTarget = legacy ? null : target;
        reconnectServer = RelayUrlText.Text;
        ReconnectButton.Visibility = Visibility.Collapsed;
        // While this flag is set, repeated clicks and StartReady return early. This lets the
        // waiting host session be cancelled and its task awaited before session is reassigned.
        switchingConnection = true;
        try
        {
            if (hostWaiting && readyTask != null)
            {
                session?.Cancel();
                await readyTask;
            }
            if (closing)
            {
                return;
            }
        }
        finally
        {
            switchingConnection = false;
        }

        // A new source owned by this click; EndSession disposes it in the finally block.
        var cancellation = new CancellationTokenSource();
        session = cancellation;
        SetBusy(true);
        canControl = false;
        remoteKeyboardMode = true;
        UpdateKeyboardControls();
        profilesSupported = false;
        QualityControls.IsEnabled = false;
        // A zoom of 0 means fit to the viewport.
        pictureZoom = 0;
        // Drops input queued for an earlier session; the queue is shared under its own lock.
        lock (inputQueue)
        {
            inputQueue.Clear();
        }
        RemoteImage.Source = null;
        lastConnectionNotice = null;
        StatusText.Text = "Güvenli bağlantı kuruluyor…";

        var server = RelayUrlText.Text;
        // With remembering unchecked, typing a password stores null for this server and target
        // instead of a password.
        if (!legacy && password.Length > 0 && RememberRemotePasswordBox.IsChecked != true)
        {
            StoreConnectionPassword(server, target, null);
        }

        try
        {
            // Used only by the legacy path to report that a connection was prepared and to switch
            // to the viewer tab.
            Action waiting = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = "Eski v0.1.0 bilgisayarına eş yönlü üretim bağlantısı hazırlandı. UdpHole motoru bu ağda bağlanmadı; tam uzak destek için hedef bilgisayara v0.1.6 veya yeni uygulamayı kurun.";
                ViewerTab.IsSelected = true;
            }));

            // Frame callback: each encoded image is decoded on the UI thread, and the returned
            // task completes once that frame has been handled.
            Func<byte[], Task> show = bytes => Dispatcher.InvokeAsync(() =>
            {
                var decodeStarted = Stopwatch.GetTimestamp();
                try
                {
                    using var stream = new MemoryStream(bytes);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed at the end of the block. Freeze makes the bitmap immutable.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    RemoteImage.Source = image;
                    UpdatePictureSize();
                    // A frame that arrives after cancellation still replaces the image, but it
                    // leaves fullscreen instead of entering it.
                    if (cancellation.IsCancellationRequested)
                    {
                        if (fullScreenWindow != null)
                        {
                            ExitFullScreen();
                        }
                    }
                    else
                    {
                        ViewerTab.IsSelected = true;
                        if (StartFullScreenBox.IsChecked == true && fullScreenWindow == null)
                        {
                            EnterFullScreen();
                        }
                        ViewerPlaceholder.Visibility = Visibility.Collapsed;
                    }

                    // The frame size and decode time go into samples. The running totals under
                    // transportLock add this decode time together with capturedEncodeMicroseconds
                    // and count one more timing.
                    var decodeMicroseconds = ElapsedMicroseconds(decodeStarted, Stopwatch.GetTimestamp());
                    samples.Enqueue((bytes.LongLength, decodeMicroseconds));
                    lock (transportLock)
                    {
                        encodeTotal += capturedEncodeMicroseconds;
                        decodeTotal += decodeMicroseconds;
                        timingCount++;
                    }
                }
                catch (OutOfMemoryException)
                {
                    // A frame too large to decode records a notice in lastConnectionNotice and
                    // cancels the whole session.
                    lastConnectionNotice = "Gelen görüntü çok büyük diyarak reddedildi; oturum temizlendi.";
                    cancellation.Cancel();
                }
            }).Task;

            if (legacy)
            {
                ControlHint.Text = "Eski davet · yalnızca izleme";
                // Legacy invitations run the offer path on the thread pool with the frame and
                // waiting callbacks and this session's token.
                await Task.Run(() => IcmpHolePuncher.RunOfferAsync(target, password, show, waiting, cancellation.Token));
            }
            else
            {
                // Numbered targets connect through InternetLink over a fresh communication
                // channel. Any access request from the other side is answered with
                // ChooseAccessAsync, bound to this session's token.
                var channel = BeginCommunication();
                await Task.Run(() => InternetLink.ConnectAsync(server, target, password, channel, request =>
                                    ChooseAccessAsync(request, cancellation.Token)));
                // The password is remembered only after the connection succeeded.
                if (passwordToRemember != null)
                {
                    StoreConnectionPassword(server, target, passwordToRemember);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are not reported while the window is closing.
            if (!closing)
            {
                // RecordConnectionIssue is told whether the session had been cancelled; the notice
                // it leaves is then shown.
                RecordConnectionIssue(ex, cancellation.IsCancellationRequested);
                StatusText.Text = lastConnectionNotice;
            }
        }
        finally
        {
            passwordToRemember = null;
            // Entered credentials are cleared from the form whatever the outcome.
            RemotePasswordBox.Clear();
            RememberRemotePasswordBox.IsChecked = false;
            EndSession(cancellation);
            // StartReady re-arms hosting only when it is enabled and nothing else is running or
            // closing.
            StartReady();
        }
    }

    /// <summary>
    /// Applies the profile held in the clicked button's Tag. It does so only when the peer supports
    /// profiles and the Tag parses to a value CaptureProfile accepts; anything else is ignored.
    /// </summary>
    private void Quality_Click(object sender, RoutedEventArgs e)
    {
        if (!profilesSupported || sender is not WpfButton button ||
            !int.TryParse(button.Tag?.ToString(), out var rawProfile) || !CaptureProfile.Valid((PictureQuality)rawProfile))
        {
            return;
        }

        // Written with Volatile to pair with the Volatile.Read of the same field.
        Volatile.Write(ref selectedPictureQuality, rawProfile);
        foreach (var item in new[] { ClearQualityButton, BalancedQualityButton, FastQualityButton })
        {
            var selected = ReferenceEquals(item, button);
            // SetResourceReference ties the highlight to the named theme resources rather than to
            // fixed brushes.
            item.SetResourceReference(Control.BackgroundProperty, selected ? "Accent" : "Soft");
            item.SetResourceReference(Control.ForegroundProperty, selected ? "OnAccent" : "Ink");
        }
        UpdatePictureInfo();
    }

    /// <summary>
    /// Changes zoom for the clicked button's Tag, after dropping mouse capture and queuing a
    /// release command to the peer.
    /// </summary>
    private void Zoom_Click(object sender, RoutedEventArgs e)
    {
        if (RemoteImage.Source is not BitmapSource source || sender is not WpfButton button)
        {
            return;
        }

        RemoteImage.ReleaseMouseCapture();
        Enqueue(new InputCommand("release", 0, 0));
        var action = button.Tag?.ToString() ?? "";
        // When fitting, the current scale is the displayed width in device pixels over the frame
        // width. For example, a 960-wide element at DPI scale 1.5 showing a 1920-pixel frame gives
        // 1440 / 1920 = 0.75.
        var currentScale = pictureZoom != 0 ? pictureZoom : RemoteImage.ActualWidth * VisualTreeHelper.GetDpi(RemoteImage).DpiScaleX / source.PixelWidth;
        // Each in or out step multiplies or divides by 1.25, clamped to 0.25–4. From 0.75, in
        // gives 0.9375 and out gives 0.6; an unknown tag keeps the current zoom.
        pictureZoom = action switch
        {
            "fit" => 0,
            "actual" => 1,
            "in" => Math.Clamp(currentScale * 1.25, 0.25, 4),
            "out" => Math.Clamp(currentScale / 1.25, 0.25, 4),
            _ => pictureZoom
        };
        UpdatePictureSize();
    }

    private void ImageViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePictureSize();
    }

    private void UpdatePictureSize()
    {
        // Returns while there is no bitmap or the viewport is not available yet.
        if (RemoteImage?.Source is not BitmapSource source || ImageViewport == null)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(RemoteImage);
        // ViewingGeometry works out the element size from the frame, the viewport, the zoom and
        // the DPI scales. In fit mode the scroll bars are disabled so the picture stays inside the
        // viewport; otherwise they appear as needed.
        var size = ViewingGeometry.Size(source.PixelWidth, source.PixelHeight, ImageViewport.ActualWidth,
            ImageViewport.ActualHeight, pictureZoom, dpi.DpiScaleX, dpi.DpiScaleY);
        ImageViewport.HorizontalScrollBarVisibility = pictureZoom == 0
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        ImageViewport.VerticalScrollBarVisibility = pictureZoom == 0
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        RemoteImage.Width = size.Width;
        RemoteImage.Height = size.Height;
        UpdatePictureInfo();
    }

    private void UpdatePictureInfo()
    {
        if (RemoteImage?.Source is not BitmapSource source || PictureInfo == null)
        {
            return;
        }

        // Peers without profile support get a fixed label; a quality value other than Balanced or
        // Clear shows the last label.
        var quality = profilesSupported
            ? (PictureQuality)Volatile.Read(ref selectedPictureQuality) switch
            {
                PictureQuality.Balanced => "Dengeli",
                PictureQuality.Clear => "Net",
                _ => "Hızlı"
            }
            : "Eski sürüm · kalite sabit";
        // A zoom of 1.25 shows as %125, and 0 shows the fit label.
        var zoom = pictureZoom == 0 ? "Sığdır" : $"%{pictureZoom * 100:0}";
        PictureInfo.Text = $"{source.PixelWidth} × {source.PixelHeight} · {quality} · {zoom}";
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        // Toggle: leaving fullscreen also calls ShowFromTray, and entering requires a frame to
        // show.
        if (fullScreenWindow != null)
        {
            ExitFullScreen();
            ShowFromTray();
            return;
        }
        if (RemoteImage.Source != null)
        {
            EnterFullScreen();
        }
    }

    private void MinimizeViewer_Click(object sender, RoutedEventArgs e)
    {
        // Leaves fullscreen and drops input state before minimizing, so the viewer is back in its
        // tab.
        ExitFullScreen();
        RemoteImage.ReleaseMouseCapture();
        Enqueue(new InputCommand("release", 0, 0));
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Moves the single ViewerSurface element from the viewer tab into a borderless window placed
    /// over the main window. An element can have only one parent, so the tab content is cleared and
    /// layout updated before it is reassigned. With show false, the window is prepared but not
    /// displayed.
    /// </summary>
    private void EnterFullScreen(bool show = true)
    {
        if (fullScreenWindow != null || closing || RemoteImage.Source == null)
        {
            return;
        }

        var viewer = new Window
        {
            Resources = Resources,
            Title = "UzakX · Uzak ekran",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.Black,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left,
            Top = Top,
            Width = ActualWidth > 0 ? ActualWidth : Width,
            Height = ActualHeight > 0 ? ActualHeight : Height,
            ShowInTaskbar = false
        };
        // The main window is made the owner only while it is visible.
        if (IsVisible)
        {
            viewer.Owner = this;
        }
        fullScreenWindow = viewer;
        RemoteImage.ReleaseMouseCapture();
        ViewerTab.Content = null;
        UpdateLayout();
        viewer.Content = ViewerSurface;
        FullScreenButton.Content = "Pencereye dön";
        // Closing the viewer window by any means returns the surface through RestoreViewer;
        // ViewerDeactivated handles loss of activation.
        viewer.Closed += (_, _) => RestoreViewer(viewer);
        viewer.Deactivated += (_, _) => ViewerDeactivated();
        if (show)
        {
            viewer.Show();
            // Maximized after Show, so the borderless window fills its screen before it is
            // activated and focused.
            viewer.WindowState = WindowState.Maximized;
            viewer.Activate();
            viewer.Focus();
            viewer.UpdateLayout();
            RemoteImage.Focus();
        }
    }

    private void RestoreViewer(Window viewer)
    {
        // Acts only for the current fullscreen window. The Closed event of a window that
        // ExitFullScreen has already restored therefore does nothing.
        if (!ReferenceEquals(fullScreenWindow, viewer))
        {
            return;
        }

        RemoteImage.ReleaseMouseCapture();
        Enqueue(new InputCommand("release", 0, 0));
        // Detached from the viewer window before returning to the tab, because it can have only
        // one parent.
        viewer.Content = null;
        ViewerTab.Content = ViewerSurface;
        fullScreenWindow = null;
        FullScreenButton.Content = "Tam ekran";
        if (!closing && IsVisible)
        {
            Activate();
        }
    }

    /// <summary>
    /// Restores first and then closes, relying on RestoreViewer's identity check to ignore the
    /// Closed event that follows.
    /// </summary>
    private void ExitFullScreen()
    {
        if (fullScreenWindow is Window viewer)
        {
            RestoreViewer(viewer);
            viewer.Close();
        }
    }

    /// <summary>
    /// Common teardown for viewer and host sessions. It ends history and communication, leaves
    /// fullscreen, clears session state and disposes the token source. The UI reset below is
    /// skipped while the window is closing.
    /// </summary>
    private void EndSession(CancellationTokenSource cancellation)
    {
        // Captured before ExitFullScreen clears fullScreenWindow, so a session that ended in
        // fullscreen still returns to the home tab.
        var viewerVisible = ViewerTab.IsSelected || fullScreenWindow != null;
        FinishHistory();
        EndCommunication();
        ExitFullScreen();
        FullScreenButton.IsEnabled = false;
        profilesSupported = false;
        QualityControls.IsEnabled = false;
        PictureInfo.Text = "Görüntü bekleniyor";
        session = null;
        hostWaiting = false;
        cancellation.Dispose();
        if (!closing)
        {
            canControl = false;
            UpdateKeyboardControls();
            viewerKeyboard?.Release();
            lock (inputQueue)
            {
                inputQueue.Clear();
            }
            SetBusy(false);
            InternetHostButton.Content = "Çevrimiçi ol";
            RemoteImage.Source = null;
            ViewerPlaceholder.Visibility = Visibility.Visible;
            // A notice left by the failure, if any, replaces the generic session-ended text.
            ViewerPlaceholder.Text = lastConnectionNotice ?? "Oturum sona erdi. Ekran görüntüsü temizlendi.";
            if (viewerVisible)
            {
                HomeTab.IsSelected = true;
            }
            // The reconnect button appears only for numbered targets, because Connect_Click sets
            // reconnectTarget to null for legacy invitations.
            if (reconnectTarget != null)
            {
                ReconnectButton.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Maps an exception to a user message, and a user stop takes precedence over the exception
    /// type. ConnectionNoticeException and FormatException keep their own message. An
    /// HttpRequestException carrying a status code reports that code, so a 503 reads as HTTP 503,
    /// before the general HTTP case. Anything unmatched gets a generic text followed by the
    /// exception message.
    /// </summary>
    private static string DescribeError(Exception ex, bool stopped)
    {
        if (stopped)
        {
            return "Oturum durduruldu. Paylaşım ve bağlantı kapalı.";
        }

        return ex switch
        {
            ConnectionNoticeException => ex.Message,
            OperationCanceledException => "Bağlantı yanıt vermedi veya süresi doldu. Karşı cihaz çevrimiçiyken tekrar deneyin.",
            AuthenticationException => "İstek reddedildi, şifre yanlış veya şifreyle erişim kapalı. Karşı bilgisayarın izinlerini kontrol edin.",
            HttpRequestException { StatusCode: HttpStatusCode status } => $"Sunucu HTTP {(int)status} yanıtı verdi. Biraz sonra yeniden çevrimiçi olun.",
            HttpRequestException => "Sunucu bağlantısı kurulamadı. İnternet, DNS veya TLS bağlantısını kontrol edip yeniden çevrimiçi olun.",
            System.Net.WebSockets.WebSocketException => "Aktarım sunucusuna bağlanılamadı. Kodun süresini ve sunucunun WebSocket yönlendirmesini kontrol edin.",
            FormatException => ex.Message,
            SocketException => "Bağlantı kurulamadı. Aynı ağı, kodun süresini ve Windows güvenlik duvarının özel ağ iznini kontrol edin.",
            IOException => "Bağlantı kapandı veya bilgisayar bağlantı kabul etmiyor. Karşı tarafın uygulaması açık ve çevrimiçi olmalı.",
            _ => "İşlem tamamlanamadı; oturum kapatıldı. " + ex.Message
        };
    }

    private void StartReady()
    {
        // Starts the host wait only when hosting is enabled, a device exists and no session or
        // switch is in progress. The task is kept so Connect_Click can await it when taking over.
        if (closing || desktopUnavailable || !readyEnabled || switchingConnection || session != null || device == null)
        {
            return;
        }

        readyTask = RunReadyAsync();
    }

    private void InternetHost_Click(object sender, RoutedEventArgs e)
    {
        if (hostWaiting)
        {
            // Cleared before cancelling, so later StartReady calls stay idle until the button is
            // pressed again.
            readyEnabled = false;
            session?.Cancel();
            return;
        }

        readyEnabled = true;
        StartReady();
    }

    /// <summary>
    /// Host wait: it links a token to the window lifetime, installs it as session and shows the
    /// waiting UI. It then runs InternetLink.HostAsync with this device's number and host key until
    /// that returns or is cancelled, with ChooseAccessAsync answering each incoming request.
    /// </summary>
    private async Task RunReadyAsync()
    {
        var lifetime = windowLifetime;
        // Without a window lifetime source, nothing is started.
        if (lifetime == null)
        {
            return;
        }

        CancellationTokenSource? cancellation = null;
        var entered = false;
        try
        {
            if (device == null)
            {
                Dispatcher.Invoke(() =>
                {
                    InternetHostButton.Content = "Çevrimiçi ol";
                    StatusText.Text = "İlk açılışta fişe taktığınız gibi yalnızca İnternet bağlantısı gerekiyor; erişim kodu hazırlanıyor.";
                });
                return;
            }

            // Linked, so ending the window lifetime also cancels the wait.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var server = Dispatcher.Invoke(() => RelayUrlText.Text);
            session = cancellation;
            // Marks that session now belongs to this call, so the finally block runs EndSession
            // only when this call installed it.
            entered = true;
            hostWaiting = true;
            profilesSupported = false;
            Dispatcher.Invoke(() =>
            {
                InternetHostButton.Content = "Kapat";
                QualityControls.IsEnabled = false;
                PictureInfo.Text = "Görüntü bekleniyor";
                ControlHint.Text = "Klavye devre dışı · fare ve tekerlek";
                ViewerPlaceholder.Text = "Aynı numarayı karşı bilgisayara verin. Bağlandığında ekran burada görünür.";
                StatusText.Text = "Bağlantı bekleniyor.";
                SetBusy(true);
            });

            var channel = BeginCommunication();
            await Task.Run(() => InternetLink.HostAsync(server, device.Number, device.HostKey, channel, ChooseAccessAsync, cancellation.Token));
            if (!closing)
            {
                StatusText.Text = lastConnectionNotice ?? "Bağlantı kapatıldı. Hazır olduğunuzda tekrar çevrimiçi olun.";
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait, such as one stopped from the host button or taken over by
            // Connect_Click, gets a short status instead of an error.
            if (!closing)
            {
                StatusText.Text = "Çevrimiçi hazırlığı iptal edildi.";
            }
        }
        catch (Exception ex)
        {
            if (!closing)
            {
                RecordConnectionIssue(ex, cancellation?.IsCancellationRequested == true);
                StatusText.Text = lastConnectionNotice;
            }
        }
        finally
        {
            if (entered)
            {
                EndSession(cancellation!);
            }
            if (!closing)
            {
                InternetHostButton.Content = "Çevrimiçi ol";
            }
        }
    }

    private void UpdateDevice()
    {
        if (device != null)
        {
            // Shows the number in groups of three, three and the rest, so 123456789 becomes 123
            // 456 789; the slices need at least six characters.
            DeviceNumberText.Text = device.Number[..3] + " " + device.Number[3..6] + " " + device.Number[6..];
            // Once registered, the relay address and key inputs are locked and the registration
            // buttons disabled.
            RelayUrlText.Text = DeviceLibrary.ServerEndpoint(device.Server).AbsoluteUri;
            RelayUrlText.IsReadOnly = true;
            CopyNumberButton.IsEnabled = true;
            RegisterButton.IsEnabled = false;
            ImportKeyButton.IsEnabled = false;
            RelayKeyBox.IsEnabled = false;
            SharingHint.Text = "Bu numarayı karşı tarafa verin. Gelen istekte yalnız izleme veya kontrol iznini siz seçin.";
            SetupStateText.Text = "Cihaz kayıtlı. Bu Windows hesabında numaranız aynı kalır.";
        }
        PasswordStateText.Text = savedPassword == null
            ? "Henüz şifre belirlenmedi."
            : "Bağlantı şifresi güvenli olarak kaydedildi. Onaysız erişim iznini ayrıca açın.";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsTab.IsSelected = true;
    }

    private void CopyNumber_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (device != null)
            {
                // Copies the grouped display text, spaces included. A busy clipboard throws
                // COMException, which is reported instead.
                System.Windows.Clipboard.SetText(DeviceNumberText.Text);
                StatusText.Text = "Numaranız kopyalandı.";
            }
        }
        catch (COMException)
        {
            StatusText.Text = "Pano meşgul, tekrar deneyin.";
        }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                var value = System.Windows.Clipboard.GetText();
                // Clipboard text longer than 2048 characters is ignored.
                if (value.Length <= 2048)
                {
                    RemoteCodeText.Text = value.Trim();
                }
            }
        }
        catch (COMException)
        {
            StatusText.Text = "Pano meşgul, tekrar deneyin.";
        }
    }

    private void ImportKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "SUNUCU-ANAHTARI.txt dosyasını seçin",
            Filter = "Anahtar dosyası (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 256 bytes are refused before any read.
            if (info.Length > 256)
            {
                throw new FormatException("Geçersiz anahtar dosyası.");
            }
            var text = File.ReadAllText(dialog.FileName).Trim();
            // The trimmed text is accepted only when InternetInvitation.Hex(text, 64) holds; it
            // then goes into RelayKeyBox for registration.
            if (!InternetInvitation.Hex(text, 64))
            {
                throw new FormatException("64 karakterlik anahtar bekleniyor.");
            }
            RelayKeyBox.Password = text;
            StatusText.Text = "Anahtar alındı. Şimdi ‘Bu bilgisayara numara ver’ düğmesine basın.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // StartReady and the status refresh run after the await even when registration failed or
        // was skipped.
        await EnsureNumberAsync();
        StartReady();
        InitializeDeviceStatuses();
    }

    private async Task EnsureNumberAsync()
    {
        // Skipped when a number exists, a session or a registration is running, the window is
        // closing, or identityReadFailed is set.
        if (device != null || session != null || registrationBusy || closing || identityReadFailed)
        {
            return;
        }

        registrationBusy = true;
        SettingsPanel.IsEnabled = false;
        InternetHostButton.IsEnabled = false;
        ConnectButton.IsEnabled = false;
        DeviceNumberText.Text = "Numara alınıyor…";
        StatusText.Text = "Bu bilgisayar için sabit numara hazırlanıyor…";
        try
        {
            var server = InternetInvitation.ServerUri(RelayUrlText.Text).AbsoluteUri;
            Directory.CreateDirectory(LocalSecurity.DirectoryPath);
            // FileShare.None makes this lock exclusive, so a second opener fails with an
            // IOException, and that message is shown below. The lock is held until the method
            // returns.
            using var registrationLock = new FileStream(Path.Combine(LocalSecurity.DirectoryPath, "registration.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Re-read under the lock, because another holder may have completed registration
            // meanwhile.
            var completed = LocalSecurity.Load<DeviceIdentity>("device");
            if (completed != null)
            {
                device = completed;
                UpdateDevice();
                StatusText.Text = "Numaranız hazır. Çevrimiçi bağlantı hazırlanıyor…";
                return;
            }

            var pending = LocalSecurity.Load<DeviceIdentity>("pending-device");
            // A saved pending identity is reused for the same server, so a retry presents the same
            // random value. A missing one, or one for a different server, is replaced by a fresh
            // 32-byte value as 64 hex characters and saved first.
            if (pending == null || DeviceLibrary.ServerKey(pending.Server) != DeviceLibrary.ServerKey(server))
            {
                pending = new DeviceIdentity(server, "", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
                LocalSecurity.Save("pending-device", pending);
            }
            // Registration stops after 25 seconds, or earlier if the window lifetime ends.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(windowLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            var result = await DeviceApi.RegisterAutomatically(pending, timeout.Token);
            // If the timeout fired but the call still returned, the result is discarded instead of
            // saved.
            timeout.Token.ThrowIfCancellationRequested();
            LocalSecurity.Save("device", result);
            device = result;
            if (!closing)
            {
                UpdateDevice();
                StatusText.Text = "Numaranız hazır. Çevrimiçi bağlantı hazırlanıyor…";
            }
        }
        catch (Exception ex)
        {
            if (!closing)
            {
                DeviceNumberText.Text = "Henüz alınamadı";
                // IOException messages, such as a held registration lock, are shown as they are;
                // other failures get a generic hint.
                StatusText.Text = ex is IOException
                    ? ex.Message
                    : "Numara alınamadı. İnternet bağlantısını ve sunucunun v0.1.6 güncellemesini kontrol edin; Cihaz ayarlarından tekrar deneyin.";
            }
        }
        finally
        {
            registrationBusy = false;
            if (!closing)
            {
                SettingsPanel.IsEnabled = true;
                InternetHostButton.IsEnabled = true;
                ConnectButton.IsEnabled = true;
            }
        }
    }

    private async void SavePassword_Click(object sender, RoutedEventArgs e)
    {
        var password = NewPasswordBox.Password;
        // Only a mismatch is rejected here; any other rejection comes from PasswordRecord.Create
        // and is shown as its message.
        if (password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = "Şifreler aynı değil.";
            return;
        }

        SavePasswordButton.IsEnabled = false;
        try
        {
            // PasswordRecord.Create runs on the thread pool, off the UI thread.
            var record = await Task.Run(() => PasswordRecord.Create(password));
            LocalSecurity.Save("password", record);
            savedPassword = record;
            UpdateDevice();
            // Saving a password turns password access on, and SaveAccessPreferences persists that
            // choice.
            PasswordEnabledBox.IsChecked = true;
            SaveAccessPreferences();
            StatusText.Text = "Şifre kaydedildi. Şifreyle erişim açık; sonraki açılışlarda da hatırlanacak.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Both password boxes are cleared whatever the outcome.
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            SavePasswordButton.IsEnabled = true;
        }
    }

    private void AccessSettings_Changed(object sender, RoutedEventArgs e)
    {
        SaveAccessPreferences();
    }

    private void SaveAccessPreferences()
    {
        // Does nothing until preferencesReady is set.
        if (!preferencesReady)
        {
            return;
        }

        try
        {
            // The Windows startup setting is applied before the preferences are saved; a failure
            // in either is shown in the status line.
            WindowsStartup.SetEnabled(StartupBox.IsChecked == true);
            // Password access is stored as enabled only when a password has been saved, whatever
            // the check box shows.
            LocalSecurity.Save("startup-preferences", new StartupPreferences(
                StartupBox.IsChecked == true,
                PasswordEnabledBox.IsChecked == true && savedPassword != null,
                AllowControlBox.IsChecked == true));
        }
        catch (Exception ex)
        {
            StatusText.Text = "Başlangıç/erişim tercihi kaydedilemedi: " + ex.Message;
        }
    }
}

/*
 * Handles the window's update check and installer download, theme switching, startup and shutdown
 * wiring, Windows session lock handling, local address discovery and starting a local share host.
 * CheckUpdates fetches a size-capped JSON release description and keeps a validated release in
 * availableUpdate. RefreshUpdateNotice turns that one field into button text, colours, tooltips
 * and a pulsing animation. Updates_Click either runs a manual check or downloads, verifies and
 * launches the installer, then closes the window. CheckUpdates returns early while updateChecking
 * or updateDownloading is set. The constructor loads saved preferences and identity, then hooks
 * SourceInitialized, Loaded, Closing and Closed in the order the window raises them.
 */
namespace RemoteDesk.App;

using RemoteDesk.Core;
using System.Buffers.Binary;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Serves both timed and manual checks; manual only decides whether message boxes report "up to
    /// date" or failure. Returning while a check or download runs keeps overlapping calls from
    /// racing on availableUpdate.
    /// </summary>
    private async Task CheckUpdates(bool manual)
    {
        if (updateChecking || updateDownloading) return;
        updateChecking = true;
        try
        {
            using HttpClient client = UpdateClient();
            // Linked to windowLifetime so closing the window aborts the request, and otherwise
            // cancelled after 15 seconds; both cases surface as OperationCanceledException, which
            // the catch below handles.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(windowLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using HttpResponseMessage response = await client.GetAsync("https://updates.example/updates/v2/windows.json", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            byte[] buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // Caps the description at 32768 bytes: after 32000 bytes, a further 4096-byte read
                // makes 36096 and throws InvalidDataException, which the catch treats as a failed
                // check.
                if (bytes.Length + read > 32768) throw new InvalidDataException();
                bytes.Write(buffer, 0, read);
            }
            // A JSON body of null deserializes to null and is turned into the same
            // InvalidDataException.
            UpdateRelease release = JsonSerializer.Deserialize<UpdateRelease>(bytes.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException();
            // Falls back to version 0.1.20 when the assembly carries no version, so the comparison
            // always has a value.
            Version installed = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 1, 20);
            // Only a release accepted by UpdateRules.Validate is kept; any other result clears an
            // update found by an earlier check.
            if (UpdateRules.Validate(release, installed))
            {
                availableUpdate = release;
                RefreshUpdateNotice();
                return;
            }
            availableUpdate = null;
            RefreshUpdateNotice();
            if (manual) MessageBox.Show("En güncel sürümü kullanıyorsunuz.", "Güncelleme");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException or ArgumentException or InvalidDataException)
        {
            if (manual && !closing)
                MessageBox.Show("Güncelleme bilgisi alınamadı. Yayın adresi henüz hazır olmayabilir veya bağlantı kesilmiş olabilir. Daha sonra tekrar deneyin.", "Güncelleme");
        }
        finally
        {
            // Cleared in finally so a failed or cancelled check does not block later ones.
            updateChecking = false;
        }
    }
    /// <summary>
    /// Derives every update-related button property from availableUpdate alone, so it can be called
    /// after any change without knowing the previous state.
    /// </summary>
    private void RefreshUpdateNotice()
    {
        // Passing null removes a running pulse; without this the animated opacity would override
        // the Opacity set on the next line.
        MainMenuButton.BeginAnimation(UIElement.OpacityProperty, null);
        MainMenuButton.Opacity = 1;
        MainMenuButton.Content = availableUpdate == null ? "☰  Menü" : "☰  Menü · Güncelleme var";
        if (availableUpdate != null)
        {
            MainMenuButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 121, 94));
            MainMenuButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 21, 37));
            MainMenuButton.BorderBrush = MainMenuButton.Background;
            MainMenuButton.BorderThickness = new Thickness(2);
        }
        else
        {
            // ClearValue returns the button to its style and resource values instead of pinning
            // colours, so theme switches still apply.
            MainMenuButton.ClearValue(Control.BackgroundProperty);
            MainMenuButton.ClearValue(Control.ForegroundProperty);
            MainMenuButton.ClearValue(Control.BorderBrushProperty);
            MainMenuButton.ClearValue(Control.BorderThicknessProperty);
        }
        MainMenuButton.ToolTip = availableUpdate == null ? "Bağlantılar, ayarlar ve yardım" : "Yeni sürüm: " + availableUpdate.Version + " · Menü > Güncellemeler";
        UpdatesButton.BeginAnimation(UIElement.OpacityProperty, null);
        UpdatesButton.Opacity = 1;
        UpdatesButton.ClearValue(Control.BorderBrushProperty);
        UpdatesButton.ClearValue(Control.BorderThicknessProperty);
        if (availableUpdate == null)
        {
            UpdatesButton.Content = "Güncellemeler";
            UpdatesButton.ToolTip = "Yüklü sürüm: " + InstalledVersion + " · Otomatik kontrol: 15 dakikada bir";
            AutomationProperties.SetName(UpdatesButton, "Güncellemeler");
            return;
        }
        UpdatesButton.Content = "● Güncelleme var";
        UpdatesButton.ToolTip = "Yüklü: " + InstalledVersion + " · Yeni sürüm: " + availableUpdate.Version + " · İndirmek ve yüklemek için tıklayın. Tüm önceki güncellemeler dahildir.";
        // A resource reference follows the Accent brush that ApplyTheme replaces, so the border
        // changes with the theme.
        UpdatesButton.SetResourceReference(Control.BorderBrushProperty, "Accent");
        UpdatesButton.BorderThickness = new Thickness(2);
        AutomationProperties.SetName(UpdatesButton, "Yeni güncelleme var, sürüm " + availableUpdate.Version);
        // The pulse runs only when the window is not closing and Windows allows client-area
        // animations. It repeats until the next RefreshUpdateNotice or a download start removes
        // it.
        if (!closing && SystemParameters.ClientAreaAnimation)
        {
            MainMenuButton.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.6, TimeSpan.FromSeconds(1.2))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            });
        }
    }
    /// <summary>
    /// A session blocks installing only after it leaves the waiting state; a host still waiting for
    /// a request does not.
    /// </summary>
    private bool UpdateSessionBusy() => session != null && !hostWaiting;
    /// <summary>
    /// With no known update, a click acts as a manual check. Otherwise it asks for confirmation,
    /// downloads the installer, checks its size and SHA-256 against the release, starts it and
    /// closes the window.
    /// </summary>
    private async void Updates_Click(object sender, RoutedEventArgs e)
    {
        if (availableUpdate == null)
        {
            await CheckUpdates(true);
            return;
        }
        if (UpdateSessionBusy())
        {
            MessageBox.Show("Kurulumdan önce etkin bağlantıyı bitirin.", "Güncelleme");
            return;
        }
        // Captured locally so a background check that replaces availableUpdate mid-download cannot
        // change which release is verified.
        UpdateRelease release = availableUpdate;
        if (MessageBox.Show("Sürüm " + release.Version + " indirilsin ve kurulum açılsın mı? Doğrulama tamamlanınca UzakX kapanacak.", "Güncelleme", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Makes CheckUpdates return early for the whole download.
        updateDownloading = true;
        MainMenuButton.BeginAnimation(UIElement.OpacityProperty, null);
        MainMenuButton.Opacity = 1;
        MainMenuButton.Content = "☰  Menü  ↓";
        UpdatesButton.BeginAnimation(UIElement.OpacityProperty, null);
        UpdatesButton.Opacity = 1;
        UpdatesButton.IsEnabled = false;
        UpdatesButton.Content = "İndiriliyor…";
        // Holds a downloaded file for the finally block to delete. It is set to null only after
        // the installer has been launched, so that file stays on disk.
        string file = null;
        try
        {
            UpdateRules.Validate(release, typeof(MainWindow).Assembly.GetName().Version);
            string folder = Path.Combine(LocalSecurity.DirectoryPath, "Updates");
            Directory.CreateDirectory(folder);
            // A fresh GUID name together with FileMode.CreateNew gives each download its own file
            // and fails rather than overwriting an existing one.
            file = Path.Combine(folder, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
            using (HttpClient client = UpdateClient())
            using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, windowLifetime.Token))
            {
                response.EnsureSuccessStatusCode();
                await using Stream input = await response.Content.ReadAsStreamAsync(windowLifetime.Token);
                await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, windowLifetime.Token)) > 0)
                {
                    total += read;
                    // Stops as soon as the running total passes the declared size. With Size
                    // 1000000, the read that brings the total to 1000001 throws before that chunk
                    // is written.
                    if (total > release.Size) throw new InvalidDataException();
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), windowLifetime.Token);
                }
                // A short body fails the size equality. The digest is compared ignoring case
                // because Convert.ToHexString returns uppercase hex.
                if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Dosya bütünlüğü doğrulanamadı.");
            }
            // Checked again because a connection can start during the awaits above; returning here
            // leaves file set, so the verified download is deleted.
            if (UpdateSessionBusy())
            {
                MessageBox.Show("İndirme sırasında bağlantı başladı. Kurulum yapılmadı; bağlantı bittikten sonra tekrar deneyin.", "Güncelleme");
                return;
            }
            // If the launch throws Win32Exception, file is still set and the download is deleted
            // in finally.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            file = null;
            // Makes the Closing handler close the window instead of hiding it to the tray.
            exitRequested = true;
            ExitFullScreen();
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or Win32Exception or UnauthorizedAccessException or InvalidDataException)
        {
            if (!closing) MessageBox.Show("Güncelleme yüklenemedi veya dosya doğrulanamadı. Mevcut sürüm korunuyor.", "Güncelleme");
        }
        finally
        {
            if (file != null)
            {
                // An IOException from the delete is swallowed so cleanup does not replace the
                // outcome already reported.
                try { File.Delete(file); }
                catch (IOException) { }
            }
            updateDownloading = false;
            UpdatesButton.IsEnabled = true;
            // availableUpdate is never cleared here, so after a failure the update notice and
            // pulse come back.
            RefreshUpdateNotice();
        }
    }
    private void ConnectionLayout_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyWorkspaceLayout(e.NewSize.Width);
    /// <summary>
    /// keys, day and night are parallel arrays: index i pairs a resource key with its day and night
    /// colour, so all three need the same length and order. Replacing a brush in Resources updates
    /// every element that references that key.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        darkTheme = dark;
        string[] keys = { "Canvas", "Surface", "Ink", "Muted", "Accent", "OnAccent", "Disabled", "Soft", "Input", "Line", "Tint", "Danger" };
        string[] day = { "#F7F4FA", "#FFFFFF", "#281B32", "#706079", "#B13F76", "#FFFFFF", "#E7E0EA", "#EEE5F1", "#FCFAFD", "#DED2E4", "#F2EBF5", "#B52F48" };
        string[] night = { "#17121E", "#241A2B", "#F7F2FA", "#BBAEC4", "#D777B1", "#221328", "#362C3E", "#35253E", "#1D1525", "#4B3655", "#2A1D32", "#C74055" };
        string[] colors = dark ? night : day;
        for (int i = 0; i < keys.Length; i++)
            Resources[keys[i]] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colors[i]));
        ThemeButton.Content = dark ? "☀" : "☾";
        ThemeButton.ToolTip = dark ? "Gündüz moduna geç" : "Gece moduna geç";
    }
    /// <summary>
    /// The theme changes even if saving fails; the failure only appears in the status text.
    /// </summary>
    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        ApplyTheme(!darkTheme);
        try
        {
            LocalSecurity.Save("appearance", new AppearanceSettings(darkTheme));
        }
        catch
        {
            StatusText.Text = "Tema değişti ancak tercih kaydedilemedi. Bir sonraki açılışta yeniden seçebilirsiniz.";
        }
    }

    private readonly List<string> conversation = new();
    private bool receiveFiles = true;
    private MonitorChoice[] remoteMonitors = Array.Empty<MonitorChoice>();
    private SessionHistory sessionHistory = new();
    private int idleMinutes = 15;
    private bool remoteKeyboardMode = true;
    private string workspaceLayout = "compact";
    private DeviceLibrary library = new();
    private readonly Dictionary<string, string> deviceStatuses = new();
    private readonly List<(SavedDevice Device, TextBlock Label)> statusLabels = new();
    private bool readyEnabled = true;
    /// <summary>
    /// Cancelled in the Closing handler. The update check, the download and the host's error
    /// handling all depend on it.
    /// </summary>
    private readonly CancellationTokenSource windowLifetime = new();
    private readonly PasswordGate passwordGate = new();
    private readonly Queue<InputCommand> inputQueue = new();
    /// <summary>
    /// Stored as the int value of the enum rather than the enum itself.
    /// </summary>
    private int selectedPictureQuality = (int)PictureQuality.Clear;

    public MainWindow()
    {
        InitializeComponent();
        HomeTab.IsSelected = true;
        InstalledVersionText.Text = "v" + InstalledVersion;
        Title = "UzakX · v" + InstalledVersion;
        // An unreadable appearance setting falls back to the day theme.
        try
        {
            ApplyTheme(LocalSecurity.Load<AppearanceSettings>("appearance")?.Dark == true);
        }
        catch
        {
            ApplyTheme(false);
        }
        LoadWorkspaceLayout();
        LoadLibrary();
        LoadIdlePreference();
        ComputerNameText.Text = Environment.MachineName;
        RefreshAddresses();
        try
        {
            // A saved identity is checked field by field. Any exception, including the
            // FormatException for a secret that InternetInvitation.Hex rejects, discards both the
            // identity and the saved password and sets identityReadFailed.
            device = LocalSecurity.Load<DeviceIdentity>("device");
            if (device != null)
            {
                DeviceApi.NormalizeNumber(device.Number);
                InternetInvitation.ServerUri(device.Server);
                if (!InternetInvitation.Hex(device.Secret, 64)) throw new FormatException();
            }
            savedPassword = LocalSecurity.Load<PasswordRecord>("password");
            UpdateDevice();
        }
        catch (Exception)
        {
            identityReadFailed = true;
            device = null;
            savedPassword = null;
            StatusText.Text = "Kayıtlı kimlik okunamadı. Güvenlik ve cihaz bölümünü kontrol edin.";
        }
        StartupPreferences preferences;
        // Missing preferences default to starting with Windows and nothing else; unreadable
        // preferences turn all three options off.
        try { preferences = LocalSecurity.Load<StartupPreferences>("startup-preferences") ?? new(true, false, false); }
        catch { preferences = new(false, false, false); }
        StartupBox.IsChecked = preferences.StartWithWindows;
        // Password protection stays unchecked when no password is saved, even if the preference
        // asks for it.
        PasswordEnabledBox.IsChecked = preferences.PasswordEnabled && savedPassword != null;
        AllowControlBox.IsChecked = preferences.AllowControl;
        // Set only after the three check boxes hold their loaded values.
        preferencesReady = true;
        // The native handle exists only from SourceInitialized on, so the message hook, hotkey
        // registration and keyboard helper are set up here. Hotkey id 715 matches the one
        // unregistered in Closed.
        SourceInitialized += (_, _) =>
        {
            windowHandle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(windowHandle)?.AddHook(WindowMessage);
            stopHotkeyAvailable = RegisterHotKey(windowHandle, 715, 16391u, 121u);
            viewerKeyboard = new ViewerKeyboard(CanRouteKeyboard, Enqueue, () => Dispatcher.BeginInvoke(() => Stop_Click(this, new())));
        };
        // Startup work waits for Loaded. EnsureNumberAsync is awaited, so StartReady and device
        // statuses run only after it completes.
        Loaded += async (_, _) =>
        {
            LoadSessionHistory();
            InitializeTray();
            InitializeUpdates();
            SaveAccessPreferences();
            await EnsureNumberAsync();
            StartReady();
            InitializeDeviceStatuses();
        };
        Deactivated += (_, _) => ViewerDeactivated();
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        // While a tray icon exists and exit was not requested, closing only hides the window.
        // Otherwise it marks closing, finishes history, and cancels windowLifetime and any session
        // before the tray is disposed.
        Closing += (_, e) =>
        {
            if (trayIcon != null && !exitRequested)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            closing = true;
            FinishHistory();
            windowLifetime.Cancel();
            session?.Cancel();
            DisposeTray();
        };
        // Final cleanup after the window is gone; the static SessionSwitch handler is removed
        // here.
        Closed += (_, _) =>
        {
            StopPrivacyCover();
            statusTimer?.Stop();
            communication?.Dispose();
            communicationWindow?.Close();
            viewerKeyboard?.Dispose();
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            if (windowHandle != IntPtr.Zero) UnregisterHotKey(windowHandle, 715);
        };
    }
    /// <summary>
    /// Lock, logoff and disconnect mark the desktop unavailable, drop the privacy cover and cancel
    /// any session. Unlock, logon and connect clear the flag and call StartReady again. Both paths
    /// go through the Dispatcher because they touch WPF elements.
    /// </summary>
    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.SessionLogoff or Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect)
            Dispatcher.BeginInvoke(() =>
            {
                desktopUnavailable = true;
                StopPrivacyCover();
                session?.Cancel();
                StatusText.Text = "Windows oturumu kilitli veya bağlantısı kesildi.";
            });
        else if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionUnlock or Microsoft.Win32.SessionSwitchReason.SessionLogon or Microsoft.Win32.SessionSwitchReason.ConsoleConnect or Microsoft.Win32.SessionSwitchReason.RemoteConnect)
            Dispatcher.BeginInvoke(() =>
            {
                desktopUnavailable = false;
                StartReady();
            });
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAddresses();
    /// <summary>
    /// Adapters with an IPv4 gateway come first, then Ethernet and Wi-Fi, so the first address
    /// selected is the most likely reachable one. Invitation.IsLocalAddress decides which addresses
    /// are listed, and Distinct removes repeats across adapters.
    /// </summary>
    private void RefreshAddresses()
    {
        try
        {
            string[] addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => new { Adapter = n, Info = n.GetIPProperties() })
                .OrderByDescending(n => n.Info.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .ThenByDescending(n => n.Adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .SelectMany(n => n.Info.UnicastAddresses.Select(a => a.Address))
                .Where(a => Invitation.IsLocalAddress(a) && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToArray();
            LocalAddressBox.ItemsSource = addresses;
            LocalAddressBox.SelectedIndex = addresses.Length == 0 ? -1 : 0;
            // Hosting needs at least one address and no running session.
            HostButton.IsEnabled = addresses.Length != 0 && session == null;
            if (addresses.Length == 0)
                StatusText.Text = "Özel yerel IPv4 bulunamadı. Wi-Fi/Ethernet bağlantısını kontrol edip adresleri yenileyin.";
        }
        catch (NetworkInformationException)
        {
            HostButton.IsEnabled = false;
            StatusText.Text = "Windows ağ bilgileri okunamadı. Adresleri yenilemeyi deneyin.";
        }
    }
    /// <summary>
    /// hostWaiting becomes false here, which makes UpdateSessionBusy report the session as busy
    /// from now on.
    /// </summary>
    private void SetHostActive(bool control)
    {
        lastConnectionNotice = null;
        hostWaiting = false;
        SetBusy(true);
        BeginHistory("Gelen", "Karşı cihaz (kimlik iletilmedi)", control);
        SettingsPanel.IsEnabled = control;
        StatusText.Text = control ? "EKRANINIZ PAYLAŞILIYOR · Tam erişim" : "EKRANINIZ PAYLAŞILIYOR · Yalnız izleme";
    }
    /// <summary>
    /// SetBusy(true) locks the connection inputs and shows Stop. SetBusy(false) also clears the
    /// invitation text and disables copying it.
    /// </summary>
    private void SetBusy(bool busy)
    {
        if (busy) ReconnectButton.Visibility = Visibility.Collapsed;
        InternetHostButton.IsEnabled = !busy;
        SettingsPanel.IsEnabled = !busy;
        PasteButton.IsEnabled = !busy;
        RequestControlBox.IsEnabled = !busy;
        RemotePasswordBox.IsEnabled = !busy;
        // Hosting also needs a selected local address.
        HostButton.IsEnabled = !busy && LocalAddressBox.SelectedItem != null;
        ConnectButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        LocalAddressBox.IsEnabled = !busy;
        RemoteCodeText.IsReadOnly = busy;
        StopButton.IsEnabled = busy;
        StopButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (!busy)
        {
            CopyButton.IsEnabled = false;
            InviteText.Clear();
        }
    }
    /// <summary>
    /// session is assigned before the first await, so a second click returns at the guard.
    /// </summary>
    private async void Host_Click(object sender, RoutedEventArgs e)
    {
        if (session != null || LocalAddressBox.SelectedItem is not string ipText) return;
        session = new();
        // A local copy lets finally end this particular session even if the field changes
        // meanwhile.
        CancellationTokenSource cancellation = session;
        SetBusy(true);
        try
        {
            using var host = new ShareHost(IPAddress.Parse(ipText), 47931);
            InviteText.Text = host.Invitation.ToString();
            CopyButton.IsEnabled = true;
            StatusText.Text = "Paylaşım isteği bekleniyor (2 dakika). Henüz ekran gönderilmiyor.";
            // The host loop runs on the thread pool. A normal return means the request was
            // declined, which the next line reports.
            await Task.Run(() => RunHostAsync(host, cancellation.Token));
            StatusText.Text = "İstek reddedildi. Paylaşım kapalı.";
        }
        catch (Exception ex)
        {
            // DescribeError is told whether cancellation was requested, so a stop or window close
            // can be reported differently from a failure.
            if (!closing) StatusText.Text = DescribeError(ex, cancellation.IsCancellationRequested);
        }
        finally
        {
            // Passes the captured token source so EndSession can tell which session is ending.
            EndSession(cancellation);
        }
    }
}

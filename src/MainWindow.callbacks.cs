/*
 * Handles the privacy-cover messages exchanged over the collaboration channel, the host-share
 * start callback and the incoming-connection consent dialog for MainWindow. Privacy requests from
 * the peer are checked against local permission, then open a PrivacyCover that a 500 ms
 * DispatcherTimer validates until it fails or is stopped. Privacy results from the peer update the
 * viewer's button and status text. Each handler first drops messages from a channel that is no
 * longer the window's current one. Consent runs a modal dialog whose outcome is forced to a full
 * denial whenever the request's token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RemoteDesk.App;
public partial class MainWindow {
    /// <summary>
    /// Each click runs the given action; the item is appended to the end of the context's menu, so
    /// call order sets item order.
    /// </summary>
    private void AddMenuItem(string label,Action action,ref MenuContext context){var item=new MenuItem{Header=label,Style=(Style)FindResource("AppMenuItem"),Padding=new Thickness(12,8,12,8)}; item.Click+=(_,_)=>action(); context.menu.Items.Add(item);}
    /// <summary>
    /// Binds one channel to the window; privacyTick caches the tick delegate so every timer this
    /// instance creates gets the same delegate instance.
    /// </summary>
    private sealed class ChannelHandlers{public MainWindow window;public CollaborationChannel channel;public EventHandler privacyTick;
        /// <summary>
        /// Queued onto the UI thread without waiting. A channel that is stale or disabled gets no
        /// reply. Turning off always reports "off". Turning on needs both the permission checkbox
        /// and the stop hotkey, else "denied". A repeat request while a cover exists just
        /// re-reports "on". Any exception while building the cover or timer tears it down and
        /// reports "failed".
        /// </summary>
        internal void OnPrivacyRequest(bool on) => window.Dispatcher.BeginInvoke(()=>{ if(!ReferenceEquals(window.communication,channel)||!channel.Enabled) return; if(!on){window.StopPrivacyCover();channel.ReportPrivacy("off");return;} if(!window.PrivacyPermissionBox.IsChecked.GetValueOrDefault()||!window.stopHotkeyAvailable){channel.ReportPrivacy("denied");return;} if(window.privacyCover is not null){channel.ReportPrivacy("on");return;} try{window.StopPrivacyCover();window.privacyCover=new PrivacyCover(window.privacyPicture);window.privacyTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};window.privacyTimer.Tick+=privacyTick??=OnPrivacyTick;window.privacyTimer.Start();channel.ReportPrivacy("on");window.PrivacyLocalStatus.Text="Yerel ekran örtüsü açık. Ctrl+Alt+Shift+F10 ile bağlantıyı bitirebilirsiniz.";} catch(Exception){window.StopPrivacyCover();channel.ReportPrivacy("failed");window.PrivacyLocalStatus.Text="Ekran örtüsü açılamadı. Yerel ekran gizlenmiyor.";}
        });
        /// <summary>
        /// Runs every 500 ms on the UI thread. If Validate throws, the cover is removed, the active
        /// session is cancelled and the exception message is recorded and shown.
        /// </summary>
        internal void OnPrivacyTick(object? sender,EventArgs args){try{window.privacyCover?.Validate();}catch(Exception e){window.RecordPrivacyIssue(e.Message);window.StopPrivacyCover();window.session?.Cancel();window.StatusText.Text="Ekran örtüsü durdu: "+e.Message;}}
        /// <summary>
        /// Only "on" marks the remote cover active. "off" and "denied" get their own status text,
        /// and any other state string gets the failure text. The button's enabled state is
        /// refreshed from the channel on every accepted result.
        /// </summary>
        internal void OnPrivacyResult(string state)=>window.Dispatcher.BeginInvoke(()=>{if(!ReferenceEquals(window.communication,channel)||!channel.Enabled)return;window.remotePrivacyActive=state=="on";window.PrivacyButton.Content=window.remotePrivacyActive?"Ekran örtüsünü kaldır":"Ekran örtüsü";window.PrivacyViewerStatus.Text=state=="on"?"Deneysel örtü açık · Normal masaüstü":state=="off"?"Yerel ekran görünür":state=="denied"?"Karşı cihazda ayrı izin veya çıkış kısayolu yok":"Örtü açılamadı · Yerel ekran görünür";window.PrivacyButton.IsEnabled=channel.CanRequestPrivacy;});
    }
    private sealed class PrivacyRequestHandler
    {
        /// <summary>
        /// True asks for the cover to be opened, false for it to be removed.
        /// </summary>
        public bool on;
        public ChannelHandlers handlers;
        /// <summary>
        /// Same steps as ChannelHandlers.OnPrivacyRequest, run directly without dispatching, so the
        /// caller must already be on the UI thread.
        /// </summary>
        internal void Apply()
        {
            if (!ReferenceEquals(handlers.window.communication, handlers.channel) || !handlers.channel.Enabled) return;
            if (!on) { handlers.window.StopPrivacyCover(); handlers.channel.ReportPrivacy("off"); return; }
            if (!handlers.window.PrivacyPermissionBox.IsChecked.GetValueOrDefault() || !handlers.window.stopHotkeyAvailable) { handlers.channel.ReportPrivacy("denied"); return; }
            // A duplicate request while a cover already exists re-reports "on" without building a
            // second cover or timer.
            if (handlers.window.privacyCover is not null) { handlers.channel.ReportPrivacy("on"); return; }
            // StopPrivacyCover runs first so a leftover timer or cover is cleared before new ones
            // are assigned.
            try { handlers.window.StopPrivacyCover(); handlers.window.privacyCover = new PrivacyCover(handlers.window.privacyPicture); handlers.window.privacyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; handlers.window.privacyTimer.Tick += handlers.privacyTick ??= handlers.OnPrivacyTick; handlers.window.privacyTimer.Start(); handlers.channel.ReportPrivacy("on"); handlers.window.PrivacyLocalStatus.Text = "Yerel ekran örtüsü açık. Ctrl+Alt+Shift+F10 ile bağlantıyı bitirebilirsiniz."; }
            catch (Exception) { handlers.window.StopPrivacyCover(); handlers.channel.ReportPrivacy("failed"); handlers.window.PrivacyLocalStatus.Text = "Ekran örtüsü açılamadı. Yerel ekran gizlenmiyor."; }
        }
    }
    private sealed class PrivacyResultHandler
    {
        /// <summary>
        /// Any value other than "on", "off" or "denied" is shown with the failure text.
        /// </summary>
        public string state;
        public ChannelHandlers handlers;
        /// <summary>
        /// Same steps as ChannelHandlers.OnPrivacyResult, run directly on the caller's thread.
        /// </summary>
        internal void Apply()
        {
            if (!ReferenceEquals(handlers.window.communication, handlers.channel) || !handlers.channel.Enabled) return;
            handlers.window.remotePrivacyActive = state == "on";
            handlers.window.PrivacyButton.Content = handlers.window.remotePrivacyActive ? "Ekran örtüsünü kaldır" : "Ekran örtüsü";
            handlers.window.PrivacyViewerStatus.Text = state == "on" ? "Deneysel örtü açık · Normal masaüstü" : state == "off" ? "Yerel ekran görünür" : state == "denied" ? "Karşı cihazda ayrı izin veya çıkış kısayolu yok" : "Örtü açılamadı · Yerel ekran görünür";
            handlers.window.PrivacyButton.IsEnabled = handlers.channel.CanRequestPrivacy;
        }
    }

    private sealed class HostRunState
    {
        /// <summary>
        /// started caches the delegate handed to the host, so repeat runs reuse one instance.
        /// </summary>
        public MainWindow window; public CancellationTokenSource cancellation; public Action su; public Action started;
        /// <summary>
        /// Invoke blocks the calling thread until ShowStarted has finished on the UI thread.
        /// </summary>
        internal void OnStarted()=>window.Dispatcher.Invoke(new Action(ShowStarted));
        /// <summary>
        /// Clears the invite and disables copying once sharing is live, then opens a history entry
        /// and sets the sharing banner.
        /// </summary>
        internal void ShowStarted(){window.InviteText.Clear();window.CopyButton.IsEnabled=false;window.BeginHistory("Gelen","Eski yerel davet",false);window.StatusText.Text="EKRANINIZ PAYLAŞILIYOR • Şifreli, yalnızca izleme • Durdur düğmesiyle bitirin.";}
    }
    private sealed class HostRun{
        public ShareHost host;
        public HostRunState state;
        /// <summary>
        /// The started callback is created once and cached in started.
        /// </summary>
        internal Task RunAsync()=>host.RunAsync(state.window.AskConsentAsync,ScreenCapture.PrimaryDisplay,state.started??= new Action(state.OnStarted),state.cancellation.Token);
    }
    private sealed class AccessRequest{public MainWindow window;public CancellationToken token;public bool requested;
        /// <summary>
        /// Returns an all-false decision unless the user clicks an allowing option before the token
        /// is cancelled.
        /// </summary>
        internal AccessDecision Choose(){
            var prompt=new AccessPrompt{request=this};
            // Bails out before building any UI when the window is closing or the request is
            // already cancelled.
            if(window.closing||token.IsCancellationRequested) return new AccessDecision(false,false,false,false,false,false,false,false);
            // Topmost and owned by the main window, and it shares the window's resources, so the
            // styles looked up by AddOption resolve.
            prompt.dialog=new Window{Title="Gelen bağlantı isteği",Owner=window,Width=500,Height=390,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=(Brush)window.FindResource("Surface"),ShowInTaskbar=false,Topmost=true,Resources=window.Resources};
            prompt.panel=new StackPanel{Margin=new Thickness(26)};
            prompt.panel.Children.Add(new TextBlock{Text="Nasıl izin vermek istersiniz?",FontSize=23,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
            prompt.panel.Children.Add(new TextBlock{Text="Bir kişi ekranınıza bağlanmak istiyor. Yalnız beklediğiniz isteği kabul edin. İzin yalnız bu oturum için geçerlidir; 45 saniyede yanıtlanmazsa reddedilir.",Margin=new Thickness(0,0,0,16)});
            // Default outcome is full denial, which is what closing the dialog without clicking
            // returns.
            prompt.choice=new AccessDecision(false,false,false,false,false,false,false,false);
            // The control option is offered only when control was requested. Options appear in
            // call order: control, view-only, reject.
            if(requested) prompt.AddOption("Kontrole izin ver · ekran, fare ve klavye",true,true);
            prompt.AddOption("Yalnız ekranımı izlesin",true,false);
            prompt.AddOption("Reddet",false,false);
            prompt.dialog.Content=prompt.panel;
            // Cancellation closes the dialog through CloseDialog, and the choice is discarded even if
            // a button was clicked first.
            using(token.Register(prompt.CloseDialog)){prompt.dialog.ShowDialog();return token.IsCancellationRequested?new AccessDecision(false,false,false,false,false,false,false,false):prompt.choice;}
        }
    }
    private sealed partial class AccessPrompt{public AccessRequest request;public Window dialog;public StackPanel panel;public AccessDecision choice;public Action tv;
        /// <summary>
        /// The reject button is both the cancel and the default button, so Escape and Enter both
        /// pick it. A click records the choice only while the token is not cancelled, then always
        /// closes the dialog. Only the first two flags of the decision are ever set here.
        /// </summary>
        internal void AddOption(string text,bool allow,bool control){var button=new Button{Content=text,Margin=new Thickness(0,0,0,10),IsCancel=!allow,IsDefault=!allow};if(!allow)button.Style=(Style)request.window.FindResource("Secondary");button.Click+=(_,_)=>{if(!request.token.IsCancellationRequested)choice=new AccessDecision(allow,control,false,false,false,false,false,false);dialog.Close();};panel.Children.Add(button);}
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RemoteDesk.App;
public partial class MainWindow {
    private void hr(string label,Action action,ref cr context){var item=new MenuItem{Header=label,Style=(Style)FindResource("AppMenuItem"),Padding=new Thickness(12,8,12,8)}; item.Click+=(_,_)=>action(); context.menu.Items.Add(item);}
    private sealed class ba{public MainWindow sk;public CollaborationChannel channel;public EventHandler sl;
        /// <summary>
        /// Runs on the UI thread; a request from a channel that is no longer the current one, or is
        /// disabled, is dropped with no reply.
        /// </summary>
        internal void sm(bool on) => sk.Dispatcher.BeginInvoke(()=>{ if(!ReferenceEquals(sk.communication,channel)||!channel.Enabled) return; if(!on){sk.StopPrivacyCover();channel.ReportPrivacy("off");return;} if(!sk.PrivacyPermissionBox.IsChecked.GetValueOrDefault()||!sk.stopHotkeyAvailable){channel.ReportPrivacy("denied");return;} if(sk.privacyCover is not null){channel.ReportPrivacy("on");return;} try{sk.StopPrivacyCover();sk.privacyCover=new PrivacyCover(sk.privacyPicture);sk.privacyTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};sk.privacyTimer.Tick+=sl??=sn;sk.privacyTimer.Start();channel.ReportPrivacy("on");sk.PrivacyLocalStatus.Text="Yerel ekran örtüsü açık. Ctrl+Alt+Shift+F10 ile bağlantıyı bitirebilirsiniz.";} catch(Exception){sk.StopPrivacyCover();channel.ReportPrivacy("failed");sk.PrivacyLocalStatus.Text="Ekran örtüsü açılamadı. Yerel ekran gizlenmiyor.";}
        });
        /// <summary>
        /// Every 500 ms tick checks the cover; if the check throws, the cover stops and the whole
        /// session is cancelled rather than sharing an uncovered screen.
        /// </summary>
        internal void sn(object? sender,EventArgs args){try{sk.privacyCover?.Validate();}catch(Exception e){sk.RecordPrivacyIssue(e.Message);sk.StopPrivacyCover();sk.session?.Cancel();sk.StatusText.Text="Ekran örtüsü durdu: "+e.Message;}}
        /// <summary>
        /// Only the exact state "on" marks the remote cover as active; any value other than "on",
        /// "off" or "denied" shows the failure text.
        /// </summary>
        internal void so(string state)=>sk.Dispatcher.BeginInvoke(()=>{if(!ReferenceEquals(sk.communication,channel)||!channel.Enabled)return;sk.remotePrivacyActive=state=="on";sk.PrivacyButton.Content=sk.remotePrivacyActive?"Ekran örtüsünü kaldır":"Ekran örtüsü";sk.PrivacyViewerStatus.Text=state=="on"?"Deneysel örtü açık · Normal masaüstü":state=="off"?"Yerel ekran görünür":state=="denied"?"Karşı cihazda ayrı izin veya çıkış kısayolu yok":"Örtü açılamadı · Yerel ekran görünür";sk.PrivacyButton.IsEnabled=channel.CanRequestPrivacy;});
    }
    private sealed class bb
    {
        public bool on;
        public ba sp;
        /// <summary>
        /// Same steps as ba.sm, run directly without dispatching, so the caller must already be on
        /// the UI thread.
        /// </summary>
        internal void sq()
        {
            if (!ReferenceEquals(sp.sk.communication, sp.channel) || !sp.channel.Enabled) return;
            if (!on) { sp.sk.StopPrivacyCover(); sp.channel.ReportPrivacy("off"); return; }
            if (!sp.sk.PrivacyPermissionBox.IsChecked.GetValueOrDefault() || !sp.sk.stopHotkeyAvailable) { sp.channel.ReportPrivacy("denied"); return; }
            if (sp.sk.privacyCover is not null) { sp.channel.ReportPrivacy("on"); return; }
            try { sp.sk.StopPrivacyCover(); sp.sk.privacyCover = new PrivacyCover(sp.sk.privacyPicture); sp.sk.privacyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; sp.sk.privacyTimer.Tick += sp.sl ??= sp.sn; sp.sk.privacyTimer.Start(); sp.channel.ReportPrivacy("on"); sp.sk.PrivacyLocalStatus.Text = "Yerel ekran örtüsü açık. Ctrl+Alt+Shift+F10 ile bağlantıyı bitirebilirsiniz."; }
            catch (Exception) { sp.sk.StopPrivacyCover(); sp.channel.ReportPrivacy("failed"); sp.sk.PrivacyLocalStatus.Text = "Ekran örtüsü açılamadı. Yerel ekran gizlenmiyor."; }
        }
    }
    private sealed class bc
    {
        public string state;
        public ba sr;
        /// <summary>
        /// Same steps as ba.so, run directly on the caller's thread.
        /// </summary>
        internal void ss()
        {
            if (!ReferenceEquals(sr.sk.communication, sr.channel) || !sr.channel.Enabled) return;
            sr.sk.remotePrivacyActive = state == "on";
            sr.sk.PrivacyButton.Content = sr.sk.remotePrivacyActive ? "Ekran örtüsünü kaldır" : "Ekran örtüsü";
            sr.sk.PrivacyViewerStatus.Text = state == "on" ? "Deneysel örtü açık · Normal masaüstü" : state == "off" ? "Yerel ekran görünür" : state == "denied" ? "Karşı cihazda ayrı izin veya çıkış kısayolu yok" : "Örtü açılamadı · Yerel ekran görünür";
            sr.sk.PrivacyButton.IsEnabled = sr.channel.CanRequestPrivacy;
        }
    }

    private sealed class bd
    {
        public MainWindow st; public CancellationTokenSource cancellation; public Action su; public Action sv;
        /// <summary>
        /// Invoke blocks until the UI shows the sharing status, so this waits for the UI thread.
        /// </summary>
        internal void sw()=>st.Dispatcher.Invoke(new Action(sx));
        internal void sx(){st.InviteText.Clear();st.CopyButton.IsEnabled=false;st.BeginHistory("Gelen","Eski yerel davet",false);st.StatusText.Text="EKRANINIZ PAYLAŞILIYOR • Şifreli, yalnızca izleme • Durdur düğmesiyle bitirin.";}
    }
    private sealed class be{
        public ShareHost host;
        public bd sy;
        /// <summary>
        /// The started callback is created once and cached in sv.
        /// </summary>
        internal Task sz()=>host.RunAsync(sy.st.AskConsentAsync,ScreenCapture.PrimaryDisplay,sy.sv??= new Action(sy.sw),sy.cancellation.Token);
    }
    private sealed class bj{public MainWindow ts;public CancellationToken token;public bool requested;
        /// <summary>
        /// A closing window or a cancelled token yields a full refusal with no dialog shown.
        /// </summary>
        internal AccessDecision tt(){
            var prompt=new bk{tu=this};
            if(ts.closing||token.IsCancellationRequested) return new AccessDecision(false,false,false,false,false,false,false,false);
            prompt.dialog=new Window{Title="Gelen bağlantı isteği",Owner=ts,Width=500,Height=390,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=(Brush)ts.FindResource("Surface"),ShowInTaskbar=false,Topmost=true,Resources=ts.Resources};
            prompt.panel=new StackPanel{Margin=new Thickness(26)};
            prompt.panel.Children.Add(new TextBlock{Text="Nasıl izin vermek istersiniz?",FontSize=23,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
            prompt.panel.Children.Add(new TextBlock{Text="Bir kişi ekranınıza bağlanmak istiyor. Yalnız beklediğiniz isteği kabul edin. İzin yalnız bu oturum için geçerlidir; 45 saniyede yanıtlanmazsa reddedilir.",Margin=new Thickness(0,0,0,16)});
            prompt.choice=new AccessDecision(false,false,false,false,false,false,false,false);
            // The control option is offered only when control was requested; viewing only and
            // refusal are always offered.
            if(requested) prompt.tw("Kontrole izin ver · ekran, fare ve klavye",true,true);
            prompt.tw("Yalnız ekranımı izlesin",true,false);
            prompt.tw("Reddet",false,false);
            prompt.dialog.Content=prompt.panel;
            // Cancellation closes the dialog through tx, and the choice is discarded even if a
            // button was clicked first.
            using(token.Register(prompt.tx)){prompt.dialog.ShowDialog();return token.IsCancellationRequested?new AccessDecision(false,false,false,false,false,false,false,false):prompt.choice;}
        }
    }
    private sealed partial class bk{public bj tu;public Window dialog;public StackPanel panel;public AccessDecision choice;public Action tv;
        /// <summary>
        /// The refuse button is both Cancel and Default, so Enter and Escape both refuse; a click
        /// after cancellation leaves the refusal in place.
        /// </summary>
        internal void tw(string text,bool allow,bool control){var b=new Button{Content=text,Margin=new Thickness(0,0,0,10),IsCancel=!allow,IsDefault=!allow};if(!allow)b.Style=(Style)tu.ts.FindResource("Secondary");b.Click+=(_,_)=>{if(!tu.token.IsCancellationRequested)choice=new AccessDecision(allow,control,false,false,false,false,false,false);dialog.Close();};panel.Children.Add(b);}
    }
}

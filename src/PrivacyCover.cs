/*
 * Covers every monitor with a topmost, click-through window excluded from screen capture, so the
 * local display shows black or a picture while captured frames still show the desktop. The
 * constructor proves the exclusion per screen: it shows a small probe colour, lays the cover over
 * it, captures one pixel and fails unless the probe colour is what capture sees. Validate rechecks
 * the input desktop, monitor layout, heartbeat age and each cover's affinity and position,
 * throwing IOException on any failure. A failure during setup disposes every cover created so far.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RemoteDesk.App;
public sealed class PrivacyCover:IDisposable
{
 [StructLayout(LayoutKind.Sequential)] private struct NativeRect{public int Left,Top,Right,Bottom;}
 private sealed class CoverForm:Form{protected override bool ShowWithoutActivation=>true;protected override CreateParams CreateParams{get{var values=base.CreateParams;values.ExStyle|=0x08080000|0x00000020;return values;}} // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TRANSPARENT
  /// <summary>
  /// Setting the layered attributes as soon as the handle exists makes a failure throw from the
  /// first Show, which the constructor's catch turns into disposal.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);if(!SetLayeredWindowAttributes(Handle,0,255,2))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());}
  protected override void WndProc(ref Message m){if(m.Msg==0x84){m.Result=(nint)(-1);return;}base.WndProc(ref m);}} // hide from hit testing
 [DllImport("user32.dll",SetLastError=true)] private static extern bool SetLayeredWindowAttributes(nint hwnd,uint color,byte alpha,uint flags);
 private const uint WDA_EXCLUDEFROMCAPTURE=0x11;
 [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd,out NativeRect rect);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool SetWindowDisplayAffinity(nint hwnd,uint affinity);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool GetWindowDisplayAffinity(nint hwnd,out uint affinity);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int w,int h,uint flags);
 [DllImport("user32.dll",SetLastError=true)] private static extern nint OpenInputDesktop(uint flags,bool inherit,uint access);
 [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
 [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool GetUserObjectInformation(nint handle,int index,System.Text.StringBuilder info,int length,out int needed);
 [DllImport("dwmapi.dll")] private static extern int DwmFlush();
 private readonly string topology;
 /// <summary>
 /// Topology joins each screen's device name and bounds; Validate compares it with the value stored
 /// at construction, so adding, removing, moving or resizing a screen is detected.
 /// </summary>
 public static string Topology()=>string.Join("|",Screen.AllScreens.Select(s=>s.DeviceName+":"+s.Bounds));
 private readonly List<CoverForm> covers=[];
 /// <summary>
 /// rectangles[i] holds the bounds requested for covers[i], and Validate relies on both lists
 /// staying index-aligned; lastFrame starts at construction, allowing 8 seconds before the first
 /// Heartbeat is needed.
 /// </summary>
 private readonly List<Rectangle> rectangles=[];private Image? image;long lastFrame=Environment.TickCount64;
 public PrivacyCover(string? picture)
 {
  topology=Topology();
  if(!OperatingSystem.IsWindowsVersionAtLeast(10,0,19041))throw new IOException("Bu Windows sürümü ekran örtüsünü desteklemiyor.");
  try
  {
   // The file size is checked before decoding and the pixel count before copying: 4000×4000 is
   // 16,000,000 and passes, 4001×4000 fails; copying into a new Bitmap lets the loaded source be
   // disposed at once.
   if(picture!=null){if(new FileInfo(picture).Length>10*1024*1024)throw new IOException("Görsel en fazla 10 MB olabilir.");using var source=Image.FromFile(picture);if((long)source.Width*source.Height>16_000_000)throw new IOException("Görsel en fazla 16 megapiksel olabilir.");image=new Bitmap(source);}
   if(Screen.AllScreens.Length==0)throw new IOException("Ekran bulunamadı.");
   // The 64-pixel probe starts 8 pixels in, so the 1×1 copy at offset 24 falls inside it; with the
   // cover on top but excluded from capture, capture should still read the probe colour, not black
   // or the picture. The flushes and sleeps give the compositor time to present each window before
   // sampling.
   foreach(var s in Screen.AllScreens){var bounds=s.Bounds;using var probe=new CoverForm{FormBorderStyle=FormBorderStyle.None,StartPosition=FormStartPosition.Manual,Bounds=new Rectangle(bounds.Left+8,bounds.Top+8,64,64),BackColor=Color.FromArgb(23,181,137),TopMost=true,ShowInTaskbar=false};probe.Show();probe.Refresh();DwmFlush();Thread.Sleep(80);var cover=new CoverForm{FormBorderStyle=FormBorderStyle.None,StartPosition=FormStartPosition.Manual,Bounds=bounds,BackColor=Color.Black,TopMost=true,ShowInTaskbar=false,BackgroundImage=image,BackgroundImageLayout=ImageLayout.Zoom};covers.Add(cover);rectangles.Add(bounds);cover.Show();if(!SetWindowPos(cover.Handle,new nint(-1),bounds.X,bounds.Y,bounds.Width,bounds.Height,0x0010))throw new System.ComponentModel.Win32Exception();cover.Refresh();if(!SetWindowDisplayAffinity(cover.Handle,WDA_EXCLUDEFROMCAPTURE))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());DwmFlush();Thread.Sleep(120);using var sample=new Bitmap(1,1);using var graphics=Graphics.FromImage(sample);graphics.CopyFromScreen(bounds.Left+24,bounds.Top+24,0,0,new Size(1,1),CopyPixelOperation.SourceCopy);
    // Any other colour means the cover shows up in capture, so setup fails; the probe is disposed
    // at the end of each loop pass.
    if(sample.GetPixel(0,0).ToArgb()!=Color.FromArgb(23,181,137).ToArgb())throw new IOException("Ekran örtüsü uzak görüntüden ayrılamadı.");}
   // One Validate pass runs the same checks before the constructor returns.
   Validate();
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// Interlocked keeps the 64-bit write atomic against Validate reading it on another thread.
 /// </summary>
 public void Heartbeat(){Interlocked.Exchange(ref lastFrame,Environment.TickCount64);}
 public void Validate()
 {
  var desktop=OpenInputDesktop(0,false,0x0001);
  // The length argument is in bytes, so 512 matches the 256-character buffer; an unopened desktop
  // or a failed name lookup fails the check too, and finally closes the handle either way.
  try{var name=new System.Text.StringBuilder(256);if(desktop==0||!GetUserObjectInformation(desktop,2,name,512,out _)||!string.Equals(name.ToString(),"Default",StringComparison.OrdinalIgnoreCase))throw new IOException("Özel Windows ekranında örtü kullanılamaz.");}
  finally{if(desktop!=0)CloseDesktop(desktop);}
  if(Topology()!=topology)throw new IOException("Monitör düzeni değişti.");
  // A last heartbeat at 10,000 ms and a current count of 18,001 ms gives 8,001, which throws;
  // exactly 8,000 passes.
  if((Environment.TickCount64-Interlocked.Read(ref lastFrame))>8000)throw new IOException("Görüntü aktarımı 8 saniyeden uzun durdu.");
  // Each cover is pinned again with SetWindowPos and its actual rectangle must match the stored
  // bounds exactly, so a cover that was closed, hidden, moved, resized or lost its affinity makes
  // Validate throw.
  for(var index=0;index<covers.Count;index++){var cover=covers[index];var bounds=rectangles[index];if(cover.IsDisposed||!cover.Visible||!GetWindowDisplayAffinity(cover.Handle,out var affinity)||affinity!=WDA_EXCLUDEFROMCAPTURE)throw new IOException("Ekran örtüsü doğrulanamadı.");if(!SetWindowPos(cover.Handle,new nint(-1),bounds.X,bounds.Y,bounds.Width,bounds.Height,0x0010)||!GetWindowRect(cover.Handle,out var actual)||actual.Left!=bounds.Left||actual.Top!=bounds.Top||actual.Right!=bounds.Right||actual.Bottom!=bounds.Bottom)throw new IOException("Ekranın tamamı örtülemedi.");}
 }
 /// <summary>
 /// Each form drops its reference to the shared image before disposal, and the image is disposed
 /// once afterwards; a second Dispose finds an empty list and a null image.
 /// </summary>
 public void Dispose(){foreach(var c in covers){c.BackgroundImage=null;c.Dispose();}covers.Clear();image?.Dispose();image=null;}
}

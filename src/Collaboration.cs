/*
 * Runs the chat, file-transfer, screen-cover and desktop-tool side channel of a remote session,
 * over one JSON message stream. Outgoing messages go into a bounded queue, and the caller drains
 * it by polling Next, which also produces file chunks. Incoming packets go to Receive, which
 * checks each message and then raises events or moves the transfer state forward. All state is
 * guarded by one lock. Every public operation needs Activate(true) first, and the desktop tools
 * also need ConfigureTools. At most one outgoing and one incoming file are active at a time.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RemoteDesk.App;

public sealed record SavedDevice(string Server, string Number, string Name, bool Favorite, DateTimeOffset? LastConnected = null, string Group = "");

public sealed record MonitorChoice(string Id, string Name, int Width, int Height);

public sealed class CollaborationChannel : IDisposable
{
    /// <summary>
    /// 100 MiB is 104,857,600 bytes, which is 1,600 full chunks at ChunkSize.
    /// </summary>
    public const long MaxFileSize = 100L * 1024 * 1024;
    public const int ChunkSize = 64 * 1024;
    /// <summary>
    /// A full 64 KiB chunk encodes to 87,384 Base64 characters, which leaves room for the JSON
    /// fields inside this 102,400-byte limit.
    /// </summary>
    public const int MaxPacket = 100 * 1024;
    private readonly object sync = new();
    private readonly Queue<SessionMessage> pending = new();
    private FileStream? source, destination;
    private IncrementalHash? sendHash, receiveHash;
    private string sendId = "", receiveId = "", temporary = "", target = "";
    private long sendSize, sent, received, receiveSize;
    private bool accepted, finished, enabled, disposed;
    private DateTime sendActivity, receiveActivity;
    public string LocalName { get; set; } = "";
    public string Progress { get; private set; } = "Bağlantı bekleniyor.";
    public event Action<string>? Notice;
    public event Action<string>? Chat;
    public event Action<string, string>? NamedChat;
    /// <summary>
    /// Strips control and format characters such as a zero-width space, keeps the first 60, then
    /// trims. Trimming comes after Take, so the result can be shorter than 60.
    /// </summary>
    public static string CleanName(string? value) => new string((value ?? "").Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).Take(60).ToArray()).Trim();
    public event Action? Changed;
    public event Action<bool>? PrivacyRequest;
    public event Action<string>? PrivacyResult;
    private bool privacySupported, privacyHost, privacyControl;
    /// <summary>
    /// Only the controlling, non-host side with full control may ask the host to cover its screen.
    /// The host answers through ReportPrivacy.
    /// </summary>
    public bool CanRequestPrivacy { get { lock (sync) return Enabled && privacySupported && !privacyHost && privacyControl; } }

    public void ConfigurePrivacy(bool supported, bool host, bool control)
    {
        lock (sync) { privacySupported = supported; privacyHost = host; privacyControl = control; }
    }

    public void RequestPrivacy(bool on)
    {
        lock (sync)
        {
            RequireReady();
            if (!CanRequestPrivacy) throw new IOException("Ekran örtüsü bu bağlantıda desteklenmiyor veya tam erişim yok.");
            Queue(new SessionMessage("privacy-request", "", on ? "on" : "off"));
        }
    }

    public void ReportPrivacy(string status)
    {
        // Status updates flow only from the host. Unlike RequestPrivacy, this silently does
        // nothing when the conditions fail.
        lock (sync) if (Enabled && privacySupported && privacyHost) Queue(new SessionMessage("privacy-status", "", status));
    }
    public SessionMessage? Offer { get; private set; }
    /// <summary>
    /// Disposal wins over Activate, so a disposed channel never reports itself as enabled again.
    /// </summary>
    public bool Enabled { get { lock (sync) return enabled && !disposed; } }

    public void Activate(bool supported)
    {
        lock (sync)
        {
            // Passing false disables chat and file transfer, and every later operation that calls
            // RequireReady will throw.
            enabled = supported;
            Progress = supported ? "Sohbet ve dosya aktarımı hazır." : "Karşı sürüm sohbet/dosya aktarımını desteklemiyor.";
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Capped at 64 messages. Callers see an IOException instead of unbounded growth when Next is
    /// not polled fast enough.
    /// </summary>
    private void Queue(SessionMessage message) { if (pending.Count >= 64) throw new IOException("Gönderim kuyruğu dolu; biraz bekleyin."); pending.Enqueue(message); }
    private void RequireReady() { if (!enabled || disposed) throw new IOException("Bu bağlantıda sohbet/dosya aktarımı kullanılamıyor."); }

    public void SendChat(string text)
    {
        lock (sync)
        {
            RequireReady();
            if (string.IsNullOrWhiteSpace(text) || text.Length > 2000) throw new IOException("Mesaj 1–2000 karakter olmalı.");
            // The sender's own name is cleaned here, so it fits the receiver's 60-character Author
            // limit.
            Queue(new SessionMessage("chat", "", text, 0, 0, "", CleanName(LocalName)));
        }
    }

    public void SendFile(string path)
    {
        lock (sync)
        {
            RequireReady();
            if (source is not null) throw new IOException("Önce mevcut gönderimi bitirin veya iptal edin.");
            var name = Path.GetFileName(path); ValidateName(name);
            // The file is opened before the offer is queued, which makes the size in the offer the
            // length at open time.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaxFileSize) { stream.Dispose(); throw new IOException("İlk sürümde dosya sınırı 100 MB."); }
            // If Queue throws because the queue is full, the id is reset and the stream closed, so
            // no half-started send remains.
            try { sendId = Guid.NewGuid().ToString("N"); Queue(new SessionMessage("offer", sendId, name, stream.Length)); }
            catch { sendId = ""; stream.Dispose(); throw; }
            // Data is not sent until the peer's "accept" sets accepted. Next only streams chunks
            // while accepted and not finished.
            source = stream; sendSize = stream.Length; sent = 0; accepted = finished = false;
            sendActivity = DateTime.UtcNow;
            sendHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Update("Gönderim: karşı tarafın kabulü bekleniyor.");
        }
    }

    public void Accept(string id, string path)
    {
        lock (sync)
        {
            RequireReady();
            // The id must match the offer currently pending. A second Accept after the first
            // succeeds is refused because destination is already set.
            if (Offer?.Id != id || destination is not null) throw new IOException("Dosya isteğinin süresi doldu.");
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Var olan dosyanın üzerine yazılmaz. Farklı bir ad seçin.");
            // The temporary .part file sits in the target's directory under a random name. It is
            // moved onto the target only after the hash matches.
            target = Path.GetFullPath(path); temporary = Path.Combine(Path.GetDirectoryName(target)!, ".remotix-" + Guid.NewGuid().ToString("N") + ".part");
            // CreateNew fails if that temporary name already exists, so an existing file is never
            // overwritten.
            destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            receiveHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); receiveId = id; receiveSize = Offer.Size; received = 0; Offer = null;
            receiveActivity = DateTime.UtcNow;
            Queue(new SessionMessage("accept", id)); Update("Dosya alınıyor…");
        }
    }

    /// <summary>
    /// Ids that don't match the pending offer are ignored. This lets a late click on an expired
    /// offer do nothing.
    /// </summary>
    public void Reject(string id) { lock (sync) if (Offer?.Id == id) { Queue(new SessionMessage("cancel", id)); Offer = null; receiveId = ""; Update("Dosya isteği reddedildi."); } }
    
    /// <summary>
    /// Sends a cancel for each active direction, then releases both sides. Any partial .part file
    /// is deleted by ClearReceive.
    /// </summary>
    public void Cancel() { lock (sync) { if (sendId != "") Queue(new SessionMessage("cancel", sendId)); if (receiveId != "") Queue(new SessionMessage("cancel", receiveId)); ClearSend(); ClearReceive(); Update("Aktarımlar iptal edildi."); } }

    /// <summary>
    /// Returns exactly one packet per call. Queued control messages take priority over file data,
    /// and "none" is returned when idle, so the caller can poll at a steady rate.
    /// </summary>
    public byte[] Next()
    {
        lock (sync)
        {
            RequireReady();
            // A send or receive with no activity for two minutes is cancelled. This includes an
            // offer the peer never answers. The check only runs when Next is polled.
            if (sendId != "" && DateTime.UtcNow - sendActivity > TimeSpan.FromMinutes(2)) { Queue(new SessionMessage("cancel", sendId)); ClearSend(); Update("Gönderim zaman aşımına uğradı."); }
            if (receiveId != "" && DateTime.UtcNow - receiveActivity > TimeSpan.FromMinutes(2)) { Queue(new SessionMessage("cancel", receiveId)); ClearReceive(); Update("Alım zaman aşımına uğradı."); }
            if (pending.Count > 0) return Encode(pending.Dequeue());
            if (source is not null && accepted && !finished)
            {
                try
                {
                    var data = new byte[ChunkSize]; int read = source.Read(data);
                    // The offset is the position before this read. The receiver requires it to
                    // equal its own running total. For example, the second chunk carries offset
                    // 65,536.
                    long offset = sent; sent += read; sendActivity = DateTime.UtcNow;
                    // Math.Max avoids dividing by zero. Halfway through a 131,072-byte file, sent
                    // is 65,536, which shows 50%.
                    if (read > 0) { sendHash!.AppendData(data, 0, read); Update($"Gönderiliyor: {sent * 100 / Math.Max(1, sendSize)}% ({sent:N0}/{sendSize:N0} bayt)"); return Encode(new SessionMessage("chunk", sendId, "", 0, offset, Convert.ToBase64String(data, 0, read))); }
                    // A read of zero marks end of file. An empty file goes straight here and sends
                    // the SHA-256 of no data.
                    finished = true; Update("Gönderildi; karşı tarafta doğrulanıyor…");
                    return Encode(new SessionMessage("done", sendId, "", 0, 0, Convert.ToHexString(sendHash!.GetHashAndReset())));
                }
                catch (IOException) { var failed = sendId; ClearSend(); Update("Dosya okunamadı; gönderim iptal edildi."); return Encode(new SessionMessage("cancel", failed)); }
            }
            return Encode(new SessionMessage("none"));
        }
    }

    /// <summary>
    /// The relaxed encoder leaves '+' unescaped, so the Base64 of a full chunk keeps one byte per
    /// character and stays under MaxPacket. The receiver reads either form.
    /// </summary>
    private static readonly JsonSerializerOptions EncodeOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static byte[] Encode(SessionMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, EncodeOptions);

    /// <summary>
    /// Rejects empty names, names over 180 characters, invalid filename characters, "." and "..",
    /// and trailing dots or spaces. Both the sender and the receiver of an offer apply it.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ')) throw new InvalidDataException("Geçersiz dosya adı.");
    }

    public void Receive(byte[] packet)
    {
        // Size and required fields are checked before taking the lock. Null Kind, Id, Text or Data
        // is rejected so later code can use them freely, while Author may be null.
        if (packet.Length > MaxPacket) throw new InvalidDataException("İleti boyutu aşıldı.");
        var message = JsonSerializer.Deserialize<SessionMessage>(packet) ?? throw new InvalidDataException();
        if (message.Kind is null || message.Id is null || message.Text is null || message.Data is null) throw new InvalidDataException();
        lock (sync)
        {
            RequireReady();
            // "none" is the idle reply from the peer's Next.
            if (message.Kind == "none") return;
            if (ReceiveTools(message)) return;
            if (message.Kind == "privacy-request")
            {
                if (!privacySupported || !privacyHost || !privacyControl || message.Text is not ("on" or "off")) throw new InvalidDataException("Ekran örtüsü isteğine izin yok.");
                // Event handlers run on the receiving thread while the lock is held. Because lock
                // is reentrant, a handler may call back into this class on the same thread.
                PrivacyRequest?.Invoke(message.Text == "on"); return;
            }
            if (message.Kind == "privacy-status")
            {
                if (!privacySupported || privacyHost || message.Text is not ("on" or "off" or "denied" or "failed")) throw new InvalidDataException();
                PrivacyResult?.Invoke(message.Text); return;
            }
            if (message.Kind == "chat")
            {
                if (string.IsNullOrWhiteSpace(message.Text) || message.Text.Length > 2000) throw new InvalidDataException();
                if (message.Author?.Length > 60) throw new InvalidDataException();
                // Both events fire. NamedChat gets the cleaned author, and a null author becomes
                // an empty string.
                Chat?.Invoke(message.Text); NamedChat?.Invoke(CleanName(message.Author), message.Text); return;
            }
            // Every remaining kind is a transfer message, and its id must be a 32-hex-digit Guid
            // in "N" form.
            if (!Guid.TryParseExact(message.Id, "N", out _)) throw new InvalidDataException("Geçersiz aktarım kimliği.");
            switch (message.Kind)
            {
                case "offer":
                    ValidateName(message.Text);
                    if (message.Size is < 0 or > MaxFileSize) throw new InvalidDataException("Dosya sınırı aşıldı.");
                    // Only one incoming transfer is allowed. A second offer is refused with a
                    // cancel carrying its own id, and the current one is kept.
                    if (receiveId != "") { Queue(new SessionMessage("cancel", message.Id)); return; }
                    Offer = message; receiveId = message.Id; receiveActivity = DateTime.UtcNow; Update("Dosya isteği: " + message.Text);
                    Notice?.Invoke("Dosya isteği geldi."); break;
                case "accept":
                    // Stale or duplicate accepts are ignored. Accepting also restarts the send
                    // timeout.
                    if (message.Id == sendId && source is not null && !finished) { accepted = true; sendActivity = DateTime.UtcNow; }
                    break;
                case "cancel":
                    // Clears whichever side the id belongs to. The status message updates even
                    // when the id matches neither.
                    if (message.Id == sendId) ClearSend(); if (message.Id == receiveId) ClearReceive(); Update("Dosya aktarımı iptal edildi/reddedildi."); break;
                case "chunk":
                    if (message.Id != receiveId) break;
                    if (destination is null) throw new InvalidDataException("Kabul edilmemiş dosya verisi.");
                    byte[] chunk;
                    try { chunk = Convert.FromBase64String(message.Data); }
                    catch (FormatException) { throw new InvalidDataException(); }
                    // Each chunk holds 1 to 65,536 bytes, starts exactly where the previous one
                    // ended, and must not run past the size given in the offer.
                    if (chunk.Length is < 1 or > ChunkSize || message.Offset != received || received + chunk.Length > receiveSize) throw new InvalidDataException("Dosya sırası/boyutu geçersiz.");
                    try { destination.Write(chunk); receiveHash!.AppendData(chunk); received += chunk.Length; receiveActivity = DateTime.UtcNow; Update($"Alınıyor: {received * 100 / Math.Max(1, receiveSize)}% ({received:N0}/{receiveSize:N0} bayt)"); }
                    catch (IOException) { Queue(new SessionMessage("cancel", message.Id)); ClearReceive(); Update("Dosya yazılamadı; aktarım iptal edildi."); }
                    break;
                case "done":
                    if (message.Id != receiveId) break;
                    // Completion requires every byte received and a matching hash. The hex
                    // comparison ignores case.
                    if (destination is null || received != receiveSize || !string.Equals(message.Data, Convert.ToHexString(receiveHash!.GetHashAndReset()), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya bütünlüğü doğrulanamadı.");
                    // Setting temporary to "" after the move stops ClearReceive from deleting the
                    // file that was just moved into place.
                    try { destination.Dispose(); destination = null; File.Move(temporary, target); temporary = ""; Queue(new SessionMessage("complete", message.Id)); ClearReceive(); Update("Dosya alındı ve SHA-256 ile doğrulandı."); }
                    catch (IOException) { Queue(new SessionMessage("cancel", message.Id)); ClearReceive(); Update("Dosya kaydedilemedi. Hedef zaten mevcut veya erişilemiyor."); }
                    break;
                case "complete":
                    // Only acknowledged after "done" has been sent for the same id.
                    if (message.Id != sendId || !finished) break; ClearSend(); Update("Dosya karşı tarafa ulaştı ve doğrulandı."); break;
                default: throw new InvalidDataException("Bilinmeyen oturum iletisi.");
            }
        }
    }

    private void Update(string value) { Progress = value; Changed?.Invoke(); }
    private void ClearSend() { source?.Dispose(); source = null; sendHash?.Dispose(); sendHash = null; sendId = ""; accepted = finished = false; }
    /// <summary>
    /// Deleting the temporary file is best effort. An IOException is swallowed so clearing state
    /// always finishes.
    /// </summary>
    private void ClearReceive() { destination?.Dispose(); destination = null; receiveHash?.Dispose(); receiveHash = null; Offer = null; receiveId = ""; if (temporary != "") { try { File.Delete(temporary); } catch (IOException) { } } temporary = ""; target = ""; }
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            // The queue is cleared first, so no cancel messages are left to send after disposal.
            disposed = true; enabled = false; pending.Clear(); ClearSend(); ClearReceive();
            Update("Bağlantı sona erdi. Yarım aktarımlar temizlendi.");
        }
    }

    public bool DesktopTools { get; private set; }
    public bool ToolsHost { get; private set; }
    public event Action? ToolsReady;
    public event Action<MonitorChoice[]>? MonitorList;
    public event Action<string>? MonitorSelected;
    public event Action<string>? ClipboardOffered;
    public const int MaxClipboardText = 16_000;

    public void ConfigureTools(bool enabled, bool host)
    {
        lock (sync)
        {
            DesktopTools = enabled; ToolsHost = host;
            // ToolsReady fires on every call that enables tools, not only on the first one.
            if (enabled) ToolsReady?.Invoke();
            Changed?.Invoke();
        }
    }

    public void SendMonitors(MonitorChoice[] monitors)
    {
        lock (sync)
        {
            RequireTools();
            if (!ToolsHost) throw new IOException("Yalnız paylaşan cihaz ekran listesini gönderir.");
            ValidateMonitors(monitors);
            // The list travels as JSON text inside Text. The receiver limits that text to
            // MaxClipboardText before parsing it.
            Queue(new SessionMessage("monitors", "", JsonSerializer.Serialize(monitors)));
        }
    }

    public void SelectMonitor(string id)
    {
        lock (sync)
        {
            RequireTools();
            // Only the viewing side selects a monitor. The 128-character limit matches what the
            // host accepts.
            if (ToolsHost || id.Length > 128) throw new IOException("Ekran seçimi kullanılamıyor.");
            Queue(new SessionMessage("monitor-select", "", id));
        }
    }

    public void SendClipboard(string text)
    {
        lock (sync)
        {
            RequireTools();
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxClipboardText) throw new IOException("Pano metni 1–16000 karakter olmalı.");
            Queue(new SessionMessage("clipboard-offer", "", text));
        }
    }

    /// <summary>
    /// Tools need both the general readiness and the separate DesktopTools flag.
    /// </summary>
    private void RequireTools() { RequireReady(); if (!DesktopTools) throw new IOException("Bu özellik için iki cihazda da v0.1.34 veya sonrası gerekir."); }

    public static void ValidateMonitors(MonitorChoice[] monitors)
    {
        // Needs 1 to 32 entries, non-blank fields, Id up to 128 characters, Name up to 100, sides
        // of 1 to 32,768 pixels, and no repeated Id.
        if (monitors.Length is < 1 or > 32 || monitors.Any(m => m is null || string.IsNullOrWhiteSpace(m.Id) || m.Id.Length > 128 || string.IsNullOrWhiteSpace(m.Name) || m.Name.Length > 100 || m.Width is < 1 or > 32768 || m.Height is < 1 or > 32768) || monitors.Select(m => m.Id).Distinct().Count() != monitors.Length) throw new InvalidDataException("Geçersiz ekran listesi.");
    }

    private bool ReceiveTools(SessionMessage message)
    {
        // Returns false for every other kind, so Receive goes on to its own handling.
        if (message.Kind is not ("monitors" or "monitor-select" or "clipboard-offer")) return false;
        RequireTools();
        switch (message.Kind)
        {
            case "monitors":
                // Monitor lists are accepted only on the viewing side, which is the mirror of
                // SendMonitors.
                if (ToolsHost || message.Text.Length > MaxClipboardText) throw new InvalidDataException();
                var monitors = JsonSerializer.Deserialize<MonitorChoice[]>(message.Text) ?? throw new InvalidDataException();
                ValidateMonitors(monitors); MonitorList?.Invoke(monitors); break;
            case "monitor-select":
                if (!ToolsHost || message.Text.Length > 128) throw new InvalidDataException();
                MonitorSelected?.Invoke(message.Text); break;
            // This branch handles "clipboard-offer". Either side may offer clipboard text, within
            // the same 1 to 16,000 character range that SendClipboard uses.
            default:
                if (string.IsNullOrWhiteSpace(message.Text) || message.Text.Length > MaxClipboardText) throw new InvalidDataException();
                ClipboardOffered?.Invoke(message.Text); break;
        }
        return true;
    }
}

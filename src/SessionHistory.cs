/*
 * Keeps a newest-first log of up to 300 sessions: Begin prepends an open entry, End closes it
 * once, and RecoverInterrupted relabels entries still open while leaving Ended null.
 */
namespace RemoteDesk.App;
public sealed class SessionEntry{public string Id{get;set;}=Guid.NewGuid().ToString("N");public DateTimeOffset Started{get;set;}=DateTimeOffset.UtcNow;public string Direction{get;set;}="";public string Peer{get;set;}="";public bool Control{get;set;}public string Result{get;set;}="Devam ediyor";public DateTimeOffset? Ended{get;set;}}
public sealed class SessionHistory{
 public List<SessionEntry> Entries{get;set;}=new();
 /// <summary>
 /// Inserting at 0 then trimming keeps the newest 300; adding a 301st entry drops the oldest.
 /// </summary>
 public SessionEntry Begin(string direction,string peer,bool control){var entry=new SessionEntry{Direction=direction,Peer=peer,Control=control};Entries.Insert(0,entry);if(Entries.Count>300)Entries.RemoveRange(300,Entries.Count-300);return entry;}
 /// <summary>
 /// A second End on the same entry is ignored, so the first result and end time are kept.
 /// </summary>
 public void End(SessionEntry entry,string result){if(entry.Ended != null)return;entry.Ended=DateTimeOffset.UtcNow;entry.Result=result;}
 public void RecoverInterrupted(){foreach(var e in Entries.Where(e=>e.Ended==null)){e.Result="Uygulama kapandı; bitiş zamanı bilinmiyor";}}}

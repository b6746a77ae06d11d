/*
 * Keeps a small, size-bounded diagnostic log beside the local security files and reads it back as
 * one string. Writes and reads share a single lock so rotation never overlaps a read. Failures
 * never reach the caller: writes are dropped and reads return a fixed message.
 */
using System.IO;
namespace RemoteDesk.App;
internal static class SessionDiagnostics
{
    static string LogPath => Path.Combine(LocalSecurity.DirectoryPath, "session-diagnostics.log");

    public static void Write(string kind, string reason)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LocalSecurity.DirectoryPath);
                // Rotation happens before the append: once the log passes 64 KiB it replaces any
                // earlier .previous file, so at most two generations exist.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 65536)
                    File.Move(LogPath, LogPath + ".previous", true);
                // Line breaks become spaces so each entry stays on one line, and the text is then
                // capped at 512 characters.
                string line = reason.Replace('\r', ' ').Replace('\n', ' ');
                if (line.Length > 512)
                    line = line[..512];
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} {kind}: {line}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    public static string Read()
    {
        try
        {
            lock (Gate)
            {
                string text = "";
                // The older file comes first so the text reads in time order. A file of 70000
                // bytes or more is skipped rather than read.
                foreach (string path in new[] { LogPath + ".previous", LogPath })
                {
                    if (File.Exists(path) && new FileInfo(path).Length < 70000)
                        text += File.ReadAllText(path);
                }
                return text.Length > 0 ? text : "Henüz tanılama kaydı yok.";
            }
        }
        catch
        {
            return "Tanılama kaydı okunamadı.";
        }
    }

    static readonly object Gate = new();
}

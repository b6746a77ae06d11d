using System.Text;

namespace RemoteDesk.App.Sessions.Clipboard;

public static class ClipboardEchoGuard
{
    /// <summary>
    /// Cuts the text to at most maxBytes of UTF-8 without splitting a character: a surrogate pair
    /// is kept whole or dropped whole.
    /// </summary>
    public static string TruncateToMaxUtf8Boundary(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text) || maxBytes <= 0)
        {
            return string.Empty;
        }

        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
        {
            return text;
        }

        var bytes = 0;
        var cut = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            bytes += rune.Utf8SequenceLength;
            if (bytes > maxBytes)
            {
                break;
            }

            cut += rune.Utf16SequenceLength;
        }

        return text[..cut];
    }
}

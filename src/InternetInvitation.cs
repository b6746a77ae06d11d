/*
 * An internet connection code is this record serialized to JSON, Base64-encoded and prefixed with
 * RD2|. Parse reverses that and checks every field, turning decoding errors into one localized
 * FormatException. Identity pairs the fingerprint and token with a loopback endpoint.
 */
using System.Linq;
using System.Text.Json;

namespace RemoteDesk.App;

public sealed record InternetInvitation(string Server, string RoomId, string Ticket, string Fingerprint, string Token)
{
    public override string ToString()
        => "RD2|" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this));

    public Invitation Identity
        => new("127.0.0.1", 47931, Fingerprint, Token);

    public static Uri ServerUri(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("Sunucu adresi gerekli.");
        // The address must be absolute https, with no user info, query or fragment, at most 512
        // characters, and a path ending in a slash.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length is not 0 ||
            uri.Query.Length is not 0 || uri.Fragment.Length is not 0 ||
            uri.AbsoluteUri.Length > 512 ||
            !uri.AbsolutePath.EndsWith('/'))
            throw new FormatException("Sunucu adresi https:// ile başlamalı ve / ile bitmelidir.");
        return uri;
    }

    public static InternetInvitation Parse(string text)
    {
        try
        {
            text = text.Trim();
            if (text.Length > 2048 || !text.StartsWith("RD2|", StringComparison.Ordinal)) throw new FormatException();
            var value = JsonSerializer.Deserialize<InternetInvitation>(Convert.FromBase64String(text[4..]));
            // Room id and token need exactly 32 hex digits; ticket and fingerprint need 64.
            if (value is null || !Hex(value.RoomId, 32) || !Hex(value.Ticket, 64)
                || !Hex(value.Fingerprint, 64) || !Hex(value.Token, 32)) throw new FormatException();
            // The returned Uri is discarded, so this call only validates the address.
            ServerUri(value.Server);
            return value;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        { throw new FormatException("Geçerli bir internet bağlantı kodu yapıştırın."); }
    }

    /// <summary>
    /// A null value fails because null?.Length never equals length.
    /// </summary>
    public static bool Hex(string? value, int length)
        => value?.Length == length && value.All(Uri.IsHexDigit);
}

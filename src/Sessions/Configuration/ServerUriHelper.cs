/*
 * Turns a user-entered server address into a WebSocket URI, and from that into an HTTP base URI
 * for the same server. TryDeriveHttpBaseUri calls TryNormalizeServerWebSocketUri first, so it
 * fails wherever normalization fails. On failure, each method returns false and leaves its out
 * value null.
 */
namespace RemoteDesk.App.Sessions.Configuration;

public static class ServerUriHelper
{
    public static string DefaultServerUrl => "wss://relay.example/ws";

    public static bool TryNormalizeServerWebSocketUri(string? rawUrl, out Uri? normalizedUri)
    {
        normalizedUri = null;
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }

        var trimmed = rawUrl.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = $"ws://{trimmed}";
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // http and https map to ws and wss. Any other scheme maps to empty and is rejected below.
        var normalizedScheme = parsed.Scheme.ToLowerInvariant() switch
        {
            "ws" or "http" => "ws",
            "wss" or "https" => "wss",
            _ => string.Empty
        };

        if (string.IsNullOrEmpty(normalizedScheme) || string.IsNullOrWhiteSpace(parsed.Host))
        {
            return false;
        }

        var builder = new UriBuilder(parsed)
        {
            Scheme = normalizedScheme,
            Port = parsed.Port
        };

        // An empty or root path becomes /ws. The query and fragment are kept.
        if (string.IsNullOrWhiteSpace(builder.Path) || builder.Path == "/")
        {
            builder.Path = "/ws";
        }

        normalizedUri = builder.Uri;
        return true;
    }

    public static bool TryDeriveHttpBaseUri(string? rawUrl, out Uri? httpBaseUri)
    {
        httpBaseUri = null;
        if (!TryNormalizeServerWebSocketUri(rawUrl, out var normalizedWs) || normalizedWs is null)
        {
            return false;
        }

        var normalizedScheme = string.Equals(normalizedWs.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
            ? "https"
            : "http";

        // A default port becomes -1 so the http(s) URI takes its own scheme's default. The query
        // and fragment are cleared.
        var builder = new UriBuilder(normalizedWs)
        {
            Scheme = normalizedScheme,
            Port = normalizedWs.IsDefaultPort ? -1 : normalizedWs.Port,
            Query = string.Empty,
            Fragment = string.Empty
        };

        // Strips a trailing /ws and ensures a trailing slash. For example, /api/ws becomes /api/,
        // and /ws becomes an empty path and then /.
        var path = builder.Path ?? "/";
        const string wsSuffix = "/ws";
        if (path.EndsWith(wsSuffix, StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^wsSuffix.Length];
        }

        if (string.IsNullOrEmpty(path) || !path.EndsWith('/'))
        {
            path = $"{path}/";
        }

        builder.Path = path;
        httpBaseUri = builder.Uri;
        return true;
    }
}

/*
 * Turns an exception into one Vietnamese status line for the UI and, separately, into a one-line
 * diagnostic for logs. FormatException unwraps aggregates, then tests types in a fixed order:
 * Win32 codes, access denial, TLS and socket errors anywhere in the inner chain, timeout,
 * cancellation, then WebSocket, HTTP and IO failures. Most branches end in TranslateRawMessage,
 * which maps known English phrases by case-insensitive substring. Otherwise it returns the
 * fallback, keeping only text that already has non-ASCII letters and no exception names.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// Maps exceptions thrown across the client (Win32 services, WebSocket relay,
/// IPC service host) into friendly Vietnamese messages suitable for the
/// Home / Settings status UI. Raw English runtime text is never surfaced to
/// non-technical users.
/// </summary>
public static class UserFacingErrorFormatter
{
    public const int Win32ErrorCancelled = 1223;
    public const int Win32ErrorAccessDenied = 5;

    /// <summary>
    /// The fallback is returned for null input and for any message that cannot be translated.
    /// </summary>
    public static string FormatException(Exception? exception, string fallbackVietnameseMessage = "Đã xảy ra lỗi không mong muốn. Vui lòng thử lại.")
    {
        if (exception is null)
        {
            return fallbackVietnameseMessage;
        }

        // Flatten unwraps nested aggregates, and only the first leaf is formatted; an empty
        // aggregate falls through and is handled by its own type and message.
        if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
        {
            return FormatException(aggregate.Flatten().InnerExceptions[0], fallbackVietnameseMessage);
        }

        // Socket and WebSocket exceptions derive from Win32Exception; they get the network checks below.
        if (exception is Win32Exception win32 and not SocketException and not WebSocketException)
        {
            // Only codes 5 and 1223 get fixed text; any other code goes through message
            // translation with the caller's fallback.
            return win32.NativeErrorCode switch
            {
                Win32ErrorAccessDenied => "Thao tác yêu cầu quyền Quản trị viên (Admin). Vui lòng mở khóa qua UAC.",
                Win32ErrorCancelled => "Đã hủy hộp thoại cấp quyền Quản trị viên (UAC).",
                _ => TranslateRawMessage(win32.Message, fallbackVietnameseMessage),
            };
        }

        if (exception is UnauthorizedAccessException)
        {
            return "Thao tác bị từ chối do thiếu quyền Quản trị viên (Admin). Vui lòng mở khóa cài đặt qua UAC.";
        }

        if (exception is AuthenticationException)
        {
            return "Không thể xác thực chứng chỉ bảo mật (TLS/HTTPS) của Máy chủ Relay. Vui lòng kiểm tra địa chỉ wss://.";
        }

        // TLS failures can arrive wrapped, for example inside an HttpRequestException, so the
        // inner chain is searched before the network branches below.
        if (TryFindInner<AuthenticationException>(exception) is not null)
        {
            return "Không thể xác thực chứng chỉ bảo mật (TLS/HTTPS) của Máy chủ Relay. Vui lòng kiểm tra địa chỉ wss://.";
        }

        // The search starts at the root, so a bare SocketException, kept out of the Win32 branch,
        // lands here too. A nested socket error also outranks the timeout, cancellation and HTTP
        // checks.
        var socketException = TryFindInner<SocketException>(exception);
        if (socketException is not null)
        {
            return FormatSocketError(socketException.SocketErrorCode);
        }

        if (exception is TimeoutException)
        {
            return "Máy chủ Relay phản hồi quá thời gian chờ. Vui lòng kiểm tra kết nối mạng và thử lại.";
        }

        // TaskCanceledException derives from OperationCanceledException and gets this message.
        if (exception is OperationCanceledException)
        {
            return "Yêu cầu kết nối đã bị hủy hoặc hết thời gian chờ.";
        }

        // These use a relay-connection fallback rather than the caller's, and IO errors below use
        // a local-service one.
        if (exception is WebSocketException or HttpRequestException)
        {
            return TranslateRawMessage(exception.Message, "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.");
        }

        if (exception is IOException ioException)
        {
            return TranslateRawMessage(ioException.Message, "Dịch vụ chạy nền chưa phản hồi kết nối nội bộ. Vui lòng kiểm tra trạng thái dịch vụ và thử lại.");
        }

        return TranslateRawMessage(exception.Message, fallbackVietnameseMessage);
    }

    /// <summary>
    /// Best-effort translation of well-known English runtime / protocol text
    /// into Vietnamese. Unknown text falls through the fallback message so the
    /// UI never shows raw English exception strings.
    /// </summary>
    public static string TranslateRawMessage(string? rawMessage, string fallbackVietnameseMessage = "Không thể kết nối tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc bấm Thử lại.")
    {
        // Null, empty or whitespace-only text returns the fallback without any phrase matching.
        if (string.IsNullOrWhiteSpace(rawMessage))
        {
            return fallbackVietnameseMessage;
        }

        var text = rawMessage.Trim();

        // Groups are tried in order and the first hit wins, so text containing both "refused" and
        // "timed out" gets the refusal message.
        if (ContainsAnyIgnoreCase(text, "Unable to connect to the remote server", "No connection could be made", "actively refused", "Connection refused"))
        {
            return "Không thể kết nối tới Máy chủ Relay (máy chủ chưa bật hoặc sai cổng). Vui lòng kiểm tra và bấm Thử lại.";
        }

        if (ContainsAnyIgnoreCase(text, "No such host is known", "Name or service not known", "nodename nor servname", "Temporary failure in name resolution"))
        {
            return "Không tìm thấy tên miền Máy chủ Relay. Vui lòng kiểm tra kết nối Internet hoặc địa chỉ máy chủ.";
        }

        if (ContainsAnyIgnoreCase(text, "SSL connection could not be established", "remote certificate is invalid", "The handshake failed due to an unexpected packet format"))
        {
            return "Lỗi chứng chỉ bảo mật TLS/WSS khi kết nối Máy chủ Relay. Kiểm tra tiền tố ws:// hoặc wss://.";
        }

        if (ContainsAnyIgnoreCase(text, "The remote party closed the WebSocket connection", "Premature end of stream", "connection was forcibly closed", "An existing connection was forcibly closed"))
        {
            return "Kết nối tới Máy chủ Relay bị ngắt đột ngột. Hệ thống sẽ tự động kết nối lại.";
        }

        // "timeout" and "timed out" are separate needles because neither contains the other.
        if (ContainsAnyIgnoreCase(text, "timed out", "timeout", "The operation was canceled", "A task was canceled"))
        {
            return "Quá thời gian chờ phản hồi từ Máy chủ Relay. Vui lòng kiểm tra mạng và thử lại.";
        }

        if (ContainsAnyIgnoreCase(text, "Access to the path is denied", "Access is denied", "TokenElevation", "privilege"))
        {
            return "Thao tác yêu cầu quyền Quản trị viên (Admin). Vui lòng mở khóa cài đặt qua UAC.";
        }

        // The bare "pipe" needle matches any text containing that word, in any case.
        if (ContainsAnyIgnoreCase(text, "pipe", "Pipe is broken", "All pipe instances are busy"))
        {
            return "Không thể giao tiếp với Dịch vụ chạy nền trên máy này. Vui lòng thử lại sau giây lát.";
        }

        if (ContainsAnyIgnoreCase(text, "status code '404'", "status code '502'", "status code '503'", "The server returned status code", "Not a WebSocket request"))
        {
            return "Máy chủ phản hồi lỗi cổng WebSocket (404/502/503). Hãy kiểm tra đường dẫn /ws hoặc cấu hình IIS.";
        }

        // Keep a message that already contains Vietnamese letters, unless it mentions raw exception text.
        if (ContainsVietnameseCharacters(text.AsSpan())
            && !ContainsAnyIgnoreCase(text, "Unable to connect", "WebSocketException", "SocketException", "Exception"))
        {
            // Returned trimmed, not reworded.
            return text;
        }

        // Otherwise, never display untranslated English runtime text to end users.
        return fallbackVietnameseMessage;
    }

    /// <summary>
    /// Compact diagnostic line for logs only (never shown in primary UI).
    /// </summary>
    public static string FormatTechnicalDiagnostic(Exception? ex)
    {
        // Null gives an empty string; the type name is the short name without a namespace.
        return ex is null ? string.Empty : $"{ex.GetType().Name}: {ex.Message}";
    }

    private static string FormatSocketError(SocketError errorCode)
    {
        // TryAgain and NoData are grouped with HostNotFound as name-resolution failures; unlisted
        // codes, including Success, fall to the generic network message.
        return errorCode switch
        {
            SocketError.ConnectionRefused => "Không thể kết nối tới Máy chủ Relay (kết nối bị từ chối hoặc máy chủ chưa chạy).",
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "Không phân giải được tên miền Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ hoặc DNS.",
            SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "Không có kết nối mạng tới Máy chủ Relay. Vui lòng kiểm tra Wi-Fi hoặc dây mạng.",
            SocketError.TimedOut => "Kết nối tới Máy chủ Relay bị quá thời gian chờ. Vui lòng thử lại.",
            SocketError.ConnectionAborted or SocketError.ConnectionReset => "Kết nối mạng tới Máy chủ Relay bị gián đoạn. Vui lòng bấm Thử lại.",
            _ => "Lỗi kết nối mạng tới Máy chủ Relay. Vui lòng kiểm tra địa chỉ máy chủ và thử lại.",
        };
    }

    private static TException? TryFindInner<TException>(Exception? root)
        where TException : Exception
    {
        // Follows only InnerException, starting from the root itself, and returns the outermost
        // match. Exceptions after an aggregate's first inner are never visited, and a null root
        // gives null.
        for (Exception? current = root; current is not null; current = current.InnerException)
        {
            if (current is TException typed)
            {
                return typed;
            }
        }

        return null;
    }

    private static bool ContainsAnyIgnoreCase(string source, params ReadOnlySpan<string> needles)
    {
        // Stops at the first needle found; an empty needle list gives false.
        foreach (var needle in needles)
        {
            if (source.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsVietnameseCharacters(ReadOnlySpan<char> text)
    {
        foreach (var ch in text)
        {
            // Any non-ASCII letter counts, so accented letters of other languages pass too, while
            // non-ASCII digits and punctuation do not.
            if (ch > 127 && char.IsLetter(ch))
            {
                return true;
            }
        }

        return false;
    }
}

/*
 * Turns a connection failure into a reconnect wait and a coded Turkish message for the user.
 * RetryDelay gives the milliseconds to wait for a failure count, and Explain maps a local stop or
 * the exception type to an RD-prefixed code.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace RemoteDesk.App;

public static class ConnectionFailure
{
    public static int RetryDelay(int failures)
    {
        // Doubles from 1500 ms per failure up to 30000: 1 gives 3000, 4 gives 24000, and 5 or more
        // gives 48000, clamped to 30000. Zero or negative counts get 1500.
        if (failures > 0)
        {
            return Math.Min(30000, 1500 * (1 << Math.Min(failures, 5)));
        }
        return 1500;
    }

    public static string Explain(Exception error, bool stopped)
    {
        // A local stop takes precedence over any exception passed with it.
        if (stopped)
        {
            return "RD-STOP · Oturum yerel olarak durduruldu.";
        }
        if (error is HttpRequestException ex)
        {
            // No status code means no response arrived, so it is reported as unreachable.
            if (!ex.StatusCode.HasValue)
            {
                return "RD-NET · Sunucuya ulaşılamadı. İnternet veya sunucu bağlantısını kontrol edin.";
            }
            return $"RD-HTTP-{(int)ex.StatusCode.Value} · Sunucu isteği tamamlayamadı. Yeniden bağlantı beklenecek.";
        }
        // The first matching arm wins, so TaskCanceledException falls under RD-TIME.
        return error switch
        {
            AuthenticationException => "RD-AUTH · Bağlantı onaylanmadı veya şifre doğrulanamadı.",
            OperationCanceledException => "RD-TIME · Yanıt bekleme veya oturum süresi doldu. Oturum sınırı 8 saattir.",
            WebSocketException => "RD-RELAY · Aktarım bağlantısı kesildi. Karşı cihaz veya sunucu bağlantısını kontrol edin.",
            SocketException => "RD-SOCKET · Ağ bağlantısı kesildi veya kurulamadı.",
            ConnectionNoticeException => "RD-NOTICE · " + error.Message,
            IOException => "RD-STREAM · Görüntü/veri aktarımı sona erdi. Karşı taraf kapatmış veya bağlantı kesilmiş olabilir.",
            _ => "RD-ERROR · İşlem tamamlanamadı. Bağlantı durum kaydını paylaşabilirsiniz.",
        };
    }
}

/*
 * Connects to a sharing host as the viewer and streams its screen frames until cancelled. It opens
 * an IPv4 TCP connection to the invitation's address, wraps it in a certificate-pinned TLS stream,
 * and hands that stream to SessionProtocol.WatchAsync for the handshake, approval wait and frame
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace RemoteDesk.App;
public static class ScreenViewer
{
    public static async Task RunAsync(
        Invitation invite,
        Action waiting,
        Func<byte[], Task> showFrame,
        CancellationToken cancellation)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        // Disposing the client on cancellation aborts any pending socket read or write, including
        // the ones inside WatchAsync.
        using var close = cancellation.Register(client.Dispose);
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 10-second limit applies only to connecting.
        connect.CancelAfter(TimeSpan.FromSeconds(10));
        await client.ConnectAsync(IPAddress.Parse(invite.Address), invite.Port, connect.Token);
        using var tls = SessionProtocol.CreateViewerStream(client.GetStream(), invite);
        await SessionProtocol.WatchAsync(tls, invite, waiting, showFrame, cancellation);
    }
}

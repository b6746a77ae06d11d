/*
 * Runs the sharing side for a single viewer. The constructor binds a listener on an address
 * accepted by Invitation.IsLocalAddress, creates the session certificate, and builds the
 * invitation from the bound port, the certificate hash and a random token. RunAsync accepts
 * connections until one passes the TLS handshake and token check, stops listening, and serves that
 * viewer through SessionProtocol.ServeAsync. Dispose cancels any run in progress and releases the
 * listener and certificate.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
namespace RemoteDesk.App;
/// TCP share host: TLS handshake, on-screen approval, then JPEG screen frames.
public sealed class ShareHost : IDisposable
{
    readonly TcpListener listener;
    readonly X509Certificate2 certificate;

    public Invitation Invitation { get; }

    readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    public ShareHost(IPAddress localAddress, int port = 47931)
    {
        if (!Invitation.IsLocalAddress(localAddress))
            throw new ArgumentException("Özel yerel IPv4 gerekli.");
        certificate = SessionProtocol.CreateCertificate();
        listener = new TcpListener(localAddress, port);
        try
        {
            // A backlog of 1 allows one pending connection. If binding fails, the certificate and
            // token source created so far are released before rethrowing.
            listener.Start(1);
        }
        catch
        {
            certificate.Dispose();
            lifetime.Dispose();
            throw;
        }
        Invitation = new Invitation(
            localAddress.ToString(),
            ((IPEndPoint)listener.LocalEndpoint).Port,
            Convert.ToHexString(SHA256.HashData(certificate.RawData)),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    }

    public async Task RunAsync(
        Func<string, CancellationToken, Task<bool>> approve,
        Func<byte[]> capture,
        Action active,
        CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
        // All accepts and handshakes together must finish within two minutes of starting.
        waiting.CancelAfter(TimeSpan.FromMinutes(2));
        var token = linked.Token;
        // At most five connections are tried. A peer rejected for its address also uses up an
        // attempt.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            using var client = await listener.AcceptTcpClientAsync(waiting.Token);
            // Cancelling the run disposes the client, which unblocks any pending I/O on it.
            using var close = token.Register(client.Dispose);
            client.NoDelay = true;
            string peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            if (!Invitation.IsLocalAddress(IPAddress.Parse(peer)))
                continue;
            using var tls = new SslStream(client.GetStream(), false);
            try
            {
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(waiting.Token);
                handshake.CancelAfter(TimeSpan.FromSeconds(10));
                await SessionProtocol.AuthenticateHostAsync(tls, certificate, Invitation.Token, handshake.Token);
            }
            catch (Exception ex) when (ex is AuthenticationException or IOException or JsonException or OperationCanceledException or SocketException)
            {
                // A failed handshake is retried only while neither the run nor the two-minute
                // window has been cancelled. Otherwise the cancellation propagates.
                token.ThrowIfCancellationRequested();
                waiting.Token.ThrowIfCancellationRequested();
                await Task.Delay(250, waiting.Token);
                continue;
            }
            // Stopping the listener once a viewer is authenticated refuses any further connections
            // during the session.
            listener.Stop();
            await SessionProtocol.ServeAsync(tls, peer, approve, capture, active, token);
            return;
        }
        throw new AuthenticationException("Çok sayıda başarısız istek. Yeni paylaşım açın.");
    }

    public void Dispose()
    {
        // The run is cancelled before the listener stops and the certificate is disposed.
        lifetime.Cancel();
        listener.Stop();
        certificate.Dispose();
        lifetime.Dispose();
    }

    public sealed record Hello(
        int Version,
        string Token);
}

/*
 * Holds the TLS and message steps shared by the sharing host and the viewer. The host creates a
 * short-lived self-signed certificate whose SHA-256 hash goes into the invitation. The viewer
 * accepts only a certificate with that hash, then sends a versioned hello carrying the invitation
 * token. The host checks the token, asks for local approval and sends a one-byte verdict. After
 * that it sends JPEG frames one at a time, each acknowledged by the viewer before the next.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
namespace RemoteDesk.App;
public static class SessionProtocol
{
    public static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=RemoteDesk-session",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The certificate is valid from five minutes ago to one hour ahead.
        using var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Exporting to PKCS#12 and loading it again gives a certificate that stays usable after
        // the ephemeral one is disposed. Its private key is stored under the user key set.
        return X509CertificateLoader.LoadPkcs12(
            ephemeral.Export(X509ContentType.Pfx),
            password: null,
            keyStorageFlags: X509KeyStorageFlags.UserKeySet);
    }

    public static SslStream CreateViewerStream(Stream stream, Invitation invite)
    {
        byte[] expectedPin = Convert.FromHexString(invite.Fingerprint);
        // This callback replaces the default chain and name checks. Trust rests only on the hash
        // matching the pin. FixedTimeEquals returns false when the lengths differ, so a malformed
        // fingerprint rejects every certificate.
        return new SslStream(stream, false, (_, cert, _, _) =>
            cert is not null &&
            CryptographicOperations.FixedTimeEquals(SHA256.HashData(cert.GetRawCertData()), expectedPin));
    }

    public static async Task AuthenticateHostAsync(SslStream tls, X509Certificate2 certificate, string secret, CancellationToken token)
    {
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            ClientCertificateRequired = false,
            AllowRenegotiation = false
        }, token);
        byte[] payload = await ScreenWire.ReadAsync(tls, 512, token, 15);
        var hello = JsonSerializer.Deserialize<ShareHost.Hello>(payload);
        // The invitation token is 16 random bytes in hex, which is 32 characters. Any other
        // length, a missing token or a version other than 1 fails before the constant-time
        // comparison.
        if (hello is null || hello.Version != 1 || hello.Token is null || hello.Token.Length != 32 ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hello.Token), Encoding.ASCII.GetBytes(secret)))
            throw new AuthenticationException("Geçersiz oturum kodu.");
    }

    public static async Task ServeAsync(
        SslStream tls,
        string peer,
        Func<string, CancellationToken, Task<bool>> approve,
        Func<byte[]> capture,
        Action active,
        CancellationToken token)
    {
        using var consent = CancellationTokenSource.CreateLinkedTokenSource(token);
        consent.CancelAfter(TimeSpan.FromSeconds(45));
        bool allowed;
        try
        {
            // WaitAsync stops the wait at 45 seconds even if approve ignores its token. A timeout
            // or a cancelled approval both count as a refusal.
            allowed = await approve(peer, consent.Token).WaitAsync(consent.Token);
        }
        catch (OperationCanceledException)
        {
            allowed = false;
        }
        // This separates outer cancellation, which should propagate, from a mere consent timeout,
        // which still sends a refusal byte.
        token.ThrowIfCancellationRequested();
        await ScreenWire.WriteAsync(tls, new byte[] { (byte)(allowed ? 1 : 0) }, token);
        if (!allowed)
            return;

        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        // An approved session runs for at most eight hours.
        session.CancelAfter(TimeSpan.FromHours(8));
        active();
        while (true)
        {
            session.Token.ThrowIfCancellationRequested();
            byte[] frame = capture();
            ScreenWire.ValidateJpeg(frame);
            await ScreenWire.WriteAsync(tls, frame, session.Token);
            // Stop-and-wait pacing: the next frame is captured only after the viewer returns the
            // byte 1. The 250 ms delay then caps the rate at about four frames per second.
            if ((await ScreenWire.ReadAsync(tls, 1, session.Token, 15))[0] != 1)
                throw new InvalidDataException("Geçersiz görüntü onayı.");
            await Task.Delay(250, session.Token);
        }
    }

    public static async Task WatchAsync(
        SslStream tls,
        Invitation invite,
        Action waiting,
        Func<byte[], Task> showFrame,
        CancellationToken cancellation)
    {
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        handshake.CancelAfter(TimeSpan.FromSeconds(10));
        // The handshake has its own 10-second limit. The rest of the watch uses the caller's
        // token, apart from the consent wait below.
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "RemoteDesk-session",
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            AllowRenegotiation = false
        }, handshake.Token);
        await ScreenWire.WriteAsync(tls, JsonSerializer.SerializeToUtf8Bytes(new ShareHost.Hello(1, invite.Token)), cancellation);
        waiting();

        using var consent = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The viewer waits 50 seconds, five more than the host's 45-second approval window, so a
        // host-side timeout arrives as a refusal rather than a local cancel.
        consent.CancelAfter(TimeSpan.FromSeconds(50));
        var reply = new byte[5];
        await tls.ReadExactlyAsync(reply, consent.Token);
        // The 5-byte reply must be a big-endian 4-byte value of 1 followed by the byte 1. A host
        // refusal, which sends 0, fails here.
        if (BinaryPrimitives.ReadInt32BigEndian(reply) != 1 || reply[4] != 1)
            throw new AuthenticationException("Paylaşan bilgisayar isteği reddetti veya onay süresi doldu.");

        while (true)
        {
            // Frames up to 2097152 bytes (2 MiB) are accepted. Each is validated before display
            // and acknowledged only after showFrame completes, which is what lets the host send
            // the next one.
            byte[] frame = await ScreenWire.ReadAsync(tls, 2097152, cancellation, 15);
            ScreenWire.ValidateJpeg(frame);
            await showFrame(frame);
            await ScreenWire.WriteAsync(tls, new byte[] { 1 }, cancellation);
        }
    }
}

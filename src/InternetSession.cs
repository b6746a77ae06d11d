/*
 * HostAsync asks the server to create a room with a bearer key, reads a size-capped JSON reply and
 * checks the room id and both tickets. It then builds an invitation from the viewer ticket, the
 * SHA-256 of a fresh certificate and a random token. Next it joins the room's WebSocket as host
 * and runs TLS over it through SessionProtocol. ViewAsync joins as viewer using an invitation's
 * fields. WebSocketTransport lets SslStream run over binary WebSocket messages. Cancelling the
 * caller's token disposes the transport, which ends any pending reads or writes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;

namespace RemoteDesk.App;

public static class InternetSession
{
    /// <summary>
    /// Filled from the reply JSON; property names match case-insensitively.
    /// </summary>
    private sealed record RoomCreated(string RoomId, string HostTicket, string ViewerTicket);

    public static async Task HostAsync(string address, string key, Action<string> ready,
        Func<string, CancellationToken, Task<bool>> approve, Func<byte[]> capture, Action active, CancellationToken token)
    {
        Uri server = DeviceLibrary.ServerEndpoint(address);
        // The key is checked before any request, so a malformed key fails with FormatException
        // without contacting the server.
        if (!InternetInvitation.Hex(key, 64)) throw new FormatException("Sunucu için verilen 64 karakterlik erişim anahtarını girin.");
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(server, "rooms"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte over the 4096 limit: a longer body fills all 4097 bytes and is
        // rejected below, for example a 5000-byte reply stops at 4097.
        byte[] buffer = new byte[4097]; int length = 0;
        using CancellationTokenSource readTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Reading the body gets its own 10-second limit, linked to the caller's token.
        readTokenSource.CancelAfter(TimeSpan.FromSeconds(10));
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), readTokenSource.Token);
            if (read == 0) break;
            length += read;
        }
        if (length > 4096) throw new InvalidDataException("Sunucu yanıtı çok büyük.");
        RoomCreated? room = System.Text.Json.JsonSerializer.Deserialize<RoomCreated>(buffer.AsSpan(0, length),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (room is null || !InternetInvitation.Hex(room.RoomId, 32) || !InternetInvitation.Hex(room.HostTicket, 64)
            || !InternetInvitation.Hex(room.ViewerTicket, 64)) throw new InvalidDataException("Sunucu yanıtı geçersiz.");
        using X509Certificate2 hostCertificate = SessionProtocol.CreateCertificate();
        // The invitation carries the viewer ticket, not the host ticket, plus the certificate's
        // hash and 16 random bytes, each as uppercase hex.
        InternetInvitation invitation = new(server.AbsoluteUri, room.RoomId, room.ViewerTicket,
            Convert.ToHexString(SHA256.HashData(hostCertificate.RawData)), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        using WebSocketTransport transport = await ConnectAsync(server, room.RoomId, "host", room.HostTicket, token);
        using CancellationTokenRegistration registration = token.Register(transport.Dispose);
        using SslStream ssl = new(transport, false);
        // The invitation is published only after the host has joined the room.
        ready(invitation.ToString());
        using CancellationTokenSource loginTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The viewer has two minutes to authenticate; serving afterwards is bound only by the
        // caller's token.
        loginTimeout.CancelAfter(TimeSpan.FromMinutes(2));
        await SessionProtocol.AuthenticateHostAsync(ssl, hostCertificate, invitation.Token, loginTimeout.Token);
        await SessionProtocol.ServeAsync(ssl, "İnternet üzerinden, bağlantı kodunu kullanan izleyici", approve, capture, active, token);
    }

    public static async Task ViewAsync(InternetInvitation invite, Action waiting, Func<byte[], Task> show, CancellationToken token)
    {
        using WebSocketTransport transport = await ConnectAsync(DeviceLibrary.ServerEndpoint(invite.Server), invite.RoomId, "viewer", invite.Ticket, token);
        using CancellationTokenRegistration registration = token.Register(transport.Dispose);
        using SslStream ssl = SessionProtocol.CreateViewerStream(transport, invite.Identity);
        await SessionProtocol.WatchAsync(ssl, invite.Identity, waiting, show, token);
    }

    internal static async Task<WebSocketTransport> ConnectAsync(Uri server, string room, string role, string ticket, CancellationToken token)
    {
        // The relative path resolves against the server URI, so a base path without a trailing
        // slash loses its last segment. The scheme is then forced to wss.
        UriBuilder builder = new(new Uri(server, $"ws/{room}/{role}")) { Scheme = "wss" };
        ClientWebSocket socket = new();
        socket.Options.SetRequestHeader("Authorization", $"Bearer {ticket}");
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // On success the transport owns the socket; on failure the socket is disposed here before
        // rethrowing.
        try { await socket.ConnectAsync(builder.Uri, deadline.Token); return new WebSocketTransport(socket); }
        catch { socket.Dispose(); throw; }
    }
}

public sealed class WebSocketTransport(WebSocket socket) : Stream
{
    /// <summary>
    /// Set to 1 once, by whichever Dispose call comes first.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Counts bytes across partial receives of one message and resets at its end.
    /// </summary>
    private int messageBytes;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0) return 0;
        ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer, cancellationToken);
        if (result.MessageType == WebSocketMessageType.Close) return 0;
        messageBytes += result.Count;
        // Text frames, empty frames and messages over 65536 bytes are rejected; pieces of 40000
        // and 30000 bytes total 70000 and throw on the second.
        if (result.MessageType != WebSocketMessageType.Binary || result.Count == 0
            || messageBytes > 65536) throw new InvalidDataException("Geçersiz aktarım paketi.");
        if (result.EndOfMessage) messageBytes = 0;
        return result.Count;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (buffer.Length > 0)
        {
            // Each chunk of up to 16 KiB is sent as a complete binary message: 40000 bytes go out
            // as 16384, 16384 and 7232.
            int size = Math.Min(buffer.Length, 16 * 1024);
            await socket.SendAsync(buffer[..size], WebSocketMessageType.Binary, true, cancellationToken);
            buffer = buffer[size..];
        }
    }

    /// <summary>
    /// Abort runs before Dispose so pending operations end at once.
    /// </summary>
    protected override void Dispose(bool disposing) { if (Interlocked.Exchange(ref disposed, 1) == 0) { socket.Abort(); socket.Dispose(); } base.Dispose(disposing); }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    /// <summary>
    /// Nothing is buffered, since every SendAsync call finishes its message.
    /// </summary>
    public override void Flush() { }
    public override bool CanRead => disposed == 0;
    public override bool CanWrite => disposed == 0;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

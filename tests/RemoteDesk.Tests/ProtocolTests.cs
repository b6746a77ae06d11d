using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.Tests;

/// <summary>
/// Round-trip, size and rule checks for the wire protocol: JSON control messages, fixed-size binary
/// packets, challenge proofs, device ids and the framed WebSocket.
/// </summary>
public class ProtocolTests
{
    [Fact]
    public void ControlMessages_RoundTripAsTheirOwnType()
    {
        // One message of each kind, each with its optional fields set, so a field the serializer
        // drops shows up on the way back.
        ControlMessage[] messages =
        [
            new FileTransferOfferMessage("s", "t", FileTransferDirection.Push, [new FileTransferItemDescriptor(0, "a.txt", 3, false)], 3, StageToClipboard: true),
            new PingMessage(42, endToEnd: true, probeId: "abc"),
            new ElevationResultMessage("s", false, ElevationState.Denied, PrivilegeLevel.Standard, ErrorMessage: "no"),
        ];
        foreach (var message in messages)
        {
            // The same runtime type must come back, so the type tag has to be written and read for
            // every derived message.
            Assert.True(ControlPacketSerializer.TryDeserialize(ControlPacketSerializer.SerializeToUtf8Bytes(message), out var back));
            Assert.Equal(message.GetType(), back.GetType());
        }

        Assert.True(ControlPacketSerializer.TryDeserialize(ControlPacketSerializer.SerializeToUtf8Bytes(messages[1]), out var ping));
        // Optional constructor arguments must survive, not just the type.
        Assert.Equal(("abc", true, 42L), (((PingMessage)ping).ProbeId, ((PingMessage)ping).EndToEnd, ((PingMessage)ping).SentUnixMs));
        Assert.True(ControlPacketSerializer.TryDeserialize(ControlPacketSerializer.SerializeToUtf8Bytes(messages[2]), out var result));
        Assert.Equal(("no", PrivilegeLevel.User), (((ElevationResultMessage)result).Message, ((ElevationResultMessage)result).CurrentPrivilege));
    }

    /// <summary>
    /// Refused input: text that is not JSON, an unknown type tag, and an object with no type tag at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"type\":\"NoSuchMessage\"}")]
    [InlineData("{\"sessionId\":\"s\"}")]
    public void ControlMessages_BadOrUnknownJsonIsRefused(string json)
    {
        Assert.False(ControlPacketSerializer.TryDeserialize(Encoding.UTF8.GetBytes(json), out _));
    }

    [Fact]
    public void ClipboardText_KeepsItsUtf8SizeOnTheWire()
    {
        // Each repetition is 22 UTF-8 bytes: two quotes plus the two-, three- and four-byte
        // characters "à", "ổ" and the emoji.
        var text = string.Concat(Enumerable.Repeat("Xin chào 😀 \"ổn\" ", 5000));
        var bytes = ControlPacketSerializer.SerializeToUtf8Bytes(new ClipboardSyncMessage("s", text));
        Assert.True(bytes.Length < Encoding.UTF8.GetByteCount(text) + 5000 * 2 + 100);
        Assert.True(ControlPacketSerializer.TryDeserialize(bytes, out var back));
        Assert.Equal(text, ((ClipboardSyncMessage)back).Text);
    }

    [Fact]
    public void BinaryPackets_HaveTheirFixedSizesAndRoundTrip()
    {
        // 64 bytes holds the largest packet written below, 28 bytes.
        Span<byte> buffer = stackalloc byte[64];
        // These sizes are fixed on the wire, so changing a packet layout breaks these asserts.
        Assert.Equal(5, BinaryPacketSerializer.WriteFrameAck(buffer, new FrameAckPacket(7)));
        // Reads take a slice of exactly the written length.
        Assert.True(BinaryPacketSerializer.TryReadFrameAck(buffer[..5], out var ack) && ack.LastRenderedFrameSeq == 7);

        var mouse = new MouseInputPacket(MouseAction.WheelVertical, MouseButtonKind.None, 0.25f, 0.75f, -120);
        Assert.Equal(15, BinaryPacketSerializer.WriteMouseInput(buffer, mouse));
        // Record equality covers both floats and the negative wheel delta.
        Assert.True(BinaryPacketSerializer.TryReadMouseInput(buffer[..15], out var mouseBack) && mouseBack == mouse);

        // One byte more than the plain mouse packet (15 to 16).
        Assert.Equal(16, BinaryPacketSerializer.WriteTargetedMouseInput(buffer, new TargetedMouseInputPacket(2, mouse)));
        Assert.True(BinaryPacketSerializer.TryReadTargetedMouseInput(buffer[..16], out var targeted) && targeted == new TargetedMouseInputPacket(2, mouse));

        var key = new KeyboardInputPacket(KeyboardAction.KeyUp, 0x41, 0x1E, KeyboardInputFlags.ExtendedKey);
        var keySize = BinaryPacketSerializer.WriteKeyboardInput(buffer, key);
        Assert.True(BinaryPacketSerializer.TryReadKeyboardInput(buffer[..keySize], out var keyBack) && keyBack == key);

        var ackPacket = new FileChunkAckPacket(Guid.NewGuid(), 9);
        // 21 bytes: a 16-byte Guid plus 5 more.
        Assert.Equal(21, BinaryPacketSerializer.WriteFileChunkAck(buffer, ref ackPacket));
        Assert.True(BinaryPacketSerializer.TryReadFileChunkAck(buffer[..21], out var ackBack) && ackBack == ackPacket);

        var chunk = new FileChunkHeader(Guid.NewGuid(), 3, 1, FileChunkFlags.Data | FileChunkFlags.IsLastFile);
        // 28 bytes: a 25-byte header plus the 3-byte payload.
        Assert.Equal(28, BinaryPacketSerializer.WriteFileChunk(buffer, ref chunk, [1, 2, 3]));
        Assert.True(BinaryPacketSerializer.TryReadFileChunk(buffer[..28], out var chunkBack, out var payload));
        Assert.Equal(chunk, chunkBack);
        // Pins one header byte at a fixed offset, so reordering header fields fails here even if
        // the round trip still matches.
        Assert.Equal(0x03, buffer[23]);
        Assert.Equal(new byte[] { 1, 2, 3 }, payload.ToArray());

        // A negative CursorX checks that the cursor position is written signed.
        var frame = new VideoFrameHeader { Width = 1920, Height = 1080, CursorX = -5, CursorY = 7, Flags = VideoFrameFlags.HasCursor, FrameSeq = 99 };
        var size = BinaryPacketSerializer.WriteMultiMonitorVideoFrame(buffer, new MultiMonitorVideoFrameHeader(1, frame), [0xFF, 0xD8]);
        Assert.True(BinaryPacketSerializer.TryReadMultiMonitorVideoFrame(buffer[..size], out var multi, out var jpeg));
        Assert.Equal((1, 1920, -5, VideoFrameFlags.CursorShapeAux, 99u), (multi.MonitorIndex, multi.Frame.Width, multi.Frame.CursorX, multi.Frame.Flags, multi.Frame.FrameSeq));
        // The payload is whatever follows the header, here 2 bytes.
        Assert.Equal(2, jpeg.Length);
    }

    [Fact]
    public void BinaryPackets_DirectionFollowsTheType()
    {
        Span<byte> buffer = stackalloc byte[32];
        var size = BinaryPacketSerializer.WriteVideoFrame(buffer, new VideoFrameHeader { Width = 1 }, [0xFF, 0xD8]);
        // A video frame is valid only outbound, a frame ack only inbound, and a file chunk ack in
        // both directions.
        Assert.True(BinaryPacketSerializer.ValidateDirection(buffer[..size], isOutbound: true));
        Assert.False(BinaryPacketSerializer.ValidateDirection(buffer[..size], isOutbound: false));
        BinaryPacketSerializer.WriteFrameAck(buffer, new FrameAckPacket(1));
        Assert.False(BinaryPacketSerializer.ValidateDirection(buffer[..5], isOutbound: true));
        var ack = new FileChunkAckPacket(Guid.NewGuid(), 1);
        BinaryPacketSerializer.WriteFileChunkAck(buffer, ref ack);
        Assert.True(BinaryPacketSerializer.ValidateDirection(buffer[..21], isOutbound: true) && BinaryPacketSerializer.ValidateDirection(buffer[..21], isOutbound: false));
        // A one-byte buffer is refused here.
        Assert.False(BinaryPacketSerializer.ValidateDirection([0x7F], isOutbound: false));
    }

    [Fact]
    public void ChallengeProof_VerifiesOnlyWithTheRightPassword()
    {
        // The combined nonce is built from two nonces; only the second is given an explicit
        // length.
        var nonce = AuthCrypto.CombineNonces(AuthCrypto.GenerateNonceHex(), AuthCrypto.GenerateNonceHex(16));
        var proof = AuthCrypto.ComputeChallengeProofHex(AuthCrypto.ComputePasswordVerifier("123456789", "secret"), "p1", "123456789", "987654321", nonce);
        Assert.True(AuthCrypto.VerifyChallengeProof(AuthCrypto.ComputePasswordVerifier("123456789", "secret"), "p1", "123456789", "987654321", nonce, proof));
        Assert.False(AuthCrypto.VerifyChallengeProof(AuthCrypto.ComputePasswordVerifier("123456789", "wrong"), "p1", "123456789", "987654321", nonce, proof));
        // The proof also binds the first id argument: "p2" in place of "p1" fails even with the
        // right password.
        Assert.False(AuthCrypto.VerifyChallengeProof(AuthCrypto.ComputePasswordVerifier("123456789", "secret"), "p2", "123456789", "987654321", nonce, proof));
        // A verifier is 32 bytes, and a blank hex string does not parse.
        Assert.True(AuthCrypto.TryParseVerifierHex(AuthCrypto.ComputePasswordVerifierHex("123456789", "secret"), out var parsed) && parsed.Length == 32);
        Assert.False(AuthCrypto.TryParseVerifierHex("  ", out _));
    }

    [Theory]
    [InlineData("temp", MatchedCredentialKind.Temporary)]
    [InlineData("fixed", MatchedCredentialKind.Unattended)]
    [InlineData("other", MatchedCredentialKind.None)]
    public void DualCredentials_TryTemporaryThenUnattended(string password, MatchedCredentialKind expected)
    {
        var temp = AuthCrypto.ComputePasswordVerifier("123456789", "temp");
        var unattended = AuthCrypto.ComputePasswordVerifier("123456789", "fixed");
        var proof = AuthCrypto.ComputeChallengeProofHex(AuthCrypto.ComputePasswordVerifier("123456789", password), "p", "123456789", "555666777", "nonce");
        // A proof from either password matches its own kind, and any other password matches
        // neither.
        Assert.Equal(expected, AuthCrypto.EvaluateDualCredentials(temp, true, unattended, true, "p", hostDeviceId: "123456789", requestorDeviceId: "555666777", combinedNonceHex: "nonce", clientProofHex: proof));
    }

    [Fact]
    public void DualCredentials_UnattendedNotReadyNeverMatches()
    {
        var unattended = AuthCrypto.ComputePasswordVerifier("123456789", "fixed");
        var proof = AuthCrypto.ComputeChallengeProofHex(unattended, "p", "123456789", "555666777", "nonce");
        // The proof comes from the unattended verifier, yet with its flag false it still yields
        // None; the temporary slot is empty and off.
        Assert.Equal(MatchedCredentialKind.None, AuthCrypto.EvaluateDualCredentials([], false, unattended, false, "p", hostDeviceId: "123456789", requestorDeviceId: "555666777", combinedNonceHex: "nonce", clientProofHex: proof));
    }

    [Theory]
    [InlineData("123 456 789", "123456789")]
    [InlineData("123-456-789", "123456789")]
    [InlineData("12345678", null)]
    [InlineData("12345678a", null)]
    [InlineData(null, null)]
    public void DeviceId_NormalisesOrRejects(string? input, string? expected)
    {
        // Spaces and dashes are stripped and exactly nine digits must remain; on failure the
        // output is null.
        Assert.Equal(expected is not null, DeviceIdentityHelper.TryNormalizeDeviceId(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Fact]
    public void DeviceId_GeneratedIdsAndPasswordsHaveTheirShape()
    {
        // Formatting groups the nine digits in threes.
        Assert.Equal("123 456 789", DeviceIdentityHelper.FormatDeviceId("123456789"));
        Assert.True(DeviceIdentityHelper.TryNormalizeDeviceId(DeviceIdentityHelper.GenerateDeviceId(), out _));
        // Temporary passwords are digits only, at the requested length.
        Assert.Matches("^[0-9]{6}$", DeviceIdentityHelper.GenerateTemporaryPassword(6));
        Assert.NotEqual(DeviceIdentityHelper.ComputeRegistrationToken("123456789", "a"), DeviceIdentityHelper.ComputeRegistrationToken("123456789", "b"));
    }

    [Fact]
    public async Task FramedWebSocket_ReassemblesFragmentsAndSerializesConcurrentSends()
    {
        // Real loopback sockets, so messages go through actual WebSocket framing.
        var (client, server) = await ConnectPairAsync();
        await using var framedClient = new FramedWebSocket(client);
        await using var framedServer = new FramedWebSocket(server);

        var big = new byte[100_000];
        Random.Shared.NextBytes(big);
        // Raw sends on the underlying socket: the first fragment has endOfMessage false, so the
        // receiver has to join both into one 100,000-byte message.
        await client.SendAsync(big.AsMemory(0, 40_000), WebSocketMessageType.Binary, false, default);
        await client.SendAsync(big.AsMemory(40_000), WebSocketMessageType.Binary, true, default);
        using (var message = await framedServer.ReceiveMessageAsync())
        {
            Assert.Equal(WebSocketMessageType.Binary, message!.Value.MessageType);
            Assert.True(message.Value.Span.SequenceEqual(big));
        }

        // Fifty concurrent sends of lengths 5000 to 5049; overlapping writes would corrupt frames,
        // and the distinct lengths prove every message arrived whole.
        await Task.WhenAll(Enumerable.Range(0, 50).Select(i => Task.Run(async () =>
            await framedClient.SendControlAsync(new ClipboardSyncMessage("s", new string('x', 5000 + i))))));
        var lengths = new HashSet<int>();
        for (var i = 0; i < 50; i++)
        {
            using var message = await framedServer.ReceiveMessageAsync();
            Assert.True(ControlPacketSerializer.TryDeserialize(message!.Value.Span, out var control));
            lengths.Add(((ClipboardSyncMessage)control).Text.Length);
        }

        Assert.Equal(50, lengths.Count);
        await framedClient.SendControlAsync(new ClipboardSyncMessage("s", "over the limit"));
        // A message over maxTextBytes makes the receive return null rather than deliver it.
        Assert.Null(await framedServer.ReceiveMessageAsync(maxTextBytes: 10));
        // The oversized message also closes the connection with MessageTooBig, which the sender
        // sees as a null receive.
        Assert.Null(await framedClient.ReceiveMessageAsync());
        Assert.Equal(WebSocketCloseStatus.MessageTooBig, framedClient.CloseStatus);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. Accept starts before connect, and a zero keep-alive
    /// interval turns off ping frames so they never land among test messages.
    /// </summary>
    internal static async Task<(WebSocket Client, WebSocket Server)> ConnectPairAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var clientTcp = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await clientTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var serverTcp = await accept;
        return (WebSocket.CreateFromStream(clientTcp.GetStream(), false, null, TimeSpan.Zero),
                WebSocket.CreateFromStream(serverTcp.GetStream(), true, null, TimeSpan.Zero));
    }
}

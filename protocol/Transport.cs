using System.Buffers;
using System.Net.WebSockets;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Serialization;

namespace RemoteDesk.Protocol.Transport;

/// <summary>
/// One received WebSocket message in a pooled buffer. Disposing returns the buffer; copies of the
/// struct share it, and only the first dispose returns it.
/// </summary>
public readonly struct PooledWebSocketMessage : IDisposable
{
    /// <summary>
    /// A class, so every copy of the struct sees the same buffer slot and Exchange can clear it
    /// once.
    /// </summary>
    private readonly BufferOwner _owner;
    private readonly int _length;

    internal PooledWebSocketMessage(WebSocketMessageType messageType, byte[] buffer, int length)
    {
        MessageType = messageType;
        _owner = new BufferOwner { Buffer = buffer };
        _length = length;
    }

    public WebSocketMessageType MessageType { get; }

    /// <summary>
    /// A default instance, or one already disposed, exposes empty memory.
    /// </summary>
    public ReadOnlyMemory<byte> Memory => _owner?.Buffer is { } buffer ? buffer.AsMemory(0, _length) : ReadOnlyMemory<byte>.Empty;

    public ReadOnlySpan<byte> Span => Memory.Span;

    public void Dispose()
    {
        // Exchange makes the buffer go back to the pool exactly once, even when copies are
        // disposed concurrently.
        if (_owner is not null && Interlocked.Exchange(ref _owner.Buffer, null) is { } buffer)
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private sealed class BufferOwner
    {
        public byte[]? Buffer;
    }
}

/// <summary>
/// Owns a connected WebSocket: one control message per text frame, one packet per binary frame.
/// Sends from several threads are serialized; receiving is for one reader at a time.
/// </summary>
public sealed class FramedWebSocket : IAsyncDisposable
{
    private const int InitialReceiveBufferSize = 16 * 1024;

    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public FramedWebSocket(WebSocket socket)
    {
        _socket = socket ?? throw new ArgumentNullException(nameof(socket));
    }

    public bool IsOpen => _socket.State == WebSocketState.Open;

    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    public string? CloseStatusDescription => _socket.CloseStatusDescription;

    public ValueTask SendControlAsync(ControlMessage message, CancellationToken cancellationToken = default) =>
        SendAsync(ControlPacketSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, cancellationToken);

    public ValueTask SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default) =>
        SendAsync(payload, WebSocketMessageType.Binary, cancellationToken);

    /// <summary>Reassembles the next whole message; null once the socket is closed or a message exceeds its limit.</summary>
    public async ValueTask<PooledWebSocketMessage?> ReceiveMessageAsync(int maxTextBytes = 262144, int maxBinaryBytes = 4194304, CancellationToken cancellationToken = default)
    {
        // CloseSent still permits reading, so the peer's close frame can arrive.
        if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseSent))
        {
            return null;
        }

        // Rent may hand back a larger array than asked for, and growth follows the array's actual
        // length.
        var buffer = ArrayPool<byte>.Shared.Rent(InitialReceiveBufferSize);
        var count = 0;
        try
        {
            while (true)
            {
                // Grows only when full, doubling from 16 KiB to 32 KiB, 64 KiB and so on. The old
                // array returns to the pool after its bytes are copied.
                if (count == buffer.Length)
                {
                    var larger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    buffer.AsSpan(0, count).CopyTo(larger);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = larger;
                }

                var result = await _socket.ReceiveAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    await CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    return null;
                }

                count += result.Count;
                var limit = result.MessageType == WebSocketMessageType.Text ? maxTextBytes : maxBinaryBytes;
                // Checked after every fragment. A text message is dropped as soon as the running
                // total passes 262,144 bytes by default.
                if (count > limit)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    await CloseGracefullyAsync(WebSocketCloseStatus.MessageTooBig, "Message too big", CancellationToken.None).ConfigureAwait(false);
                    return null;
                }

                if (result.EndOfMessage)
                {
                    // The buffer now belongs to the returned message, and the caller must dispose
                    // it to hand the buffer back.
                    return new PooledWebSocketMessage(result.MessageType, buffer, count);
                }
            }
        }
        catch
        {
            ArrayPool<byte>.Shared.Return(buffer);
            throw;
        }
    }

    /// <summary>Sends the close frame without waiting for the peer's; a socket already closing is left alone.</summary>
    public async Task CloseGracefullyAsync(WebSocketCloseStatus status, string? description, CancellationToken cancellationToken = default)
    {
        // Shares the send lock, so a close frame never interleaves with a frame being sent.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // CloseOutputAsync is only called in these two states, and sockets in any other state
            // are skipped.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await _socket.CloseOutputAsync(status, description, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the send lock and the close frame together is capped at two seconds. A
        // timeout is swallowed and the socket is still disposed.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        {
            try
            {
                await CloseGracefullyAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _socket.Dispose();
    }

    private async ValueTask SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType type, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // endOfMessage is true, so each call sends one complete message.
            await _socket.SendAsync(payload, type, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}

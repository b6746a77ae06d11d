/*
 * Moves messages over a stream as frames of a 1-byte channel, a 4-byte little-endian payload
 * length and the payload, carrying either raw binary packets or JSON control envelopes. Both write
 * paths go through WriteRawFrameAsync, which checks the size and holds the caller's shared
 * SemaphoreSlim while writing the header, writing the payload and flushing, so frames from
 * concurrent writers never interleave. ReadFrameAsync checks the header's channel and length, then
 * hands a rented payload buffer to a PooledAgentFrame, and the caller must dispose that frame to
 * return the buffer to the pool. A separate helper builds the label naming connected viewers.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>
/// Sở hữu lifecycle của <see cref="_pooledBuffer"/>: giữ nó mượn từ <see cref="ArrayPool{T}.Shared"/>
/// và trả về pool khi <see cref="Dispose"/>.
/// </summary>
internal readonly struct PooledAgentFrame(AgentPipeChannel channel, byte[] pooledBuffer, int length) : IDisposable
{
    /// <summary>
    /// ArrayPool.Rent can return a longer array than requested, so Memory and Span slice to Length;
    /// a default-constructed frame leaves this null, and both then yield empty.
    /// </summary>
    private readonly byte[] _pooledBuffer = pooledBuffer;

    public AgentPipeChannel Channel { get; } = channel;

    public int Length { get; } = length;

    public ReadOnlyMemory<byte> Memory => _pooledBuffer is null ? ReadOnlyMemory<byte>.Empty : _pooledBuffer.AsMemory(0, Length);

    public ReadOnlySpan<byte> Span => _pooledBuffer is null ? ReadOnlySpan<byte>.Empty : _pooledBuffer.AsSpan(0, Length);

    /// <summary>
    /// Struct copies reference the same array, so the buffer is returned by disposing one copy,
    /// after which no copy's Memory or Span should be read.
    /// </summary>
    public void Dispose()
    {
        if (_pooledBuffer is not null)
        {
            ArrayPool<byte>.Shared.Return(_pooledBuffer);
        }
    }
}

/// <summary>Micro-framing + packet validation shared by both pipe endpoints.</summary>
/// <remarks>
/// Frame layout: [1 Byte packet type][4 Byte payload length][Payload array].
/// </remarks>
internal static class AgentPipeFraming
{
    /// <summary>Header size: 1-byte channel plus 4-byte little-endian payload length.</summary>
    public const int HeaderBytes = 1 + 4;

    /// <summary>
    /// Builds the participant label: the first non-blank display name (or the fallback name),
    /// followed by the number of other viewers when more than one is connected.
    /// </summary>
    public static string FormatParticipantSummary(
        string fallbackName,
        int controllerCount,
        System.Collections.Generic.IReadOnlyList<string>? displayNames)
    {
        string primaryName = fallbackName;
        if (displayNames is not null)
        {
            foreach (string candidate in displayNames)
            {
                // Example: names [" ", " A "] skip the blank entry and yield "A" after trimming.
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    primaryName = candidate.Trim();
                    break;
                }
            }
        }

        // Reached when no usable display name exists and the fallback itself is null or blank, so
        // a fixed default label is used.
        if (string.IsNullOrWhiteSpace(primaryName))
        {
            primaryName = "Đối tác";
        }

        // Zero, one or a negative count returns the bare name; for 3 controllers and name "A" the
        // result appends +2 others and 3 viewing.
        if (controllerCount <= 1)
        {
            return primaryName;
        }

        int extras = controllerCount - 1;
        return $"{primaryName} (+{extras} người khác • {controllerCount} đang xem)";
    }

    public static async Task WriteBinaryPacketAsync(
        Stream stream,
        ReadOnlyMemory<byte> packet,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        await WriteRawFrameAsync(stream, AgentPipeChannel.BinaryPacket, packet, writeLock, ct).ConfigureAwait(false);
    }

    public static async Task WriteControlAsync(
        Stream stream,
        AgentControlEnvelope control,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        byte[] payloadBuffer = JsonSerializer.SerializeToUtf8Bytes(control, AgentIpcJsonContext.Default.AgentControlEnvelope);
        await WriteRawFrameAsync(stream, AgentPipeChannel.JsonControl, payloadBuffer, writeLock, ct).ConfigureAwait(false);
    }

    public static AgentControlEnvelope? DeserializeControl(ReadOnlySpan<byte> utf8)
    {
        // An empty payload and malformed JSON both yield null, so callers cannot tell them apart;
        // exceptions other than JsonException still propagate.
        if (utf8.IsEmpty)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(utf8, AgentIpcJsonContext.Default.AgentControlEnvelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Try reading the next frame. Returns <c>null</c> when the peer closed before a full header could be consumed.</summary>
    public static async Task<PooledAgentFrame?> ReadFrameAsync(
        Stream stream,
        CancellationToken ct)
    {
        byte[] header = ArrayPool<byte>.Shared.Rent(HeaderBytes);
        byte channelRaw;
        int length;
        try
        {
            int headerRead = await ReadExactOrEofAsync(stream, header.AsMemory(0, HeaderBytes), ct).ConfigureAwait(false);
            // Zero bytes means the peer closed cleanly between frames, whereas a partial header is
            // treated as a broken stream.
            if (headerRead == 0)
            {
                return null;
            }

            if (headerRead < HeaderBytes)
            {
                throw new EndOfStreamException("Truncated internal agent frame header.");
            }

            channelRaw = header[0];
            // Example: header bytes 01 10 00 00 00 give channel 0x01 and length 16.
            length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1, 4));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(header);
        }

        if (channelRaw is not (byte)AgentPipeChannel.BinaryPacket and not (byte)AgentPipeChannel.JsonControl)
        {
            throw new InvalidDataException($"Unknown agent pipe channel 0x{channelRaw:X2}.");
        }

        // Defensive ceiling: anything past 4 MB is treated as a corrupt stream and we refuse to allocate.
        const int MaxFramePayloadBytes = 4 * 1024 * 1024;
        // A header with the high bit set reads as a negative length and is rejected here along
        // with zero, so the writer's non-empty rule matches what the reader accepts.
        if (length <= 0 || length > MaxFramePayloadBytes)
        {
            throw new InvalidDataException($"Agent pipe frame size {length} is out of allowed bounds.");
        }

        byte[] payloadBuffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            int payloadRead = await ReadExactOrEofAsync(stream, payloadBuffer.AsMemory(0, length), ct).ConfigureAwait(false);
            if (payloadRead < length)
            {
                throw new EndOfStreamException("Truncated internal agent frame payload.");
            }

            // Nulling the local transfers ownership to the frame so the finally block does not
            // return a buffer the caller still holds.
            byte[] ownedBuffer = payloadBuffer;
            payloadBuffer = null!;
            return new PooledAgentFrame((AgentPipeChannel)channelRaw, ownedBuffer, length);
        }
        finally
        {
            if (payloadBuffer is not null)
            {
                ArrayPool<byte>.Shared.Return(payloadBuffer);
            }
        }
    }

    private static async Task WriteRawFrameAsync(
        Stream stream,
        AgentPipeChannel channel,
        ReadOnlyMemory<byte> payload,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        // Same 4 MB ceiling and non-empty rule the reader enforces, so any frame this writes can
        // be read back.
        if (payload.IsEmpty || payload.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException($"Invalid outbound agent frame size {payload.Length}.");
        }

        byte[] header = ArrayPool<byte>.Shared.Rent(HeaderBytes);
        try
        {
            // The header is filled before taking the lock so the lock covers only the stream I/O.
            header[0] = (byte)channel;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1, 4), payload.Length);

            // If WaitAsync is cancelled it throws before acquiring, and the inner try is not
            // entered, so Release runs only after a successful wait.
            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(header.AsMemory(0, HeaderBytes), ct).ConfigureAwait(false);
                await stream.WriteAsync(payload, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(header);
        }
    }

    private static async Task<int> ReadExactOrEofAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken ct)
    {
        int total = 0;
        while (total < destination.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading into the
            // unfilled tail.
            int read = await stream.ReadAsync(destination[total..], ct).ConfigureAwait(false);
            if (read == 0)
            {
                // Returns the partial count on end of stream and leaves deciding between a clean
                // close and truncation to the caller.
                return total;
            }

            total += read;
        }

        return total;
    }
}

/*
 * Frames IPC messages on a stream as a 4-byte little-endian length followed by that many bytes of
 * UTF-8 JSON, serialized through ServiceIpcJsonContext. Requests and server envelopes share this
 * framing and differ only in the JSON type used. Writers pass a SemaphoreSlim so that the header,
 * payload and flush of one frame go out together, while reads take no lock, so frames stay aligned
 * only with one reader per stream. A clean end of stream between frames reads as null, while a
 * cut-off header, a cut-off payload or an out-of-range length throws.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// Length-prefixed frame I/O shared by <see cref="NamedPipeServiceControlServer"/> and <see cref="NamedPipeServiceControlClient"/>.
/// </summary>
internal static class ServicePipeFrameIo
{
    /// <summary>
    /// 131,072 bytes, checked on both write and read, so an oversized length is rejected before any
    /// buffer is allocated.
    /// </summary>
    public const int MaxFrameBytes = 128 * 1024;

    public static async Task WriteRequestAsync(Stream stream, ServicePipeRequest request, SemaphoreSlim writeLock, CancellationToken ct)
    {
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request, ServiceIpcJsonContext.Default.ServicePipeRequest);
        await WriteFrameBytesAsync(stream, payload, writeLock, ct).ConfigureAwait(false);
    }

    public static async Task WriteEnvelopeAsync(Stream stream, ServicePipeServerEnvelope envelope, SemaphoreSlim writeLock, CancellationToken ct)
    {
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, ServiceIpcJsonContext.Default.ServicePipeServerEnvelope);
        await WriteFrameBytesAsync(stream, payload, writeLock, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the next request frame. Returns <c>null</c> on a clean EOF between frames.
    /// </summary>
    public static async Task<ServicePipeRequest?> ReadRequestAsync(Stream stream, CancellationToken ct)
    {
        var payload = await ReadFrameBytesAsync(stream, ct).ConfigureAwait(false);
        if (payload is null)
        {
            return null;
        }

        return System.Text.Json.JsonSerializer.Deserialize(payload, ServiceIpcJsonContext.Default.ServicePipeRequest);
    }

    public static async Task<ServicePipeServerEnvelope?> ReadEnvelopeAsync(Stream stream, CancellationToken ct)
    {
        var payload = await ReadFrameBytesAsync(stream, ct).ConfigureAwait(false);
        if (payload is null)
        {
            return null;
        }

        return System.Text.Json.JsonSerializer.Deserialize(payload, ServiceIpcJsonContext.Default.ServicePipeServerEnvelope);
    }

    private static async Task WriteFrameBytesAsync(Stream stream, byte[] payload, SemaphoreSlim writeLock, CancellationToken ct)
    {
        // Zero is rejected along with oversize, so a frame on the wire never has an empty payload.
        if (payload.Length <= 0 || payload.Length > MaxFrameBytes)
        {
            throw new InvalidDataException($"IPC frame size {payload.Length} is out of bounds.");
        }

        // Example: a 300-byte payload gives the header bytes 2C 01 00 00.
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);

        // Holding the lock across both writes and the flush keeps two concurrent writers from
        // interleaving one frame's header with another frame's payload.
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(header, ct).ConfigureAwait(false);
            await stream.WriteAsync(payload, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    private static async Task<byte[]?> ReadFrameBytesAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var read = await ReadExactOrEofAsync(stream, header, ct).ConfigureAwait(false);
        // Zero bytes means the peer closed between frames; one to three bytes means it closed
        // mid-header.
        if (read == 0)
        {
            return null;
        }

        if (read < 4)
        {
            throw new EndOfStreamException("Truncated IPC frame length prefix.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with its top bit set decodes as negative and is rejected here, along with zero
        // and anything over MaxFrameBytes.
        if (length is <= 0 or > MaxFrameBytes)
        {
            throw new InvalidDataException($"Invalid IPC frame length {length}.");
        }

        var payload = new byte[length];
        var payloadRead = await ReadExactOrEofAsync(stream, payload, ct).ConfigureAwait(false);
        if (payloadRead < length)
        {
            throw new EndOfStreamException("Truncated IPC frame payload.");
        }

        return payload;
    }

    /// <summary>
    /// A single stream read may return fewer bytes than asked, so this loops until the buffer is
    /// full. On EOF it returns the short count, which lets callers tell a clean close from
    /// truncation.
    /// </summary>
    private static async Task<int> ReadExactOrEofAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return total;
            }

            total += read;
        }

        return total;
    }
}

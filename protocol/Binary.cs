using System.Buffers.Binary;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.Protocol.Binary;

/// <summary>The first byte of every binary packet. Aliases are the names other parts of the program use.</summary>
public enum BinaryPacketType : byte
{
    VideoFrame = 1,
    MultiMonitorVideoFrame = 2,
    FrameAck = 3,
    MouseInput = 4,
    TargetedMouseInput = 5,
    KeyboardInput = 6,
    FileChunk = 7,
    FileChunkAck = 8,
    /// <summary>
    /// Aliases share the number of the type they name, so a reader switching on the byte cannot
    /// tell an alias from its target, and only bytes 1 through 8 ever appear on the wire.
    /// </summary>
    DeltaVideoFrame = VideoFrame,
    SegmentRepairFrame = MultiMonitorVideoFrame,
    FileTransferChunk = FileChunk,
    FileTransferBegin = FileChunkAck,
    FileTransferEnd = FileChunkAck,
}

/// <summary>Data (0x01) ends the current file, IsLastFile (0x02) ends the transfer.</summary>
[Flags]
public enum FileChunkFlags : byte
{
    None = 0,
    Data = 0x01,
    IsLastFile = 0x02,
}

/// <summary>
/// On the wire these take 13 bytes after the type byte. Width and height are unsigned 16-bit,
/// cursor X and Y are signed 16-bit so negative positions survive the round trip, then one flags
/// byte and the 32-bit sequence.
/// </summary>
public struct VideoFrameHeader
{
    public ushort Width { get; set; }
    public ushort Height { get; set; }
    public short CursorX { get; set; }
    public short CursorY { get; set; }
    public VideoFrameFlags Flags { get; set; }
    public uint FrameSeq { get; set; }
}

public readonly record struct MultiMonitorVideoFrameHeader(byte MonitorIndex, VideoFrameHeader Frame);

/// <summary>X and Y are normalised to 0..1 of the captured surface.</summary>
public readonly record struct MouseInputPacket(MouseAction Action, MouseButtonKind Button, float X, float Y, int WheelDelta = 0);

public readonly record struct TargetedMouseInputPacket(byte MonitorIndex, MouseInputPacket Packet);

/// <summary>For <see cref="KeyboardAction.Unicode"/> the UTF-16 unit travels in VirtualKey.</summary>
public readonly record struct KeyboardInputPacket(KeyboardAction Action, ushort VirtualKey = 0, ushort ScanCode = 0, KeyboardInputFlags Flags = KeyboardInputFlags.None);

public readonly record struct FrameAckPacket(uint LastRenderedFrameSeq);

public record struct FileChunkHeader(Guid TransferId, ushort FileIndex, uint ChunkSeq, FileChunkFlags Flags);

public record struct FileChunkAckPacket(Guid TransferId, uint AckedChunkSeq);

/// <summary>
/// Little-endian packet layouts. Video: type, width, height, cursor x, cursor y, flags, frame seq
/// (14 bytes), then one JPEG; the multi-monitor frame puts the monitor index after the type.
/// </summary>
public static class BinaryPacketSerializer
{
    /// <summary>
    /// 1 type + 2 width + 2 height + 2 cursor X + 2 cursor Y + 1 flags + 4 sequence = 14. The
    /// multi-monitor header inserts the index byte, giving 15.
    /// </summary>
    public const int VideoFrameHeaderSize = 14;
    public const int MultiMonitorVideoFrameHeaderSize = 15;
    public const int FrameAckSize = 5;
    /// <summary>
    /// Mouse is 1 type + 1 action + 1 button + 4 X + 4 Y + 4 wheel = 15, and the targeted form adds
    /// the monitor index for 16. Keyboard is 1 + 1 + 2 + 2 + 1 = 7.
    /// </summary>
    public const int MouseInputSize = 15;
    public const int TargetedMouseInputSize = 16;
    public const int KeyboardInputSize = 7;
    /// <summary>
    /// A file chunk header is 1 type + 16 GUID + 2 file index + 4 sequence + 1 flags + 1 reserved =
    /// 25. The ack is 1 + 16 + 4 = 21.
    /// </summary>
    public const int FileChunkHeaderSize = 25;
    public const int FileChunkAckSize = 21;

    /// <summary>
    /// True when the packet's type may travel that way: <paramref name="isOutbound"/> is true for
    /// host-to-viewer packets. File packets go both ways.
    /// </summary>
    public static bool ValidateDirection(ReadOnlySpan<byte> packet, bool isOutbound)
    {
        if (!TryPeekPacketType(packet, out var type))
        {
            return false;
        }

        // The peek has already refused unknown type bytes. The default arm covers only the two
        // file packets, which may travel either way.
        return type switch
        {
            BinaryPacketType.VideoFrame or BinaryPacketType.MultiMonitorVideoFrame => isOutbound,
            BinaryPacketType.FrameAck or BinaryPacketType.MouseInput or BinaryPacketType.TargetedMouseInput or BinaryPacketType.KeyboardInput => !isOutbound,
            _ => true,
        };
    }

    public static bool TryPeekPacketType(ReadOnlySpan<byte> packet, out BinaryPacketType type)
    {
        type = default;
        // Accepts 1 through 8 only, so the cast below never yields a value outside the declared
        // types.
        if (packet.IsEmpty || packet[0] < (byte)BinaryPacketType.VideoFrame || packet[0] > (byte)BinaryPacketType.FileChunkAck)
        {
            return false;
        }

        type = (BinaryPacketType)packet[0];
        return true;
    }

    /// <summary>
    /// The caller sizes dst to at least 14 bytes plus the payload; a shorter span throws rather
    /// than truncating. The return value for a 50,000-byte JPEG is 14 + 50,000 = 50,014.
    /// </summary>
    public static int WriteVideoFrame(Span<byte> dst, in VideoFrameHeader header, ReadOnlySpan<byte> jpegPayload)
    {
        dst[0] = (byte)BinaryPacketType.VideoFrame;
        WriteFrameHeader(dst[1..], header);
        jpegPayload.CopyTo(dst[VideoFrameHeaderSize..]);
        return VideoFrameHeaderSize + jpegPayload.Length;
    }

    public static int WriteMultiMonitorVideoFrame(Span<byte> dst, in MultiMonitorVideoFrameHeader header, ReadOnlySpan<byte> jpegPayload)
    {
        dst[0] = (byte)BinaryPacketType.MultiMonitorVideoFrame;
        dst[1] = header.MonitorIndex;
        WriteFrameHeader(dst[2..], header.Frame);
        jpegPayload.CopyTo(dst[MultiMonitorVideoFrameHeaderSize..]);
        return MultiMonitorVideoFrameHeaderSize + jpegPayload.Length;
    }

    public static bool TryReadVideoFrame(ReadOnlySpan<byte> packet, out VideoFrameHeader header, out ReadOnlySpan<byte> jpegPayload)
    {
        header = default;
        jpegPayload = default;
        // Uses <=, so a packet holding the header with no JPEG byte is refused.
        if (packet.Length <= VideoFrameHeaderSize || packet[0] != (byte)BinaryPacketType.VideoFrame)
        {
            return false;
        }

        header = ReadFrameHeader(packet[1..]);
        jpegPayload = packet[VideoFrameHeaderSize..];
        return true;
    }

    public static bool TryReadMultiMonitorVideoFrame(ReadOnlySpan<byte> packet, out MultiMonitorVideoFrameHeader header, out ReadOnlySpan<byte> jpegPayload)
    {
        header = default;
        jpegPayload = default;
        // Same rule: at least one payload byte must follow the 15-byte header.
        if (packet.Length <= MultiMonitorVideoFrameHeaderSize || packet[0] != (byte)BinaryPacketType.MultiMonitorVideoFrame)
        {
            return false;
        }

        header = new MultiMonitorVideoFrameHeader(packet[1], ReadFrameHeader(packet[2..]));
        jpegPayload = packet[MultiMonitorVideoFrameHeaderSize..];
        return true;
    }

    public static int WriteFrameAck(Span<byte> dst, in FrameAckPacket ack)
    {
        dst[0] = (byte)BinaryPacketType.FrameAck;
        BinaryPrimitives.WriteUInt32LittleEndian(dst[1..], ack.LastRenderedFrameSeq);
        return FrameAckSize;
    }

    public static bool TryReadFrameAck(ReadOnlySpan<byte> packet, out FrameAckPacket ack)
    {
        ack = default;
        // Fixed-size packets must match their size exactly, so trailing bytes make the read fail
        // instead of being ignored.
        if (packet.Length != FrameAckSize || packet[0] != (byte)BinaryPacketType.FrameAck)
        {
            return false;
        }

        ack = new FrameAckPacket(BinaryPrimitives.ReadUInt32LittleEndian(packet[1..]));
        return true;
    }

    public static int WriteMouseInput(Span<byte> dst, in MouseInputPacket packet)
    {
        dst[0] = (byte)BinaryPacketType.MouseInput;
        WriteMouseBody(dst[1..], packet);
        return MouseInputSize;
    }

    public static bool TryReadMouseInput(ReadOnlySpan<byte> packet, out MouseInputPacket mouse)
    {
        mouse = default;
        if (packet.Length != MouseInputSize || packet[0] != (byte)BinaryPacketType.MouseInput)
        {
            return false;
        }

        mouse = ReadMouseBody(packet[1..]);
        return true;
    }

    public static int WriteTargetedMouseInput(Span<byte> dst, in TargetedMouseInputPacket packet)
    {
        dst[0] = (byte)BinaryPacketType.TargetedMouseInput;
        dst[1] = packet.MonitorIndex;
        WriteMouseBody(dst[2..], packet.Packet);
        return TargetedMouseInputSize;
    }

    public static bool TryReadTargetedMouseInput(ReadOnlySpan<byte> packet, out TargetedMouseInputPacket mouse)
    {
        mouse = default;
        if (packet.Length != TargetedMouseInputSize || packet[0] != (byte)BinaryPacketType.TargetedMouseInput)
        {
            return false;
        }

        mouse = new TargetedMouseInputPacket(packet[1], ReadMouseBody(packet[2..]));
        return true;
    }

    public static int WriteKeyboardInput(Span<byte> dst, in KeyboardInputPacket packet)
    {
        dst[0] = (byte)BinaryPacketType.KeyboardInput;
        dst[1] = (byte)packet.Action;
        BinaryPrimitives.WriteUInt16LittleEndian(dst[2..], packet.VirtualKey);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[4..], packet.ScanCode);
        dst[6] = (byte)packet.Flags;
        return KeyboardInputSize;
    }

    public static bool TryReadKeyboardInput(ReadOnlySpan<byte> packet, out KeyboardInputPacket keyboard)
    {
        keyboard = default;
        if (packet.Length != KeyboardInputSize || packet[0] != (byte)BinaryPacketType.KeyboardInput)
        {
            return false;
        }

        // Action and flag bytes are cast as received, so values no member names pass through
        // unchanged.
        keyboard = new KeyboardInputPacket(
            (KeyboardAction)packet[1],
            BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]),
            BinaryPrimitives.ReadUInt16LittleEndian(packet[4..]),
            (KeyboardInputFlags)packet[6]);
        return true;
    }

    /// <summary>Writes the header and the payload; returns the packet's length.</summary>
    public static int WriteFileChunk(Span<byte> dst, ref FileChunkHeader header, ReadOnlySpan<byte> payload)
    {
        // The header goes first, so the payload starts at offset 25. A 65,536-byte payload returns
        // 25 + 65,536 = 65,561.
        WriteFileChunkHeader(dst, ref header);
        payload.CopyTo(dst[FileChunkHeaderSize..]);
        return FileChunkHeaderSize + payload.Length;
    }

    /// <summary>Type, transfer ID, file index, chunk sequence, flags and one reserved byte.</summary>
    public static int WriteFileChunkHeader(Span<byte> dst, ref FileChunkHeader header)
    {
        dst[0] = (byte)BinaryPacketType.FileChunk;
        // The Guid(ReadOnlySpan<byte>) constructor in the readers takes back the same 16-byte
        // layout that TryWriteBytes produces.
        header.TransferId.TryWriteBytes(dst.Slice(1, 16));
        BinaryPrimitives.WriteUInt16LittleEndian(dst[17..], header.FileIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(dst[19..], header.ChunkSeq);
        dst[23] = (byte)header.Flags;
        // The reserved byte is always written as zero, and the reader never inspects it.
        dst[24] = 0;
        return FileChunkHeaderSize;
    }

    public static bool TryReadFileChunk(ReadOnlySpan<byte> packet, out FileChunkHeader header, out ReadOnlySpan<byte> payload)
    {
        header = default;
        payload = default;
        // Uses < rather than <=, unlike the video reads, so a chunk with an empty payload is
        // accepted.
        if (packet.Length < FileChunkHeaderSize || packet[0] != (byte)BinaryPacketType.FileChunk)
        {
            return false;
        }

        header = new FileChunkHeader(
            new Guid(packet.Slice(1, 16)),
            BinaryPrimitives.ReadUInt16LittleEndian(packet[17..]),
            BinaryPrimitives.ReadUInt32LittleEndian(packet[19..]),
            (FileChunkFlags)packet[23]);
        payload = packet[FileChunkHeaderSize..];
        return true;
    }

    public static int WriteFileChunkAck(Span<byte> dst, ref FileChunkAckPacket ack)
    {
        dst[0] = (byte)BinaryPacketType.FileChunkAck;
        ack.TransferId.TryWriteBytes(dst.Slice(1, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(dst[17..], ack.AckedChunkSeq);
        return FileChunkAckSize;
    }

    public static bool TryReadFileChunkAck(ReadOnlySpan<byte> packet, out FileChunkAckPacket ack)
    {
        ack = default;
        if (packet.Length != FileChunkAckSize || packet[0] != (byte)BinaryPacketType.FileChunkAck)
        {
            return false;
        }

        ack = new FileChunkAckPacket(new Guid(packet.Slice(1, 16)), BinaryPrimitives.ReadUInt32LittleEndian(packet[17..]));
        return true;
    }

    /// <summary>
    /// Offsets are relative to dst, which begins after the type byte and any monitor index.
    /// ReadFrameHeader must use the same offsets.
    /// </summary>
    private static void WriteFrameHeader(Span<byte> dst, in VideoFrameHeader header)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(dst, header.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[2..], header.Height);
        BinaryPrimitives.WriteInt16LittleEndian(dst[4..], header.CursorX);
        BinaryPrimitives.WriteInt16LittleEndian(dst[6..], header.CursorY);
        dst[8] = (byte)header.Flags;
        BinaryPrimitives.WriteUInt32LittleEndian(dst[9..], header.FrameSeq);
    }

    private static VideoFrameHeader ReadFrameHeader(ReadOnlySpan<byte> src) => new()
    {
        Width = BinaryPrimitives.ReadUInt16LittleEndian(src),
        Height = BinaryPrimitives.ReadUInt16LittleEndian(src[2..]),
        CursorX = BinaryPrimitives.ReadInt16LittleEndian(src[4..]),
        CursorY = BinaryPrimitives.ReadInt16LittleEndian(src[6..]),
        Flags = (VideoFrameFlags)src[8],
        FrameSeq = BinaryPrimitives.ReadUInt32LittleEndian(src[9..]),
    };

    /// <summary>
    /// The body begins after the type byte or monitor index. X and Y are not clamped, so values
    /// outside 0..1, or NaN, arrive as written.
    /// </summary>
    private static void WriteMouseBody(Span<byte> dst, in MouseInputPacket packet)
    {
        dst[0] = (byte)packet.Action;
        dst[1] = (byte)packet.Button;
        BinaryPrimitives.WriteSingleLittleEndian(dst[2..], packet.X);
        BinaryPrimitives.WriteSingleLittleEndian(dst[6..], packet.Y);
        BinaryPrimitives.WriteInt32LittleEndian(dst[10..], packet.WheelDelta);
    }

    private static MouseInputPacket ReadMouseBody(ReadOnlySpan<byte> src) => new(
        (MouseAction)src[0],
        (MouseButtonKind)src[1],
        BinaryPrimitives.ReadSingleLittleEndian(src[2..]),
        BinaryPrimitives.ReadSingleLittleEndian(src[6..]),
        BinaryPrimitives.ReadInt32LittleEndian(src[10..]));
}

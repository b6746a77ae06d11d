/*
 * Value records for a pixel rectangle and per-frame size, cursor position, flags and
 * secure-desktop state.
 */
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Native.Capture;

public readonly record struct PixelRect(int Left, int Top, int Width, int Height);

public readonly record struct CapturedFrameMetadata(
    ushort Width,
    ushort Height,
    short CursorX,
    short CursorY,
    VideoFrameFlags Flags,
    bool IsSecureDesktop);

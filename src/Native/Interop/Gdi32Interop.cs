using System.Runtime.InteropServices;

namespace RemoteDesk.App.Native.Interop;

/// <summary>
/// gdi32 calls used by the BitBlt screen capturer.
/// </summary>
internal static class Gdi32Interop
{
    public const uint SRCCOPY = 0x00CC0020;
    public const int COLORONCOLOR = 3;
    public const int HALFTONE = 4;
    public const uint BI_RGB = 0;
    public const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// A user32 flag of CURSORINFO.flags, kept here beside the other capture constants.
    /// </summary>
    public const uint CURSOR_SHOWING = 0x00000001;

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, uint rop);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool StretchBlt(
        nint hdcDest, int xDest, int yDest, int wDest, int hDest,
        nint hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc,
        uint rop);

    [DllImport("gdi32.dll")]
    public static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern bool SetBrushOrgEx(nint hdc, int x, int y, IntPtr lppt);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO pbmi, uint usage, out nint ppvBits, IntPtr hSection, uint offset);

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);
}

[StructLayout(LayoutKind.Sequential)]
internal struct BITMAPINFOHEADER
{
    public uint biSize;
    public int biWidth;
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
}

[StructLayout(LayoutKind.Sequential)]
internal struct BITMAPINFO
{
    public BITMAPINFOHEADER bmiHeader;
    /// <summary>
    /// The one RGBQUAD of the native layout; 32-bit BI_RGB surfaces have no color table.
    /// </summary>
    public uint bmiColors;
}

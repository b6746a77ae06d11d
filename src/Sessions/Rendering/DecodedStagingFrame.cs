/*
 * Holds one decoded BGR32 frame in a staging array with its header, row stride and epoch, and
 * copies it into a WPF WriteableBitmap. The bitmap is passed by ref so the caller's reference is
 * replaced when it is null or its size differs from the header. The copy runs between Lock and
 * Unlock and ends by marking the whole frame dirty so WPF redraws it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesk.Protocol.Binary;

namespace RemoteDesk.App.Sessions.Rendering;

/// <summary>Trame décodée (BGR32) prête pour WriteableBitmap.</summary>
public readonly record struct DecodedStagingFrame(
    VideoFrameHeader Header,
    byte[] StagingBgr32Buffer,
    int Stride,
    int ByteLength,
    int StreamEpoch,
    int? MonitorIndex = null)
{
    public unsafe void CopyToWriteableBitmap(ref WriteableBitmap? targetBitmap)
    {
        // A replacement bitmap starts empty. At 96 DPI one pixel maps to one device-independent
        // unit.
        if (targetBitmap == null || targetBitmap.PixelWidth != Header.Width || targetBitmap.PixelHeight != Header.Height)
        {
            targetBitmap = new WriteableBitmap(
                Header.Width,
                Header.Height,
                96.0,
                96.0,
                PixelFormats.Bgr32,
                null);
        }

        targetBitmap.Lock();
        try
        {
            long backBufferBytes = (long)targetBitmap.BackBufferStride * targetBitmap.PixelHeight;
            // Equal strides mean identical row layout, so ByteLength bytes go in one copy. The
            // back buffer size is the destination limit, and MemoryCopy throws if ByteLength
            // exceeds it.
            if (targetBitmap.BackBufferStride == Stride)
            {
                fixed (byte* pSrc = StagingBgr32Buffer)
                {
                    Buffer.MemoryCopy(pSrc, (void*)targetBitmap.BackBuffer, backBufferBytes, ByteLength);
                }
            }
            else
            {
                // Rows are copied one at a time at 4 bytes per Bgr32 pixel (width 1920 gives 7680
                // bytes). Source steps by Stride and destination by BackBufferStride, so padding
                // at row ends is skipped.
                int lineBytes = Header.Width * 4;
                fixed (byte* pSrc = StagingBgr32Buffer)
                {
                    byte* pDest = (byte*)targetBitmap.BackBuffer;
                    for (int y = 0; y < Header.Height; y++)
                    {
                        Buffer.MemoryCopy(
                            pSrc + (y * Stride),
                            pDest + (y * targetBitmap.BackBufferStride),
                            targetBitmap.BackBufferStride,
                            lineBytes);
                    }
                }
            }

            targetBitmap.AddDirtyRect(new Int32Rect(0, 0, Header.Width, Header.Height));
        }
        finally
        {
            targetBitmap.Unlock();
        }
    }
}

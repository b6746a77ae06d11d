using System;
using System.Threading.Tasks;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Sessions.Rendering;

/// <summary>
/// Low-allocation frame decoder for remote desktop streaming.
/// <para>
/// Key performance patterns:
/// <list type="number">
///   <item>BOUNDED pending queue of two compressed frames — the oldest stale frame is
///   dropped when the queue is full, for lower latency.</item>
///   <item>Asynchronous Task-based decode loop running in the background —
///   network frame submission and decoding are overlapped.</item>
///   <item>PERSISTENT pixel staging buffer rented from <see cref="ArrayPool{T}"/> — reused across
///   frames; it is replaced only when a larger frame needs more room.</item>
///   <item>try/finally blocks return each compressed frame buffer to the pool
///   even when decoding or rendering fails.</item>
/// </list>
/// </para>
/// </summary>
public sealed class ZeroAllocFrameDecoder : IAsyncDisposable
{
    private const int MaxPendingCompressedFrames = 2;

    private readonly Func<DecodedStagingFrame, CancellationToken, ValueTask> _renderFrameCallback;
    private readonly Func<uint, ValueTask> _sendFrameAckCallback;

    private readonly Lock _queueLock = new();
    private readonly Queue<PooledCompressedFrame> _pendingQueue = new(MaxPendingCompressedFrames);
    private readonly SemaphoreSlim _frameSignal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _decodeTask;

    private byte[]? _stagingBuffer;
    private int _stagingCapacity;
    private int _stagingAllocationCount;

    private int _currentEpoch = 1;
    private uint _lastRenderedWatermarkSeq;
    private long _decodedFrameCount;
    private long _droppedFrameCount;
    private int _disposed;

    public ZeroAllocFrameDecoder(
        Func<DecodedStagingFrame, CancellationToken, ValueTask> renderFrameCallback,
        Func<uint, ValueTask> sendFrameAckCallback)
    {
        ArgumentNullException.ThrowIfNull(renderFrameCallback);
        ArgumentNullException.ThrowIfNull(sendFrameAckCallback);

        _renderFrameCallback = renderFrameCallback;
        _sendFrameAckCallback = sendFrameAckCallback;

        _decodeTask = Task.Run(() => RunDecodeLoopAsync(_cts.Token));
    }

    /// <summary>Gets the current decoder stream epoch.</summary>
    public int CurrentStreamEpoch => Volatile.Read(ref _currentEpoch);

    /// <summary>Gets the latest fully rendered/dispatched monotonic frame sequence.</summary>
    public uint LastRenderedFrameSeq => Volatile.Read(ref _lastRenderedWatermarkSeq);

    /// <summary>Gets total decoded and dispatched frames.</summary>
    public long DecodedFrameCount => Interlocked.Read(ref _decodedFrameCount);

    /// <summary>Gets total stale frames dropped because the pending queue was full.</summary>
    public long DroppedStaleFrameCount => Interlocked.Read(ref _droppedFrameCount);

    /// <summary>Gets number of staging buffer allocations performed (should be 1 under steady state).</summary>
    public int StagingBufferAllocationCount => Volatile.Read(ref _stagingAllocationCount);

    /// <summary>
    /// Atomically advances the stream epoch, clears pending compressed frames, and
    /// clears render watermarks. Called on codec/display/resolution switch.
    /// </summary>
    public void AdvanceStreamEpoch(int newEpoch)
    {
        using (_queueLock.EnterScope())
        {
            // The epoch always strictly increases: a value that is not higher is replaced by an
            // increment.
            if (newEpoch > _currentEpoch)
            {
                _currentEpoch = newEpoch;
            }
            else
            {
                _currentEpoch++;
            }

            Volatile.Write(ref _lastRenderedWatermarkSeq, 0);

            while (_pendingQueue.TryDequeue(out var frame))
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Submits a compressed JPEG frame payload from the receiver/decryptor pipeline for background decoding.
    /// Rents a byte array from <see cref="ArrayPool{T}"/> and copies the payload to avoid holding references
    /// to transient decryption or frame-stream buffers.
    /// </summary>
    public void SubmitCompressedFrame(in VideoFrameHeader header, ReadOnlySpan<byte> jpegPayload, int? monitorIndex = null)
    {
        // Frames are silently ignored after disposal, and when the payload is under 2 bytes or a
        // dimension is zero.
        if (Volatile.Read(ref _disposed) != 0 || jpegPayload.Length < 2 || header.Width == 0 || header.Height == 0)
        {
            return;
        }

        // The pool may hand back a longer array, so JpegLength records the real payload size. The
        // MemoryStream below reads only that many bytes.
        var rentedJpeg = ArrayPool<byte>.Shared.Rent(jpegPayload.Length);
        jpegPayload.CopyTo(rentedJpeg);

        bool signaled = false;
        using (_queueLock.EnterScope())
        {
            // Rechecked under the lock so that a frame queued after DisposeAsync drained the queue
            // is not left unreturned.
            if (Volatile.Read(ref _disposed) != 0)
            {
                ArrayPool<byte>.Shared.Return(rentedJpeg);
                return;
            }

            // A forced keyframe makes every queued frame obsolete. They are returned to the pool
            // without being counted as drops, and the watermark restarts at 0.
            if (header.Flags.HasFlag(VideoFrameFlags.ForceKeyframe))
            {
                Volatile.Write(ref _lastRenderedWatermarkSeq, 0);
                while (_pendingQueue.TryDequeue(out var stale))
                {
                    stale.Dispose();
                }
            }

            // Drop the oldest frames until there is room, so at most two frames ever wait after
            // the enqueue below. Every frame dropped here is counted as stale.
            while (_pendingQueue.Count >= MaxPendingCompressedFrames)
            {
                var stale = _pendingQueue.Dequeue();
                stale.Dispose();
                Interlocked.Increment(ref _droppedFrameCount);
            }

            _pendingQueue.Enqueue(new PooledCompressedFrame(header, rentedJpeg, jpegPayload.Length, _currentEpoch, monitorIndex));
            signaled = true;
        }

        // Release happens outside the lock, once per enqueue. Drops can leave the semaphore count
        // above the queue length, and the decode loop then wakes to an empty queue and waits
        // again.
        if (signaled)
        {
            // Release can race with DisposeAsync disposing the semaphore; the frame was drained
            // by then.
            try
            {
                _frameSignal.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Stops the background decode task, drains/disposes pending queue items,
    /// and returns the pixel staging buffer to ArrayPool. Idempotent.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds, so disposal runs once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _cts.CancelAsync().ConfigureAwait(false);

        // Awaiting the loop before touching the queue and staging buffer ensures no decode is
        // still using them. Errors from the loop are discarded.
        try
        {
            await _decodeTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }

        using (_queueLock.EnterScope())
        {
            while (_pendingQueue.TryDequeue(out var frame))
            {
                frame.Dispose();
            }
        }

        // The staging buffer is returned only after the decode task has ended.
        var staging = Interlocked.Exchange(ref _stagingBuffer, null);
        if (staging != null)
        {
            ArrayPool<byte>.Shared.Return(staging);
        }

        _cts.Dispose();
        _frameSignal.Dispose();
    }

    private async Task RunDecodeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation surfaces here as OperationCanceledException and ends the loop.
                await _frameSignal.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Drain every queued frame per wake-up rather than one per signal, so frames left by
            // surplus signals are never stranded.
            while (!ct.IsCancellationRequested)
            {
                PooledCompressedFrame? pooledFrame = null;
                using (_queueLock.EnterScope())
                {
                    if (_pendingQueue.TryDequeue(out var frame))
                    {
                        pooledFrame = frame;
                    }
                }

                if (pooledFrame == null)
                {
                    break;
                }

                var item = pooledFrame.Value;
                try
                {
                    if (item.RentedJpeg == null)
                    {
                        continue;
                    }

                    if (item.Header.Flags.HasFlag(VideoFrameFlags.ForceKeyframe))
                    {
                        Volatile.Write(ref _lastRenderedWatermarkSeq, 0);
                    }

                    if (TryDecodeIntoStagingBuffer(item.RentedJpeg, item.JpegLength, item.Header, out var decodedFrame))
                    {
                        var frameSeq = decodedFrame.Header.FrameSeq;
                        Volatile.Write(ref _lastRenderedWatermarkSeq, frameSeq);
                        Interlocked.Increment(ref _decodedFrameCount);

                        if (frameSeq != 0)
                        {
                            // The ack is sent before the render callback runs. A FrameSeq of 0 is
                            // never acknowledged.
                            await _sendFrameAckCallback(frameSeq)
                                .ConfigureAwait(false);
                        }

                        // The epoch stamped at submission replaces the one read at decode time.
                        // This lets the renderer tell apart frames queued before an epoch switch.
                        await _renderFrameCallback(decodedFrame with { StreamEpoch = item.StreamEpoch, MonitorIndex = item.MonitorIndex }, ct)
                            .ConfigureAwait(false);
                    }
                    else if (item.Header.FrameSeq != 0 && Volatile.Read(ref _disposed) == 0)
                    {
                        await _sendFrameAckCallback(item.Header.FrameSeq)
                            .ConfigureAwait(false);
                    }
                }
                catch
                {
                    // A failing ack or render callback drops only this frame; the loop decodes the
                    // next one.
                }
                finally
                {
                    // Runs on every path, including the continue above and a failing callback, so
                    // each rented JPEG buffer goes back to the pool exactly once.
                    item.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Decodes into the single shared staging buffer. Any failure, including overflow of the size
    /// maths, returns false instead of throwing. The renderer must be done with the buffer before
    /// its callback completes, because the next frame overwrites it.
    /// </summary>
    private bool TryDecodeIntoStagingBuffer(
        byte[] rentedJpeg,
        int jpegLength,
        in VideoFrameHeader header,
        out DecodedStagingFrame decodedFrame)
    {
        decodedFrame = default;
        try
        {
            using var ms = new MemoryStream(rentedJpeg, 0, jpegLength, writable: false, publiclyVisible: true);
            var decoder = new JpegBitmapDecoder(
                ms,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);

            if (decoder.Frames.Count == 0)
            {
                return false;
            }

            var frameSource = decoder.Frames[0];
            int width = frameSource.PixelWidth;
            int height = frameSource.PixelHeight;

            if (width <= 0 || height <= 0)
            {
                return false;
            }

            BitmapSource convertedSource = frameSource;
            if (frameSource.Format != PixelFormats.Bgr32 && frameSource.Format != PixelFormats.Pbgra32)
            {
                var converted = new FormatConvertedBitmap();
                converted.BeginInit();
                converted.Source = frameSource;
                converted.DestinationFormat = PixelFormats.Bgr32;
                converted.EndInit();
                convertedSource = converted;
            }

            // Both accepted formats use 4 bytes per pixel. For example, 1920x1080 gives a stride
            // of 7680 and needs 8,294,400 bytes.
            int stride = checked(width * 4);
            int requiredBytes = checked(stride * height);

            var stagingBuffer = EnsureStagingBufferCapacity(requiredBytes);

            convertedSource.CopyPixels(new Int32Rect(0, 0, width, height), stagingBuffer, stride, 0);

            VideoFrameHeader verifiedHeader;
            // The decoded dimensions override the header's, so the renderer always sees the size
            // of the pixels actually copied.
            if (width != header.Width || height != header.Height)
            {
                var updatedHeader = header;
                updatedHeader.Width = (ushort)width;
                updatedHeader.Height = (ushort)height;
                verifiedHeader = updatedHeader;
            }
            else
            {
                verifiedHeader = header;
            }

            decodedFrame = new DecodedStagingFrame(
                verifiedHeader,
                stagingBuffer,
                stride,
                requiredBytes,
                Volatile.Read(ref _currentEpoch));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The buffer only grows and never shrinks. Capacity is the pooled array's actual length, which
    /// may exceed the request.
    /// </summary>
    private byte[] EnsureStagingBufferCapacity(int requiredBytes)
    {
        if (_stagingBuffer != null && _stagingCapacity >= requiredBytes)
        {
            return _stagingBuffer;
        }

        var oldBuffer = _stagingBuffer;
        // The new buffer is rented before the old one is returned, so the old array is never
        // reused within this swap.
        var newBuffer = ArrayPool<byte>.Shared.Rent(requiredBytes);
        _stagingBuffer = newBuffer;
        _stagingCapacity = newBuffer.Length;
        Interlocked.Increment(ref _stagingAllocationCount);

        if (oldBuffer != null)
        {
            ArrayPool<byte>.Shared.Return(oldBuffer);
        }

        return newBuffer;
    }

    /// <summary>
    /// Owns one rented JPEG array, which Dispose returns to the shared pool.
    /// </summary>
    private struct PooledCompressedFrame : IDisposable
    {
        public PooledCompressedFrame(
            VideoFrameHeader header,
            byte[]? rentedJpeg,
            int jpegLength,
            int streamEpoch,
            int? monitorIndex)
        {
            Header = header;
            RentedJpeg = rentedJpeg;
            JpegLength = jpegLength;
            StreamEpoch = streamEpoch;
            MonitorIndex = monitorIndex;
        }

        public VideoFrameHeader Header { get; }

        public byte[]? RentedJpeg { readonly get; private set; }

        public int JpegLength { get; }

        public int StreamEpoch { get; }

        public int? MonitorIndex { get; }

        public void Dispose()
        {
            var buf = RentedJpeg;
            // Clearing the field makes a second Dispose on the same copy a no-op.
            RentedJpeg = null;
            if (buf != null)
            {
                ArrayPool<byte>.Shared.Return(buf);
            }
        }
    }
}

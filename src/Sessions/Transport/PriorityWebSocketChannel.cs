/*
 * Sends outgoing WebSocket traffic from one background writer in priority order. Queued control
 * messages and high-priority binary payloads go first, then the latest coalesced mouse move, then
 * the newest video frame. Producers on any thread put items into three stores: an unbounded
 * channel, a single mouse slot and a one-frame video queue. Each store releases a shared semaphore
 * that wakes the writer loop. Mouse moves and video frames keep only the latest value and count
 * what they replace. Payloads live in ArrayPool buffers whose ownership passes from producer to
 * store to writer, which returns each one after sending; DisposeAsync stops the writer and returns
 * whatever remains.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Threading.Channels;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.App.Sessions.Transport;

public sealed class PriorityWebSocketChannel : IAsyncDisposable
{
    /// <summary>
    /// Holds either a control message or a pooled binary payload. Length is the valid byte count
    /// because rented arrays can be longer. Dispose nulls the buffer only in the copy it runs on,
    /// so exactly one copy of a given item must be disposed.
    /// </summary>
    private struct HighPriorityItem : IDisposable
    {
        public ControlMessage? Control { get; private init; }
        public byte[]? RentedBuffer { get; private set; }
        public int Length { get; private init; }

        public static HighPriorityItem ForControl(ControlMessage message) => new() { Control = message };
        public static HighPriorityItem ForBinary(byte[] rented, int length) => new() { RentedBuffer = rented, Length = length };

        public void Dispose()
        {
            var buffer = RentedBuffer;
            RentedBuffer = null;
            if (buffer != null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// Holds the single pending coalesced mouse move while it waits in _pendingMouseMove.
    /// </summary>
    private struct PooledBinaryPacket : IDisposable
    {
        public PooledBinaryPacket(byte[] rentedBuffer, int length)
        {
            RentedBuffer = rentedBuffer;
            Length = length;
        }

        public byte[]? RentedBuffer { readonly get; private set; }
        public int Length { get; }

        public void Dispose()
        {
            var buffer = RentedBuffer;
            RentedBuffer = null;
            if (buffer != null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// Holds a caller-supplied frame buffer in _videoQueue until it is sent or superseded.
    /// </summary>
    private struct PooledVideoPacket : IDisposable
    {
        public PooledVideoPacket(byte[] rentedBuffer, int length)
        {
            RentedBuffer = rentedBuffer;
            Length = length;
        }

        public byte[]? RentedBuffer { readonly get; private set; }
        public int Length { get; }

        public void Dispose()
        {
            var buffer = RentedBuffer;
            RentedBuffer = null;
            if (buffer != null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    private readonly FramedWebSocket _framedSocket;
    /// <summary>
    /// The channel is unbounded, so TryWrite fails only after DisposeAsync completes it. The writer
    /// loop is its single reader.
    /// </summary>
    private readonly Channel<HighPriorityItem> _highPriorityQueue;
    private readonly Lock _mouseSlotLock = new();
    private readonly Lock _videoSlotLock = new();
    /// <summary>
    /// Holds at most one frame, because EnqueueVideoFrame empties it before adding.
    /// </summary>
    private readonly Queue<PooledVideoPacket> _videoQueue = new Queue<PooledVideoPacket>(capacity: 1);
    /// <summary>
    /// Counts wake-ups for the writer loop. A wake-up that finds nothing to send only costs an idle
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim _outboundSignal = new(0);
    private readonly CancellationTokenSource _pumpCts;
    private readonly Task _writerTask;

    private PooledBinaryPacket _pendingMouseMove;
    /// <summary>
    /// True while a release for the current mouse slot is outstanding, so repeated moves between
    /// sends release the semaphore once.
    /// </summary>
    private bool _mouseMoveSignalPending;
    private long _coalescedMouseMoveOverwriteCount;
    private long _droppedStaleVideoFrameCount;
    /// <summary>
    /// Stays 0 until DisposeAsync sets it to 1 through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public PriorityWebSocketChannel(FramedWebSocket framedSocket)
    {
        ArgumentNullException.ThrowIfNull(framedSocket);
        _framedSocket = framedSocket;
        _highPriorityQueue = Channel.CreateUnbounded<HighPriorityItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        _pumpCts = new CancellationTokenSource();
        // The writer starts at once and runs until _pumpCts is cancelled.
        _writerTask = Task.Run(() => RunWriterLoopAsync(_pumpCts.Token));
    }

    public FramedWebSocket FramedSocket => _framedSocket;
    public bool IsOpen => _framedSocket.IsOpen;
    public WebSocketCloseStatus? CloseStatus => _framedSocket.CloseStatus;
    public string? CloseStatusDescription => _framedSocket.CloseStatusDescription;
    /// <summary>
    /// Interlocked.Read gives atomic 64-bit reads of counters incremented from producer threads.
    /// </summary>
    public long CoalescedMouseMoveOverwriteCount => Interlocked.Read(ref _coalescedMouseMoveOverwriteCount);
    public long DroppedStaleVideoFrameCount => Interlocked.Read(ref _droppedStaleVideoFrameCount);
    public int QueuedVideoFrameCount
    {
        get
        {
            using (_videoSlotLock.EnterScope())
            {
                return _videoQueue.Count;
            }
        }
    }
    public bool HasPendingCoalescedMouseMove
    {
        get
        {
            using (_mouseSlotLock.EnterScope())
            {
                return _pendingMouseMove.RentedBuffer != null;
            }
        }
    }

    /// <summary>
    /// After disposal the message is dropped. Once the channel is completed, TryWrite returns false
    /// and nothing is released.
    /// </summary>
    public void EnqueueControl(ControlMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (_highPriorityQueue.Writer.TryWrite(HighPriorityItem.ForControl(message)))
        {
            _outboundSignal.Release();
        }
    }

    public void EnqueueCoalescedMouseMove(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The span is only valid during the call, so it is copied into a pooled buffer. Rent may
        // return a larger array, so payload.Length is stored separately.
        var copy = ArrayPool<byte>.Shared.Rent(payload.Length);
        payload.CopyTo(copy);

        bool shouldRelease = false;
        using (_mouseSlotLock.EnterScope())
        {
            // Checked again under the lock because DisposeAsync empties the slot under the same
            // lock. A move stored after that would never be returned.
            if (Volatile.Read(ref _disposed) != 0)
            {
                ArrayPool<byte>.Shared.Return(copy);
                return;
            }

            // A newer move replaces an unsent one: the old buffer goes back to the pool and the
            // overwrite counter rises.
            if (_pendingMouseMove.RentedBuffer != null)
            {
                _pendingMouseMove.Dispose();
                Interlocked.Increment(ref _coalescedMouseMoveOverwriteCount);
            }

            _pendingMouseMove = new PooledBinaryPacket(copy, payload.Length);
            // Three moves before the writer wakes release the semaphore once, and the writer sends
            // only the third.
            if (!_mouseMoveSignalPending)
            {
                _mouseMoveSignalPending = true;
                shouldRelease = true;
            }
        }

        // Release runs outside the lock. ObjectDisposedException is ignored for a call racing
        // DisposeAsync, which disposes the semaphore.
        if (shouldRelease)
        {
            try
            {
                _outboundSignal.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public void EnqueueHighPriorityBinary(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var copy = ArrayPool<byte>.Shared.Rent(payload.Length);
        payload.CopyTo(copy);

        bool written;
        using (_mouseSlotLock.EnterScope())
        {
            // A pending mouse move is put into the channel ahead of this payload, so a move queued
            // earlier is still sent first. The slot is cleared so the channel item is the buffer's
            // only owner. The release already made for the move still wakes the writer.
            if (_pendingMouseMove.RentedBuffer != null)
            {
                var pending = _pendingMouseMove;
                _pendingMouseMove = default;
                _mouseMoveSignalPending = false;
                if (!_highPriorityQueue.Writer.TryWrite(HighPriorityItem.ForBinary(pending.RentedBuffer!, pending.Length)))
                {
                    pending.Dispose();
                }
            }

            // This fails only once the channel is completed, and then the copy is returned below.
            written = _highPriorityQueue.Writer.TryWrite(HighPriorityItem.ForBinary(copy, payload.Length));
        }

        if (written)
        {
            try
            {
                _outboundSignal.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        else
        {
            ArrayPool<byte>.Shared.Return(copy);
        }
    }

    /// <summary>
    /// Takes ownership of rentedBuffer. It goes back to the pool when rejected, superseded or sent.
    /// </summary>
    public void EnqueueVideoFrame(byte[] rentedBuffer, int length)
    {
        ArgumentNullException.ThrowIfNull(rentedBuffer);
        if (length <= 0 || Volatile.Read(ref _disposed) != 0)
        {
            ArrayPool<byte>.Shared.Return(rentedBuffer);
            return;
        }

        bool shouldRelease = false;
        using (_videoSlotLock.EnterScope())
        {
            // Rechecked under the lock so that a frame stored after DisposeAsync emptied the queue
            // is not left unreturned.
            if (Volatile.Read(ref _disposed) != 0)
            {
                ArrayPool<byte>.Shared.Return(rentedBuffer);
                return;
            }

            // Keeps only the newest frame: a queued frame is disposed and counted as stale before
            // this one goes in.
            while (_videoQueue.Count >= 1)
            {
                _videoQueue.Dequeue().Dispose();
                Interlocked.Increment(ref _droppedStaleVideoFrameCount);
            }

            _videoQueue.Enqueue(new PooledVideoPacket(rentedBuffer, length));
            shouldRelease = true;
        }

        if (shouldRelease)
        {
            try
            {
                _outboundSignal.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Sends directly on the framed socket without passing through the priority stores or the
    /// writer loop.
    /// </summary>
    public ValueTask SendControlImmediateAsync(ControlMessage message, CancellationToken ct = default) =>
        _framedSocket.SendControlAsync(message, ct);

    public ValueTask<PooledWebSocketMessage?> ReceiveMessageAsync(
        int maxTextBytes = 262144,
        int maxBinaryBytes = 4194304,
        CancellationToken ct = default) =>
        _framedSocket.ReceiveMessageAsync(maxTextBytes, maxBinaryBytes, ct);

    public Task CloseGracefullyAsync(WebSocketCloseStatus status, string description, CancellationToken ct = default) =>
        _framedSocket.CloseGracefullyAsync(status, description, ct);

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first caller run the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Completing the channel first makes later TryWrite calls fail, so producers return their
        // buffers instead of queueing them.
        _highPriorityQueue.Writer.TryComplete();
        await _pumpCts.CancelAsync().ConfigureAwait(false);

        try
        {
            // The writer ends with OperationCanceledException from WaitAsync or a send. Every
            // exception is swallowed so teardown continues.
            await _writerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }

        // Items the writer never sent still hold pooled buffers, and disposing each one returns
        // them.
        while (_highPriorityQueue.Reader.TryRead(out var item))
        {
            item.Dispose();
        }

        using (_mouseSlotLock.EnterScope())
        {
            _pendingMouseMove.Dispose();
            _pendingMouseMove = default;
            _mouseMoveSignalPending = false;
        }

        using (_videoSlotLock.EnterScope())
        {
            while (_videoQueue.TryDequeue(out var pkt))
            {
                pkt.Dispose();
            }
        }

        // The semaphore is disposed last, after the writer has stopped. The enqueue methods catch
        // ObjectDisposedException from Release for this reason.
        await _framedSocket.DisposeAsync().ConfigureAwait(false);
        _pumpCts.Dispose();
        _outboundSignal.Dispose();
    }

    private async Task RunWriterLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // One wait per pass. Extra counts from several enqueues only cause extra passes.
            await _outboundSignal.WaitAsync(ct).ConfigureAwait(false);

            // Control and high-priority binary items always go before this pass's mouse move and
            // video frame.
            await DrainHighPriorityQueueAsync(ct).ConfigureAwait(false);

            PooledBinaryPacket? mouseToSend = null;
            using (_mouseSlotLock.EnterScope())
            {
                if (_pendingMouseMove.RentedBuffer != null)
                {
                    mouseToSend = _pendingMouseMove;
                    _pendingMouseMove = default;
                }
                // Cleared even when no move was pending, so the next move releases the semaphore
                // again.
                _mouseMoveSignalPending = false;
            }

            if (mouseToSend.HasValue)
            {
                var packet = mouseToSend.Value;
                using (packet)
                {
                    if (_framedSocket.IsOpen && packet.RentedBuffer != null)
                    {
                        await _framedSocket.SendBinaryAsync(packet.RentedBuffer.AsMemory(0, packet.Length), ct).ConfigureAwait(false);
                    }
                }

                // Drained again so high-priority items queued during the mouse send don't wait
                // behind the video frame.
                await DrainHighPriorityQueueAsync(ct).ConfigureAwait(false);
            }

            PooledVideoPacket? video = null;
            using (_videoSlotLock.EnterScope())
            {
                // At most one frame is sent per pass. A newer frame arriving meanwhile replaces
                // any frame still queued.
                if (_videoQueue.TryDequeue(out var pkt))
                {
                    video = pkt;
                }
            }

            if (video.HasValue)
            {
                var packet = video.Value;
                using (packet)
                {
                    // When the socket has closed, the using block only returns the frame to the
                    // pool.
                    if (_framedSocket.IsOpen && packet.RentedBuffer != null)
                    {
                        await _framedSocket.SendBinaryAsync(packet.RentedBuffer.AsMemory(0, packet.Length), ct).ConfigureAwait(false);
                    }
                }
            }
        }
    }

    private async Task DrainHighPriorityQueueAsync(CancellationToken ct)
    {
        while (_highPriorityQueue.Reader.TryRead(out var item))
        {
            using (item)
            {
                // On a closed socket the loop stops, and this item is still disposed by the using.
                // The rest stay in the channel until a later drain or DisposeAsync.
                if (!_framedSocket.IsOpen)
                {
                    break;
                }

                if (item.Control != null)
                {
                    await _framedSocket.SendControlAsync(item.Control, ct).ConfigureAwait(false);
                }
                else if (item.RentedBuffer != null)
                {
                    await _framedSocket.SendBinaryAsync(item.RentedBuffer.AsMemory(0, item.Length), ct).ConfigureAwait(false);
                }
            }
        }
    }
}

using System.Buffers;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// A specialized video-frame conflation buffer that enforces a strict max-1 in-flight send pump per stream,
/// keeping only the latest pending frame in a `ArrayPool<byte>.Shared` buffer to avoid stale frame buildup.
/// </summary>
internal sealed class ConflatedVideoSendPump : IAsyncDisposable
{
    /// <summary>
    /// Every queued frame is passed to this delegate, and its buffer goes back to the pool once the
    /// returned task completes, so the delegate must not hold on to the memory after that.
    /// </summary>
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> _sendFrameAsync;
    private readonly CancellationToken _pumpToken;
    private readonly Lock _sync = new();

    private byte[]? _pendingPooledBuffer;
    private int _pendingLength;
    private bool _pumpActive;
    private bool _disposed;
    private Task? _activePumpTask;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConflatedVideoSendPump"/> class.
    /// </summary>
    /// <param name="sendFrameAsync">The asynchronous delegate to transmit a frame buffer to the downstream consumer.</param>
    /// <param name="pumpToken">Cancellation token bounding the underlying pump consumer loop.</param>
    public ConflatedVideoSendPump(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sendFrameAsync, CancellationToken pumpToken = default)
    {
        ArgumentNullException.ThrowIfNull(sendFrameAsync);
        _sendFrameAsync = sendFrameAsync;
        _pumpToken = pumpToken;
    }

    /// <summary>
    /// Copies the source frame span into a pooled buffer and replaces any previously pending un-started frame.
    /// Spawns the consumer pump task if no pump is active.
    /// </summary>
    /// <param name="frameSpan">The byte span representing the frame buffer data.</param>
    /// <returns>True if the frame was accepted; false if dropped due to disposal or cancel states.</returns>
    public bool EnqueueLatestFrame(ReadOnlySpan<byte> frameSpan)
    {
        if (frameSpan.IsEmpty)
        {
            return false;
        }

        // The rented array can be longer than the frame, so the real length is kept in
        // _pendingLength. Copying before taking the lock keeps the lock held only briefly.
        byte[] pooledBuffer = ArrayPool<byte>.Shared.Rent(frameSpan.Length);
        frameSpan.CopyTo(pooledBuffer);
        byte[]? toReturn = null;

        using (_sync.EnterScope())
        {
            if (_disposed || _pumpToken.IsCancellationRequested)
            {
                // A rejected frame's rented buffer is returned here; otherwise it would leak from
                // the pool.
                ArrayPool<byte>.Shared.Return(pooledBuffer);
                return false;
            }

            // The replaced frame was never sent. Its buffer is returned after the lock is
            // released.
            toReturn = _pendingPooledBuffer;
            _pendingPooledBuffer = pooledBuffer;
            _pendingLength = frameSpan.Length;

            // At most one pump runs. _pumpActive is set and cleared under the same lock that
            // guards the pending slot, so a frame queued while the loop is exiting either gets
            // picked up by that loop or starts a new pump.
            if (!_pumpActive)
            {
                _pumpActive = true;
                _activePumpTask = Task.Run(RunPumpLoopAsync);
            }
        }

        if (toReturn is not null)
        {
            ArrayPool<byte>.Shared.Return(toReturn);
        }

        return true;
    }

    /// <summary>
    /// Background loop transmitting pending frames sequentially via the downstream delegate.
    /// </summary>
    /// <returns>A task completing when the pump goes inactive.</returns>
    private async Task RunPumpLoopAsync()
    {
        while (true)
        {
            byte[]? currentBuffer;
            int currentLength;

            using (_sync.EnterScope())
            {
                // The pending-slot check and clearing _pumpActive happen together under the lock,
                // so a frame cannot be stranded with no pump running.
                if (_disposed || _pumpToken.IsCancellationRequested || _pendingPooledBuffer is null)
                {
                    if (_pendingPooledBuffer is not null)
                    {
                        ArrayPool<byte>.Shared.Return(_pendingPooledBuffer);
                        _pendingPooledBuffer = null;
                        _pendingLength = 0;
                    }
                    _pumpActive = false;
                    break;
                }

                currentBuffer = _pendingPooledBuffer;
                currentLength = _pendingLength;
                _pendingPooledBuffer = null;
                _pendingLength = 0;
            }

            try
            {
                // Only the first currentLength bytes of the rented array belong to this frame.
                await _sendFrameAsync(currentBuffer.AsMemory(0, currentLength), _pumpToken).ConfigureAwait(false);
            }
            catch
            {
                // Stream transmission error or disconnect -> clean up quietly.
            }
            finally
            {
                // A failed send does not stop the pump; the next pending frame is still tried.
                ArrayPool<byte>.Shared.Return(currentBuffer);
            }
        }
    }

    /// <summary>
    /// Disposes the pump, waiting for any pending transmit task to rendezvous.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        byte[]? toReturn;
        Task? activeTask;

        using (_sync.EnterScope())
        {
            // Repeated calls return at once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            toReturn = _pendingPooledBuffer;
            _pendingPooledBuffer = null;
            _pendingLength = 0;
            activeTask = _activePumpTask;
        }

        if (toReturn is not null)
        {
            ArrayPool<byte>.Shared.Return(toReturn);
        }

        if (activeTask is not null)
        {
            try
            {
                // Disposal does not cancel _pumpToken. A send that is still running after one
                // second keeps going, and its buffer is returned once it ends.
                await activeTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch
            {
                // Ignore task failure or timeout on shutdown.
            }
        }
    }
}

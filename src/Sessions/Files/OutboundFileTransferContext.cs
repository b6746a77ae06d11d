/*
 * Sends a list of files to a peer as numbered binary chunks, with at most 8 chunks unacknowledged
 * at any time. StartBackgroundPump runs RunSendLoopAsync on the thread pool. The loop waits for
 * the decision delivered through OnAcceptDecision, then streams every file through one pooled
 * buffer, taking a window slot before each chunk. OnAckReceived frees slots by advancing the
 * acknowledged sequence and completing the current one-shot window signal. OnPeerCompleted,
 * CancelLocalOrRemote and DisposeAsync end the transfer from outside. The sequence counters, the
 * window signal and the progress snapshot are shared state guarded by _windowLock, and the first
 * terminal status recorded wins.
 */
using System.Buffers;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions.Files;

/// <summary>
/// Điều phối truyền tệp gửi đi (Outbound) với cơ chế sliding window (8).
/// </summary>
internal sealed class OutboundFileTransferContext : IAsyncDisposable
{
    private readonly string _sessionId;
    private readonly Guid _transferGuid;
    private readonly string _transferId;
    private readonly FileTransferDirection _direction;
    /// <summary>
    /// The list index of each file becomes its file index in the chunk header, truncated to ushort.
    /// </summary>
    private readonly IReadOnlyList<(System.IO.FileInfo File, string RelativeName)> _files;
    private readonly long _totalBytes;
    private readonly Func<ControlMessage, ValueTask> _sendControlAsync;
    private readonly Func<ReadOnlyMemory<byte>, ValueTask> _sendBinaryAsync;
    private readonly Action<FileTransferProgressSnapshot> _onProgress;
    /// <summary>
    /// Optional; InvokeCleanupOnce runs it at most once, from the loop's finally block or from
    /// DisposeAsync.
    /// </summary>
    private readonly Action? _onCleanup;

    /// <summary>
    /// Guards _lastSentChunkSeq, _lastAckedChunkSeq, _windowSignal and _latestSnapshot, which the
    /// pump and the On* callbacks touch from different threads.
    /// </summary>
    private readonly Lock _windowLock = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds true for accepted and false for rejected, and is cancelled by CancelLocalOrRemote or
    /// DisposeAsync; asynchronous continuations keep the send loop from resuming inline on the
    /// thread that sets it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _acceptedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Also released by cancel and dispose, so the loop's final 10-second wait for the peer ends
    /// early.
    /// </summary>
    private readonly TaskCompletionSource _peerCompletedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Every exit path completes it, so CompletionTask finishes on success, rejection, failure,
    /// cancellation or disposal.
    /// </summary>
    private readonly TaskCompletionSource _completedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Both counters start at 0 and the first chunk gets 1, so lastSent minus lastAcked is the
    /// number of chunks in flight.
    /// </summary>
    private uint _lastSentChunkSeq;
    private uint _lastAckedChunkSeq;
    /// <summary>
    /// Cumulative payload bytes across all files, excluding headers.
    /// </summary>
    private long _bytesSent;
    /// <summary>
    /// One-shot signal: each accepted ack completes it and installs a fresh one, so waiters must
    /// take its Task under the lock and then recheck.
    /// </summary>
    private TaskCompletionSource _windowSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private FileTransferProgressSnapshot _latestSnapshot;
    private Task? _pumpTask;
    private int _cleanupInvoked;
    private int _disposed;

    public OutboundFileTransferContext(
        string sessionId,
        Guid transferGuid,
        string transferId,
        FileTransferDirection direction,
        IReadOnlyList<(System.IO.FileInfo File, string RelativeName)> files,
        long totalBytes,
        Func<ControlMessage, ValueTask> sendControlAsync,
        Func<ReadOnlyMemory<byte>, ValueTask> sendBinaryAsync,
        Action<FileTransferProgressSnapshot> onProgress,
        Action? onCleanup = null)
    {
        _sessionId = sessionId;
        _transferGuid = transferGuid;
        _transferId = transferId;
        _direction = direction;
        _files = files;
        _totalBytes = totalBytes;
        _sendControlAsync = sendControlAsync;
        _sendBinaryAsync = sendBinaryAsync;
        _onProgress = onProgress;
        _onCleanup = onCleanup;

        // Starts as PendingAccept; an empty file list gives an empty current name and TotalFiles
        // 0.
        _latestSnapshot = new FileTransferProgressSnapshot(
            TransferId: _transferId,
            Direction: _direction,
            Status: FileTransferStatus.PendingAccept,
            CurrentFileName: _files.Count > 0 ? _files[0].RelativeName : string.Empty,
            CurrentFileIndex: 0,
            TotalFiles: _files.Count,
            BytesTransferred: 0,
            TotalBytes: _totalBytes,
            SpeedBytesPerSecond: 0,
            SavedDirectoryPath: null,
            ErrorMessage: null);
    }

    public string TransferId => _transferId;
    public Guid TransferGuid => _transferGuid;
    public Task CompletionTask => _completedTcs.Task;
    public FileTransferProgressSnapshot LatestSnapshot
    {
        get
        {
            using (_windowLock.EnterScope())
            {
                return _latestSnapshot;
            }
        }
    }

    /// <summary>
    /// Publishes the pending snapshot first. With the flag set, the loop waits at most 150 ms for a
    /// decision and then sends anyway; otherwise it waits up to 30 seconds for an explicit accept.
    /// </summary>
    public void StartBackgroundPump(bool autoProceedIfNoAcceptWithin150Ms)
    {
        PublishProgress(_latestSnapshot);
        _pumpTask = Task.Run(() => RunSendLoopAsync(autoProceedIfNoAcceptWithin150Ms, _cts.Token));
    }

    /// <summary>
    /// Rejection records Failed before cancelling the token, so the loop's cancellation handler
    /// sees a terminal status and does not overwrite it with Cancelled.
    /// </summary>
    public void OnAcceptDecision(bool accepted, string? message)
    {
        if (!accepted)
        {
            _acceptedTcs.TrySetResult(false);
            UpdateTerminalState(FileTransferStatus.Failed, errorMessage: string.IsNullOrWhiteSpace(message) ? "Đối tác từ chối nhận tệp." : message);
            _cts.Cancel();
        }
        else
        {
            _acceptedTcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Acks are cumulative, and stale, duplicate or too-large values are ignored. Example: lastSent
    /// 8, lastAcked 3, ack 6 sets lastAcked to 6 and leaves 2 in flight. The old signal is
    /// completed after the lock is released.
    /// </summary>
    public void OnAckReceived(uint ackedChunkSeq)
    {
        TaskCompletionSource? signalToReset = null;
        using (_windowLock.EnterScope())
        {
            if (ackedChunkSeq > _lastAckedChunkSeq && ackedChunkSeq <= _lastSentChunkSeq)
            {
                _lastAckedChunkSeq = ackedChunkSeq;
                signalToReset = _windowSignal;
                _windowSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        signalToReset?.TrySetResult();
    }

    /// <summary>
    /// The status is recorded before waking waiters. The current window signal is completed but not
    /// replaced, so a later window wait finds it done, sees the terminal status and throws
    /// OperationCanceledException.
    /// </summary>
    public void OnPeerCompleted(bool success, string? savedDirectoryPath, string? errorMessage)
    {
        if (success)
        {
            UpdateTerminalState(FileTransferStatus.Completed, savedDirectoryPath: savedDirectoryPath);
        }
        else
        {
            UpdateTerminalState(FileTransferStatus.Failed, errorMessage: errorMessage ?? "Truyền tệp thất bại ở máy nhận.");
        }
        
        TaskCompletionSource signal;
        using (_windowLock.EnterScope())
        {
            signal = _windowSignal;
        }
        signal.TrySetResult();
        _peerCompletedSignal.TrySetResult();
        _completedTcs.TrySetResult();
    }

    /// <summary>
    /// Keeps an earlier terminal status if there is one, unblocks every wait the loop may be in,
    /// and cancels the token.
    /// </summary>
    public void CancelLocalOrRemote(string? reason)
    {
        UpdateTerminalState(FileTransferStatus.Cancelled, errorMessage: reason ?? "Đã hủy truyền tệp.");
        _acceptedTcs.TrySetCanceled();
        _peerCompletedSignal.TrySetResult();
        _cts.Cancel();
        _completedTcs.TrySetResult();
    }

    private async Task RunSendLoopAsync(bool autoProceedIfNoAcceptWithin150Ms, CancellationToken ct)
    {
        byte[]? chunkBuffer = null;
        try
        {
            // Chờ accept
            if (autoProceedIfNoAcceptWithin150Ms)
            {
                // If no decision arrives in 150 ms, the delay wins and sending starts without
                // acceptance. An acceptance also proceeds, and only a rejection returns early.
                var winTask = await Task.WhenAny(_acceptedTcs.Task, Task.Delay(150, ct)).ConfigureAwait(false);
                if (winTask == _acceptedTcs.Task)
                {
                    if (!await _acceptedTcs.Task.ConfigureAwait(false))
                    {
                        _completedTcs.TrySetResult();
                        return;
                    }
                }
            }
            else
            {
                // Waiting 30 seconds with no decision throws TimeoutException, which is handled as
                // Failed and reported to the peer. A cancelled accept surfaces as an
                // OperationCanceledException.
                var accepted = await _acceptedTcs.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                if (!accepted)
                {
                    _completedTcs.TrySetResult();
                    return;
                }
            }

            var startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // The buffer holds the header at the front and up to 65536 payload bytes after it; the
            // pool may return a larger array.
            chunkBuffer = ArrayPool<byte>.Shared.Rent(65536 + BinaryPacketSerializer.FileChunkHeaderSize);

            for (var i = 0; i < _files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (fileInfo, relPath) = _files[i];
                var isLastFile = (i == _files.Count - 1);

                // The file is opened for asynchronous sequential reading, and the share flags let
                // other processes write or delete it while it is read.
                FileStream? fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                try
                {
                    var remaining = fs.Length;
                    // An empty file is still sent as one header-only chunk flagged Data, which
                    // uses a sequence number and a window slot so the receiver learns that the
                    // file exists and has ended.
                    if (remaining == 0)
                    {
                        await fs.DisposeAsync().ConfigureAwait(false);
                        fs = null;
                        await WaitForSlidingWindowSlotAsync(ct).ConfigureAwait(false);

                        uint emptySeq = NextChunkSeq();
                        var emptyFlags = FileChunkFlags.Data | (isLastFile ? FileChunkFlags.IsLastFile : FileChunkFlags.None);
                        var emptyHeader = new FileChunkHeader(_transferGuid, (ushort)i, emptySeq, emptyFlags);
                        // Writes the header and the empty payload and returns the total byte count
                        // to send.
                        var written = BinaryPacketSerializer.WriteFileChunk(chunkBuffer, ref emptyHeader, ReadOnlySpan<byte>.Empty);
                        await _sendBinaryAsync(chunkBuffer.AsMemory(0, written)).ConfigureAwait(false);

                        ReportInProgress(relPath, i, startTimestamp);
                        continue;
                    }

                    // Repeats until the chunk that ends this file has been sent, which disposes fs
                    // and sets it to null.
                    while (fs != null)
                    {
                        ct.ThrowIfCancellationRequested();
                        await WaitForSlidingWindowSlotAsync(ct).ConfigureAwait(false);

                        // Reads straight into the space after the header, so the header can be
                        // written in front without copying the payload.
                        var bytesRead = await fs.ReadAsync(chunkBuffer.AsMemory(BinaryPacketSerializer.FileChunkHeaderSize, 65536), ct).ConfigureAwait(false);
                        var reachedEnd = bytesRead == 0 || fs.Position >= fs.Length;
                        if (bytesRead == 0 && _bytesSent > 0 && remaining <= 0)
                            break;

                        remaining -= bytesRead;
                        _bytesSent += bytesRead;

                        var flags = FileChunkFlags.None;
                        // Only a file's final chunk carries Data. Example with full reads: a
                        // 150,000-byte file goes out as 65536, 65536 and 18928 bytes, and only the
                        // third chunk is flagged, plus IsLastFile if it is the last file.
                        if (reachedEnd || remaining <= 0)
                        {
                            flags |= FileChunkFlags.Data;
                            if (isLastFile)
                                flags |= FileChunkFlags.IsLastFile;

                            // Disposing here and clearing fs ends the while loop and stops the
                            // finally block from disposing twice.
                            await fs.DisposeAsync().ConfigureAwait(false);
                            fs = null;
                        }

                        // The sequence number is taken only after a window slot was granted,
                        // keeping in-flight chunks at 8 or fewer.
                        uint currentSeq = NextChunkSeq();
                        var header = new FileChunkHeader(_transferGuid, (ushort)i, currentSeq, flags);
                        BinaryPacketSerializer.WriteFileChunkHeader(chunkBuffer.AsSpan(0, BinaryPacketSerializer.FileChunkHeaderSize), ref header);
                        
                        int totalChunkSize = BinaryPacketSerializer.FileChunkHeaderSize + bytesRead;
                        await _sendBinaryAsync(chunkBuffer.AsMemory(0, totalChunkSize)).ConfigureAwait(false);

                        ReportInProgress(relPath, i, startTimestamp);

                        // The final chunk of the file has been sent, so the loop moves to the next
                        // file.
                        if ((flags & FileChunkFlags.Data) != 0)
                            break;
                    }
                }
                finally
                {
                    if (fs != null)
                        await fs.DisposeAsync().ConfigureAwait(false);
                }
            }

            // After the last chunk, the loop waits for all acks and then up to 10 seconds for the
            // peer's report. If the report never arrives, the transfer is marked Completed
            // locally.
            await WaitForAllChunksAckedAsync(ct).ConfigureAwait(false);
            await Task.WhenAny(_peerCompletedSignal.Task, Task.Delay(TimeSpan.FromSeconds(10), ct)).ConfigureAwait(false);
            if (LatestSnapshot.Status is FileTransferStatus.InProgress or FileTransferStatus.PendingAccept)
            {
                UpdateTerminalState(FileTransferStatus.Completed);
            }
            _completedTcs.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // Only a non-terminal status becomes Cancelled, so Failed from a rejection or
            // Completed from the peer stays.
            if (LatestSnapshot.Status is FileTransferStatus.InProgress or FileTransferStatus.PendingAccept)
            {
                UpdateTerminalState(FileTransferStatus.Cancelled, errorMessage: "Đã hủy truyền tệp.");
            }
            _completedTcs.TrySetResult();
        }
        catch (Exception ex)
        {
            // Other errors mark the transfer Failed and try to tell the peer with a cancel
            // message; a failure of that send is ignored.
            UpdateTerminalState(FileTransferStatus.Failed, errorMessage: ex.Message);
            try
            {
                await _sendControlAsync(new FileTransferCancelMessage(_sessionId, _transferId, ex.Message)).ConfigureAwait(false);
            }
            catch { }
            _completedTcs.TrySetResult();
        }
        finally
        {
            if (chunkBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(chunkBuffer);
            }
            InvokeCleanupOnce();
        }
    }

    /// <summary>
    /// Pre-increments under the lock, so numbering starts at 1 and each chunk gets a unique value.
    /// </summary>
    private uint NextChunkSeq()
    {
        using (_windowLock.EnterScope())
        {
            return ++_lastSentChunkSeq;
        }
    }

    private async Task WaitForSlidingWindowSlotAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            Task signal;
            using (_windowLock.EnterScope())
            {
                // In-flight count is lastSent minus lastAcked. Example: lastSent 10, lastAcked 2
                // gives 8, so the loop waits; lastAcked 3 gives 7 and returns.
                if ((int)(_lastSentChunkSeq - _lastAckedChunkSeq) < 8)
                    return;

                // A full window after the peer's completion report never frees: the transfer is
                // over, and the completed signal left in place would only spin this loop.
                if (_latestSnapshot.Status is FileTransferStatus.Completed or FileTransferStatus.Failed or FileTransferStatus.Cancelled)
                    throw new OperationCanceledException();

                // The task is taken under the lock, so an ack arriving after the lock is released
                // still completes this very task and the wakeup is not lost.
                signal = _windowSignal.Task;
            }

            // Chờ tín hiệu giải phóng window
            var winTask = await Task.WhenAny(signal, Task.Delay(TimeSpan.FromSeconds(15), ct)).ConfigureAwait(false);
            if (winTask != signal)
                throw new TimeoutException("Hết thời gian chờ xác nhận gói dữ liệu tệp (FileChunkAck).");
        }
    }

    /// <summary>
    /// Returns once every sent chunk is acked, the status is terminal, or completion was signalled
    /// elsewhere. Each ack wakes it to recheck, and 15 seconds without progress throws.
    /// </summary>
    private async Task WaitForAllChunksAckedAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            Task signalTask;
            using (_windowLock.EnterScope())
            {
                if (_lastAckedChunkSeq >= _lastSentChunkSeq || _latestSnapshot.Status is FileTransferStatus.Completed or FileTransferStatus.Failed or FileTransferStatus.Cancelled)
                {
                    return;
                }
                signalTask = _windowSignal.Task;
            }

            var winTask = await Task.WhenAny(signalTask, _completedTcs.Task, Task.Delay(TimeSpan.FromSeconds(15), ct)).ConfigureAwait(false);
            if (winTask == _completedTcs.Task)
            {
                return;
            }
            if (winTask != signalTask)
            {
                throw new TimeoutException("Hết thời gian chờ hoàn tất xác nhận tệp.");
            }
        }
    }

    private void ReportInProgress(string currentFileName, int fileIndex, long startTimestamp)
    {
        // Average speed since sending began; the 1 ms floor avoids dividing by zero. Example:
        // 1,048,576 bytes after 2 seconds gives 524,288 bytes per second.
        var elapsedSec = Math.Max(0.001, System.Diagnostics.Stopwatch.GetElapsedTime(startTimestamp).TotalSeconds);
        var speed = _bytesSent / elapsedSec;

        FileTransferProgressSnapshot? snapshot = null;
        using (_windowLock.EnterScope())
        {
            // A progress report after a terminal status is dropped, so it cannot turn a finished
            // transfer back to InProgress.
            if (_latestSnapshot.Status is FileTransferStatus.Completed or FileTransferStatus.Failed or FileTransferStatus.Cancelled)
                return;

            _latestSnapshot = new FileTransferProgressSnapshot(
                TransferId: _transferId,
                Direction: _direction,
                Status: FileTransferStatus.InProgress,
                CurrentFileName: currentFileName,
                CurrentFileIndex: fileIndex,
                TotalFiles: _files.Count,
                BytesTransferred: _bytesSent,
                TotalBytes: _totalBytes,
                SpeedBytesPerSecond: speed,
                SavedDirectoryPath: null,
                ErrorMessage: null);
            snapshot = _latestSnapshot;
        }
        // Published outside the lock, so the callback cannot block the ack path.
        PublishProgress(snapshot);
    }

    /// <summary>
    /// The first terminal status wins. Completed may still gain a saved directory once: if the loop
    /// marks Completed after its 10-second wait, a later success report adds only the path and
    /// republishes. Completed also forces BytesTransferred to the total.
    /// </summary>
    private void UpdateTerminalState(FileTransferStatus status, string? savedDirectoryPath = null, string? errorMessage = null)
    {
        FileTransferProgressSnapshot? snapshot = null;
        using (_windowLock.EnterScope())
        {
            if (_latestSnapshot.Status == FileTransferStatus.Completed && status == FileTransferStatus.Completed)
            {
                if (savedDirectoryPath != null && _latestSnapshot.SavedDirectoryPath == null)
                {
                    _latestSnapshot = _latestSnapshot with { SavedDirectoryPath = savedDirectoryPath };
                    snapshot = _latestSnapshot;
                }
            }
            else if (_latestSnapshot.Status is not (FileTransferStatus.Completed or FileTransferStatus.Failed or FileTransferStatus.Cancelled))
            {
                _latestSnapshot = _latestSnapshot with
                {
                    Status = status,
                    BytesTransferred = status == FileTransferStatus.Completed ? _totalBytes : _latestSnapshot.BytesTransferred,
                    SavedDirectoryPath = savedDirectoryPath ?? _latestSnapshot.SavedDirectoryPath,
                    ErrorMessage = errorMessage
                };
                snapshot = _latestSnapshot;
            }
        }
        
        if (snapshot != null)
        {
            PublishProgress(snapshot);
        }
    }

    /// <summary>
    /// Runs on whichever thread caused the update: the pump or the caller of an On* method.
    /// </summary>
    private void PublishProgress(FileTransferProgressSnapshot snapshot)
    {
        try
        {
            _onProgress(snapshot);
        }
        catch
        {
            // Swallow progress errors to prevent disrupting send loop
        }
    }

    /// <summary>
    /// Idempotent through the exchange. It releases every wait, gives the loop 2 seconds to finish
    /// while ignoring its timeout or errors, then disposes the token source and runs cleanup if the
    /// loop has not already.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        await _cts.CancelAsync().ConfigureAwait(false);
        _acceptedTcs.TrySetCanceled();
        _peerCompletedSignal.TrySetResult();
        _completedTcs.TrySetResult();
        
        if (_pumpTask != null && !_pumpTask.IsCompleted)
        {
            try
            {
                await _pumpTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch { }
        }
        
        _cts.Dispose();
        InvokeCleanupOnce();
    }

    /// <summary>
    /// The loop's finally block and DisposeAsync both call this, and the exchange lets only the
    /// first call run the callback; its exceptions are ignored.
    /// </summary>
    private void InvokeCleanupOnce()
    {
        if (Interlocked.Exchange(ref _cleanupInvoked, 1) == 0)
        {
            if (_onCleanup != null)
            {
                try
                {
                    _onCleanup();
                }
                catch { }
            }
        }
    }
}

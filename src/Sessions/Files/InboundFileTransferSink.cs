/*
 * Receives one inbound transfer as a strict sequence of numbered chunks. Each expected file is
 * written to a hidden part file in the target directory and committed under its final name when
 * its end chunk arrives. ProcessChunkAsync drives the whole flow under a single-slot semaphore: it
 * validates order and index, writes, acknowledges, and after the last commit may expand archives,
 * run a post-commit hook and send a completion message. Failure or cancellation closes the sink,
 * deletes the open part file, publishes a terminal snapshot and completes CompletionTask, after
 * which chunks are ignored.
 */
using System.Diagnostics;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions.Files;

/// <summary>
/// One announced file: the name used for part and final paths, its exact byte length, and whether
/// it is an archive to expand after commit.
/// </summary>
internal readonly record struct InboundExpectedFileItem(
    string SafeName,
    long ExpectedBytes,
    bool IsDirectoryArchive = false);

/// <summary>
/// Holds per-transfer state; all mutable fields below are only touched while _writeLock is held.
/// </summary>
internal sealed class InboundFileTransferSink : IAsyncDisposable
{
    private readonly string _sessionId;
    private readonly Guid _transferGuid;
    private readonly string _transferId;
    private readonly FileTransferDirection _direction;
    private readonly string _targetDirectory;
    private readonly IReadOnlyList<InboundExpectedFileItem> _expectedFiles;
    private readonly long _totalBytes;
    private readonly Func<ControlMessage, ValueTask> _sendControlAsync;
    private readonly Func<ReadOnlyMemory<byte>, ValueTask> _sendBinaryAsync;
    private readonly Action<FileTransferProgressSnapshot> _onProgress;
    private readonly bool _extractDirectoryArchives;
    private readonly bool _reportStagedClipboardPaths;
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task>? _onPostCommitHookAsync;

    /// <summary>
    /// Serializes ProcessChunkAsync and CancelAndCleanupAsync; methods ending in Locked assume the
    /// caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of CompletionTask from running inline while
    /// the lock is still held.
    /// </summary>
    private readonly TaskCompletionSource _completedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long _startTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// One slot per expected file, set to the committed path when that file ends; empty slots are
    /// skipped in the final pass.
    /// </summary>
    private readonly string?[] _committedRawPaths;

    private FileStream? _currentPartStream;
    private string? _currentPartPath;
    /// <summary>
    /// -1 means no file is open, so the next chunk opens a part file for its FileIndex.
    /// </summary>
    private int _activeFileIndex = -1;
    private long _currentFileBytesWritten;
    /// <summary>
    /// Sequence numbers start at 1 and must rise by exactly one per accepted chunk.
    /// </summary>
    private uint _expectedNextChunkSeq = 1;
    private long _totalBytesReceived;
    private int _completedFileCount;
    private IReadOnlyList<string> _finalCommittedPaths = Array.Empty<string>();
    private FileTransferProgressSnapshot _latestSnapshot;
    private bool _closed;
    /// <summary>
    /// Int so Interlocked.Exchange can make DisposeAsync run its cleanup once.
    /// </summary>
    private int _disposed;

    public InboundFileTransferSink(
        string sessionId,
        Guid transferGuid,
        string transferId,
        FileTransferDirection direction,
        string targetDirectory,
        IReadOnlyList<InboundExpectedFileItem> expectedFiles,
        long totalBytes,
        Func<ControlMessage, ValueTask> sendControlAsync,
        Func<ReadOnlyMemory<byte>, ValueTask> sendBinaryAsync,
        Action<FileTransferProgressSnapshot> onProgress,
        bool extractDirectoryArchives = false,
        bool reportStagedClipboardPaths = false,
        Func<IReadOnlyList<string>, CancellationToken, Task>? onPostCommitHookAsync = null)
    {
        _sessionId = sessionId;
        _transferGuid = transferGuid;
        _transferId = transferId;
        _direction = direction;
        _targetDirectory = targetDirectory;
        _expectedFiles = expectedFiles;
        _totalBytes = totalBytes;
        _sendControlAsync = sendControlAsync;
        _sendBinaryAsync = sendBinaryAsync;
        _onProgress = onProgress;
        _extractDirectoryArchives = extractDirectoryArchives;
        _reportStagedClipboardPaths = reportStagedClipboardPaths;
        _onPostCommitHookAsync = onPostCommitHookAsync;
        _committedRawPaths = new string?[_expectedFiles.Count];

        // The first snapshot names the first file, or an empty name when no files are expected,
        // with zero bytes and speed.
        _latestSnapshot = new FileTransferProgressSnapshot(
            _transferId,
            _direction,
            FileTransferStatus.InProgress,
            _expectedFiles.Count > 0 ? _expectedFiles[0].SafeName : string.Empty,
            0,
            _expectedFiles.Count,
            0,
            _totalBytes,
            0,
            _targetDirectory);

        PublishProgress(_latestSnapshot);
    }

    public string TransferId => _transferId;
    public Guid TransferGuid => _transferGuid;
    public string TargetDirectory => _targetDirectory;
    public Task CompletionTask => _completedTcs.Task;
    public IReadOnlyList<string> FinalCommittedPaths => _finalCommittedPaths;
    public FileTransferProgressSnapshot LatestSnapshot => _latestSnapshot;

    /// <summary>
    /// Nhận một gói FileChunkHeader + payload.
    /// Thực hiện xác minh thứ tự chunk tuần tự và tách tệp đa tệp.
    /// </summary>
    public async Task ProcessChunkAsync(FileChunkHeader header, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_closed)
                return;

            // Any gap or repeat fails the whole transfer; receiving 4 while 3 is expected aborts
            // instead of waiting for 3.
            if (header.ChunkSeq != _expectedNextChunkSeq)
            {
                await FailAndCleanupLockedAsync(
                    $"Sai thứ tự gói tệp (nhận {header.ChunkSeq}, kỳ vọng {_expectedNextChunkSeq}).").ConfigureAwait(false);
                return;
            }

            // The index is range-checked before it is used on _expectedFiles and _committedRawPaths.
            if (header.FileIndex >= _expectedFiles.Count)
            {
                await FailAndCleanupLockedAsync($"Chỉ số tệp không hợp lệ ({header.FileIndex}).").ConfigureAwait(false);
                return;
            }

            // Advanced only after the sequence and index checks pass.
            _expectedNextChunkSeq++;

            var (safeName, expectedBytes, _) = _expectedFiles[header.FileIndex];

            // A different index arriving while a part stream is still open means the previous file
            // never got its end chunk.
            if (_activeFileIndex != header.FileIndex)
            {
                if (_currentPartStream is not null)
                {
                    await FailAndCleanupLockedAsync("Chuyển sang tệp mới khi tệp trước chưa kết thúc (thiếu cờ EndOfFile).").ConfigureAwait(false);
                    return;
                }

                FilePathSafetyValidator.EnsureSafeWriteDirectory(_targetDirectory);
                
                string guidHex = _transferGuid.ToString("N");
                // For safe name "a.txt" and index 2 this gives ".a.txt.<32 hex digits>.2.part";
                // the guid and index keep part files of different transfers and files apart.
                string partFileName = $".{safeName}.{guidHex}.{header.FileIndex}.part";
                _currentPartPath = Path.Combine(_targetDirectory, partFileName);

                // FileMode.Create truncates a leftover file of the same name, and FileShare.None
                // blocks other openers while writing.
                _currentPartStream = new FileStream(
                    _currentPartPath!,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    65536,
                    FileOptions.Asynchronous);

                _activeFileIndex = header.FileIndex;
                _currentFileBytesWritten = 0;
            }

            if (!payload.IsEmpty)
            {
                // Rejects data beyond the announced size before writing: expected 100, written 80,
                // payload 30 gives 110 > 100 and fails. An empty payload skips the check and write
                // but is still acknowledged.
                if (_currentFileBytesWritten + payload.Length > expectedBytes)
                {
                    await FailAndCleanupLockedAsync(
                        $"Kích thước dữ liệu tệp '{safeName}' vượt quá kích thước khai báo.").ConfigureAwait(false);
                    return;
                }

                await _currentPartStream!.WriteAsync(payload, ct).ConfigureAwait(false);
                _currentFileBytesWritten += payload.Length;
                _totalBytesReceived += payload.Length;
            }

            // Gửi ACK
            var ack = new FileChunkAckPacket(_transferGuid, header.ChunkSeq);
            var ackBuffer = new byte[BinaryPacketSerializer.FileChunkAckSize];
            BinaryPacketSerializer.WriteFileChunkAck(ackBuffer, ref ack);
            // The ack goes out before the end-of-file size check, so an acknowledged chunk can
            // still fail the transfer below.
            await _sendBinaryAsync(ackBuffer).ConfigureAwait(false);

            // A chunk whose flags include FileChunkFlags.Data is treated as the end of the current
            // file.
            bool isFileEnd = (header.Flags & FileChunkFlags.Data) != 0;

            if (isFileEnd)
            {
                // Catches short files, for example an end chunk arriving after 80 of 100 bytes.
                if (_currentFileBytesWritten != expectedBytes)
                {
                    await FailAndCleanupLockedAsync(
                        $"Kích thước tệp '{safeName}' không khớp ({_currentFileBytesWritten}/{expectedBytes} byte).").ConfigureAwait(false);
                    return;
                }

                // Flushed and disposed before commit so the part file is complete and no longer
                // held open when moved.
                await _currentPartStream!.FlushAsync(ct).ConfigureAwait(false);
                await _currentPartStream!.DisposeAsync().ConfigureAwait(false);
                _currentPartStream = null;

                var localPartPath = _currentPartPath!;
                _currentPartPath = null;

                // The path the helper returns is the one recorded and later reported, not
                // necessarily the plain safe name.
                var committedRawPath = FilePathSafetyValidator.CommitPartFileWithCollisionSuffix(
                    localPartPath, _targetDirectory, safeName);

                _committedRawPaths[header.FileIndex] = committedRawPath;
                _completedFileCount++;
                // Reset so the next chunk, even one with the same index, opens a fresh part file.
                _activeFileIndex = -1;
            }

            bool isLastChunk = (header.Flags & FileChunkFlags.IsLastFile) != 0;
            // Elapsed time is clamped to 1 ms to avoid dividing by zero: 5,000 bytes after 0.2 ms
            // gives 5,000,000 bytes per second.
            double elapsedSeconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_startTimestamp).TotalSeconds);
            double speed = _totalBytesReceived / elapsedSeconds;

            // && binds tighter than ||, so the transfer finishes on a chunk that is both last and
            // end-of-file, or once every expected file is committed even without the last flag.
            if (isLastChunk && isFileEnd || _completedFileCount >= _expectedFiles.Count)
            {
                // Reached when the last-file flag comes before all files were committed.
                if (_completedFileCount < _expectedFiles.Count)
                {
                    await FailAndCleanupLockedAsync("Luồng truyền tệp kết thúc sớm trước khi nhận đủ danh sách tệp.").ConfigureAwait(false);
                    return;
                }

                var extractedPaths = new List<string>(_expectedFiles.Count);
                try
                {
                    for (int i = 0; i < _expectedFiles.Count; i++)
                    {
                        var rawCommittedPath = _committedRawPaths[i];
                        if (string.IsNullOrEmpty(rawCommittedPath))
                            continue;

                        // Archives are expanded only when both the sink option and the item flag
                        // are set, and their extracted paths take the archive's place in the list.
                        if (_extractDirectoryArchives && _expectedFiles[i].IsDirectoryArchive)
                        {
                            extractedPaths.AddRange(FilePathSafetyValidator.ExtractDirectoryArchiveSafely(
                                rawCommittedPath,
                                _targetDirectory));
                        }
                        else
                        {
                            extractedPaths.Add(rawCommittedPath);
                        }
                    }

                    _finalCommittedPaths = extractedPaths;

                    // Exceptions from the hook, like extraction errors, are caught below and turn
                    // the transfer into a failure.
                    if (_onPostCommitHookAsync is not null)
                        await _onPostCommitHookAsync(extractedPaths, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await FailAndCleanupLockedAsync($"Không thể giải nén hoặc xử lý tệp nhận được: {ex.Message}").ConfigureAwait(false);
                    return;
                }

                // Closed before the notice so later chunks are ignored; an exception from the send
                // reaches the caller after the lock is released.
                _closed = true;
                _latestSnapshot = new FileTransferProgressSnapshot(
                    _transferId,
                    _direction,
                    FileTransferStatus.Completed,
                    safeName,
                    header.FileIndex,
                    _expectedFiles.Count,
                    _totalBytesReceived,
                    _totalBytes,
                    speed,
                    _targetDirectory);
                
                PublishProgress(_latestSnapshot);

                // Signalled before the notice: the sink is already closed, so a failed send must not
                // leave it unsignalled. TrySetResult tolerates completion already having been signalled.
                _completedTcs.TrySetResult();

                await _sendControlAsync(new FileTransferCompleteMessage(
                    _sessionId,
                    _transferId,
                    true,
                    _targetDirectory,
                    ErrorMessage: null,
                    StagedCustomClipboardPaths: _reportStagedClipboardPaths ? extractedPaths : null)).ConfigureAwait(false);
            }
            else
            {
                // Chunks that do not finish the transfer publish an in-progress snapshot with
                // running totals.
                _latestSnapshot = new FileTransferProgressSnapshot(
                    _transferId,
                    _direction,
                    FileTransferStatus.InProgress,
                    safeName,
                    header.FileIndex,
                    _expectedFiles.Count,
                    _totalBytesReceived,
                    _totalBytes,
                    speed,
                    _targetDirectory);
                
                PublishProgress(_latestSnapshot);
            }
        }
        finally
        {
            // Released on every path, including early returns and exceptions from writes or sends.
            _writeLock.Release();
        }
    }

    public async Task CancelAndCleanupAsync(string? reason)
    {
        // No token is passed, so a cancel always waits for any chunk in flight to finish rather
        // than being skipped.
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // After completion, failure or an earlier cancel this returns with no new snapshot.
            if (_closed)
                return;

            _closed = true;
            await CloseAndDeletePartFileLockedAsync().ConfigureAwait(false);

            // Keeps the last progress figures and changes only status and message; a null reason
            // gets a default message.
            _latestSnapshot = _latestSnapshot with
            {
                Status = FileTransferStatus.Cancelled,
                ErrorMessage = reason ?? "Đã hủy nhận tệp."
            };
            PublishProgress(_latestSnapshot);

            _completedTcs.TrySetResult();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _writeLock. The failure notice is best-effort: a send error is swallowed so
    /// CompletionTask is still completed.
    /// </summary>
    private async Task FailAndCleanupLockedAsync(string error)
    {
        _closed = true;
        await CloseAndDeletePartFileLockedAsync().ConfigureAwait(false);

        _latestSnapshot = _latestSnapshot with
        {
            Status = FileTransferStatus.Failed,
            ErrorMessage = error
        };
        PublishProgress(_latestSnapshot);

        try
        {
            await _sendControlAsync(new FileTransferCompleteMessage(
                _sessionId,
                _transferId,
                false,
                null,
                error)).ConfigureAwait(false);
        }
        catch
        {
        }

        _completedTcs.TrySetResult();
    }

    /// <summary>
    /// Caller must hold _writeLock. Only the currently open part file is removed; files already
    /// committed stay in place. Errors are swallowed and both fields are cleared regardless.
    /// </summary>
    private async Task CloseAndDeletePartFileLockedAsync()
    {
        if (_currentPartStream is not null)
        {
            try
            {
                await _currentPartStream.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                _currentPartStream = null;
            }
        }

        if (!string.IsNullOrEmpty(_currentPartPath))
        {
            try
            {
                if (File.Exists(_currentPartPath))
                    File.Delete(_currentPartPath);
            }
            catch
            {
            }
            finally
            {
                _currentPartPath = null;
            }
        }
    }

    /// <summary>
    /// Listener exceptions are swallowed so a throwing callback cannot interrupt chunk handling or
    /// leave the lock held.
    /// </summary>
    private void PublishProgress(FileTransferProgressSnapshot snapshot)
    {
        try
        {
            _onProgress(snapshot);
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; repeated or concurrent disposals return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        await CancelAndCleanupAsync("Phiên làm việc kết thúc.").ConfigureAwait(false);
        // Disposed only after the cancel path has released it.
        _writeLock.Dispose();
    }
}

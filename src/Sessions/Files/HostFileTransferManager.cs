/*
 * Routes file-transfer control messages and binary chunk packets for one remote session to
 * per-transfer objects, which it keeps in two concurrent maps keyed by transfer GUID. Uploads from
 * the viewer become inbound sinks, while download requests and clipboard pulls become outbound
 * contexts. Control messages enter through TryHandleControlMessageAsync and chunk or ack packets
 * through TryHandleBinaryPacketAsync, and both return false for anything they do not handle so the
 * caller can route it elsewhere. Each transfer is registered before its accept or offer reply is
 * sent, and is removed and disposed once it finishes, is rejected or is canceled. Progress from
 * every transfer flows through OnTransferProgress into a history map and the
 * TransferProgressChanged event.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using static RemoteDesk.App.Sessions.Files.FilePathSafetyValidator;

namespace RemoteDesk.App.Sessions.Files;

/// <summary>
/// Core object that fully manages a remote file transfer session (Manages multiple transfers / 1-on-1 Peer pairings simultaneously).
/// Associated closely with RemoteSessionHost's binary/message loop to serve requests and transfer files without blocking the main loop.
/// </summary>
public sealed class HostFileTransferManager : IAsyncDisposable
{
    /// <summary>Giới hạn dung lượng tối đa khi đóng gói nhanh tệp Clipboard của máy tính Host (512 MB) để trải nghiệm Ctrl+V trên máy tính Viewer luôn mượt mà, tức thì.</summary>
    public const long MaxClipboardPullBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Session id stamped on every control message this manager builds.
    /// </summary>
    private readonly string _sessionId;
    private readonly Func<ControlMessage, ValueTask> _sendControlAsync;
    private readonly Func<ReadOnlyMemory<byte>, ValueTask> _sendBinaryAsync;
    /// <summary>
    /// Invoked afresh on each use, both to resolve the default upload folder and to give directory
    /// listings the current user's profile path.
    /// </summary>
    private readonly Func<string>? _resolveInteractiveUserProfilePath;
    /// <summary>
    /// When non-blank, this wins over the profile-based downloads folder in DefaultUploadDirectory.
    /// </summary>
    private readonly string? _defaultUploadDirectoryOverride;
    /// <summary>
    /// Called after a clipboard-staged upload is finalized; the bool argument carries the offer's
    /// AutoPasteAfterStage flag.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, bool, CancellationToken, Task>? _onClipboardStageCompletedAsync;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync; written with Interlocked.Exchange and read with
    /// Volatile.Read so both handlers see disposal from any thread.
    /// </summary>
    private int _disposed;

    private readonly ConcurrentDictionary<Guid, InboundFileTransferSink> _inboundTransfers = new();
    private readonly ConcurrentDictionary<Guid, OutboundFileTransferContext> _outboundTransfers = new();
    /// <summary>
    /// Keyed by the snapshot's string transfer id, ignoring case, so the same GUID text in
    /// different letter case updates a single entry; nothing in this class removes entries, so
    /// finished transfers stay listed.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileTransferProgressSnapshot> _history = new(StringComparer.OrdinalIgnoreCase);

    public HostFileTransferManager(
        string sessionId,
        Func<ControlMessage, ValueTask> sendControlAsync,
        Func<ReadOnlyMemory<byte>, ValueTask> sendBinaryAsync,
        Func<string>? resolveInteractiveUserProfilePath = null,
        string? defaultUploadDirectoryOverride = null,
        Func<IReadOnlyList<string>, bool, CancellationToken, Task>? onClipboardStageCompletedAsync = null)
    {
        // Only the session id and both send delegates are required; the resolver, override and
        // clipboard hook may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(sendControlAsync);
        ArgumentNullException.ThrowIfNull(sendBinaryAsync);

        _sessionId = sessionId;
        _sendControlAsync = sendControlAsync;
        _sendBinaryAsync = sendBinaryAsync;
        _resolveInteractiveUserProfilePath = resolveInteractiveUserProfilePath;
        _defaultUploadDirectoryOverride = defaultUploadDirectoryOverride;
        _onClipboardStageCompletedAsync = onClipboardStageCompletedAsync;
    }

    /// <summary>
    /// Raised from OnTransferProgress on whichever thread the transfer object reports progress.
    /// </summary>
    public event EventHandler<FileTransferProgressSnapshot>? TransferProgressChanged;

    /// <summary>
    /// Recomputed on every read, so the resolver runs again each time no override is set.
    /// </summary>
    public string DefaultUploadDirectory
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_defaultUploadDirectoryOverride))
            {
                return _defaultUploadDirectoryOverride!;
            }
            return FilePathSafetyValidator.ResolveDefaultRemoteDeskDownloadsDirectory(_resolveInteractiveUserProfilePath?.Invoke());
        }
    }

    /// <summary>
    /// Returns a copied array, so later progress updates do not change what the caller holds.
    /// </summary>
    public IReadOnlyList<FileTransferProgressSnapshot> GetTransfersSnapshot() => _history.Values.ToArray();

    public async Task<bool> TryHandleControlMessageAsync(ControlMessage message, CancellationToken ct = default)
    {
        // After disposal every message is reported as unhandled rather than touching transfers
        // already torn down.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        switch (message)
        {
            case FileBrowserListRequestMessage dirReq:
                // The listing is built inline and sent straight back as the reply to this request
                // id.
                var response = RemoteDirectoryBrowser.BuildDirectoryListing(
                    _sessionId,
                    dirReq.RequestId,
                    dirReq.DirectoryPath,
                    _resolveInteractiveUserProfilePath?.Invoke());
                await _sendControlAsync(response).ConfigureAwait(false);
                return true;

            // Only viewer-to-host offers are handled here; an offer in the other direction falls
            // through to the default case and returns false.
            case FileTransferOfferMessage offer when offer.Direction == FileTransferDirection.ViewerToHost:
                await HandleInboundUploadOfferAsync(offer, ct).ConfigureAwait(false);
                return true;

            case FileDownloadRequestMessage req:
                await HandleDownloadRequestAsync(req, ct).ConfigureAwait(false);
                return true;

            case FileTransferAcceptMessage accept:
                // An accept with an unparsable or unknown id is still consumed (true) but ignored.
                // A rejection removes and disposes the context at once, because no chunks will
                // follow.
                if (Guid.TryParse(accept.TransferId, out var transferIdAccept) &&
                    _outboundTransfers.TryGetValue(transferIdAccept, out var outboundContext))
                {
                    outboundContext.OnAcceptDecision(accept.Accepted, accept.Message);
                    if (!accept.Accepted)
                    {
                        _outboundTransfers.TryRemove(transferIdAccept, out _);
                        await outboundContext.DisposeAsync().ConfigureAwait(false);
                    }
                }
                return true;

            case FileTransferCompleteMessage complete:
                // TryRemove comes first, so a repeated complete message finds nothing. Disposal
                // runs on the thread pool without being awaited, so the message loop is not held
                // up.
                if (Guid.TryParse(complete.TransferId, out var transferIdComplete) &&
                    _outboundTransfers.TryRemove(transferIdComplete, out var completedOutbound))
                {
                    completedOutbound.OnPeerCompleted(complete.Success, complete.SavedDirectoryPath, complete.ErrorMessage);
                    _ = Task.Run(async () =>
                    {
                        await completedOutbound.DisposeAsync().ConfigureAwait(false);
                    });
                }
                return true;

            case FileTransferCancelMessage cancel:
                // A peer-initiated cancel cleans up locally only; unlike CancelTransferAsync, it
                // sends no cancel message back.
                await HandleIncomingCancelAsync(cancel.TransferId, cancel.Reason).ConfigureAwait(false);
                return true;

            default:
                return false;
        }
    }

    public async Task<bool> TryHandleBinaryPacketAsync(ReadOnlyMemory<byte> packet, CancellationToken ct = default)
    {
        // The packet type is peeked before any full parse; only FileChunk and FileChunkAck are
        // claimed by this manager.
        if (Volatile.Read(ref _disposed) != 0 || !BinaryPacketSerializer.TryPeekPacketType(packet.Span, out var packetType))
        {
            return false;
        }

        if (packetType == BinaryPacketType.FileChunk)
        {
            // A chunk packet that fails to parse is still reported as handled, so the caller does
            // not route it elsewhere, and it is dropped.
            if (!BinaryPacketSerializer.TryReadFileChunk(packet.Span, out var chunkHeader, out _))
            {
                return true;
            }

            if (_inboundTransfers.TryGetValue(chunkHeader.TransferId, out var sink))
            {
                // The payload passed on is everything after the fixed chunk header.
                await sink.ProcessChunkAsync(chunkHeader, packet[BinaryPacketSerializer.FileChunkHeaderSize..], ct).ConfigureAwait(false);

                // Once the sink reaches a terminal status it is removed and disposed, so any later
                // chunks for that id are silently ignored.
                if (sink.LatestSnapshot.Status is FileTransferStatus.Completed or FileTransferStatus.Failed or FileTransferStatus.Canceled)
                {
                    _inboundTransfers.TryRemove(chunkHeader.TransferId, out _);
                    await sink.DisposeAsync().ConfigureAwait(false);
                }
            }
            return true;
        }

        if (packetType == BinaryPacketType.FileChunkAck)
        {
            if (BinaryPacketSerializer.TryReadFileChunkAck(packet.Span, out var ackHeader))
            {
                // Acks for ids with no outbound context, such as ones already completed or
                // canceled, are dropped.
                if (_outboundTransfers.TryGetValue(ackHeader.TransferId, out var outbound))
                {
                    outbound.OnAckReceived(ackHeader.AckedChunkSeq);
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Local cleanup happens first; the cancel notice is then sent to the peer even when the id is
    /// unparsable or no longer registered.
    /// </summary>
    public async Task CancelTransferAsync(string transferId, string? reason = null, CancellationToken ct = default)
    {
        await HandleIncomingCancelAsync(transferId, reason).ConfigureAwait(false);
        await _sendControlAsync(new FileTransferCancelMessage(_sessionId, transferId, reason)).ConfigureAwait(false);
    }

    private async Task HandleInboundUploadOfferAsync(FileTransferOfferMessage offer, CancellationToken ct)
    {
        // Every rejection replies with a negative accept and registers nothing.
        if (!Guid.TryParse(offer.TransferId, out var guid) || offer.Files == null || offer.Files.Count == 0)
        {
            await _sendControlAsync(new FileTransferAcceptMessage(_sessionId, offer.TransferId, false, "Yêu cầu gửi tệp không hợp lệ.")).ConfigureAwait(false);
            return;
        }

        var expectedItems = new List<InboundExpectedFileItem>(offer.Files.Count);
        long totalBytes = 0;
        var hasRemoteFolder = false;

        for (int i = 0; i < offer.Files.Count; i++)
        {
            var descriptor = offer.Files[i];
            string? errReason = null;
            // The first descriptor with a negative size or a name that cannot be sanitized rejects
            // the whole offer; the sanitized name, not the raw one, is what gets written.
            if (descriptor.SizeBytes < 0 || !FilePathSafetyValidator.TrySanitizeFileName(descriptor.FileName, out var safeName, out errReason))
            {
                await _sendControlAsync(new FileTransferAcceptMessage(_sessionId, offer.TransferId, false, errReason ?? "Tên hoặc kích thước tệp không hợp lệ.")).ConfigureAwait(false);
                return;
            }

            expectedItems.Add(new InboundExpectedFileItem(safeName!, descriptor.SizeBytes, descriptor.IsDirectoryArchive));
            hasRemoteFolder |= descriptor.IsDirectoryArchive;
            // Sizes are summed for the total, so two files of 100 and 250 bytes give 350.
            totalBytes += descriptor.SizeBytes;
        }

        // An explicit target wins, trimmed. Otherwise a clipboard-staged upload goes to a
        // per-transfer folder under DefaultUploadDirectory\Clipboard named by the first 8 hex
        // digits of the GUID in "N" form, and anything else goes to DefaultUploadDirectory itself.
        var finalDirectory = !string.IsNullOrWhiteSpace(offer.TargetDirectoryPath)
            ? offer.TargetDirectoryPath.Trim()
            : offer.StageToClipboard
                ? Path.Combine(DefaultUploadDirectory, "Clipboard", guid.ToString("N")[..8])
                : DefaultUploadDirectory;

        try
        {
            // The validated path returned here replaces the chosen one; if validation throws, its
            // message is appended to the rejection text.
            finalDirectory = FilePathSafetyValidator.EnsureSafeWriteDirectory(finalDirectory);
        }
        catch (Exception ex)
        {
            await _sendControlAsync(new FileTransferAcceptMessage(_sessionId, offer.TransferId, false, "Không thể lưu vào thư mục đích: " + ex.Message)).ConfigureAwait(false);
            return;
        }

        // Copied into locals so the hook lambda captures these values rather than the offer
        // object.
        var stageToClipboard = offer.StageToClipboard;
        var autoPasteAfterStage = offer.AutoPasteAfterStage;
        // The hook adds the auto-paste flag to the constructor's callback; it stays null unless
        // the upload is staged and a callback was supplied.
        Func<IReadOnlyList<string>, CancellationToken, Task>? hookFinalizedAsync = stageToClipboard && _onClipboardStageCompletedAsync != null
            ? (stagedPaths, hookCt) => _onClipboardStageCompletedAsync(stagedPaths, autoPasteAfterStage, hookCt)
            : null;

        var sink = new InboundFileTransferSink(
            _sessionId,
            guid,
            offer.TransferId!,
            FileTransferDirection.ViewerToHost,
            finalDirectory,
            expectedItems,
            totalBytes,
            _sendControlAsync,
            _sendBinaryAsync,
            OnTransferProgress,
            hasRemoteFolder || stageToClipboard,
            stageToClipboard,
            hookFinalizedAsync);

        // Registered before the accept is sent, so the sink is already in the map by the time the
        // peer reacts to the accept; the indexer replaces any earlier sink with the same GUID.
        _inboundTransfers[guid] = sink;

        await _sendControlAsync(new FileTransferAcceptMessage(_sessionId, offer.TransferId)).ConfigureAwait(false);
    }

    private async Task HandleDownloadRequestAsync(FileDownloadRequestMessage req, CancellationToken ct)
    {
        // Failures here are reported with a failed complete message, since no offer exists yet to
        // reject.
        if (!Guid.TryParse(req.TransferId, out var guid) || req.RemoteFilePaths == null || req.RemoteFilePaths.Count == 0)
        {
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, req.TransferId, false, null, "Danh sách tệp yêu cầu tải không hợp lệ.")).ConfigureAwait(false);
            return;
        }

        var validItems = new List<(FileInfo Info, string SafeName)>(req.RemoteFilePaths.Count);
        var descriptors = new List<FileTransferItemDescriptor>(req.RemoteFilePaths.Count);
        long totalBytes = 0;

        for (int i = 0; i < req.RemoteFilePaths.Count; i++)
        {
            var path = req.RemoteFilePaths[i];
            // Blank paths, paths that cannot be resolved, missing files, directories and names
            // that fail sanitizing are all skipped without telling the peer.
            if (string.IsNullOrWhiteSpace(path)) continue;

            string full;
            try
            {
                full = Path.GetFullPath(path.Trim());
            }
            catch
            {
                continue;
            }

            var info = new FileInfo(full);
            if (info.Exists && (info.Attributes & FileAttributes.Directory) == 0 &&
                FilePathSafetyValidator.TrySanitizeFileName(info.Name, out var safeName, out _))
            {
                // Indexes count only the valid items, so descriptors run 0..n-1 without gaps; for
                // the request [missing.txt, a.txt], a.txt gets index 0.
                var descIndex = validItems.Count;
                var sizeBytes = info.Length;
                validItems.Add((info, safeName!));
                descriptors.Add(new FileTransferItemDescriptor(descIndex, safeName!, sizeBytes, false));
                totalBytes += sizeBytes;
            }
        }

        // The request fails only when none of its paths survive the filtering.
        if (validItems.Count == 0)
        {
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, req.TransferId, false, null, "Không tìm thấy tệp hợp lệ để tải xuống.")).ConfigureAwait(false);
            return;
        }

        var outbound = new OutboundFileTransferContext(
            _sessionId,
            guid,
            req.TransferId,
            FileTransferDirection.HostToViewer,
            validItems,
            totalBytes,
            _sendControlAsync,
            _sendBinaryAsync,
            OnTransferProgress);

        // Registered before the offer is sent, so an accept or ack arriving right after it finds
        // the context.
        _outboundTransfers[guid] = outbound;

        await _sendControlAsync(new FileTransferOfferMessage(
            _sessionId,
            req.TransferId,
            FileTransferDirection.HostToViewer,
            descriptors,
            totalBytes)).ConfigureAwait(false);

        // The pump starts only after the offer is on its way.
        outbound.StartBackgroundPump(autoProceedIfNoAcceptWithin150Ms: true);
    }

    /// <summary>
    /// Sends the host's copied items: files go as they are, directories are zipped into a temp
    /// folder first, and the whole pull is capped at MaxClipboardPullBytes.
    /// </summary>
    public async Task HandleClipboardFilesPullAsync(string? transferId, IReadOnlyList<string>? clipboardPaths, CancellationToken ct = default)
    {
        if (!Guid.TryParse(transferId, out var transferGuid))
        {
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Mã phiên tải tệp Clipboard không hợp lệ.")).ConfigureAwait(false);
            return;
        }

        if (clipboardPaths == null || clipboardPaths.Count == 0)
        {
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Clipboard máy tính hiện chưa có tệp hoặc thư mục nào được Copy (Ctrl+C).")).ConfigureAwait(false);
            return;
        }

        // Phân loại file/thư mục và đánh giá dung lượng tối đa trước khi đóng gói ZIP
        var directFiles = new List<(FileInfo Info, string SafeName)>();
        var directoriesToZip = new List<DirectoryInfo>();

        // Shared by plain files and generated zip names, so every name in one offer is distinct
        // when case is ignored.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        long totalSourceBytes = 0;
        for (int i = 0; i < clipboardPaths.Count; i++)
        {
            var raw = clipboardPaths[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;

            string full;
            try
            {
                full = Path.GetFullPath(raw.Trim());
            }
            catch
            {
                continue;
            }

            if (File.Exists(full))
            {
                var fi = new FileInfo(full);
                if (FilePathSafetyValidator.TrySanitizeFileName(fi.Name, out var safeName, out _))
                {
                    totalSourceBytes += fi.Length;
                    // The running total is checked after each file, so files of 300 MB and then
                    // 250 MB reach 550 MB, above the 512 MB cap, and reject the whole pull.
                    if (totalSourceBytes > MaxClipboardPullBytes)
                    {
                        await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Tổng dung lượng tệp hoặc thư mục trong Clipboard vượt quá giới hạn 512 MB cho một lần tải nhanh.")).ConfigureAwait(false);
                        return;
                    }
                    directFiles.Add((fi, AllocateUniqueSafeFileName(safeName!, usedNames)));
                }
            }
            else if (Directory.Exists(full))
            {
                var dirInfo = new DirectoryInfo(full);
                // A directory gets only the budget left under the cap, so 400 MB of earlier files
                // leaves it 112 MB.
                if (!TryMeasureDirectoryBytesWithinCap(dirInfo, MaxClipboardPullBytes - totalSourceBytes, out var dirBytes))
                {
                    await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Tổng dung lượng tệp hoặc thư mục trong Clipboard vượt quá giới hạn 512 MB cho một lần tải nhanh.")).ConfigureAwait(false);
                    return;
                }
                totalSourceBytes += dirBytes;
                directoriesToZip.Add(dirInfo);
            }
        }

        // This runs when every path was blank, unresolvable, unsanitizable or neither a file nor a
        // directory.
        if (directFiles.Count == 0 && directoriesToZip.Count == 0)
        {
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Clipboard máy tính hiện chưa có tệp hoặc thư mục nào được Copy (Ctrl+C).")).ConfigureAwait(false);
            return;
        }

        string? tempZipDir = null;
        // Records whether some folder yielded no archive entries, which selects the more specific
        // error message later.
        bool hadLockedOrEmptyDirectory = false;
        var sourceItems = new List<(FileInfo Info, string SafeName, bool IsDirectoryArchive)>(directFiles.Count + directoriesToZip.Count);
        foreach (var (fileInfo, fileName) in directFiles)
        {
            sourceItems.Add((fileInfo, fileName, false));
        }

        try
        {
            // Gói các thư mục vào file ZIP tạm thời
            if (directoriesToZip.Count > 0)
            {
                // One temp folder per transfer, named from the GUID, holds all of this pull's zip
                // files.
                tempZipDir = Path.Combine(Path.GetTempPath(), $"RemoteDesk_ClipZip_{transferGuid:N}");
                Directory.CreateDirectory(tempZipDir);

                foreach (var dir in directoriesToZip)
                {
                    // Cancellation is checked between folders; the OperationCanceledException
                    // handler deletes the temp folder and rethrows without notifying the peer.
                    ct.ThrowIfCancellationRequested();
                    // The zip name is the folder name with trailing separators trimmed plus
                    // ".zip", with "Folder" used for a blank name and a fixed name used if
                    // sanitizing fails.
                    if (!FilePathSafetyValidator.TrySanitizeFileName((string.IsNullOrWhiteSpace(dir.Name) ? "Folder" : dir.Name.TrimEnd('\\', '/')) + ".zip", out var safeZipNameFromFolder, out _))
                    {
                        safeZipNameFromFolder = "ClipboardFolder.zip";
                    }

                    var zipFileName = AllocateUniqueSafeFileName(safeZipNameFromFolder!, usedNames);
                    var zipFullPath = Path.Combine(tempZipDir, zipFileName);

                    var archivedEntries = await FilePathSafetyValidator.BuildSharedDirectoryZipAsync(dir, zipFullPath, ct, useNormalCompression: true).ConfigureAwait(false);
                    // Zero entries means the folder had nothing readable; its partial zip is
                    // deleted and the folder is left out of the offer.
                    if (archivedEntries <= 0)
                    {
                        hadLockedOrEmptyDirectory = true;
                        try { if (File.Exists(zipFullPath)) File.Delete(zipFullPath); } catch { }
                        continue;
                    }

                    var zipInfo = new FileInfo(zipFullPath);
                    if (zipInfo.Exists)
                    {
                        sourceItems.Add((zipInfo, zipFileName, true));
                    }
                }
            }

            if (sourceItems.Count == 0)
            {
                TryDeleteDirectorySafe(tempZipDir);
                await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, hadLockedOrEmptyDirectory ? "Không thể đọc tệp nào trong thư mục Clipboard (thư mục trống hoặc các tệp đang bị khóa độc quyền)." : "Clipboard máy tính hiện chưa có tệp hoặc thư mục nào được Copy (Ctrl+C).")).ConfigureAwait(false);
                return;
            }

            // Sizes are read from the files actually being sent, so zipped folders count at their
            // archive size, not their measured source size.
            var validItems = new List<(FileInfo Info, string SafeName)>(sourceItems.Count);
            var descriptors = new List<FileTransferItemDescriptor>(sourceItems.Count);
            long totalBytes = 0;

            for (int i = 0; i < sourceItems.Count; i++)
            {
                var item = sourceItems[i];
                var info = item.Info;
                var safeName = item.SafeName;

                var sizeBytes = info.Length;
                totalBytes += sizeBytes;
                validItems.Add((info, safeName));
                descriptors.Add(new FileTransferItemDescriptor(i, safeName, sizeBytes, item.IsDirectoryArchive));
            }

            // The cap is checked again with archive sizes, because a zip's size can differ from
            // the bytes measured earlier.
            if (totalBytes > MaxClipboardPullBytes)
            {
                TryDeleteDirectorySafe(tempZipDir);
                await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Tổng dung lượng tệp hoặc thư mục trong Clipboard vượt quá giới hạn 512 MB cho một lần tải nhanh.")).ConfigureAwait(false);
                return;
            }

            // Captured so the cleanup callback handed to the context deletes exactly this
            // transfer's temp folder.
            var capturedTempDir = tempZipDir;
            var outbound = new OutboundFileTransferContext(
                _sessionId,
                transferGuid,
                transferId,
                FileTransferDirection.HostToViewer,
                validItems,
                totalBytes,
                _sendControlAsync,
                _sendBinaryAsync,
                OnTransferProgress,
                () => TryDeleteDirectorySafe(capturedTempDir));

            _outboundTransfers[transferGuid] = outbound;

            // Whatever the outcome, completion removes and disposes the context on the thread
            // pool; TryRemove avoids a second dispose when a complete or cancel message already
            // removed it.
            outbound.CompletionTask.ContinueWith(_ =>
            {
                if (_outboundTransfers.TryRemove(transferGuid, out var cleanupCtx))
                {
                    _ = Task.Run(async () => await cleanupCtx.DisposeAsync().ConfigureAwait(false));
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            await _sendControlAsync(new FileTransferOfferMessage(
                _sessionId,
                transferId,
                FileTransferDirection.HostToViewer,
                descriptors,
                totalBytes)).ConfigureAwait(false);

            outbound.StartBackgroundPump(autoProceedIfNoAcceptWithin150Ms: true);
        }
        catch (OperationCanceledException)
        {
            TryDeleteDirectorySafe(tempZipDir);
            throw;
        }
        catch (Exception ex)
        {
            if (_outboundTransfers.TryRemove(transferGuid, out var unsent))
            {
                await unsent.DisposeAsync().ConfigureAwait(false);
            }
            TryDeleteDirectorySafe(tempZipDir);
            await _sendControlAsync(new FileTransferCompleteMessage(_sessionId, transferId, false, null, "Không thể đóng gói tệp từ Clipboard máy tính: " + ex.Message)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Produces display names and an approximate size without zipping anything: folders get a
    /// trailing "/", and a folder over the cap counts as exactly MaxClipboardPullBytes, so two huge
    /// folders total 1024 MB. Paths that throw are skipped.
    /// </summary>
    public static (IReadOnlyList<string>, long) SummarizeClipboardPaths(IReadOnlyList<string>? paths)
    {
        if (paths == null || paths.Count == 0)
        {
            return (Array.Empty<string>(), 0);
        }

        var names = new List<string>(paths.Count);
        long totalBytes = 0;
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;

            try
            {
                var full = Path.GetFullPath(raw.Trim());
                if (File.Exists(full))
                {
                    var fi = new FileInfo(full);
                    names.Add(fi.Name);
                    totalBytes += fi.Length;
                }
                else if (Directory.Exists(full))
                {
                    var dirInfo = new DirectoryInfo(full);
                    var displayName = string.IsNullOrWhiteSpace(dirInfo.Name) ? full : dirInfo.Name;
                    names.Add(displayName + "/");
                    if (TryMeasureDirectoryBytesWithinCap(dirInfo, MaxClipboardPullBytes, out var dirBytes))
                    {
                        totalBytes += dirBytes;
                    }
                    else
                    {
                        totalBytes += MaxClipboardPullBytes;
                    }
                }
            }
            catch { }
        }

        return (names, totalBytes);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and stops as soon as the total exceeds the
    /// budget; with a budget of 100, files of 60 and 50 bytes reach 110 and return false. On false,
    /// measuredBytes holds only the partial sum.
    /// </summary>
    private static bool TryMeasureDirectoryBytesWithinCap(DirectoryInfo rootDir, long maxRemainingBytes, out long measuredBytes)
    {
        measuredBytes = 0;
        // A negative budget means earlier items already used up the cap.
        if (maxRemainingBytes < 0) return false;

        var stack = new Stack<DirectoryInfo>();
        stack.Push(rootDir);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            FileInfo[] files;
            // A folder whose files cannot be listed is skipped without counting, and so are its
            // subfolders.
            try { files = current.GetFiles(); }
            catch { continue; }

            foreach (var f in files)
            {
                measuredBytes += f.Length;
                if (measuredBytes > maxRemainingBytes)
                {
                    return false;
                }
            }

            DirectoryInfo[] subDirs;
            // If subfolders cannot be listed, the files already counted for this folder still
            // stand.
            try { subDirs = current.GetDirectories(); }
            catch { continue; }

            foreach (var d in subDirs)
            {
                // Reparse points such as symbolic links and junctions are not followed, which
                // keeps a link loop from making the walk endless.
                if ((d.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    stack.Push(d);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Both maps are checked with the same GUID, and each hit is removed before it is cleaned up so
    /// concurrent handlers do not process it twice.
    /// </summary>
    private async Task HandleIncomingCancelAsync(string? transferId, string? reason)
    {
        if (!Guid.TryParse(transferId, out var guid)) return;

        if (_inboundTransfers.TryRemove(guid, out var sink))
        {
            await sink.CancelAndCleanupAsync(reason).ConfigureAwait(false);
            await sink.DisposeAsync().ConfigureAwait(false);
        }

        if (_outboundTransfers.TryRemove(guid, out var outbound))
        {
            outbound.CancelLocalOrRemote(reason);
            await outbound.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OnTransferProgress(FileTransferProgressSnapshot snapshot)
    {
        // History is updated before the event fires, so handlers that call GetTransfersSnapshot
        // already see this snapshot.
        _history[snapshot.TransferId] = snapshot;
        TransferProgressChanged?.Invoke(this, snapshot);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first call run the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Enumerating a ConcurrentDictionary while removing from it is allowed, and TryRemove
        // skips entries another thread has already taken.
        foreach (var kvp in _inboundTransfers)
        {
            if (_inboundTransfers.TryRemove(kvp.Key, out var sink))
            {
                await sink.DisposeAsync().ConfigureAwait(false);
            }
        }

        foreach (var kvp in _outboundTransfers)
        {
            if (_outboundTransfers.TryRemove(kvp.Key, out var outbound))
            {
                await outbound.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}

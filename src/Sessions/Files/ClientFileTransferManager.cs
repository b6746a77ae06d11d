using System.Collections.Concurrent;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions.Files;

/// <summary>
/// Điều phối mọi tác vụ giao nhận tệp phía client:
/// <list type="bullet">
/// <item><description>Upload/download tệp và thư mục (thư mục được nén ZIP).</description></item>
/// <item><description>Copy-paste tệp qua Clipboard giữa máy cục bộ và máy đối tác.</description></item>
/// <item><description>Duyệt cây thư mục máy đối tác qua yêu cầu/phản hồi.</description></item>
/// </list>
/// </summary>
public sealed class ClientFileTransferManager : IAsyncDisposable
{
    private readonly string _sessionId;
    private readonly Func<ControlMessage, ValueTask> _sendControlAsync;
    private readonly Func<ReadOnlyMemory<byte>, ValueTask> _sendBinaryAsync;
    private readonly string _defaultDownloadDirectory;

    /// <summary>
    /// Holds 0 while live and 1 once disposed. It is an int so Interlocked and Volatile can be used
    /// on it.
    /// </summary>
    private int _disposed;

    private readonly ConcurrentDictionary<string, TaskCompletionSource<FileBrowserListResponseMessage>> _pendingDirectoryRequests =
        new(StringComparer.OrdinalIgnoreCase);

    // Theo dõi thư mục lưu cho yêu cầu tải về.
    private readonly ConcurrentDictionary<Guid, string> _requestedDownloadSaveDirs = new();

    // Cờ giải nén ZIP khi tải thư mục về.
    private readonly ConcurrentDictionary<Guid, bool> _extractArchiveDownloadFlags = new();

    // Các đường dẫn cục bộ cuối cùng đã ghi tệp thành công
    // cho tác vụ kéo clipboard Windows.
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<string>> _completedStagedLocalPaths = new();

    private readonly ConcurrentDictionary<Guid, OutboundFileTransferContext> _outboundUploads = new();
    private readonly ConcurrentDictionary<Guid, InboundFileTransferSink> _inboundDownloads = new();

    /// <summary>
    /// Các bộ chờ hoàn tất theo transferId, dùng cho WaitForTransferCompletionAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _transferCompletionWaiters =
        new(StringComparer.OrdinalIgnoreCase);

    // Lịch sử tác vụ cho Transfer HUD hiển thị phần trăm
    // và thống kê tức thời.
    private readonly ConcurrentDictionary<string, FileTransferProgressSnapshot> _history =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Khởi tạo với định danh phiên và bơm tin nhắn mạng.
    /// </summary>
    public ClientFileTransferManager(
        string sessionId,
        Func<ControlMessage, ValueTask> sendControlAsync,
        Func<ReadOnlyMemory<byte>, ValueTask> sendBinaryAsync,
        string? defaultDownloadDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(sendControlAsync);
        ArgumentNullException.ThrowIfNull(sendBinaryAsync);

        _sessionId = sessionId;
        _sendControlAsync = sendControlAsync;
        _sendBinaryAsync = sendBinaryAsync;
        // A blank or missing directory is replaced by the resolved default.
        _defaultDownloadDirectory = !string.IsNullOrWhiteSpace(defaultDownloadDirectory)
            ? defaultDownloadDirectory
            : FilePathSafetyValidator.ResolveDefaultRemoteDeskDownloadsDirectory();
    }

    /// <summary>Cập nhật phần trăm/tốc độ/bytes cho bong bóng Transfer HUD.</summary>
    public event EventHandler<FileTransferProgressSnapshot>? TransferProgressChanged;

    /// <summary>Nhận danh sách cây thư mục từ máy đối tác.</summary>
    public event EventHandler<FileBrowserListResponseMessage>? DirectoryListingReceived;

    /// <summary>Thư mục mặc định cho tải về.</summary>
    public string DefaultDownloadDirectory => _defaultDownloadDirectory;

    // -------------------------------------------------------------
    // Lấy trạng thái hiện tại (ViewModel bind vào HUD dialog)
    // -------------------------------------------------------------

    /// <summary>
    /// Trả danh sách bất biến các trạng thái hiện tại sử dụng bởi dialog ViewModel
    /// hoặc tính toán thời gian thực. UI thread does not manipulate
    /// internals directly (thread-safe pull).
    /// </summary>
    public IReadOnlyList<FileTransferProgressSnapshot> GetTransfersSnapshot()
    {
        // Returns a copy, so later progress does not change an array already handed out.
        return _history.Values.ToArray();
    }

    // -------------------------------------------------------------
    // Duyệt thư mục (FileBrowser)
    // -------------------------------------------------------------
    /// <summary>
    /// Gửi FileBrowserListRequestMessage đến đối tác và await phản hồi khớp RequestId
    /// trong khoảng 15 giây. Timeout khi phản hồi quá hạn.
    /// </summary>
    public async Task<FileBrowserListResponseMessage> RequestDirectoryListAsync(
        string? directoryPath = null,
        CancellationToken ct = default)
    {
        var requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so TrySetResult inside message handling does not
        // resume the awaiting caller inline on that thread.
        var tcs = new TaskCompletionSource<FileBrowserListResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingDirectoryRequests[requestId] = tcs;

        try
        {
            var req = new FileBrowserListRequestMessage(_sessionId, requestId, directoryPath);
            await _sendControlAsync(req).ConfigureAwait(false);

            // Nếu phản hồi quá thời hạn hoặc timeout trả về TimeoutException.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed on success, timeout or cancellation. A late response then only
            // raises DirectoryListingReceived.
            _pendingDirectoryRequests.TryRemove(requestId, out _);
        }
    }

    // -------------------------------------------------------------
    // Phương thức gửi đi (Client gửi cho Server)
    // -------------------------------------------------------------

    /// <summary>
    /// Gửi tệp/thư mục cục bộ sang máy đối tác.
    /// Trả về <c>transferId</c> mục tiêu để HUD/ViewModel tra cứu tiến trình.
    /// </summary>
    public async Task<string> StartUploadFilesAsync(
        IReadOnlyList<string> localPaths,
        string? remoteTargetDirectoryPath = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(localPaths);

        var transferGuid = Guid.NewGuid();
        // The hyphenated form is what goes on the wire. Guid.TryParse turns it back into the key
        // for the Guid-keyed maps.
        var transferId = transferGuid.ToString("D");
        string? tempZipDir = null;

        try
        {
            var (preparedItems, zipDir) = await PrepareOutboundItemsAsync(
                localPaths,
                transferGuid,
                "RemoteDesk_OutUploadZip_",
                ct).ConfigureAwait(false);

            tempZipDir = zipDir;

            if (preparedItems.Count == 0)
            {
                FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir);
                throw new FileNotFoundException("Không tìm thấy tệp hợp lệ nào để gửi.");
            }

            await StartOutboundOfferAsync(
                transferGuid,
                transferId,
                preparedItems,
                tempZipDir,
                remoteTargetDirectoryPath,
                false,
                false).ConfigureAwait(false);

            return transferId;
        }
        catch
        {
            // This undoes whatever registrations StartOutboundOfferAsync made before a failure,
            // such as the offer send throwing, and disposes a context whose pump already started.
            // Removing keys that were never added has no effect.
            if (_outboundUploads.TryRemove(transferGuid, out var started))
                await started.DisposeAsync().ConfigureAwait(false);
            _transferCompletionWaiters.TryRemove(transferId, out _);
            FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir);
            throw;
        }
    }

    /// <summary>
    /// Gửi tệp/thư mục cục bộ vào Clipboard máy đối tác (tùy chọn tự dán sau khi nạp).
    /// </summary>
    public Task<string> StartClipboardPasteToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        CancellationToken ct = default)
    {
        return StartClipboardPasteToRemoteAsync(localFileOrFolderPaths, autoPasteAfterStage, null, ct);
    }

    /// <summary>
    /// Gửi tệp/thư mục cục bộ vào Clipboard máy đối tác, kèm thư mục đích phía đối tác.
    /// Trả về <c>transferId</c> để tra cứu tiến trình.
    /// </summary>
    public async Task<string> StartClipboardPasteToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        string? remoteTargetDirectoryPath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(localFileOrFolderPaths);

        var transferGuid = Guid.NewGuid();
        var transferId = transferGuid.ToString("D");
        string? tempZipDir = null;

        try
        {
            var (preparedItems, zipDir) = await PrepareOutboundItemsAsync(
                localFileOrFolderPaths,
                transferGuid,
                "RemoteDesk_OutClipZip_",
                ct).ConfigureAwait(false);

            tempZipDir = zipDir;

            if (preparedItems.Count == 0)
            {
                FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir);
                throw new FileNotFoundException("Không tìm thấy tệp hoặc thư mục hợp lệ nào để gửi sang Clipboard máy đối tác.");
            }

            await StartOutboundOfferAsync(
                transferGuid,
                transferId,
                preparedItems,
                tempZipDir,
                remoteTargetDirectoryPath,
                true,
                autoPasteAfterStage).ConfigureAwait(false);

            return transferId;
        }
        catch
        {
            if (_outboundUploads.TryRemove(transferGuid, out var started))
                await started.DisposeAsync().ConfigureAwait(false);
            _transferCompletionWaiters.TryRemove(transferId, out _);
            FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir);
            throw;
        }
    }

    /// <summary>
    /// Chuẩn bị danh sách item gửi đi và thư mục ZIP tạm.
    /// Tách riêng để cả upload thường và clipboard paste dùng chung.
    /// </summary>
    private static async Task<(List<(FileInfo FileInfo, string SafeFileName, bool IsDirectoryArchive)> Items, string? TempZipDir)>
        PrepareOutboundItemsAsync(
            IReadOnlyList<string> localFileOrFolderPaths,
            Guid transferGuid,
            string tempZipDirPrefix,
            CancellationToken ct)
    {
        string? tempZipDir = null;
        // The comparison is case-insensitive, so a.txt and A.TXT, or a file and a folder archive
        // of the same name, get distinct names.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var preparedItems = new List<(FileInfo FileInfo, string SafeFileName, bool IsDirectoryArchive)>();

        try
        {
            foreach (var rawPath in localFileOrFolderPaths)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(rawPath))
                    continue;

                var fullPath = Path.GetFullPath(rawPath.Trim());

                // Files are checked before folders. A path that is neither is skipped without
                // error.
                if (File.Exists(fullPath))
                {
                    var fi = new FileInfo(fullPath);
                    // A file whose name cannot be sanitized is skipped, whereas a folder falls
                    // back to Folder.zip.
                    if (!FilePathSafetyValidator.TrySanitizeFileName(fi.Name, out var safeName, out _))
                        continue;

                    var uniqueName = FilePathSafetyValidator.AllocateUniqueSafeFileName(safeName, usedNames);
                    preparedItems.Add((fi, uniqueName, false));
                    continue;
                }

                if (Directory.Exists(fullPath))
                {
                    var dir = new DirectoryInfo(fullPath);

                    // The temp folder is created lazily on the first folder. A file-only upload
                    // leaves tempZipDir null, so its context gets no cleanup callback.
                    if (tempZipDir is null)
                    {
                        // For example, the name is the prefix followed by the 32 hex digits of the
                        // guid with no hyphens, which is unique per transfer.
                        tempZipDir = Path.Combine(
                            Path.GetTempPath(),
                            $"{tempZipDirPrefix}{transferGuid:N}");
                    }

                    Directory.CreateDirectory(tempZipDir);

                    // A name that is empty becomes Folder. Trailing separators are trimmed, and
                    // Folder.zip is the fallback when sanitizing fails.
                    var baseZipName = string.IsNullOrWhiteSpace(dir.Name)
                        ? "Folder"
                        : dir.Name.TrimEnd('\\', '/');

                    if (!FilePathSafetyValidator.TrySanitizeFileName(baseZipName + ".zip", out var safeZip, out _))
                        safeZip = "Folder.zip";

                    var uniqueZipName = FilePathSafetyValidator.AllocateUniqueSafeFileName(safeZip, usedNames);
                    var zipFullPath = Path.Combine(tempZipDir, uniqueZipName);

                    var zipEntryCount = await FilePathSafetyValidator.BuildSharedDirectoryZipAsync(
                        dir,
                        zipFullPath,
                        ct,
                        includeBaseDirectory: true).ConfigureAwait(false);

                    // A folder that produced no zip entries is not sent. Its partial archive is
                    // deleted on a best-effort basis.
                    if (zipEntryCount <= 0)
                    {
                        try
                        {
                            if (File.Exists(zipFullPath))
                                File.Delete(zipFullPath);
                        }
                        catch
                        {
                            // Best-effort only
                        }

                        continue;
                    }

                    var zipFi = new FileInfo(zipFullPath);
                    if (zipFi.Exists)
                        preparedItems.Add((zipFi, uniqueZipName, true));
                }
            }

            return (preparedItems, tempZipDir);
        }
        catch
        {
            FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir);
            throw;
        }
    }

    /// <summary>
    /// Tạo OutboundFileTransferContext, đăng ký và gửi lệnh Offer.
    /// Tách riêng để cả upload thường và clipboard paste dùng chung.
    /// </summary>
    private async Task StartOutboundOfferAsync(
        Guid transferGuid,
        string transferId,
        List<(FileInfo FileInfo, string SafeFileName, bool IsDirectoryArchive)> preparedItems,
        string? tempZipDir,
        string? remoteTargetDirectoryPath,
        bool stageToClipboard,
        bool autoPasteAfterStage)
    {
        var locals = new List<(FileInfo FileInfo, string TargetFileName)>(preparedItems.Count);
        var descriptors = new List<FileTransferItemDescriptor>(preparedItems.Count);
        // Total is the sum of item sizes. For example, items of 1,000 and 2,500 bytes give 3,500,
        // with descriptor indices 0 and 1 matching their order in locals.
        long total = 0L;

        for (int i = 0; i < preparedItems.Count; i++)
        {
            var (fi, safeName, isDirArchive) = preparedItems[i];
            var len = fi.Length;
            total += len;
            locals.Add((fi, safeName));
            descriptors.Add(new FileTransferItemDescriptor(i, safeName, len, isDirArchive));
        }

        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the context exists and before the offer goes out, so a
        // completion arriving at any later point finds it.
        _transferCompletionWaiters[transferId] = waiter;

        var ctx = new OutboundFileTransferContext(
            _sessionId,
            transferGuid,
            transferId,
            FileTransferDirection.ClientToServer,
            locals,
            total,
            _sendControlAsync,
            _sendBinaryAsync,
            OnTransferProgress,
            tempZipDir is not null
                ? () => FilePathSafetyValidator.TryDeleteDirectorySafe(tempZipDir)
                : null);

        // The context is registered and pumping before the offer is sent, so the peer's Accept and
        // chunk acks can find it by transferGuid.
        _outboundUploads[transferGuid] = ctx;
        ctx.StartBackgroundPump(false);

        var offer = new FileTransferOfferMessage(
            _sessionId,
            transferId,
            FileTransferDirection.ClientToServer,
            descriptors,
            total,
            string.IsNullOrWhiteSpace(remoteTargetDirectoryPath)
                ? null
                : remoteTargetDirectoryPath.Trim(),
            StageToClipboard: stageToClipboard,
            AutoPasteAfterStage: stageToClipboard && autoPasteAfterStage);

        await _sendControlAsync(offer).ConfigureAwait(false);
    }

    /// <summary>
    /// Yêu cầu tải tệp từ phía Server về máy tính cá nhân.
    /// Trả về <c>transferId</c> mục tiêu để HUD/ViewModel tra cứu tiến trình.
    /// </summary>
    public async Task<string> RequestDownloadFilesAsync(
        IReadOnlyList<string> remoteFilePaths,
        string? localSaveDirectoryPath = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(remoteFilePaths);

        // Blank entries are dropped and the rest are trimmed. If nothing remains, an
        // ArgumentException is thrown.
        var normalized = remoteFilePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToArray();

        if (normalized.Length == 0)
            throw new ArgumentException("Danh sách đường dẫn tệp cần tải không được để trống.", nameof(remoteFilePaths));

        var effectiveSaveDir = string.IsNullOrWhiteSpace(localSaveDirectoryPath)
            ? _defaultDownloadDirectory
            : localSaveDirectoryPath.Trim();

        // The validated path returned here replaces the requested one.
        effectiveSaveDir = FilePathSafetyValidator.EnsureSafeWriteDirectory(effectiveSaveDir);

        var guid = Guid.NewGuid();
        var transferId = guid.ToString("D");
        _requestedDownloadSaveDirs[guid] = effectiveSaveDir;

        // The waiter exists before the request is sent, so a completion can never arrive ahead of
        // its waiter.
        _transferCompletionWaiters[transferId] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var pullMessage = new FileDownloadRequestMessage(_sessionId, transferId, normalized);
        await _sendControlAsync(pullMessage).ConfigureAwait(false);

        return transferId;
    }

    /// <summary>
    /// Yêu cầu đẩy dữ liệu Clipboard từ máy đối tác về.
    /// Trả về <c>transferId</c> chờ hoàn thành.
    /// </summary>
    public async Task<string> RequestHostClipboardFilesPullAsync(
        string? saveDirectory = null,
        CancellationToken ct = default)
    {
        var effectiveSaveDir = string.IsNullOrWhiteSpace(saveDirectory)
            ? _defaultDownloadDirectory
            : saveDirectory.Trim();

        effectiveSaveDir = FilePathSafetyValidator.EnsureSafeWriteDirectory(effectiveSaveDir);

        var guid = Guid.NewGuid();
        var transferId = guid.ToString("D");
        _requestedDownloadSaveDirs[guid] = effectiveSaveDir;

        _transferCompletionWaiters[transferId] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var pullClipboardRequest = new PullHostClipboardFilesRequestMessage(_sessionId, transferId);
        await _sendControlAsync(pullClipboardRequest).ConfigureAwait(false);

        return transferId;
    }

    /// <summary>
    /// Kéo toàn bộ tệp Clipboard từ máy đối tác về thư mục tạm (giải nén thư mục ZIP)
    /// và trả danh sách đường dẫn cục bộ.
    /// </summary>
    public async Task<IReadOnlyList<string>> PullRemoteClipboardFilesToLocalClipboardAsync(
        CancellationToken ct = default)
    {
        var transferGuid = Guid.NewGuid();
        var transferId = transferGuid.ToString("D");

        // For example, the folder is the system temp folder plus RemoteDesk_InClipStage plus the
        // 32 hex digits of transferGuid, which is separate for each pull.
        var stageDirectory = Path.Combine(
            Path.GetTempPath(),
            "RemoteDesk_InClipStage",
            transferGuid.ToString("N"));

        stageDirectory = FilePathSafetyValidator.EnsureSafeWriteDirectory(stageDirectory);

        _requestedDownloadSaveDirs[transferGuid] = stageDirectory;
        _extractArchiveDownloadFlags[transferGuid] = true;

        _transferCompletionWaiters[transferId] =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            var pullClipboardRequest = new PullHostClipboardFilesRequestMessage(_sessionId, transferId);

            await _sendControlAsync(pullClipboardRequest).ConfigureAwait(false);
            // The wait ends when the transfer reaches a terminal status or when ct is cancelled.
            await WaitForTransferCompletionAsync(transferId, ct).ConfigureAwait(false);

            if (_completedStagedLocalPaths.TryRemove(transferGuid, out var localPaths) &&
                localPaths.Count > 0)
            {
                return localPaths;
            }

            // On failure or cancellation, the stage folder is deleted and the peer's error
            // message, or a default text, is thrown as IOException.
            if (_history.TryGetValue(transferId, out var snap) &&
                snap.Status is FileTransferStatus.Failed or FileTransferStatus.Cancelled)
            {
                FilePathSafetyValidator.TryDeleteDirectorySafe(stageDirectory);
                throw new IOException(snap.ErrorMessage ?? "Không thể tải tệp Clipboard từ máy đối tác.");
            }

            // A completion without committed paths yields an empty list rather than an exception.
            return Array.Empty<string>();
        }
        finally
        {
            // These entries are removed even if no offer ever arrived. A later offer with this id
            // then falls back to the default directory without extraction.
            _extractArchiveDownloadFlags.TryRemove(transferGuid, out _);
            _requestedDownloadSaveDirs.TryRemove(transferGuid, out _);
        }
    }

    /// <summary>
    /// Chờ cho khi tệp tin tải về/up xong hoàn toàn (thành công hoặc bị hủy).
    /// </summary>
    public async Task WaitForTransferCompletionAsync(string transferId, CancellationToken ct = default)
    {
        // A finished transfer has no waiter left, because OnTransferProgress removes it. An id
        // with neither a finished history entry nor a waiter returns immediately.
        if (_history.TryGetValue(transferId, out var snap) &&
            (snap.Status == FileTransferStatus.Completed || snap.Status == FileTransferStatus.Failed || snap.Status == FileTransferStatus.Cancelled))
        {
            return;
        }

        if (_transferCompletionWaiters.TryGetValue(transferId, out var tcs))
        {
            // Only the caller's token stops this wait. The transfer itself is not cancelled by it.
            await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Hủy transfer cục bộ và thông báo đội bên kia.</summary>
    public async Task CancelTransferAsync(string transferId, string? reason = null, CancellationToken ct = default)
    {
        // Local state is torn down first, then the peer is told.
        await HandleCancelInternalAsync(transferId, reason).ConfigureAwait(false);

        var cancelMessage = new FileTransferCancelMessage(_sessionId, transferId, reason);
        await _sendControlAsync(cancelMessage).ConfigureAwait(false);
    }

    /// <summary>Xử lý các thông điệp điều khiển liên quan tới giao nhận tệp.</summary>
    public async Task<bool> TryHandleControlMessageAsync(ControlMessage message, CancellationToken ct = default)
    {
        // After disposal, messages are reported as unhandled.
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        if (message is FileBrowserListResponseMessage dirResponse)
        {
            // A response whose request already timed out finds no waiter, but it is still reported
            // through the event.
            if (_pendingDirectoryRequests.TryRemove(dirResponse.RequestId, out var waiter))
            {
                waiter.TrySetResult(dirResponse);
            }

            DirectoryListingReceived?.Invoke(this, dirResponse);
            return true;
        }

        if (message is FileTransferAcceptMessage accept)
        {
            // Accepts for unknown or unparsable ids are consumed without effect.
            if (Guid.TryParse(accept.TransferId, out var guid) &&
                _outboundUploads.TryGetValue(guid, out var uploadCtx))
            {
                uploadCtx.OnAcceptDecision(accept.Accepted, accept.Message);

                // A rejected upload leaves the map, so later acks or completions no longer reach
                // it.
                if (!accept.Accepted)
                    _outboundUploads.TryRemove(guid, out _);
            }

            return true;
        }

        // Only offers flowing toward this client are handled. Other offers fall through and return
        // false.
        if (message is FileTransferOfferMessage offer &&
            offer.Direction == FileTransferDirection.ServerToClient)
        {
            await HandleInboundDownloadOfferAsync(offer).ConfigureAwait(false);
            return true;
        }

        if (message is FileTransferCompleteMessage done)
        {
            if (Guid.TryParse(done.TransferId, out var guid))
            {
                // The save directory is dropped whatever the direction of the completed transfer.
                _requestedDownloadSaveDirs.TryRemove(guid, out _);

                if (_outboundUploads.TryRemove(guid, out var uploadCtx))
                {
                    uploadCtx.OnPeerCompleted(done.Success, done.SavedDirectoryPath, done.ErrorMessage);
                    await uploadCtx.DisposeAsync().ConfigureAwait(false);
                }
                else if (!done.Success)
                {
                    // A download already receiving is closed first, so its open part file is deleted.
                    if (_inboundDownloads.TryRemove(guid, out var failedSink))
                    {
                        await failedSink.CancelAndCleanupAsync(done.ErrorMessage).ConfigureAwait(false);
                        await failedSink.DisposeAsync().ConfigureAwait(false);
                    }

                    var snapshot = new FileTransferProgressSnapshot(
                        done.TransferId,
                        FileTransferDirection.ServerToClient,
                        FileTransferStatus.Failed,
                        string.Empty,
                        0,
                        0,
                        0,
                        0,
                        0,
                        null,
                        done.ErrorMessage ?? "Tải tệp thất bại.");

                    OnTransferProgress(snapshot);
                }
            }

            return true;
        }

        if (message is FileTransferCancelMessage cancel)
        {
            await HandleCancelInternalAsync(cancel.TransferId, cancel.Reason).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>Xử lý nhị phân: Ack nhận được cho upload hoặc chunk tải về.</summary>
    public async Task<bool> TryHandleBinaryPacketAsync(ReadOnlyMemory<byte> packet, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        // Packets of unknown or unreadable type are left to other handlers.
        if (!BinaryPacketSerializer.TryPeekPacketType(packet.Span, out var type))
            return false;

        if (type == BinaryPacketType.FileChunkAck)
        {
            if (BinaryPacketSerializer.TryReadFileChunkAck(packet.Span, out var ack) &&
                _outboundUploads.TryGetValue(ack.TransferId, out var uploadCtx))
            {
                uploadCtx.OnAckReceived(ack.AckedChunkSeq);
            }

            return true;
        }

        if (type == BinaryPacketType.FileChunk)
        {
            if (BinaryPacketSerializer.TryReadFileChunk(packet.Span, out var chunk, out _) &&
                _inboundDownloads.TryGetValue(chunk.TransferId, out var sink))
            {
                // The chunk payload is everything after the first 25 bytes of the received packet,
                // passed as a slice of the same memory.
                await sink.ProcessChunkAsync(chunk, packet[BinaryPacketSerializer.FileChunkHeaderSize..], ct).ConfigureAwait(false);

                // After every chunk, a terminal status ends the inbound transfer. The sink is
                // removed before disposal, so later chunks for the same id find no sink and are
                // consumed without effect.
                if (sink.LatestSnapshot.Status is FileTransferStatus.Completed
                    or FileTransferStatus.Failed
                    or FileTransferStatus.Cancelled)
                {
                    _inboundDownloads.TryRemove(chunk.TransferId, out _);
                    await sink.DisposeAsync().ConfigureAwait(false);
                }
            }

            return true;
        }

        return false;
    }

    private async Task HandleInboundDownloadOfferAsync(FileTransferOfferMessage offer)
    {
        // An unparsable id or an empty file list rejects the offer before anything is allocated.
        if (!Guid.TryParse(offer.TransferId, out var guid) || offer.Files is null || offer.Files.Count == 0)
        {
            var accept = new FileTransferAcceptMessage(_sessionId, offer.TransferId, false, "Gói đề nghị tải tệp không hợp lệ.");
            await _sendControlAsync(accept).ConfigureAwait(false);
            return;
        }

        // TryRemove consumes the requested directory. An offer with no matching request, or with a
        // blank entry, is saved to the default download directory.
        var targetDir = _requestedDownloadSaveDirs.TryRemove(guid, out var requestedDir) && !string.IsNullOrWhiteSpace(requestedDir)
            ? requestedDir
            : _defaultDownloadDirectory;

        // Extraction happens only when a flag was stored for this id and is true, which only the
        // clipboard-staging pull does.
        bool extract = _extractArchiveDownloadFlags.TryRemove(guid, out var extractNeeded) && extractNeeded;

        var expected = new List<InboundExpectedFileItem>(offer.Files.Count);
        long total = 0L;

        foreach (var item in offer.Files)
        {
            // err starts as null because a negative size short-circuits the condition before
            // TrySanitizeFileName can assign it.
            string? err = null;
            // One bad item rejects the whole offer. The message is the validator's reason, or the
            // default text when only the size was negative.
            if (item.SizeBytes < 0L || !FilePathSafetyValidator.TrySanitizeFileName(item.FileName, out var safe, out err))
            {
                var reject = new FileTransferAcceptMessage(
                    _sessionId,
                    offer.TransferId,
                    false,
                    err ?? "Tên tệp tải về không hợp lệ.");

                await _sendControlAsync(reject).ConfigureAwait(false);
                return;
            }

            expected.Add(new InboundExpectedFileItem(safe, item.SizeBytes, item.IsDirectoryArchive));
            total += item.SizeBytes;
        }

        try
        {
            // The folder is checked after the names, and its failure message is sent back to the
            // peer as the rejection reason.
            targetDir = FilePathSafetyValidator.EnsureSafeWriteDirectory(targetDir);
        }
        catch (Exception ex)
        {
            var rejectSandbox = new FileTransferAcceptMessage(_sessionId, offer.TransferId, false, ex.Message);
            await _sendControlAsync(rejectSandbox).ConfigureAwait(false);
            return;
        }

        var sink = new InboundFileTransferSink(
            _sessionId,
            guid,
            offer.TransferId,
            FileTransferDirection.ServerToClient,
            targetDir,
            expected,
            total,
            _sendControlAsync,
            _sendBinaryAsync,
            OnTransferProgress,
            extractDirectoryArchives: extract);

        // The sink is registered before Accept is sent, so the first chunk that follows the
        // acceptance finds it.
        _inboundDownloads[guid] = sink;

        var ok = new FileTransferAcceptMessage(_sessionId, offer.TransferId, true);
        await _sendControlAsync(ok).ConfigureAwait(false);
    }

    private async Task HandleCancelInternalAsync(string transferId, string? reason)
    {
        if (!Guid.TryParse(transferId, out var guid))
            return;

        // Removing the save directory means a later offer with this id lands in the default
        // download directory.
        _requestedDownloadSaveDirs.TryRemove(guid, out _);

        if (_outboundUploads.TryRemove(guid, out var up))
        {
            up.CancelLocalOrRemote(reason);
            await up.DisposeAsync().ConfigureAwait(false);
        }

        if (_inboundDownloads.TryRemove(guid, out var down))
        {
            await down.CancelAndCleanupAsync(reason).ConfigureAwait(false);
            await down.DisposeAsync().ConfigureAwait(false);
        }

        // A download cancelled before its offer arrived has no sink yet, so this terminal snapshot
        // is what ends its wait.
        if (up is null && down is null && _transferCompletionWaiters.ContainsKey(transferId))
        {
            OnTransferProgress(new FileTransferProgressSnapshot(
                transferId,
                FileTransferDirection.ServerToClient,
                FileTransferStatus.Cancelled,
                string.Empty,
                0,
                0,
                0,
                0,
                0,
                null,
                reason ?? "Đã hủy nhận tệp."));
        }
    }

    /// <summary>
    /// Ghi nhận history cho Transfer HUD trước khi đẩy sự kiện thay đổi phần trăm/nhịp chuyển.
    /// </summary>
    private void OnTransferProgress(FileTransferProgressSnapshot snapshot)
    {
        // History is written before the event and before the waiter completes. This lets handlers
        // calling GetTransfersSnapshot, and WaitForTransferCompletionAsync's history check,
        // already see the new status.
        _history[snapshot.TransferId] = snapshot;

        // Committed paths are kept only for a completed download that wrote at least one file,
        // before the waiter is released: they are what PullRemoteClipboardFilesToLocalClipboardAsync
        // picks up after its wait.
        if (snapshot.Status == FileTransferStatus.Completed && Guid.TryParse(snapshot.TransferId, out var guid) &&
            _inboundDownloads.TryGetValue(guid, out var sink) && sink.FinalCommittedPaths.Count > 0)
        {
            _completedStagedLocalPaths[guid] = sink.FinalCommittedPaths;
        }

        TransferProgressChanged?.Invoke(this, snapshot);

        if (snapshot.Status == FileTransferStatus.Completed ||
            snapshot.Status == FileTransferStatus.Failed ||
            snapshot.Status == FileTransferStatus.Cancelled)
        {
            // Only the first terminal snapshot completes the waiter, because it is removed here.
            if (_transferCompletionWaiters.TryRemove(snapshot.TransferId, out var tcs))
            {
                tcs.TrySetResult();
            }
        }
    }

    // -------------------------------------------------------------
    // Giải phóng tài nguyên
    // -------------------------------------------------------------

    /// <summary>Làm trống hàng đợi, hủy tác vụ trong nền và cọ rửa tài nguyên.</summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run once, even under concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        foreach (var key in _pendingDirectoryRequests.Keys)
        {
            // Pending directory requests are cancelled, so their awaiters get
            // TaskCanceledException.
            if (_pendingDirectoryRequests.TryRemove(key, out var waiter))
                waiter.TrySetCanceled();
        }

        foreach (var kv in _outboundUploads)
        {
            if (_outboundUploads.TryRemove(kv.Key, out var ctx))
                await ctx.DisposeAsync().ConfigureAwait(false);
        }

        foreach (var kv in _inboundDownloads)
        {
            if (_inboundDownloads.TryRemove(kv.Key, out var sink))
                await sink.DisposeAsync().ConfigureAwait(false);
        }

        foreach (var key in _transferCompletionWaiters.Keys)
        {
            // Completion waiters are completed normally rather than cancelled, so waiting callers
            // return without an exception.
            if (_transferCompletionWaiters.TryRemove(key, out var tcs))
                tcs.TrySetResult();
        }
    }
}

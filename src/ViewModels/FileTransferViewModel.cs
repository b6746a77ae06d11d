/*
 * Drives a remote file browser and transfer list for a live remote-desktop session. Directory
 * listings come back from the session orchestrator and are rebuilt into RemoteEntries, whose rows
 * call back here to open folders, download files or report selection changes. Upload and download
 * requests are passed to the session, and results show up in StatusFeedback. Session events keep
 * Transfers, the clipboard counters and command availability in step, and each event handler goes
 * through DispatchToUi. The three event subscriptions made in the constructor are released only by
 * Dispose.
 */
using System.Collections.ObjectModel;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.ViewModels;

public sealed class FileTransferViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of directory listings, transfer calls and the three events subscribed in the
    /// constructor.
    /// </summary>
    private readonly IClientSessionOrchestrator _session;
    private readonly Action<string> _openLocalFolderAction; // Mở rộng để có thể Test trực tiếp mà không bật Explorer thật
    /// <summary>
    /// Null means the quick-access view. The path is set only from a listing response, never from
    /// the requested path.
    /// </summary>
    private string? _currentRemotePath;
    /// <summary>
    /// Parent reported by the last successful listing; NavigateUpAsync sends it, and null leads
    /// back to quick access.
    /// </summary>
    private string? _parentRemotePath;
    private bool _isLoadingDirectory;
    private string? _browserErrorMessage;
    private string? _statusFeedback;
    /// <summary>
    /// Int rather than bool so Interlocked.Exchange can make Dispose run its body once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Cleared and refilled on every successful listing, so rows never outlive the folder they came
    /// from.
    /// </summary>
    public ObservableCollection<RemoteFileEntryItemViewModel> RemoteEntries { get; } = [];

    /// <summary>
    /// Newest job first, since UpsertTransferJobOnUi inserts at index 0.
    /// </summary>
    public ObservableCollection<FileTransferJobItemViewModel> Transfers { get; } = [];

    public FileTransferViewModel(IClientSessionOrchestrator session, Action<string>? openLocalFolderOverride = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _openLocalFolderAction = openLocalFolderOverride ?? DefaultOpenLocalFolder;

        // These predicates are only re-read when NotifyCanExecuteChanged runs, which the
        // IsLoadingDirectory setter, NotifySelectionChanged and OnSessionStateChanged do.
        OpenQuickRootsCommand = new AsyncRelayCommand(
            () => NavigateRemoteDirectoryAsync(null),
            () => IsSessionLive && !IsLoadingDirectory);

        NavigateUpCommand = new AsyncRelayCommand(
            NavigateUpAsync,
            () => CanNavigateUp);

        RefreshDirectoryCommand = new AsyncRelayCommand(
            () => NavigateRemoteDirectoryAsync(_currentRemotePath),
            () => IsSessionLive && !IsLoadingDirectory);

        DownloadSelectedCommand = new AsyncRelayCommand(
            DownloadSelectedFilesAsync,
            () => CanDownloadSelected);

        PullRemoteClipboardFilesCommand = new AsyncRelayCommand(
            PullRemoteClipboardFilesAsync,
            () => IsSessionLive);

        OpenLocalDownloadsCommand = new RelayCommand(OpenLocalDownloadsFolder);

        // Subscriptions keep this instance reachable from the session until Dispose removes them.
        _session.FileTransferProgressChanged += OnFileTransferProgressChanged;
        _session.RemoteClipboardFilesAvailable += OnRemoteClipboardFilesAvailable;
        _session.StateChanged += OnSessionStateChanged;

        // Seeds rows for transfers already running before this view model existed. This is called
        // directly, not through DispatchToUi.
        foreach (FileTransferProgressSnapshot snapshot in _session.GetFileTransfersSnapshot())
        {
            UpsertTransferJobOnUi(snapshot);
        }
    }

    public AsyncRelayCommand OpenQuickRootsCommand { get; }
    public AsyncRelayCommand NavigateUpCommand { get; }
    public AsyncRelayCommand RefreshDirectoryCommand { get; }
    public AsyncRelayCommand DownloadSelectedCommand { get; }
    public AsyncRelayCommand PullRemoteClipboardFilesCommand { get; }
    public RelayCommand OpenLocalDownloadsCommand { get; }

    /// <summary>
    /// Read live from the session. The bindings learn of changes only from the clipboard and
    /// state-change handlers.
    /// </summary>
    public int RemoteClipboardFilesCount => _session.RemoteClipboardFileNames.Count;
    public bool HasRemoteClipboardFiles => RemoteClipboardFilesCount > 0;
    public string PullClipboardButtonText => HasRemoteClipboardFiles
        ? $"Tải tệp Copy từ máy đích ({RemoteClipboardFilesCount})"
        : "Tải tệp Copy từ máy đích";

    /// <summary>
    /// Shows the formatted ID when normalisation succeeds; otherwise the raw ID, or "---" when that
    /// is null.
    /// </summary>
    public string FormattedTargetId =>
            Protocol.Identity.DeviceIdentityHelper.TryNormalizeDeviceId(_session.TargetDeviceId, out string normalized)
            ? Protocol.Identity.DeviceIdentityHelper.FormatDeviceId(normalized)
            : _session.TargetDeviceId ?? "---";

    public string WindowTitle => string.IsNullOrWhiteSpace(_session.RemoteHostDisplayName)
        ? $"RemoteDesk — Truyền tệp & Duyệt thư mục • {FormattedTargetId}"
        : $"RemoteDesk — Truyền tệp & Duyệt thư mục • {_session.RemoteHostDisplayName} ({FormattedTargetId})";

    public bool IsSessionLive => _session.State == ClientSessionState.Connected;

    /// <summary>Thư mục bấm mở; null = màn hình truy cập nhanh.</summary>
    public string? CurrentRemotePath => _currentRemotePath;

    public string CurrentRemotePathDisplay => string.IsNullOrWhiteSpace(_currentRemotePath)
        ? "Truy cập nhanh (Desktop • Downloads • Documents • Ổ đĩa)"
        : _currentRemotePath!;

    public string UploadDestinationHint => string.IsNullOrWhiteSpace(_currentRemotePath)
        ? "Tệp gửi lên sẽ lưu vào thư mục Downloads\\RemoteDesk của máy đối tác."
        : "Tệp gửi lên sẽ lưu trực tiếp vào: " + _currentRemotePath!;

    /// <summary>
    /// _parentRemotePath is not checked, so going up from a top folder with no parent lands on
    /// quick access.
    /// </summary>
    public bool CanNavigateUp => IsSessionLive
                                  && !_isLoadingDirectory
                                  && !string.IsNullOrWhiteSpace(_currentRemotePath);

    public bool IsLoadingDirectory
    {
        get => _isLoadingDirectory;
        private set
        {
            // SetProperty returns true only on an actual change, so the dependent notifications
            // fire once per transition.
            if (SetProperty(ref _isLoadingDirectory, value))
            {
                OnPropertyChanged(nameof(CanNavigateUp));
                OpenQuickRootsCommand.NotifyCanExecuteChanged();
                NavigateUpCommand.NotifyCanExecuteChanged();
                RefreshDirectoryCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? BrowserErrorMessage
    {
        get => _browserErrorMessage;
        private set
        {
            if (SetProperty(ref _browserErrorMessage, value))
                OnPropertyChanged(nameof(HasBrowserError));
        }
    }

    public bool HasBrowserError => !string.IsNullOrWhiteSpace(_browserErrorMessage);

    public string? StatusFeedback
    {
        get => _statusFeedback;
        private set
        {
            if (SetProperty(ref _statusFeedback, value)) OnPropertyChanged(nameof(HasStatusFeedback));
        }
    }

    public bool HasStatusFeedback => !string.IsNullOrWhiteSpace(_statusFeedback);

    public bool HasTransfers => Transfers.Count > 0;
    public bool HasNoTransfers => Transfers.Count == 0;
    /// <summary>
    /// Not raised by collection changes; only the finally block of NavigateRemoteDirectoryAsync
    /// announces it.
    /// </summary>
    public bool HasNoRemoteEntries => !IsLoadingDirectory && RemoteEntries.Count == 0 && !HasBrowserError;
    /// <summary>
    /// Selected folders are ignored; only files count toward the download.
    /// </summary>
    public bool CanDownloadSelected => IsSessionLive && RemoteEntries.Any(e => e.IsFile && e.IsSelected);

    /// <summary>Mở màn hình truy cập nhanh khi phiên vừa lên.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Unlike NavigateRemoteDirectoryAsync, a dead session here leaves BrowserErrorMessage
        // untouched.
        if (!IsSessionLive) return;
        await NavigateRemoteDirectoryAsync(null, ct).ConfigureAwait(true);
    }

    public async Task NavigateRemoteDirectoryAsync(string? directoryPath, CancellationToken ct = default)
    {
        if (!IsSessionLive)
        {
            BrowserErrorMessage = "Phiên điều khiển đã ngắt kết nối.";
            return;
        }

        // Set before the request so the navigation commands are disabled while it is in flight;
        // finally always clears it.
        IsLoadingDirectory = true;
        BrowserErrorMessage = null;

        try
        {
            FileBrowserListResponseMessage listing =
                await _session.RequestRemoteDirectoryListAsync(directoryPath, ct).ConfigureAwait(true);

            // Taking the path from the response lets a null request resolve to whatever path the
            // host reports. Whitespace is normalised to null.
            _currentRemotePath = string.IsNullOrWhiteSpace(listing.CurrentPath) ? null : listing.CurrentPath;
            _parentRemotePath = string.IsNullOrWhiteSpace(listing.ParentPath) ? null : listing.ParentPath;

            OnPropertyChanged(nameof(CurrentRemotePath));
            OnPropertyChanged(nameof(CurrentRemotePathDisplay));
            OnPropertyChanged(nameof(UploadDestinationHint));
            OnPropertyChanged(nameof(CanNavigateUp));

            // Entries are only replaced after a successful response, so on an exception the
            // previous folder's rows stay visible.
            RemoteEntries.Clear();

            if (listing.Entries is not null)
            {
                foreach (RemoteFileEntry entry in listing.Entries)
                {
                    // Both callbacks discard their tasks. Each target method catches its own
                    // exceptions and reports them through BrowserErrorMessage or StatusFeedback.
                    RemoteEntries.Add(new RemoteFileEntryItemViewModel(
                        entry,
                        path => _ = NavigateRemoteDirectoryAsync(path),
                        path => _ = DownloadRemoteFilesAsync([path]),
                        NotifySelectionChanged));
                }
            }

            // A response may carry entries and an error together; the entries are still shown.
            if (!string.IsNullOrWhiteSpace(listing.ErrorMessage))
            {
                BrowserErrorMessage = UserFacingErrorFormatter.TranslateRawMessage(
                    listing.ErrorMessage,
                    "Không thể đọc thư mục này trên máy đối tác.");
            }
        }
        catch (Exception ex)
        {
            BrowserErrorMessage = UserFacingErrorFormatter.FormatException(
                ex,
                "Không thể tải danh sách thư mục từ máy đối tác.");
        }
        finally
        {
            // Clearing the flag first matters: HasNoRemoteEntries reads IsLoadingDirectory and
            // would otherwise still report false.
            IsLoadingDirectory = false;
            OnPropertyChanged(nameof(HasNoRemoteEntries));
            NotifySelectionChanged();
        }
    }

    public async Task UploadLocalFilesAsync(IReadOnlyList<string> localFilePaths, bool uploadToCurrentBrowsedFolder = true, CancellationToken ct = default)
    {
        // Null or empty input is ignored without feedback.
        if (localFilePaths is null || localFilePaths.Count == 0) return;

        if (!IsSessionLive)
        {
            StatusFeedback = "Không thể gửi tệp vì phiên điều khiển đã kết thúc.";
            return;
        }

        // A null destination is left for the host to choose, which UploadDestinationHint shows in
        // the quick-access view.
        string? remoteDest = uploadToCurrentBrowsedFolder && !string.IsNullOrWhiteSpace(_currentRemotePath)
            ? _currentRemotePath
            : null;

        try
        {
            await _session.UploadFilesToRemoteAsync(localFilePaths, remoteDest, ct).ConfigureAwait(true);

            // The summary is written only after the session accepts the upload. It inspects the
            // local file system again for each path.
            StatusFeedback = DescribeUploadSelection(localFilePaths);
        }
        catch (Exception ex)
        {
            StatusFeedback = UserFacingErrorFormatter.FormatException(
                ex,
                "Không thể bắt đầu gửi tệp.");
        }
    }

    /// <summary>Tóm tắt lựa chọn gửi dạng tệp lẻ/thư mục rõ ràng; thư mục rỗng được gắn nhãn ngắn.</summary>
    public static string DescribeUploadSelection(IReadOnlyList<string> localPaths)
    {
        ArgumentNullException.ThrowIfNull(localPaths);

        var fileCount = 0;
        var folderCount = 0;
        var emptyFolderCount = 0;

        // Blank paths, and paths that are neither an existing file nor directory, are skipped and
        // counted nowhere. Example: ["a.txt", "emptyDir", "photos"] with photos non-empty gives
        // fileCount 1, folderCount 2 and emptyFolderCount 1, so the files-and-folders message is
        // used and the empty-folder hint is appended.
        foreach (string rawPath in localPaths)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                continue;

            // The trimmed path is the one checked; the original string passed to the session is
            // not changed.
            string full = rawPath.Trim();
            if (File.Exists(full))
            {
                fileCount++;
                continue;
            }

            if (!Directory.Exists(full))
                continue;

            folderCount++;

            try
            {
                // Any() stops at the first entry, so large folders are not fully enumerated. If
                // enumeration throws, the folder stays counted but not as empty.
                bool isEmpty = !Directory.EnumerateFileSystemEntries(full).Any();
                if (isEmpty)
                    emptyFolderCount++;
            }
            catch
            {
                // best effort — không chặn toast.
            }
        }

        // With no folders, the file-only message is used even when fileCount is 0 because every
        // path was missing.
        if (folderCount == 0)
            return $"Đã bắt đầu gửi {fileCount} tệp sang máy đối tác.";

        string folderLine = $"{folderCount} thư mục (giữ nguyên toàn bộ thư mục con)";
        string mixed = fileCount > 0
            ? $"{fileCount} tệp và {folderLine}"
            : folderLine;
        string emptyHint = emptyFolderCount > 0
            ? $" Thư mục rỗng ({emptyFolderCount}) vẫn được tạo nguyên cấu trúc ở máy đích."
            : string.Empty;

        return "Đã bắt đầu gửi " + mixed + " sang máy đối tác." + emptyHint;
    }

    public async Task DownloadRemoteFilesAsync(IReadOnlyList<string> remotePaths, CancellationToken ct = default)
    {
        if (remotePaths is null || remotePaths.Count == 0) return;

        if (!IsSessionLive)
        {
            StatusFeedback = "Không thể tải tệp vì phiên điều khiển đã kết thúc.";
            return;
        }

        try
        {
            // A null local destination leaves the choice to the session; the status text assumes
            // it is DefaultDownloadDirectory.
            await _session.DownloadFilesFromRemoteAsync(remotePaths, null, ct).ConfigureAwait(true);
            // The count is the number of paths requested, not the number confirmed by the host.
            StatusFeedback = $"Đang tải {remotePaths.Count} tệp về thư mục {_session.DefaultDownloadDirectory}...";
        }
        catch (Exception ex)
        {
            StatusFeedback = UserFacingErrorFormatter.FormatException(
                ex,
                "Không thể tải tệp từ máy đối tác.");
        }
    }

    public static string FormatByteSize(long bytes)
    {
        // Negative sizes also show as "0 B". Traces: 1536 gives kbVal 1.5, shown as "1.5 KB";
        // 1048576 gives mbVal 1.0, shown as "1.0 MB"; anything at or above 1024 MB is shown in GB
        // with two decimals.
        if (bytes <= 0) return "0 B";
        const double kb = 1024d;
        if (bytes < kb) return $"{bytes} B";

        double kbVal = bytes / kb;
        if (kbVal < kb) return $"{kbVal:0.0} KB";

        double mbVal = kbVal / kb;
        if (mbVal < kb) return $"{mbVal:0.0} MB";

        double gbVal = mbVal / kb;
        return $"{gbVal:0.00} GB";
    }

    /// <summary>
    /// Below 1 MiB/s the value is shown in whole KB. Example: 512000 B/s is about 0.49 MB, so the
    /// result is "500 KB/s", while 2097152 B/s gives "2.0 MB/s".
    /// </summary>
    public static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec <= 0d) return "0 KB/s";
        const double mb = 1024 * 1024;
        double mbVal = bytesPerSec / mb;
        return mbVal >= 1d ? $"{mbVal:0.0} MB/s" : $"{bytesPerSec / 1024d:0} KB/s";
    }

    public void Dispose()
    {
        // Repeated or concurrent calls unsubscribe only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _session.FileTransferProgressChanged -= OnFileTransferProgressChanged;
        _session.RemoteClipboardFilesAvailable -= OnRemoteClipboardFilesAvailable;
        _session.StateChanged -= OnSessionStateChanged;
    }

    #region Navigation & Broadcasting Handlers

    private Task NavigateUpAsync()
    {
        // Whitespace is normalised to null, which asks for the quick-access view.
        string? parent = string.IsNullOrWhiteSpace(_parentRemotePath) ? null : _parentRemotePath;
        return NavigateRemoteDirectoryAsync(parent);
    }

    private async Task DownloadSelectedFilesAsync()
    {
        // Paths are copied to an array before awaiting, so a listing refresh during the download
        // cannot change what is sent.
        string[] paths = RemoteEntries.Where(e => e.IsFile && e.IsSelected).Select(e => e.FullPath).ToArray();
        if (paths.Length == 0) return;

        await DownloadRemoteFilesAsync(paths).ConfigureAwait(true);

        // Selection is cleared even when the download failed, because DownloadRemoteFilesAsync
        // swallows its errors.
        foreach (RemoteFileEntryItemViewModel e in RemoteEntries) e.IsSelected = false;
    }

    private async Task PullRemoteClipboardFilesAsync()
    {
        if (!IsSessionLive) return;
        try
        {
            // A null destination lets the session pick the folder, matching the
            // Downloads\RemoteDesk location in the status text.
            await _session.PullRemoteClipboardFilesAsync(null).ConfigureAwait(true);
            StatusFeedback = "Đang tải tệp vừa Copy từ Clipboard máy đối tác về thư mục Downloads\\RemoteDesk...";
        }
        catch (Exception ex)
        {
            StatusFeedback = UserFacingErrorFormatter.FormatException(ex, "Không thể tải tệp từ Clipboard máy đối tác.");
        }
    }

    private void OnRemoteClipboardFilesAvailable(object? sender, HostClipboardFilesAvailableMessage e)
    {
        // The message payload is unused; the three properties re-read the count from the session.
        DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(RemoteClipboardFilesCount));
            OnPropertyChanged(nameof(HasRemoteClipboardFiles));
            OnPropertyChanged(nameof(PullClipboardButtonText));
        });
    }

    private void OpenLocalDownloadsFolder()
    {
        string localDir = _session.DefaultDownloadDirectory;
        try
        {
            // Ensures the folder exists before opening it; this does nothing if it is already
            // there.
            Directory.CreateDirectory(localDir);
            _openLocalFolderAction(localDir);
        }
        catch (Exception ex)
        {
            StatusFeedback = UserFacingErrorFormatter.FormatException(ex, "Không thể mở thư mục tải về.");
        }
    }

    private static void DefaultOpenLocalFolder(string directoryPath)
    {
        // The path is quoted so folders with spaces reach Explorer as one argument.
        var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{directoryPath}\"")
        {
            UseShellExecute = true
        };
        // The Process handle is disposed at once, and Explorer keeps running. A null return from
        // Start is fine in a using statement.
        using (var p = System.Diagnostics.Process.Start(psi)) { }
    }

    /// <summary>
    /// CanDownloadSelected is computed, so it must be re-announced whenever any row's selection or
    /// the entry list changes.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(CanDownloadSelected));
        DownloadSelectedCommand.NotifyCanExecuteChanged();
    }

    private void OnFileTransferProgressChanged(object? sender, FileTransferProgressSnapshot snapshot)
    {
        DispatchToUi(() =>
        {
            UpsertTransferJobOnUi(snapshot);

            // Phát hiện tải lên hoàn tất -> tự động tải lại thư mục từ xa để thấy tệp mới xuất hiện
            if (snapshot.Direction == FileTransferDirection.ClientToHost &&
                snapshot.Status == FileTransferStatus.Completed &&
                !string.IsNullOrWhiteSpace(_currentRemotePath))
            {
                // Every completed upload refreshes the open folder, and each refresh is discarded
                // fire-and-forget. No refresh happens in quick access, because no concrete folder
                // is open.
                _ = NavigateRemoteDirectoryAsync(_currentRemotePath);
            }
        });
    }

    private void UpsertTransferJobOnUi(FileTransferProgressSnapshot snapshot)
    {
        // A linear search with ordinal comparison, so transfer IDs must match exactly, including
        // case.
        FileTransferJobItemViewModel? existing =
            Transfers.FirstOrDefault(t => string.Equals(t.TransferId, snapshot.TransferId, StringComparison.Ordinal));

        if (existing is not null)
        {
            existing.ApplySnapshot(snapshot);
            return;
        }

        // The cancel callback always sends the reason "UserCancelled" for the row's transfer ID.
        Transfers.Insert(0, new FileTransferJobItemViewModel(
            snapshot,
            id => _session.CancelFileTransferAsync(id, "UserCancelled")));

        // The count changes only on insertion, so only this path raises the two transfer-count
        // properties.
        OnPropertyChanged(nameof(HasTransfers));
        OnPropertyChanged(nameof(HasNoTransfers));
    }

    /// <summary>
    /// Raises every property and command that depends on IsSessionLive, since the session state is
    /// never cached here.
    /// </summary>
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        DispatchToUi(() =>
        {
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(IsSessionLive));
            OnPropertyChanged(nameof(CanNavigateUp));
            OnPropertyChanged(nameof(CanDownloadSelected));
            OnPropertyChanged(nameof(RemoteClipboardFilesCount));
            OnPropertyChanged(nameof(HasRemoteClipboardFiles));
            OnPropertyChanged(nameof(PullClipboardButtonText));
            OpenQuickRootsCommand.NotifyCanExecuteChanged();
            NavigateUpCommand.NotifyCanExecuteChanged();
            RefreshDirectoryCommand.NotifyCanExecuteChanged();
            DownloadSelectedCommand.NotifyCanExecuteChanged();
            PullRemoteClipboardFilesCommand.NotifyCanExecuteChanged();
        });
    }

    #endregion
}

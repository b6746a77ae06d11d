using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace RemoteDesk.App.Sessions.Clipboard;

/// <summary>Who put the current clipboard content there, as far as the viewer knows.</summary>
public enum ClipboardOwnerSide
{
    None,
    LocalFiles,
    Remote
}

/// <summary>
/// Reads and writes the Windows clipboard on the UI thread (text and file lists), retrying briefly
/// while another process holds it open. Local copies are reported through the two events; a text
/// or file list applied from the remote side is not reported back (echo guard).
/// </summary>
public sealed class SafeClipboardSynchronizer : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const int CLIPBRD_E_CANT_OPEN = unchecked((int)0x800401D0);
    private const int MaxAccessAttempts = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(40);

    private Dispatcher? _dispatcher;
    private HwndSource? _source;
    private IntPtr _hwnd;
    private string? _lastAppliedRemoteText;
    private IReadOnlyList<string> _lastAppliedRemoteFiles = [];
    private IReadOnlyList<string> _lastReportedLocalFiles = [];
    private bool _disposed;

    public SafeClipboardSynchronizer()
    {
        _dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
    }

    /// <summary>When off, local text copies are not raised as ready to send.</summary>
    public bool AutoSyncEnabled { get; set; }

    public event EventHandler<string>? LocalClipboardReadyToSend;

    /// <summary>A new local file copy (existing paths), or null once the clipboard holds no files.</summary>
    public event EventHandler<IReadOnlyList<string>?>? LocalClipboardFilesChanged;

    /// <summary>Listens for WM_CLIPBOARDUPDATE on the window, which must have its handle already.</summary>
    public void AttachToWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _dispatcher = window.Dispatcher;
        _hwnd = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
        AddClipboardFormatListener(_hwnd);
    }

    /// <summary>
    /// Trimmed full paths that exist as a file or directory, each once, in the given order.
    /// </summary>
    public static List<string> NormalizeExistingFileOrDirectoryPaths(IEnumerable<string> paths)
    {
        var result = new List<string>();
        if (paths is null)
        {
            return result;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string fullPath;
            try
            {
                fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw.Trim()));
            }
            catch
            {
                continue;
            }

            if ((File.Exists(fullPath) || Directory.Exists(fullPath)) && seen.Add(fullPath))
            {
                result.Add(fullPath);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the clipboard once: a file list is reported when it is new and not the one applied
    /// from the remote side; otherwise null is reported, and text is raised as ready to send when
    /// auto sync is on and it is not the text last applied from the remote side.
    /// </summary>
    public async Task PollLocalClipboardUpdateAsync()
    {
        if (_disposed)
        {
            return;
        }

        var (text, files) = await OnUiThreadAsync(() => TryAccessClipboardAsync(ReadLocalClipboard, (null, []), CancellationToken.None)).ConfigureAwait(true);
        if (_disposed)
        {
            return;
        }

        if (files.Count > 0)
        {
            if (!files.SequenceEqual(_lastAppliedRemoteFiles, StringComparer.OrdinalIgnoreCase) &&
                !files.SequenceEqual(_lastReportedLocalFiles, StringComparer.OrdinalIgnoreCase))
            {
                _lastReportedLocalFiles = files;
                LocalClipboardFilesChanged?.Invoke(this, files);
            }

            return;
        }

        _lastReportedLocalFiles = [];
        _lastAppliedRemoteFiles = [];
        LocalClipboardFilesChanged?.Invoke(this, null);

        if (string.IsNullOrEmpty(text) || string.Equals(text, _lastAppliedRemoteText, StringComparison.Ordinal))
        {
            return;
        }

        // Something else now holds the clipboard, so only the next remote text is guarded.
        _lastAppliedRemoteText = null;
        if (AutoSyncEnabled)
        {
            LocalClipboardReadyToSend?.Invoke(this, text);
        }
    }

    /// <summary>
    /// The local file copy was pasted to the remote side or replaced by a remote copy: copying the
    /// same files again is reported as a new copy.
    /// </summary>
    public void MarkLocalClipboardFilesConsumedOrOverridden()
    {
        _lastReportedLocalFiles = [];
    }

    /// <summary>Puts the staged files on the clipboard as a file drop list (CF_HDROP); throws when the clipboard stays unavailable.</summary>
    public Task ApplyRemoteClipboardFilesAsync(IReadOnlyList<string> localPaths, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(localPaths);
        ct.ThrowIfCancellationRequested();

        var paths = NormalizeExistingFileOrDirectoryPaths(localPaths);
        if (paths.Count == 0 || _disposed)
        {
            return Task.CompletedTask;
        }

        return OnUiThreadAsync(async () =>
        {
            _lastAppliedRemoteFiles = paths;
            var dropList = new StringCollection();
            dropList.AddRange(paths.ToArray());
            var data = new DataObject();
            data.SetFileDropList(dropList);
            await AccessWithRetryAsync(() =>
            {
                System.Windows.Clipboard.SetDataObject(data, copy: true);
                return true;
            }, ct).ConfigureAwait(true);
        });
    }

    /// <summary>Puts the remote text on the clipboard; a clipboard that stays unavailable is skipped.</summary>
    public Task ApplyRemoteClipboardTextAsync(string text)
    {
        if (string.IsNullOrEmpty(text) || _disposed)
        {
            return Task.CompletedTask;
        }

        return OnUiThreadAsync(async () =>
        {
            _lastAppliedRemoteText = text;
            await TryAccessClipboardAsync(() =>
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }, false, CancellationToken.None).ConfigureAwait(true);
        });
    }

    /// <summary>The clipboard's text for a manual send, whatever its origin; null when there is none.</summary>
    public Task<string?> TryReadOutboundClipboardNowAsync()
    {
        return OnUiThreadAsync(() => TryAccessClipboardAsync<string?>(
            () => System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null,
            null,
            CancellationToken.None));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var source = _source;
        var hwnd = _hwnd;
        _source = null;
        if (source is null)
        {
            return;
        }

        void Detach()
        {
            RemoveClipboardFormatListener(hwnd);
            if (!source.IsDisposed)
            {
                source.RemoveHook(WndProc);
            }
        }

        var dispatcher = source.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            Detach();
        }
        else if (!dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke(Detach);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            _ = PollLocalClipboardUpdateAsync();
        }

        return IntPtr.Zero;
    }

    private static (string? Text, IReadOnlyList<string> Files) ReadLocalClipboard()
    {
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            var dropList = System.Windows.Clipboard.GetFileDropList();
            return (null, NormalizeExistingFileOrDirectoryPaths(dropList.Cast<string>()));
        }

        return (System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null, []);
    }

    /// <summary>Runs on the owner dispatcher's thread (inline when already there or when there is none).</summary>
    private Task<T> OnUiThreadAsync<T>(Func<Task<T>> work)
    {
        var dispatcher = _dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return work();
        }

        return dispatcher.InvokeAsync(work).Task.Unwrap();
    }

    private Task OnUiThreadAsync(Func<Task> work)
    {
        var dispatcher = _dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return work();
        }

        return dispatcher.InvokeAsync(work).Task.Unwrap();
    }

    /// <summary>Any failure, after the retries, gives the fallback.</summary>
    private static async Task<T> TryAccessClipboardAsync<T>(Func<T> access, T fallback, CancellationToken ct)
    {
        try
        {
            return await AccessWithRetryAsync(access, ct).ConfigureAwait(true);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>Retries while another process holds the clipboard open (CLIPBRD_E_CANT_OPEN).</summary>
    private static async Task<T> AccessWithRetryAsync<T>(Func<T> access, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return access();
            }
            catch (COMException ex) when (ex.HResult == CLIPBRD_E_CANT_OPEN && attempt < MaxAccessAttempts)
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(true);
            }
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}

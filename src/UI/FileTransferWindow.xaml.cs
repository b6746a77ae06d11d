/*
 * Sends local files and folders to the partner machine through FileTransferViewModel, which is
 * initialized when the window loads and disposed when it closes. Paths come from a multi-select
 * file dialog, a folder dialog, or a drop onto the window; folder and drop paths are normalized
 * with SafeClipboardSynchronizer first, and each route ends in UploadLocalFilesAsync.
 */
using System.Windows;
using Microsoft.Win32;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.ViewModels;

namespace RemoteDesk.App.UI;

public partial class FileTransferWindow : Window
{
    private readonly FileTransferViewModel _viewModel;

    public FileTransferWindow(FileTransferViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;

        InitializeComponent();

        DataContext = _viewModel;

        // Initialization waits for Loaded; as an async lambda, its exceptions surface on the
        // dispatcher.
        Loaded += async (_, _) =>
        {
            await _viewModel.InitializeAsync().ConfigureAwait(true);
        };

        // Disposal is tied to Closed, after the window is gone.
        Closed += (_, _) => _viewModel.Dispose();
    }

    public FileTransferViewModel ViewModel => _viewModel;

    private async void OnChooseUploadFilesClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn tệp để gửi sang máy đối tác",
            Multiselect = true,
            CheckFileExists = true
        };

        // Dialog paths are passed on without normalization, relying on CheckFileExists.
        if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
        {
            await _viewModel.UploadLocalFilesAsync(dialog.FileNames).ConfigureAwait(true);
        }
    }

    private async void OnChooseUploadFolderClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Chọn thư mục để gửi nguyên cây (kể cả thư mục con và thư mục rỗng) sang máy đối tác",
            Multiselect = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Prefers FolderNames, falls back to the single FolderName, else an empty array, which the
        // count check below turns into a return.
        var picked = dialog.FolderNames is { Length: > 0 }
            ? dialog.FolderNames
            : (string.IsNullOrWhiteSpace(dialog.FolderName) ? Array.Empty<string>() : new[] { dialog.FolderName });

        var normalized = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(picked);
        if (normalized.Count == 0)
        {
            return;
        }

        await _viewModel.UploadLocalFilesAsync(normalized).ConfigureAwait(true);
    }

    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        // Same acceptance rule as the companion viewport, but no drag-over state is kept.
        e.Effects = _viewModel.IsSessionLive && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnWindowDrop(object sender, DragEventArgs e)
    {
        if (!_viewModel.IsSessionLive || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths || droppedPaths.Length == 0)
        {
            return;
        }

        var normalized = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(droppedPaths);
        if (normalized.Count == 0)
        {
            return;
        }

        await _viewModel.UploadLocalFilesAsync(normalized).ConfigureAwait(true);
    }
}

/*
 * Keeps this window's password box and the view model's NewUnattendedPassword in step in both
 * directions, and lets Ctrl+Shift+F12 run the toggle-server-URL command. Each programmatic write
 * to either side is wrapped in _suppressPasswordSync, so the PasswordChanged and PropertyChanged
 * handlers do not echo each other's writes back. The view model is initialized on Loaded, and the
 * key and property-change handlers are detached on Closed.
 */
using System.Windows;
using System.Windows.Input;
using RemoteDesk.App.ViewModels;

namespace RemoteDesk.App.UI;

public partial class ServiceConfigWindow : Window
{
    private readonly ServiceConfigViewModel _viewModel;
    /// <summary>
    /// True while this code itself writes one side of the password, so the change event that write
    /// raises is ignored.
    /// </summary>
    private bool _suppressPasswordSync;

    public ServiceConfigWindow(ServiceConfigViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        Loaded += async (_, _) => await _viewModel.InitializeAsync().ConfigureAwait(true);
        Closed += (_, _) =>
        {
            PreviewKeyDown -= OnWindowPreviewKeyDown;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        };
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the pressed key in SystemKey.
        Key effective = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must be exactly Control and Shift, so adding Alt stops the match.
        if (effective == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            _viewModel.ToggleServerUrlSectionCommand.Execute(null);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ServiceConfigViewModel.IsPasswordRevealed)
            or nameof(ServiceConfigViewModel.NewUnattendedPassword))
        {
            // A change to IsPasswordRevealed also re-pushes the text; the ordinal compare skips
            // the write when the box already holds that value.
            if (!_suppressPasswordSync
                && !string.Equals(ServiceUnattendedPasswordBox.Password, _viewModel.NewUnattendedPassword, StringComparison.Ordinal))
            {
                _suppressPasswordSync = true;
                try
                {
                    ServiceUnattendedPasswordBox.Password = _viewModel.NewUnattendedPassword;
                }
                finally
                {
                    _suppressPasswordSync = false;
                }
            }
        }
    }

    private void OnUnattendedPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressPasswordSync || sender is not System.Windows.Controls.PasswordBox passwordBox)
        {
            return;
        }
        _suppressPasswordSync = true;
        try
        {
            _viewModel.NewUnattendedPassword = passwordBox.Password;
        }
        finally
        {
            _suppressPasswordSync = false;
        }
    }

    private async void OnSavePasswordClicked(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveUnattendedPasswordCommand.ExecuteAsync(null).ConfigureAwait(true);
        // The box is cleared only if the view model's password is empty after the save.
        if (string.IsNullOrEmpty(_viewModel.NewUnattendedPassword))
        {
            _suppressPasswordSync = true;
            try
            {
                ServiceUnattendedPasswordBox.Clear();
            }
            finally
            {
                _suppressPasswordSync = false;
            }
        }
    }

    private async void OnClearPasswordClicked(object sender, RoutedEventArgs e)
    {
        await _viewModel.ClearUnattendedPasswordCommand.ExecuteAsync(null).ConfigureAwait(true);
        // The box is always cleared here, with the flag set so the emptied box does not write
        // back.
        _suppressPasswordSync = true;
        try
        {
            ServiceUnattendedPasswordBox.Clear();
        }
        finally
        {
            _suppressPasswordSync = false;
        }
    }
}

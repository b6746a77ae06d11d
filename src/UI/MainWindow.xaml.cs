/*
 * Code-behind for the main window: it wires keyboard shortcuts, clicks and focus requests to the
 * view model's commands, and keeps several controls in two-way sync with view model string
 * properties by hand. PasswordBox.Password is not a dependency property and cannot be data-bound,
 * so each password box is copied into the view model from its PasswordChanged handler and copied
 * back from the view model's PropertyChanged. Each sync pair has its own suppress flag, set while
 * one side is written, so that the echo from the other side is ignored instead of writing back
 * again. The constructor subscribes to the view model's events and the Closed handler removes
 * those subscriptions again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.App.ViewModels;

namespace RemoteDesk.App.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each flag covers exactly one control and view model pair, so an update in progress on one
    /// pair never blocks another pair. While a flag is true, both that pair's control change
    /// handler and its PropertyChanged branch return without writing.
    /// </summary>
    private bool _suppressTargetIdCaretSync;
    private bool _suppressTargetPasswordSync;
    private bool _suppressUnattendedPasswordSync;
    private bool _suppressPromptPasswordSync;
    private bool _suppressMidKnockPasswordSync;

    public MainWindow(MainWindowViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
        // Set so that the TextChanged raised by this first assignment does not reformat the text
        // and write it back into the view model during construction.
        _suppressTargetIdCaretSync = true;
        try
        {
            TargetIdTextBox.Text = viewModel.TargetDeviceIdInput;
        }
        finally
        {
            _suppressTargetIdCaretSync = false;
        }

        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.RequestFocusTargetPassword += OnRequestFocusTargetPassword;
        viewModel.RequestFocusPromptPassword += OnRequestFocusPromptPassword;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        Loaded += (_, _) => viewModel.StartPresencePolling();
        Closed += (_, _) =>
        {
            // Do not call StopPresencePolling() here: the next MainWindow can start polling before this
            // window's Closed handler runs (e.g. switch to fullscreen), which would stop the new timer.
            // The view model outlives this window, so its handlers are removed.
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.RequestFocusTargetPassword -= OnRequestFocusTargetPassword;
            viewModel.RequestFocusPromptPassword -= OnRequestFocusPromptPassword;
        };
    }

    public MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. The
        // modifier test below is an exact match, so Ctrl+Shift+E only fires with no other modifier
        // held.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            // The key is marked handled only when a view model is present, so otherwise it keeps
            // routing as normal.
            e.Handled = true;
            vm.ToggleServerEditorCommand.Execute(null);
        }
    }

    private void OnServerStatusPillClicked(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // When retry cannot execute, the click is left unhandled and keeps routing.
        if (vm.RetryServerConnectionCommand.CanExecute(null))
        {
            e.Handled = true;
            vm.RetryServerConnectionCommand.Execute(null);
        }
    }

    private void OnRequestFocusTargetPassword(object? sender, EventArgs e)
    {
        // BeginInvoke queues the focus change on the dispatcher, so it runs after the code that
        // raised the request has returned rather than inside it.
        Dispatcher.BeginInvoke(() =>
        {
            // Focus() sets logical focus and Keyboard.Focus sets keyboard focus; both are called.
            TargetPasswordBox.Focus();
            Keyboard.Focus(TargetPasswordBox);
        });
    }

    private void OnRequestFocusPromptPassword(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            PromptTargetPasswordBox.Focus();
            Keyboard.Focus(PromptTargetPasswordBox);
        });
    }

    /// <summary>
    /// Routes by property name. Each branch writes the view model value into its control only when
    /// that pair's flag is clear and the two values differ ordinally. An echo of the user's own
    /// input is therefore never assigned back to the control.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (e.PropertyName == nameof(MainWindowViewModel.TargetDeviceIdInput))
        {
            if (!_suppressTargetIdCaretSync
                && !string.Equals(TargetIdTextBox.Text, vm.TargetDeviceIdInput, StringComparison.Ordinal))
            {
                _suppressTargetIdCaretSync = true;
                try
                {
                    TargetIdTextBox.Text = vm.TargetDeviceIdInput;
                    // After a programmatic Text assignment the caret is placed at the end of the
                    // new text.
                    TargetIdTextBox.CaretIndex = TargetIdTextBox.Text.Length;
                }
                finally
                {
                    _suppressTargetIdCaretSync = false;
                }
            }

            return;
        }

        if (e.PropertyName == nameof(MainWindowViewModel.TargetPasswordInput))
        {
            if (!_suppressTargetPasswordSync
                && !string.Equals(TargetPasswordBox.Password, vm.TargetPasswordInput, StringComparison.Ordinal))
            {
                _suppressTargetPasswordSync = true;
                try
                {
                    TargetPasswordBox.Password = vm.TargetPasswordInput;
                }
                finally
                {
                    _suppressTargetPasswordSync = false;
                }
            }

            return;
        }

        // Toggling reveal also re-checks the box against the view model value. The string
        // comparison still skips the write when the two already match.
        if (e.PropertyName is nameof(MainWindowViewModel.IsUnattendedPasswordRevealed)
            or nameof(MainWindowViewModel.NewUnattendedPasswordInput))
        {
            if (!_suppressUnattendedPasswordSync
                && !string.Equals(
                    PortableUnattendedPasswordBox.Password,
                    vm.NewUnattendedPasswordInput,
                    StringComparison.Ordinal))
            {
                _suppressUnattendedPasswordSync = true;
                try
                {
                    PortableUnattendedPasswordBox.Password = vm.NewUnattendedPasswordInput;
                }
                finally
                {
                    _suppressUnattendedPasswordSync = false;
                }
            }

            return;
        }

        if (e.PropertyName == nameof(MainWindowViewModel.PromptPasswordInput))
        {
            if (!_suppressPromptPasswordSync
                && !string.Equals(PromptTargetPasswordBox.Password, vm.PromptPasswordInput, StringComparison.Ordinal))
            {
                _suppressPromptPasswordSync = true;
                try
                {
                    PromptTargetPasswordBox.Password = vm.PromptPasswordInput;
                }
                finally
                {
                    _suppressPromptPasswordSync = false;
                }
            }

            return;
        }

        if (e.PropertyName == nameof(MainWindowViewModel.MidKnockPasswordInput))
        {
            if (!_suppressMidKnockPasswordSync
                && !string.Equals(MidKnockPasswordBox.Password, vm.MidKnockPasswordInput, StringComparison.Ordinal))
            {
                _suppressMidKnockPasswordSync = true;
                try
                {
                    MidKnockPasswordBox.Password = vm.MidKnockPasswordInput;
                }
                finally
                {
                    _suppressMidKnockPasswordSync = false;
                }
            }

            return;
        }

        // Only the change to open is acted on; closing the editor does not move focus.
        if (e.PropertyName == nameof(MainWindowViewModel.IsServerEditorOpen) && vm.IsServerEditorOpen)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The check runs when the queued action executes, because the text box may not be
                // visible or enabled yet at that point. If it is not, focus is left where it was.
                if (ServerUrlTextBox.IsVisible && ServerUrlTextBox.IsEnabled)
                {
                    ServerUrlTextBox.Focus();
                    ServerUrlTextBox.SelectAll();
                }
            });
        }
    }

    /// <summary>
    /// Reformats the device id as the user types, then keeps the caret behind the same digit. Only
    /// digits are counted, since formatting may add or remove other characters around them.
    /// </summary>
    private void OnTargetIdTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTargetIdCaretSync || sender is not TextBox textBox || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var raw = textBox.Text;
        // The clamp keeps the loop below inside the string even if CaretIndex exceeds the text
        // length.
        var rawCaret = Math.Clamp(textBox.CaretIndex, 0, raw.Length);
        var digitsBeforeCaret = 0;
        for (var i = 0; i < rawCaret; i++)
        {
            if (char.IsAsciiDigit(raw[i]))
            {
                digitsBeforeCaret++;
            }
        }

        // If, for example, the raw text "1234" with the caret at its end formats to "123 4", then
        // digitsBeforeCaret is 4 and the caret is mapped to index 5.
        var formatted = MainWindowViewModel.FormatPartialDeviceIdInput(raw);

        // The flag covers both writes below: the PropertyChanged branch skips the view model echo,
        // and the TextChanged raised by assigning textBox.Text returns at the top instead of
        // re-entering this method.
        _suppressTargetIdCaretSync = true;
        try
        {
            // The view model always receives the formatted text. The box itself is rewritten only
            // when formatting changed something, so plain typing leaves the caret untouched.
            vm.TargetDeviceIdInput = formatted;
            if (!string.Equals(raw, formatted, StringComparison.Ordinal))
            {
                textBox.Text = formatted;
                textBox.CaretIndex = MapDigitCountToFormattedCaretIndex(formatted, digitsBeforeCaret);
            }
        }
        finally
        {
            _suppressTargetIdCaretSync = false;
        }
    }

    /// <summary>
    /// Maps a 1-based count of numeric characters in <paramref name="formatted"/> to the caret index
    /// immediately after that digit (including space separators). If <paramref name="targetDigitsBeforeCaret"/>
    /// is zero, returns index 0.
    /// </summary>
    private static int MapDigitCountToFormattedCaretIndex(string formatted, int targetDigitsBeforeCaret)
    {
        // A count of zero or an empty string puts the caret at the start.
        if (targetDigitsBeforeCaret <= 0 || string.IsNullOrEmpty(formatted))
        {
            return 0;
        }

        var digitCount = 0;
        for (var i = 0; i < formatted.Length; i++)
        {
            if (char.IsAsciiDigit(formatted[i]))
            {
                digitCount++;
                if (digitCount == targetDigitsBeforeCaret)
                {
                    // The index falls just after the digit and before any following space. With
                    // "123 456", a count of 3 gives 3 and a count of 4 gives 5.
                    return i + 1;
                }
            }
        }

        // Reached when formatted holds fewer digits than requested: "12" with a count of 5 gives
        // 2, the end of the text.
        return formatted.Length;
    }

    /// <summary>
    /// Copies the password into the view model with the flag set, so the resulting PropertyChanged
    /// does not assign the same value back to the box.
    /// </summary>
    private void OnTargetPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressTargetPasswordSync
            || sender is not PasswordBox passwordBox
            || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        _suppressTargetPasswordSync = true;
        try
        {
            vm.TargetPasswordInput = passwordBox.Password;
        }
        finally
        {
            _suppressTargetPasswordSync = false;
        }
    }

    /// <summary>
    /// Same pattern as the target password, for the unattended password box.
    /// </summary>
    private void OnPortableUnattendedPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUnattendedPasswordSync
            || sender is not PasswordBox passwordBox
            || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        _suppressUnattendedPasswordSync = true;
        try
        {
            vm.NewUnattendedPasswordInput = passwordBox.Password;
        }
        finally
        {
            _suppressUnattendedPasswordSync = false;
        }
    }

    private void OnSavePortableUnattendedClicked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // The box is cleared only if the command left the unattended editor closed. If the editor
        // is still open, the typed password stays in the box.
        vm.SavePortableUnattendedPasswordCommand.Execute(null);

        if (!vm.IsUnattendedEditorOpen)
        {
            _suppressUnattendedPasswordSync = true;
            try
            {
                // The flag keeps the PasswordChanged raised by Clear from copying an empty string
                // into the view model.
                PortableUnattendedPasswordBox.Clear();
            }
            finally
            {
                _suppressUnattendedPasswordSync = false;
            }
        }
    }

    /// <summary>
    /// An async void event handler. CanExecute is checked first, so a click while the command
    /// cannot run does nothing.
    /// </summary>
    private async void OnSaveAndInstallAdminServiceClicked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (!vm.SaveAndInstallAdminServiceCommand.CanExecute(null))
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, which the PasswordBox access below
        // requires.
        await vm.SaveAndInstallAdminServiceCommand.ExecuteAsync(null).ConfigureAwait(true);

        if (!vm.IsUnattendedEditorOpen)
        {
            _suppressUnattendedPasswordSync = true;
            try
            {
                PortableUnattendedPasswordBox.Clear();
            }
            finally
            {
                _suppressUnattendedPasswordSync = false;
            }
        }
    }

    private void OnCancelPortableUnattendedClicked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Cancel always clears the box, whatever the command did, again with the flag set so the
        // empty value is not pushed to the view model.
        vm.CancelUnattendedEditorCommand.Execute(null);
        _suppressUnattendedPasswordSync = true;
        try
        {
            PortableUnattendedPasswordBox.Clear();
        }
        finally
        {
            _suppressUnattendedPasswordSync = false;
        }
    }

    /// <summary>
    /// Enter in a target field starts a connection only when the command can run; otherwise the key
    /// is left unhandled.
    /// </summary>
    private void OnTargetInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (!vm.ConnectRemoteCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        vm.ConnectRemoteCommand.Execute(null);
    }

    /// <summary>
    /// Same guarded copy into the view model, for the password prompt box.
    /// </summary>
    private void OnPromptPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressPromptPasswordSync
            || sender is not PasswordBox passwordBox
            || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        _suppressPromptPasswordSync = true;
        try
        {
            vm.PromptPasswordInput = passwordBox.Password;
        }
        finally
        {
            _suppressPromptPasswordSync = false;
        }
    }

    private void OnPromptPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Enter confirms and Escape cancels the prompt. Each key is marked handled only if its
        // command can execute.
        if (e.Key == Key.Enter && vm.ConfirmPasswordConnectCommand.CanExecute(null))
        {
            e.Handled = true;
            vm.ConfirmPasswordConnectCommand.Execute(null);
            return;
        }

        if (e.Key == Key.Escape && vm.CancelPasswordPromptCommand.CanExecute(null))
        {
            e.Handled = true;
            vm.CancelPasswordPromptCommand.Execute(null);
        }
    }

    /// <summary>
    /// Same guarded copy into the view model, for the mid-knock password box.
    /// </summary>
    private void OnMidKnockPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressMidKnockPasswordSync
            || sender is not PasswordBox passwordBox
            || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        _suppressMidKnockPasswordSync = true;
        try
        {
            vm.MidKnockPasswordInput = passwordBox.Password;
        }
        finally
        {
            _suppressMidKnockPasswordSync = false;
        }
    }

    private void OnMidKnockPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Enter is left unhandled when the switch command cannot execute.
        if (!vm.SwitchConnectingToPasswordCommand.CanExecute(null))
        {
            return;
        }

        e.Handled = true;
        vm.SwitchConnectingToPasswordCommand.Execute(null);
    }

    private void OnServerUrlKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Enter && vm.ApplyServerUrlCommand.CanExecute(null))
        {
            e.Handled = true;
            vm.ApplyServerUrlCommand.Execute(null);
            return;
        }

        // Unlike Enter, Escape closes the editor without checking CanExecute.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            vm.CloseServerEditorCommand.Execute(null);
        }
    }

    /// <summary>
    /// The alias box's DataContext is a recent-session item rather than the main view model, so its
    /// commands are taken from that item.
    /// </summary>
    private void OnRecentAliasTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RecentSessionItemViewModel item })
        {
            return;
        }

        // Enter saves the alias and Escape cancels editing; other keys pass through.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            item.SaveAliasCommand.Execute(null);
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            item.CancelEditAliasCommand.Execute(null);
        }
    }
}

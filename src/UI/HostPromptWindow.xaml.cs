using System.Windows;

namespace RemoteDesk.App.UI;

/// <summary>
/// The host user's Allow/Deny question (incoming connection or Admin rights). Shown and closed by
/// WpfHostOverlayPresenter, which reads <see cref="Approved"/> once the window has closed.
/// </summary>
public partial class HostPromptWindow : Window
{
    public HostPromptWindow(string title, string message, string timeoutNote)
    {
        InitializeComponent();

        Title = title;
        MessageTextBlock.Text = message;
        TimeoutTextBlock.Text = timeoutNote;
    }

    /// <summary>
    /// True only after the Allow button; Deny, Esc, the close box and a timeout all leave it false.
    /// </summary>
    public bool Approved { get; private set; }

    private void OnAllowClicked(object sender, RoutedEventArgs e)
    {
        Approved = true;
        Close();
    }

    private void OnDenyClicked(object sender, RoutedEventArgs e)
    {
        // IsCancel only sets DialogResult for modal windows, so this modeless prompt closes itself.
        Close();
    }
}

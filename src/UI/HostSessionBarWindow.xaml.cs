using System.Windows;
using System.Windows.Input;

namespace RemoteDesk.App.UI;

/// <summary>
/// The small always-on-top bar telling the host user who controls this PC, with a disconnect
/// button. Owned and updated by WpfHostOverlayPresenter.
/// </summary>
public partial class HostSessionBarWindow : Window
{
    private Action? _onDisconnect;

    public HostSessionBarWindow()
    {
        InitializeComponent();

        // Placed once, at the top centre of the primary work area; the user may drag it elsewhere.
        Loaded += (_, _) =>
        {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Left + ((workArea.Width - ActualWidth) / 2);
            Top = workArea.Top;
        };
    }

    public void SetController(string text, Action onDisconnect)
    {
        ControllerTextBlock.Text = text;
        _onDisconnect = onDisconnect;
    }

    public void SetParticipants(string text)
    {
        ParticipantsTextBlock.Text = text;
    }

    private void OnBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        // The bar stays until the caller hides it once the session has ended.
        _onDisconnect?.Invoke();
    }
}

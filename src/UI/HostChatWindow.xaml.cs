using System.Windows;

namespace RemoteDesk.App.UI;

/// <summary>
/// The session chat for the host user, shown by the desktop agent (service mode) or the App
/// (portable host) when a controller's message arrives; what the user sends goes to the controllers.
/// </summary>
public partial class HostChatWindow : Window
{
    private readonly Action<string> _onSend;

    public HostChatWindow(Action<string> onSend)
    {
        InitializeComponent();
        _onSend = onSend;
    }

    public void AppendMessage(string senderName, string text, DateTimeOffset sentAt)
    {
        MessagesListBox.Items.Add($"[{sentAt.ToLocalTime():HH:mm}] {senderName}: {text}");
        MessagesListBox.ScrollIntoView(MessagesListBox.Items[^1]);
    }

    private void OnSendClicked(object sender, RoutedEventArgs e)
    {
        string text = InputTextBox.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        InputTextBox.Clear();
        AppendMessage("Bạn", text, DateTimeOffset.Now);
        _onSend(text);
    }
}

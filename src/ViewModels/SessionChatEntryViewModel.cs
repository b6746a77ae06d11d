/*
 * Immutable chat row holding sender, text, preformatted time text, and an outgoing flag.
 */
namespace RemoteDesk.App.ViewModels;

public sealed record SessionChatEntryViewModel(
    string SenderName,
    string Text,
    string TimeText,
    bool IsOutgoing);

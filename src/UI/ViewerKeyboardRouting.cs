using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RemoteDesk.App.Sessions.Safety;

namespace RemoteDesk.App.UI;

/// <summary>What the viewer's <c>PreviewKeyDown</c> handler does with a key.</summary>
public enum ViewerKeyDownRoute
{
    Ignore,
    EmergencyRelease,
    LocalControlOwnsKey,
    OpenFileTransfer,
    ForwardCandidate
}

/// <summary>Pure routing decision for the viewer's <c>PreviewKeyDown</c> handler. A local text/selection
/// control is dispatched BEFORE a remote forward, so the file-transfer open chord is not delivered to both
/// the remote machine and the local panel.</summary>
public static class ViewerKeyboardRouting
{
    public static ViewerKeyDownRoute ClassifyPreviewKeyDown(
        bool isSessionLive,
        Key effectiveKey,
        ModifierKeys modifiers,
        object originalSource)
    {
        // A dead session routes nothing, not even the release chord.
        if (!isSessionLive)
        {
            return ViewerKeyDownRoute.Ignore;
        }

        // The local release CHORD is the absolute floor — it outranks even a focused text box.
        if (SelfConnectionGuard.IsEmergencyReleaseChord(effectiveKey, modifiers))
        {
            return ViewerKeyDownRoute.EmergencyRelease;
        }

        // Dispatch BEFORE the OpenFileTransfer / forward checks below.
        if (IsLocalTextOrSelectionControl(originalSource))
        {
            return ViewerKeyDownRoute.LocalControlOwnsKey;
        }

        // Exact match: any extra modifier, such as Alt, falls through to ForwardCandidate.
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && effectiveKey == Key.F)
        {
            return ViewerKeyDownRoute.OpenFileTransfer;
        }

        // Every key not claimed above lands here, modified or not.
        return ViewerKeyDownRoute.ForwardCandidate;
    }

    /// <summary><c>ComboBox</c>, <c>ComboBoxItem</c>, <c>TextBoxBase</c> and <c>PasswordBox</c> elements
    /// keep the key for local text editing/selection.</summary>
    public static bool IsLocalTextOrSelectionControl(object originalSource) =>
        originalSource is ComboBox or ComboBoxItem or TextBoxBase or PasswordBox;
}

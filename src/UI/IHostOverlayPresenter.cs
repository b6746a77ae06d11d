using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.UI;

/// <summary>
/// The host's prompts and session bar shown to the local user. Every member may be called from any
/// thread.
/// </summary>
public interface IHostOverlayPresenter
{
    void ShowOrUpdateSessionBar(string controllerDeviceId, string controllerDisplayName, PrivilegeLevel privilege, Action onDisconnect);

    void UpdateSessionBarParticipants(int controllerCount, IReadOnlyList<string> displayNames);

    void HideSessionBar();

    Task<ConsentChoice> ShowIncomingConsentAsync(string deviceId, string displayName, TimeSpan timeout, bool allowUnattendedOption, CancellationToken ct);

    Task<bool> ShowMidSessionElevationPromptAsync(string deviceId, string displayName, TimeSpan timeout, CancellationToken ct);
}

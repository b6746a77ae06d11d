using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Sessions.Configuration;

/// <summary>This PC's portable settings (<see cref="PortableClientConfig"/>), kept in a file of the user's.</summary>
public interface IClientConfigStore
{
    string ConfigFilePath { get; }

    /// <summary>The normalized 9-digit ID.</summary>
    string DeviceId { get; }

    string ServerUrl { get; }

    /// <summary>
    /// Lets a caller tell whether an unattended password is set without reading its verifier.
    /// </summary>
    bool HasUnattendedPassword { get; }

    bool UnattendedAutoElevateAdmin { get; }

    bool AutoClipboardSync { get; }

    VideoQualityPreset PreferredQuality { get; }

    IReadOnlyList<RecentSessionEntry> RecentSessions { get; }

    string GetDeviceSecret();

    string GetUnattendedPasswordVerifierHex();

    /// <summary>
    /// Nullable, unlike the hex form. A caller that holds the returned array only briefly can zero
    /// it after use.
    /// </summary>
    byte[]? GetUnattendedPasswordVerifierBytes();

    string ComputeRegistrationToken();

    void Reload();

    void SetServerUrl(string serverUrl);

    /// <summary>Null clears the unattended password.</summary>
    void SetUnattendedPassword(string? password);

    void SetUnattendedPasswordVerifierHex(string verifierHex);

    void SetUnattendedAutoElevateAdmin(bool enabled);

    /// <summary>
    /// Both preferences are written in a single call.
    /// </summary>
    void SetPreferences(VideoQualityPreset preferredQuality, bool autoClipboardSync);

    bool TryGetSavedTargetPassword(string targetDeviceId, out string? password);

    void SetSavedTargetPassword(string targetDeviceId, string? password);

    void RecordRecentSession(string targetDeviceId, string? displayName);

    void TogglePinRecentSession(string targetDeviceId);

    void SetRecentSessionAlias(string targetDeviceId, string alias);

    void RemoveRecentSession(string targetDeviceId);
}

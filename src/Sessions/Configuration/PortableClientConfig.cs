/*
 * Holds the client's settings and their defaults: device identity, server URL, clipboard and
 * unattended options, preferred video quality and recent sessions. Each RecentSessionEntry
 * describes one target device, with an optional alias, a pin flag and a saved password value.
 */
namespace RemoteDesk.App.Sessions.Configuration;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesk.Protocol.Enums;

public sealed class PortableClientConfig
{
    public string DeviceId { get; set; } = string.Empty;

    public string ProtectedDeviceSecretBase64 { get; set; } = string.Empty;

    /// <summary>
    /// The stored string is raw. ServerUriHelper's Try methods normalize it when it is used.
    /// </summary>
    public string ServerUrl { get; set; } = ServerUriHelper.DefaultServerUrl;

    public bool AutoClipboardSync { get; set; } = true;

    public string? ProtectedUnattendedVerifierBase64 { get; set; }

    public bool UnattendedAutoElevateAdmin { get; set; } = true;

    public VideoQualityPreset PreferredQuality { get; set; }

    public List<RecentSessionEntry> RecentSessions { get; set; } = new();
}

public sealed record RecentSessionEntry(
    string TargetDeviceId,
    string DisplayName,
    DateTimeOffset LastConnectedUtc,
    string? CustomAlias = null,
    bool IsPinned = false,
    string? ProtectedSavedPasswordBase64 = null);

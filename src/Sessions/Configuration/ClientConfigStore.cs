using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.App.Sessions.Configuration;

/// <summary>
/// The portable client's settings in a JSON file of the user's (by default
/// %LOCALAPPDATA%\RemoteDesk\client-config.json). The device secret, the unattended verifier and
/// saved target passwords are written as base64 of user-scoped DPAPI blobs. Every change is saved
/// at once.
/// </summary>
public sealed class ClientConfigStore : IClientConfigStore
{
    /// <summary>
    /// Changing these bytes makes existing files fail to unprotect, which gives a new device
    /// identity on the next load.
    /// </summary>
    private static readonly byte[] EntropyBytes =
        Encoding.UTF8.GetBytes("RemoteDesk.ClientConfig.v1");

    private static readonly JsonSerializerOptions JsonOptions =
        new()
        {
            WriteIndented = true
        };

    private readonly string _filePath;
    private readonly Lock _sync =
        new();

    private PortableClientConfig _config = new();
    private string _deviceSecret = string.Empty;
    private string _verifierHex = string.Empty;

    /// <summary>
    /// Loads (or creates) the file at once. An override path is used as given, as the elevated
    /// settings dialog does with the path its parent passes.
    /// </summary>
    public ClientConfigStore(string? configFilePath = null)
    {
        _filePath = string.IsNullOrWhiteSpace(configFilePath)
            ? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "RemoteDesk",
                "client-config.json")
            : configFilePath;

        Reload();
    }

    public string ConfigFilePath => _filePath;

    public string DeviceId => _config.DeviceId;

    public string ServerUrl => _config.ServerUrl;

    public bool HasUnattendedPassword => _verifierHex.Length > 0;

    public bool UnattendedAutoElevateAdmin => _config.UnattendedAutoElevateAdmin;

    public bool AutoClipboardSync => _config.AutoClipboardSync;

    public VideoQualityPreset PreferredQuality => _config.PreferredQuality;

    /// <summary>Pinned entries first, each group most recent first.</summary>
    public IReadOnlyList<RecentSessionEntry> RecentSessions
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _config.RecentSessions
                .OrderByDescending(e => e.IsPinned)
                .ThenByDescending(e => e.LastConnectedUtc)
                .ToArray();
        }
    }

    public string GetDeviceSecret() => _deviceSecret;

    /// <summary>Empty when no unattended password is set.</summary>
    public string GetUnattendedPasswordVerifierHex() => _verifierHex;

    public byte[]? GetUnattendedPasswordVerifierBytes() =>
        AuthCrypto.TryParseVerifierHex(_verifierHex, out var verifier) ? verifier : null;

    public string ComputeRegistrationToken() =>
        DeviceIdentityHelper.ComputeRegistrationToken(DeviceId, _deviceSecret);

    /// <summary>
    /// A missing or unreadable file, an invalid ID or a secret that is empty or fails to unprotect
    /// gives a fresh configuration with a new device ID and secret, saved at once. A verifier that
    /// fails to unprotect is dropped.
    /// </summary>
    public void Reload()
    {
        using var _ = _sync.EnterScope();
        if (File.Exists(_filePath))
        {
            try
            {
                PortableClientConfig? disk = JsonSerializer.Deserialize<PortableClientConfig>(
                    File.ReadAllText(_filePath, Encoding.UTF8),
                    JsonOptions);

                if (disk is not null &&
                    DeviceIdentityHelper.TryNormalizeDeviceId(disk.DeviceId, out var deviceId) &&
                    TryUnprotectString(disk.ProtectedDeviceSecretBase64, out var secret) &&
                    !string.IsNullOrWhiteSpace(secret))
                {
                    disk.DeviceId = deviceId;
                    disk.ServerUrl = string.IsNullOrWhiteSpace(disk.ServerUrl) ? ServerUriHelper.DefaultServerUrl : disk.ServerUrl;
                    disk.RecentSessions ??= new();
                    _config = disk;
                    _deviceSecret = secret;
                    _verifierHex = TryUnprotectString(disk.ProtectedUnattendedVerifierBase64, out var verifier) && !string.IsNullOrWhiteSpace(verifier)
                        ? verifier
                        : string.Empty;
                    return;
                }
            }
            catch
            {
            }
        }

        _deviceSecret = DeviceIdentityHelper.GenerateDeviceSecret();
        _verifierHex = string.Empty;
        _config = new PortableClientConfig
        {
            DeviceId = DeviceIdentityHelper.GenerateDeviceId(),
            ProtectedDeviceSecretBase64 = ProtectString(_deviceSecret)
        };
        SaveCore();
    }

    /// <summary>Stores the canonical WebSocket form; throws for a URL that does not parse as one.</summary>
    public void SetServerUrl(string serverUrl)
    {
        if (!ServerUriHelper.TryNormalizeServerWebSocketUri(serverUrl, out var uri) || uri is null)
        {
            throw new ArgumentException("The relay URL is not a valid WebSocket address.", nameof(serverUrl));
        }

        Update(c => c.ServerUrl = uri.ToString());
    }

    public void SetUnattendedPassword(string? password)
    {
        SetUnattendedPasswordVerifierHex(
            string.IsNullOrEmpty(password)
                ? string.Empty
                : AuthCrypto.ComputePasswordVerifierHex(DeviceId, password));
    }

    /// <summary>A blank value clears the unattended password.</summary>
    public void SetUnattendedPasswordVerifierHex(string verifierHex)
    {
        string trimmed = verifierHex?.Trim() ?? string.Empty;
        Update(c =>
        {
            _verifierHex = trimmed;
            c.ProtectedUnattendedVerifierBase64 = trimmed.Length == 0 ? null : ProtectString(trimmed);
        });
    }

    public void SetUnattendedAutoElevateAdmin(bool enabled) =>
        Update(c => c.UnattendedAutoElevateAdmin = enabled);

    public void SetPreferences(VideoQualityPreset preferredQuality, bool autoClipboardSync) =>
        Update(c =>
        {
            c.PreferredQuality = preferredQuality;
            c.AutoClipboardSync = autoClipboardSync;
        });

    public bool TryGetSavedTargetPassword(string targetDeviceId, out string? password)
    {
        password = null;
        RecentSessionEntry? entry;
        using (_sync.EnterScope())
        {
            entry = Find(targetDeviceId);
        }

        if (!TryUnprotectString(entry?.ProtectedSavedPasswordBase64, out var plain))
        {
            return false;
        }

        password = plain;
        return true;
    }

    /// <summary>Applies to a recent entry only; null or empty clears the saved password.</summary>
    public void SetSavedTargetPassword(string targetDeviceId, string? password) =>
        UpdateEntry(targetDeviceId, e => e with
        {
            ProtectedSavedPasswordBase64 = string.IsNullOrEmpty(password) ? null : ProtectString(password)
        });

    /// <summary>
    /// Adds the target or refreshes its time; a blank display name keeps the one already known.
    /// </summary>
    public void RecordRecentSession(string targetDeviceId, string? displayName)
    {
        var now = DateTimeOffset.UtcNow;
        Update(c =>
        {
            int index = c.RecentSessions.FindIndex(e => e.TargetDeviceId == targetDeviceId);
            if (index < 0)
            {
                c.RecentSessions.Add(new RecentSessionEntry(targetDeviceId, displayName?.Trim() ?? string.Empty, now));
                return;
            }

            var existing = c.RecentSessions[index];
            c.RecentSessions[index] = existing with
            {
                LastConnectedUtc = now,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? existing.DisplayName : displayName.Trim()
            };
        });
    }

    public void TogglePinRecentSession(string targetDeviceId) =>
        UpdateEntry(targetDeviceId, e => e with { IsPinned = !e.IsPinned });

    /// <summary>A blank alias clears it.</summary>
    public void SetRecentSessionAlias(string targetDeviceId, string alias) =>
        UpdateEntry(targetDeviceId, e => e with
        {
            CustomAlias = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim()
        });

    public void RemoveRecentSession(string targetDeviceId) =>
        Update(c => c.RecentSessions.RemoveAll(e => e.TargetDeviceId == targetDeviceId));

    private RecentSessionEntry? Find(string targetDeviceId) =>
        _config.RecentSessions.Find(e => e.TargetDeviceId == targetDeviceId);

    private void UpdateEntry(string targetDeviceId, Func<RecentSessionEntry, RecentSessionEntry> change) =>
        Update(c =>
        {
            int index = c.RecentSessions.FindIndex(e => e.TargetDeviceId == targetDeviceId);
            if (index >= 0)
            {
                c.RecentSessions[index] = change(c.RecentSessions[index]);
            }
        });

    private void Update(Action<PortableClientConfig> change)
    {
        using var _ = _sync.EnterScope();
        change(_config);
        SaveCore();
    }

    private void SaveCore()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        string json = JsonSerializer.Serialize(_config, JsonOptions);

        // The final path is only ever replaced by a complete file.
        string tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, json, Encoding.UTF8);
        File.Move(tmp, _filePath, overwrite: true);
    }

    /// <summary>
    /// CurrentUser scope: only this Windows account can unprotect. Off Windows the value is plain
    /// base64, as in ServiceConfigStore.
    /// </summary>
    private static string ProtectString(string plainText)
    {
        byte[] raw = Encoding.UTF8.GetBytes(plainText);
        try
        {
            return Convert.ToBase64String(OperatingSystem.IsWindows() ? ProtectCurrentUser(raw) : raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>False for blank input, invalid base64, or a blob that does not unprotect here.</summary>
    private static bool TryUnprotectString(string? protectedBase64, out string plainText)
    {
        plainText = string.Empty;
        if (string.IsNullOrWhiteSpace(protectedBase64))
        {
            return false;
        }

        try
        {
            byte[] protectedData = Convert.FromBase64String(protectedBase64);
            byte[] data = OperatingSystem.IsWindows() ? UnprotectCurrentUser(protectedData) : protectedData;
            try
            {
                plainText = Encoding.UTF8.GetString(data);
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
            }
        }
        catch
        {
            return false;
        }
    }

    private static byte[] ProtectCurrentUser(byte[] raw) =>
        ProtectedData.Protect(raw, EntropyBytes, DataProtectionScope.CurrentUser);

    private static byte[] UnprotectCurrentUser(byte[] protectedData) =>
        ProtectedData.Unprotect(protectedData, EntropyBytes, DataProtectionScope.CurrentUser);
}

/*
 * Loads, creates and saves the service's persisted identity and settings as one JSON file, stored
 * by default in a RemoteDesk folder under the machine-wide application data directory. The device
 * secret and unattended password verifier are stored protected, while the device id and server URL
 * stay readable. Every public read or write holds one lock, and the update methods re-read through
 * LoadOrCreateDefault inside that lock before saving, so each update starts from what is on disk.
 * Writes go through a temp file that is renamed over the real one, and when running privileged on
 * Windows the folder and file are restricted to SYSTEM and Administrators.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.Protocol.Identity;

namespace RemoteDesk.App.SystemServices.Configuration;

/// <summary>
/// Plaintext view handed to callers; only SaveCore converts it to the protected disk form.
/// </summary>
public sealed record ServicePersistedConfig(
    string DeviceId,
    string DeviceSecret,
    string ServerUrl,
    string? UnattendedPasswordVerifierHex);

/// <summary>
/// Exact JSON shape on disk; the two Protected properties hold Base64 produced by ProtectString,
/// never the plain values.
/// </summary>
internal sealed class ServiceConfigDiskModel
{
    public string DeviceId { get; set; } =
        string.Empty;

    public string ProtectedDeviceSecretBase64 { get; set; } =
        string.Empty;

    public string ServerUrl { get; set; } =
        string.Empty;

    public string? ProtectedUnattendedVerifierBase64 { get; set; }
}

public sealed class ServiceConfigStore
{
    /// <summary>
    /// Extra entropy mixed into DPAPI on both protect and unprotect; a different value would make
    /// every existing secret fail to unprotect, and LoadOrCreateDefault would then replace the
    /// whole identity.
    /// </summary>
    private static readonly byte[] EntropyBytes =
        Encoding.UTF8.GetBytes("RemoteDesk.ServiceConfig.v1");

    private static readonly JsonSerializerOptions JsonOptions =
        new()
        {
            WriteIndented = true
        };

    private readonly string _directoryPath;
    private readonly string _filePath;
    /// <summary>
    /// System.Threading.Lock lets the same thread re-enter, which the update methods need because
    /// they call LoadOrCreateDefault while already holding it.
    /// </summary>
    private readonly Lock _sync =
        new();

    public ServiceConfigStore(string? overrideDirectoryPath = null)
    {
        // A null, empty or whitespace override means the machine-wide default folder is used.
        _directoryPath = string.IsNullOrWhiteSpace(overrideDirectoryPath)
            ? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "RemoteDesk")
            : overrideDirectoryPath;

        _filePath = Path.Combine(
            _directoryPath,
            "service-config.json");
    }

    public string ConfigFilePath => _filePath;

    /// <summary>
    /// A missing file, bad JSON, invalid id, or a secret that is empty or fails to unprotect is
    /// replaced with a new device id and secret. A file that exists but cannot be read (sharing
    /// violation, access denied) throws instead, so the stored identity is kept. A verifier that
    /// fails to unprotect only becomes null, and a bad ServerUrl falls back to the default.
    /// </summary>
    public ServicePersistedConfig LoadOrCreateDefault()
    {
        using var _ = _sync.EnterScope();
        if (File.Exists(_filePath))
        {
            try
            {
                string text = File.ReadAllText(
                    _filePath,
                    Encoding.UTF8);
                ServiceConfigDiskModel? disk =
                    JsonSerializer.Deserialize<ServiceConfigDiskModel>(
                        text,
                        JsonOptions);

                // All four checks must pass; if any fails the code falls through to generating a
                // fresh id and secret below, which overwrites the file.
                if (disk is not null &&
                    DeviceIdentityHelper.TryNormalizeDeviceId(
                        disk.DeviceId,
                        out string? deviceId) &&
                    TryUnprotectString(
                        disk.ProtectedDeviceSecretBase64,
                        out var secret) &&
                    !string.IsNullOrWhiteSpace(secret))
                {
                    string serverUrl = NormalizeServerUrlOrDefault(
                        disk.ServerUrl);

                    string? verifier = null;
                    // A verifier that is missing or fails to unprotect leaves it null without
                    // discarding the device identity.
                    if (!string.IsNullOrWhiteSpace(
                            disk.ProtectedUnattendedVerifierBase64) &&
                        TryUnprotectString(
                            disk.ProtectedUnattendedVerifierBase64,
                            out var verifierPlain))
                    {
                        verifier = string.IsNullOrWhiteSpace(verifierPlain)
                            ? null
                            : verifierPlain;
                    }

                    return new ServicePersistedConfig(
                        deviceId!,
                        secret,
                        serverUrl,
                        verifier);
                }
            }
            catch (JsonException)
            {
            }
        }

        // Reached for a missing file, null JSON, or invalid id or secret; SaveCore replaces
        // whatever was on disk.
        var created = new ServicePersistedConfig(
            DeviceIdentityHelper.GenerateDeviceId(),
            DeviceIdentityHelper.GenerateDeviceSecret(),
            GetDefaultServerUrl(),
            null);

        SaveCore(created);
        return created;
    }

    public void SaveSeed(ServiceInstallSeed seed)
    {
        ArgumentNullException.ThrowIfNull(seed);

        // Seed values get the same checks as a load, so the saved file always loads back with the
        // seed's own id and secret.
        string deviceId = DeviceIdentityHelper.TryNormalizeDeviceId(
            seed.DeviceId,
            out string? normalizedId)
            ? normalizedId!
            : DeviceIdentityHelper.GenerateDeviceId();

        string secret = string.IsNullOrWhiteSpace(seed.DeviceSecret)
            ? DeviceIdentityHelper.GenerateDeviceSecret()
            : seed.DeviceSecret;

        string serverUrl = NormalizeServerUrlOrDefault(seed.ServerUrl);

        string? verifier = string.IsNullOrWhiteSpace(
            seed.UnattendedPasswordVerifierHex)
            ? null
            : seed.UnattendedPasswordVerifierHex.Trim();

        // The lock covers only the write; the normalization above uses no shared state.
        using var _ = _sync.EnterScope();
        var config = new ServicePersistedConfig(
            deviceId,
            secret,
            serverUrl,
            verifier);

        SaveCore(config);
    }

    public ServicePersistedConfig UpdateUnattendedVerifier(string? verifierHex)
    {
        using var _ = _sync.EnterScope();
        // If the file is damaged, this creates and saves a fresh identity first, and the new
        // verifier is then saved on top of it.
        ServicePersistedConfig current = LoadOrCreateDefault();
        ServicePersistedConfig updated = current with
        {
            UnattendedPasswordVerifierHex = string.IsNullOrWhiteSpace(verifierHex)
                ? null
                : verifierHex.Trim()
        };

        SaveCore(updated);
        return updated;
    }

    public ServicePersistedConfig UpdateServerUrl(string? serverUrl)
    {
        // Normalized before taking the lock, since it touches no store state.
        string normalizedServerUrl = NormalizeServerUrlOrDefault(serverUrl);

        using var _ = _sync.EnterScope();
        ServicePersistedConfig current = LoadOrCreateDefault();
        ServicePersistedConfig updated = current with
        {
            ServerUrl = normalizedServerUrl
        };

        SaveCore(updated);
        return updated;
    }

    public static string GetDefaultServerUrl()
    {
        return "wss://relay.example/ws";
    }

    public static string NormalizeServerUrlOrDefault(string? candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate) &&
            Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out Uri? uri) &&
            (string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase)))
        {
            return uri.AbsoluteUri;
        }

        return GetDefaultServerUrl();
    }

    private void SaveCore(ServicePersistedConfig config)
    {
        EnsureLockedDirectory(_directoryPath);

        var disk = new ServiceConfigDiskModel
        {
            DeviceId = config.DeviceId,
            ProtectedDeviceSecretBase64 = ProtectString(config.DeviceSecret),
            ServerUrl = config.ServerUrl,
            ProtectedUnattendedVerifierBase64 = string.IsNullOrWhiteSpace(
                config.UnattendedPasswordVerifierHex)
                ? null
                : ProtectString(config.UnattendedPasswordVerifierHex)
        };

        string json = JsonSerializer.Serialize(
            disk,
            JsonOptions);

        // Writing to a sibling temp file and then replacing the target means a failed write leaves
        // the previous config intact.
        string tmp = _filePath + ".tmp";
        File.WriteAllText(
            tmp,
            json,
            Encoding.UTF8);
        // The temp file is restricted before the rename, so the final path never holds the
        // protected values under inherited permissions.
        ApplySystemAndAdminFileAcl(tmp);
        File.Move(
            tmp,
            _filePath,
            overwrite: true);
        // Re-applied on the final path so the result does not depend on how the rename carried
        // over the temp file's ACL.
        ApplySystemAndAdminFileAcl(_filePath);
    }

    private static string ProtectString(string plainText)
    {
        byte[] raw = Encoding.UTF8.GetBytes(plainText);
        try
        {
            // Off Windows there is no DPAPI, so the value is only Base64-encoded UTF-8, not
            // encrypted.
            if (!OperatingSystem.IsWindows())
            {
                return Convert.ToBase64String(raw);
            }

            // LocalMachine scope lets any account on this machine unprotect the value, so the
            // service and an elevated configuration process can both read it, while a copy moved
            // to another machine cannot.
            byte[] protectedData = ProtectedData.Protect(
                raw,
                EntropyBytes,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedData);
        }
        finally
        {
            // Only the byte copy is cleared; the caller's string still holds the plaintext.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static bool TryUnprotectString(
        string protectedBase64,
        out string? plainText)
    {
        plainText = null;
        // Blank input counts as failure, so a missing secret triggers regeneration.
        if (string.IsNullOrWhiteSpace(protectedBase64))
        {
            return false;
        }

        try
        {
            byte[] protectedData = Convert.FromBase64String(protectedBase64);
            if (!OperatingSystem.IsWindows())
            {
                plainText = Encoding.UTF8.GetString(protectedData);
                return true;
            }

            byte[] data = ProtectedData.Unprotect(
                protectedData,
                EntropyBytes,
                DataProtectionScope.LocalMachine);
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
            // Any failure (bad Base64, data from another machine, wrong entropy) reports false
            // rather than throwing.
            return false;
        }
    }

    private static void EnsureLockedDirectory(string path)
    {
        DirectoryInfo di = Directory.CreateDirectory(path);
        // The directory is always created, but its ACL is only changed by a privileged Windows
        // process; otherwise it keeps inherited permissions.
        if (!OperatingSystem.IsWindows() || !Environment.IsPrivilegedProcess)
        {
            return;
        }

        try
        {
            var dirSecurity = new DirectorySecurity();
            // Breaks inheritance and drops the inherited entries, leaving only the two rules added
            // below.
            dirSecurity.SetAccessRuleProtection(
                isProtected: true,
                preserveInheritance: false);

            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            // Container and object inheritance make files later created in the folder, such as the
            // temp file, start with these rules.
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                system,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                admins,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // If this is denied, the exception is swallowed and the folder keeps its existing ACL
            // while saving continues.
            di.SetAccessControl(dirSecurity);
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void ApplySystemAndAdminFileAcl(string filePath)
    {
        if (!OperatingSystem.IsWindows() || !Environment.IsPrivilegedProcess)
        {
            return;
        }

        try
        {
            var fi = new FileInfo(filePath);
            var security = new FileSecurity();
            security.SetAccessRuleProtection(
                isProtected: true,
                preserveInheritance: false);

            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            // File rules need no inheritance flags; the same protected SYSTEM and
            // Administrators-only set as the folder.
            security.AddAccessRule(new FileSystemAccessRule(
                system,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                admins,
                FileSystemRights.FullControl,
                AccessControlType.Allow));

            fi.SetAccessControl(security);
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

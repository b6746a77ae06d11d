using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace RemoteDesk.App.SystemServices.Installation;

/// <summary>
/// Ensures Windows will honour the remote viewer's Ctrl+Alt+Del SendSAS request when the
/// system desktop (Winlogon) has focus. Windows keeps SendSAS denied unless the
/// <c>SoftwareSASGeneration</c> policy is 1 (services) or 3 (services + ease of access applications).
/// </summary>
[SuppressMessage("Microsoft.Interoperability", "CA1416:Platform compatibility", Justification = "Windows-only registry policy; installer is invoked from Windows UI.")]
internal static partial class SoftwareSasPolicy
{
    public const string PolicySubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string ValueName = "SoftwareSASGeneration";

    /// <summary>Bit 0 — services may generate the Secure Attention Sequence.</summary>
    public const int ServicesFlag = 0x1;

    /// <summary>Bit 1 — ease of access applications may generate the Secure Attention Sequence.</summary>
    public const int EaseOfAccessFlag = 0x2;

    public static SoftwareSasPolicyOutcome EnsureServicesMayGenerateSas()
    {
        if (!OperatingSystem.IsWindows())
        {
            return SoftwareSasPolicyOutcome.Failed;
        }

        try
        {
            // The 64-bit registry view is opened explicitly, whatever the bitness of the process.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return EnsureServicesMayGenerateSas(baseKey, PolicySubKeyPath);
        }
        catch
        {
            return SoftwareSasPolicyOutcome.Failed;
        }
    }

    /// <summary>
    /// Computes the desired <c>SoftwareSASGeneration</c> DWORD from an existing value (if any).
    /// Preserves ease-of-access bit (2) and adds the services bit (1).
    /// </summary>
    internal static int? ComputeDesiredValue(int? current)
    {
        // Examples: absent or 0 becomes 1, and 2 becomes 3. A value of 1 or 3 returns null,
        // meaning no write. Any other value also returns null and is left untouched.
        return current switch
        {
            null or 0 => ServicesFlag,
            ServicesFlag => null, // already correct
            EaseOfAccessFlag => ServicesFlag | EaseOfAccessFlag,
            ServicesFlag | EaseOfAccessFlag => null, // already correct
            _ => null
        };
    }

    private static int? TryReadDword(object? raw)
    {
        // A DWORD reads back as int. A long is accepted only within int range, and any other kind
        // yields null.
        return raw switch
        {
            int i32 => i32,
            long i64 when i64 is >= int.MinValue and <= int.MaxValue => (int)i64,
            _ => null
        };
    }
}

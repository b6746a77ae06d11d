using System.Security;
using Microsoft.Win32;

namespace RemoteDesk.App.SystemServices.Installation;

internal enum SoftwareSasPolicyOutcome
{
    AlreadyConfigured,
    Updated,
    ManagedPolicyLocked,
    Failed,
}

internal static partial class SoftwareSasPolicy
{
    /// <summary>
    /// Writes the value <see cref="ComputeDesiredValue"/> asks for under <paramref name="subKeyPath"/>,
    /// creating the key if needed. A key this process may not write reports ManagedPolicyLocked.
    /// </summary>
    internal static SoftwareSasPolicyOutcome EnsureServicesMayGenerateSas(RegistryKey baseKey, string subKeyPath)
    {
        try
        {
            using RegistryKey key = baseKey.CreateSubKey(subKeyPath, writable: true);
            int? desired = ComputeDesiredValue(TryReadDword(key.GetValue(ValueName)));
            if (desired is null)
            {
                return SoftwareSasPolicyOutcome.AlreadyConfigured;
            }

            key.SetValue(ValueName, desired.Value, RegistryValueKind.DWord);
            return SoftwareSasPolicyOutcome.Updated;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return SoftwareSasPolicyOutcome.ManagedPolicyLocked;
        }
    }
}

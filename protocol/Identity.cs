using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesk.Protocol.Identity;

/// <summary>Device IDs are 9 digits, shown as "123 456 789"; spaces and dashes are ignored on input.</summary>
public static class DeviceIdentityHelper
{
    private const int DeviceIdLength = 9;

    public static string NormalizeDeviceId(string? input) =>
        TryNormalizeDeviceId(input, out var normalized)
            ? normalized
            : throw new FormatException("A device ID has 9 digits.");

    public static bool TryNormalizeDeviceId(string? input, [NotNullWhen(true)] out string? normalizedId)
    {
        normalizedId = null;
        if (input is null)
        {
            return false;
        }

        var digits = new StringBuilder(DeviceIdLength);
        foreach (var c in input)
        {
            // IsAsciiDigit refuses digits from other scripts, which char.IsDigit would accept.
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
            else if (!char.IsWhiteSpace(c) && c != '-')
            {
                return false;
            }
        }

        // An empty string, or one made only of spaces and dashes, leaves zero digits and fails
        // here.
        if (digits.Length != DeviceIdLength)
        {
            return false;
        }

        normalizedId = digits.ToString();
        return true;
    }

    /// <summary>
    /// Any other length is returned unchanged instead of throwing.
    /// </summary>
    public static string FormatDeviceId(string normalizedId) =>
        normalizedId.Length == DeviceIdLength
            ? $"{normalizedId[..3]} {normalizedId[3..6]} {normalizedId[6..]}"
            : normalizedId;

    /// <summary>
    /// The upper bound is exclusive, so results run from 100000000 to 999999999: always nine digits
    /// with no leading zero.
    /// </summary>
    public static string GenerateDeviceId() =>
        RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string GenerateDeviceSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Digits only, each drawn on its own. The default 6 gives 1,000,000 possible passwords, and
    /// length 0 gives an empty string.
    /// </summary>
    public static string GenerateTemporaryPassword(int length = 6) =>
        string.Create(length, 0, static (chars, _) =>
        {
            for (var i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
            }
        });

    /// <summary>The proof a host gives the relay that it owns the device ID: HMAC-SHA256 keyed by its secret.</summary>
    public static string ComputeRegistrationToken(string deviceId, string deviceSecret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(deviceSecret), Encoding.UTF8.GetBytes("RemoteDesk.Register|" + deviceId)));
}

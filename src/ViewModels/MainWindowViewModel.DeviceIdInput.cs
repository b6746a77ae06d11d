namespace RemoteDesk.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private const int DeviceIdDigitCount = 9;

    /// <summary>
    /// Formats a device ID as it is being typed: only digits are kept (at most 9), grouped by three
    /// with spaces, so "1234" gives "123 4" and "123-456-789" gives "123 456 789".
    /// </summary>
    public static string FormatPartialDeviceIdInput(string? rawInput)
    {
        if (string.IsNullOrEmpty(rawInput))
        {
            return string.Empty;
        }

        var formatted = new System.Text.StringBuilder(DeviceIdDigitCount + 2);
        var digits = 0;
        foreach (var c in rawInput)
        {
            if (!char.IsAsciiDigit(c))
            {
                continue;
            }

            if (digits == DeviceIdDigitCount)
            {
                break;
            }

            if (digits > 0 && digits % 3 == 0)
            {
                formatted.Append(' ');
            }

            formatted.Append(c);
            digits++;
        }

        return formatted.ToString();
    }
}

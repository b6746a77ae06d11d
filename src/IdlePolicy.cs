/*
 * Validates idle-timeout minutes and counts the seconds left before timing out.
 */
namespace RemoteDesk.App;

public sealed record IdlePreference(int Minutes = 15);

public static class IdlePolicy
{
    public static int Normalize(int minutes) => minutes is 0 or 5 or 15 or 30 ? minutes : 15;
    /// <summary>
    /// Zero minutes never expires; for example, 15 minutes after 125000 ms leaves 900 - 125 = 775
    /// seconds.
    /// </summary>
    public static int Remaining(int minutes, long elapsedMilliseconds)
        => minutes == 0 ? int.MaxValue : Math.Max(0, minutes * 60 - (int)(Math.Max(0, elapsedMilliseconds) / 1000));
}

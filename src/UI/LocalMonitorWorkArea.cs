namespace RemoteDesk.App.UI;

/// <summary>
/// Work-area rectangle for a monitor on the local machine (same user session as the app process).
/// </summary>
public readonly record struct LocalMonitorWorkArea(
    int LocalIndex,
    int LeftPx,
    int TopPx,
    int WidthPx,
    int HeightPx,
    double ScaleFactor,
    bool IsPrimary = false)
{
    /// <summary>Safe divisor for WPF DIP conversion (avoids divide-by-zero).</summary>
    public double SafeScale => ScaleFactor > 0.1 ? ScaleFactor : 1.0;

    /// <summary>
    /// LeftPx 1920 at ScaleFactor 1.5 gives 1280. Any scale of 0.1 or less falls back to 1.0, so
    /// the result is 1920.
    /// </summary>
    public double DipLeft => LeftPx / SafeScale;

    public double DipTop => TopPx / SafeScale;

    public double DipWidth => WidthPx / SafeScale;

    public double DipHeight => HeightPx / SafeScale;
}

/*
 * Sizes the remote picture for display and turns a point on it into a normalized move command.
 */
namespace RemoteDesk.App;
public static class ViewingGeometry
{
    public static (double Width, double Height) Size(int pixelsWide, int pixelsHigh, double viewportWidth, double viewportHeight, double zoom, double dpiX, double dpiY)
    {
        if (pixelsWide <= 0 || pixelsHigh <= 0 || dpiX <= 0 || dpiY <= 0) return (0, 0);
        if (zoom == 0)
        {
            // Zoom 0 fits the picture to the viewport: 1920x1080 in 960x800 uses scale 0.5, giving
            // 960x540.
            var scale = Math.Min(Math.Max(0, viewportWidth) / pixelsWide, Math.Max(0, viewportHeight) / pixelsHigh);
            return (pixelsWide * scale, pixelsHigh * scale);
        }
        return (pixelsWide * zoom / dpiX, pixelsHigh * zoom / dpiY);
    }
    /// <summary>
    /// Coordinates scale to 0..65535 and truncate, so the midpoint of a 960-wide view becomes
    /// 32767.
    /// </summary>
    public static InputCommand? Position(double x, double y, double width, double height) =>
        !double.IsFinite(x) || !double.IsFinite(y) || width <= 0 || height <= 0 || x < 0 || y < 0 || x > width || y > height
            ? null
            : new InputCommand("move", (int)(x / width * 65535), (int)(y / height * 65535));
}

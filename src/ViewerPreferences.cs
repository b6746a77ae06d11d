/*
 * Maps each picture quality level to a bounding size and JPEG quality, and checks viewer feedback
 * before it is applied.
 */
namespace RemoteDesk.App;
public enum PictureQuality { Fast, Balanced, Clear }
public sealed record CaptureProfile(int Width, int Height, long JpegQuality)
{
    public static bool Valid(PictureQuality quality) => quality is PictureQuality.Fast or PictureQuality.Balanced or PictureQuality.Clear;
    public static CaptureProfile For(PictureQuality quality) => quality switch
    {
        PictureQuality.Fast => new(1280, 720, 60),
        PictureQuality.Balanced => new(1600, 900, 80),
        PictureQuality.Clear => new(1920, 1080, 90),
        _ => throw new InvalidDataException("Geçersiz görüntü kalitesi.")
    };
    public (int Width, int Height) SizeFor(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException();
        // Scale fits the source inside the profile box without enlarging it, and each side is
        // floored to at least 1: 2560x1440 under Fast halves to 1280x720, while 1000x500 stays as
        // it is.
        var scale = Math.Min(1, Math.Min((double)Width / width, (double)Height / height));
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }
}
public sealed record ViewerFeedback(InputCommand[] Commands, PictureQuality Quality)
{
    public void Validate(bool control)
    {
        if (Commands == null || !CaptureProfile.Valid(Quality)) throw new InvalidDataException("Geçersiz görüntü ayarı.");
        InputRules.Apply(control, Commands, _ => { });
    }
}

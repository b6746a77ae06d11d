/*
 * Maps a fixed set of shortcut names to input-command sequences, and holds small records and
 * update-release checks. Build turns a name into a sequence that presses keys in order and
 * releases them in reverse, framed by release commands. Validate accepts a release only if every
 * field fits a strict shape, then reports whether it is newer than the running version.
 */
namespace RemoteDesk.App;
public static class KeyboardShortcuts
{
    /// <summary>
    /// Names lists exactly the cases Build's switch accepts; a name here without a matching arm
    /// makes Build throw ArgumentException.
    /// </summary>
    public static readonly string[] Names=["Windows","Alt + Tab","Alt + F4","Ctrl + Esc","Ctrl + Shift + Esc"];

    public static InputCommand[] Build(string name)
    {
        var keys=name switch
        {
            "Windows"=>new[]{0x5B},
            "Alt + Tab"=>new[]{0xA4,0x09},
            "Alt + F4"=>new[]{0xA4,0x73},
            "Ctrl + Esc"=>new[]{0xA2,0x1B},
            "Ctrl + Shift + Esc"=>new[]{0xA2,0xA0,0x1B},
            _=>throw new ArgumentException("Bilinmeyen kısayol.",nameof(name))
        };
        // Keys go down in listed order and come up in reverse, so the first key stays held until
        // every later key is up; three codes yield release, three downs, three ups, release, eight
        // commands in all.
        return [
            new("release",0,0),
            ..keys.Select(k=>new InputCommand("keyDown",k,0)),
            ..keys.Reverse().Select(k=>new InputCommand("keyUp",k,0)),
            new("release",0,0)
        ];
    }
}
public sealed record WorkspaceLayoutPreference(string Layout)
{
    /// <summary>
    /// Any value other than the three known layouts, including null or a different letter case,
    /// falls back to compact.
    /// </summary>
    public static string Normalize(string? value)
        =>value is "classic" or "list" or "compact" ? value : "compact";
}
public sealed record SavedDeviceStatus(string Number,string State);
public sealed record UpdateRelease(string Version,string Url,string Sha256,long Size);
public static class UpdateRules
{
    public const string Feed="https://remote.example/updates/desk/v2/windows.json";

    public static bool Validate(UpdateRelease release,Version current)
    {
        // Any mismatch throws rather than returning false, so a malformed release is told apart
        // from one that is merely not newer; the URL must be absolute HTTPS on the default port
        // with no user info, query or fragment, under /downloads/ with a fixed file prefix and
        // .exe suffix; the hash must be 64 hex characters and the size 1 KiB to 300 MiB.
        if(!Version.TryParse(release.Version,out var candidate)
            || !Uri.TryCreate(release.Url,UriKind.Absolute,out var uri)
            || uri.Scheme!="https"
            || uri.Host!="remote.example"
            || !uri.IsDefaultPort
            || uri.UserInfo!=""
            || uri.Query!=""
            || uri.Fragment!=""
            || !uri.AbsolutePath.StartsWith("/downloads/",StringComparison.Ordinal)
            || !Path.GetFileName(uri.AbsolutePath).StartsWith("EvmeVel-Setup-",StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)
            || release.Sha256?.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||release.Size is < 1024 or > 300L*1024*1024)
            throw new InvalidDataException("Güncelleme bilgisi doğrulanamadı.");
        // A candidate of 1.2.10 against a current 1.2.9 returns true; equal versions return false.
        return candidate>current;
    }
}

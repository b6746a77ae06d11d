/*
 * Turns launching at sign-in on or off through the current user's Run registry key. Enabling
 * stores the quoted executable path with a --startup argument, and only works when the process
 * runs as RemoteDesk.App.exe. Disabling removes the value and does nothing if it is already
 * absent.
 */
using Microsoft.Win32;
namespace RemoteDesk.App;
public static class WindowsStartup
{
    public static void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key if it already exists and creates it otherwise.
        using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        if (enabled)
        {
            string path = Environment.ProcessPath ?? throw new InvalidOperationException("Uygulama yolu bulunamadı.");
            if (!path.EndsWith("RemoteDesk.App.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Otomatik başlangıç için paket içindeki uygulamayı açın.");
            key.SetValue("RemoteDeskPRO", "\"" + path + "\" --startup");
            return;
        }
        key.DeleteValue("RemoteDeskPRO", false);
    }
}

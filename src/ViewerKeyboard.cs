/*
 * Intercepts keystrokes system-wide through a native keyboard hook and routes each one to the
 * local desktop, to the remote side, or to ending the session. ViewerKeyboard decodes hook
 * messages and asks ViewerKeyRouting, which tracks held keys; forwarded and stop results swallow
 * the key, and others continue down the hook chain.
 */
using System.Runtime.InteropServices;

namespace RemoteDesk.App;
public enum KeyRoute { Local, Remote, Stop }
public sealed class ViewerKeyRouting
{
    /// <summary>
    /// Keys currently held; cleared when routing becomes ineligible so stale modifiers cannot
    /// combine with later keys.
    /// </summary>
    readonly HashSet<int> pressed = [];
    public void Reset() => pressed.Clear();
    public KeyRoute Route(int key, bool down, bool eligible, bool injected)
    {
        // Injected keys pass through and never enter the held set.
        if (injected) return KeyRoute.Local;
        if (!eligible) { Reset(); return KeyRoute.Local; }
        if (key is < 8 or > 254) return KeyRoute.Local;
        if (down) pressed.Add(key);
        else pressed.Remove(key);
        var control = pressed.Overlaps([17, 162, 163]);
        var alt = pressed.Overlaps([18, 164, 165]);
        var shift = pressed.Overlaps([16, 160, 161]);
        // The held set already includes this key, so key 121 pressed while Ctrl, Alt and Shift are
        // held returns Stop and clears the set.
        if (down && key is 121 && control && alt && shift) { Reset(); return KeyRoute.Stop; }
        return KeyRoute.Remote;
    }
}
public sealed class ViewerKeyboard : IDisposable
{
    delegate nint HookProc(int code, nint message, nint data);
    [StructLayout(LayoutKind.Sequential)] struct KeyData { public uint Key, Scan, Flags, Time; public nuint Extra; }
    /// <summary>
    /// Stored in a field so the delegate the native hook calls stays reachable while the hook is
    /// installed.
    /// </summary>
    readonly HookProc callback;
    readonly ViewerKeyRouting routing = new();
    readonly Func<bool> eligible;
    readonly Action<InputCommand> send;
    readonly Action stop;
    nint hook;
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    public bool Installed => hook != 0;
    public ViewerKeyboard(Func<bool> eligible, Action<InputCommand> send, Action stop)
    {
        this.eligible = eligible;
        this.send = send;
        this.stop = stop;
        callback = Process;
        // Thread 0 attaches the hook to all threads; a zero handle means installation failed,
        // which Installed reports.
        hook = SetWindowsHookExW(13, callback, GetModuleHandleW(null), 0);
    }
    public void Release()
    {
        routing.Reset();
        send(new("release", 0, 0));
    }
    nint Process(int code, nint message, nint data)
    {
        if (code >= 0 && message is 0x100 or 0x101 or 0x104 or 0x105)
            try
            {
                var item = Marshal.PtrToStructure<KeyData>(data);
                var route = routing.Route((int)item.Key, message is 0x100 or 0x104, eligible(), (item.Flags & 16) != 0);
                // Modifiers were already forwarded, so a release is sent before stopping;
                // returning 1 keeps the key from local windows.
                if (route == KeyRoute.Stop) { send(new("release", 0, 0)); stop(); return 1; }
                if (route == KeyRoute.Remote) { send(new(message is 0x100 or 0x104 ? "keyDown" : "keyUp", (int)item.Key, 0)); return 1; }
            }
            catch { routing.Reset(); }
        return CallNextHookEx(hook, code, message, data);
    }
    public void Dispose()
    {
        if (hook != 0)UnhookWindowsHookEx(hook);
        hook = 0;
        routing.Reset();
    }
}

using System.Runtime.InteropServices;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Native.Input;

/// <summary>
/// Injects input with SendInput into the desktop the calling thread is attached to. All state is
/// guarded by _sync, which also keeps the events of one call together.
/// </summary>
public sealed class SendInputInjector : IInputInjector
{
    private const ushort VkShift = 0x10;
    private const ushort VkControl = 0x11;
    private const ushort VkEscape = 0x1B;
    private const ushort VkLeftWin = 0x5B;

    private static readonly int InputSize = Marshal.SizeOf<INPUT>();

    private readonly Lock _sync = new();
    /// <summary>
    /// Keyed by virtual key; the release reuses the scan code and flags of the press.
    /// </summary>
    private readonly Dictionary<ushort, KeyboardInputPacket> _pressedKeys = new();
    private readonly HashSet<MouseButtonKind> _pressedButtons = new();

    public void InjectMouse(in MouseInputPacket packet, PixelRect? targetBounds = null)
    {
        PixelRect desktop = MonitorEnumerator.GetVirtualScreenBounds();
        PixelRect bounds = targetBounds ?? desktop;

        // The point is taken in virtual-desktop pixels, then mapped to 0..65535 across the
        // virtual desktop as MOUSEEVENTF_VIRTUALDESK expects. X 1.0 is the last pixel column.
        double px = bounds.Left + Math.Clamp(packet.X, 0f, 1f) * (bounds.Width - 1);
        double py = bounds.Top + Math.Clamp(packet.Y, 0f, 1f) * (bounds.Height - 1);
        int dx = (int)Math.Round((px - desktop.Left) * 65535.0 / Math.Max(1, desktop.Width - 1));
        int dy = (int)Math.Round((py - desktop.Top) * 65535.0 / Math.Max(1, desktop.Height - 1));

        uint flags = User32Interop.MOUSEEVENTF_MOVE | User32Interop.MOUSEEVENTF_ABSOLUTE | User32Interop.MOUSEEVENTF_VIRTUALDESK;
        uint data = 0;
        lock (_sync)
        {
            switch (packet.Action)
            {
                case MouseAction.ButtonDown:
                case MouseAction.ButtonUp:
                    bool isDown = packet.Action == MouseAction.ButtonDown;
                    uint buttonFlags = ResolveButtonFlags(packet.Button, isDown, out data);
                    if (buttonFlags == 0)
                    {
                        // A packet without a known button still moves the cursor.
                        break;
                    }

                    flags |= buttonFlags;
                    if (isDown)
                        _pressedButtons.Add(packet.Button);
                    else
                        _pressedButtons.Remove(packet.Button);
                    break;
                case MouseAction.WheelVertical:
                    flags |= User32Interop.MOUSEEVENTF_WHEEL;
                    data = unchecked((uint)packet.WheelDelta);
                    break;
                case MouseAction.WheelHorizontal:
                    flags |= User32Interop.MOUSEEVENTF_HWHEEL;
                    data = unchecked((uint)packet.WheelDelta);
                    break;
            }

            Send(MouseInput(dx, dy, data, flags));
        }
    }

    public void InjectTargetedMouse(in TargetedMouseInputPacket packet)
    {
        IReadOnlyList<MonitorDescriptor> monitors = MonitorEnumerator.EnumerateMonitors();
        PixelRect? bounds = null;
        if (monitors.Count > 0)
        {
            MonitorDescriptor monitor = monitors[Math.Min(packet.MonitorIndex, monitors.Count - 1)];
            bounds = new PixelRect(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
        }

        InjectMouse(packet.Packet, bounds);
    }

    public void InjectKeyboard(in KeyboardInputPacket packet)
    {
        if (packet.Action == KeyboardAction.ReleaseAll)
        {
            ReleaseAll();
            return;
        }

        bool isUp = packet.Action == KeyboardAction.KeyUp || (packet.Flags & KeyboardInputFlags.KeyUp) != 0;
        lock (_sync)
        {
            if (packet.Action == KeyboardAction.Unicode)
            {
                // Unicode presses come in down/up pairs and are not remembered.
                Send(KeyInput(0, packet.VirtualKey, User32Interop.KEYEVENTF_UNICODE | (isUp ? User32Interop.KEYEVENTF_KEYUP : 0)));
                return;
            }

            if (isUp)
                _pressedKeys.Remove(packet.VirtualKey);
            else
                _pressedKeys[packet.VirtualKey] = packet;
            Send(KeyInput(packet.VirtualKey, packet.ScanCode, ResolveKeyFlags(packet.Flags, isUp)));
        }
    }

    public bool TryInjectSpecialAction(SpecialActionKind action)
    {
        switch (action)
        {
            case SpecialActionKind.CtrlShiftEsc:
                return SendChord(VkControl, VkShift, VkEscape);
            case SpecialActionKind.WinD:
                return SendChord(VkLeftWin, 'D');
            case SpecialActionKind.WinR:
                return SendChord(VkLeftWin, 'R');
            case SpecialActionKind.WinE:
                return SendChord(VkLeftWin, 'E');
            case SpecialActionKind.WinL:
                // Windows ignores an injected Win+L, so the workstation is locked directly.
                return User32Interop.LockWorkStation();
            case SpecialActionKind.WakeDisplay:
                // A one-pixel nudge and back is user input, which wakes a display that is off.
                lock (_sync)
                {
                    return Send(
                        MouseInput(1, 0, 0, User32Interop.MOUSEEVENTF_MOVE),
                        MouseInput(-1, 0, 0, User32Interop.MOUSEEVENTF_MOVE));
                }
            case SpecialActionKind.ReleaseAllInputs:
                ReleaseAll();
                return true;
            default:
                return false;
        }
    }

    public void ReleaseAll()
    {
        lock (_sync)
        {
            if (_pressedKeys.Count == 0 && _pressedButtons.Count == 0)
            {
                return;
            }

            var inputs = new List<INPUT>(_pressedKeys.Count + _pressedButtons.Count);
            foreach (KeyboardInputPacket key in _pressedKeys.Values)
            {
                inputs.Add(KeyInput(key.VirtualKey, key.ScanCode, ResolveKeyFlags(key.Flags, isUp: true)));
            }

            foreach (MouseButtonKind button in _pressedButtons)
            {
                uint buttonFlags = ResolveButtonFlags(button, isDown: false, out uint data);
                inputs.Add(MouseInput(0, 0, data, buttonFlags));
            }

            _pressedKeys.Clear();
            _pressedButtons.Clear();
            Send(inputs.ToArray());
        }
    }

    /// <summary>
    /// Presses the keys in order and releases them in reverse, in one SendInput call.
    /// </summary>
    private bool SendChord(params ushort[] virtualKeys)
    {
        var inputs = new INPUT[virtualKeys.Length * 2];
        for (int i = 0; i < virtualKeys.Length; i++)
        {
            ushort vk = virtualKeys[i];
            uint extended = vk == VkLeftWin ? User32Interop.KEYEVENTF_EXTENDEDKEY : 0;
            inputs[i] = KeyInput(vk, 0, extended);
            inputs[inputs.Length - 1 - i] = KeyInput(vk, 0, extended | User32Interop.KEYEVENTF_KEYUP);
        }

        lock (_sync)
        {
            return Send(inputs);
        }
    }

    private static uint ResolveButtonFlags(MouseButtonKind button, bool isDown, out uint data)
    {
        data = 0;
        switch (button)
        {
            case MouseButtonKind.Left:
                return isDown ? User32Interop.MOUSEEVENTF_LEFTDOWN : User32Interop.MOUSEEVENTF_LEFTUP;
            case MouseButtonKind.Right:
                return isDown ? User32Interop.MOUSEEVENTF_RIGHTDOWN : User32Interop.MOUSEEVENTF_RIGHTUP;
            case MouseButtonKind.Middle:
                return isDown ? User32Interop.MOUSEEVENTF_MIDDLEDOWN : User32Interop.MOUSEEVENTF_MIDDLEUP;
            case MouseButtonKind.X1:
            case MouseButtonKind.X2:
                data = button == MouseButtonKind.X1 ? User32Interop.XBUTTON1 : User32Interop.XBUTTON2;
                return isDown ? User32Interop.MOUSEEVENTF_XDOWN : User32Interop.MOUSEEVENTF_XUP;
            default:
                return 0;
        }
    }

    private static uint ResolveKeyFlags(KeyboardInputFlags flags, bool isUp)
    {
        uint result = (flags & KeyboardInputFlags.ExtendedKey) != 0 ? User32Interop.KEYEVENTF_EXTENDEDKEY : 0;
        return isUp ? result | User32Interop.KEYEVENTF_KEYUP : result;
    }

    private static INPUT MouseInput(int dx, int dy, uint data, uint flags) => new()
    {
        type = User32Interop.INPUT_MOUSE,
        U = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } },
    };

    private static INPUT KeyInput(ushort virtualKey, ushort scanCode, uint flags) => new()
    {
        type = User32Interop.INPUT_KEYBOARD,
        U = new INPUTUNION { ki = new KEYBDINPUT { wVk = virtualKey, wScan = scanCode, dwFlags = flags } },
    };

    private static bool Send(params INPUT[] inputs)
    {
        return User32Interop.SendInput((uint)inputs.Length, inputs, InputSize) == inputs.Length;
    }
}

using RemoteDesk.App.Native.Capture;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Native.Input;

/// <summary>
/// Plays the controller's input packets into this desktop. The injector remembers which keys and
/// mouse buttons it pressed and has not released, so ReleaseAll can let go of every one of them.
/// </summary>
public interface IInputInjector
{
    /// <summary>
    /// X and Y are 0..1 of <paramref name="targetBounds"/>, the rectangle the viewer sees (for
    /// example the capture group's active bounds); null means the whole virtual screen. Every
    /// packet first moves the cursor there, then presses or releases its button or turns the
    /// vertical or horizontal wheel by WheelDelta (120 per notch).
    /// </summary>
    void InjectMouse(in MouseInputPacket packet, PixelRect? targetBounds = null);

    /// <summary>
    /// Plays the inner packet on the bounds of monitor MonitorIndex as MonitorEnumerator lists it;
    /// an index past the end falls on the last monitor.
    /// </summary>
    void InjectTargetedMouse(in TargetedMouseInputPacket packet);

    /// <summary>
    /// KeyDown and KeyUp press or release VirtualKey with its scan code and extended flag; Unicode
    /// types the UTF-16 unit in VirtualKey (KeyUp flag set for its release); ReleaseAll calls
    /// <see cref="ReleaseAll"/>.
    /// </summary>
    void InjectKeyboard(in KeyboardInputPacket packet);

    /// <summary>
    /// Plays the special actions that are input: CtrlShiftEsc, WinD, WinR, WinE, WinL (locks the
    /// workstation), WakeDisplay and ReleaseAllInputs. Returns false for the others (CtrlAltDel
    /// needs SendSAS from the service; privacy screen and block input are not input).
    /// </summary>
    bool TryInjectSpecialAction(SpecialActionKind action);

    /// <summary>
    /// Releases every key and mouse button this injector pressed and has not released.
    /// </summary>
    void ReleaseAll();
}

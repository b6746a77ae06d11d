/*
 * Turns WPF keyboard and mouse events into protocol packets for a remote session, and remembers
 * which keys and mouse buttons are held so they can all be released later. A key down stores its
 * virtual key, scan code and extended flag, and the matching key up sends those same values back.
 * Text input becomes Unicode down/up pairs, unless it only repeats a character that a direct key
 * down just sent. Mouse moves are throttled; a dropped move is marked pending and sent just before
 * the next button or wheel packet. Every piece of mutable state sits behind one lock, and
 * FlushAllPressedInputs releases everything that is still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Sessions.Input;

/// <summary>
/// Instances may be called from several threads; every public member that reads or changes state
/// enters the lock first.
/// </summary>
public sealed class PressedInputTracker
{
    private const ushort VkProcessKey = 0xE5;
    private const ushort VkPacket = 0xE7;
    private const uint MapvkVkToVsc = 0;

    /// <summary>
    /// Guards every mutable field below, including the reads done by the count properties.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Keyed by virtual key, so a second key down for the same key replaces its entry instead of
    /// adding another.
    /// </summary>
    private readonly Dictionary<ushort, PressedKeyState> _pressedKeys = new();
    private readonly HashSet<MouseButtonKind> _pressedMouseButtons = new();
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _minMoveInterval;

    /// <summary>
    /// Set when the throttle drops a move. Cleared when a move is sent, or when the move is folded
    /// into a button or wheel packet, or when the tracker is flushed.
    /// </summary>
    private bool _hasPendingMove;
    /// <summary>
    /// Zero means no move has been sent yet, so the first move always passes the throttle.
    /// </summary>
    private long _lastMoveSentTimestamp;
    /// <summary>
    /// Holds the last clamped pointer position, which flushed button-up packets use; it starts at
    /// the centre of the frame.
    /// </summary>
    private float _lastCursorNormX = 0.5f;
    private float _lastCursorNormY = 0.5f;
    /// <summary>
    /// Set after a key down that resolves to a usable virtual key, and read once by HandleTextInput
    /// to drop the echoed character.
    /// </summary>
    private bool _lastKeyDownWasDirectVk;

    public PressedInputTracker(
        TimeProvider? timeProvider = null,
        int minMouseMoveIntervalMs = 12)
    {
        // Negative intervals are rejected; zero turns throttling off, because the throttle check
        // needs an interval greater than zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(minMouseMoveIntervalMs, 0);
        _timeProvider = timeProvider ?? TimeProvider.System;
        _minMoveInterval = TimeSpan.FromMilliseconds(minMouseMoveIntervalMs);
    }

    public int PressedKeyCount
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _pressedKeys.Count;
        }
    }

    public int PressedMouseButtonCount
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _pressedMouseButtons.Count;
        }
    }

    public bool HasAnyPressedMouseButton
    {
        get
        {
            using var _ = _sync.EnterScope();
            return _pressedMouseButtons.Count > 0;
        }
    }

    /// <summary>
    /// Alt combinations arrive as Key.System, and their real key is in systemKey; ImeProcessed
    /// passes through so callers can reject it.
    /// </summary>
    public static Key ResolveEffectiveKey(Key key, Key systemKey, Key imeProcessedKey = Key.None)
    {
        if (key == Key.System)
            return systemKey;
        if (key == Key.ImeProcessed)
            return Key.ImeProcessed;
        return key;
    }

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    public bool TryHandleKeyDown(Key key, Key systemKey, bool isRepeat, out KeyboardInputPacket packet)
    {
        packet = default;
        var effectiveKey = ResolveEffectiveKey(key, systemKey);

        using var _ = _sync.EnterScope();

        // For IME and dead-key events the composed text arrives separately, so the flag is cleared
        // and that text is sent as Unicode.
        if (effectiveKey is Key.None or Key.ImeProcessed or Key.DeadCharProcessed)
        {
            _lastKeyDownWasDirectVk = false;
            return false;
        }

        var virtualKeyInt = KeyInterop.VirtualKeyFromKey(effectiveKey);
        // Codes that do not fit the ushort field are rejected, and so are the named process-key
        // and packet codes.
        if (virtualKeyInt <= 0 || virtualKeyInt > ushort.MaxValue ||
            virtualKeyInt == VkProcessKey || virtualKeyInt == VkPacket)
        {
            _lastKeyDownWasDirectVk = false;
            return false;
        }

        var virtualKey = (ushort)virtualKeyInt;
        var scanCode = ResolveScanCode(virtualKey);
        var flags = IsExtendedKey(effectiveKey, virtualKey)
            ? KeyboardInputFlags.ExtendedKey
            : KeyboardInputFlags.None;

        // The flag is set before the repeat check, so a suppressed modifier repeat still
        // suppresses the next one-character text.
        _lastKeyDownWasDirectVk = true;

        // Auto-repeat of a held modifier sends nothing. Repeats of other keys are sent again and
        // overwrite the stored state.
        if (isRepeat && IsPureModifierKey(effectiveKey) && _pressedKeys.ContainsKey(virtualKey))
            return false;

        _pressedKeys[virtualKey] = new PressedKeyState(virtualKey, scanCode, flags);
        packet = new KeyboardInputPacket(KeyboardAction.KeyDown, virtualKey, scanCode, flags);
        return true;
    }

    public bool TryHandleKeyUp(Key key, Key systemKey, out KeyboardInputPacket packet)
    {
        packet = default;
        var effectiveKey = ResolveEffectiveKey(key, systemKey);
        if (effectiveKey is Key.None or Key.ImeProcessed or Key.DeadCharProcessed)
            return false;

        var virtualKeyInt = KeyInterop.VirtualKeyFromKey(effectiveKey);
        if (virtualKeyInt <= 0 || virtualKeyInt > ushort.MaxValue)
            return false;

        var virtualKey = (ushort)virtualKeyInt;

        // Validation runs before the lock because it touches no shared state.
        using var _ = _sync.EnterScope();
        // Any key up clears the flag, so text that arrives after a release is never dropped.
        _lastKeyDownWasDirectVk = false;

        // Reusing the recorded state makes the key up carry the same scan code and flags as its
        // key down.
        if (_pressedKeys.Remove(virtualKey, out var state))
        {
            packet = new KeyboardInputPacket(
                KeyboardAction.KeyUp,
                state.VirtualKey,
                state.ScanCode,
                state.Flags);
            return true;
        }

        // A key not tracked here, for example one pressed before this tracker saw it, still gets a
        // key up built from freshly computed values.
        var scanCode = ResolveScanCode(virtualKey);
        var flags = IsExtendedKey(effectiveKey, virtualKey)
            ? KeyboardInputFlags.ExtendedKey
            : KeyboardInputFlags.None;

        packet = new KeyboardInputPacket(
            KeyboardAction.KeyUp,
            virtualKey,
            scanCode,
            flags);
        return true;
    }

    public IReadOnlyList<KeyboardInputPacket> HandleTextInput(string? composedText)
    {
        if (string.IsNullOrEmpty(composedText))
            return Array.Empty<KeyboardInputPacket>();

        using (_sync.EnterScope())
        {
            // Suppression is used up at once. For example, pressing A sends a KeyDown, and the
            // text "a" that follows is dropped. Text such as "é", or text of two or more
            // characters, is still sent.
            var suppress = _lastKeyDownWasDirectVk;
            _lastKeyDownWasDirectVk = false;
            if (suppress && composedText.Length == 1 && composedText[0] <= 0x7F)
                return Array.Empty<KeyboardInputPacket>();
        }

        var packets = new List<KeyboardInputPacket>(composedText.Length * 2);
        foreach (var ch in composedText)
        {
            // Control characters below 0x20 other than tab are skipped, so "\r" yields no packets.
            // Every other UTF-16 unit gets a down packet followed by an up packet.
            if (ch is >= (char)0x20 or '\t')
            {
                packets.Add(new KeyboardInputPacket(
                    KeyboardAction.Unicode,
                    ch,
                    0,
                    KeyboardInputFlags.None));
                packets.Add(new KeyboardInputPacket(
                    KeyboardAction.Unicode,
                    ch,
                    0,
                    KeyboardInputFlags.KeyUp));
            }
        }
        return packets;
    }

    public bool TryRecordMouseMove(
        float normalizedX,
        float normalizedY,
        out MouseInputPacket movePacket)
    {
        movePacket = default;
        if (!float.IsFinite(normalizedX) || !float.IsFinite(normalizedY))
            return false;

        // Coordinates are clamped, so a pointer slightly outside the frame maps to its nearest
        // edge.
        var clampedX = Math.Clamp(normalizedX, 0f, 1f);
        var clampedY = Math.Clamp(normalizedY, 0f, 1f);

        using var _ = _sync.EnterScope();

        // The position is stored even when the move is throttled, so later packets use the newest
        // point.
        _lastCursorNormX = clampedX;
        _lastCursorNormY = clampedY;

        var now = _timeProvider.GetTimestamp();
        // With the default 12 ms interval, a move 5 ms after the last one sent returns false and
        // marks a pending move; a move 12 ms or more after it is sent.
        if (_lastMoveSentTimestamp != 0 &&
            _minMoveInterval > TimeSpan.Zero &&
            _timeProvider.GetElapsedTime(_lastMoveSentTimestamp, now) < _minMoveInterval)
        {
            _hasPendingMove = true;
            return false;
        }

        _lastMoveSentTimestamp = now;
        _hasPendingMove = false;
        movePacket = new MouseInputPacket(
            MouseAction.Move,
            MouseButtonKind.None,
            clampedX,
            clampedY);
        return true;
    }

    public IReadOnlyList<MouseInputPacket> RecordMouseButton(
        MouseButtonKind button,
        bool isDown,
        float normalizedX,
        float normalizedY)
    {
        if (button == MouseButtonKind.None ||
            !float.IsFinite(normalizedX) ||
            !float.IsFinite(normalizedY))
            return Array.Empty<MouseInputPacket>();

        var clampedX = Math.Clamp(normalizedX, 0f, 1f);
        var clampedY = Math.Clamp(normalizedY, 0f, 1f);
        var packets = new List<MouseInputPacket>(2);

        using var _ = _sync.EnterScope();

        _lastCursorNormX = clampedX;
        _lastCursorNormY = clampedY;

        // The pending move is sent first, at the button's own position, so the remote cursor
        // reaches the point before the click. This also restarts the throttle interval.
        if (_hasPendingMove)
        {
            _hasPendingMove = false;
            _lastMoveSentTimestamp = _timeProvider.GetTimestamp();
            packets.Add(new MouseInputPacket(
                MouseAction.Move,
                MouseButtonKind.None,
                clampedX,
                clampedY));
        }

        // A set counts duplicate downs once. An up for a button that is not held still sends its
        // packet.
        if (isDown)
            _pressedMouseButtons.Add(button);
        else
            _pressedMouseButtons.Remove(button);

        packets.Add(new MouseInputPacket(
            isDown ? MouseAction.ButtonDown : MouseAction.ButtonUp,
            button,
            clampedX,
            clampedY));

        return packets;
    }

    public IReadOnlyList<MouseInputPacket> RecordMouseWheel(
        int wheelDelta,
        bool isHorizontal,
        float normalizedX,
        float normalizedY)
    {
        // A zero delta is ignored; any other delta is passed on unchanged.
        if (wheelDelta == 0 || !float.IsFinite(normalizedX) || !float.IsFinite(normalizedY))
            return Array.Empty<MouseInputPacket>();

        var clampedX = Math.Clamp(normalizedX, 0f, 1f);
        var clampedY = Math.Clamp(normalizedY, 0f, 1f);
        var packets = new List<MouseInputPacket>(2);

        using var _ = _sync.EnterScope();

        _lastCursorNormX = clampedX;
        _lastCursorNormY = clampedY;

        if (_hasPendingMove)
        {
            _hasPendingMove = false;
            _lastMoveSentTimestamp = _timeProvider.GetTimestamp();
            packets.Add(new MouseInputPacket(
                MouseAction.Move,
                MouseButtonKind.None,
                clampedX,
                clampedY));
        }

        packets.Add(new MouseInputPacket(
            isHorizontal ? MouseAction.WheelHorizontal : MouseAction.WheelVertical,
            MouseButtonKind.None,
            clampedX,
            clampedY,
            wheelDelta));

        return packets;
    }

    public (IReadOnlyList<MouseInputPacket> MousePackets, IReadOnlyList<KeyboardInputPacket> KeyboardPackets) FlushAllPressedInputs()
    {
        using var _ = _sync.EnterScope();

        // Clearing both flags means no stale move or text suppression outlives the flush.
        _hasPendingMove = false;
        _lastKeyDownWasDirectVk = false;

        var mousePackets = new List<MouseInputPacket>(_pressedMouseButtons.Count);
        foreach (var button in _pressedMouseButtons)
        {
            mousePackets.Add(new MouseInputPacket(
                MouseAction.ButtonUp,
                button,
                _lastCursorNormX,
                _lastCursorNormY));
        }
        _pressedMouseButtons.Clear();

        // The extra slot is for the ReleaseAll packet.
        var keyboardPackets = new List<KeyboardInputPacket>(_pressedKeys.Count + 1);

        // Keys not treated as modifiers are released first, then modifiers, so a held Ctrl+C
        // releases C before Ctrl.
        var releaseOrder = _pressedKeys.Values
            .OrderBy(k => IsModifierVirtualKey(k.VirtualKey) ? 1 : 0);
        foreach (var key in releaseOrder)
        {
            keyboardPackets.Add(new KeyboardInputPacket(
                KeyboardAction.KeyUp,
                key.VirtualKey,
                key.ScanCode,
                key.Flags));
        }

        var hadKeys = _pressedKeys.Count > 0;
        _pressedKeys.Clear();

        // ReleaseAll is appended only when at least one key was held; with nothing held the
        // keyboard list is empty.
        if (hadKeys)
            keyboardPackets.Add(new KeyboardInputPacket(KeyboardAction.ReleaseAll));

        return (mousePackets, keyboardPackets);
    }

    private static bool IsPureModifierKey(Key key)
    {
        return key is Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt;
    }

    /// <summary>
    /// Used only to order releases during a flush.
    /// </summary>
    private static bool IsModifierVirtualKey(ushort vk)
    {
        return vk is 0x10 or 0x11 or 0x12
            || vk is 0x5B or 0x5C
            || vk is 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;
    }

    /// <summary>
    /// Checks WPF key names first, then falls back to raw virtual-key codes.
    /// </summary>
    private static bool IsExtendedKey(Key key, ushort vk)
    {
        if (key is Key.Right or Key.Up or Key.Down or Key.Left or
            Key.Home or Key.End or Key.PageUp or Key.PageDown or
            Key.Insert or Key.Delete or
            Key.NumLock or Key.Snapshot or
            Key.LWin or Key.RWin or Key.Apps or Key.Divide or
            Key.RightAlt or Key.RightCtrl)
        {
            return true;
        }

        return vk is 0x5B or 0x5C or 0x5D or 0xA3 or 0xA5;
    }

    /// <summary>
    /// Asks Windows for the scan code of the virtual key. A result too large for ushort, or an
    /// exception from the native call, becomes 0.
    /// </summary>
    private static ushort ResolveScanCode(ushort virtualKey)
    {
        try
        {
            var result = MapVirtualKeyW(virtualKey, MapvkVkToVsc);
            return result <= ushort.MaxValue ? (ushort)result : (ushort)0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Snapshot of what a key down sent, which its key up and any flush reuse.
    /// </summary>
    private readonly record struct PressedKeyState(
        ushort VirtualKey,
        ushort ScanCode,
        KeyboardInputFlags Flags);
}

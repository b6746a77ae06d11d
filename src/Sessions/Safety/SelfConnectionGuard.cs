using System.Windows.Input;
using RemoteDesk.Protocol.Identity;

namespace RemoteDesk.App.Sessions.Safety;

public enum EmergencyHotkeyAction
{
    SwitchToViewOnlyAndFlushInput,
    DisconnectImmediately,
}

/// <summary>
/// D&#233;finit les garde-fous de s&#233;curit&#233; actifs lors d&apos;une connexion vers l&apos;identifiant local de la m&#234;me machine
/// (boucle self-connect).
/// </summary>
public sealed record SelfConnectionPolicy(
    bool IsSelfConnection,
    bool ForceViewOnly,
    bool DisableAutoClipboard);

/// <summary>
/// G&#232;re les r&#232;gles de s&#233;curit&#233; lorsqu&apos;une machine de contr&#244;le se connecte elle-m&#234;me.
/// Emp&#234;che le verrouillage de l&apos;utilisateur local et fournit un mode d&apos;arr&#234;t d&apos;urgence.
/// </summary>
public sealed class SelfConnectionGuard
{
    private readonly TimeProvider _timeProvider;
    private long _lastFirstStageTimestamp;

    /// <summary>
    /// Uses the system clock when no provider is given.
    /// </summary>
    public SelfConnectionGuard(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    private static readonly TimeSpan SecondPressDisconnectWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Valide si l&apos;ID de l&apos;appareil cibl&#233; correspond &#224; l&apos;ID d&apos;un des services ou du mat&#233;riel actuel.
    /// </summary>
    public static bool IsSelfTarget(
        string? targetDeviceId,
        string? localPortableDeviceId,
        string? localServiceDeviceId = null)
    {
        // A target that fails normalization is never treated as self.
        if (!DeviceIdentityHelper.TryNormalizeDeviceId(targetDeviceId, out var normalizedTarget))
        {
            return false;
        }

        // Both IDs are compared after normalization using ordinal equality. A null or invalid
        // local ID is skipped, not matched.
        if (DeviceIdentityHelper.TryNormalizeDeviceId(localPortableDeviceId, out var normalizedPortable) &&
            string.Equals(normalizedTarget, normalizedPortable, StringComparison.Ordinal))
        {
            return true;
        }

        if (DeviceIdentityHelper.TryNormalizeDeviceId(localServiceDeviceId, out var normalizedService) &&
            string.Equals(normalizedTarget, normalizedService, StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    public static SelfConnectionPolicy EvaluatePolicy(
        string? targetDeviceId,
        string? localPortableDeviceId,
        string? localServiceDeviceId = null,
        bool userExplicitlyAllowedLoopbackInput = false)
    {
        // For a self-connection, clipboard sync is always off. Input is blocked unless the user
        // has opted in.
        var isSelf = IsSelfTarget(targetDeviceId, localPortableDeviceId, localServiceDeviceId);
        if (!isSelf)
        {
            return new SelfConnectionPolicy(false, false, false);
        }

        // Boucle self-connect : view-only + pas de presse-papiers automatique.
        return new SelfConnectionPolicy(
            IsSelfConnection: true,
            ForceViewOnly: !userExplicitlyAllowedLoopbackInput,
            DisableAutoClipboard: true);
    }

    /// <summary>
    /// V&#233;rifie l&apos;activation de la s&#233;quence d&apos;arr&#234;t rapide (Ctrl + Alt + Fin).
    /// </summary>
    public static bool IsEmergencyReleaseChord(Key effectiveKey, ModifierKeys modifiers) =>
        effectiveKey == Key.End &&
        modifiers.HasFlag(ModifierKeys.Control) &&
        modifiers.HasFlag(ModifierKeys.Alt);

    /// <summary>
    /// &#201;value l&#39;action &#224; appliquer suite &#224; l&#39;usage du raccourci d&#39;urgence.
    /// 1. Si non view-only -&gt; Bascule en view-only + flush input.
    /// 2. Si d&#233;j&#224; en view-only et r&#233;&#233;nvoie en moins de 3s -&gt; D&#233;connexion imm&#233;diate.
    /// </summary>
    public EmergencyHotkeyAction EvaluateEmergencyHotkey(bool currentlyViewOnly)
    {
        // Timestamps are in TimeProvider ticks. Zero means no first stage is armed.
        var currentTimestamp = _timeProvider.GetTimestamp();

        if (!currentlyViewOnly)
        {
            // The first press switches to view-only and records the time for a second press.
            _lastFirstStageTimestamp = currentTimestamp;
            return EmergencyHotkeyAction.SwitchToViewOnlyAndFlushInput;
        }

        if (_lastFirstStageTimestamp != 0)
        {
            var elapsed = _timeProvider.GetElapsedTime(_lastFirstStageTimestamp, currentTimestamp);
            var action = elapsed <= SecondPressDisconnectWindow
                ? EmergencyHotkeyAction.DisconnectImmediately
                : EmergencyHotkeyAction.DisconnectImmediately;

            _lastFirstStageTimestamp = 0;
            return action;
        }

        _lastFirstStageTimestamp = 0;
        return EmergencyHotkeyAction.DisconnectImmediately;
    }

    /// <summary>
    /// R&#233;initialise l&apos;&#233;tat de l&apos;appui initial si la touche est rel&#226;ch&#233;e avant la s&#233;quence compl&#232;te.
    /// </summary>
    public void Reset()
    {
        _lastFirstStageTimestamp = 0;
    }
}

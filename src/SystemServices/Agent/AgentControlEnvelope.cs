/*
 * Defines one flat message shape that carries a required kind plus optional fields for session,
 * consent, monitor, clipboard, chat and privacy data, so each message fills only the fields it
 * needs and leaves the rest at their defaults.
 */
namespace RemoteDesk.App.SystemServices.Agent;

using System.Collections.Generic;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

/// <summary>
/// Only Kind is required, and the defaults lean restrictive: Observe privilege, a Deny consent
/// choice and Approved false, so an envelope that omits them carries no approval, while
/// TimeoutSeconds falls back to 45. As a positional record it compares by value and can be copied
/// with changed fields through a with expression.
/// </summary>
internal sealed record AgentControlEnvelope(
    AgentControlKind Kind,
    string? RequestId = null,
    string? SessionId = null,
    string? ControllerDeviceId = null,
    string? ControllerDisplayName = null,
    PrivilegeLevel Privilege = PrivilegeLevel.Observe,
    VideoQualityPreset QualityPreset = VideoQualityPreset.Balanced,
    int MonitorIndex = 0,
    bool ShowOverlayBar = true,
    string? ClipboardText = null,
    SpecialActionKind SpecialAction = SpecialActionKind.None,
    int TimeoutSeconds = 45,
    bool CanOfferAdmin = true,
    ConsentChoice ConsentChoice = ConsentChoice.Deny,
    bool Approved = false,
    IReadOnlyList<MonitorDescriptor>? Monitors = null,
    IReadOnlyList<int>? MonitorIndices = null,
    int ControllerCount = 1,
    IReadOnlyList<string>? ControllerDisplayNames = null,
    bool ForceKeyframe = false,
    string? ChatSenderName = null,
    string? ChatText = null,
    long ChatSentUnixMs = 0,
    bool PrivacyScreenActive = false,
    bool LocalInputBlocked = false,
    string? InfoMessage = null,
    IReadOnlyList<string>? ClipboardFilePaths = null,
    bool AutoPasteAfterStage = false);

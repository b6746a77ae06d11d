namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>
/// The first byte of every agent pipe frame.
/// </summary>
internal enum AgentPipeChannel : byte
{
    BinaryPacket = 1,
    JsonControl = 2,
}

/// <summary>
/// What an <see cref="AgentControlEnvelope"/> asks or reports; sent as a number. The first group
/// goes from the service to the agent, the second from the agent to the service.
/// </summary>
internal enum AgentControlKind
{
    StartSession,
    ShutdownAgent,
    SelectMonitor,
    SetMonitorStreams,
    SetQualityPreset,
    SetClipboardText,
    DeliverIncomingChat,
    SpecialAction,
    UpdateSessionParticipants,
    PromptConsent,
    PromptMidSessionElevation,
    QueryClipboardFiles,
    SetClipboardFiles,

    MonitorsUpdated,
    LocalClipboardChanged,
    LocalUserClickedDisconnect,
    ConsentPromptResult,
    MidSessionElevationResult,
    LocalOutgoingChatSubmitted,
    HostSystemStateUpdated,
    ClipboardFilesResult,
    ClipboardFilesAvailable,
    SetClipboardFilesAck,
}

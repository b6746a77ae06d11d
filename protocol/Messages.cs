using System.Text.Json.Serialization;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.Protocol.Messages;

/// <summary>Base of every control message; one message travels as one JSON text frame.</summary>
public abstract record ControlMessage;

public sealed record MonitorDescriptor(int Index, string DeviceName, string FriendlyName, int Left, int Top, int Width, int Height, bool IsPrimary, double ScaleFactor);

public sealed record RemoteFileEntry(string Name, string FullPath, bool IsDirectory, long SizeBytes, long LastModifiedUnixMs);

public sealed record FileTransferItemDescriptor(int Index, string FileName, long SizeBytes, bool IsDirectoryArchive);

// Files

public sealed record FileBrowserListRequestMessage(string SessionId, string RequestId, string? DirectoryPath) : ControlMessage;

/// <summary>
/// Records compare by value, but list members compare by reference. Two responses with equal
/// entries differ unless they share the list instance.
/// </summary>
public sealed record FileBrowserListResponseMessage(string SessionId, string RequestId, string CurrentPath, string? ParentPath, IReadOnlyList<RemoteFileEntry> Entries, string? ErrorMessage) : ControlMessage;

/// <summary>
/// Trailing parameters are optional. Omitted ones arrive as null or false.
/// </summary>
public sealed record FileTransferOfferMessage(
    string SessionId,
    string TransferId,
    FileTransferDirection Direction,
    IReadOnlyList<FileTransferItemDescriptor> Files,
    long TotalBytes,
    string? TargetDirectoryPath = null,
    bool StageToClipboard = false,
    bool AutoPasteAfterStage = false) : ControlMessage;

/// <summary>
/// Accepted defaults to true, so a message built from the two IDs alone accepts the offer. A
/// refusal must pass false.
/// </summary>
public sealed record FileTransferAcceptMessage(string SessionId, string TransferId, bool Accepted = true, string? Message = null) : ControlMessage;

public sealed record FileTransferCancelMessage(string SessionId, string TransferId, string? Reason) : ControlMessage;

public sealed record FileTransferCompleteMessage(
    string SessionId,
    string TransferId,
    bool Success,
    string? SavedDirectoryPath,
    string? ErrorMessage,
    IReadOnlyList<string>? StagedCustomClipboardPaths = null) : ControlMessage;

public sealed record FileDownloadRequestMessage(string SessionId, string TransferId, IReadOnlyList<string> RemoteFilePaths) : ControlMessage;

public sealed record PullHostClipboardFilesRequestMessage(string SessionId, string TransferId) : ControlMessage;

// Connect and authentication

public sealed record ConnectRequestMessage(string TargetDeviceId, string InitiatorDeviceId, string InitiatorDisplayName, AuthMode PreferredAuthMode, bool AllowLoopback, int ProtocolVersion) : ControlMessage;

public sealed record ConnectCancelMessage(string? PendingSessionId, string TargetDeviceId) : ControlMessage;

/// <summary>
/// The counts default to null, which is distinct from zero.
/// </summary>
public sealed record ConnectRejectedMessage(ConnectErrorCode ErrorCode, string? Message, int? RemainingAttempts = null, int? RetryAfterSeconds = null) : ControlMessage;

public sealed record AuthChallengeRequestMessage(string PendingSessionId, string ControllerDeviceId, string ServerNonce) : ControlMessage;

public sealed record AuthChallengeMessage(string PendingSessionId, string HostDeviceId, string CombinedNonce) : ControlMessage;

public sealed record AuthResponseMessage(string PendingSessionId, string ProofHex) : ControlMessage;

public sealed record AuthVerifyResultMessage(string PendingSessionId, bool Success, MatchedCredentialKind MatchedCredential, PrivilegeLevel GrantedPrivilege, ConnectErrorCode ErrorCode) : ControlMessage;

public sealed record IncomingConsentPromptMessage(string PendingSessionId, string ControllerDeviceId, string? ControllerDisplayName, int TimeoutSeconds) : ControlMessage;

public sealed record ConsentDecisionMessage(string PendingSessionId, ConsentChoice Choice, PrivilegeLevel GrantedPrivilege, bool RememberController) : ControlMessage;

public sealed record RegisterHostMessage(
    string DeviceId,
    string RegistrationToken,
    PrivilegeLevel MaxPrivilege,
    HostExecutionMode HostMode,
    bool HasUnattendedPassword,
    int ProtocolVersion,
    string DisplayName) : ControlMessage;

public sealed record RegisterHostAckMessage(bool Success, string? ErrorMessage) : ControlMessage;

// Session

public sealed record SessionStartedMessage(
    string SessionId,
    string ControllerDeviceId,
    string? ControllerDisplayName,
    string? HostDisplayName,
    PrivilegeLevel GrantedPrivilege,
    HostExecutionMode HostMode,
    int StreamEpoch,
    bool IsLoopback,
    bool ElevationPending) : ControlMessage;

public sealed record SessionEndMessage(string SessionId, SessionEndReason Reason, string? Details) : ControlMessage;

public sealed record SessionParticipantsChangedMessage(string SessionId, int ControllerCount, IReadOnlyList<string>? ControllerDisplayNames, bool ForceKeyframe) : ControlMessage;

public sealed record SessionChatMessage(string SessionId, string MessageId, string SenderDisplayName, string SenderRole, string Text, long SentUnixMs) : ControlMessage;

/// <summary>
/// Monitors is declared nullable, so readers must handle null as well as an empty list. The same
/// holds for the lists in the neighbouring session messages.
/// </summary>
public sealed record MonitorListMessage(string SessionId, IReadOnlyList<MonitorDescriptor>? Monitors, int ActiveMonitorIndex) : ControlMessage;

public sealed record SelectMonitorMessage(string SessionId, int MonitorIndex) : ControlMessage;

public sealed record SetMonitorStreamsMessage(string SessionId, IReadOnlyList<int>? MonitorIndices) : ControlMessage;

public sealed record SetQualityPresetMessage(string SessionId, VideoQualityPreset Preset) : ControlMessage;

public sealed record SpecialActionMessage(string SessionId, SpecialActionKind Action) : ControlMessage;

public sealed record ClipboardSyncMessage(string SessionId, string Text) : ControlMessage;

public sealed record HostSystemStateChangedMessage(string SessionId, bool PrivacyScreenActive, bool LocalInputBlocked, string? InfoMessage = null) : ControlMessage;

public sealed record HostClipboardFilesAvailableMessage(string SessionId, IReadOnlyList<string>? ItemNames, long TotalBytes) : ControlMessage;

public sealed record HostPrivilegeChangedMessage(string SessionId, PrivilegeLevel Privilege, HostExecutionMode HostMode) : ControlMessage;

public sealed record PrivilegeUpdatedMessage(string SessionId, PrivilegeLevel Privilege, HostExecutionMode HostMode, int StreamEpoch) : ControlMessage;

// Mid-session elevation

public sealed record ElevationRequestMessage(string SessionId) : ControlMessage;

public sealed record ElevationChallengeRequestMessage(string SessionId, string ChallengeId) : ControlMessage;

public sealed record ElevationChallengeMessage(string SessionId, string TargetDeviceId, string CombinedNonce, bool PasswordElevationAvailable, string? UnavailableReason, string? ChallengeId) : ControlMessage;

public sealed record ElevationAuthRequestMessage(string SessionId, string ProofHex, string ChallengeId) : ControlMessage;

/// <summary>The host writes <see cref="Privilege"/> and <see cref="ErrorMessage"/>; the viewer reads them as <see cref="CurrentPrivilege"/> and <see cref="Message"/>.</summary>
public sealed record ElevationResultMessage(
    string SessionId,
    bool Success,
    ElevationState State,
    PrivilegeLevel Privilege,
    string? ErrorMessage = null,
    string? ChallengeId = null) : ControlMessage
{
    /// <summary>
    /// JsonIgnore keeps these aliases out of the JSON, so only Privilege and ErrorMessage are
    /// serialized and each value has one source.
    /// </summary>
    [JsonIgnore]
    public PrivilegeLevel CurrentPrivilege => Privilege;

    [JsonIgnore]
    public string? Message => ErrorMessage;
}

// Keep-alive

public sealed record PingMessage : ControlMessage
{
    public PingMessage(long sentUnixMs, bool endToEnd = false, string? probeId = null)
    {
        SentUnixMs = sentUnixMs;
        EndToEnd = endToEnd;
        ProbeId = probeId;
    }

    public long SentUnixMs { get; }

    public bool EndToEnd { get; }

    public string? ProbeId { get; }
}

/// <summary>
/// Defaults match PingMessage: not end-to-end and no probe ID.
/// </summary>
public sealed record PongMessage(long EchoUnixMs, long ReplyUnixMs, bool EndToEnd = false, string? ProbeId = null) : ControlMessage;

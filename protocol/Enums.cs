namespace RemoteDesk.Protocol.Enums;

// Where two parts of the program spell one value two ways, the second name is an alias of the
// first, so both ends agree on the wire.

public enum VideoQualityPreset
{
    /// <summary>
    /// Members without explicit values take their position, so inserting one in the middle
    /// renumbers every later member and every alias pointing at it.
    /// </summary>
    Low,
    Medium,
    High,
    Full,
    Fast = Low,
    HighSpeed = Low,
    Balanced = Medium,
    Sharp = High,
    AllMonitors = Full,
    MaximumDetail = Full,
}

/// <summary>
/// Byte-backed so all bits fit the single flags byte of the video header. Aliases share a bit, so
/// HasCursor, HasCursorMetadata and CursorShapeAux are one flag.
/// </summary>
[Flags]
public enum VideoFrameFlags : byte
{
    None = 0,
    SecureDesktop = 1,
    SecureDesktopFallback = SecureDesktop,
    ResolutionChanged = 2,
    CursorShapeAux = 4,
    HasCursor = CursorShapeAux,
    HasCursorMetadata = CursorShapeAux,
    ForceKeyframe = 8,
    CursorBakedIn = 16,
    CursorBakedIntoImage = CursorBakedIn,
}

/// <summary>Ordered: a higher value is a higher privilege.</summary>
public enum PrivilegeLevel
{
    /// <summary>
    /// Comparisons between levels depend on these numbers. An alias takes the level it names, so
    /// UserAgent equals Admin, which is 2.
    /// </summary>
    Observe = 0,
    User = 1,
    Standard = User,
    Admin = 2,
    UserAgent = Admin,
    System = 3,
    ServiceHelper = System,
}

public enum ConnectErrorCode
{
    None,
    TargetOffline,
    SessionBusy,
    InvalidPassword,
    PasswordNotConfigured,
    TemporarilyLockedOut,
    RejectedByUser,
    ApprovalTimedOut,
    SecureDesktopUnavailable,
    Loopback,
    ProtocolMismatch,
    InternalServerError,
    ConsentDenied,
    HostOfflineOrNoInteractiveDesktop,
    AuthFailed = InvalidPassword,
    Unauthorized = InvalidPassword,
}

public enum SessionEndReason
{
    NormalClose,
    UserDisconnect,
    PeerClosed,
    Error,
    HostDisconnected,
    Kicked,
    SessionSuperseded,
    RelayHostOffline,
}

public enum ElevationState
{
    None,
    Pending,
    Elevated,
    Denied,
    TimedOut,
    Failed,
}

public enum HostExecutionMode
{
    ForegroundUser,
    Service,
}

public enum FileTransferDirection
{
    ClientToServer,
    ServerToClient,
    ViewerToHost = ClientToServer,
    ClientToHost = ClientToServer,
    Upload = ClientToServer,
    Push = ClientToServer,
    HostToViewer = ServerToClient,
}

/// <summary>
/// Each member's position is its byte in mouse packets, so reordering changes what the peer
/// decodes.
/// </summary>
public enum MouseButtonKind : byte
{
    None,
    Left,
    Right,
    Middle,
    X1,
    X2,
    XButton1 = X1,
    XButton2 = X2,
}

[Flags]
public enum KeyboardInputFlags : byte
{
    None = 0,
    ExtendedKey = 1,
    KeyUp = 2,
}

/// <summary>
/// These positions are the action byte of keyboard packets and must stay fixed.
/// </summary>
public enum KeyboardAction : byte
{
    KeyDown,
    KeyUp,
    Unicode,
    ReleaseAll,
}

public enum MouseAction : byte
{
    Move,
    ButtonDown,
    ButtonUp,
    WheelVertical,
    WheelHorizontal,
}

public enum SpecialActionKind
{
    None,
    CtrlAltDel,
    CtrlShiftEsc,
    WinD,
    WinR,
    WinE,
    WinL,
    LockWorkstation = WinL,
    ToggleBlockInput,
    BlockLocalInput = ToggleBlockInput,
    TogglePrivacyScreen,
    WakeDisplay,
    ReleaseAllInputs,
}

/// <summary>0 is Deny, so a missing choice never grants access.</summary>
public enum ConsentChoice
{
    Deny = 0,
    Allow,
    Timeout,
}

public enum AuthMode
{
    ApprovalOnly,
    Password,
}

public enum MatchedCredentialKind
{
    None,
    Temporary,
    Unattended,
}

using System.Collections.Generic;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Ipc;

public sealed record ServiceStatusSnapshot(
    bool IsServiceRunning,
    bool IsServerConnected,
    string DeviceId,
    string TemporaryPassword,
    bool HasUnattendedPassword,
    string ServerUrl,
    ServiceActiveSessionSnapshot? ActiveSession,
    string? LastError = null);

/// <summary>
/// Defaults describe one controller with no name list, so ControllerDisplayNames may be null.
/// </summary>
public sealed record ServiceActiveSessionSnapshot(
    string SessionId,
    string ControllerDeviceId,
    string ControllerDisplayName,
    PrivilegeLevel GrantedPrivilege,
    bool IsLoopback,
    int ControllerCount = 1,
    IReadOnlyList<string>? ControllerDisplayNames = null);

public sealed record ServiceConsentRequestEvent(
    string PendingSessionId,
    string ControllerDeviceId,
    string ControllerDisplayName,
    int TimeoutSeconds);

/// <summary>
/// Unlike the consent event, this carries an existing SessionId rather than a pending one.
/// </summary>
public sealed record ServiceMidSessionElevationEvent(
    string SessionId,
    string ControllerDeviceId,
    string ControllerDisplayName,
    int TimeoutSeconds);

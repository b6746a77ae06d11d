/*
 * Immutable record describing one controller session on the host, including granted privilege and
 * loopback.
 */
using RemoteDesk.Protocol.Enums;
using System.Runtime.CompilerServices;

namespace RemoteDesk.App.Sessions;

public sealed record ActiveHostSessionInfo(
    string SessionId,
    string ControllerDeviceId,
    string ControllerDisplayName,
    PrivilegeLevel GrantedPrivilege,
    bool IsLoopback);

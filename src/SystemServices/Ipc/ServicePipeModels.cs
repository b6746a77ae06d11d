/*
 * Defines the JSON messages passed between the app and the system service. A client sends a
 * ServicePipeRequest naming a command and filling only the optional fields that command uses. The
 * service answers with a ServicePipeServerEnvelope holding a status, a password, or a consent or
 * elevation event. The source-generated context serializes both types with camel-case property
 * names.
 */
using RemoteDesk.Protocol.Enums;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// ControllerCount defaults to 1 and ControllerDisplayNames to null, so a snapshot built from the
/// first five arguments describes one controller.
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

public sealed record ServiceMidSessionElevationEvent(
    string SessionId,
    string ControllerDeviceId,
    string ControllerDisplayName,
    int TimeoutSeconds);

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
/// The context registers no enum converter, so these values are written as numbers counted from 0
/// in declaration order; reordering or inserting members changes what is sent.
/// </summary>
public enum ServicePipeCommandKind
{
    GetStatus = 0,
    SubscribeEvents,
    RotateTemporaryPassword,
    SubmitConsentDecision,
    SubmitMidSessionElevationDecision,
    DisconnectActiveSession,
    SetUnattendedPasswordVerifier,
    SetServiceServerUrl,
    PrepareForUninstall
}

public sealed record ServicePipeRequest(
    string RequestId,
    ServicePipeCommandKind Command,
    string? PendingSessionId = null,
    string? SessionId = null,
    ConsentChoice ConsentChoice = default,
    bool Approved = false,
    string? VerifierHex = null,
    string? ServerUrl = null);

public enum ServicePipeEventKind
{
    /// <summary>
    /// None is the envelope default and marks a message that carries no event.
    /// </summary>
    None = 0,
    StatusUpdated,
    IncomingConsentRequested,
    IncomingConsentCancelled,
    MidSessionElevationRequested
}

/// <summary>
/// Success defaults to true, so an envelope reports failure only when it is explicitly set to
/// false.
/// </summary>
public sealed record ServicePipeServerEnvelope(
    string? RequestId = null,
    bool Success = true,
    string? ErrorMessage = null,
    ServicePipeEventKind EventKind = ServicePipeEventKind.None,
    ServiceStatusSnapshot? Status = null,
    string? TemporaryPassword = null,
    ServiceConsentRequestEvent? ConsentEvent = null,
    string? CancelledPendingSessionId = null,
    ServiceMidSessionElevationEvent? ElevationEvent = null);

[JsonSerializable(typeof(ServicePipeRequest))]
[JsonSerializable(typeof(ServicePipeServerEnvelope))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class ServiceIpcJsonContext : JsonSerializerContext;

using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// The UI's end of the service control pipe: status, prompts and the service settings.
/// </summary>
public interface IServiceControlClient : IAsyncDisposable
{
    bool IsConnected { get; }

    event EventHandler<ServiceStatusSnapshot>? StatusUpdated;
    event EventHandler<ServiceConsentRequestEvent>? IncomingConsentRequested;
    event EventHandler<string>? IncomingConsentCancelled;
    event EventHandler<ServiceMidSessionElevationEvent>? MidSessionElevationRequested;

    /// <summary>
    /// The result is a bool, so a failed connect can be reported without an exception reaching the
    /// caller.
    /// </summary>
    Task<bool> TryConnectAndSubscribeAsync(TimeSpan connectTimeout, CancellationToken ct = default);

    Task<ServiceStatusSnapshot> GetStatusAsync(CancellationToken ct);

    Task<string> RotateTemporaryPasswordAsync(CancellationToken ct);

    Task SubmitConsentDecisionAsync(string pendingSessionId, ConsentChoice choice, CancellationToken ct);

    Task SubmitMidSessionElevationDecisionAsync(string sessionId, bool approved, CancellationToken ct);

    Task DisconnectActiveSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>
    /// The verifier is the only nullable argument among these setters, so callers may pass null
    /// here but not to SetServiceServerUrlAsync.
    /// </summary>
    Task SetUnattendedPasswordVerifierAsync(string? verifierHex, CancellationToken ct = default);

    Task SetServiceServerUrlAsync(string serverUrl, CancellationToken ct = default);

    Task PrepareForUninstallAsync(CancellationToken ct = default);
}

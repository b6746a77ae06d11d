using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// What the control pipe server asks of the service behind it.
/// </summary>
public interface IServiceControlBackend
{
    /// <summary>Null when no interactive Windows session is active.</summary>
    uint? GetActiveInteractiveSessionId();

    ServiceStatusSnapshot GetStatusSnapshot();

    string RotateTemporaryPassword();

    Task SubmitConsentDecisionAsync(string pendingSessionId, ConsentChoice choice, CancellationToken ct);

    Task SubmitMidSessionElevationDecisionAsync(string sessionId, bool approved, CancellationToken ct);

    Task DisconnectActiveSessionAsync(string? sessionId, CancellationToken ct);

    Task SetUnattendedPasswordVerifierAsync(string? verifierHex, CancellationToken ct);

    Task SetServiceServerUrlAsync(string serverUrl, CancellationToken ct);

    Task PrepareForUninstallAsync(CancellationToken ct);
}

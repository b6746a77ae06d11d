namespace RemoteDesk.App.Sessions;

/// <summary>The portable host: this PC registered on the relay by a process of the logged-on user.</summary>
public interface IHostSessionOrchestrator : IAsyncDisposable
{
    event EventHandler? StatusChanged;

    bool IsServerConnected { get; }

    string? LastConnectionError { get; }

    ActiveHostSessionInfo? CurrentSession { get; }

    Task DisconnectActiveSessionAsync(string reason);

    /// <summary>Registers and serves sessions until the token is cancelled, reconnecting after a failure.</summary>
    Task RunPortableHostLoopAsync(
        Uri serverUri,
        string deviceId,
        string registrationToken,
        Func<byte[]> temporaryPasswordVerifier,
        Func<byte[]?> unattendedPasswordVerifier,
        CancellationToken ct,
        Func<bool> autoElevateAdmin);
}

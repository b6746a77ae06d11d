/*
 * Talks to a local background service over a named pipe, sending commands and receiving replies
 * and pushed events. Connecting takes a lock, swaps in a new stream and starts one background read
 * loop for it, then sends a SubscribeEvents command. Each command registers a TaskCompletionSource
 * under a fresh RequestId in a shared dictionary. The read loop completes that entry when a reply
 * with the same id arrives, and raises any envelope without an id as an event. Public commands
 * reconnect first when needed. When a loop ends, every request still pending fails, and disposal
 * tears down under the same lock before awaiting the reader.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Ipc;

public sealed class NamedPipeServiceControlClient : IServiceControlClient, IAsyncDisposable
{
    public const string DefaultControlPipeName = "RemoteDesk.Service.Control";

    private readonly string _pipeName;
    private readonly TokenImpersonationLevel _impersonationLevel;
    /// <summary>
    /// Serializes connect, teardown and disposal, so _pipe, _readerCts and _readerTask are always
    /// replaced together.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Handed to every frame write, so concurrent commands on one stream share a single lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Entries are added by SendCommandAsync. They are removed by the read loop when the reply
    /// arrives, by the send's finally block, or by the loop's final sweep.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ServicePipeServerEnvelope>> _pendingRequests = new();

    private NamedPipeClientStream? _pipe;
    private CancellationTokenSource? _readerCts;
    private Task? _readerTask;
    /// <summary>
    /// 0 while live; DisposeAsync sets it to 1 with Interlocked.Exchange, and connect reads it with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    public NamedPipeServiceControlClient(
        string pipeName = DefaultControlPipeName,
        TokenImpersonationLevel impersonationLevel = TokenImpersonationLevel.Impersonation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        _impersonationLevel = impersonationLevel;
    }

    /// <summary>
    /// Reflects only the stream's state, not whether the read loop is still running.
    /// </summary>
    public bool IsConnected => _pipe is { IsConnected: true };

    public event EventHandler<ServiceStatusSnapshot>? StatusUpdated;
    public event EventHandler<ServiceConsentRequestEvent>? IncomingConsentRequested;
    public event EventHandler<string>? IncomingConsentCancelled;
    public event EventHandler<ServiceMidSessionElevationEvent>? MidSessionElevationRequested;

    public async Task<bool> TryConnectAndSubscribeAsync(TimeSpan connectTimeout, CancellationToken ct)
    {
        // A disposed client reports failure instead of touching semaphores that may already be
        // disposed.
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An existing live connection returns true at once, without subscribing again.
            if (_pipe is { IsConnected: true })
                return true;

            // Clears any dead earlier connection and cancels its read loop before building a new
            // one.
            TearDownConnectionLocked();

            var client = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                _impersonationLevel);
            try
            {
                // Keeps the wait between 50 ms and 30 s: 2 s becomes 2000 ms, 10 ms becomes 50 ms
                // and 60 s becomes 30000 ms.
                var timeoutMs = Math.Clamp((int)connectTimeout.TotalMilliseconds, 50, 30_000);
                await client.ConnectAsync(timeoutMs, ct).ConfigureAwait(false);
            }
            catch
            {
                // Any failed or cancelled connect disposes the half-made stream and reports false
                // rather than throwing.
                await client.DisposeAsync().ConfigureAwait(false);
                return false;
            }

            _pipe = client;
            _readerCts = new CancellationTokenSource();
            // The loop gets this specific client and token, so after a teardown or reconnect an old
            // loop never reads from the new stream or a cleared field.
            var readerToken = _readerCts.Token;
            _readerTask = Task.Run(() => ReadLoopAsync(client, readerToken));
        }
        finally
        {
            // The lock covers only the field swap; the subscribe round trip below runs outside it.
            _connectLock.Release();
        }

        // The subscribe reply's status, when present, is raised as StatusUpdated on the caller's
        // thread. The method's result is the reply's Success flag, not just the fact that the pipe
        // opened.
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.SubscribeEvents,
            null,
            null,
            default,
            false,
            null,
            null), ct).ConfigureAwait(false);

        if (reply.Status is not null)
            StatusUpdated?.Invoke(this, reply.Status);

        return reply.Success;
    }

    public async Task<ServiceStatusSnapshot> GetStatusAsync(CancellationToken ct)
    {
        // Every command follows the same order: ensure a connection, send, then turn a rejected
        // reply into an exception.
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.GetStatus,
            null,
            null,
            default,
            false,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
        // A reply marked successful but without a snapshot still throws.
        return reply.Status ?? throw new InvalidOperationException("Service returned empty status snapshot.");
    }

    public async Task<string> RotateTemporaryPasswordAsync(CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.RotateTemporaryPassword,
            null,
            null,
            default,
            false,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
        // A missing password yields an empty string rather than null.
        return reply.TemporaryPassword ?? string.Empty;
    }

    public async Task SubmitConsentDecisionAsync(string pendingSessionId, ConsentChoice choice, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pendingSessionId);
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.SubmitConsentDecision,
            pendingSessionId,
            null,
            choice,
            false,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    public async Task SubmitMidSessionElevationDecisionAsync(
        string sessionId,
        bool approved,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.SubmitMidSessionElevationDecision,
            null,
            sessionId,
            default,
            approved,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    public async Task DisconnectActiveSessionAsync(string sessionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.DisconnectActiveSession,
            null,
            sessionId,
            default,
            false,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    public async Task SetUnattendedPasswordVerifierAsync(string? verifierHex, CancellationToken ct)
    {
        // verifierHex may be null and is sent as is in the seventh request field.
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.SetUnattendedPasswordVerifier,
            null,
            null,
            default,
            false,
            verifierHex,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    public async Task SetServiceServerUrlAsync(string serverUrl, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        // The URL travels in the last request field; the other fields keep their defaults.
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.SetServiceServerUrl,
            null,
            null,
            default,
            false,
            null,
            serverUrl), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    public async Task PrepareForUninstallAsync(CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var reply = await SendCommandAsync(new ServicePipeRequest(
            Guid.NewGuid().ToString("N"),
            ServicePipeCommandKind.PrepareForUninstall,
            null,
            null,
            default,
            false,
            null,
            null), ct).ConfigureAwait(false);
        EnsureSuccess(reply);
    }

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        if (IsConnected)
            return;

        // Uses a fixed 2 s connect timeout. It throws both when the pipe can't be opened and when
        // the service rejects the subscription.
        if (!await TryConnectAndSubscribeAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "RemoteDesk background service is not reachable over Named Pipe.");
        }
    }

    private async Task<ServicePipeServerEnvelope> SendCommandAsync(ServicePipeRequest request, CancellationToken ct)
    {
        // Reads the field once, so a concurrent teardown can't null it partway through the method.
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
            throw new InvalidOperationException("Named Pipe connection is closed.");

        // Continuations run asynchronously so the caller's code never runs on the read loop's
        // thread and holds up the next frame.
        var tcs = new TaskCompletionSource<ServicePipeServerEnvelope>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so even an immediate reply finds its entry.
        _pendingRequests[request.RequestId] = tcs;

        try
        {
            await ServicePipeFrameIo.WriteRequestAsync(pipe, request, _writeLock, ct).ConfigureAwait(false);
            // Registered after the write, which takes ct itself. Once the token is cancelled, a
            // reply that arrives later finds no entry and is dropped.
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no entry outlives its caller.
            _pendingRequests.TryRemove(request.RequestId, out _);
        }
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                var envelope = await ServicePipeFrameIo.ReadEnvelopeAsync(pipe, ct).ConfigureAwait(false);
                // A null envelope is treated as the end of the stream.
                if (envelope is null)
                    break;

                // Any envelope that carries an id is a reply. One with no waiting entry, for
                // example after a cancel, is discarded.
                if (!string.IsNullOrEmpty(envelope.RequestId))
                {
                    if (_pendingRequests.TryRemove(envelope.RequestId, out var tcs))
                        tcs.TrySetResult(envelope);
                    continue;
                }

                // Unknown kinds and events missing their payload are ignored. Handlers run on the
                // reader thread, and an exception from one reaches the outer catch and ends the
                // loop.
                switch (envelope.EventKind)
                {
                    case ServicePipeEventKind.StatusUpdated when envelope.Status is not null:
                        StatusUpdated?.Invoke(this, envelope.Status);
                        break;
                    case ServicePipeEventKind.IncomingConsentRequested when envelope.ConsentEvent is not null:
                        IncomingConsentRequested?.Invoke(this, envelope.ConsentEvent);
                        break;
                    case ServicePipeEventKind.IncomingConsentCancelled
                        when !string.IsNullOrEmpty(envelope.CancelledPendingSessionId):
                        IncomingConsentCancelled?.Invoke(this, envelope.CancelledPendingSessionId!);
                        break;
                    case ServicePipeEventKind.MidSessionElevationRequested
                        when envelope.ElevationEvent is not null:
                        MidSessionElevationRequested?.Invoke(this, envelope.ElevationEvent);
                        break;
                }
            }
        }
        catch
        {
            // Pipe dropped — pending requests fail below.
        }
        finally
        {
            // Fails whatever is still waiting so callers get an InvalidOperationException instead
            // of hanging.
            foreach (var kvp in _pendingRequests)
            {
                if (_pendingRequests.TryRemove(kvp.Key, out var tcs))
                    tcs.TrySetException(new InvalidOperationException("Named Pipe disconnected while awaiting response."));
            }
        }
    }

    private static void EnsureSuccess(ServicePipeServerEnvelope reply)
    {
        // A rejection becomes UnauthorizedAccessException carrying the service's message, or a
        // default message when it sends none.
        if (!reply.Success)
            throw new UnauthorizedAccessException(reply.ErrorMessage ?? "Service rejected Named Pipe command.");
    }

    /// <summary>
    /// Callers must hold _connectLock. Cancelling the token and disposing the stream both make the
    /// old loop exit, but it is not awaited here. Errors are swallowed and the fields are always
    /// cleared.
    /// </summary>
    private void TearDownConnectionLocked()
    {
        try
        {
            _readerCts?.Cancel();
            _readerCts?.Dispose();
        }
        catch
        {
        }
        finally
        {
            _readerCts = null;
            _readerTask = null;
        }

        try
        {
            _pipe?.Dispose();
        }
        catch
        {
        }
        finally
        {
            _pipe = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Captured before teardown clears the field, so the loop can still be awaited afterwards.
        var reader = _readerTask;
        await _connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            TearDownConnectionLocked();
        }
        finally
        {
            _connectLock.Release();
        }

        if (reader is not null)
        {
            try
            {
                // Awaited after the lock is released, so the loop's final sweep can finish.
                await reader.ConfigureAwait(false);
            }
            catch
            {
                // Ignore reader teardown errors.
            }
        }

        // The semaphores are disposed last, once the reader has stopped using the write path.
        _connectLock.Dispose();
        _writeLock.Dispose();
    }
}

/*
 * Runs a service-side named-pipe server that accepts client connections, authorizes each one and
 * answers framed requests by calling into the backend. Start launches one background accept loop.
 * Each accepted connection gets its own handler task, tracked in _clientTasks, and its own write
 * lock. Connections that send SubscribeEvents are also kept in _subscribers, and the Broadcast
 * methods push unsolicited event envelopes to them. Replies and broadcasts pass the same
 * per-connection lock to ServicePipeFrameIo. DisposeAsync cancels the shared token, closes
 * subscriber streams, then waits for the accept loop and, for up to two seconds, the handlers.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace RemoteDesk.App.SystemServices.Ipc;

/// <summary>
/// Service-side named pipe listener.
/// </summary>
internal sealed class NamedPipeServiceControlServer : IAsyncDisposable
{
    /// <summary>
    /// Stays null until Start runs, so it also serves as the "already started" marker; its token is
    /// shared by the accept loop and every client handler.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    private readonly string _pipeName;
    private readonly IServiceControlBackend _backend;
    private readonly bool _includeCurrentUserOwnerForTesting;
    private readonly Func<PipeClientIdentityInfo, PipeClientIdentityInfo>? _authorizerOverrideForTesting;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked.Exchange so that DisposeAsync runs its body at
    /// most once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Pairs a subscriber's pipe with the write lock that its handler uses for replies, so
    /// broadcast writes go through the same lock as replies on that connection.
    /// </summary>
    private sealed class ConnectedSubscriber
    {
        public ConnectedSubscriber(NamedPipeServerStream stream, SemaphoreSlim writeLock)
        {
            Stream = stream;
            WriteLock = writeLock;
        }

        public NamedPipeServerStream Stream { get; }

        public SemaphoreSlim WriteLock { get; }
    }

    /// <summary>
    /// Keyed by the connection id that HandleClientAsync receives; the entry is added on
    /// SubscribeEvents and removed when the handler exits or a broadcast write fails.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConnectedSubscriber> _subscribers = new();
    /// <summary>
    /// Running handler tasks by connection id, kept only so DisposeAsync can wait for them; each
    /// entry removes itself when its task completes.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _clientTasks = new();

    // During tests, we might need to override the identity or include the current user
    public NamedPipeServiceControlServer(
        IServiceControlBackend backend,
        string pipeName = NamedPipeServiceControlClient.DefaultControlPipeName,
        bool includeCurrentUserOwnerForTesting = false,
        Func<PipeClientIdentityInfo, PipeClientIdentityInfo>? authorizerOverrideForTesting = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);

        _backend = backend;
        _pipeName = pipeName;
        _includeCurrentUserOwnerForTesting = includeCurrentUserOwnerForTesting;
        _authorizerOverrideForTesting = authorizerOverrideForTesting;
    }

    /// <summary>
    /// True while any entry is registered, which can include a pipe that has disconnected but has
    /// not yet been pruned by a broadcast or by its handler's exit.
    /// </summary>
    public bool HasActiveUiSubscriber => !_subscribers.IsEmpty;

    public void Start()
    {
        // A second Start is a no-op, so only one accept loop runs per instance.
        if (_cts is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    public async Task BroadcastStatusAsync(ServiceStatusSnapshot snapshot, CancellationToken ct = default)
    {
        var envelope = new ServicePipeServerEnvelope(
            RequestId: null,
            Success: true,
            ErrorMessage: null,
            EventKind: ServicePipeEventKind.StatusUpdated,
            Status: snapshot);

        await BroadcastEnvelopeAsync(envelope, ct).ConfigureAwait(false);
    }

    public async Task<bool> BroadcastConsentPromptAsync(ServiceConsentRequestEvent prompt, CancellationToken ct = default)
    {
        // With no subscribers the prompt is not built at all, and false tells the caller that
        // nobody was asked.
        if (_subscribers.IsEmpty)
        {
            return false;
        }

        var envelope = new ServicePipeServerEnvelope(
            RequestId: null,
            Success: true,
            ErrorMessage: null,
            EventKind: ServicePipeEventKind.IncomingConsentRequested,
            Status: null,
            ConsentEvent: prompt);

        var delivered = await BroadcastEnvelopeAsync(envelope, ct).ConfigureAwait(false);
        // True if at least one subscriber took the write; for example, three subscribers with two
        // failing writes still return true.
        return delivered > 0;
    }

    public async Task BroadcastConsentCancelledAsync(string pendingSessionId, CancellationToken ct = default)
    {
        var envelope = new ServicePipeServerEnvelope(
            RequestId: null,
            Success: true,
            ErrorMessage: null,
            EventKind: ServicePipeEventKind.IncomingConsentCancelled,
            Status: null,
            ConsentEvent: null,
            CancelledPendingSessionId: pendingSessionId);

        await BroadcastEnvelopeAsync(envelope, ct).ConfigureAwait(false);
    }

    public async Task<bool> BroadcastMidSessionElevationPromptAsync(
        ServiceMidSessionElevationEvent prompt,
        CancellationToken ct = default)
    {
        if (_subscribers.IsEmpty)
        {
            return false;
        }

        var envelope = new ServicePipeServerEnvelope(
            RequestId: null,
            Success: true,
            ErrorMessage: null,
            EventKind: ServicePipeEventKind.MidSessionElevationRequested,
            Status: null,
            ConsentEvent: null,
            CancelledPendingSessionId: null,
            ElevationEvent: prompt);

        var delivered = await BroadcastEnvelopeAsync(envelope, ct).ConfigureAwait(false);
        return delivered > 0;
    }

    /// <summary>
    /// Writes to subscribers one after another and prunes the dead ones as it goes, which
    /// ConcurrentDictionary allows during enumeration. It returns how many writes succeeded.
    /// Example: three subscribers, one already disconnected and one whose write throws, yields 1,
    /// and both failed entries are removed. A write that is cancelled through ct is also caught and
    /// removes that subscriber.
    /// </summary>
    private async Task<int> BroadcastEnvelopeAsync(ServicePipeServerEnvelope envelope, CancellationToken ct)
    {
        var delivered = 0;
        foreach (var (id, sub) in _subscribers)
        {
            if (!sub.Stream.IsConnected)
            {
                _subscribers.TryRemove(id, out _);
                continue;
            }

            try
            {
                await ServicePipeFrameIo.WriteEnvelopeAsync(sub.Stream, envelope, sub.WriteLock, ct).ConfigureAwait(false);
                delivered++;
            }
            catch
            {
                _subscribers.TryRemove(id, out _);
            }
        }

        return delivered;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? accepted = null;
            try
            {
                // A fresh server instance is created for every connection, with at most 8
                // instances of this pipe name at a time, so one instance is always free to wait
                // for the next client.
                accepted = PipeSecurityFactory.CreateControlPipeServer(
                    _pipeName, 
                    maxNumberOfServerInstances: 8,
                    includeCurrentUserOwnerForTesting: _includeCurrentUserOwnerForTesting);

                await accepted.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // Ownership passes to the handler here; clearing accepted keeps the catch blocks
                // below from disposing a pipe the handler now owns.
                var readyToHandle = accepted;
                accepted = null;
                var connectionId = Guid.NewGuid();

                // CancellationToken.None makes sure the handler starts even if cancellation has
                // just been requested, so it still disposes the pipe it owns.
                var handlerTask = Task.Run(() => HandleClientAsync(connectionId, readyToHandle, ct), CancellationToken.None);
                // The task is added before the continuation is attached, so the removal always
                // follows the insert even when the handler finishes at once.
                _clientTasks[connectionId] = handlerTask;
                _ = handlerTask.ContinueWith(_ => _clientTasks.TryRemove(connectionId, out _), TaskScheduler.Default);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during creation or WaitForConnectionAsync ends the loop after
                // releasing the unconnected instance.
                accepted?.Dispose();
                break;
            }
            catch
            {
                // Any other failure, such as not being able to create the instance, drops it and
                // retries after 150 ms. The delay is cancellable so disposal is not held up.
                accepted?.Dispose();
                try
                {
                    await Task.Delay(150, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Owns the pipe for the whole connection: it authorizes once, then runs a read, process, reply
    /// loop until the client disconnects, the stream ends or cancellation occurs.
    /// </summary>
    private async Task HandleClientAsync(Guid connectionId, NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The lock guards this one pipe; it is disposed when the handler exits, after the
        // subscriber entry holding it has been removed in the finally block.
        using var writeLock = new SemaphoreSlim(1, 1);
        using (pipe)
        {
            // Identity is read once per connection, so later requests are judged by this snapshot;
            // the test override can replace any field, including IsAuthenticated.
            var clientIdentity = PipeClientAuthorizer.InspectConnectedClient(pipe);
            if (_authorizerOverrideForTesting != null)
            {
                clientIdentity = _authorizerOverrideForTesting(clientIdentity);
            }

            // An unauthenticated client gets no reply; returning disposes the pipe and closes the
            // connection.
            if (!clientIdentity.IsAuthenticated)
            {
                return;
            }

            try
            {
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    // A null request is treated as the end of the client's stream and stops the
                    // loop without an error.
                    var request = await ServicePipeFrameIo.ReadRequestAsync(pipe, ct).ConfigureAwait(false);
                    if (request is null)
                    {
                        break;
                    }

                    var response = await ProcessRequestAsync(connectionId, pipe, writeLock, clientIdentity, request, ct)
                        .ConfigureAwait(false);

                    await ServicePipeFrameIo.WriteEnvelopeAsync(pipe, response, writeLock, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // Client disconnect / abort.
            }
            finally
            {
                // Runs on every exit path so broadcasts stop targeting this connection before its
                // pipe and lock are disposed.
                _subscribers.TryRemove(connectionId, out _);
            }
        }
    }

    /// <summary>
    /// First applies an authorization gate, then dispatches the command to the backend and builds
    /// the reply envelope; the caller writes that reply.
    /// </summary>
    private async Task<ServicePipeServerEnvelope> ProcessRequestAsync(
        Guid connectionId,
        NamedPipeServerStream pipe,
        SemaphoreSlim writeLock,
        PipeClientIdentityInfo clientIdentity,
        ServicePipeRequest req,
        CancellationToken ct)
    {
        // These four commands require an elevated admin regardless of session. Every other
        // command, including unknown ones, goes through the session check instead.
        if (req.Command is ServicePipeCommandKind.RotateTemporaryPassword or
            ServicePipeCommandKind.SetUnattendedPasswordVerifier or
            ServicePipeCommandKind.SetServiceServerUrl or
            ServicePipeCommandKind.PrepareForUninstall)
        {
            if (!clientIdentity.IsElevatedAdmin)
            {
                return new ServicePipeServerEnvelope(req.RequestId, false, "Administrator elevation is required to modify service security settings.", ServicePipeEventKind.None);
            }
        }
        else
        {
            // Example: if the active session is 2, a non-admin caller from session 1 is refused,
            // while an elevated admin from any session passes. If there is no active session
            // (null), every authenticated caller passes.
            var activeId = _backend.GetActiveInteractiveSessionId();
            if (!clientIdentity.IsElevatedAdmin && activeId.HasValue && clientIdentity.ClientSessionId != activeId.Value)
            {
                return new ServicePipeServerEnvelope(req.RequestId, false, "Caller does not belong to the active interactive Windows session.", ServicePipeEventKind.None);
            }
        }

        try
        {
            switch (req.Command)
            {
                case ServicePipeCommandKind.GetStatus:
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None,
                        Status: _backend.GetStatusSnapshot());

                case ServicePipeCommandKind.SubscribeEvents:
                    // Registering reuses this connection's pipe and lock; the status snapshot is
                    // returned as the normal reply, not as a broadcast.
                    _subscribers[connectionId] = new ConnectedSubscriber(pipe, writeLock);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None,
                        Status: _backend.GetStatusSnapshot());

                case ServicePipeCommandKind.RotateTemporaryPassword:
                    var temporaryPassword = _backend.RotateTemporaryPassword();
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None,
                        Status: _backend.GetStatusSnapshot(),
                        TemporaryPassword: temporaryPassword);

                case ServicePipeCommandKind.SubmitConsentDecision:
                    // Missing ids are passed on as empty strings, so the backend gets a non-null
                    // value even when the client omitted the field.
                    await _backend.SubmitConsentDecisionAsync(req.PendingSessionId ?? string.Empty, req.ConsentChoice, ct)
                        .ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None);

                case ServicePipeCommandKind.SubmitMidSessionElevationDecision:
                    await _backend.SubmitMidSessionElevationDecisionAsync(
                            req.SessionId ?? string.Empty,
                            req.Approved,
                            ct)
                        .ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None);

                case ServicePipeCommandKind.DisconnectActiveSession:
                    await _backend.DisconnectActiveSessionAsync(req.SessionId ?? string.Empty, ct).ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None);

                case ServicePipeCommandKind.SetUnattendedPasswordVerifier:
                    await _backend.SetUnattendedPasswordVerifierAsync(req.VerifierHex, ct).ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None,
                        Status: _backend.GetStatusSnapshot());

                case ServicePipeCommandKind.SetServiceServerUrl:
                    await _backend.SetServiceServerUrlAsync(req.ServerUrl ?? string.Empty, ct).ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None,
                        Status: _backend.GetStatusSnapshot());

                case ServicePipeCommandKind.PrepareForUninstall:
                    await _backend.PrepareForUninstallAsync(ct).ConfigureAwait(false);
                    return new ServicePipeServerEnvelope(
                        req.RequestId,
                        true,
                        null,
                        ServicePipeEventKind.None);

                default:
                    return new ServicePipeServerEnvelope(req.RequestId, false, "Unsupported pipe command.", ServicePipeEventKind.None);
            }
        }
        catch (Exception ex)
        {
            // Every backend exception, including cancellation, becomes a failure reply carrying
            // the exception message, so one bad request does not end the connection loop.
            return new ServicePipeServerEnvelope(req.RequestId, false, ex.Message, ServicePipeEventKind.None);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Concurrent or repeated calls after the first return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_cts is not null)
        {
            // Cancelling first stops the accept loop and the handler loops before the streams are
            // torn down.
            await _cts.CancelAsync().ConfigureAwait(false);
        }

        foreach (var (_, sub) in _subscribers)
        {
            try
            {
                // Closing subscriber streams here ends their handlers' pending reads. Handlers
                // without a subscription rely on the cancelled token instead.
                sub.Stream.Dispose();
            }
            catch
            {
            }
        }

        _subscribers.Clear();

        if (_acceptLoopTask is not null)
        {
            try
            {
                await _acceptLoopTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // A snapshot is taken because handlers remove their own entries from _clientTasks as they
        // finish.
        var active = _clientTasks.Values.ToArray();
        if (active.Length > 0)
        {
            try
            {
                // Handlers get at most two seconds to finish; a timeout or a handler fault is
                // swallowed so disposal always completes.
                await Task.WhenAll(active).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Disposed last, after everything that uses its token has been cancelled and awaited or
        // timed out.
        _cts?.Dispose();
    }
}

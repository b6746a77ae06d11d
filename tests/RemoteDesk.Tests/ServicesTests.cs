using System.Buffers.Binary;
using RemoteDesk.App.SystemServices.Agent;
using RemoteDesk.App.SystemServices.Configuration;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.SystemServices.Service;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.Tests;

/// <summary>
/// Service-side tests: the control pipe, the config store, the elevation gate, the video send pump
/// and agent pipe framing.
/// </summary>
public class ServicesTests
{
    /// <summary>
    /// Upper bound for every wait, so a hang fails the test instead of stalling the run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The service side of the pipe: RemoteDeskWindowsService needs the agent spawner.</summary>
    private sealed class FakeBackend : IServiceControlBackend
    {
        public ServiceStatusSnapshot Status = new(true, true, "123456789", "111111", false, "ws://relay/ws", null);
        /// <summary>
        /// Continuations run asynchronously so the awaiting test code never runs inline on the pipe
        /// server's thread.
        /// </summary>
        public readonly TaskCompletionSource<(string, ConsentChoice)> Consent = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public uint? GetActiveInteractiveSessionId() => 1;
        public ServiceStatusSnapshot GetStatusSnapshot() => Status;
        /// <summary>
        /// Rotation stores "222222", so the non-admin test can check that the stored value stayed
        /// "111111".
        /// </summary>
        public string RotateTemporaryPassword() => (Status = Status with { TemporaryPassword = "222222" }).TemporaryPassword;
        public Task SubmitConsentDecisionAsync(string id, ConsentChoice choice, CancellationToken ct)
        {
            Consent.TrySetResult((id, choice));
            return Task.CompletedTask;
        }

        public Task SubmitMidSessionElevationDecisionAsync(string sessionId, bool approved, CancellationToken ct) => Task.CompletedTask;
        public Task DisconnectActiveSessionAsync(string? sessionId, CancellationToken ct) => Task.CompletedTask;
        public Task SetUnattendedPasswordVerifierAsync(string? verifierHex, CancellationToken ct) => Task.CompletedTask;
        public Task SetServiceServerUrlAsync(string serverUrl, CancellationToken ct) => Task.CompletedTask;
        public Task PrepareForUninstallAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>A server on a fresh pipe and a client subscribed to it; the client sits in session 1.</summary>
    private sealed class Pipe : IAsyncDisposable
    {
        public readonly FakeBackend Backend = new();
        public readonly NamedPipeServiceControlServer Server;
        public readonly IServiceControlClient Client;
        public readonly TaskCompletionSource<ServiceStatusSnapshot> FirstStatus = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Pipe(bool elevatedAdmin)
        {
            // A unique pipe name per instance keeps parallel tests and any installed service
            // apart.
            var name = "rd-" + Guid.NewGuid().ToString("N");
            // The override marks every caller as authenticated in session 1, elevated only if
            // requested; the owner flag lets the test process open the pipe.
            Server = new NamedPipeServiceControlServer(Backend, name, includeCurrentUserOwnerForTesting: true,
                authorizerOverrideForTesting: id => id with { IsAuthenticated = true, IsElevatedAdmin = elevatedAdmin, ClientSessionId = 1 });
            Server.Start();
            Client = new NamedPipeServiceControlClient(name);
            // Attached before connecting so the status pushed on subscribe is not missed.
            Client.StatusUpdated += (_, s) => FirstStatus.TrySetResult(s);
        }

        /// <summary>
        /// WaitAsync bounds the connect even if the timeout argument is not honoured.
        /// </summary>
        public async Task ConnectAsync() => Assert.True(await Client.TryConnectAndSubscribeAsync(Timeout).WaitAsync(Timeout));

        public async ValueTask DisposeAsync()
        {
            // Client first, then server.
            await Client.DisposeAsync();
            await Server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Pipe_StatusArrivesOnSubscribeOnRequestAndByBroadcast()
    {
        await using var pipe = new Pipe(elevatedAdmin: false);
        await pipe.ConnectAsync();
        Assert.Equal(pipe.Backend.Status, await pipe.FirstStatus.Task.WaitAsync(Timeout));
        Assert.Equal(pipe.Backend.Status, await pipe.Client.GetStatusAsync(default).WaitAsync(Timeout));

        var pushed = new TaskCompletionSource<ServiceStatusSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second handler, since FirstStatus has already completed.
        pipe.Client.StatusUpdated += (_, s) => pushed.TrySetResult(s);
        var offline = pipe.Backend.Status with { IsServerConnected = false, LastError = "down" };
        await pipe.Server.BroadcastStatusAsync(offline);
        Assert.Equal(offline, await pushed.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task Pipe_ConsentPromptReachesTheUiAndItsAnswerReachesTheService()
    {
        await using var pipe = new Pipe(elevatedAdmin: false);
        var cancelled = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Answers Allow as soon as the prompt arrives; the returned task is discarded.
        pipe.Client.IncomingConsentRequested += (_, e) => _ = pipe.Client.SubmitConsentDecisionAsync(e.PendingSessionId, ConsentChoice.Allow, default);
        pipe.Client.IncomingConsentCancelled += (_, id) => cancelled.TrySetResult(id);
        // With no client subscribed the broadcast reports false.
        Assert.False(await pipe.Server.BroadcastConsentPromptAsync(new("p0", "987654321", "Anna", 30)));
        await pipe.ConnectAsync();

        Assert.True(await pipe.Server.BroadcastConsentPromptAsync(new("p1", "987654321", "Anna", 30)));
        Assert.Equal(("p1", ConsentChoice.Allow), await pipe.Backend.Consent.Task.WaitAsync(Timeout));
        // "p2" was never prompted, yet its cancellation still reaches the client.
        await pipe.Server.BroadcastConsentCancelledAsync("p2");
        Assert.Equal("p2", await cancelled.Task.WaitAsync(Timeout));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pipe_RotatingThePasswordAndPreparingUninstallNeedAnElevatedAdmin(bool elevatedAdmin)
    {
        await using var pipe = new Pipe(elevatedAdmin);
        await pipe.ConnectAsync();
        if (elevatedAdmin)
        {
            Assert.Equal("222222", await pipe.Client.RotateTemporaryPasswordAsync(default).WaitAsync(Timeout));
            await pipe.Client.PrepareForUninstallAsync().WaitAsync(Timeout);
            return;
        }

        // Refused calls throw UnauthorizedAccessException on the client; the final check shows the
        // backend was never reached.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => pipe.Client.RotateTemporaryPasswordAsync(default).WaitAsync(Timeout));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => pipe.Client.SetServiceServerUrlAsync("ws://other/ws").WaitAsync(Timeout));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => pipe.Client.PrepareForUninstallAsync().WaitAsync(Timeout));
        Assert.Equal("111111", pipe.Backend.Status.TemporaryPassword);
    }

    [Fact]
    public void ConfigStore_CreatesOnceKeepsALockedFileAndReplacesABrokenOne()
    {
        var dir = Directory.CreateTempSubdirectory("rd-svc-").FullName;
        var created = new ServiceConfigStore(dir).LoadOrCreateDefault();
        // A second load returns the same config, so the first call persisted it.
        Assert.Equal(created, new ServiceConfigStore(dir).LoadOrCreateDefault());
        Assert.Equal(ServiceConfigStore.GetDefaultServerUrl(), created.ServerUrl);

        // Another writer holds the file: the read fails and the stored identity stays.
        using (new FileStream(Path.Combine(dir, "service-config.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // While another handle holds the file with FileShare.None, loading throws instead of
            // generating a fresh identity.
            Assert.ThrowsAny<IOException>(() => new ServiceConfigStore(dir).LoadOrCreateDefault());
        }

        // Once the file is free, the original identity is still there.
        Assert.Equal(created, new ServiceConfigStore(dir).LoadOrCreateDefault());

        File.WriteAllText(Path.Combine(dir, "service-config.json"), "{broken");
        // Unparseable JSON is replaced by a new config with a new device secret.
        Assert.NotEqual(created.DeviceSecret, new ServiceConfigStore(dir).LoadOrCreateDefault().DeviceSecret);
    }

    [Fact]
    public void ConfigStore_SeedThenVerifierUpdates()
    {
        var dir = Directory.CreateTempSubdirectory("rd-svc-").FullName;
        var id = DeviceIdentityHelper.GenerateDeviceId();
        new ServiceConfigStore(dir).SaveSeed(new ServiceInstallSeed(id, "s3cret", "http://not-a-relay", "  ABCD  "));
        var seeded = new ServiceConfigStore(dir).LoadOrCreateDefault();
        // The seed's URL is replaced by the default, and the spaces around "  ABCD  " are trimmed.
        Assert.Equal(new ServicePersistedConfig(id, "s3cret", ServiceConfigStore.GetDefaultServerUrl(), "ABCD"), seeded);

        // A blank verifier clears the stored value to null; the update returns the new config.
        Assert.Null(new ServiceConfigStore(dir).UpdateUnattendedVerifier(" ").UnattendedPasswordVerifierHex);
        new ServiceConfigStore(dir).UpdateUnattendedVerifier("EF01");
        // The update is persisted and leaves the other seeded fields unchanged.
        Assert.Equal(seeded with { UnattendedPasswordVerifierHex = "EF01" }, new ServiceConfigStore(dir).LoadOrCreateDefault());
    }

    /// <summary>
    /// Time stands still at the Unix epoch until a test moves Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static readonly string Verifier = AuthCrypto.ComputePasswordVerifierHex("123456789", "fixed");

    /// <summary>
    /// Issues a challenge and returns a proof built with the given password as requestor
    /// "987654321".
    /// </summary>
    private static string Challenge(MidSessionElevationGate gate, string password = "fixed")
    {
        var challenge = gate.IssueChallenge("s1", "c1", "123456789", Verifier);
        return AuthCrypto.ComputeChallengeProofHex(
            AuthCrypto.ComputePasswordVerifier("123456789", password), "s1", "123456789", "987654321", challenge.CombinedNonce);
    }

    /// <summary>
    /// The allowed requestor list contains "987654321", the id the proofs are built for.
    /// </summary>
    private static MidSessionElevationAuthStatus Verify(MidSessionElevationGate gate, string proof) =>
        gate.VerifyAndConsumeProof("s1", "c1", "123456789", Verifier, ["555555555", "987654321"], proof).Status;

    [Fact]
    public void ElevationGate_ChallengeIsSingleUseAndExpires()
    {
        var clock = new Clock();
        var gate = new MidSessionElevationGate(clock);
        var proof = Challenge(gate);
        Assert.Equal(MidSessionElevationAuthStatus.Verified, Verify(gate, proof));
        // A challenge is consumed by its first verification, so the same proof is refused the
        // second time.
        Assert.Equal(MidSessionElevationAuthStatus.ChallengeInvalidOrExpired, Verify(gate, proof));

        proof = Challenge(gate);
        // 31 seconds after issue the challenge has expired.
        clock.Now += TimeSpan.FromSeconds(31);
        Assert.Equal(MidSessionElevationAuthStatus.ChallengeInvalidOrExpired, Verify(gate, proof));
    }

    [Fact]
    public void ElevationGate_LocksOutAfterFiveWrongPasswords()
    {
        var clock = new Clock();
        var gate = new MidSessionElevationGate(clock);
        for (var i = 0; i < 4; i++)
        {
            Assert.Equal(MidSessionElevationAuthStatus.AuthenticationFailed, Verify(gate, Challenge(gate, "wrong")));
        }

        // The fifth wrong proof already reports LockedOut, not AuthenticationFailed.
        Assert.Equal(MidSessionElevationAuthStatus.LockedOut, Verify(gate, Challenge(gate, "wrong")));
        // During lockout even the right password is refused.
        Assert.Equal(MidSessionElevationAuthStatus.LockedOut, Verify(gate, Challenge(gate)));
        clock.Now += TimeSpan.FromSeconds(60);
        // 60 seconds later the gate accepts again.
        Assert.Equal(MidSessionElevationAuthStatus.Verified, Verify(gate, Challenge(gate)));
    }

    [Fact]
    public async Task VideoPump_SendsTheNewestFrameOnceTheLinkIsFree()
    {
        // Each frame is recorded by its first byte.
        var sent = new List<byte>();
        var firstStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var secondSent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var pump = new ConflatedVideoSendPump(async (frame, _) =>
        {
            sent.Add(frame.Span[0]);
            // The first send blocks until released, standing in for a busy link.
            if (sent.Count == 1)
            {
                firstStarted.SetResult();
                await release.Task;
            }
            else
            {
                secondSent.SetResult();
            }
        });

        Assert.True(pump.EnqueueLatestFrame([1]));
        await firstStarted.Task.WaitAsync(Timeout);
        // While the link is busy only the newest frame is kept; 2 and 3 are overwritten by 4.
        pump.EnqueueLatestFrame([2]);
        pump.EnqueueLatestFrame([3, 3]);
        pump.EnqueueLatestFrame([4]);
        release.SetResult();
        await secondSent.Task.WaitAsync(Timeout);
        // After the release exactly one more send happens, carrying the newest frame.
        Assert.Equal([1, 4], sent);
    }

    [Fact]
    public async Task AgentFraming_RoundTripsAndRefusesOversizedFrames()
    {
        // One semaphore shared by all writers keeps the frames of concurrent writes from
        // interleaving.
        using var writeLock = new SemaphoreSlim(1, 1);
        var stream = new MemoryStream();
        await AgentPipeFraming.WriteControlAsync(stream, new AgentControlEnvelope(AgentControlKind.SetClipboardFiles,
            RequestId: "r1", ClipboardFilePaths: [@"C:\a.txt"], AutoPasteAfterStage: true), writeLock, default);
        await AgentPipeFraming.WriteBinaryPacketAsync(stream, new byte[] { 7, 8, 9 }, writeLock, default);
        // Rewound so the frames can be read back in write order.
        stream.Position = 0;

        using (var frame = (await AgentPipeFraming.ReadFrameAsync(stream, default))!.Value)
        {
            var control = AgentPipeFraming.DeserializeControl(frame.Span)!;
            Assert.Equal((AgentPipeChannel.JsonControl, AgentControlKind.SetClipboardFiles, "r1", @"C:\a.txt", true),
                (frame.Channel, control.Kind, control.RequestId, control.ClipboardFilePaths!.Single(), control.AutoPasteAfterStage));
        }

        using (var frame = (await AgentPipeFraming.ReadFrameAsync(stream, default))!.Value)
        {
            Assert.Equal(AgentPipeChannel.BinaryPacket, frame.Channel);
            Assert.Equal(new byte[] { 7, 8, 9 }, frame.Span.ToArray());
        }

        // A clean end of stream yields null, not an exception.
        Assert.Null(await AgentPipeFraming.ReadFrameAsync(stream, default));

        // A hand-built header: one channel byte and a little-endian Int32 length of 4 MiB + 1.
        var header = new byte[5];
        header[0] = (byte)AgentPipeChannel.BinaryPacket;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), 4 * 1024 * 1024 + 1);
        // The oversized length is refused from the header alone; no payload follows it.
        await Assert.ThrowsAsync<InvalidDataException>(() => AgentPipeFraming.ReadFrameAsync(new MemoryStream(header), default));
        // Writing refuses the same size; Stream.Null shows the check comes before any write.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AgentPipeFraming.WriteBinaryPacketAsync(Stream.Null, new byte[4 * 1024 * 1024 + 1], writeLock, default));
    }
}

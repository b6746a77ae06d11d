using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using RemoteDesk.App;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.SystemServices.Agent;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.Tests;

/// <summary>The desktop agent's runtime driven over a real pipe, as the service drives it.</summary>
public class AgentTests
{
    /// <summary>
    /// Bounds both every pipe read and write through cts and the wait for the agent to exit, so a
    /// hang fails the test.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Two 1920×1080 monitors side by side; every capture is a small stand-in JPEG.</summary>
    private sealed class FakeCapturer : IScreenCapturer
    {
        public int ActiveMonitorIndex { get; private set; }
        /// <summary>
        /// An index below zero still yields the first monitor's bounds. Index 1 gives X = 1 × 1920
        /// = 1920, which the click assertion expects.
        /// </summary>
        public PixelRect ActiveMonitorBounds => new(Math.Max(0, ActiveMonitorIndex) * 1920, 0, 1920, 1080);
        public IReadOnlyList<MonitorDescriptor> GetMonitors() =>
            [new(0, "D1", "Display 1", 0, 0, 1920, 1080, true, 1.0), new(1, "D2", "Display 2", 1920, 0, 1920, 1080, false, 1.0)];
        public void SelectMonitor(int monitorIndex) => ActiveMonitorIndex = monitorIndex;
        public event EventHandler? DisplayConfigurationChanged { add { } remove { } }
        public void Dispose() { }

        public bool TryCaptureJpegFrame(VideoQualityPreset preset, IBufferWriter<byte> jpegOutput, out CapturedFrameMetadata metadata)
        {
            jpegOutput.Write<byte>([0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9]);
            // Width 1920 here is what the video frame header check reads back.
            metadata = new CapturedFrameMetadata(1920, 1080, 5, 5, VideoFrameFlags.None, false);
            return true;
        }
    }

    private sealed class FakeInjector : IInputInjector
    {
        public readonly ConcurrentQueue<(MouseInputPacket, PixelRect?)> Mouse = new();
        /// <summary>
        /// Set by the agent's thread and read by the test after the run ends.
        /// </summary>
        public volatile bool Released;
        public void InjectMouse(in MouseInputPacket packet, PixelRect? targetBounds = null) => Mouse.Enqueue((packet, targetBounds));
        public void InjectTargetedMouse(in TargetedMouseInputPacket packet) { }
        public void InjectKeyboard(in KeyboardInputPacket packet) { }
        public bool TryInjectSpecialAction(SpecialActionKind action) => false;
        public void ReleaseAll() => Released = true;
    }

    private sealed class FakeOverlay : IHostOverlayPresenter
    {
        public void ShowOrUpdateSessionBar(string id, string name, PrivilegeLevel privilege, Action onDisconnect) { }
        public void UpdateSessionBarParticipants(int controllerCount, IReadOnlyList<string> displayNames) { }
        public void HideSessionBar() { }
        /// <summary>
        /// Only device 111222333 is allowed, so the PromptConsent below must use that ID to get
        /// Allow.
        /// </summary>
        public Task<ConsentChoice> ShowIncomingConsentAsync(string deviceId, string displayName, TimeSpan timeout, bool allowUnattendedOption, CancellationToken ct) =>
            Task.FromResult(deviceId == "111222333" ? ConsentChoice.Allow : ConsentChoice.Deny);
        public Task<bool> ShowMidSessionElevationPromptAsync(string deviceId, string displayName, TimeSpan timeout, CancellationToken ct) => Task.FromResult(false);
    }

    [Fact]
    public async Task Agent_AnswersConsent_StreamsVideo_AppliesMonitorAndInput_UntilShutdown()
    {
        // A unique name per run keeps parallel or leftover test runs from sharing one pipe.
        var pipeName = "rd-agent-test-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Shared by control and binary writes so their frames never interleave on the pipe.
        var writeLock = new SemaphoreSlim(1, 1);
        var injector = new FakeInjector();
        using var runtime = new DesktopAgentRuntime(pipeName, DesktopAgentExecutionMode.User, () => new FakeCapturer(), injector, new FakeOverlay());
        // Runs in the background so the agent can connect while the test waits for it.
        var run = Task.Run(runtime.ExecuteAsync);
        using var cts = new CancellationTokenSource(Timeout);
        await pipe.WaitForConnectionAsync(cts.Token);

        Task Send(AgentControlEnvelope control) => AgentPipeFraming.WriteControlAsync(pipe, control, writeLock, cts.Token);

        // Reads past the video frames that keep coming until the wanted control envelope (or, for
        // null, a binary packet) arrives.
        async Task<(AgentControlEnvelope? Control, byte[] Binary)> ReadAsync(AgentControlKind? kind)
        {
            while (true)
            {
                using var frame = await AgentPipeFraming.ReadFrameAsync(pipe, cts.Token);
                // A missing frame fails the test instead of looping on.
                Assert.NotNull(frame);
                // With a kind given, binary packets are skipped; with null, the first one is
                // returned.
                if (frame.Value.Channel == AgentPipeChannel.BinaryPacket && kind is null)
                {
                    return (null, frame.Value.Span.ToArray());
                }

                // Control envelopes of other kinds are dropped, so each wait can skip past replies
                // the test does not check.
                var control = frame.Value.Channel == AgentPipeChannel.JsonControl ? AgentPipeFraming.DeserializeControl(frame.Value.Span) : null;
                if (control is not null && control.Kind == kind)
                {
                    return (control, []);
                }
            }
        }

        // The consent prompt of a session not yet started is answered by the overlay.
        await Send(new AgentControlEnvelope(AgentControlKind.PromptConsent, RequestId: "p1", ControllerDeviceId: "111222333"));
        var consent = (await ReadAsync(AgentControlKind.ConsentPromptResult)).Control!;
        Assert.Equal(("p1", ConsentChoice.Allow), (consent.RequestId, consent.ConsentChoice));

        await Send(new AgentControlEnvelope(AgentControlKind.StartSession, SessionId: "s1", ControllerDeviceId: "111222333", Privilege: PrivilegeLevel.Standard));
        Assert.Equal(2, (await ReadAsync(AgentControlKind.MonitorsUpdated)).Control!.Monitors!.Count);
        // Only the first binary packet is read; later frames are skipped by the next waits.
        Assert.True(BinaryPacketSerializer.TryReadVideoFrame((await ReadAsync(null)).Binary, out var header, out _));
        Assert.Equal(1920, header.Width);

        // A controller joining the session learns the monitors too.
        await Send(new AgentControlEnvelope(AgentControlKind.UpdateSessionParticipants, ControllerCount: 2, ForceKeyframe: true));
        Assert.Equal(2, (await ReadAsync(AgentControlKind.MonitorsUpdated)).Control!.Monitors!.Count);

        // Monitor 1 is selected, then a click lands on its bounds; the query after them shows both
        // were handled.
        await Send(new AgentControlEnvelope(AgentControlKind.SelectMonitor, MonitorIndex: 1));
        var click = new byte[BinaryPacketSerializer.MouseInputSize];
        BinaryPacketSerializer.WriteMouseInput(click, new MouseInputPacket(MouseAction.ButtonDown, MouseButtonKind.Left, 0.5f, 0.5f));
        await AgentPipeFraming.WriteBinaryPacketAsync(pipe, click, writeLock, cts.Token);
        await Send(new AgentControlEnvelope(AgentControlKind.QueryClipboardFiles, RequestId: "q1"));
        Assert.Equal("q1", (await ReadAsync(AgentControlKind.ClipboardFilesResult)).Control!.RequestId);
        // The click must already be queued once the query's reply arrives.
        Assert.True(injector.Mouse.TryDequeue(out var played));
        Assert.Equal(new PixelRect(1920, 0, 1920, 1080), played.Item2);

        // Ctrl+Alt+Del needs the SYSTEM agent; the user's agent tells the controller why not.
        await Send(new AgentControlEnvelope(AgentControlKind.SpecialAction, SpecialAction: SpecialActionKind.CtrlAltDel));
        // FakeInjector refuses every special action, so the reply must come from the agent's own
        // check.
        Assert.Contains("Admin", (await ReadAsync(AgentControlKind.HostSystemStateUpdated)).Control!.InfoMessage);

        await Send(new AgentControlEnvelope(AgentControlKind.ShutdownAgent));
        // Exit code 0 means a clean shutdown. WaitAsync throws if the agent does not stop within
        // Timeout.
        Assert.Equal(0, await run.WaitAsync(Timeout));
        Assert.True(injector.Released);
    }
}

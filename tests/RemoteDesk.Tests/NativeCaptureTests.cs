using System.Buffers;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.Tests;

public class NativeCaptureTests
{
    // Plays one capture through the gate as GdiBitBltScreenCapturer does: commit only when encoded.
    private static (bool Encoded, long Quality, bool Motion, bool Sharpen) Frame(
        DeskRtAdaptiveFrameGate gate, ulong hash, long now, VideoQualityPreset preset = VideoQualityPreset.High, int w = 1920, int h = 1080)
    {
        // The 1000 passed here is the static interval. An unchanged frame is sent again once 1000
        // ms have passed since the last encode, e.g. at 1000 and again at 2000.
        bool encoded = gate.TryBeginFrame(hash, 0, w, h, preset, 1000, now, out bool motion, out long quality, out bool skipped, out bool sharpen);
        // A capture is either encoded or reported as skipped, never both and never neither.
        Assert.Equal(!encoded, skipped);
        // Skipped captures are never committed, so timing counts from the last encoded frame.
        if (encoded) gate.CommitEncodedFrame(hash, 0, w, h, preset, now);
        return (encoded, quality, motion, sharpen);
    }

    [Fact]
    public void Gate_SkipsUnchangedFrameUntilRefreshIntervalOrForcedKeyframe()
    {
        var gate = new DeskRtAdaptiveFrameGate();
        // The first frame at High and 1920×1080 gets quality 88, with no motion and no sharpen.
        Assert.Equal((true, 88L, false, false), Frame(gate, 1, 1000));
        Assert.False(Frame(gate, 1, 1500).Encoded);
        Assert.True(Frame(gate, 1, 2000).Encoded);
        // 2100 is only 100 ms after the encode at 2000, so the frame is skipped. A forced keyframe
        // overrides that.
        Assert.False(Frame(gate, 1, 2100).Encoded);
        gate.ForceNextKeyframe();
        Assert.True(Frame(gate, 1, 2200).Encoded);
    }

    [Fact]
    public void Gate_MotionBurstLowersQualityThenStillFrameSharpens()
    {
        var gate = new DeskRtAdaptiveFrameGate();
        Frame(gate, 1, 1000);
        Assert.Equal((true, 88L, false, false), Frame(gate, 2, 1050));
        // A second change 50 ms after the first counts as motion and lowers quality from 88 to 66.
        Assert.Equal((true, 66L, true, false), Frame(gate, 3, 1100));
        Assert.False(Frame(gate, 3, 1200).Encoded);
        // 180 ms after the burst's last frame, one sharpened frame goes out at quality 94. At 1200
        // (100 ms) it is too early, and at 1300 it is not repeated.
        Assert.Equal((true, 94L, false, true), Frame(gate, 3, 1280));
        Assert.False(Frame(gate, 3, 1300).Encoded);
    }

    [Theory]
    [InlineData(VideoQualityPreset.Low, 1920, 1080, 86L)]
    [InlineData(VideoQualityPreset.Medium, 1920, 1080, 92L)]
    [InlineData(VideoQualityPreset.High, 3840, 2160, 94L)]
    [InlineData(VideoQualityPreset.High, 1920, 1080, null)]
    [InlineData(VideoQualityPreset.Full, 3840, 2160, null)]
    public void Gate_FirstFrameArmsSharpenForLowerPresetsAndLargeHighCanvas(VideoQualityPreset preset, int w, int h, long? sharpenQuality)
    {
        var gate = new DeskRtAdaptiveFrameGate();
        Frame(gate, 1, 1000, preset, w, h);
        var still = Frame(gate, 1, 1180, preset, w, h);
        Assert.Equal(sharpenQuality.HasValue, still.Encoded && still.Sharpen);
        if (sharpenQuality.HasValue) Assert.Equal(sharpenQuality.Value, still.Quality);
    }

    [Theory]
    [InlineData(2560, 1440, VideoQualityPreset.Fast, false, false, false, 1600, 900)]
    [InlineData(1280, 720, VideoQualityPreset.Fast, false, false, false, 960, 540)]
    [InlineData(2560, 1440, VideoQualityPreset.Fast, false, true, false, 1920, 1080)]
    [InlineData(2560, 1440, VideoQualityPreset.Balanced, false, false, false, 1920, 1080)]
    [InlineData(3840, 2160, VideoQualityPreset.High, false, false, false, 2560, 1440)]
    [InlineData(2560, 1440, VideoQualityPreset.High, false, false, true, 1920, 1080)]
    [InlineData(1001, 601, VideoQualityPreset.High, false, false, false, 1001, 601)]
    [InlineData(5120, 1440, VideoQualityPreset.AllMonitors, true, false, false, 3840, 1080)]
    [InlineData(5120, 1440, VideoQualityPreset.AllMonitors, false, false, false, 5120, 1440)]
    public void Capturer_OutputSizeFollowsPresetCap(int sw, int sh, VideoQualityPreset preset, bool composite, bool sharpen, bool burst, int ew, int eh)
    {
        // Fast brings 2560×1440 down to 1600×900 and 1280×720 down to 960×540. Sharpen or Balanced
        // allow 1920×1080. High caps 3840×2160 at 2560×1440, and a burst caps 2560×1440 at
        // 1920×1080. An AllMonitors composite drops from 5120×1440 to 3840×1080.
        Assert.Equal((ew, eh), GdiBitBltScreenCapturer.ComputeOutputDimensions(sw, sh, preset, composite, sharpen, burst));
    }

    [Fact]
    public void Group_CapturesSubscribedMonitorsInTurnSkippingUnchanged()
    {
        var (group, created) = NewGroup();
        group.SetMonitorStreams([0, 2, 1]);
        Assert.True(group.IsMultiStreamActive);
        // Streams are captured round-robin in the order requested, wrapping back to the first.
        Assert.Equal([0, 2, 1, 0], Capture(group, 4));

        // created[0] is the capturer the group makes at construction. It is excluded so that only
        // the stream capturer on monitor 2 is picked.
        FakeCapturer second = created.Single(c => c.ActiveMonitorIndex == 2 && c != created[0]);
        second.Skip = true;
        // With monitor 2 skipping, the rotation passes over it.
        Assert.Equal([1, 0, 1], Capture(group, 3));

        foreach (FakeCapturer c in created) c.Skip = true;
        Assert.False(group.TryCaptureNextChangedMonitorFrame(VideoQualityPreset.High, 1000, new ArrayBufferWriter<byte>(), out _, out _, out bool allSkipped));
        Assert.True(allSkipped);

        foreach (FakeCapturer c in created) c.Skip = false;
        group.SetMonitorStreams([2, 0]);
        // Removing a monitor from the streams disposes its capturer.
        Assert.True(created.Single(c => c.ActiveMonitorIndex == 1).Disposed);
        Assert.Equal([2, 0], Capture(group, 2));

        group.SelectSingleMonitor(1);
        Assert.False(group.IsMultiStreamActive);
        // Leaving multi-stream mode disposes every stream capturer but keeps the group's own.
        Assert.All(created.Skip(1), c => Assert.True(c.Disposed));
        Assert.Equal(1, group.ActiveSingleMonitorIndex);
    }

    /// <summary>
    /// Duplicates and out-of-range indices (5, 300 and -2 with three monitors) are dropped. With
    /// fewer than two left, the group falls back to single-monitor mode on the one remaining, or on
    /// 0 when none remain. A -1 anywhere selects the all-monitor view.
    /// </summary>
    [Theory]
    [InlineData(new int[0], new int[0], 0)]
    [InlineData(new[] { 2 }, new int[0], 2)]
    [InlineData(new[] { 0, -1, 2 }, new int[0], -1)]
    [InlineData(new[] { 1, 7 }, new int[0], 1)]
    [InlineData(new[] { 1, 1, 5, 300, -2, 0 }, new[] { 1, 0 }, 0)]
    public void Group_SelectsStreamsFromRequestedIndices(int[] requested, int[] expectedStreams, int expectedSingle)
    {
        var (group, created) = NewGroup();
        group.SetMonitorStreams(requested);
        Assert.Equal(expectedStreams, group.SubscribedMonitorIndices);
        // One capturer always exists for single-monitor mode, so the stream capturers number Count
        // - 1.
        Assert.Equal(expectedStreams.Length, created.Count - 1);
        if (expectedStreams.Length == 0) Assert.Equal(expectedSingle, group.ActiveSingleMonitorIndex);
    }

    [Fact]
    public void Group_MonitorBoundsAreUnionForAllAndClampedForIndex()
    {
        var (group, _) = NewGroup();
        // The union runs from Display 3 at x = -1280 to Display 2's right edge at 1920 + 2560 =
        // 4480. That gives a width of 5760 and the tallest height, 1440.
        Assert.Equal(new PixelRect(-1280, 0, 5760, 1440), group.GetMonitorBounds(-1));
        // An index past the end falls back to the last monitor, Display 3.
        Assert.Equal(new PixelRect(-1280, 0, 1280, 1024), group.GetMonitorBounds(9));
    }

    private static (MultiMonitorCaptureGroup, List<FakeCapturer>) NewGroup()
    {
        var created = new List<FakeCapturer>();
        var group = new MultiMonitorCaptureGroup(() =>
        {
            var c = new FakeCapturer();
            created.Add(c);
            return c;
        });
        return (group, created);
    }

    private static List<int> Capture(MultiMonitorCaptureGroup group, int count)
    {
        var order = new List<int>();
        for (int i = 0; i < count; i++)
        {
            Assert.True(group.TryCaptureNextChangedMonitorFrame(VideoQualityPreset.High, 1000, new ArrayBufferWriter<byte>(), out byte index, out _, out _));
            order.Add(index);
        }

        return order;
    }

    // Stands in for the screen: three monitors, a frame on every capture unless Skip is set.
    private sealed class FakeCapturer : IScreenCapturer
    {
        private static readonly MonitorDescriptor[] Monitors =
        [
            new(0, @"\\.\DISPLAY1", "Display 1", 0, 0, 1920, 1080, true, 1.0),
            new(1, @"\\.\DISPLAY2", "Display 2", 1920, 0, 2560, 1440, false, 1.0),
            new(2, @"\\.\DISPLAY3", "Display 3", -1280, 0, 1280, 1024, false, 1.0),
        ];

        public bool Skip { get; set; }
        public bool Disposed { get; private set; }
        public int ActiveMonitorIndex { get; private set; }
        public PixelRect ActiveMonitorBounds => default;
        public event EventHandler? DisplayConfigurationChanged { add { } remove { } }
        public IReadOnlyList<MonitorDescriptor> GetMonitors() => Monitors;
        public void SelectMonitor(int monitorIndex) => ActiveMonitorIndex = monitorIndex;
        public void Dispose() => Disposed = true;

        public bool TryCaptureChangedJpegFrame(VideoQualityPreset preset, int maxStaticIntervalMs, IBufferWriter<byte> jpegOutput, out CapturedFrameMetadata metadata, out bool skippedUnchanged)
        {
            skippedUnchanged = Skip;
            metadata = new CapturedFrameMetadata(2, 2, 0, 0, VideoFrameFlags.None, false);
            return !Skip;
        }

        public bool TryCaptureJpegFrame(VideoQualityPreset preset, IBufferWriter<byte> jpegOutput, out CapturedFrameMetadata metadata)
            => TryCaptureChangedJpegFrame(preset, 0, jpegOutput, out metadata, out _);
    }
}

using System.Buffers;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Native.Capture;

/// <summary>
/// Members with bodies are defaults; only TryCaptureJpegFrame must be implemented.
/// </summary>
public interface IScreenCapturer : IDisposable
{
    /// <summary>
    /// Enumerates monitors visible to the current process.
    /// </summary>
    IReadOnlyList<MonitorDescriptor> GetMonitors();

    /// <summary>
    /// Gets the currently active monitor index.
    /// Use -1 for a virtual desktop spanning all monitors.
    /// </summary>
    int ActiveMonitorIndex { get; }

    /// <summary>
    /// Gets the bounds of the currently active capture region.
    /// May represent the virtual desktop when capturing all monitors.
    /// </summary>
    PixelRect ActiveMonitorBounds { get; }

    /// <summary>
    /// Selects the stream capture target. Use -1 to span all monitors.
    /// </summary>
    void SelectMonitor(int monitorIndex);

    /// <summary>
    /// Returns the active or virtual bounds for <paramref name="monitorIndex"/>.
    /// Pass -1 for the full virtual desktop.
    /// </summary>
    PixelRect GetMonitorBounds(int monitorIndex) => ActiveMonitorBounds;

    /// <summary>
    /// Raised when the active virtual resolution or monitor layout changes and capture resources are rebuilt.
    /// </summary>
    event EventHandler? DisplayConfigurationChanged;

    /// <summary>
    /// The default ignores the hint.
    /// </summary>
    void SetSecureDesktopHint(bool isSecureDesktop) { }

    /// <summary>
    /// Requests that the next JPEG encode uses subsampling compatible with a keyframe (for example when
    /// a new peer subscribes). Backends that reuse static-detection baselines should clear their internal
    /// intra-frame reference so the next capture is not classified as <see langword="SkippedUnchanged"/>
    /// against stale pixels.
    /// </summary>
    void ForceNextKeyframe() { }

    /// <summary>
    /// The default never reports a skip and ignores maxStaticIntervalMs, so every call captures a
    /// frame.
    /// </summary>
    bool TryCaptureChangedJpegFrame(
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata,
        out bool skippedUnchanged)
    {
        skippedUnchanged = false;
        return TryCaptureJpegFrame(preset, jpegOutput, out metadata);
    }

    bool TryCaptureJpegFrame(
        VideoQualityPreset preset,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata);
}

/*
 * Captures either one monitor or the union of all monitors with GDI BitBlt into a cached 32-bit
 * top-down DIB, optionally stretches it into a second cached DIB, and JPEG-encodes it through GDI+
 * into a caller's buffer writer. CaptureFrameCore does the work under _sync in a fixed order. It
 * refreshes the monitor list, resolves the bounds, blits, reads the cursor and hashes the source
 * pixels. It then asks the adaptive gate whether to proceed and at what quality, sizes the output,
 * scales, encodes and copies, and commits the frame to the gate. Monitor selection, bounds queries
 * and Dispose share the same lock and state, and capture returns false once disposed.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Native.Capture;

/// <summary>
/// GDI BitBlt screen capturer. Every dynamic allocation (memory DCs, DIB sections, 
/// Bitmap wrappers) is cached and reused across frames. The Bitmap wrapper is created 
/// once per surface as a persistent view over the DIB — its pixel data updates 
/// automatically when BitBlt writes to the DIB, so no per-frame copying is needed.
/// </summary>
public sealed class GdiBitBltScreenCapturer : IScreenCapturer
{
    /// <summary>
    /// Per-preset output caps in pixels; ResolveOutputCap picks a pair and ComputeOutputDimensions
    /// turns it into a scale factor.
    /// </summary>
    public const int MaxAllMonitorsWidth = 3840;
    public const int MaxAllMonitorsHeight = 2160;
    public const int MaxHighWidth = 2560;
    public const int MaxHighHeight = 1440;
    public const int MaxBalancedWidth = 1920;
    public const int MaxBalancedHeight = 1080;
    public const int MaxBalancedCompositeWidth = 2560;
    public const int MaxBalancedCompositeHeight = 1440;
    public const int MaxFastWidth = 1600;
    public const int MaxFastHeight = 900;
    /// <summary>
    /// Fast frames that are not still-sharpen start at 75% before any cap applies, e.g. 1920×1080
    /// becomes 1440×810.
    /// </summary>
    public const double FastBaseScale = 0.75;

    /// <summary>
    /// Resolved once per type; if no JPEG encoder exists the exception surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec = ResolveJpegCodec();
    /// <summary>
    /// Guards the monitor list, active index, both cached surfaces, the last-emitted fields and the
    /// disposed flag.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Reset at the start of every encode; its capacity grows to the largest frame seen and is
    /// kept.
    /// </summary>
    private readonly MemoryStream _reusableJpegStream;
    /// <summary>
    /// Keyed by JPEG quality level; the capture path indexes it directly, so the gate's quality
    /// must be one of the precomputed levels.
    /// </summary>
    private readonly Dictionary<long, EncoderParameters> _qualityParamCache;
    /// <summary>
    /// Called under _sync in capture and SelectMonitor, but ForceNextKeyframe calls it without
    /// taking the lock.
    /// </summary>
    private readonly DeskRtAdaptiveFrameGate _adaptiveGate = new();

    private IReadOnlyList<MonitorDescriptor> _monitors;
    /// <summary>
    /// -1 selects the composite of all monitors; any other value is an index into _monitors.
    /// </summary>
    private int _activeMonitorIndex;
    /// <summary>
    /// Capture re-enumerates monitors once 1500 ms have passed since this tick.
    /// </summary>
    private long _lastMonitorCheckTick;
    /// <summary>
    /// int.MinValue together with a zero width marks "nothing emitted yet", so the first frame
    /// never carries ResolutionChanged.
    /// </summary>
    private int _lastEmittedMonitorIndex = int.MinValue;
    private ushort _lastEmittedWidth;
    private ushort _lastEmittedHeight;

    // ---- Cached GDI surfaces ------------------------------------------------
    // Source surface: BitBlt target at the captured width × height.
    private nint _srcMemDc;
    /// <summary>
    /// DIB handle currently selected into _srcMemDc.
    /// </summary>
    private nint _srcDib;
    /// <summary>
    /// Bitmap that was selected into the DC before the DIB; it is selected back before the DIB is
    /// deleted.
    /// </summary>
    private nint _srcOldBitmap;
    /// <summary>
    /// Pixel memory owned by the DIB; valid only until DeleteObject, and read directly by the
    /// change hash.
    /// </summary>
    private nint _srcBits;
    /// <summary>
    /// Zero-copy view over _srcBits; it must be disposed before the DIB it points into is deleted.
    /// </summary>
    private Bitmap _srcWrapperBitmap;
    /// <summary>
    /// Dimensions the surface was created for; a mismatch forces reallocation.
    /// </summary>
    private int _srcAllocatedWidth;
    private int _srcAllocatedHeight;

    // Scaled output surface: used only when output dims differ from source dims.
    private nint _scaledMemDc;
    private nint _scaledDib;
    private nint _scaledOldBitmap;
    private nint _scaledBits;
    private Bitmap _scaledWrapperBitmap;
    private int _scaledAllocatedWidth;
    private int _scaledAllocatedHeight;

    /// <summary>
    /// Adds the SecureDesktop flag to every frame and seeds the change hash, so toggling it changes
    /// the hash even on identical pixels.
    /// </summary>
    private bool _isSecureDesktopHint;
    private bool _disposed;

    /// <summary>
    /// Monitors are enumerated immediately, so bounds queries work before the first capture.
    /// </summary>
    public GdiBitBltScreenCapturer()
    {
        _reusableJpegStream = new MemoryStream(256 * 1024);
        _qualityParamCache = BuildQualityParamCache();
        _monitors = MonitorEnumerator.EnumerateMonitors();
        _lastMonitorCheckTick = Environment.TickCount64;
    }

    public event EventHandler? DisplayConfigurationChanged;

    // ========================================================================
    // Properties & API
    // ========================================================================

    public int ActiveMonitorIndex
    {
        get { lock (_sync) return _activeMonitorIndex; }
    }

    public PixelRect ActiveMonitorBounds
    {
        // Index -1 yields the composite bounds.
        get { lock (_sync) return ResolveBoundsLocked(_activeMonitorIndex); }
    }

    public PixelRect GetMonitorBounds(int monitorIndex)
    {
        lock (_sync) return ResolveBoundsLocked(monitorIndex);
    }

    public void SetSecureDesktopHint(bool isSecureDesktop)
    {
        lock (_sync) _isSecureDesktopHint = isSecureDesktop;
    }

    /// <summary>
    /// Delegates straight to the gate without taking _sync.
    /// </summary>
    public void ForceNextKeyframe() => _adaptiveGate.ForceNextKeyframe();

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        // Enumeration runs outside the lock, and the change event fires after the lock is
        // released.
        var latest = MonitorEnumerator.EnumerateMonitors();
        bool changed;
        lock (_sync)
        {
            changed = !AreMonitorListsEqual(_monitors, latest);
            _monitors = latest;
            // If the active monitor no longer exists it falls back to 0; composite (-1) is kept,
            // and with an empty list the index is left as is.
            if (_activeMonitorIndex != -1 && _monitors.Count > 0 && _activeMonitorIndex >= _monitors.Count)
                _activeMonitorIndex = 0;
            _lastMonitorCheckTick = Environment.TickCount64;
        }
        if (changed) DisplayConfigurationChanged?.Invoke(this, EventArgs.Empty);
        return latest;
    }

    public void SelectMonitor(int monitorIndex)
    {
        lock (_sync)
        {
            // Composite selection; the gate is reset here and on every other non-empty selection,
            // including re-selecting the current monitor.
            if (monitorIndex == -1)
            {
                _activeMonitorIndex = -1;
                _adaptiveGate.Reset();
                return;
            }
            // With no monitors known the index becomes 0 and the gate is not reset.
            if (_monitors.Count == 0) { _activeMonitorIndex = 0; return; }
            // Out-of-range requests are clamped, e.g. 5 with two monitors selects 1.
            _activeMonitorIndex = Math.Clamp(monitorIndex, 0, _monitors.Count - 1);
            _adaptiveGate.Reset();
        }
    }

    /// <summary>
    /// Computes the encoded frame size for a preset. Fast starts from a 0.75
    /// base scale (except for still-sharpen frames); the preset's output cap
    /// then limits the size further. Downscaled dimensions are always even.
    /// </summary>
    public static (int Width, int Height) ComputeOutputDimensions(
        int sourceWidth, int sourceHeight, VideoQualityPreset preset, bool isAllMonitorsComposite)
        => ComputeOutputDimensions(sourceWidth, sourceHeight, preset, isAllMonitorsComposite, false, false);

    public static (int Width, int Height) ComputeOutputDimensions(
        int sourceWidth,
        int sourceHeight,
        VideoQualityPreset preset,
        bool isAllMonitorsComposite,
        bool isStillSharpenFrame,
        bool isMotionBurst = false)
    {
        // Clamped to 2..65535 so the ratios never divide by zero and results fit the ushort frame
        // header.
        int sw = Math.Clamp(sourceWidth, 2, ushort.MaxValue);
        int sh = Math.Clamp(sourceHeight, 2, ushort.MaxValue);
        // Only Fast without still-sharpen starts below 1.0; every other case starts at full size.
        double scale = (preset == VideoQualityPreset.Fast && !isStillSharpenFrame) ? FastBaseScale : 1.0;

        (int maxWidth, int maxHeight)? outputCap = ResolveOutputCap(preset, isAllMonitorsComposite, isStillSharpenFrame, isMotionBurst);
        if (outputCap.HasValue)
        {
            (int maxWidth, int maxHeight) = outputCap.Value;
            // The tighter axis wins, e.g. 3840×2160 under the 1920×1080 cap gives min(0.5, 0.5) =
            // 0.5.
            double capScale = Math.Min((double)maxWidth / sw, (double)maxHeight / sh);
            if (capScale < scale) scale = capScale;
        }

        // Never upscales; an unscaled result keeps the source's exact, possibly odd, size.
        if (scale >= 1.0) return (sw, sh);
        return (
            ScaleToEvenDimension(sw, scale),
            ScaleToEvenDimension(sh, scale));
    }
    private static int ScaleToEvenDimension(int sourceDimension, double scale)
    {
        // Rounds half away from zero, then clears the low bit, e.g. 1366 × 0.75 = 1024.5 → 1025 →
        // 1024, kept within 2..65534.
        return Math.Clamp(
            ((int)Math.Round(sourceDimension * scale, MidpointRounding.AwayFromZero)) & ~1,
            2,
            ushort.MaxValue - 1);
    }

    internal static (int MaxWidth, int MaxHeight)? ResolveOutputCap(
        VideoQualityPreset preset,
        bool isAllMonitorsComposite,
        bool isStillSharpenFrame = false,
        bool isMotionBurst = false)
    {
        // Still-sharpen frames get one step more resolution than the preset's
        // normal cap. AllMonitors is only capped for the composite desktop;
        // High drops to the Balanced cap during a single-monitor motion burst.
        if (isStillSharpenFrame)
        {
            return preset switch
            {
                VideoQualityPreset.AllMonitors => isAllMonitorsComposite
                    ? (MaxAllMonitorsWidth, MaxAllMonitorsHeight)
                    : null,
                VideoQualityPreset.High => (MaxAllMonitorsWidth, MaxAllMonitorsHeight),
                VideoQualityPreset.Balanced => (MaxHighWidth, MaxHighHeight),
                VideoQualityPreset.Fast => (MaxBalancedWidth, MaxBalancedHeight),
                _ => (MaxHighWidth, MaxHighHeight),
            };
        }
        // Fast example: 2560×1440 starts at 0.75, then the 1600×900 cap gives 0.625, so the output
        // is 1600×900. Balanced and unlisted presets use the High cap for the composite and the
        // Balanced cap otherwise.
        return preset switch
        {
            VideoQualityPreset.AllMonitors => isAllMonitorsComposite
                ? (MaxAllMonitorsWidth, MaxAllMonitorsHeight)
                : null,
            VideoQualityPreset.High => isMotionBurst && !isAllMonitorsComposite
                ? (MaxBalancedWidth, MaxBalancedHeight)
                : (MaxHighWidth, MaxHighHeight),
            VideoQualityPreset.Fast => (MaxFastWidth, MaxFastHeight),
            _ => isAllMonitorsComposite ? (MaxHighWidth, MaxHighHeight) : (MaxBalancedWidth, MaxBalancedHeight),
        };
    }

    public bool TryCaptureJpegFrame(
        VideoQualityPreset preset,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata)
    {
        // Passes 0 as the static interval and discards the skipped flag.
        return CaptureFrameCore(preset, 0, jpegOutput, out metadata, out _);
    }

    public bool TryCaptureChangedJpegFrame(
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata,
        out bool skippedUnchanged)
    {
        // Negative intervals are clamped to 0 before reaching the gate.
        return CaptureFrameCore(
            preset,
            Math.Max(0, maxStaticIntervalMs),
            jpegOutput, out metadata, out skippedUnchanged);
    }

    // ========================================================================
    // Internals
    // ========================================================================

    private PixelRect ResolveBoundsLocked(int monitorIndex)
    {
        // Composite uses the union of the monitor rects when there are several, and the system
        // virtual-screen bounds otherwise.
        if (monitorIndex == -1)
        {
            if (_monitors.Count > 1)
                return ComputeUnionBounds(_monitors);
            return MonitorEnumerator.GetVirtualScreenBounds();
        }
        // With no monitors known, a 1920×1080 rect at the origin is returned.
        if (_monitors.Count == 0) return new PixelRect(0, 0, MaxBalancedWidth, MaxBalancedHeight);
        int idx = Math.Clamp(monitorIndex, 0, _monitors.Count - 1);
        var monitor = _monitors[idx];
        return new PixelRect(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
    }

    /// <summary>
    /// Computes the bounding rectangle of a collection of monitors. For a
    /// single-monitor layout it returns that monitor's exact rect; for a
    /// multi-monitor layout it returns the union rect (which may include
    /// negative coordinates for monitors positioned left of or above the
    /// primary display). Monitors with an empty size are ignored.
    /// </summary>
    public static PixelRect ComputeUnionBounds(IReadOnlyList<MonitorDescriptor> monitors)
    {
        // Null or empty input returns the 1920×1080 fallback rect.
        if (monitors == null || monitors.Count == 0)
            return new PixelRect(0, 0, MaxBalancedWidth, MaxBalancedHeight);
        int minL = int.MaxValue, minT = int.MaxValue;
        int maxR = int.MinValue, maxB = int.MinValue;
        foreach (var m in monitors)
        {
            if (m.Width <= 0 || m.Height <= 0) continue;
            if (m.Left < minL) minL = m.Left;
            if (m.Top < minT) minT = m.Top;
            int right = m.Left + m.Width;
            int bottom = m.Top + m.Height;
            if (right > maxR) maxR = right;
            if (bottom > maxB) maxB = bottom;
        }
        // No monitor had a positive size; e.g. (-1920,0,1920,1080) plus (0,0,2560,1440) would
        // instead yield (-1920,0,4480,1440).
        if (minL == int.MaxValue || maxR <= minL || maxB <= minT)
            return new PixelRect(0, 0, MaxBalancedWidth, MaxBalancedHeight);
        return new PixelRect(minL, minT, maxR - minL, maxB - minT);
    }

    private bool CaptureFrameCore(
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata,
        out bool skippedUnchanged)
    {
        // The null check runs before the platform check, so a null writer throws on every OS.
        ArgumentNullException.ThrowIfNull(jpegOutput);
        metadata = default;
        skippedUnchanged = false;
        // On non-Windows it returns false without touching any state.
        if (!OperatingSystem.IsWindows()) return false;

        // Carried out of the lock so the finally block can raise the event after _sync is
        // released.
        bool configChanged = false;
        try
        {
            lock (_sync)
            {
                // After Dispose every capture returns false, and the surfaces stay released.
                if (_disposed) return false;

                long now = Environment.TickCount64;
                // An empty list is re-enumerated on every call rather than waiting for the 1500 ms
                // interval.
                if (now - _lastMonitorCheckTick >= 1500 || _monitors.Count == 0)
                {
                    var latest = MonitorEnumerator.EnumerateMonitors();
                    if (!AreMonitorListsEqual(_monitors, latest))
                    {
                        _monitors = latest;
                        if (_activeMonitorIndex != -1 && _monitors.Count > 0 && _activeMonitorIndex >= _monitors.Count)
                            _activeMonitorIndex = 0;
                        configChanged = true;
                    }
                    _lastMonitorCheckTick = now;
                }
                // No monitors means no bounds to blit, so no frame is produced.
                if (_monitors.Count == 0) return false;

                bool isComposite = _activeMonitorIndex == -1;
                // The index is clamped again so a stale value can never index past the list.
                int captureTarget = isComposite ? -1 : Math.Clamp(_activeMonitorIndex, 0, _monitors.Count - 1);
                var bounds = ResolveBoundsLocked(captureTarget);

                // Effective source dimensions.
                int srcW = Math.Clamp(bounds.Width, 2, ushort.MaxValue);
                int srcH = Math.Clamp(bounds.Height, 2, ushort.MaxValue);

                // Ensure source surface is large enough (allocate ONCE per resolution change).
                nint hdcScreen = User32Interop.GetDC(IntPtr.Zero);
                if (hdcScreen == IntPtr.Zero) return false;
                try
                {
                    // Surfaces are recreated only when the clamped source size changes.
                    if (!EnsureSourceSurface(hdcScreen, srcW, srcH)) return false;

                    // The blit reads screen coordinates, so negative Left/Top for monitors left of
                    // or above the primary are passed through unchanged.
                    bool blitOk = Gdi32Interop.BitBlt(_srcMemDc, 0, 0, srcW, srcH, hdcScreen, bounds.Left, bounds.Top, Gdi32Interop.SRCCOPY);
                    if (!blitOk) return false;

                    // Read the cursor in source coordinates; its position is scaled below.
                    bool hasCursor = TryReadCursorInBounds(bounds, srcW, srcH,
                        out _, out int relX, out int relY);

                    // Hashes the unscaled source pixels, seeded with target, size, preset and
                    // secure-desktop state, before the gate decides.
                    ulong currentChangeHash = ComputeFramebufferStrideHash(
                        _srcBits, srcW, srcH,
                        captureTarget, preset, _isSecureDesktopHint);
                    // When the gate declines, the method returns false with default metadata,
                    // leaves the last-emitted fields untouched and does not commit to the gate.
                    if (!_adaptiveGate.TryBeginFrame(
                        currentChangeHash,
                        captureTarget,
                        srcW,
                        srcH,
                        preset,
                        maxStaticIntervalMs,
                        now,
                        out bool useMotionAdaptiveQuality,
                        out long jpegQuality,
                        out skippedUnchanged,
                        out bool isStillSharpenFrame))
                    {
                        return false; // unchanged screen frame was skipped
                    }

                    // Output size depends on the gate's still-sharpen and motion outputs, so it
                    // can change between frames of the same source.
                    var (dstW, dstH) = ComputeOutputDimensions(
                        srcW, srcH, preset, isComposite,
                        isStillSharpenFrame, useMotionAdaptiveQuality);

                    // Build cursor shape flags in output coordinates.
                    var flags = _isSecureDesktopHint ? VideoFrameFlags.SecureDesktop : VideoFrameFlags.None;
                    short cursorX = 0, cursorY = 0;
                    // The cursor is mapped into output coordinates only after the output size is
                    // known.
                    if (hasCursor)
                        ResolveScaledCursorPosition(relX, relY, srcW, srcH, dstW, dstH,
                            ref flags, out cursorX, out cursorY);

                    // When output is scaled, stretch the source surface into the
                    // cached scaled surface and encode from its Bitmap wrapper.
                    Bitmap captureBitmap;
                    // The second surface and the stretch are used only when scaling changed either
                    // dimension.
                    if (dstW != srcW || dstH != srcH)
                    {
                        if (!EnsureScaledSurface(hdcScreen, dstW, dstH))
                            return false;
                        int stretchMode = ResolveStretchBltMode(
                            preset,
                            useMotionAdaptiveQuality,
                            isStillSharpenFrame);
                        Gdi32Interop.SetStretchBltMode(_scaledMemDc, stretchMode);
                        // HALFTONE requires the brush origin to be reset after the mode is set, or
                        // the halftone pattern can be misaligned.
                        if (stretchMode == Gdi32Interop.HALFTONE)
                            Gdi32Interop.SetBrushOrgEx(
                                _scaledMemDc,
                                0,
                                0,
                                System.IntPtr.Zero);
                        // Stretches from the source DIB rather than the screen, so the hashed
                        // pixels are exactly the ones encoded.
                        bool stretchOk = Gdi32Interop.StretchBlt(
                            _scaledMemDc, 0, 0, dstW, dstH,
                            _srcMemDc, 0, 0, srcW, srcH,
                            Gdi32Interop.SRCCOPY);
                        if (!stretchOk) return false;
                        captureBitmap = _scaledWrapperBitmap;
                    }
                    else
                    {
                        captureBitmap = _srcWrapperBitmap;
                    }

                    // Encode JPEG directly from the reused Bitmap view over the DIB.
                    var encParams = _qualityParamCache[jpegQuality];
                    // Truncating as well as rewinding keeps a shorter frame from carrying the
                    // previous frame's trailing bytes.
                    _reusableJpegStream.Position = 0;
                    _reusableJpegStream.SetLength(0);
                    // Save reads the DIB through the wrapper, so it sees the pixels written by
                    // BitBlt or StretchBlt moments earlier.
                    captureBitmap.Save(_reusableJpegStream, JpegCodec, encParams);

                    // The stream was built with a capacity, so its buffer is exposed; Count is the
                    // encoded length and not the capacity.
                    if (!_reusableJpegStream.TryGetBuffer(out ArraySegment<byte> jpegBytes)
                        || jpegBytes.Count < 2 || jpegBytes.Array == null)
                    {
                        return false;
                    }

                    // GetSpan may return more than requested; Advance commits only the encoded
                    // length.
                    Span<byte> dest = jpegOutput.GetSpan(jpegBytes.Count);
                    jpegBytes.AsSpan().CopyTo(dest);
                    jpegOutput.Advance(jpegBytes.Count);

                    // The casts cannot truncate because both dimensions were clamped to 65535 or
                    // less.
                    ushort w = (ushort)dstW;
                    ushort h = (ushort)dstH;

                    // ResolutionChanged is set when size or target differs from the last emitted
                    // frame, e.g. switching from monitor 0 to the composite at equal size.
                    if (_lastEmittedWidth != 0)
                    {
                        if (_lastEmittedWidth != w || _lastEmittedHeight != h ||
                            _lastEmittedMonitorIndex != captureTarget)
                            flags |= VideoFrameFlags.ResolutionChanged;
                    }
                    _lastEmittedWidth = w;
                    _lastEmittedHeight = h;
                    _lastEmittedMonitorIndex = captureTarget;
                    // Committed only after a successful encode and copy; failures after
                    // TryBeginFrame leave this step undone.
                    _adaptiveGate.CommitEncodedFrame(
                        currentChangeHash,
                        captureTarget,
                        srcW,
                        srcH,
                        preset,
                        now);

                    metadata = new CapturedFrameMetadata(w, h, cursorX, cursorY, flags, _isSecureDesktopHint);
                }
                finally
                {
                    User32Interop.ReleaseDC(IntPtr.Zero, hdcScreen);
                }
            }
        }
        finally
        {
            // The event is raised after _sync is released, so handlers never run while the lock is
            // held. It is raised on every exit, also a failed or skipped capture, because the new
            // monitor list is already stored and a later call would not see the change again.
            if (configChanged) DisplayConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        // Reached only on the success path; every failure returned false earlier.
        return true;
    }
    internal static int ResolveStretchBltMode(
        VideoQualityPreset preset,
        bool useMotionAdaptiveQuality)
    {
        // Treats the frame as not still-sharpen.
        return ResolveStretchBltMode(
            preset,
            useMotionAdaptiveQuality,
            false);
    }

    internal static int ResolveStretchBltMode(
        VideoQualityPreset preset,
        bool useMotionAdaptiveQuality,
        bool isStillSharpenFrame)
    {
        // Still-sharpen always gets HALFTONE. Otherwise HALFTONE is used only for non-Fast frames
        // without motion-adaptive quality, and COLORONCOLOR drops rows and columns instead of
        // averaging them.
        if (isStillSharpenFrame) return Gdi32Interop.HALFTONE;

        return !useMotionAdaptiveQuality && preset != VideoQualityPreset.Fast
            ? Gdi32Interop.HALFTONE
            : Gdi32Interop.COLORONCOLOR;
    }

    /// <summary>
    /// 64-bit FNV-1a over every other 64-bit word of the captured bitmap,
    /// seeded with the capture identity (size, monitor, preset, secure desktop).
    /// </summary>
    internal static unsafe ulong ComputeFramebufferStrideHash(
        nint bitsPtr,
        int width,
        int height,
        int monitorIdx,
        VideoQualityPreset preset,
        bool isSecureDesktop)
    {
        // Standard 64-bit FNV-1a offset basis and prime.
        const ulong offset64 = 14695981039346656037UL;
        const ulong prime64 = 1099511628211UL;

        ulong h = offset64;
        h = (h ^ (ulong)width) * prime64;
        h = (h ^ (ulong)height) * prime64;
        // The uint cast makes the composite target -1 hash as 0xFFFFFFFF, distinct from every real
        // index.
        h = (h ^ (uint)monitorIdx) * prime64;
        h = (h ^ (ulong)preset) * prime64;
        h = (h ^ (isSecureDesktop ? 1UL : 0UL)) * prime64;

        // Without pixel memory only the identity seed is returned.
        if (bitsPtr == IntPtr.Zero)
            return h;

        // Each 32-bit pixel is 4 bytes, so a 64-bit word holds two pixels. For 1920×1080 that is
        // 1,036,800 words, and stepping by 2 reads 518,400 of them. A change confined to the
        // skipped pixel pairs leaves the hash unchanged.
        int qwordCount = width * height / 2;
        ulong* ptr = (ulong*)bitsPtr;
        for (int i = 0; i < qwordCount; i += 2)
            h = (h ^ ptr[i]) * prime64;
        return h;
    }

    private static bool TryReadCursorInBounds(
        PixelRect bounds, int srcW, int srcH,
        out CURSORINFO cursorInfo, out int relX, out int relY)
    {
        // cbSize must be set before GetCursorInfo or the call fails.
        cursorInfo = new CURSORINFO();
        cursorInfo.cbSize = Marshal.SizeOf<CURSORINFO>();
        relX = 0;
        relY = 0;

        if (!User32Interop.GetCursorInfo(ref cursorInfo))
            return false;
        // A hidden cursor is reported as absent.
        if ((cursorInfo.flags & Gdi32Interop.CURSOR_SHOWING) == 0)
            return false;
        if (cursorInfo.hCursor == IntPtr.Zero)
            return false;
        // Converts to capture-relative coordinates, e.g. screen X -100 with bounds Left -1920
        // gives 1820.
        relX = cursorInfo.ptScreenPos.X - bounds.Left;
        relY = cursorInfo.ptScreenPos.Y - bounds.Top;
        // Only positions strictly inside the captured rect count.
        return relX >= 0 && relX < srcW && relY >= 0 && relY < srcH;
    }

    internal static void ResolveScaledCursorPosition(
        int relX, int relY,
        int srcW, int srcH, int outW, int outH,
        ref VideoFrameFlags flags, out short outCursorX, out short outCursorY)
    {
        // Scaled proportionally only when the axis changed, e.g. relX 1000 from 2560 to 1600 wide
        // gives 625.
        int scaledX = outW == srcW
            ? relX
            : (int)Math.Round(relX * ((double)outW / srcW));
        int scaledY = outH == srcH
            ? relY
            : (int)Math.Round(relY * ((double)outH / srcH));
        // Kept inside the output frame and within short range for the metadata.
        outCursorX = (short)Math.Clamp(scaledX, 0, Math.Min(short.MaxValue, outW - 1));
        outCursorY = (short)Math.Clamp(scaledY, 0, Math.Min(short.MaxValue, outH - 1));
        // CursorShapeAux is set whenever a cursor position is reported.
        flags |= VideoFrameFlags.CursorShapeAux;
    }

    // ========================================================================
    // Surface lifecycle: allocate once, reuse forever at same dims
    // ========================================================================

    private bool EnsureSourceSurface(nint hdcScreen, int width, int height)
    {
        // All three handles and an exact size match are required to reuse the surface.
        if (_srcMemDc != IntPtr.Zero && _srcDib != IntPtr.Zero && _srcWrapperBitmap != null
            && _srcAllocatedWidth == width && _srcAllocatedHeight == height)
        {
            return true;
        }
        // The old surface is released before recreation. It is released again on failure to drop
        // any handles the failed attempt left in the out fields.
        ReleaseSourceSurface();
        if (!TryCreateDibSurface(hdcScreen, width, height,
            out _srcMemDc, out _srcDib, out _srcOldBitmap, out _srcBits, out _srcWrapperBitmap))
        {
            ReleaseSourceSurface();
            return false;
        }
        _srcAllocatedWidth = width;
        _srcAllocatedHeight = height;
        return true;
    }

    /// <summary>
    /// Mirrors EnsureSourceSurface for the stretch target.
    /// </summary>
    private bool EnsureScaledSurface(nint hdcScreen, int width, int height)
    {
        if (_scaledMemDc != IntPtr.Zero && _scaledDib != IntPtr.Zero && _scaledWrapperBitmap != null
            && _scaledAllocatedWidth == width && _scaledAllocatedHeight == height)
        {
            return true;
        }
        ReleaseScaledSurface();
        if (!TryCreateDibSurface(hdcScreen, width, height,
            out _scaledMemDc, out _scaledDib, out _scaledOldBitmap, out _scaledBits, out _scaledWrapperBitmap))
        {
            ReleaseScaledSurface();
            return false;
        }
        _scaledAllocatedWidth = width;
        _scaledAllocatedHeight = height;
        return true;
    }

    /// <summary>
    /// Creates a memory DC compatible with the screen and a 32bpp top-down DIB (negative height)
    /// selected into it. It then wraps the DIB's pixel memory in a Bitmap with a stride of width ×
    /// 4, which needs no padding because 32-bit rows are always DWORD-aligned.
    /// </summary>
    private static bool TryCreateDibSurface(
        nint hdcScreen, int width, int height,
        out nint memDc, out nint dib, out nint oldBitmap, out nint bits,
        out Bitmap wrapperBitmap)
    {
        memDc = Gdi32Interop.CreateCompatibleDC(hdcScreen);
        dib = IntPtr.Zero;
        oldBitmap = IntPtr.Zero;
        bits = IntPtr.Zero;
        wrapperBitmap = null;

        if (memDc == IntPtr.Zero) return false;

        BITMAPINFO bmi = new()
        {
            bmiHeader = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = Gdi32Interop.BI_RGB,
                biSizeImage = (uint)(width * height * 4),
            }
        };
        dib = Gdi32Interop.CreateDIBSection(
            memDc, ref bmi, Gdi32Interop.DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
        // On failure the DC is deleted here and the out handle cleared, so the caller's release
        // finds nothing left to free.
        if (dib == IntPtr.Zero || bits == IntPtr.Zero)
        {
            Gdi32Interop.DeleteDC(memDc);
            memDc = IntPtr.Zero;
            return false;
        }
        // The previous selection is kept so release can restore it before the DIB is deleted.
        oldBitmap = Gdi32Interop.SelectObject(memDc, dib);

        // CRITICAL: Create ONE Bitmap wrapper per surface, cached forever.
        // Bitmap constructor with a pointer is a zero-copy view — pixel data
        // reads directly from the DIB memory. Since BitBlt writes to the same
        // DIB memory, the Bitmap automatically sees updated pixels.
        // No per-frame Bitmap allocation or pixel copying.
        wrapperBitmap = new Bitmap(
            width, height, width * 4,
            PixelFormat.Format32bppRgb,
            bits);

        return true;
    }

    private void ReleaseSourceSurface()
    {
        // Order matters: dispose the view first, restore the old bitmap because a selected object
        // cannot be deleted, then delete the DIB and finally the DC.
        _srcWrapperBitmap?.Dispose();
        _srcWrapperBitmap = null;

        if (_srcMemDc != IntPtr.Zero && _srcOldBitmap != IntPtr.Zero)
        {
            Gdi32Interop.SelectObject(_srcMemDc, _srcOldBitmap);
            _srcOldBitmap = IntPtr.Zero;
        }
        if (_srcDib != IntPtr.Zero)
        {
            Gdi32Interop.DeleteObject(_srcDib);
            _srcDib = IntPtr.Zero;
        }
        if (_srcMemDc != IntPtr.Zero)
        {
            Gdi32Interop.DeleteDC(_srcMemDc);
            _srcMemDc = IntPtr.Zero;
        }
        // The pixel pointer dies with the DIB, and zeroed sizes force reallocation on the next
        // ensure.
        _srcBits = IntPtr.Zero;
        _srcAllocatedWidth = 0;
        _srcAllocatedHeight = 0;
    }

    private void ReleaseScaledSurface()
    {
        // Same release order as the source surface.
        _scaledWrapperBitmap?.Dispose();
        _scaledWrapperBitmap = null;

        if (_scaledMemDc != IntPtr.Zero && _scaledOldBitmap != IntPtr.Zero)
        {
            Gdi32Interop.SelectObject(_scaledMemDc, _scaledOldBitmap);
            _scaledOldBitmap = IntPtr.Zero;
        }
        if (_scaledDib != IntPtr.Zero)
        {
            Gdi32Interop.DeleteObject(_scaledDib);
            _scaledDib = IntPtr.Zero;
        }
        if (_scaledMemDc != IntPtr.Zero)
        {
            Gdi32Interop.DeleteDC(_scaledMemDc);
            _scaledMemDc = IntPtr.Zero;
        }
        _scaledBits = IntPtr.Zero;
        _scaledAllocatedWidth = 0;
        _scaledAllocatedHeight = 0;
    }

    /// <summary>
    /// Order-sensitive comparison of each descriptor, so a reordered but identical set still counts
    /// as a change.
    /// </summary>
    private static bool AreMonitorListsEqual(IReadOnlyList<MonitorDescriptor> a, IReadOnlyList<MonitorDescriptor> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private static ImageCodecInfo ResolveJpegCodec()
    {
        // Returns the first encoder whose MIME type matches, case-insensitively.
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
            if (string.Equals(codec.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                return codec;
        throw new InvalidOperationException("GDI+ JPEG encoder was not found on this system.");
    }

    private static Dictionary<long, EncoderParameters> BuildQualityParamCache()
    {
        var cache = new Dictionary<long, EncoderParameters>();
        // Precomputes parameters for each preset under three flag combinations of the gate's
        // quality resolver; duplicate levels share one entry.
        foreach (VideoQualityPreset preset in Enum.GetValues<VideoQualityPreset>())
        {
            foreach (var quality in new[]
            {
            DeskRtAdaptiveFrameGate.ResolveJpegQualityLevel(preset, false, false),
            DeskRtAdaptiveFrameGate.ResolveJpegQualityLevel(preset, true, false),
            DeskRtAdaptiveFrameGate.ResolveJpegQualityLevel(preset, false, true),
        })
            {
                if (!cache.ContainsKey(quality))
                    cache[quality] = CreateQualityParam(quality);
            }
        }
        return cache;
    }

    private static EncoderParameters CreateQualityParam(long quality)
    {
        var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        return parameters;
    }

    public void Dispose()
    {
        // Idempotent and serialized with capture through _sync, so a capture in progress finishes
        // before surfaces are freed.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // Disposes the cached encoder parameters and the stream; the static codec and any
            // event subscribers are left untouched.
            ReleaseScaledSurface();
            ReleaseSourceSurface();
            foreach (var p in _qualityParamCache.Values) p.Dispose();
            _reusableJpegStream.Dispose();
        }
    }
}

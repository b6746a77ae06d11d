/*
 * Decides, for each captured frame, whether to encode it and at which JPEG quality. The caller
 * passes the frame's hash, monitor, size, preset and current tick to TryBeginFrame. When that
 * returns true and the frame is sent, CommitEncodedFrame stores those values, and the next
 * TryBeginFrame compares against them. Unchanged frames are skipped until maxStaticIntervalMs has
 * passed since the last encode. Changed frames that arrive within FastMotionWindowMs of each other
 * count as motion and get a lower quality. A pending sharpen is then emitted on the first
 * identical frame at least StillSharpenDelayMs after the last motion.
 */
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.Native.Capture;

/// <summary>
/// 对齐 DeskRT <c>DesktopCaptureAgent.OnTimerTick</c> 里「内容未变则跳过编码」的那一段；
/// 自适应画质（运动 burst / 静止锐化）属于 RemoteDesk 本仓库增强，与上游 DeskRT 行为可能不一致。
///
/// 自适应画质：画面内容连续变化时（= 运动）当前帧使用较低的 JPEG 质量，画面静止后补发一帧高质量锐化帧，
/// 不改变帧率、分辨率或码率上限，仅调整每帧压缩强度。
/// </summary>
internal sealed class DeskRtAdaptiveFrameGate
{
    /// <summary>What: 在这个窗口内出现像素变化视为「连续运动」以保持高质量。Why: 单帧抖动容易误判为运动，避免画质来回波动。</summary>
    public const int FastMotionWindowMs = 130;

    /// <summary>What: 最近一次像素变化距今若超过该时长则锐化。Why: 用户停止操作后等待约 0.18s 再补清晰度，避免静止大图长期背着低 Q 量化伪影。</summary>
    public const int StillSharpenDelayMs = 180;

    /// <summary>
    /// Held as an int so Interlocked.Exchange can set and consume it atomically; 1 means a forced
    /// frame is requested.
    /// </summary>
    private int _forceKeyframe;
    private bool _hasEmittedAtLeastOneFrame;
    /// <summary>
    /// Starts at int.MinValue so no real monitor index matches before the first commit.
    /// </summary>
    private int _lastEncodedMonitorIndex = int.MinValue;
    private ulong _lastFrameHash;
    private long _lastEncodedTick;
    /// <summary>
    /// Tick of the last hash-changing frame; 0 means none, which stops the next change from
    /// extending a motion run.
    /// </summary>
    private long _lastPixelChangeTick;
    /// <summary>
    /// Reference point for StillSharpenDelayMs; set whenever a sharpen is armed.
    /// </summary>
    private long _lastMotionTick;
    /// <summary>
    /// Counts hash-changing frames that each arrive within FastMotionWindowMs of the previous
    /// change.
    /// </summary>
    private int _consecutiveMotionFrames;
    private bool _pendingStillSharpen;
    private int _lastEncodedWidth;
    private int _lastEncodedHeight;
    private VideoQualityPreset _lastEncodedPreset;

    /// <summary>What: 是否仍欠一张静止高 Q 帧；供发送管线放宽骨架追平等动作时带宽打洞说明使用。</summary>
    public bool IsStillSharpenPending => _pendingStillSharpen;

    /// <summary>What: 请求下一次 TryBeginFrame 无视帧哈希发出完整原键帧。Why: 客户端请求关键帧时（如 P2P 控制请求丢帧后）没有这个标记 gate 依然可能吞掉下一帧。</summary>
    public void ForceNextKeyframe()
    {
        Interlocked.Exchange(ref _forceKeyframe, 1);
    }

    /// <summary>What: 重置自适应状态，让下一帧视为全新序列（如切换显示器或分辨率后）。</summary>
    public void Reset()
    {
        // Last hash, tick and identity are kept, but clearing the emitted flag stops the next
        // frame from comparing as identical.
        _hasEmittedAtLeastOneFrame = false;
        _pendingStillSharpen = false;
        _consecutiveMotionFrames = 0;
        _lastPixelChangeTick = 0L;
        _lastMotionTick = 0L;
    }

    /// <summary>
    /// What: 决定本帧是否值得编码以及应使用的 JPEG 质量。
    /// Why: 运动时优先保证帧率与流畅度而非锐度。
    /// </summary>
    public bool TryBeginFrame(
        ulong frameHash,
        int monitorIdx,
        int srcW,
        int srcH,
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        long nowTick,
        out bool useMotionAdaptiveQuality,
        out long targetJpegQuality,
        out bool skippedUnchanged)
    {
        // Same decision; the sharpen-frame flag is discarded.
        return TryBeginFrame(
            frameHash,
            monitorIdx,
            srcW,
            srcH,
            preset,
            maxStaticIntervalMs,
            nowTick,
            out useMotionAdaptiveQuality,
            out targetJpegQuality,
            out skippedUnchanged,
            out _);
    }

    /// <summary>
    /// What: 与 <see cref="TryBeginFrame"/> 相同，并返回本帧是否为静止锐化帧（用于出站帧是否 <see cref="RemoteDesk.Protocol.Enums.FrameType.Keyframe"/>）。
    /// Why: 锐化帧 IPC 仍可是 Delta，出站须升为 Keyframe 以便 HeadlessClient 清链并呈现锐度帧。
    /// </summary>
    public bool TryBeginFrame(
        ulong frameHash,
        int monitorIdx,
        int srcW,
        int srcH,
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        long nowTick,
        out bool useMotionAdaptiveQuality,
        out long targetJpegQuality,
        out bool skippedUnchanged,
        out bool isStillSharpenFrame)
    {
        useMotionAdaptiveQuality = false;
        skippedUnchanged = false;
        isStillSharpenFrame = false;

        // Reading and clearing in one step means one request forces exactly one frame.
        var forceAdaptiveReset = Interlocked.Exchange(ref _forceKeyframe, 0) != 0;
        // A non-positive interval disables suppression, so every frame passes here at normal
        // quality.
        if (forceAdaptiveReset || maxStaticIntervalMs <= 0)
        {
            if (forceAdaptiveReset)
                _hasEmittedAtLeastOneFrame = false;
            _consecutiveMotionFrames = 0;
            _lastPixelChangeTick = 0L;
            // 新画面链起点：在正常抑制帧之后升为 Keyframe 时仍排下一帧锐化，避免「新键序列从未带配方」。
            if (forceAdaptiveReset && maxStaticIntervalMs > 0 && ShouldArmStillSharpenOnNormalFrame(preset, srcW, srcH))
            {
                _pendingStillSharpen = true;
                _lastMotionTick = nowTick;
            }
            else
            {
                _pendingStillSharpen = false;
                _lastMotionTick = 0L;
            }
            // A forced or unthrottled frame is never encoded at motion or sharpen quality.
            targetJpegQuality = ResolveJpegQualityLevel(preset, false, false);
            return true;
        }

        // Any change of monitor, size or preset since the last commit makes the frame count as not
        // identical, even when the hash matches.
        var consecutiveIdenticalHash = _hasEmittedAtLeastOneFrame
                                       && _lastEncodedMonitorIndex == monitorIdx
                                       && _lastEncodedWidth == srcW
                                       && _lastEncodedHeight == srcH
                                       && _lastEncodedPreset == preset
                                       && _lastFrameHash == frameHash;

        // 与 DeskRT 对齐：哈希持平即抑制；静止尾缘锐化（低 Q→高 Q）在同哈希帧上补发一帧高 Q。
        var shouldStillSharpen = consecutiveIdenticalHash
                                 && _pendingStillSharpen
                                 && nowTick - _lastMotionTick >= StillSharpenDelayMs;

        // Example: with an interval of 1000, a frame last encoded at 5000 and an identical frame
        // at 5600 is skipped. At 6000 it passes as a periodic refresh.
        if (consecutiveIdenticalHash && !shouldStillSharpen && nowTick - _lastEncodedTick < maxStaticIntervalMs)
        {
            skippedUnchanged = true;
            targetJpegQuality = 0L;
            return false;
        }

        // Example: motion at 10000 arms a sharpen. An identical frame at 10100 waits, since 100 <
        // 180, and one at 10200 is emitted at High quality 94.
        if (shouldStillSharpen)
        {
            _pendingStillSharpen = false;
            _consecutiveMotionFrames = 0;
            isStillSharpenFrame = true;
        }
        else if (consecutiveIdenticalHash)
        {
            _consecutiveMotionFrames = 0;
            // This is a refresh after the static interval. With nothing pending it goes out at
            // sharpen quality. While a sharpen is still waiting for its delay, it goes out at
            // normal quality and the sharpen stays pending.
            isStillSharpenFrame = !_pendingStillSharpen;
        }
        else if (_hasEmittedAtLeastOneFrame && _lastFrameHash != frameHash)
        {
            // 这是像素真正变化的帧；只有不同哈希的连续帧才累积运动窗口。
            if (_lastPixelChangeTick != 0L && nowTick - _lastPixelChangeTick <= FastMotionWindowMs)
            {
                // Example: changes at 1000 and 1100 are 100 ms apart, within 130, so the count
                // becomes 2. A change at 1200 instead resets the count to 1.
                _consecutiveMotionFrames++;
            }
            else
            {
                _consecutiveMotionFrames = 1;
            }
            _lastPixelChangeTick = nowTick;

            // It takes at least two close changes for a frame to be treated as motion, so a single
            // change keeps normal quality.
            if (_consecutiveMotionFrames >= 2)
            {
                useMotionAdaptiveQuality = true;
                _pendingStillSharpen = true;
                _lastMotionTick = nowTick;
            }
            else if (ShouldArmStillSharpenOnNormalFrame(preset, srcW, srcH))
            {
                // A lone change on a qualifying preset still schedules a sharpen for 180 ms later,
                // even though it was encoded at normal quality.
                _pendingStillSharpen = true;
                _lastMotionTick = nowTick;
            }
            else
            {
                _pendingStillSharpen = false;
                _lastMotionTick = 0L;
            }
        }
        else
        {
            // 首帧或相同哈希帧：不累积运动窗口（避免发送循环空转误触发），不影响静态时延追踪。
            _consecutiveMotionFrames = 0;
            // Why: 首帧/强制键不先走低 Q 就升到高 Q，避免总多编一次；依赖 _pendingStillSharpen 后续补发。
            if (ShouldArmStillSharpenOnNormalFrame(preset, srcW, srcH))
            {
                _pendingStillSharpen = true;
                _lastMotionTick = nowTick;
            }
            else
            {
                _pendingStillSharpen = false;
                _lastMotionTick = 0L;
            }
        }

        // If motion and sharpen were both true, sharpen would win inside ResolveJpegQualityLevel.
        targetJpegQuality = ResolveJpegQualityLevel(preset, useMotionAdaptiveQuality, isStillSharpenFrame);
        return true;
    }

    /// <summary>
    /// What: 在成功发出一帧后更新「上次成功编码」与显示器/尺寸标识。
    /// Why: 与 DeskRT 一致——显示器或量纲变化时不能视为内容未变。
    /// </summary>
    public void CommitEncodedFrame(
        ulong frameHash,
        int monitorIdx,
        int srcW,
        int srcH,
        VideoQualityPreset preset,
        long nowTick)
    {
        // Only this method marks a frame as emitted. Until it runs, identical frames are not
        // suppressed.
        _hasEmittedAtLeastOneFrame = true;
        _lastFrameHash = frameHash;
        _lastEncodedTick = nowTick;
        _lastEncodedMonitorIndex = monitorIdx;
        _lastEncodedWidth = srcW;
        _lastEncodedHeight = srcH;
        _lastEncodedPreset = preset;
    }

    /// <summary>What: Low/Medium 预设总是、High 仅在大画布时先放行一帧普通 Q 再补高 Q；Full 不补发锐化帧。</summary>
    internal static bool ShouldArmStillSharpenOnNormalFrame(VideoQualityPreset preset, int srcW, int srcH)
    {
        // Full and any unlisted preset never arm a sharpen. High arms one only when either
        // dimension exceeds the capturer's High limits.
        return preset switch
        {
            VideoQualityPreset.Low => true,
            VideoQualityPreset.Medium => true,
            VideoQualityPreset.High => srcW > GdiBitBltScreenCapturer.MaxHighWidth || srcH > GdiBitBltScreenCapturer.MaxHighHeight,
            _ => false,
        };
    }

    /// <summary>
    /// What: 把 <see cref="VideoQualityPreset"/> + 运动 burst 标志映射成 0-100 的 JPEG 质量。
    /// Why: encoder 端接口接受明确的整数档位，无需在每个调用点再写一遍映射表。
    /// </summary>
    public static long ResolveJpegQualityLevel(VideoQualityPreset preset, bool isMotionBurst)
        => ResolveJpegQualityLevel(preset, isMotionBurst, isStillSharpen: false);

    /// <summary>
    /// What: 与上一重载相同，<paramref name="isStillSharpen"/> 为真时输出静态高保真质档位。
    /// Why: 锐化帧配方尽量贴近 <see cref="VideoQualityPreset.Full"/> 静态 Q94。
    /// </summary>
    public static long ResolveJpegQualityLevel(VideoQualityPreset preset, bool isMotionBurst, bool isStillSharpen)
    {
        // Checked first, so the sharpen quality wins over motion when both flags are set.
        if (isStillSharpen)
        {
            // 高 Q 渐近线落 96/94/92/86。
            return preset switch
            {
                VideoQualityPreset.Full => 96L,
                VideoQualityPreset.High => 94L,
                VideoQualityPreset.Medium => 92L,
                VideoQualityPreset.Low => 86L,
                _ => 92L,
            };
        }

        // Example for Medium: motion gives 62, normal gives 78 and sharpen gives 92.
        if (isMotionBurst)
        {
            return preset switch
            {
                VideoQualityPreset.Full => 74L,
                VideoQualityPreset.High => 66L,
                VideoQualityPreset.Medium => 62L,
                VideoQualityPreset.Low => 55L,
                _ => 62L,
            };
        }

        // Normal quality for each preset; unlisted presets fall back to the Medium values.
        return preset switch
        {
            VideoQualityPreset.Full => 94L,
            VideoQualityPreset.High => 88L,
            VideoQualityPreset.Medium => 78L,
            VideoQualityPreset.Low => 62L,
            _ => 78L,
        };
    }
}

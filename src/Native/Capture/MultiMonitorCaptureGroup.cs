/*
 * Drives screen capture either through one capturer aimed at a single monitor or the whole virtual
 * desktop, or through one capturer per monitor once two or more monitors are subscribed.
 * SetMonitorStreams and SelectSingleMonitor switch between the modes; single-mode frames come from
 * TryCaptureSingleStreamFrame, while multi-stream frames come from
 * TryCaptureNextChangedMonitorFrame, which rotates between monitors. One lock guards all shared
 * state, the secure-desktop hint and keyframe requests reach every live capturer, and only the
 * primary capturer's configuration-change event is re-raised.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Native.Capture;

public sealed class MultiMonitorCaptureGroup : IDisposable
{
    /// <summary>
    /// Builds every capturer; the default creates GdiBitBltScreenCapturer instances.
    /// </summary>
    private readonly Func<IScreenCapturer> _capturerFactory;
    /// <summary>
    /// Lives for the whole group lifetime and answers monitor queries even in multi-stream mode.
    /// </summary>
    private readonly IScreenCapturer _primaryCapturer;
    private readonly Lock _sync = new();
    /// <summary>
    /// Per-monitor capturers keyed by monitor index; filled only while at least two distinct valid
    /// indices are subscribed, and disposed when removed.
    /// </summary>
    private readonly Dictionary<int, IScreenCapturer> _streamCapturers = [];

    /// <summary>
    /// Empty in single-monitor mode. The array is replaced rather than mutated, so the reference
    /// handed out by SubscribedMonitorIndices does not change after the lock is released.
    /// </summary>
    private int[] _subscribedIndices = [];
    /// <summary>
    /// Slot in _subscribedIndices where the next multi-stream capture attempt starts.
    /// </summary>
    private int _roundRobinOffset;
    /// <summary>
    /// Remembered so capturers created later receive the current hint.
    /// </summary>
    private bool _isSecureDesktop;
    private bool _disposed;

    /// <summary>
    /// The factory runs once here, so the primary capturer exists before any selection call.
    /// </summary>
    public MultiMonitorCaptureGroup(Func<IScreenCapturer>? capturerFactory = null)
    {
        _capturerFactory = capturerFactory ?? (() => new GdiBitBltScreenCapturer());
        _primaryCapturer = _capturerFactory();
        _primaryCapturer.DisplayConfigurationChanged += OnPrimaryDisplayConfigurationChanged;
    }

    public event EventHandler? DisplayConfigurationChanged;

    public bool IsMultiStreamActive
    {
        get
        {
            lock (_sync)
            {
                // SetMonitorStreams stores either an empty array or two or more indices, never
                // exactly one.
                return _subscribedIndices.Length >= 2;
            }
        }
    }

    public IReadOnlyList<int> SubscribedMonitorIndices
    {
        get
        {
            lock (_sync)
            {
                return _subscribedIndices;
            }
        }
    }

    public int ActiveSingleMonitorIndex
    {
        get
        {
            lock (_sync)
            {
                return _primaryCapturer.ActiveMonitorIndex;
            }
        }
    }

    public PixelRect ActiveMonitorBounds
    {
        get
        {
            lock (_sync)
            {
                return _primaryCapturer.ActiveMonitorBounds;
            }
        }
    }

    public IReadOnlyList<MonitorDescriptor> GetMonitors()
    {
        lock (_sync)
        {
            return _primaryCapturer.GetMonitors();
        }
    }

    public PixelRect GetMonitorBounds(int monitorIndex)
    {
        lock (_sync)
        {
            // -1 never has a per-monitor capturer, since those exist only for indices 0 through
            // 255.
            if (monitorIndex != -1
                && _streamCapturers.TryGetValue(monitorIndex, out IScreenCapturer? streamCapturer))
            {
                return streamCapturer.ActiveMonitorBounds;
            }

            IReadOnlyList<MonitorDescriptor> monitors = _primaryCapturer.GetMonitors();
            if (monitorIndex == -1)
            {
                // With several monitors the virtual desktop is the union of their rectangles;
                // otherwise the primary capturer answers.
                return monitors.Count > 1
                    ? GdiBitBltScreenCapturer.ComputeUnionBounds(monitors)
                    : _primaryCapturer.GetMonitorBounds(-1);
            }

            if (monitors.Count > 0)
            {
                // Out-of-range indices are clamped: with three monitors, index 7 reports monitor 2
                // and -5 reports monitor 0.
                int idx = Math.Clamp(monitorIndex, 0, monitors.Count - 1);
                MonitorDescriptor monitor = monitors[idx];
                return new PixelRect(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
            }

            return _primaryCapturer.GetMonitorBounds(monitorIndex);
        }
    }

    public void SetSecureDesktopHint(bool isSecureDesktop)
    {
        lock (_sync)
        {
            _isSecureDesktop = isSecureDesktop;
            _primaryCapturer.SetSecureDesktopHint(isSecureDesktop);
            foreach (IScreenCapturer capturer in _streamCapturers.Values)
            {
                capturer.SetSecureDesktopHint(isSecureDesktop);
            }
        }
    }

    public void ForceNextKeyframe()
    {
        lock (_sync)
        {
            _primaryCapturer.ForceNextKeyframe();
            foreach (IScreenCapturer capturer in _streamCapturers.Values)
            {
                capturer.ForceNextKeyframe();
            }
        }
    }

    public void SelectSingleMonitor(int monitorIndex)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Per-monitor capturers are disposed before the primary is retargeted, which ends
            // multi-stream mode.
            ClearStreamCapturersLocked();
            _primaryCapturer.SelectMonitor(monitorIndex);
        }
    }

    public void SetMonitorStreams(IReadOnlyList<int> monitorIndices)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Null or empty falls back to monitor 0 in single-monitor mode.
            if (monitorIndices == null || monitorIndices.Count == 0)
            {
                ClearStreamCapturersLocked();
                _primaryCapturer.SelectMonitor(0);
                return;
            }

            // A single entry, or any list containing -1, selects one target, and -1 wins: [0, -1,
            // 2] captures the whole virtual desktop.
            if (monitorIndices.Count == 1 || monitorIndices.Contains(-1))
            {
                int selected = monitorIndices.Contains(-1)
                    ? -1
                    : monitorIndices[0];
                ClearStreamCapturersLocked();
                _primaryCapturer.SelectMonitor(selected);
                return;
            }

            int available = _primaryCapturer.GetMonitors().Count;
            var uniqueIndices = new List<int>(monitorIndices.Count);
            foreach (int index in monitorIndices)
            {
                // Indices must fit a byte because multi-stream capture reports the monitor index
                // as a byte.
                if (index is < 0 or > byte.MaxValue)
                {
                    continue;
                }

                // Indices past the known monitor count are dropped; when no monitors are reported,
                // every index from 0 to 255 is kept.
                if (available > 0 && index >= available)
                {
                    continue;
                }

                // Duplicates are dropped and first-seen order is kept; with three monitors, [2, 0,
                // 2, 9] becomes [2, 0].
                if (!uniqueIndices.Contains(index))
                {
                    uniqueIndices.Add(index);
                }
            }

            // Zero or one surviving index leaves multi-stream mode; an all-invalid list falls back
            // to monitor 0.
            if (uniqueIndices.Count <= 1)
            {
                ClearStreamCapturersLocked();
                _primaryCapturer.SelectMonitor(uniqueIndices.Count == 1 ? uniqueIndices[0] : 0);
                return;
            }

            // Capturers for monitors no longer subscribed are disposed; ToArray snapshots the keys
            // so the dictionary can be changed inside the loop.
            foreach (int staleIndex in _streamCapturers.Keys.ToArray())
            {
                if (!uniqueIndices.Contains(staleIndex))
                {
                    _streamCapturers[staleIndex].Dispose();
                    _ = _streamCapturers.Remove(staleIndex);
                }
            }

            foreach (int monitorIndex in uniqueIndices)
            {
                // A new capturer gets the remembered secure-desktop hint before it selects its
                // monitor; an existing one is reused and re-selected.
                if (!_streamCapturers.TryGetValue(monitorIndex, out IScreenCapturer? capturer))
                {
                    capturer = _capturerFactory();
                    capturer.SetSecureDesktopHint(_isSecureDesktop);
                    capturer.SelectMonitor(monitorIndex);
                    _streamCapturers[monitorIndex] = capturer;
                }
                else
                {
                    capturer.SelectMonitor(monitorIndex);
                }
            }

            _subscribedIndices = uniqueIndices.ToArray();
            // Rotation restarts at the first subscribed monitor.
            _roundRobinOffset = 0;
        }
    }

    public bool TryCaptureSingleStreamFrame(
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        IBufferWriter<byte> jpegOutput,
        out CapturedFrameMetadata metadata,
        out bool skippedUnchanged)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                metadata = default;
                skippedUnchanged = false;
                return false;
            }

            return _primaryCapturer.TryCaptureChangedJpegFrame(
                preset,
                maxStaticIntervalMs,
                jpegOutput,
                out metadata,
                out skippedUnchanged);
        }
    }

    public bool TryCaptureNextChangedMonitorFrame(
        VideoQualityPreset preset,
        int maxStaticIntervalMs,
        IBufferWriter<byte> jpegOutput,
        out byte monitorIndex,
        out CapturedFrameMetadata metadata,
        out bool allSkippedUnchanged)
    {
        monitorIndex = 0;
        metadata = default;
        allSkippedUnchanged = false;

        lock (_sync)
        {
            // Works only in multi-stream mode; single-monitor capture goes through
            // TryCaptureSingleStreamFrame.
            if (_disposed || _subscribedIndices.Length < 2)
            {
                return false;
            }

            int count = _subscribedIndices.Length;
            bool anySkipped = false;
            // Each subscribed monitor is tried at most once, starting at the rotation offset, and
            // the first frame produced wins. With [0, 1, 2] and offset 1, the order is 1, 2, 0; if
            // monitor 2 succeeds, the next call starts at slot 0.
            for (int attempt = 0; attempt < count; attempt++)
            {
                int slot = (_roundRobinOffset + attempt) % count;
                int monIdx = _subscribedIndices[slot];
                if (!_streamCapturers.TryGetValue(monIdx, out IScreenCapturer? capturer))
                {
                    continue;
                }

                if (capturer.TryCaptureChangedJpegFrame(
                        preset,
                        maxStaticIntervalMs,
                        jpegOutput,
                        out CapturedFrameMetadata frameMetadata,
                        out bool skip))
                {
                    // The cast cannot lose data because SetMonitorStreams stores only indices 0
                    // through 255.
                    monitorIndex = (byte)monIdx;
                    metadata = frameMetadata;
                    _roundRobinOffset = (slot + 1) % count;
                    return true;
                }

                if (skip)
                {
                    anySkipped = true;
                }
            }

            // With no frame, the offset still moves by one so the next call starts elsewhere;
            // allSkippedUnchanged is true if at least one capturer reported a skip, even when
            // others failed outright.
            _roundRobinOffset = (_roundRobinOffset + 1) % count;
            allSkippedUnchanged = anySkipped;
            return false;
        }
    }

    /// <summary>
    /// Caller must hold _sync; leaves the group in single-monitor mode with an empty subscription.
    /// </summary>
    private void ClearStreamCapturersLocked()
    {
        foreach (IScreenCapturer c in _streamCapturers.Values)
        {
            c.Dispose();
        }

        _streamCapturers.Clear();
        _subscribedIndices = [];
        _roundRobinOffset = 0;
    }

    /// <summary>
    /// The group, not the primary capturer, becomes the sender.
    /// </summary>
    private void OnPrimaryDisplayConfigurationChanged(object? sender, EventArgs e)
    {
        DisplayConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Repeated Dispose calls then return early, and the selection and capture methods
            // become no-ops.
            _disposed = true;
            // Unhooked first, so the primary capturer's events no longer reach the group's
            // subscribers.
            _primaryCapturer.DisplayConfigurationChanged -= OnPrimaryDisplayConfigurationChanged;
            ClearStreamCapturersLocked();
            _primaryCapturer.Dispose();
        }
    }
}

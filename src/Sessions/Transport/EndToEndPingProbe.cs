/*
 * Tracks at most one outstanding end-to-end probe id and classifies each pong against it.
 * CreatePing retires a probe that is still pending when the next ping is due and counts it as a
 * miss. Reaching MaxUnansweredProbes misses pauses probing for PauseAfterMissesMs, and during the
 * pause only plain pings are sent. Classify clears the pending id on a matching pong, and Reset
 * clears everything; one lock guards all three fields.
 */
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions.Transport;

/// <summary>
/// Relay: the relay's own answer to a plain ping. EndToEnd: the host's answer to the pending
/// probe. StaleIgnored: an end-to-end answer to a probe already retired.
/// </summary>
public enum PongClassification
{
    Relay,
    EndToEnd,
    StaleIgnored,
}

public sealed class EndToEndPingProbe
{
    private readonly Lock _lock = new();
    private string? _pendingProbeId;
    /// <summary>
    /// Misses since the last end-to-end answer, inactive-session ping, pause or Reset.
    /// </summary>
    private int _unansweredProbes;
    /// <summary>
    /// Unix milliseconds before which no probe is issued; zero means not paused.
    /// </summary>
    private long _pausedUntilUnixMs;

    public const int MaxUnansweredProbes = 2;
    public const long PauseAfterMissesMs = 60_000;
    public const int ProbeIdLength = 12;

    public string? PendingProbeId
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _pendingProbeId;
            }
        }
    }

    public bool IsEndToEndPaused(long nowUnixMs)
    {
        using (_lock.EnterScope())
        {
            return nowUnixMs < _pausedUntilUnixMs;
        }
    }

    public PingMessage CreatePing(long nowUnixMs, bool sessionActive)
    {
        using var scope = _lock.EnterScope();
        // An inactive session drops any pending probe without counting it as a miss.
        if (!sessionActive)
        {
            _pendingProbeId = null;
            _unansweredProbes = 0;
            return new PingMessage(nowUnixMs);
        }

        // Example: a probe sent at t=0 goes unanswered, so the ping at t=5000 counts miss 1 and
        // probes again; at t=10000 miss 2 pauses probing until 70000.
        if (_pendingProbeId is not null)
        {
            _pendingProbeId = null;
            _unansweredProbes++;
            if (_unansweredProbes >= MaxUnansweredProbes)
            {
                _unansweredProbes = 0;
                _pausedUntilUnixMs = nowUnixMs + PauseAfterMissesMs;
            }
        }

        if (nowUnixMs < _pausedUntilUnixMs)
        {
            return new PingMessage(nowUnixMs);
        }

        // Keeps the first 12 of the 32 hex digits of a new GUID.
        _pendingProbeId = Guid.NewGuid().ToString("N")[..ProbeIdLength];
        return new PingMessage(nowUnixMs, endToEnd: true, probeId: _pendingProbeId);
    }

    public PongClassification Classify(PongMessage pong)
    {
        ArgumentNullException.ThrowIfNull(pong);
        using var scope = _lock.EnterScope();

        // Ordinal comparison; a null id on either side never matches.
        var matchesPending = pong.ProbeId is not null
            && _pendingProbeId is not null
            && string.Equals(pong.ProbeId, _pendingProbeId, StringComparison.Ordinal);

        if (pong.EndToEnd)
        {
            // An end-to-end answer that does not match leaves all state untouched.
            if (!matchesPending)
            {
                return PongClassification.StaleIgnored;
            }

            _pendingProbeId = null;
            _unansweredProbes = 0;
            return PongClassification.EndToEnd;
        }

        // Relay-local liveness pong. Also clears the pending probe id if it happens to match.
        if (matchesPending)
        {
            _pendingProbeId = null;
        }

        return PongClassification.Relay;
    }

    public void Reset()
    {
        using (_lock.EnterScope())
        {
            _pendingProbeId = null;
            _unansweredProbes = 0;
            _pausedUntilUnixMs = 0;
        }
    }
}

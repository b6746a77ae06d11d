using System.Collections.Concurrent;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.App.SystemServices.Service;

/// <summary>
/// How a proof fared. The service reads three of the outcomes by other names, kept as aliases.
/// </summary>
internal enum MidSessionElevationAuthStatus
{
    Authenticated,
    Verified = Authenticated,
    ChallengeMissingOrExpired,
    ChallengeInvalidOrExpired = ChallengeMissingOrExpired,
    InvalidProof,
    AuthenticationFailed = InvalidProof,
    LockedOut,
}

/// <summary>
/// Immutable result outcome of authenticating a mid-session Admin challenge proof.
/// </summary>
/// <param name="Status">The gate classification status.</param>
/// <param name="RetryAfterSeconds">Remaining seconds before retry is allowed; 0 if status is Authenticated.</param>
/// <param name="UserMessage">Descriptive message suitable for transmission or logging.</param>
internal readonly record struct MidSessionElevationVerifyOutcome(
    MidSessionElevationAuthStatus Status,
    int RetryAfterSeconds,
    string? UserMessage);

/// <summary>
/// Challenge-Response elevation gate protecting mid-session messenger launch elevation.
/// <para>Enforces short-lived, session-bound, single-use challenge protocol and lockouts.</para>
/// </summary>
internal sealed class MidSessionElevationGate
{
    /// <summary>
    /// Challenge validity window in seconds.
    /// </summary>
    public const int ChallengeTtlSeconds = 30;

    /// <summary>
    /// Max consecutive verification failures per sessionId before temporary lockout.
    /// </summary>
    public const int MaxFailedAttemptsBeforeLockout = 5;

    /// <summary>
    /// Duration of temporary lockout window in seconds.
    /// </summary>
    public const int LockoutDurationSeconds = 60;

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keys are "session:challenge", for example " s1 " with a blank challengeId becomes
    /// "s1:__default__".
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingChallengeSlot> _pendingByChallengeKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Plain Dictionary; every access is under _failureLock.
    /// </summary>
    private readonly Dictionary<string, SessionFailureTracker> _failuresBySession = new(StringComparer.Ordinal);
    private readonly System.Threading.Lock _failureLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="MidSessionElevationGate"/> class.
    /// </summary>
    /// <param name="timeProvider">Virtual clock provider for testing; defaults to system clock.</param>
    public MidSessionElevationGate(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Issues a fresh challenge nonce and session binding for an elevation request.
    /// <para>If target has no verifier configured, returns failure challenge message with IsSuccess=false.</para>
    /// </summary>
    /// <param name="sessionId">Session identity requesting elevation.</param>
    /// <param name="challengeId">Challenge identity.</param>
    /// <param name="targetDeviceId">Target device identity string.</param>
    /// <param name="unattendedVerifierHex">Hex-encoded verifier.</param>
    /// <returns>Challenge metadata message containing combined nonces or failure code.</returns>
    public ElevationChallengeMessage IssueChallenge(string sessionId, string challengeId, string targetDeviceId, string? unattendedVerifierHex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);

        // Sweeping on every issue keeps expired challenges from piling up.
        SweepExpired();

        // Without a parseable verifier no slot is stored, and an earlier slot for the same key is
        // removed. A later proof then gets ChallengeMissingOrExpired.
        bool hasVerifier = AuthCrypto.TryParseVerifierHex(unattendedVerifierHex, out _);
        
        string firstNonce = AuthCrypto.GenerateNonceHex(16);
        string secondNonce = AuthCrypto.GenerateNonceHex(16);
        string combinedNonce = AuthCrypto.CombineNonces(firstNonce, secondNonce);

        string challengeKey = BuildChallengeKey(sessionId, challengeId);
        if (hasVerifier)
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // Reissuing with the same key overwrites the slot, so only the newest nonce can be
            // answered.
            _pendingByChallengeKey[challengeKey] = new PendingChallengeSlot(
                sessionId.Trim(),
                combinedNonce,
                now.AddSeconds(ChallengeTtlSeconds));
        }
        else
        {
            _pendingByChallengeKey.TryRemove(challengeKey, out _);
        }

        // The message echoes sessionId as given, untrimmed, while the stored slot and key use the
        // trimmed form.
        return new ElevationChallengeMessage(
            sessionId,
            targetDeviceId,
            combinedNonce,
            hasVerifier,
            hasVerifier ? null : "Máy đích chưa đặt mật khẩu cố định cho Dịch vụ nền.",
            challengeId);
    }

    /// <summary>
    /// Validates a candidate Controller's challenge response proof.
    /// <para>Consumes the single-use pending nonce, enforces rate-limit failures and lockouts per sessionId.</para>
    /// </summary>
    /// <param name="sessionId">Session identity requesting elevation.</param>
    /// <param name="challengeId">Challenge identity.</param>
    /// <param name="targetDeviceId">Target device identity string.</param>
    /// <param name="unattendedVerifierHex">Target device hex-encoded verifier.</param>
    /// <param name="candidateControllerIds">Candidate controller identity list to check the proof against.</param>
    /// <param name="candidateProofHex">Hex-encoded proof.</param>
    /// <returns>Verification verdict.</returns>
    public MidSessionElevationVerifyOutcome VerifyAndConsumeProof(
        string sessionId,
        string challengeId,
        string targetDeviceId,
        string? unattendedVerifierHex,
        IReadOnlyList<string> candidateControllerIds,
        string candidateProofHex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);

        DateTimeOffset now = _timeProvider.GetUtcNow();
        string cleanSessionId = sessionId.Trim();
        string challengeKey = BuildChallengeKey(cleanSessionId, challengeId);

        // The challenge is removed before the lockout and expiry checks. Every challenge therefore
        // allows exactly one attempt, even when that attempt is rejected for lockout or expiry.
        bool hasChallenge = _pendingByChallengeKey.TryRemove(challengeKey, out PendingChallengeSlot? pendingChallenge);

        // While locked out, no proof is checked and no failure is counted.
        if (TryGetActiveLockoutSeconds(cleanSessionId, now, out int lockoutRemaining))
        {
            return new MidSessionElevationVerifyOutcome(
                MidSessionElevationAuthStatus.LockedOut,
                lockoutRemaining,
                $"Nhập sai mật khẩu Admin quá nhiều lần. Vui lòng thử lại sau {lockoutRemaining} giây.");
        }

        // A missing or expired challenge, or an unparseable verifier, is not counted toward
        // lockout. A challenge whose expiry equals now is still accepted.
        if (!hasChallenge || pendingChallenge is null || pendingChallenge.ExpiresAt < now || !AuthCrypto.TryParseVerifierHex(unattendedVerifierHex, out byte[] verifier))
        {
            return new MidSessionElevationVerifyOutcome(
                MidSessionElevationAuthStatus.ChallengeMissingOrExpired,
                RetryAfterSeconds: 0,
                "Phiên xác thực mật khẩu Admin đã hết hạn. Vui lòng thử lại.");
        }

        // A null proof is passed to the check as an empty string.
        string proof = candidateProofHex ?? string.Empty;
        bool verified = false;
        // A null or empty candidate list, or one with only blank ids, falls through to a counted
        // failure.
        if (candidateControllerIds is not null)
        {
            for (int i = 0; i < candidateControllerIds.Count; i++)
            {
                string candidateId = candidateControllerIds[i];
                // Blank ids are skipped, and one matching id is enough.
                if (!string.IsNullOrWhiteSpace(candidateId) && AuthCrypto.VerifyChallengeProof(
                        verifier,
                        cleanSessionId,
                        targetDeviceId,
                        candidateId,
                        pendingChallenge.CombinedNonce,
                        proof))
                {
                    verified = true;
                    break;
                }
            }
        }

        if (verified)
        {
            // Success clears the counter, so only consecutive failures lead to lockout.
            ResetFailures(cleanSessionId);
            return new MidSessionElevationVerifyOutcome(MidSessionElevationAuthStatus.Authenticated, 0, null);
        }

        // With the current constants, the 5th consecutive failure locks the session for 60
        // seconds.
        int? newlyLockedOutSeconds = RecordFailureAndCheckLockout(cleanSessionId, now);
        if (newlyLockedOutSeconds.HasValue)
        {
            int sec = newlyLockedOutSeconds.Value;
            return new MidSessionElevationVerifyOutcome(
                MidSessionElevationAuthStatus.LockedOut,
                sec,
                $"Nhập sai mật khẩu Admin quá nhiều lần. Vui lòng thử lại sau {sec} giây.");
        }

        return new MidSessionElevationVerifyOutcome(
            MidSessionElevationAuthStatus.InvalidProof,
            RetryAfterSeconds: 0,
            "Mật khẩu Admin cố định không chính xác.");
    }

    /// <summary>
    /// Clears any pending challenge and failure tracking states associated with a given session.
    /// </summary>
    /// <param name="sessionId">Session identifier to purge.</param>
    public void ClearSession(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        string cleanSessionId = sessionId.Trim();
        string keyPrefix = cleanSessionId + ":";

        // ConcurrentDictionary allows removal during enumeration; entries added meanwhile may or
        // may not be seen.
        foreach (KeyValuePair<string, PendingChallengeSlot> kvp in _pendingByChallengeKey)
        {
            string key = kvp.Key;
            // Matching the "session:" prefix means "s1" does not clear "s10:x" keys.
            if (kvp.Value.SessionId == cleanSessionId || key.StartsWith(keyPrefix, StringComparison.Ordinal))
            {
                _ = _pendingByChallengeKey.TryRemove(key, out _);
            }
        }

        ResetFailures(cleanSessionId);
    }

    /// <summary>
    /// Clears all pending challenges.
    /// </summary>
    public void ClearAll()
    {
        // Challenges are cleared outside _failureLock, so a challenge issued concurrently can
        // survive the clear.
        _pendingByChallengeKey.Clear();
        using (_failureLock.EnterScope())
        {
            _failuresBySession.Clear();
        }
    }

    /// <summary>
    /// Sweeps and removes expired pending challenges.
    /// </summary>
    public void SweepExpired()
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        foreach (KeyValuePair<string, PendingChallengeSlot> kvp in _pendingByChallengeKey)
        {
            string key = kvp.Key;
            PendingChallengeSlot challenge = kvp.Value;
            // Only challenges already past expiry are dropped, using the same strict comparison as
            // verification.
            if (challenge.ExpiresAt < now)
            {
                _ = _pendingByChallengeKey.TryRemove(key, out _);
            }
        }

        using (_failureLock.EnterScope())
        {
            List<string>? expiredLockouts = null;
            foreach (KeyValuePair<string, SessionFailureTracker> kvp in _failuresBySession)
            {
                string sessionId = kvp.Key;
                SessionFailureTracker tracker = kvp.Value;
                // Only trackers whose lockout has ended are removed. Trackers holding fewer than 5
                // failures and no lockout stay until success or ClearSession.
                if (tracker.LockedUntil.HasValue && tracker.LockedUntil.Value <= now)
                {
                    expiredLockouts ??= [];
                    expiredLockouts.Add(sessionId);
                }
            }

            if (expiredLockouts is not null)
            {
                for (int i = 0; i < expiredLockouts.Count; i++)
                {
                    _failuresBySession.Remove(expiredLockouts[i]);
                }
            }
        }
    }

    private bool TryGetActiveLockoutSeconds(string cleanSessionId, DateTimeOffset now, out int retryAfterSeconds)
    {
        using (_failureLock.EnterScope())
        {
            if (_failuresBySession.TryGetValue(cleanSessionId, out SessionFailureTracker? tracker) &&
                tracker.LockedUntil.HasValue)
            {
                DateTimeOffset until = tracker.LockedUntil.Value;
                if (until > now)
                {
                    // Rounds up with a floor of 1. For example, 0.2 s left gives 1, and 59.1 s
                    // gives 60, so a caller never sees 0 while still locked.
                    retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((until - now).TotalSeconds));
                    return true;
                }

                // Once a lockout has run out, the tracker is dropped and the failure count starts
                // again from zero.
                _failuresBySession.Remove(cleanSessionId);
            }
        }

        retryAfterSeconds = 0;
        return false;
    }

    private int? RecordFailureAndCheckLockout(string cleanSessionId, DateTimeOffset now)
    {
        using (_failureLock.EnterScope())
        {
            if (!_failuresBySession.TryGetValue(cleanSessionId, out SessionFailureTracker? tracker))
            {
                tracker = new SessionFailureTracker();
                _failuresBySession[cleanSessionId] = tracker;
            }
            else if (tracker.LockedUntil.HasValue && tracker.LockedUntil.Value <= now)
            {
                tracker.LockedUntil = null;
                tracker.ConsecutiveFailures = 0;
            }

            tracker.ConsecutiveFailures++;
            if (tracker.ConsecutiveFailures >= MaxFailedAttemptsBeforeLockout)
            {
                tracker.LockedUntil = now.AddSeconds(LockoutDurationSeconds);
                return LockoutDurationSeconds;
            }

            return null;
        }
    }

    private void ResetFailures(string cleanSessionId)
    {
        using (_failureLock.EnterScope())
        {
            _failuresBySession.Remove(cleanSessionId);
        }
    }

    private static string BuildChallengeKey(string sessionId, string? challengeId)
    {
        string cid = string.IsNullOrWhiteSpace(challengeId) ? "__default__" : challengeId.Trim();
        return sessionId.Trim() + ":" + cid;
    }

    /// <summary>
    /// Represents a pending single-use challenge slot awaiting proof response.
    /// </summary>
    /// <param name="SessionId">Session ID bound to the challenge.</param>
    /// <param name="CombinedNonce">Combined nonce hex.</param>
    /// <param name="ExpiresAt">UTC timestamp when challenge expires.</param>
    private sealed record PendingChallengeSlot(
        string SessionId,
        string CombinedNonce,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Represents per-session security failure state.
    /// </summary>
    private sealed class SessionFailureTracker
    {
        /// <summary>Gets or sets consecutive failures counter.</summary>
        public int ConsecutiveFailures { get; set; }

        /// <summary>Gets or sets lockout expiry UTC timestamp.</summary>
        public DateTimeOffset? LockedUntil { get; set; }
    }
}

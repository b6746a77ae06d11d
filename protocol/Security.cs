using System.Security.Cryptography;
using System.Text;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.Protocol.Security;

/// <summary>
/// Password verifiers are PBKDF2-SHA256 of the password, salted with the device ID; a proof is
/// HMAC-SHA256 keyed by the verifier over the session, both device IDs and the combined nonce.
/// The host keeps only verifiers; the password never travels.
/// </summary>
public static class AuthCrypto
{
    private const int VerifierIterations = 100_000;
    private const int VerifierLength = 32;

    /// <summary>
    /// The salt comes from the device ID, so one password yields a different 32-byte verifier on
    /// each device. A stored verifier stops matching if the ID changes.
    /// </summary>
    public static byte[] ComputePasswordVerifier(string deviceId, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes("RemoteDesk.Verifier|" + deviceId),
            VerifierIterations,
            HashAlgorithmName.SHA256,
            VerifierLength);

    public static string ComputePasswordVerifierHex(string deviceId, string password) =>
        Convert.ToHexString(ComputePasswordVerifier(deviceId, password));

    /// <summary>False for a blank or malformed value: no standing password.</summary>
    public static bool TryParseVerifierHex(string? verifierHex, out byte[] verifier)
    {
        verifier = Array.Empty<byte>();
        // 32 bytes in hex are exactly 64 characters after trimming. The padded original is never
        // decoded.
        if (string.IsNullOrWhiteSpace(verifierHex) || verifierHex.Trim().Length != VerifierLength * 2)
        {
            return false;
        }

        try
        {
            verifier = Convert.FromHexString(verifierHex.Trim());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string GenerateNonceHex(int byteLength = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(byteLength));

    /// <summary>
    /// Order matters, since (a, b) and (b, a) hash differently. Both ends must pass the nonces in
    /// the same order.
    /// </summary>
    public static string CombineNonces(string a, string b) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(a + "|" + b)));

    public static string ComputeChallengeProofHex(ReadOnlySpan<byte> verifier, string sessionId, string targetDeviceId, string controllerDeviceId, string combinedNonceHex) =>
        Convert.ToHexString(ComputeProof(verifier, sessionId, targetDeviceId, controllerDeviceId, combinedNonceHex));

    public static bool VerifyChallengeProof(ReadOnlySpan<byte> verifier, string sessionId, string targetDeviceId, string controllerDeviceId, string combinedNonceHex, string proofHex)
    {
        byte[] presented;
        try
        {
            // Hex of either case parses. Odd length or non-hex text throws and counts as a
            // mismatch.
            presented = Convert.FromHexString(proofHex ?? string.Empty);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty verifier never matches and skips the HMAC. A proof of the wrong length fails
        // FixedTimeEquals.
        return verifier.Length > 0 &&
            CryptographicOperations.FixedTimeEquals(ComputeProof(verifier, sessionId, targetDeviceId, controllerDeviceId, combinedNonceHex), presented);
    }

    /// <summary>The temporary password is tried first, then the unattended one.</summary>
    public static MatchedCredentialKind EvaluateDualCredentials(
        ReadOnlySpan<byte> temporaryVerifier,
        bool tempSecretWasGenerated,
        ReadOnlySpan<byte> unattendedVerifier,
        bool unattendedReady,
        string pendingSessionId,
        string hostDeviceId,
        string requestorDeviceId,
        string combinedNonceHex,
        string clientProofHex)
    {
        // Both proofs are computed before either flag is read, so the work done does not depend on
        // which credential matches.
        var temporaryMatches = VerifyChallengeProof(temporaryVerifier, pendingSessionId, hostDeviceId, requestorDeviceId, combinedNonceHex, clientProofHex);
        var unattendedMatches = VerifyChallengeProof(unattendedVerifier, pendingSessionId, hostDeviceId, requestorDeviceId, combinedNonceHex, clientProofHex);
        if (tempSecretWasGenerated && temporaryMatches)
        {
            return MatchedCredentialKind.Temporary;
        }

        return unattendedReady && unattendedMatches ? MatchedCredentialKind.Unattended : MatchedCredentialKind.None;
    }

    /// <summary>
    /// Four fields joined by newlines in this order. Both sides must build the identical string.
    /// </summary>
    private static byte[] ComputeProof(ReadOnlySpan<byte> verifier, string sessionId, string targetDeviceId, string controllerDeviceId, string combinedNonceHex) =>
        HMACSHA256.HashData(verifier, Encoding.UTF8.GetBytes(string.Join('\n', sessionId, targetDeviceId, controllerDeviceId, combinedNonceHex)));
}

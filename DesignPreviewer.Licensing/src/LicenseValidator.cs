/*
 * Judges a token string against this machine in a fixed order: decode, RSA signature, payload
 * parse, fingerprint overlap, then expiry. Inspect stops at the first failing step and attaches
 * the payload only once the signature has verified. Check layers the expiry test on a Valid
 * inspection. Callers use Inspect where an expired but genuine token must still be recognised.
 */
using SellaLio.Licensing.Interop;
using System.Security.Cryptography;

namespace DesignPreviewer.Licensing;

/// <summary>The outcome of checking an activation token against this machine.</summary>
public enum LicenseVerdict
{
    /// <summary>Signature good, fingerprint matches this machine, not expired.</summary>
    Valid,

    /// <summary>Token string isn't decodable — truncated, corrupted, or not a token at all.</summary>
    Malformed,

    /// <summary>Signature doesn't verify against the embedded public key — tampered or forged.</summary>
    SignatureInvalid,

    /// <summary>Signature is fine, but this machine's fingerprint doesn't bind it (different machine / too much changed).</summary>
    WrongMachine,

    /// <summary>Signature is fine, but the (expiring) license's <c>ExpiresUtc</c> has passed.</summary>
    Expired,
}

/// <summary>
/// Full result of a token check: the verdict plus the decoded payload (present whenever the
/// signature itself verified, even if the result was then rejected for another reason).
/// </summary>
public sealed class LicenseCheckResult
{
    /// <summary>Strict-product verdict — anything other than <see cref="LicenseVerdict.Valid"/> authorizes nothing.</summary>
    public required LicenseVerdict Verdict { get; init; }

    /// <summary>Decoded + signature-verified payload. Null for Malformed/SignatureInvalid.</summary>
    public LicenseTokenPayload? Payload { get; init; }

    /// <summary>Fingerprint components that match this machine.</summary>
    public int MatchingComponents { get; init; }

    /// <summary>Convenience for the single common case.</summary>
    public bool IsValid => Verdict == LicenseVerdict.Valid;
}

/// <summary>
/// Verifies a DesignPreviewer activation token against this machine's fingerprint.
/// </summary>
public static class LicenseValidator
{
    /// <summary>
    /// Minimum component overlap a token must share with this machine before its binding is
    /// considered valid. 3-of-4 is the chosen compromise between usability (tolerate one
    /// changed component) and deterrence (a substantially different machine still needs a new
    /// token). Named so a reviewer can tune it without hunting for a magic number.
    /// </summary>
    public const int RequiredComponentMatches = 3;

    internal const string EmbeddedPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAq5mgTtM8lXBMV8Mo4AbeIonSxgrTJjFXIZL8tX7GtVv8cDHlmYaPV1JD5rLPJSpUZYaGkAoceRfyFSZPHBq2sRZYNvxV2G7rWcpbDrCOLLT/NLQ+lfAFH99Y9py5wXHveJl35CqOMA+MZM3WyhxCtoJ8Kp0tvUnW236Xh/VDbVnsvsaiUtzadwlYq9DZj1AJqiECXWS784ZBvpsX4pcEzKRTjjwNUuRNt+U0kGOx2T7B5LB14bvp0pOeV5/TMMXX04Wx7HViubejR7huQ9Or0prstZowwiz8r9baBYjqrjl7pfuQW07ZAcL1Kg6GU5PIkxvZBd1fi3v4dBSrD7H7WQIDAQAB";

    /// <summary>
    /// Verifies the payload signature against the embedded public key — the matching
    /// private key never leaves the server.
    /// </summary>
    internal static bool VerifySignature(byte[] payload, byte[] signature)
    {
        try
        {
            using var rsa = RSA.Create();
            // A fresh RSA instance is created and disposed on every call; the key is imported as
            // base64 SubjectPublicKeyInfo.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SellaLio.Licensing.Interop.Crypt0x3.bm.aE()), out _);
            // SHA-256 with PKCS#1 v1.5 padding over the raw payload bytes, so any change to the
            // JSON, even whitespace, fails verification.
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // A corrupt or unexpected embedded key is treated exactly like "can't verify" — fail closed.
            return false;
        }
    }

    /// <summary>
    /// Checks a token string: signature, machine binding and expiry. A clock earlier than
    /// the issue time counts as the issue time for the expiry test.
    /// </summary>
    public static LicenseCheckResult Check(string token, HardwareComponents currentMachine, DateTimeOffset nowUtc)
    {
        var inspected = Inspect(token, currentMachine);
        // Malformed, SignatureInvalid and WrongMachine results are returned unchanged; expiry is
        // tested only after a Valid inspection.
        if (!inspected.IsValid) return inspected;

        var payload = inspected.Payload!;
        // A backwards/skewed local clock must never make a license look EARLY-dated and
        // forever valid; any time at or after issuance counts as "now" for the expiry test.
        var effectiveNow = nowUtc > payload.IssuedUtc ? nowUtc : payload.IssuedUtc;
        // A null ExpiresUtc means perpetual and skips the test. Expiry is strictly after the
        // limit, so an effective time equal to ExpiresUtc is still valid.
        if (payload.ExpiresUtc is { } expires && effectiveNow > expires)
            return new LicenseCheckResult { Verdict = LicenseVerdict.Expired, Payload = payload, MatchingComponents = inspected.MatchingComponents };

        return inspected;
    }

    /// <summary>
    /// The signature and machine checks without the expiry test: used where an expired
    /// token is exactly as real as a valid one — recording a move on removal, applying a
    /// token returned by the server.
    /// </summary>
    public static LicenseCheckResult Inspect(string token, HardwareComponents currentMachine)
    {
        if (!LicenseTokenFormat.TryDecode(
                token, out var payloadBytes, out var signature))
            return new LicenseCheckResult
            {
                Verdict = LicenseVerdict.Malformed,
            };

        // The signature is checked before parsing, so no unsigned JSON is ever deserialized into a
        // payload.
        if (!VerifySignature(payloadBytes, signature))
            return new LicenseCheckResult { Verdict = LicenseVerdict.SignatureInvalid };

        var payload = LicenseTokenFormat.ParsePayload(payloadBytes);
        // A missing required key already fails parsing, but an explicit JSON null would pass;
        // these checks make that Malformed too.
        if (payload is null || payload.Fingerprint is null || payload.Serial is null)
            return new LicenseCheckResult { Verdict = LicenseVerdict.Malformed };

        // The component count is compared with RequiredComponentMatches. Three of four matching
        // binds the token, while two gives WrongMachine with the payload still attached.
        var matchCount = currentMachine.CountMatches(payload.ToComponents());
        if (matchCount < RequiredComponentMatches)
            return new LicenseCheckResult
            {
                Verdict = LicenseVerdict.WrongMachine,
                Payload = payload,
                MatchingComponents = matchCount,
            };

        return new LicenseCheckResult
        {
            Verdict = LicenseVerdict.Valid,
            Payload = payload,
            MatchingComponents = matchCount,
        };
    }
}

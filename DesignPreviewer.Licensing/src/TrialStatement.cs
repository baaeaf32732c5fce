/*
 * Verifies signed trial statements and keeps one in the protected store and its mirror. Read
 * decodes a token, checks its signature over the prefixed payload, and then checks the payload's
 * kind, timestamps and machine components. Stored reads both copies through a one-entry cache,
 * picks the statement with the earlier start, and rewrites the copy that differs. Store accepts a
 * new token only when it verifies, echoes the expected nonce and would move the recorded start
 * earlier. The cache and the machine components are static state shared by every call.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

/// <summary>
/// What a signed trial statement says: when the trial began, when the statement was issued,
/// and the nonce of the request it answers.
/// </summary>
public sealed record TrialStatement(DateTimeOffset StartedUtc, DateTimeOffset IssuedUtc, string? Nonce);

/// <summary>
/// Reads, verifies and keeps signed trial statements.
/// </summary>
public static class TrialStatements
{
    /// <summary>
    /// The front of the bytes that are signed, so that the signed bytes of a trial statement
    /// are never valid as a license and vice versa.
    /// </summary>
    public const string SignedPrefix = "design-previewer-trial\n";

    /// <summary>
    /// The protected-storage key a trial statement is kept under, in the store and in its mirror.
    /// </summary>
    private const string StorageKey = "ShellStateS";

    /// <summary>Longest accepted token text: a statement is short, this only bounds parsing.</summary>
    private const int MaximumTokenLength = 4096;

    /// <summary>
    /// The bytes that are signed for a trial statement: the prefix followed by the canonical
    /// payload, so the same signed bytes are never valid as a license and vice versa.
    /// </summary>
    private static byte[] SigningBytes(byte[] payload)
    {
        // The prefix is written in ASCII ahead of the payload bytes, and the signature covers both
        // parts.
        var prefix = Encoding.ASCII.GetBytes(SignedPrefix);
        var signed = new byte[prefix.Length + payload.Length];
        prefix.CopyTo(signed, 0);
        payload.CopyTo(signed, prefix.Length);
        return signed;
    }

    /// <summary>
    /// Reads a trial token and verifies it against the embedded verification keys and the
    /// given machine fingerprint. Returns null when the token does not parse, does not verify,
    /// is not a trial statement, is for another machine, or is out of range.
    /// </summary>
    public static TrialStatement? Read(string token, HardwareComponents machine)
    {
        try
        {
            // An over-long token is refused before any decoding or signature work is done.
            if (string.IsNullOrWhiteSpace(token) || token.Length > MaximumTokenLength)
            {
                return null;
            }

            if (!LicenseTokenFormat.TryDecode(token, out var payload, out var signature))
            {
                return null;
            }

            // The signature is checked before the JSON is parsed, so only signed payloads are ever
            // parsed.
            if (!LicenseValidator.VerifySignature(SigningBytes(payload), signature))
            {
                return null;
            }

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A payload whose kind field is missing, is not a string or holds another kind is
            // rejected.
            if (PayloadField(root, LicensePayloadSchema.FieldKind) != LicensePayloadSchema.KindTrial)
            {
                return null;
            }

            var started = PayloadTimestamp(root, LicensePayloadSchema.FieldIssuedAt);
            var issued = PayloadTimestamp(root, LicensePayloadSchema.FieldSignedAt);
            if (started is null || issued is null)
            {
                return null;
            }

            // The machine field must be an array of exactly four entries. Any other shape is
            // rejected before the components are compared.
            if (!root.TryGetProperty(LicensePayloadSchema.FieldMachine, out var list) ||
                list.ValueKind != JsonValueKind.Array ||
                list.GetArrayLength() != 4)
            {
                return null;
            }

            // An entry that is not a JSON string becomes empty text, so it keeps its place in the
            // list.
            var components = LicenseTokenPayload.ComponentsFrom(
                list.EnumerateArray().Select(value =>
                    value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty)
                .ToArray());

            // CountMatches must report at least three. With four components listed, one of them
            // may differ and the statement still holds.
            if (machine.CountMatches(components) < 3)
            {
                return null;
            }

            // Both timestamps have already been adjusted to UTC, so ToUniversalTime leaves their
            // offset at zero.
            return new TrialStatement(
                started.Value.ToUniversalTime(),
                issued.Value.ToUniversalTime(),
                PayloadField(root, LicensePayloadSchema.FieldRequestNonce));
        }
        catch
        {
            // Malformed encoding or JSON ends up here and is rejected like every other failed
            // check, with null.
            return null;
        }
    }

    /// <summary>The element's field as text, or null when it is not a string.</summary>
    private static string? PayloadField(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>The element's field as a timestamp, or null when it is not a readable one.</summary>
    private static DateTimeOffset? PayloadTimestamp(JsonElement root, string name)
    {
        // A missing field, a non-string field and unparseable text all give null.
        var text = PayloadField(root, name);
        return text is not null &&
                DateTimeOffset.TryParse(
                    text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
                    ? value
                    : null;
    }

    /// <summary>
    /// Reads the stored trial statement, preferring whichever copy says the trial began
    /// earlier so that a tampered statement in either location cannot restart the trial.
    /// </summary>
    public static TrialStatement? Stored()
    {
        try
        {
            var primary = ProtectedStorage.Read(StorageKey);
            var secondary = ProtectedStorage.ReadMirror(StorageKey);

            // Empty or whitespace in both copies means that no statement was ever stored.
            if (string.IsNullOrWhiteSpace(primary) && string.IsNullOrWhiteSpace(secondary))
            {
                return null;
            }

            // ReadCached returns null for an empty copy, so one surviving copy is enough.
            var primaryStatement = ReadCached(primary);
            // When both copies hold the same text, it is verified only once.
            var secondaryStatement = primary == secondary ? primaryStatement : ReadCached(secondary);

            // The primary copy wins ties and wins whenever the secondary copy fails to verify. For
            // example, a primary that started on the 3rd and a secondary that started on the 1st
            // select the secondary.
            var primaryBetter =
                primaryStatement is not null &&
                (secondaryStatement is null || primaryStatement.StartedUtc <= secondaryStatement.StartedUtc);

            var chosen = primaryBetter ? primaryStatement : secondaryStatement;
            if (chosen is null)
            {
                return null;
            }

            // Repair whichever copy disagrees with the one in use.
            var chosenToken = primaryBetter ? primary! : secondary!;
            // The primary copy is rewritten through WriteState, which ignores failures.
            if (primary != chosenToken)
            {
                WriteState(StorageKey, chosenToken);
            }

            // A failed mirror write is not caught here. It reaches the catch below, which returns
            // null.
            if (secondary != chosenToken)
            {
                ProtectedStorage.WriteMirror(StorageKey, chosenToken);
            }

            return chosen;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the trial statement once it has been checked against the embedded keys and this
    /// machine, unless one already stored reports a start no later than it. Returns false when
    /// the statement does not verify or does not echo the expected nonce.
    /// </summary>
    /// <param name="expectedNonce">
    /// The randomness this machine sent with its request, or null when there is no request to
    /// compare against; a statement that echoes a different nonce is rejected.
    /// </param>
    public static bool Store(string token, string? expectedNonce = null)
    {
        try
        {
            // Read receives the raw token, and the stored copy is the trimmed token.
            var statement = Read(token, Machine());
            if (statement is null)
            {
                return false;
            }

            // A null expectedNonce skips this check. When a nonce is expected, a statement without
            // one fails the ordinal comparison.
            if (expectedNonce is not null &&
                !string.Equals(statement.Nonce, expectedNonce, StringComparison.Ordinal))
            {
                return false;
            }

            // Stored also rewrites any copy that disagrees, before the comparison is made.
            var existing = Stored();
            // The call reports success without writing when a start no later than this one is
            // already held. For example, a stored start of the 1st keeps its place when the new
            // token starts on the 5th.
            if (existing is not null && existing.StartedUtc <= statement.StartedUtc)
            {
                return true;
            }

            ProtectedStorage.WriteBoth(StorageKey, token.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes a stored trial statement from both copies.</summary>
    public static void Forget()
    {
        ProtectedStorage.Delete(StorageKey);
        ProtectedStorage.DeleteMirror(StorageKey);
    }

    /// <summary>
    /// Gate makes the cached token and its statement change together, so a reader never sees one
    /// token paired with another token's result.
    /// </summary>
    private static readonly object Gate = new();
    private static string? cachedToken;
    private static TrialStatement? cachedStatement;
    private static HardwareComponents? cachedMachine;

    /// <summary>
    /// This machine's components, collected once with <see cref="HardwareFingerprint.Collect"/>
    /// and reused for every statement read.
    /// </summary>
    internal static HardwareComponents Machine() => cachedMachine ??= HardwareFingerprint.Collect();

    /// <summary>
    /// Reads and verifies a statement, reusing the last answer for the same text.
    /// </summary>
    private static TrialStatement? ReadCached(string token)
    {
        // Empty text is answered without touching the cache.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        lock (Gate)
        {
            if (token == cachedToken)
            {
                return cachedStatement;
            }
        }

        // Verification runs outside the lock, so readers do not wait on it. Two threads may both
        // verify the same text, and either one stores the same result.
        var statement = Read(token, Machine());
        lock (Gate)
        {
            cachedToken = token;
            cachedStatement = statement;
        }

        return statement;
    }

    /// <summary>
    /// Only Stored uses this, to repair the primary copy; the mirror is written directly there.
    /// </summary>
    private static void WriteState(string key, string value)
    {
        try
        {
            ProtectedStorage.Write(key, value);
        }
        catch
        {
            // Rewriting the stored copy is a repair; being unable to leaves both copies as found
            // and the statement in hand is still the better of them.
        }
    }
}

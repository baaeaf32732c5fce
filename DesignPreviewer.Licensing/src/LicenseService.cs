/*
 * Decides the product's licensing state. It reads a protected token, checks it against this
 * machine's fingerprint and clock, and falls back to a 15-day trial clock when no token applies.
 * Pasting, online activation and server updates all run the token through LicenseValidator before
 * anything is written. Each stored token's issue time is then handed to TimeGuard. A move list of
 * serial/ticks lines, kept in two protected copies, blocks reuse of a removed token: any token
 * issued at or before its serial's move time is refused. Only a fresh online activation clears
 * that serial's record.
 */
using SellaLio.Licensing.Interop;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The single entry point the rest of the app uses for "is this product licensed?".
/// Coordinates the three pieces: fingerprint -> token check -> trial fallback.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Storage key for the single held token; every read, write and delete of the licence goes
    /// through this one key.
    /// </summary>
    private static readonly string TokenStorageKey = SellaLio.Licensing.Interop.Crypt0x3.bm.ac();

    /// <summary>
    /// Serials removed or moved away from this machine, one line per serial with the time it
    /// left. A token for such a serial issued at or before that time is refused.
    /// </summary>
    private static readonly string KnownLicencesStorageKey = SellaLio.Licensing.Interop.Crypt0x3.bm.aD();
    private const string TamperIndicatorStorageKey = "ShellStateT";
    private const string ActivationAttemptStorageKey = "ShellStateR";
    /// <summary>
    /// RecordMove keeps at most this many serials and drops the oldest first: with 20 already
    /// stored, recording a 21st discards the earliest line.
    /// </summary>
    private const int MovedLicenceMemoryLimit = 20;

    private readonly TrialManager _trial = new();

    /// <summary>
    /// True while a signed licence token is held on this machine — regardless of the
    /// binding verdict (wrong machine, expired, malformed all count as "present but not
    /// applying").
    /// </summary>
    public bool HasLicenceOnRecord => !string.IsNullOrWhiteSpace(ProtectedStorage.Read(TokenStorageKey));

    public LicenseStatus GetStatus() => GetStatus(DateTimeOffset.UtcNow);

    /// <summary>
    /// Overload taking "now" explicitly so the trial clock is deterministically testable.
    /// Everything time-sensitive (trial maths, clock-tamper detection) is driven by this,
    /// not by <see cref="DateTimeOffset.UtcNow"/>, which tests cannot control.
    /// </summary>
    public LicenseStatus GetStatus(DateTimeOffset nowUtc)
    {
        var token = ProtectedStorage.Read(TokenStorageKey);

        // A missing or blank token skips straight to the trial path, so TimeGuard is only fed from
        // here while a token is held.
        if (!string.IsNullOrWhiteSpace(token))
        {
            TimeGuard.Observe(nowUtc);
            var result = LicenseValidator.Check(
                token,
                HardwareFingerprint.Collect(),
                TimeGuard.EffectiveNow(nowUtc));

            // The "is ... or ..." pattern binds before &&, so the token counts only when it is
            // Valid or Expired and its serial is not tombstoned. WrongMachine, Malformed,
            // SignatureInvalid and tombstoned tokens all fall through to the trial. Expired maps
            // to SubscriptionEnded rather than to the trial.
            if (result.Verdict is LicenseVerdict.Valid or LicenseVerdict.Expired
                && !ContainsMoveTombstone(result.Payload!))
            {
                // Payload is non-null here because Check attaches the decoded payload to both
                // Valid and Expired results.
                var payload = result.Payload!;
                return new LicenseStatus
                {
                    State = result.IsValid ? LicenseState.Activated : LicenseState.SubscriptionEnded,
                    CustomerName = payload.CustomerName,
                    Serial = payload.Serial,
                    Type = payload.Type,
                    ActivatedUtc = payload.IssuedUtc,
                    ExpiresUtc = payload.ExpiresUtc,
                    Binding = payload.Binding,
                };
            }
        }

        // The trial uses a 15-day window and stays TrialActive while any time at all remains, so
        // half a day left still reports TrialActive.
        var trialState = _trial.Touch(nowUtc);
        var trialTimeRemaining = trialState.TimeRemaining(nowUtc, 15);

        return new LicenseStatus
        {
            State = trialTimeRemaining > TimeSpan.Zero ? LicenseState.TrialActive : LicenseState.TrialExpired,
            TrialDaysRemaining = trialState.DaysRemaining(nowUtc, 15),
            TrialTimeRemaining = trialTimeRemaining,
        };
    }

    /// <summary>
    /// Validates a pasted/typed token and, if it is valid for this machine and its serial
    /// has not been moved away since it was issued, stores it.
    /// </summary>
    public bool StoreToken(string token, DateTimeOffset nowUtc)
    {
        // Unlike GetStatus, pasting requires a Valid verdict: an expired token is refused and
        // nothing is stored.
        var result = LicenseValidator.Check(
            token,
            HardwareFingerprint.Collect(),
            TimeGuard.EffectiveNow(nowUtc));
        if (!result.IsValid) return false;

        // Re-pasting the same token after RemoveLicence fails here because its issue time is at or
        // before the recorded move. A token issued later than the move passes.
        if (ContainsMoveTombstone(result.Payload!))
            return false;

        ProtectedStorage.Write(TokenStorageKey, token);
        // The issue time reaches TimeGuard only once the token is stored; a refused token leaves
        // TimeGuard untouched.
        TimeGuard.Observe(result.Payload!.IssuedUtc);
        return true;
    }

    /// <summary>
    /// Stores a licence returned by a successful online activation.
    /// </summary>
    public bool StoreActivatedToken(string token, DateTimeOffset nowUtc)
    {
        var result = LicenseValidator.Check(
            token,
            HardwareFingerprint.Collect(),
            TimeGuard.EffectiveNow(nowUtc));
        if (!result.IsValid) return false;

        // A fresh activation supersedes any move record (the server permits
        // re-activating a token it had moved away).
        ForgetMove(result.Payload!.Serial);
        ProtectedStorage.Write(TokenStorageKey, token);
        TimeGuard.Observe(result.Payload.IssuedUtc);
        return true;
    }

    /// <summary>
    /// Removes the local licence. Its serial is recorded as moved first, so the same
    /// token cannot simply be stored again afterwards.
    /// </summary>
    public void RemoveLicence()
    {
        // Recording the move is best-effort: any exception inside is swallowed so ClearToken below
        // always runs.
        try
        {
            var token = ProtectedStorage.Read(TokenStorageKey);
            // Inspect rather than Check, so an expired or wrong-machine token still yields its
            // serial and is recorded. A malformed or unsigned token yields no payload and records
            // nothing.
            var payload = token is null
                ? null
                : LicenseValidator.Inspect(token, HardwareFingerprint.Collect()).Payload;
            if (payload is not null && !string.IsNullOrWhiteSpace(payload.Serial))
            {
                var nowUtc = TimeGuard.EffectiveNow(DateTimeOffset.UtcNow);
                // The move time is never earlier than the issue time, so the tombstone test
                // catches this exact token even when the clock reads early. For example, a token
                // issued at 10:00 and removed with an effective clock of 09:00 is recorded at
                // 10:00.
                RecordMove(payload.Serial, payload.IssuedUtc > nowUtc ? payload.IssuedUtc : nowUtc);
            }
        }
        catch
        {
        }

        ClearToken();
    }

    /// <summary>
    /// True when the payload's serial was moved away from this machine at or after the
    /// time the token was issued.
    /// </summary>
    private static bool ContainsMoveTombstone(LicenseTokenPayload payload)
    {
        // Serials compare case-insensitively and times compare as UTC ticks; a token issued at
        // exactly the move tick is refused too.
        foreach (var (serial, movedTicks) in ReadMoves())
        {
            if (string.Equals(serial, payload.Serial, StringComparison.OrdinalIgnoreCase)
                && payload.IssuedUtc.UtcTicks <= movedTicks)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Records the serial as moved at <paramref name="at"/>, replacing any earlier record for it
    /// and keeping only the most recent entries.
    /// </summary>
    private static void RecordMove(string serial, DateTimeOffset at)
    {
        // The serial's old entry is removed and the new one appended, so it sits last and survives
        // the TakeLast trim.
        var moves = ReadMoves()
            .Where(entry => !string.Equals(entry.Serial, serial, StringComparison.OrdinalIgnoreCase))
            .ToList();
        moves.Add((serial.Trim(), at.UtcTicks));
        WriteMoves(moves.TakeLast(MovedLicenceMemoryLimit));
    }

    private static void ForgetMove(string serial)
    {
        // Both copies are rewritten only when the serial is actually present.
        var moves = ReadMoves();
        if (!moves.Any(entry => string.Equals(entry.Serial, serial, StringComparison.OrdinalIgnoreCase)))
            return;

        WriteMoves(moves.Where(entry => !string.Equals(entry.Serial, serial, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Reads the move records from both protected copies; for a serial present in both,
    /// the newest timestamp wins.
    /// </summary>
    private static List<(string Serial, long Ticks)> ReadMoves()
    {
        // The case-insensitive dictionary merges entries whose serials differ only in letter case.
        var moves = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Both the primary and mirror copies are read, so a record survives when one copy alone is
        // deleted or replaced; the later timestamp wins.
        foreach (var content in new[]
                 {
                     ProtectedStorage.Read(KnownLicencesStorageKey),
                     ProtectedStorage.ReadMirror(KnownLicencesStorageKey),
                 })
        {
            if (string.IsNullOrEmpty(content)) continue;

            foreach (var line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Splitting at the last '|' keeps a serial that itself contains '|' intact. Lines
                // with no separator, a leading separator, or a tail that is not a long are
                // skipped. "ABC|42" yields serial "ABC" with 42 ticks.
                var separator = line.LastIndexOf('|');
                if (separator <= 0) continue;
                if (!long.TryParse(line[(separator + 1)..], out var ticks)) continue;

                var serial = line[..separator];
                if (!moves.TryGetValue(serial, out var existing) || ticks > existing)
                    moves[serial] = ticks;
            }
        }

        return moves.Select(entry => (entry.Key, entry.Value)).ToList();
    }

    /// <summary>
    /// WriteBoth updates the primary and mirror together, so ReadMoves finds the same list in each.
    /// </summary>
    private static void WriteMoves(IEnumerable<(string Serial, long Ticks)> entries) =>
        ProtectedStorage.WriteBoth(
            KnownLicencesStorageKey,
            string.Join('\n', entries.Select(entry =>
                $"{entry.Serial}{SellaLio.Licensing.Interop.Crypt0x3.bm.BU()}{entry.Ticks}")));

    /// <summary>
    /// Applies a token returned by the server's verify endpoint. The token must pass the
    /// signature and machine checks, echo the nonce this device sent, and — when a licence is
    /// already stored — carry the same serial as that licence.
    /// </summary>
    /// <param name="expectedNonce">
    /// The nonce this device generated for the request; the token's nonce must equal it exactly.
    /// </param>
    public bool ApplyServerToken(string token, string? expectedNonce)
    {
        // Inspect skips expiry, so a server token for an ended subscription can still be stored
        // and later report SubscriptionEnded.
        var result = LicenseValidator.Inspect(token, HardwareFingerprint.Collect());
        if (!result.IsValid) return false;

        var payload = result.Payload!;
        // Ordinal exact match; a null expectedNonce matches only a token that carries no nonce.
        if (!string.Equals(payload.Nonce, expectedNonce, StringComparison.Ordinal))
            return false;

        var storedToken = ProtectedStorage.Read(TokenStorageKey);
        var stored = storedToken is null
            ? null
            : LicenseValidator.Inspect(storedToken, HardwareFingerprint.Collect()).Payload;
        // If the stored token cannot be inspected, stored is null and any serial is accepted.
        if (stored is not null
            && !string.Equals(stored.Serial, payload.Serial, StringComparison.OrdinalIgnoreCase))
            return false;

        ProtectedStorage.Write(TokenStorageKey, token);
        // The server token's issue time goes to TimeGuard.Correct, where the local storage paths
        // call Observe instead.
        TimeGuard.Correct(payload.IssuedUtc);
        return true;
    }

    /// <summary>Deletes the stored token, returning the product to the trial window.</summary>
    public static void ClearToken()
    {
        // Only the token is deleted; move records and trial state stay as they are.
        ProtectedStorage.Delete(TokenStorageKey);
    }
}

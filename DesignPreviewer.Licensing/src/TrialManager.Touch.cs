using System.Globalization;

namespace DesignPreviewer.Licensing;

/// <summary>
/// Anchors the 15-day trial window in protected storage, keeping a primary
/// and a mirror copy of the trial start, the highest observed time, and a
/// tamper marker. The mirror copy allows recovery when the primary copy is
/// missing or unreadable.
/// </summary>
public sealed partial class TrialManager
{
    /// <summary>
    /// Grace window for a backward clock step. A clock set more than 6 hours
    /// behind the highest observed time (or the trial start) triggers tamper
    /// lock-out. Smaller backward drifts are accepted without complaint.
    /// </summary>
    private static readonly TimeSpan ClockSkewGrace = TimeSpan.FromHours(6);

    private const string ShellAnchorA = "ShellStateA";
    private const string ShellAnchorB = "ShellStateB";
    private const string ShellTamperOverlay = "ShellStateC";

    /// <summary>
    /// Persists the trial state, reading it back as a full <see cref="TrialState"/>.
    /// </summary>
    public TrialState Touch(DateTimeOffset nowUtc)
    {
        var primaryStartRaw = ProtectedStorage.Read(ShellAnchorA);
        var persistedStart = ParseStored(primaryStartRaw);
        var mirrorStart = ParseStored(ProtectedStorage.ReadMirror(ShellAnchorA));
        // The earlier start wins, so a copy that was rewritten to a later date cannot extend the
        // trial.
        var effectiveStart = ReconcileStart(persistedStart, mirrorStart);
        // This reads the primary copy of the last-seen time, not a trial start. It is paired with
        // the mirror copy read on the next line.
        var seenStart = ReconcileStart(ShellAnchorB);
        var persistedLastSeenRaw = ProtectedStorage.ReadMirror(ShellAnchorB);
        var persistedLastSeen = ParseStored(persistedLastSeenRaw);
        // The later of the two copies wins, so a rolled-back primary cannot lower the high-water
        // mark while the mirror still holds it.
        var effectiveLastSeen = ReconcileLastSeen(seenStart, persistedLastSeen);
        var primaryTamperActive = ProtectedStorage.Read(ShellTamperOverlay) is not null;
        var mirrorTamperActive = ProtectedStorage.ReadMirror(ShellTamperOverlay) is not null;
        // A marker in either copy is enough. Deleting one copy does not clear the lock-out,
        // because the other copy rewrites it below.
        var anchorClockTampered = primaryTamperActive || mirrorTamperActive;

        var diag = DiagnosticLog;
        if (diag is not null)
            diag($"[TrialManager] Touch(now={nowUtc:o}) primaryBlob={primaryStartRaw ?? "<none>"} mirrorStart={(mirrorStart.HasValue ? mirrorStart.Value.ToString("o") : "<unset>")} effectiveStart={(effectiveStart.HasValue ? effectiveStart.Value.ToString("o") : "<unset>")} tamperLatched={anchorClockTampered}");

        // With no readable start in either copy, this run counts as the first one and the trial
        // begins now.
        if (effectiveStart is null)
        {
            effectiveStart = nowUtc;
            DiagnosticLog?.Invoke($"[TrialManager] adopted effectiveStart={nowUtc:o}");
        }

        // Each copy is rewritten only where it differs, which also repairs a copy that was missing
        // or unparsable.
        if (effectiveStart != persistedStart)
            WriteOrPersistStart(ShellAnchorA, effectiveStart.Value);
        if (effectiveStart != mirrorStart)
            ProtectedStorage.WriteMirror(ShellAnchorA, FormatStart(effectiveStart.Value));

        // High-water-mark tamper detection: the current time may not fall
        // more than the grace window behind the highest observed time or
        // the trial start.
        if (!anchorClockTampered)
        {
            // The comparison is strict. For example, with last seen at 12:00, a clock reading
            // 06:00 is accepted and 05:59 latches tamper.
            if (effectiveLastSeen is not null && nowUtc + ClockSkewGrace < effectiveLastSeen)
            {
                anchorClockTampered = true;
            }
            else if (effectiveStart is not null &&
                     nowUtc + ClockSkewGrace < effectiveStart.Value)
            {
                anchorClockTampered = true;
            }
        }

        // The marker is written only to a copy that lacks it, so both copies end up holding it.
        if (anchorClockTampered && !primaryTamperActive)
        {
            // Latch the tamper marker so later runs stay locked.
            ProtectedStorage.Write(ShellTamperOverlay, "1");
        }
        if (anchorClockTampered && !mirrorTamperActive)
        {
            ProtectedStorage.WriteMirror(ShellTamperOverlay, "1");
        }

        // Advance the highest observed time in both copies when the clock
        // moved forward; otherwise bring the mirror in line with the
        // reconciled high-water mark.
        if (effectiveLastSeen is null || nowUtc > effectiveLastSeen)
        {
            WriteOrPersistStart(ShellAnchorB, nowUtc);
            ProtectedStorage.WriteMirror(ShellAnchorB, FormatStart(nowUtc));
        }
        else if (effectiveLastSeen != persistedLastSeen)
        {
            // Only the mirror is written here. A primary that lags is still out-read by the mirror
            // on the next run.
            ProtectedStorage.WriteMirror(ShellAnchorB, FormatStart(effectiveLastSeen.Value));
        }

        // The start is non-null by this point, because a missing start was set to now above.
        return new TrialState
        {
            StartedUtc = effectiveStart!.Value,
            LastSeenUtc = effectiveLastSeen ?? nowUtc,
            ClockTampered = anchorClockTampered,
            MeasuredToUtc = effectiveLastSeen,
        };
    }

    /// <summary>
    /// Surviving of two trial-start timestamps: the earlier of the inputs,
    /// or whichever one is present.
    /// </summary>
    private static DateTimeOffset? ReconcileStart(DateTimeOffset? primary, DateTimeOffset? mirror)
    {
        if (primary is null) return mirror;
        if (mirror is null) return primary;
        return primary.Value < mirror.Value ? primary : mirror;
    }

    /// <summary>
    /// Surviving of two last-seen observations: the later of the inputs
    /// (the high-water mark), or whichever one is present.
    /// </summary>
    private static DateTimeOffset? ReconcileLastSeen(DateTimeOffset? primary, DateTimeOffset? mirror)
    {
        if (primary is null) return mirror;
        if (mirror is null) return primary;
        return primary.Value > mirror.Value ? primary : mirror;
    }

    private static string FormatStart(DateTimeOffset value) =>
        value.ToString("O", CultureInfo.InvariantCulture); // round-trip ISO 8601

    private static DateTimeOffset? ReconcileStart(string name) => ParseStored(ProtectedStorage.Read(name));

    /// <summary>
    /// Unreadable text is treated the same as a missing value, so the other copy or the current
    /// time takes over.
    /// </summary>
    private static DateTimeOffset? ParseStored(string? raw)
    {
        if (raw is null) return null;
        // A value stored without an offset is read as UTC, and every result is normalized to UTC
        // before comparison.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static void WriteOrPersistStart(string name, DateTimeOffset value) =>
        ProtectedStorage.Write(name, value.ToString("O", CultureInfo.InvariantCulture));
}

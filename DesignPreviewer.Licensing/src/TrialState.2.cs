namespace DesignPreviewer.Licensing;

/// <summary>
/// Persisted trial metadata. All values are normalized to UTC.
/// </summary>
public sealed class TrialState
{
    /// <summary>When the trial window opened (first run of this installation).</summary>
    public required DateTimeOffset StartedUtc { get; init; }

    /// <summary>Latest time the app was seen running. Used to detect clock
    /// tampering.</summary>
    public required DateTimeOffset LastSeenUtc { get; init; }

    /// <summary>True when the OS clock has moved backwards since the persisted
    /// state. When this is set <see cref="DaysRemaining"/> returns 0.</summary>
    public required bool ClockTampered { get; init; }

    /// <summary>Whole days left in the configured trial window. Never
    /// negative; 0 after tamper detection.</summary>
    public int DaysRemaining(DateTimeOffset nowUtc, int trialDays)
    {
        // A tampered state reports no days left, whatever the timestamps say.
        if (ClockTampered) return 0;
        // The cast truncates toward zero, so a partly used day is not counted. For example, 2.9
        // days used with 15 trial days leaves 13.
        int consumed = (int)(nowUtc - StartedUtc).TotalDays;
        return Math.Max(0, trialDays - consumed);
    }

    /// <summary>Precise <see cref="TimeSpan"/> remaining on the trial. Returns
    /// <see cref="TimeSpan.Zero"/> after tamper detection and once the trial
    /// window has elapsed.</summary>
    public TimeSpan TimeRemaining(DateTimeOffset nowUtc, int trialDays)
    {
        if (ClockTampered) return TimeSpan.Zero;
        var expiresUtc = StartedUtc.AddDays(trialDays);
        var remaining = expiresUtc - nowUtc;
        // Clamped so an expired trial gives zero rather than a negative span.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}

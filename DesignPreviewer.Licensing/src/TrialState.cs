/*
 * Works out the time left in a trial from its recorded start, never counting against an earlier
 * time than MeasuredToUtc. Tampering or a missing record both yield zero.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// The state of a trial, computed at a point in time but never relying on it entirely.
/// </summary>
public sealed class TrialState
{
    /// <summary>The time the trial began, in Coordinated Universal Time.</summary>
    public required DateTimeOffset StartedUtc { get; init; }

    /// <summary>The latest time seen on record.</summary>
    public required DateTimeOffset LastSeenUtc { get; init; }

    /// <summary>
    /// Whether the clock was seen to be set back, which cancels the trial.
    /// </summary>
    public required bool ClockTampered { get; init; }

    /// <summary>Whether a start time has been recorded at all; false before the trial has first run.</summary>
    public bool Recorded { get; init; } = true;

    /// <summary>
    /// The latest time measured on this machine, if known; the remaining time is never measured
    /// against a time earlier than this.
    /// </summary>
    public DateTimeOffset? MeasuredToUtc { get; init; }

    /// <summary>
    /// How many whole days of the trial remain. Zero if the trial is over, if tampering was
    /// detected, or if it has not been recorded at all.
    /// </summary>
    public int DaysRemaining(DateTimeOffset nowUtc, int trialDays)
    {
        // Tampering or a missing record returns zero before any date arithmetic is done.
        if (ClockTampered || !Recorded)
        {
            return 0;
        }

        nowUtc = MeasuredAgainst(nowUtc);
        // The cast truncates toward zero. A start on the 1st at 00:00 and now on the 3rd at 18:00
        // give 2.75, which becomes 2 days used, so 13 of 15 remain.
        var days = (int)(nowUtc - StartedUtc).TotalDays;
        return Math.Max(0, trialDays - days);
    }

    /// <summary>The remaining trial time, as a span.</summary>
    public TimeSpan TimeRemaining(DateTimeOffset nowUtc, int trialDays)
    {
        if (ClockTampered || !Recorded)
        {
            return TimeSpan.Zero;
        }

        // For example, a start on the 1st at 00:00 with 15 days ends on the 16th at 00:00.
        // Measured from the 15th at 18:00, six hours remain.
        var remaining = StartedUtc.AddDays(trialDays) - MeasuredAgainst(nowUtc);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// The later of the time given and <see cref="MeasuredToUtc"/>, so that turning the clock
    /// back gives no time back.
    /// </summary>
    private DateTimeOffset MeasuredAgainst(DateTimeOffset nowUtc)
    {
        // If MeasuredToUtc is the 10th and the clock reads the 8th, the 10th is used, so turning
        // the clock back leaves the remaining time unchanged.
        var observation = MeasuredToUtc is { } measured && measured > nowUtc ? measured : nowUtc;
        return observation;
    }
}

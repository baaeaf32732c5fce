/*
 * Decides which licence card is due today from the licence status, the period it belongs to and
 * the saved reminder state, and returns new states once a card has been shown. A period is the
 * recorded trial start for the trial states, and the serial and expiry for an ended licence, so a
 * new trial or a renewal starts a new one. At most one card a day, and each notice once a period.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// Times the trial and subscription cards shown by the unattended daily run.
/// </summary>
public static class LicenseReminder
{
    /// <summary>The trial-ending card is due from this much time left.</summary>
    private static readonly TimeSpan EndingWithin = TimeSpan.FromDays(3);

    /// <summary>
    /// The period a card belongs to: the recorded trial start while trialling, and for an ended
    /// licence its serial and expiry ticks, built as MaintenanceRunner builds its licence period.
    /// </summary>
    public static string PeriodOf(LicenseStatus status, string? trialStart) => status.State switch
    {
        LicenseState.SubscriptionEnded => $"licence:{status.Serial}:{status.ExpiresUtc?.UtcTicks}",
        _ => trialStart ?? string.Empty,
    };

    /// <summary>
    /// The card due today, or None: nothing once a card was shown today, no notice twice in one
    /// period, and no trial card while a licence is on record.
    /// </summary>
    public static LicenseNotice Due(
        LicenseReminderState state,
        LicenseStatus status,
        string period,
        DateOnly today,
        bool hasLicenceOnRecord)
    {
        if (state.ShownOn == today)
            return LicenseNotice.None;

        var notice = status.State switch
        {
            LicenseState.SubscriptionEnded => LicenseNotice.LicenseEnded,
            _ when hasLicenceOnRecord => LicenseNotice.None,
            LicenseState.TrialExpired => LicenseNotice.TrialExpired,
            LicenseState.TrialActive when status.TrialTimeRemaining < TimeSpan.FromDays(1) => LicenseNotice.TrialLastDay,
            LicenseState.TrialActive when status.TrialTimeRemaining <= EndingWithin => LicenseNotice.TrialEnding,
            _ => LicenseNotice.None,
        };

        // The same notice for the same period has been shown already, on an earlier day.
        return notice == state.Notice && period == state.Period ? LicenseNotice.None : notice;
    }

    /// <summary>Records that the notice was shown today for the period.</summary>
    public static LicenseReminderState AfterShown(
        LicenseReminderState state, LicenseNotice notice, string period, DateOnly today)
        => state with { ShownOn = today, Notice = notice, Period = period };

    /// <summary>
    /// The trial's time left in words, counted down in whole days, then whole hours: "3 days",
    /// "1 day", "5 hours", "less than an hour".
    /// </summary>
    public static string TimeLeftText(LicenseStatus status)
    {
        var left = status.TrialTimeRemaining;
        if (left.TotalDays >= 1)
            return Plural((int)left.TotalDays, "day");
        return left.TotalHours >= 1 ? Plural((int)left.TotalHours, "hour") : "less than an hour";
    }

    private static string Plural(int count, string unit) => count == 1 ? $"1 {unit}" : $"{count} {unit}s";
}

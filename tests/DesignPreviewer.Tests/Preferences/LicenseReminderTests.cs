/*
 * These tests pick which licence notice is due from the licence status, the period string, today's
 * date and whether a licence is on record. The tests feed state back through AfterShown, and
 * through Serialise and Parse, to show that each notice is shown once per period and at most once
 * a day. TimeLeftText turns the trial's remaining time into words.
 */
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Tests;

public class LicenseReminderTests
{
    private static readonly DateOnly Today = new(2025, 3, 10);

    /// <summary>
    /// Any daysLeft of zero or less makes the trial expired, so the 0 row below exercises
    /// TrialExpired.
    /// </summary>
    private static LicenseStatus Trial(double daysLeft) => new()
    {
        State = daysLeft > 0 ? LicenseState.TrialActive : LicenseState.TrialExpired,
        TrialTimeRemaining = TimeSpan.FromDays(daysLeft),
    };

    private static LicenseStatus Ended(int year) => new()
    {
        State = LicenseState.SubscriptionEnded,
        Serial = "S-1",
        ExpiresUtc = new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero),
    };

    /// <summary>
    /// Rows: 4 days left shows nothing, 3 shows TrialEnding, half a day shows TrialLastDay and 0
    /// shows TrialExpired. An expired trial with a licence on record shows nothing.
    /// </summary>
    [Theory]
    [InlineData(4, false, LicenseNotice.None)]
    [InlineData(3, false, LicenseNotice.TrialEnding)]
    [InlineData(0.5, false, LicenseNotice.TrialLastDay)]
    [InlineData(0, false, LicenseNotice.TrialExpired)]
    [InlineData(0, true, LicenseNotice.None)]
    public void Due_PicksTheTrialCard(double daysLeft, bool licenceOnRecord, LicenseNotice expected) =>
        Assert.Equal(expected, LicenseReminder.Due(LicenseReminderState.Empty, Trial(daysLeft), "start", Today, licenceOnRecord));

    [Fact]
    public void Due_EachNoticeOncePerTrialPeriod()
    {
        // TrialEnding is recorded as shown under the period "start".
        var shown = LicenseReminder.AfterShown(LicenseReminderState.Empty, LicenseNotice.TrialEnding, "start", Today);
        var tomorrow = Today.AddDays(1);

        Assert.Equal(LicenseNotice.None, LicenseReminder.Due(shown, Trial(2), "start", tomorrow, false));
        // A different notice in the same period is still due even though TrialEnding was shown.
        Assert.Equal(LicenseNotice.TrialLastDay, LicenseReminder.Due(shown, Trial(0.5), "start", tomorrow, false));
        // A new period string makes TrialEnding due again.
        Assert.Equal(LicenseNotice.TrialEnding, LicenseReminder.Due(shown, Trial(2), "new start", tomorrow, false));
    }

    [Fact]
    public void Due_LicenceEndedOncePerPeriod_NotTwiceADay_AgainAfterRenewal()
    {
        var period = LicenseReminder.PeriodOf(Ended(2025), "start");
        Assert.Equal(LicenseNotice.LicenseEnded, LicenseReminder.Due(LicenseReminderState.Empty, Ended(2025), period, Today, true));

        // The record goes through its saved form, as the daily run keeps it.
        var shown = LicenseReminderState.Parse(LicenseReminder.AfterShown(LicenseReminderState.Empty, LicenseNotice.LicenseEnded, period, Today).Serialise());
        Assert.Equal(LicenseNotice.None, LicenseReminder.Due(shown, Ended(2025), period, Today.AddDays(1), true));

        var renewed = LicenseReminder.PeriodOf(Ended(2026), "start");
        // After renewal the period changes, but on the same day as the last showing nothing is
        // due; the next day LicenseEnded returns.
        Assert.Equal(LicenseNotice.None, LicenseReminder.Due(shown, Ended(2026), renewed, Today, true));
        Assert.Equal(LicenseNotice.LicenseEnded, LicenseReminder.Due(shown, Ended(2026), renewed, Today.AddDays(1), true));
    }

    /// <summary>
    /// Rows: whole days round down, one day is singular, 0.25 days gives 6 hours, and 0.02 days
    /// (about 29 minutes) gives less than an hour.
    /// </summary>
    [Theory]
    [InlineData(3.5, "3 days")]
    [InlineData(1.9, "1 day")]
    [InlineData(0.25, "6 hours")]
    [InlineData(0.02, "less than an hour")]
    public void TimeLeftText_CountsDownInWords(double daysLeft, string expected) =>
        Assert.Equal(expected, LicenseReminder.TimeLeftText(Trial(daysLeft)));
}

/*
 * Runs the unattended daily pass: it holds a session-wide mutex, reads the stored update reminder
 * record, and gives the licence card the first chance to open a window. Only if that shows nothing
 * does it let UpdateReminder decide whether to ask the server. A check that reaches the server
 * records a day of trial use, then saves an updated reminder record, and shows the notice when an
 * update exists. Timing records live in ProtectedStorage under three value names. Every path,
 * including exceptions, returns 0.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// <summary>Asks the site whether a newer build exists and, at most once a day, says so. The user may never press the button at all, so the background notice runs
/// from here rather than from the interface.</summary>
internal static class UpdateCheckRunner
{
    /// <summary>The switch this copy is started with, so the question is answered without showing Preferences.</summary>
    public const string Arg = "--update-check";

    /// <summary>Where the once-a-day timing of the update notice is kept.</summary>
    private const string StateValueName = "ShellStateN";

    /// <summary>Where the once-a-day licence card is timed.</summary>
    private const string LicenceStateValueName = "ShellStateP";

    /// <summary>Where the start of the trial is kept.</summary>
    private const string TrialStartValueName = "ShellStateA";

    /// <remarks>Failure to reach the site is never reported as an answer: the record is only written when there is something true to remember.</remarks>
    public static int Run()
    {
        try
        {
            // A second copy of this can be started while the first is still asking, and two of them answering at once would each write a record and each could open a
            // window. Only one is allowed to be in the middle of an answer, and a refused second copy is normal rather than a failure.
            using Mutex guard = new(initiallyOwned: true, @"Local\DesignPreviewerUpdateCheck", out bool owner);

            // The Local\ prefix scopes the mutex name to the current session. owner is false when
            // another copy already holds it.
            if (!owner)
            {
                return 0;
            }

            // Falls back to 0.0.0 when the assembly has no version.
            Version current = CurrentVersion;
            // now is a UTC instant used for interval timing, while today comes from the local
            // clock, so "once a day" follows the user's calendar day.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateOnly today = DateOnly.FromDateTime(DateTime.Now);

            UpdateReminderState state = UpdateReminderState.Parse(ProtectedStorage.Read(StateValueName));

            // The licence card first, so this copy does not open a second window in the same pass. Its own record decides whether it is given at all.
            if (state.NotifiedOn != today && LicenceCardGivenToday(today))
            {
                // Reached when LicenceCardGivenToday returns true, which also happens when its
                // record already shows a card for today. On a day the update notice was already
                // given, the && skips the licence check entirely.
                return 0;
            }

            if (!UpdateReminder.ShouldAskServer(state, current, now, today))
            {
                return 0;
            }

            // Run on the thread pool so no synchronisation context is captured while this thread waits for the answer.
            UpdateCheckResult result = Task.Run(() => UpdateChecker.CheckAsync(current)).GetAwaiter().GetResult();

            // Only a check that actually reached the server counts as a day of use for the trial.
            if (result.Outcome is UpdateCheckOutcome.UpdateAvailable or UpdateCheckOutcome.UpToDate)
            {
                // Runs before the outcome is acted on, so a day of use is recorded whether or not
                // a notice follows.
                RecordTrialWithServer();
            }

            switch (result.Outcome)
            {
                case UpdateCheckOutcome.UpdateAvailable:
                    // The answer is remembered whether or not the user acts on it, otherwise closing the notice would be a way to have it asked again today.
                    Save(UpdateReminder.AfterNotified(state, result.Update!.Version, now, today));

                    // UpdateChecker builds an UpdateAvailable result only through Available, which
                    // always carries an update.
                    NoticeWindow.ShowAndWait(result.Update!, current);
                    break;

                case UpdateCheckOutcome.UpToDate:
                    // Saves the record but opens no window.
                    Save(UpdateReminder.AfterUpToDate(state, now));
                    break;

                // Deliberately records nothing. A failure that was remembered would push the next real question out by the whole reminder interval, which is how an offline
                // morning turns into a missed week.
            }

            // The same exit code is returned on every path, so a caller cannot tell the outcomes
            // apart from it.
            return 0;
        }
        catch
        {
            // Nobody is watching an unattended check, so a failure has nothing to say to them.
            return 0;
        }
    }

    /// <summary>Gives the trial and subscription card its once-a-day chance from this unattended run. Returns whether a window was actually put up, so the caller does
    /// not open a second one in the same pass; a day on which nothing is due opens nothing.</summary>
    /// <remarks>When the local record says the trial has ended, the licence server is asked once before that card is shown, because expiry can be adjusted on the
    /// server.</remarks>
    private static bool LicenceCardGivenToday(DateOnly today)
    {
        try
        {
            LicenseReminderState state = LicenseReminderState.Parse(ProtectedStorage.Read(LicenceStateValueName));

            if (state.ShownOn == today)
            {
                // True here means a card was already shown today, and it still stops Run before
                // the update check.
                return true;
            }

            LicenseService service = new();
            LicenseStatus status = service.GetStatus();
            // The trial start value is read fresh on each call and passed alongside the status.
            string period = LicenseReminder.PeriodOf(status, ProtectedStorage.Read(TrialStartValueName));
            LicenseNotice notice = LicenseReminder.Due(state, status, period, today, service.HasLicenceOnRecord);

            if (notice is LicenseNotice.None)
            {
                // Nothing is due, so false lets Run go on to the update question.
                return false;
            }

            if (notice is LicenseNotice.TrialExpired)
            {
                using CancellationTokenSource limit = new(TimeSpan.FromSeconds(25));

                // Blocks this thread for at most 25 seconds while the sync runs on the thread
                // pool.
                LicenseSyncOutcome outcome = Task.Run(() => LicenseSync.RunAsync(service, null, limit.Token)).GetAwaiter().GetResult();

                // Status, period and notice are all recomputed, because the sync may have changed
                // what the service reports.
                status = service.GetStatus();
                period = LicenseReminder.PeriodOf(status, ProtectedStorage.Read(TrialStartValueName));
                notice = LicenseReminder.Due(state, status, period, today, service.HasLicenceOnRecord);

                if (notice is LicenseNotice.None)
                {
                    return false;
                }

                if (notice is LicenseNotice.TrialExpired && outcome == LicenseSyncOutcome.Unchanged)
                {
                    // A card that still reads as expired is held back only when the sync found an
                    // active licence, and false lets the update check proceed. With no licence
                    // held the sync answers NoLicence without a request, and the card is shown.
                    return false;
                }
            }

            // The record is written before the window opens, so closing it or a crash cannot
            // produce a second card on the same day.
            ProtectedStorage.Write(LicenceStateValueName, LicenseReminder.AfterShown(state, notice, period, today).Serialise());

            NoticeWindow.ShowAndWait(notice, status);

            return true;
        }
        catch
        {
        }

        // Any exception ends here as false, so licence trouble never blocks the update check.
        return false;
    }

    /// <summary>Reports today's use to the trial server when the licence service says that is needed.</summary>
    private static void RecordTrialWithServer()
    {
        try
        {
            LicenseService service = new();

            // When the service says no report is needed, nothing is sent and no time is spent
            // waiting.
            if (!TrialSync.IsNeeded(service))
            {
                return;
            }

            using CancellationTokenSource limit = new(TimeSpan.FromSeconds(25));

            // Waits at most 25 seconds. Any failure is swallowed so that trial reporting never
            // stops the update notice.
            Task.Run(() => TrialSync.RunAsync(service, null, limit.Token)).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>The build this copy is, which is what the published version is compared against. Read from the assembly rather than hard-coded, so a build cannot
    /// quietly stop agreeing with itself.</summary>
    private static Version CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// A failed write leaves the previous record in place and is not reported.
    /// </summary>
    private static void Save(UpdateReminderState state)
    {
        try
        {
            ProtectedStorage.Write(StateValueName, state.Serialise());
        }
        catch
        {
        }
    }
}

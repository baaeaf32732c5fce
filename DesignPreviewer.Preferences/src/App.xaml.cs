/*
 * Dispatches the process by command-line switch: the maintenance switch runs MaintenanceRunner
 * once and exits, the claim and release switches change the preview-pane choice and exit, and any
 * other start opens MainWindow. MaintenanceRunner gathers three separate reasons to clear
 * Explorer's thumbnail cache: an ended trial or licence period, a changed overlay fingerprint, and
 * a new HKLM update stamp. It clears at most once, then stores each fingerprint it acted on in
 * ProtectedStorage so the same reason does not fire again. Explorer is restarted if it is missing,
 * and licence sync follows however the clear went.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// <summary>
/// The preferences app and the sign-in maintenance task.
/// </summary>
public partial class App : Application
{
    // Runs once at sign-in: clears Explorer's thumbnail cache when any state feeding
    // Explorer's drawing has changed since the last sign-in. Trial and update stamps are
    // written only after a clear that really worked.
    private const string MaintenanceArg = "--maintenance";

    // Claims or releases the preview pane choice (see PreviewPaneChoice).
    private const string ClaimPreviewsArg = "--claim-previews";
    private const string ReleasePreviewsArg = "--release-previews";

    // Opens the preferences set up for an update.
    public const string UpdateNowArg = "--update-now";

    // Opens the preferences on the serial key page.
    public const string EnterSerialArg = "--enter-serial";

    /// <summary>
    /// Switches are checked in a fixed order, so maintenance wins over claim and release. Each
    /// one-shot mode returns before base.OnStartup, so no window is created for it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains(MaintenanceArg))
        {
            MaintenanceRunner.Run();
            Shutdown();
            return;
        }

        if (e.Args.Contains(ClaimPreviewsArg) || e.Args.Contains(ReleasePreviewsArg))
        {
            // A failed flag write is swallowed, so the machine record below is still attempted
            // after a claim.
            try
            {
                // Release is tested first, so passing both switches releases.
                if (e.Args.Contains(ReleasePreviewsArg)) PreviewPaneChoice.Release();
                else PreviewPaneChoice.Claim();
            }
            catch
            {
                // Unable to write the flag
            }

            // Claiming a preview pane leaves a record of this machine; releasing a claim
            // records nothing.
            if (!e.Args.Contains(ReleasePreviewsArg)) TrialManager.EnsureMachineRecord(DateTimeOffset.UtcNow);

            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Both flags are read independently, so they can be combined; other arguments are ignored.
        new MainWindow(e.Args.Contains(UpdateNowArg), e.Args.Contains(EnterSerialArg)).Show();
    }
}

/// <summary>
/// One-shot run at sign-in: clears Explorer's thumbnail cache only when a state that feeds
/// Explorer's drawing has changed since the last sign-in, then writes fresh stamps. The trial
/// and update stamps are written only after a clear that really worked, so a failed clear is
/// retried at the next sign-in.
/// </summary>
internal static class MaintenanceRunner
{
    // Diagnostics only, kept off by default. Switch it on by creating this file by hand:
    // %TEMP%\DesignPreviewer_debug.enabled. The log goes to %TEMP%\DesignPreviewer_debug.log.
    private static readonly bool LoggingEnabled = File.Exists(Path.Combine(Path.GetTempPath(), "DesignPreviewer_debug.enabled"));

    /// <summary>
    /// Each value holds the fingerprint last acted on, and a reason fires only while the current
    /// fingerprint differs from the stored one.
    /// </summary>
    private const string ClearedForValueName = "ShellStateM";   // trial-period fingerprint already cleared for
    private const string OverlayStateValueName = "ShellStateO";  // shell-overlay configuration fingerprint at the last clear
    private const string UpdateClearedValueName = "ShellStateU"; // HKLM update stamp already cleared for

    /// <summary>
    /// Exceptions from RunCore are logged and dropped, so the Explorer check and SyncLicence still
    /// run after a failed clear.
    /// </summary>
    public static void Run()
    {
        Log("Run: starting");
        try
        {
            // RunCore decides whether this clear runs at all; nothing is cleared when no reason is
            // pending.
            RunCore(() => ShellRestart.ResetThumbnailCache(AppContext.BaseDirectory));
        }
        catch (Exception ex)
        {
            Log($"Run: EXCEPTION {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Whatever else happened, Explorer's desktop, taskbar and icons must not be left
            // down.
            EnsureExplorerRunning();
        }

        SyncLicence();

        Log("Run: finished");
    }

    // Adopts a licence bought elsewhere without the user doing anything; runs at sign-in.
    private static void SyncLicence()
    {
        try
        {
            // The token limits the sync to 45 seconds, and any exception from the sync is logged
            // rather than rethrown.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // Task.Run starts the async work with no WPF synchronization context, so its
            // continuations do not wait on this thread while it blocks on the result.
            var outcome = Task.Run(() => LicenseSync.RunAsync(new LicenseService(), null, timeout.Token)).GetAwaiter().GetResult();
            Log($"SyncLicence: {outcome}");
        }
        catch (Exception ex)
        {
            Log($"SyncLicence: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // The body of Run with the cache clear passed in, so a test can drive it without
    // touching the thumbnail cache.
    internal static void RunCore(Func<ThumbnailCacheReset.Outcome> clearCache)
    {
        var expiredPeriod = TrialExpiredAndNotYetCleared(); // null while trialling, licensed, or already cleared for this period
        var overlayToRecord = OverlayStateChanged(out bool iconsChanged); // overlay rule changed since the last clear, or a first stamp ever
        var updatePending = UpdateNotYetCleared();           // a post-update stamp not yet acted on
        // Starts true because only the clear path can set it false. For example, if only the trial
        // has expired and the clear reports Cleared false, ShellStateM stays unwritten and the
        // same period triggers again at the next sign-in.
        bool cacheCleared = true;
        // One clear serves every pending reason at once.
        if (expiredPeriod != null || iconsChanged || updatePending != null)
        {
            Log($"RunCore: clearing thumbnail cache (trial={expiredPeriod != null}, icons={iconsChanged}, update={updatePending != null})");
            var outcome = clearCache();
            cacheCleared = outcome.Cleared;
            Log($"RunCore: Explorer stopped by {outcome.ExplorerStoppedBy}; cache files left {outcome.FilesLeft}; " +
                $"{(cacheCleared ? "cleared" : "NOT cleared, will try again at the next sign-in")}");
        }
        // The overlay fingerprint is written after this block whether or not the clear worked, so
        // an icon change triggers only one attempt.
        if (cacheCleared)
        {
            if (expiredPeriod != null) ProtectedStorage.Write(ClearedForValueName, expiredPeriod);
            if (updatePending != null) ProtectedStorage.Write(UpdateClearedValueName, updatePending);
        }
        // On a first reading an icon revision is recorded without a clear: a machine that
        // never ran an older version has no stale icon to begin with.
        if (overlayToRecord != null) ProtectedStorage.Write(OverlayStateValueName, overlayToRecord);
        Log("RunCore: done");
    }

    // The trial period to clear the cache for when it has just gone: ended while no
    // licence is in place, and not yet cleared for.
    private static string TrialExpiredAndNotYetCleared()
    {
        var status = new LicenseService().GetStatus();
        Log($"RunCore: state={status.State}");
        // For TrialExpired the period is the stored ShellStateA value. For SubscriptionEnded it is built
        // from serial and expiry ticks, so renewing or changing the serial yields a new string. A
        // null expiry leaves the ticks part empty, for example "licence:X:".
        var period = status.State switch
        {
            LicenseState.TrialExpired => ProtectedStorage.Read("ShellStateA"),
            LicenseState.SubscriptionEnded => $"licence:{status.Serial}:{status.ExpiresUtc?.UtcTicks}", // a new serial or expiry starts a new period
            _ => null
        };
        // Every other state returns null whatever period holds.
        if (status.State is not LicenseState.TrialExpired and not LicenseState.SubscriptionEnded) return null;
        // With no recorded trial start there is nothing to compare against, so no clear is asked
        // for.
        if (period == null)
        {
            Log("RunCore: no trial start on record");
            return null;
        }
        // The stored value changes only after a successful clear, so a failed clear keeps failing
        // this check and is retried.
        if (ProtectedStorage.Read(ClearedForValueName) == period)
        {
            Log("RunCore: already cleared for this trial period");
            return null;
        }
        return period;
    }

    // Whether the overlay rule a cached entry was painted under changed since the last clear.
    // A reading that cannot be taken counts as unchanged, so a machine that can never take it
    // does not clear the cache at every sign-in.
    private static string OverlayStateChanged(out bool changed)
    {
        // Set before the try, so the exception path reports unchanged.
        changed = false;
        try
        {
            var current = DesignPreviewer.Core.Imaging.ShellTypeOverlay.StateFingerprint();
            var recorded = ProtectedStorage.Read(OverlayStateValueName);
            // With recorded "a" and current "b", changed is true and "b" is returned. With both
            // "b", null is returned and nothing is written. A null recorded value returns current
            // to be stored but asks for no clear.
            changed = recorded != null && recorded != current;
            Log($"RunCore: icon state {(recorded == null ? "first reading" : changed ? "changed" : "unchanged")}: {current}");
            return recorded == current ? null : current;
        }
        catch (Exception ex)
        {
            Log($"RunCore: icon state unavailable ({ex.GetType().Name})");
            return null;
        }
    }

    // The revision stamped into HKLM by the last install or update, when one has completed since;
    // null once the cache has been cleared for it.
    private static string UpdateNotYetCleared()
    {
        try
        {
            // The 64-bit view reads the same HKLM hive whether this process is 32- or 64-bit.
            using var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = view.OpenSubKey(@"Software\Design Previewer");
            // A missing key, a missing value, a non-string value or an empty string all mean no
            // pending update.
            if (key?.GetValue("ThumbnailGeneration") is not string stamp || stamp.Length == 0) return null;
            bool already = ProtectedStorage.Read(UpdateClearedValueName) == stamp;
            Log($"RunCore: update {stamp} {(already ? "already cleared" : "not yet cleared")}");
            return already ? null : stamp;
        }
        catch (Exception ex)
        {
            Log($"RunCore: update stamp unavailable ({ex.GetType().Name})");
            return null;
        }
    }

    // No-op unless %TEMP%\DesignPreviewer_debug.enabled exists.
    private static void Log(string message)
    {
        // LoggingEnabled is read once when the class is first used, so creating the file during a
        // run takes effect only in a later process.
        if (!LoggingEnabled) return;
        try
        {
            // Each line carries a local-time stamp to the millisecond and a [maintenance] tag.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "DesignPreviewer_debug.log"), $"{DateTime.Now:HH:mm:ss.fff} [maintenance] {message}{Environment.NewLine}");
        }
        catch
        {
            // best-effort logging; never let it break the maintenance task
        }
    }

    private static void EnsureExplorerRunning()
    {
        try
        {
            // Only an Explorer in this process's session counts, so another user's Explorer on the
            // same machine does not stop this one from being started.
            int session = Process.GetCurrentProcess().SessionId;
            if (Process.GetProcessesByName("explorer").Any(p => p.SessionId == session)) return;
            // Launched from the Windows folder through the shell, not found through the search
            // path.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                UseShellExecute = true
            });
        }
        catch
        {
            // nothing useful to do here
        }
    }
}

/*
 * These tests run the sign-in maintenance against a licence store redirected into a temporary
 * folder, counting how often the cache-clearing delegate is called. An ended trial is expected to
 * be cleared until a clear succeeds, then stamped so later runs stop. A running trial is expected
 * to clear nothing.
 */
using DesignPreviewer.Licensing;
using DesignPreviewer.Preferences;

namespace DesignPreviewer.Tests;

/// <summary>
/// The sign-in maintenance on a licence store of its own, in the collection that keeps every test
/// that redirects ProtectedStorage in sequence.
/// </summary>
[Collection("Licensing storage")]
public sealed class MaintenanceRunnerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dp-maintenance-").FullName;
    private int _clears;

    /// <summary>
    /// Each ProtectedStorage system folder maps to a subfolder of the temporary root, so the static
    /// redirect must not overlap with other tests, which the collection ensures.
    /// </summary>
    public MaintenanceRunnerTests() => ProtectedStorage.SystemFolder = folder => Path.Combine(_root, folder.ToString());

    public void Dispose() => Directory.Delete(_root, true);

    private void Run(bool cleared) =>
        MaintenanceRunner.RunCore(() => { _clears++; return new ThumbnailCacheReset.Outcome(cleared, cleared ? 0 : 1, "Restart Manager"); });

    [Fact]
    public void RunCore_EndedTrial_ClearsUntilItWorks_ThenStampsAndStops()
    {
        // A trial start 16 days back is expected to leave an ended trial in the store.
        new LicenseService().GetStatus(DateTimeOffset.UtcNow.AddDays(-16));

        Run(cleared: false);
        // A failed clear leaves ShellStateM unset, so the next run tries again.
        Assert.Null(ProtectedStorage.Read("ShellStateM"));
        Run(cleared: true);
        // A successful clear copies ShellStateA into ShellStateM, and the third run sees them
        // match, so the count stays at 2.
        Assert.Equal(ProtectedStorage.Read("ShellStateA"), ProtectedStorage.Read("ShellStateM"));
        Run(cleared: true);

        Assert.Equal(2, _clears);
    }

    [Fact]
    public void RunCore_RunningTrial_ClearsNothing()
    {
        new LicenseService().GetStatus();

        Run(cleared: true);

        Assert.Equal(0, _clears);
    }
}

/*
 * These tests check UpdateChecker.Evaluate and UpdateInstaller.DownloadAndRunAsync. Evaluate
 * compares the manifest's version with the running one, and it offers an in-app installer only
 * when the manifest is genuine. The installer refuses an update it cannot install. It downloads
 * through Loopback.Serve and expects each failure to be reported with its own reason.
 */
using DesignPreviewer.Preferences;

namespace DesignPreviewer.Tests;

public class UpdateCheckInstallTests
{
    private static readonly Version Running = new(2, 0, 0);

    /// <summary>
    /// Rows: a higher version is available, an equal or lower one is up to date, and an unreadable
    /// version or a missing version line fails.
    /// </summary>
    [Theory]
    [InlineData("version: 2.1.0", UpdateCheckOutcome.UpdateAvailable)]
    [InlineData("version: 2.0.0", UpdateCheckOutcome.UpToDate)]
    [InlineData("version: 1.9", UpdateCheckOutcome.UpToDate)]
    [InlineData("version: two", UpdateCheckOutcome.Failed)]
    [InlineData("no manifest here", UpdateCheckOutcome.Failed)]
    public void Evaluate_ComparesWithTheRunningVersion(string manifest, UpdateCheckOutcome expected) =>
        Assert.Equal(expected, UpdateChecker.Evaluate(manifest, Running).Outcome);

    [Fact]
    public void Evaluate_NotGenuine_OffersNoInstaller()
    {
        // The signature value cannot verify, so the update is still reported but without an
        // installer.
        var manifest = $"version: 2.1.0\nfile: Setup.exe\nsize: 100\nsha256: {new string('a', 64)}\nsignature: AAAA\n";

        var update = UpdateChecker.Evaluate(manifest, Running).Update!;

        Assert.Equal("2.1.0", update.Version);
        Assert.False(update.CanInstallInApp);
        Assert.Null(update.InstallerUrl);
    }

    [Fact]
    public async Task DownloadAndRun_RefusesAnUpdateThatCannotBeInstalledInTheApp()
    {
        // With no installer URL the call is refused before any download is tried.
        var result = await UpdateInstaller.DownloadAndRunAsync(new AvailableUpdate("2.1.0", "https://site.example", null, 0, null));

        Assert.Equal(UpdateInstallResult.Failed("this release cannot be installed automatically"), result);
    }

    /// <summary>
    /// The server always sends 32 bytes. A published size of 16 fails on size, while 32 passes the
    /// size check but fails the all-zero checksum, after which the partial file must be gone.
    /// </summary>
    [Theory]
    [InlineData(16, "the download did not match the published size")]
    [InlineData(32, "the download did not match the published checksum, so it was discarded")]
    public async Task DownloadAndRun_FailsOnABadDownload_AndRemovesAPartialThatFailedItsChecksum(long published, string reason)
    {
        // Each row uses its own file name, so one row's partial file cannot affect the other.
        var installer = $"Setup-{published}.exe";

        var result = await Loopback.Serve(200, new string('x', 32), url => UpdateInstaller.DownloadAndRunAsync(
            new AvailableUpdate("2.1.0", "https://site.example", url + installer, published, new string('0', 64))));

        Assert.Equal(UpdateInstallResult.Failed(reason), result);
        // An over-long download is stopped before the checksum, and its partial file is cleared by the next attempt.
        if (published == 32) Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DesignPreviewer-Update", installer + ".part")));
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using DesignPreviewer.Preferences;

namespace DesignPreviewer.Tests;

public class UpdateCheckInstallTests
{
    private static readonly Version Running = new(2, 0, 0);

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
        var manifest = $"version: 2.1.0\nfile: Setup.exe\nsize: 100\nsha256: {new string('a', 64)}\nsignature: AAAA\n";

        var update = UpdateChecker.Evaluate(manifest, Running).Update!;

        Assert.Equal("2.1.0", update.Version);
        Assert.False(update.CanInstallInApp);
        Assert.Null(update.InstallerUrl);
    }

    [Fact]
    public async Task DownloadAndRun_RefusesAnUpdateThatCannotBeInstalledInTheApp()
    {
        var result = await UpdateInstaller.DownloadAndRunAsync(new AvailableUpdate("2.1.0", "https://site.example", null, 0, null));

        Assert.Equal(UpdateInstallResult.Failed("this release cannot be installed automatically"), result);
    }

    [Theory]
    [InlineData(16, "the download did not match the published size")]
    [InlineData(32, "the download did not match the published checksum, so it was discarded")]
    public async Task DownloadAndRun_FailsOnABadDownload_AndRemovesAPartialThatFailedItsChecksum(long published, string reason)
    {
        var installer = $"Setup-{published}.exe";
        var update = new AvailableUpdate("2.1.0", "https://site.example", Serve(new byte[32]) + installer, published, new string('0', 64));

        var result = await UpdateInstaller.DownloadAndRunAsync(update);

        Assert.Equal(UpdateInstallResult.Failed(reason), result);
        // An over-long download is stopped before the checksum, and its partial file is cleared by the next attempt.
        if (published == 32) Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DesignPreviewer-Update", installer + ".part")));
    }

    /// Answers one request on a loopback port with the body, and returns the address to ask.
    private static string Serve(byte[] body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            for (int read; !request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0;)
                request.Append(Encoding.ASCII.GetString(buffer, 0, read));
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
    }
}

/*
 * These tests sign a manifest's SignedText with a fresh RSA key and check that the parsed text
 * verifies only while every signed field is unchanged. They also check UpdateReminder's rule for
 * when to ask the server, across combinations of last notice, last check and pending version. Each
 * reminder state must also survive a Serialise and Parse round trip.
 */
using System.Security.Cryptography;
using System.Text;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Tests;

/// <summary>
/// The update manifest's parsing and signature check, and the update reminder's timing.
/// </summary>
public sealed class UpdateTests
{
    private static readonly DateTimeOffset Now = new(2030, 1, 20, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ManifestParsesAndVerifiesOnlyWithTheKeyThatSignedIt()
    {
        using var key = RSA.Create(2048);
        var signed = new UpdateManifest("2.1.0", "DesignPreviewer-2.1.0.msi", 1048576, "ab12", "").SignedText;
        var signature = Convert.ToBase64String(
            key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        // The text mixes ": " and " = " separators, CRLF endings, leading spaces and an upper-case
        // hash, yet must rebuild the same SignedText that was signed.
        var manifest = UpdateManifest.Parse(
            $"version: 2.1.0\r\n  file = DesignPreviewer-2.1.0.msi\r\nsize: 1048576\r\nsha256: AB12\r\nsignature: {signature}\r\n")!;

        Assert.True(manifest.IsSignedBy(publicKey));
        // Passing IsSignedBy with this test key is not enough for IsGenuine.
        Assert.False(manifest.IsGenuine);
        Assert.False((manifest with { Size = 1048577 }).IsSignedBy(publicKey));
        Assert.Null(UpdateManifest.Parse("file: DesignPreviewer-2.1.0.msi"));
    }

    /// <summary>
    /// Rows: a check 5 hours ago holds off and 6 hours asks, and a check time in the future asks. A
    /// pending 2.1 above the running 2.0 asks after one hour, and a notice today suppresses asking.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, true)]
    [InlineData(null, 5, null, false)]
    [InlineData(null, 6, null, true)]
    [InlineData(null, -1, null, true)]
    [InlineData(null, 1, "2.1", true)]
    [InlineData(null, 1, "2.0", false)]
    [InlineData(0, 7, "2.1", false)]
    public void ReminderAsksServerByItsRules(int? notifiedDaysAgo, int? checkedHoursAgo, string? pending, bool asks)
    {
        var today = DateOnly.FromDateTime(Now.UtcDateTime);
        var state = new UpdateReminderState(
            notifiedDaysAgo is null ? null : today.AddDays(-notifiedDaysAgo.Value),
            checkedHoursAgo is null ? null : Now.AddHours(-checkedHoursAgo.Value),
            pending);

        Assert.Equal(asks, UpdateReminder.ShouldAskServer(state, new Version(2, 0, 0), Now, today));
        Assert.Equal(state, UpdateReminderState.Parse(state.Serialise()));
        // On every row, AfterUpToDate is expected to clear the pending version.
        Assert.Null(UpdateReminder.AfterUpToDate(state, Now).PendingVersion);
    }
}

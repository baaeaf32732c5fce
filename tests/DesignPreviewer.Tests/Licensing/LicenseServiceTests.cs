/*
 * Runs LicenseService, TrialManager, LicenseValidator, LicenseSync and TrialStatements against a
 * fixed clock, with ProtectedStorage pointed at a temporary folder that Dispose deletes. Tokens
 * and trial statements are signed with a key the test makes, or carry zero bytes, so none of them
 * should verify or be stored. Network replies come from Loopback.Serve or from a handler that
 * counts requests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Tests;

/// <summary>
/// The licence status, tokens, sync and trial statements, each test on a store of its own in a
/// temporary folder. The collection keeps every test that redirects ProtectedStorage in sequence.
/// </summary>
[Collection("Licensing storage")]
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// A fixed instant keeps the trial arithmetic free of the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 20, 12, 0, 0, TimeSpan.Zero);
    private readonly string _root = Directory.CreateTempSubdirectory("dp-licensing-").FullName;
    private readonly LicenseService _service = new();

    /// <summary>
    /// SystemFolder is static, so every test that sets it has to run in sequence; each test
    /// instance maps it into its own _root.
    /// </summary>
    public LicenseServiceTests() => ProtectedStorage.SystemFolder = folder => Path.Combine(_root, folder.ToString());

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void FreshStoreStartsFifteenDayTrial()
    {
        // The first status read on an empty store records the trial start at Now, leaving the full
        // 15 days.
        var status = _service.GetStatus(Now);

        Assert.Equal(LicenseState.TrialActive, status.State);
        Assert.Equal(15, status.TrialDaysRemaining);
    }

    [Fact]
    public void TrialStartedSixteenDaysAgoHasExpired()
    {
        // This read records a start 16 days back, so by Now the 15 days have passed.
        _service.GetStatus(Now.AddDays(-16));

        Assert.Equal(LicenseState.TrialExpired, _service.GetStatus(Now).State);
    }

    [Fact]
    public void ClockSetBackGivesNoTimeBackAndBeyondSixHoursLatchesTamperLock()
    {
        _service.GetStatus(Now);

        // Within the six hours the clock is measured against the highest time seen.
        Assert.Equal(TimeSpan.FromDays(15), _service.GetStatus(Now.AddHours(-5)).TrialTimeRemaining);
        // Six hours and one minute back is past the allowance, so the state turns to TrialExpired.
        // Going forward again keeps it expired, which shows the lock is latched.
        Assert.Equal(LicenseState.TrialExpired, _service.GetStatus(Now.AddHours(-6).AddMinutes(-1)).State);
        Assert.Equal(LicenseState.TrialExpired, _service.GetStatus(Now.AddHours(1)).State);
    }

    [Fact]
    public void EarliestCopyOfTrialStartWins()
    {
        ProtectedStorage.Write("ShellStateA", Now.AddDays(-3).ToString("O"));
        ProtectedStorage.WriteMirror("ShellStateA", Now.AddDays(-10).ToString("O"));
        ProtectedStorage.WriteMachine("ShellStateA", Now.AddDays(-12).ToString("O"));

        Assert.Equal(5, _service.GetStatus(Now).TrialDaysRemaining);
        // The three copies hold starts 3, 10 and 12 days back, and RecordedStart returns the
        // earliest.
        Assert.Equal(Now.AddDays(-12), TrialManager.RecordedStart());
    }

    [Theory]
    [InlineData("not a token", LicenseVerdict.Malformed)]
    [InlineData("forged", LicenseVerdict.SignatureInvalid)]
    [InlineData("unsigned", LicenseVerdict.SignatureInvalid)]
    public void UnverifiedTokenIsRefusedAndNothingStored(string kind, LicenseVerdict verdict)
    {
        // A plain string is Malformed. A token signed by a freshly made key and one with a zero
        // signature both fail as SignatureInvalid.
        var token = kind == "not a token" ? kind : LicenceToken(kind == "forged");

        Assert.Equal(verdict, LicenseValidator.Check(token, HardwareFingerprint.Collect(), Now).Verdict);
        Assert.False(_service.StoreToken(token, Now));
        Assert.False(_service.StoreActivatedToken(token, Now));
        Assert.False(_service.HasLicenceOnRecord);
    }

    [Fact]
    public async Task ActivatedTokenThatDoesNotVerifyIsNotStored()
    {
        var result = await Loopback.Serve(200, JsonSerializer.Serialize(new { token = LicenceToken(true) }),
            url => new ActivationClient(url).ActivateAsync("DP-1234"));

        Assert.True(result.IsSuccess);
        // The activation call itself succeeds with the forged token in its reply;
        // StoreActivatedToken still refuses the token because it does not verify.
        Assert.False(_service.StoreActivatedToken(result.Token!, Now));
        Assert.False(_service.HasLicenceOnRecord);
    }

    [Fact]
    public async Task LicenceSyncOnTrialAnswersNoLicenceWithoutRequest()
    {
        var handler = new CountingHandler();

        // With no licence on record, sync answers NoLicence before any request reaches the
        // handler.
        var outcome = await LicenseSync.RunAsync(_service, new ActivationClient(null, new HttpClient(handler)));

        Assert.Equal(LicenseSyncOutcome.NoLicence, outcome);
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public void TrialStatementThatDoesNotVerifyIsNotStored()
    {
        using var key = RSA.Create(2048);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            [LicensePayloadSchema.FieldKind] = LicensePayloadSchema.KindTrial,
            [LicensePayloadSchema.FieldIssuedAt] = Now.AddDays(-30).ToString("O"),
            [LicensePayloadSchema.FieldSignedAt] = Now.ToString("O"),
            [LicensePayloadSchema.FieldMachine] = TrialStatements.Machine().AsArray(),
        });
        // The signed bytes are SignedPrefix in ASCII followed by the payload; the statement is
        // signed with a key the test makes, so Store refuses it.
        var signed = Encoding.ASCII.GetBytes(TrialStatements.SignedPrefix).Concat(payload).ToArray();

        Assert.False(TrialStatements.Store(LicenseTokenFormat.Encode(payload, Sign(key, signed))));
        Assert.Null(TrialStatements.Stored());
    }

    /// <summary>A licence for this machine, signed by a key the test makes or not signed at all.</summary>
    private static string LicenceToken(bool forged)
    {
        using var key = RSA.Create(2048);
        var payload = LicenseTokenFormat.SerializePayload(new LicenseTokenPayload
        {
            Serial = "DP-1234",
            CustomerName = "Test",
            Fingerprint = HardwareFingerprint.Collect().AsArray(),
            IssuedUtc = Now.AddDays(-1),
        });
        // The unsigned token carries 256 zero bytes, the length of a 2048-bit RSA signature.
        return LicenseTokenFormat.Encode(payload, forged ? Sign(key, payload) : new byte[256]);
    }

    private static byte[] Sign(RSA key, byte[] data) =>
        key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    private sealed class CountingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Counts each request sent through the handler, which answers 200 OK with no body.
        /// </summary>
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
        }
    }
}

/*
 * Sends one JSON request to the site's licence endpoints and turns every result into a value
 * instead of an exception. ActivateAsync is the single Activate attempt for a typed serial;
 * VerifyAsync asks about a held serial with a nonce made here, which a re-signed token must echo.
 * The outcome is the one the reply names; a reply that names none is no connection when the site
 * is busy (429, or 500 and above) and a refusal otherwise. No connection or an unreadable reply
 * gives Unreachable / NetworkError.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

/// <summary>
/// Activates a serial on this machine and verifies a held one, against the site.
///
/// <para>Only the serial, the machine fingerprint, the app version and, for a verification, the
/// activation time, the binding bits and a nonce are sent.</para>
/// </summary>
public sealed class ActivationClient
{
    const string DefaultUrl = "https://site.example/api/licences/";

    // One client for the whole process, as for TrialClient.
    static readonly HttpClient Http = SiteHttp.Create(TimeSpan.FromSeconds(20));

    readonly string url;
    readonly HttpClient http;

    public ActivationClient(string? url = null, HttpClient? httpClient = null)
    {
        // A null url falls back to the built-in endpoints, and a null client to the process-wide
        // one. The endpoint names "activate" and "verify" are appended to the url.
        this.url = url ?? DefaultUrl;
        http = httpClient ?? Http;
    }

    /// <summary>
    /// Asks whether the serial is still good on this machine. The result carries the nonce made
    /// here, which a returned token must echo before it is applied.
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(
        string serial,
        CancellationToken cancellationToken = default,
        DateTimeOffset? activatedUtc = null,
        int? binding = null)
    {
        // 16 random bytes give a 32-character uppercase hex string.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var reply = await PostAsync("verify", new Dictionary<string, object?>
        {
            ["serial"] = serial,
            ["machine"] = HardwareFingerprint.Collect().AsArray(),
            ["activated"] = activatedUtc?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["bind"] = binding,
            ["version"] = Version,
            ["nonce"] = nonce,
        }, cancellationToken);

        if (reply is not { } answer)
        {
            return new VerifyResult(VerifyOutcome.Unreachable, null, nonce);
        }

        var outcome = Text(answer.Body, "status") switch
        {
            "valid" => VerifyOutcome.Valid,
            "expired" => VerifyOutcome.Expired,
            "revoked" => VerifyOutcome.Revoked,
            "moved" => VerifyOutcome.Moved,
            _ when Busy(answer.Status) => VerifyOutcome.Unreachable,
            _ => VerifyOutcome.Refused,
        };
        return new VerifyResult(outcome, Text(answer.Body, "token"), nonce);
    }

    /// <summary>
    /// Activates the serial on this machine. On success the token is to be handed to
    /// <see cref="LicenseService.StoreActivatedToken"/>, which checks it before storing it.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string serial, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync("activate", new Dictionary<string, object?>
        {
            ["serial"] = serial.Trim(),
            ["machine"] = HardwareFingerprint.Collect().AsArray(),
            ["version"] = Version,
        }, cancellationToken);

        if (reply is not { } answer)
        {
            return new ActivationResult { Outcome = ActivationOutcome.NetworkError };
        }

        // A success status alone is not enough: the reply must carry the token as a string.
        if (answer.Status is >= 200 and < 300 && Text(answer.Body, "token") is { } token)
        {
            return new ActivationResult { Outcome = ActivationOutcome.Success, Token = token };
        }

        var outcome = Text(answer.Body, "error") switch
        {
            "invalid_serial" => ActivationOutcome.InvalidSerial,
            "already_activated" => ActivationOutcome.AlreadyActivated,
            "revoked" => ActivationOutcome.Revoked,
            "expired" => ActivationOutcome.Expired,
            "rate_limited" => ActivationOutcome.RateLimited,
            "blocked" => ActivationOutcome.Blocked,
            _ when Busy(answer.Status) => ActivationOutcome.NetworkError,
            _ => ActivationOutcome.ServerError,
        };
        return new ActivationResult
        {
            Outcome = outcome,
            Message = outcome == ActivationOutcome.Blocked ? Text(answer.Body, "message") : null,
        };
    }

    static string? Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

    /// <summary>429, or 500 and above: the site is busy or failing, not refusing.</summary>
    static bool Busy(int status) => status == 429 || status >= 500;

    /// <summary>The reply's field as text, or null when it is not a string.</summary>
    static string? Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Posts the body and reads the reply as a JSON object with its status code. Null when no
    /// connection was made, the request was cancelled, or the reply is over 16384 characters or
    /// not a JSON object.
    /// </summary>
    async Task<(int Status, JsonElement Body)?> PostAsync(
        string endpoint,
        Dictionary<string, object?> body,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(url + endpoint, body, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (text.Length > 16 * 1024)
            {
                return null;
            }

            var reply = JsonSerializer.Deserialize<JsonElement>(text);
            return reply.ValueKind == JsonValueKind.Object ? ((int)response.StatusCode, reply) : null;
        }
        catch
        {
            // No connection, no DNS, a filter in the way, unreadable JSON. Same outcome.
            return null;
        }
    }
}

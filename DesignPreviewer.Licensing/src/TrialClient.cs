/*
 * Sends one JSON request to the trial endpoint and turns every result into an Answer instead of an
 * exception. AskAsync makes a nonce, builds the body, posts it through the shared or injected
 * HttpClient, then reads the reply as text and sorts it by size, shape and status. The nonce comes
 * back in every Answer, whether or not a statement was received.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

/// <summary>
/// Asks the site for the signed trial statement.
///
/// <para>Only the machine fingerprint, the local start, the app version and a
/// nonce are sent.</para>
///
/// <para>Every failure resolves to an answer rather than an exception: no
/// connection, an unreadable reply or a busy site give
/// <see cref="TrialSyncOutcome.Unreachable"/>, any other refusal gives
/// <see cref="TrialSyncOutcome.Unavailable"/>.</para>
/// </summary>
public sealed class TrialClient
{
    const string DefaultUrl = "https://site.example/api/trials/start";

    // One client for the whole process. A call every time the app opens must
    // not wait for a fresh connection and DNS lookup - on a bad connection
    // that is the difference between a start-up delay and not noticing.
    static readonly HttpClient Http = SiteHttp.Create(TimeSpan.FromSeconds(20));

    readonly string url;
    readonly HttpClient http;

    public TrialClient(string? url = null, HttpClient? httpClient = null)
    {
        // A null url falls back to the built-in endpoint, and a null client falls back to the
        // process-wide one. A caller-supplied client brings its own handler and timeout.
        this.url = url ?? DefaultUrl;
        http = httpClient ?? Http;
    }

    /// <summary>What comes back. <see cref="Statement"/> is set only on success.</summary>
    public sealed record Answer(TrialSyncOutcome Outcome, string? Statement, string Nonce);

    /// <summary>
    /// Asks for the statement.
    ///
    /// <para>The nonce is made here, not taken from the caller: if the nonce
    /// travelled through the machine, a tampered copy could be matched by a
    /// tampered copy of the reply.</para>
    /// </summary>
    public async Task<Answer> AskAsync(
        HardwareComponents machine,
        DateTimeOffset? localStart,
        CancellationToken cancellationToken = default)
    {
        // 16 random bytes give a 32-character uppercase hex string.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        try
        {
            // The fingerprint, the local start as a fallback for the day the
            // site is unreachable, the app version and the nonce. Nothing else.
            var body = new Dictionary<string, object?>
            {
                ["machine"] = machine.AsArray(),
                ["localStart"] = localStart?.ToUniversalTime()
                    .ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ["version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                ["nonce"] = nonce,
            };

            // Null entries, such as a missing start or version, are still sent as JSON null. A
            // cancelled token surfaces as an exception, so it ends in the catch below as
            // Unreachable.
            using var response = await http.PostAsJsonAsync(url, body, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // The whole body is read before this check, and the check counts characters, not
            // bytes. A reply over 16384 characters is treated like no reply.
            if (text.Length > 16 * 1024)
            {
                return new Answer(TrialSyncOutcome.Unreachable, null, nonce);
            }

            string? statement = null;
            JsonElement reply;
            try
            {
                reply = JsonSerializer.Deserialize<JsonElement>(text);
            }
            catch (JsonException)
            {
                return new Answer(TrialSyncOutcome.Unreachable, null, nonce);
            }
            // An array, string or number at the top level cannot carry a statement, so it counts
            // as unreadable.
            if (reply.ValueKind != JsonValueKind.Object)
            {
                return new Answer(TrialSyncOutcome.Unreachable, null, nonce);
            }

            // A success status alone is not enough: a 200 whose object lacks a string statement
            // falls through to the status test below and ends as Unavailable.
            if (response.IsSuccessStatusCode
                && reply.TryGetProperty("statement", out var answer)
                && answer.ValueKind == JsonValueKind.String)
            {
                statement = answer.GetString();
                return new Answer(TrialSyncOutcome.Recorded, statement, nonce);
            }

            var status = (int)response.StatusCode;
            // A busy or failing site (429, or 500 and above) gives Unreachable. Any other status,
            // such as 403 or 404, is a definite refusal.
            var outcome = status == 429 || status >= 500
                ? TrialSyncOutcome.Unreachable
                : TrialSyncOutcome.Unavailable;
            return new Answer(outcome, null, nonce);
        }
        catch
        {
            // No connection, no DNS, a filter in the way. Same outcome.
            return new Answer(TrialSyncOutcome.Unreachable, null, nonce);
        }
    }
}

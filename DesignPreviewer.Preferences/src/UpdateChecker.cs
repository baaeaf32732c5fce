/*
 * Fetches a plain-text manifest from a fixed release folder, trying twice, and turns it into one
 * of three outcomes by comparing its version with the running one. CheckAsync does the network
 * part and hands the text to Evaluate, which a caller can also use on its own. An available update
 * carries an installer address, size and checksum only when the manifest reports itself genuine.
 * The file name must stay inside the release folder, and the checksum must be 64 hexadecimal
 * digits. All checks share one HttpClient that sends no-cache on every request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// <summary>One reading of the published update manifest, weighed against the build that is running. Both the refusal before a copy is installed and the once-a-day
/// question ask this same question, so an update is never offered that the installer would then decline.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, AvailableUpdate? Update, string? FailureReason)
{
    /// <summary>
    /// Only Available carries an update, and only Failed carries a reason, so a caller can rely on
    /// Update being non-null exactly when Outcome is UpdateAvailable.
    /// </summary>
    public static UpdateCheckResult Available(AvailableUpdate update) => new(UpdateCheckOutcome.UpdateAvailable, update, null);

    public static UpdateCheckResult UpToDate() => new(UpdateCheckOutcome.UpToDate, null, null);

    public static UpdateCheckResult Failed(string reason) => new(UpdateCheckOutcome.Failed, null, reason);
}

/// <summary>Asks the product site what the latest build is and weighs it against the running version, which is what decides whether the notice is shown at
/// all. The check is equally a button press and an unattended background run, which is why the decision lives here rather than at the button that calls it.</summary>
public static class UpdateChecker
{
    /// <summary>The folder the numbered releases are published into. A manifest naming another host is barred from it.</summary>
    private const string ReleaseFolder = "https://site.example/downloads/app/";

    /// <summary>The manifest lives in that same folder and is the only record of what the product is to do.</summary>
    private const string ManifestUrl = ReleaseFolder + "latest.txt";

    /// <summary>Where an update is dealt with when it cannot be installed in the product.</summary>
    private const string ProductPage = "https://site.example";

    /// <remarks>The manifest is requested with no-cache, so a cached copy never hides a newer build.</remarks>
    private static HttpClient CreateClient()
    {
        // A 20-second limit on each manifest request. When it passes, HttpClient raises
        // TaskCanceledException, which FetchManifestAsync reports as a timeout.
        HttpClient client = SiteHttp.Create(TimeSpan.FromSeconds(20));

        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return client;
    }

    /// <summary>
    /// Created once and shared by every check, so the Cache-Control header set in CreateClient
    /// applies to all manifest requests.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Network trouble is never thrown from here. It comes back as a Failed result, and when both
    /// attempts fail the second attempt's reason is the one reported.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(Version currentVersion)
    {
        // A failed fetch may be the network being momentarily unreachable rather than proof that there is no update, so the manifest is asked for once more
        // after a second. Twice is enough.
        (string? manifest, string? failure) = await FetchManifestAsync();

        if (manifest is null)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));

            (manifest, failure) = await FetchManifestAsync();
        }

        if (manifest is null)
        {
            return UpdateCheckResult.Failed(failure ?? "the server could not be reached");
        }

        return Evaluate(manifest, currentVersion);
    }

    /// <summary>Weighs a manifest, already read, against the product's version. No network access is involved, which keeps the decision testable on its own and lets a
    /// caller that has read the manifest for another purpose reach the same verdict without asking a second time.</summary>
    public static UpdateCheckResult Evaluate(string manifestText, Version currentVersion)
    {
        // A null from Parse means the text could not be read as a manifest at all. That is a
        // different failure from a readable manifest with an unreadable version, which is handled
        // next.
        UpdateManifest? manifest = UpdateManifest.Parse(manifestText);

        if (manifest is null)
        {
            return UpdateCheckResult.Failed("the published version file could not be read");
        }

        // A manifest whose version cannot be read has nothing to be offered under, so it is reported as a failure rather than as an update.
        if (!Version.TryParse(manifest.Version, out Version? latest))
        {
            return UpdateCheckResult.Failed("the published version number could not be read");
        }

        // Only a strictly newer publication is an update. Equal or older means there is nothing to offer.
        if (latest <= currentVersion)
        {
            return UpdateCheckResult.UpToDate();
        }

        // A manifest that is not genuine still produces an update notice, but with no installer
        // address, a zero size and no checksum. CanInstallInApp is then false and the user is sent
        // to the product page instead.
        bool genuine = manifest.IsGenuine;

        // The version is passed as the published string, not the parsed Version, so it is shown
        // exactly as written.
        return UpdateCheckResult.Available(new AvailableUpdate(
            Version: manifest.Version,
            ProductPageUrl: ProductPage,
            InstallerUrl: genuine ? InstallerUrlFrom(manifest.File) : null,
            SizeBytes: genuine ? manifest.Size : 0,
            Sha256: genuine ? NormaliseHash(manifest.Sha256) : null));
    }

    /// <summary>
    /// Returns exactly one of the two values. On a success status it returns the text. Otherwise it
    /// returns a short reason taken from the status code, the timeout or the exception message.
    /// </summary>
    private static async Task<(string? Manifest, string? Failure)> FetchManifestAsync()
    {
        try
        {
            // The time-stamped query keeps intermediate caches from answering with an old copy of the file.
            string url = $"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using HttpResponseMessage response = await Http.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                // For example, a 404 reply becomes "the server replied 404". The body of an error
                // reply is never read.
                return (null, $"the server replied {(int)response.StatusCode}");
            }

            string text = await response.Content.ReadAsStringAsync();

            return (text, null);
        }
        catch (TaskCanceledException)
        {
            // No token is passed to GetAsync, so a cancellation here comes from the client's own
            // 20-second timeout.
            return (null, "the request timed out");
        }
        catch (Exception exception)
        {
            return (null, exception.Message);
        }
    }

    /// <summary>Turns the published file name into a download address in the release folder, and only there.</summary>
    /// <remarks>A product that downloaded whatever host a server named would not be checking for updates, it would be letting that server name its own download. A name
    /// with a path or a scheme in it is refused outright rather than repaired, because no name the installers are published under has one.</remarks>
    private static string? InstallerUrlFrom(string fileName)
    {
        // An empty name gives no address, which leaves the update to be handled on the product
        // page.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Refusing slash, backslash and colon keeps the name a single path segment with no drive
        // or scheme. So "Setup.exe" is accepted, while "../Setup.exe" or a full address is
        // refused.
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(':'))
        {
            return null;
        }

        // The comparison ignores case, so "Setup.EXE" passes.
        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Escaping turns characters such as spaces, '?' and '#' into percent codes. For example,
        // "App Setup.exe" becomes "App%20Setup.exe", so a name can never add a query or a fragment
        // to the address.
        return ReleaseFolder + Uri.EscapeDataString(fileName);
    }

    /// <summary>64 hexadecimal letters describe a SHA-256, and anything else is discarded rather than used: a checksum that was silently mangled would fail only after
    /// the whole download, where a discarded one behaves exactly like a build that published none.</summary>
    private static string? NormaliseHash(string? hash)
    {
        // The length is checked before the characters, so a 40-digit value is refused without
        // being scanned.
        if (hash is null || hash.Length != 64)
        {
            return null;
        }

        foreach (char c in hash)
        {
            // Both upper- and lower-case hex letters are accepted here. Any other character
            // discards the whole checksum.
            if (!Uri.IsHexDigit(c))
            {
                return null;
            }
        }

        // Lower-casing gives one stored form. The later comparison with the file's digest ignores
        // case either way.
        return hash.ToLowerInvariant();
    }
}

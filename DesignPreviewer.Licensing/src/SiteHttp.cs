/*
 * Builds the HttpClient every request to the vendor's site goes through: the caller's timeout and
 * a User-Agent that names the product and the version of this library.
 */
using System.Net.Http.Headers;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The HTTP client for the vendor's site.
/// </summary>
public static class SiteHttp
{
    /// <summary>
    /// A new client with the given timeout (<see cref="Timeout.InfiniteTimeSpan"/> for none) and
    /// a User-Agent such as "DesignPreviewer/1.0.0".
    /// </summary>
    public static HttpClient Create(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(
            "DesignPreviewer", typeof(SiteHttp).Assembly.GetName().Version?.ToString(3)));
        return client;
    }
}

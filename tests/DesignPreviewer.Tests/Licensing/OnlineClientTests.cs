/*
 * These tests check how the two online clients turn an HTTP status and a JSON body into an
 * outcome. Each call runs against Loopback.Serve, which picks a free port on the loopback address.
 * With a status, it answers exactly one request while the client call runs. With no status, it
 * leaves the port empty so the client meets a refused connection. The same serial or empty
 * hardware set is sent in every row, so only the server's reply varies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Tests;

/// <summary>
/// ActivationClient and TrialClient against a listener on the loopback address: an answer, a
/// refusal, a busy server and no server at all.
/// </summary>
public sealed class OnlineClientTests
{
    /// <summary>
    /// A null status means nothing listens, and that row expects the same NetworkError as a 503
    /// reply; a 409 maps to its own AlreadyActivated outcome.
    /// </summary>
    [Theory]
    [InlineData(200, """{"token":"abc.def"}""", ActivationOutcome.Success)]
    [InlineData(409, """{"error":"already_activated"}""", ActivationOutcome.AlreadyActivated)]
    [InlineData(503, "{}", ActivationOutcome.NetworkError)]
    [InlineData(null, "", ActivationOutcome.NetworkError)]
    public async Task ActivationClientActivates(int? status, string body, ActivationOutcome expected)
    {
        var result = await Loopback.Serve(status, body, url => new ActivationClient(url).ActivateAsync("DP-1234"));

        Assert.Equal(expected, result.Outcome);
        // Only the success row expects the token from the body; every other row expects the token
        // to be null.
        Assert.Equal(expected == ActivationOutcome.Success ? "abc.def" : null, result.Token);
    }

    [Theory]
    [InlineData(200, """{"status":"valid","token":"abc.def"}""", VerifyOutcome.Valid)]
    [InlineData(200, """{"status":"moved"}""", VerifyOutcome.Moved)]
    [InlineData(403, "{}", VerifyOutcome.Refused)]
    [InlineData(429, "{}", VerifyOutcome.Unreachable)]
    [InlineData(null, "", VerifyOutcome.Unreachable)]
    public async Task ActivationClientVerifies(int? status, string body, VerifyOutcome expected)
    {
        var result = await Loopback.Serve(status, body, url => new ActivationClient(url).VerifyAsync("DP-1234"));

        Assert.Equal(expected, result.Outcome);
        // The nonce length is checked on every row, including the one with no server, so a
        // 32-character nonce is expected whether or not anything answered.
        Assert.Equal(32, result.Nonce!.Length);
    }

    /// <summary>
    /// 403 and 503 are expected to split here: 403 maps to Unavailable, while 503 and no server
    /// both map to Unreachable.
    /// </summary>
    [Theory]
    [InlineData(200, """{"statement":"abc.def"}""", TrialSyncOutcome.Recorded)]
    [InlineData(403, "{}", TrialSyncOutcome.Unavailable)]
    [InlineData(503, "{}", TrialSyncOutcome.Unreachable)]
    [InlineData(null, "", TrialSyncOutcome.Unreachable)]
    public async Task TrialClientAsks(int? status, string body, TrialSyncOutcome expected)
    {
        var answer = await Loopback.Serve(status, body,
            url => new TrialClient(url).AskAsync(new HardwareComponents(), null));

        Assert.Equal(expected, answer.Outcome);
    }
}

/// <summary>A one-request HTTP server on a free loopback port.</summary>
internal static class Loopback
{
    /// <summary>
    /// Runs the call against a server that answers one request with the status and body; with no
    /// status nothing listens on the port.
    /// </summary>
    public static async Task<T> Serve<T>(int? status, string body, Func<string, Task<T>> call)
    {
        // Port 0 lets the operating system pick a free port; the probe is stopped at once so that
        // HttpListener can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        if (status is null)
        {
            return await call(url);
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The answer runs on its own task because GetContextAsync only completes once the client
        // sends its request, which happens inside call below.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status.Value;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            // Closing the response ends it, so the client's read of the body can complete.
            context.Response.Close();
        });
        var result = await call(url);
        // Awaiting the server task raises any error from the answering side and keeps the listener
        // from being disposed while it is still replying.
        await served;
        return result;
    }
}

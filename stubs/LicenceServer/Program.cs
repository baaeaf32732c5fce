/*
 * STAND-IN for the vendor's licence and trial endpoints, not the real server. It listens on the
 * loopback address given on its command line, reads each request that ActivationClient or
 * TrialClient posts and refuses it: it never issues a licence token or a trial statement. Each
 * refusal is printed with the request's path and body.
 *
 *   dotnet run --project stubs/LicenceServer -- http://127.0.0.1:8085/
 */
using System.Net;
using System.Text;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/LicenceServer -- http://127.0.0.1:<port>/");
    return 1;
}

using var listener = new HttpListener();
listener.Prefixes.Add(address.GetLeftPart(UriPartial.Authority) + "/");
listener.Start();
Console.WriteLine($"licence server stand-in listening on {address.GetLeftPart(UriPartial.Authority)}/ (refuses every request)");

while (true)
{
    var context = await listener.GetContextAsync();
    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
    var body = await reader.ReadToEndAsync();
    var path = context.Request.Url?.AbsolutePath ?? "";

    // The refusal each endpoint's client understands: a serial the server does not know, a held
    // licence it will not confirm, and a trial it will not sign.
    var (status, reply) = path switch
    {
        "/api/licences/activate" => (403, "{\"error\":\"invalid_serial\"}"),
        "/api/licences/verify" => (403, "{\"status\":\"refused\"}"),
        "/api/trials/start" => (403, "{\"error\":\"refused\"}"),
        _ => (404, "{\"error\":\"not_found\"}"),
    };
    Console.WriteLine($"{context.Request.HttpMethod} {path} {body} -> {status} {reply}");

    var bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

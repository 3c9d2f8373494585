// STAND-IN for the licence server that LicensingClient.Call posts to. The real service issues
// signed leases; this one runs on this machine (the endpoint in Resources/Licensing.json) and
// refuses every action (refresh, updates, email/request, email/verify, trial/start, activate) with
// 403 and {"error": "..."}, which the client treats as an authoritative refusal. It never signs a
// lease, so the licence check stays in force.
//   dotnet run --project stubs/LicenceServer [PREFIX]   (default http://127.0.0.1:8765/licensing/)
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenceServer;

public static class LicenceServerStandIn
{
    public const string DefaultPrefix = "http://127.0.0.1:8765/licensing/";

    public static async Task<int> Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var prefix = args.FirstOrDefault() ?? DefaultPrefix;
        Console.WriteLine("Licence server stand-in refusing every request at " + prefix);
        await Serve(prefix, stop.Token);
        return 0;
    }

    /// <summary>Answers requests until the token is cancelled.</summary>
    public static async Task Serve(string prefix, CancellationToken token)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        using var registration = token.Register(listener.Stop);
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (token.IsCancellationRequested) { break; }
            string action = "unknown";
            try
            {
                var buffer = new byte[65536];
                int length = 0, read;
                while (length < buffer.Length && (read = await context.Request.InputStream.ReadAsync(buffer.AsMemory(length), token)) > 0) length += read;
                if (JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement.TryGetProperty("action", out var value)) action = value.GetString() ?? action;
            }
            catch (Exception e) when (e is JsonException or IOException) { }
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = "This licence service stand-in refuses every request (" + action + "). No lease is issued." }));
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, token);
            context.Response.Close();
        }
    }
}

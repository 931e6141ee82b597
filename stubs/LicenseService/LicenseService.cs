// Stands in for the online licence service that LicenseClient (POST {service}/ValidateLicense) and
// AppStartReporter (POST {service}/AppStart) call, which cannot be reached from these machines. It
// answers as that service does for a key it does not know: every key gets license_status 0 with a
// message, and every start report is logged and refused. It holds no keys and never answers yes.
using System.Net;
using System.Text.Json;

namespace SqlRestore.Stubs;

public sealed class LicenseService : IDisposable
{
    /// <summary>The message every ValidateLicense answer carries.</summary>
    public const string UnknownKey = "This license key is not known to the license service";

    private readonly HttpListener listener = new();
    private readonly TextWriter log;

    public LicenseService(int port, TextWriter log)
    {
        this.log = log;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("Give the port to listen on, for example LicenseService 5080.");
            return 2;
        }

        using var service = new LicenseService(port, Console.Out);
        Console.WriteLine($"Licence service stand-in at http://127.0.0.1:{port}/api; Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }

            // The response is closed only after the call is logged, so a caller that has its
            // answer finds its call in the log.
            try { Answer(context.Request, context.Response); }
            finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The service URL may carry a path of its own ("/api"): the call is its last segment.
        string call = request.Url!.AbsolutePath.TrimEnd('/').Split('/')[^1];
        if (request.HttpMethod != "POST" || call is not ("ValidateLicense" or "AppStart"))
        {
            Log($"{request.HttpMethod} {request.Url.AbsolutePath}: not found");
            response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }

        JsonElement body;
        try { body = JsonDocument.Parse(request.InputStream).RootElement.Clone(); }
        catch (JsonException)
        {
            Log($"{call}: the body is not JSON, refused");
            response.StatusCode = (int)HttpStatusCode.BadRequest;
            return;
        }

        if (call == "AppStart")
        {
            Log($"AppStart refused: {body.GetRawText()}");
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            return;
        }

        Log($"ValidateLicense for key {Field(body, "PublicKey")} on {Field(body, "MachineName")}: no");
        response.ContentType = "application/json";
        JsonSerializer.Serialize(response.OutputStream, new
        {
            license_status = 0,
            license_expirationdate = (DateTime?)null,
            license_message = UnknownKey,
            licensed_to = (string?)null
        });
    }

    /// <summary>A request field in any casing: the clients send camelCase.</summary>
    private static string Field(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
            ? body.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString()
            : "";

    private void Log(string line)
    {
        lock (log)
            log.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {line}");
    }

    public void Dispose()
    {
        if (listener.IsListening)
            listener.Close();
    }
}

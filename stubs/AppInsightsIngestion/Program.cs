// A stand-in for the Application Insights ingestion service, which can't be reached here.
// It takes the SDK's posts to /v2/track on a loopback URL prefix (argument, default
// http://127.0.0.1:8765/), prints each item's instrumentation key, event name and
// properties, and answers with the counts of the items it read. It runs until stopped.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Listening on {prefix}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v2/track")
    {
        response.StatusCode = 404;
        response.Close();
        continue;
    }

    Stream body = request.InputStream;
    if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
    {
        body = new GZipStream(body, CompressionMode.Decompress);
    }
    string text;
    using (var reader = new StreamReader(body, Encoding.UTF8))
    {
        text = reader.ReadToEnd();
    }

    var items = 0;
    foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        using var item = JsonDocument.Parse(line);
        var root = item.RootElement;
        var iKey = root.TryGetProperty("iKey", out var key) ? key.GetString() : "";
        var baseData = root.GetProperty("data").GetProperty("baseData");
        var name = baseData.TryGetProperty("name", out var eventName) ? eventName.GetString() : "";
        var properties = baseData.TryGetProperty("properties", out var props)
            ? string.Join(", ", props.EnumerateObject().Select(p => $"{p.Name}={p.Value.GetString()}"))
            : "";
        Console.WriteLine($"iKey={iKey} event={name} properties: {properties}");
        items++;
    }

    // Every item read counts as accepted with no errors, whatever its key; the real service can
    // reject items and list them in errors.
    var answer = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{items},\"itemsAccepted\":{items},\"errors\":[]}}");
    response.StatusCode = 200;
    response.ContentType = "application/json";
    response.OutputStream.Write(answer, 0, answer.Length);
    response.Close();
}

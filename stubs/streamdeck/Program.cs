// Stand-in for the Stream Deck software, which these machines lack. It starts the plug-in of a
// .sdPlugin folder with mono and the host's arguments, takes its registerPlugin on a WebSocket on
// 127.0.0.1, plays a JSON file of key events to it, keeps each key's settings, relays property
// inspector messages, prints every message the plug-in sends and saves its setImage images as PNG
// files. The same port serves the plug-in folder's files and /inspect?context=C, which opens the
// key's inspector page in a browser and calls connectElgatoStreamDeckSocket as the real host does.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2)
{
    Console.Error.WriteLine("Aufruf: streamdeck <Plug-in-Ordner (.sdPlugin)> <Ereignisdatei> [Ausgabeordner]");
    return 2;
}
var folder = Path.GetFullPath(args[0]);
var steps = JsonNode.Parse(File.ReadAllText(args[1]), null, new() { CommentHandling = JsonCommentHandling.Skip })!.AsArray();
var output = Directory.CreateDirectory(args.Length > 2 ? args[2] : "streamdeck-images").FullName;
var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;
var exe = Path.GetFullPath(Path.Combine(folder, (string)manifest["CodePath"]!));

var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"Port {port}; Inspektor im Browser: http://127.0.0.1:{port}/inspect?context=<Kontext>");

var uuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
var settings = new ConcurrentDictionary<string, JsonObject>();
var actions = new ConcurrentDictionary<string, string>();
var inspectors = new ConcurrentDictionary<WebSocket, string>();
var registered = new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);
var sending = new SemaphoreSlim(1, 1);
var print = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var images = 0;

// Fixed values: application version 6.0.0, language de, platform windows and one 5×3 device dev1.
// The real Stream Deck software reports its own version, language and connected devices.
var info = new JsonObject
{
    ["application"] = new JsonObject { ["language"] = "de", ["platform"] = "windows", ["version"] = "6.0.0" },
    ["plugin"] = new JsonObject { ["uuid"] = manifest["UUID"]?.DeepClone(), ["version"] = manifest["Version"]?.DeepClone() },
    ["devicePixelRatio"] = 2,
    ["devices"] = new JsonArray(new JsonObject { ["id"] = "dev1", ["name"] = "Stream Deck", ["type"] = 0,
        ["size"] = new JsonObject { ["columns"] = 5, ["rows"] = 3 } }),
};
_ = AcceptAsync();
// Runs CodePath under mono. The Windows Stream Deck software starts the plug-in executable
// directly.
var start = new ProcessStartInfo("mono") { WorkingDirectory = Path.GetDirectoryName(exe)! };
foreach (var argument in new[] { exe, "-port", port.ToString(), "-pluginUUID", uuid, "-registerEvent", "registerPlugin", "-info", info.ToJsonString() })
    start.ArgumentList.Add(argument);
using var plugin = Process.Start(start)!;
if (await Task.WhenAny(registered.Task, plugin.WaitForExitAsync(), Task.Delay(30000)) != registered.Task)
{
    Console.Error.WriteLine(plugin.HasExited ? $"Plug-in beendet (Code {plugin.ExitCode}) ohne Anmeldung." : "Plug-in hat sich nicht angemeldet.");
    if (!plugin.HasExited) plugin.Kill();
    return 1;
}
var socket = await registered.Task;
Console.WriteLine("Plug-in angemeldet.");

foreach (var step in steps.Select(node => (JsonObject)node!.DeepClone()))
{
    if (plugin.HasExited) { Console.WriteLine($"Plug-in beendet (Code {plugin.ExitCode})."); return 1; }
    var name = (string)step["event"]!;
    if (name == "wait") { await Task.Delay((int)step["ms"]!); continue; }
    var context = (string?)step["context"] ?? "";
    // Any step with hold sends keyUp after that many milliseconds, so a long press takes one line.
    // The real software sends keyUp when the key is released.
    var hold = (int?)step["hold"];
    step.Remove("hold");
    if ((string?)step["action"] is { } action) actions[context] = action;
    else if (actions.TryGetValue(context, out var known)) step["action"] = known;
    step["device"] ??= "dev1";
    if (name is "willAppear" or "willDisappear" or "keyDown" or "keyUp" or "titleParametersDidChange" or "didReceiveSettings")
    {
        if (step["payload"] is not JsonObject payload) step["payload"] = payload = [];
        if (payload["settings"] is JsonObject given) settings[context] = (JsonObject)given.DeepClone();
        else payload["settings"] = settings.GetOrAdd(context, _ => []).DeepClone();
    }
    await SendAsync(socket, step, "Host");
    if (hold is { } ms)
    {
        await Task.Delay(ms);
        step["event"] = "keyUp";
        await SendAsync(socket, step, "Host");
    }
}
// Ends the plug-in after the last step. The real software keeps it running.
plugin.Kill();
http.Stop();
return 0;

async Task AcceptAsync()
{
    while (http.IsListening)
    {
        var request = await http.GetContextAsync();
        if (request.Request.IsWebSocketRequest) _ = ClientAsync((await request.AcceptWebSocketAsync(null)).WebSocket);
        else Serve(request);
    }
}

void Serve(HttpListenerContext request)
{
    var path = Uri.UnescapeDataString(request.Request.Url!.AbsolutePath).TrimStart('/');
    byte[]? body = null;
    var type = "text/html; charset=utf-8";
    if (path == "inspect")
    {
        var context = request.Request.QueryString["context"] ?? "";
        var action = actions.GetValueOrDefault(context) ?? "";
        var page = manifest["Actions"]!.AsArray().FirstOrDefault(a => (string?)a!["UUID"] == action)?["PropertyInspectorPath"]
            ?? manifest["PropertyInspectorPath"];
        var actionInfo = new JsonObject { ["action"] = action, ["context"] = context, ["device"] = "dev1",
            ["payload"] = new JsonObject { ["settings"] = settings.GetOrAdd(context, _ => []).DeepClone() } };
        var call = string.Join(",", port, JsonSerializer.Serialize(context), "\"registerPropertyInspector\"",
            JsonSerializer.Serialize(info.ToJsonString()), JsonSerializer.Serialize(actionInfo.ToJsonString()));
        body = Encoding.UTF8.GetBytes($"<iframe id=\"pi\" src=\"/{page}\" style=\"border:0;width:100%;height:95vh\"></iframe>"
            + $"<script>pi.onload = () => pi.contentWindow.connectElgatoStreamDeckSocket({call});</script>");
    }
    else
    {
        var file = Path.GetFullPath(Path.Combine(folder, path));
        if (file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file)) body = File.ReadAllBytes(file);
        type = Path.GetExtension(file) switch
        {
            ".html" => type, ".png" => "image/png", ".svg" => "image/svg+xml", ".js" => "text/javascript",
            ".css" => "text/css", ".json" => "application/json", _ => "application/octet-stream",
        };
    }
    request.Response.StatusCode = body is null ? 404 : 200;
    request.Response.ContentType = type;
    if (body is not null) request.Response.OutputStream.Write(body);
    request.Response.Close();
}

async Task ClientAsync(WebSocket client)
{
    string? inspected = null;
    try
    {
        while (await ReceiveAsync(client) is { } message)
        {
            var name = (string?)message["event"];
            var context = (string?)message["context"] ?? "";
            if (name == "registerPlugin" && (string?)message["uuid"] == uuid) { registered.TrySetResult(client); continue; }
            if (name == "registerPropertyInspector")
            {
                inspectors[client] = inspected = (string?)message["uuid"] ?? "";
                Console.WriteLine("Inspektor angemeldet: " + inspected);
                continue;
            }
            Console.WriteLine((inspected is null ? "Plug-in: " : "Inspektor: ") + Shorten(message).ToJsonString(print));
            if (inspected is null)
            {
                if (name == "setSettings") await StoreAsync(context, message["payload"] ?? message["settings"], true);
                else if (name == "sendToPropertyInspector")
                    foreach (var (inspector, inspectedContext) in inspectors)
                        if (inspectedContext == context) await SendAsync(inspector, message, null);
                // Only base64 data URLs are written to disk. Any other image is printed but not
                // saved or shown.
                if (name == "setImage" && (string?)message["payload"]?["image"] is { } image && image.StartsWith("data:")
                    && image.IndexOf(";base64,") is > 0 and var comma)
                {
                    var file = Path.Combine(output, $"{string.Concat(context.Split(Path.GetInvalidFileNameChars()))}-{Interlocked.Increment(ref images)}.png");
                    File.WriteAllBytes(file, Convert.FromBase64String(image[(comma + 8)..]));
                    Console.WriteLine("  gespeichert: " + file);
                }
            }
            else if (name == "setSettings") await StoreAsync(context, message["payload"], false);
            else if (name == "sendToPlugin")
            {
                message["action"] ??= actions.GetValueOrDefault(context);
                await SendAsync(await registered.Task, message, null);
            }
        }
    }
    catch (WebSocketException) { }
    finally { inspectors.TryRemove(client, out _); }
}

// Stores a key's new settings and answers with didReceiveSettings to the plug-in, and to the
// key's inspectors when the plug-in wrote them.
async Task StoreAsync(string context, JsonNode? value, bool fromPlugin)
{
    settings[context] = value as JsonObject is { } stored ? (JsonObject)stored.DeepClone() : [];
    var message = new JsonObject { ["event"] = "didReceiveSettings", ["action"] = actions.GetValueOrDefault(context),
        ["context"] = context, ["device"] = "dev1", ["payload"] = new JsonObject { ["settings"] = settings[context].DeepClone() } };
    await SendAsync(await registered.Task, message, "Host");
    if (fromPlugin)
        foreach (var (inspector, inspectedContext) in inspectors)
            if (inspectedContext == context) await SendAsync(inspector, message, null);
}

JsonNode Shorten(JsonObject message)
{
    var copy = message.DeepClone();
    if ((string?)copy["payload"]?["image"] is { Length: > 64 } image)
        copy["payload"]!["image"] = $"{image[..40]}…({image.Length} Zeichen)";
    return copy;
}

async Task<JsonObject?> ReceiveAsync(WebSocket client)
{
    var buffer = new byte[65536];
    using var data = new MemoryStream();
    while (true)
    {
        var result = await client.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        data.Write(buffer, 0, result.Count);
        if (result.EndOfMessage) return JsonNode.Parse(data.ToArray()) as JsonObject;
    }
}

async Task SendAsync(WebSocket client, JsonNode message, string? label)
{
    if (label is not null) Console.WriteLine($"{label}: {Shorten((JsonObject)message).ToJsonString(print)}");
    var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
    await sending.WaitAsync();
    try { if (client.State == WebSocketState.Open) await client.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { sending.Release(); }
}

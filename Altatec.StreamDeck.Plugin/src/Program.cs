/*
 * Runs a key-panel plug-in process: Main checks the launch arguments, then PluginConnection
 * connects to the local WebSocket, registers, and handles each incoming JSON event on its own
 * task. Key, settings, title and inspector events become Request objects for ControlClient, and
 * its responses go back to the panel as images, titles, alerts or inspector payloads. Per-key
 * state lives in concurrent dictionaries keyed by the event context. An appearance revision per
 * context rises on every appear, settings or disappear event, so late responses for an older state
 * are dropped. A timer refreshes keys marked live, and failures go to a rotating log file.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Altatec.Control;

namespace Altatec.StreamDeck.Plugin;

/// <summary>
/// Result of a finished key press: the action id captured at key-down and whether the hold reached
/// the long-press threshold.
/// </summary>
internal sealed record CompletedPress(string ActionId, bool LongPress);

/// <summary>
/// Tracks keys currently held down, one entry per context, so a key-up can be matched to its
/// key-down and timed; without a TimeProvider the system clock is used.
/// </summary>
internal sealed class KeyPresses(TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, (string Id, int Revision, long StartedAt)> down = new();

    /// <summary>
    /// Refuses a new press once 128 keys are held, and TryAdd also refuses a second key-down for a
    /// context already down, so the first start time is kept.
    /// </summary>
    internal bool Begin(string context, string id, int revision) =>
        down.Count < 128 && down.TryAdd(context, (id, revision, clock.GetTimestamp()));

    /// <summary>
    /// Removes the entry either way, but yields a press only when the revision matches the one
    /// recorded at key-down, so a settings change in between discards it. A hold of 700 ms or more
    /// is long: 699.9 ms gives false, 700 ms gives true. Returns null when no key-down was
    /// recorded.
    /// </summary>
    internal CompletedPress? Release(string context, int revision) =>
        down.TryRemove(context, out var started) && started.Revision == revision
            ? new(started.Id, clock.GetElapsedTime(started.StartedAt).TotalMilliseconds >= 700)
            : null;

    internal void Cancel(string context) => down.TryRemove(context, out _);
}

internal static class Program
{
    /// <summary>
    /// Returns 2 for unusable launch arguments, 1 when connecting or the session fails with one of
    /// the caught exception types, and 0 when the session ends normally.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string?>();
        // Reads arguments as flag/value pairs such as "-port 1234"; leading dashes are stripped, a
        // trailing flag without a value is ignored, and a later duplicate overwrites an earlier
        // one.
        for (var i = 0; i + 1 < args.Length; i += 2)
            if (args[i].StartsWith('-')) options[args[i].TrimStart('-')] = args[i + 1];
        // The port must parse and lie in 1–65535, a registerEvent value must be present though it
        // is not used further, and the plug-in UUID must not be blank.
        if (!options.TryGetValue("port", out var portText) || !int.TryParse(portText, out var port)
            || port is < 1 or > 65535 || !options.TryGetValue("registerEvent", out var _)
            || !options.TryGetValue("pluginUUID", out var uuid) || string.IsNullOrWhiteSpace(uuid))
        {
            WriteLog("Stream-Deck-Startangaben ungültig.");
            return 2;
        }
        // The using declaration disposes the connection, cancelling its token and closing the
        // socket, whether RunAsync returns or throws.
        try { using var plugin = new PluginConnection(); await plugin.RunAsync(port, uuid!); return 0; }
        catch (Exception e) when (e is IOException or WebSocketException or OperationCanceledException)
        { WriteLog("Stream Deck Start: " + e.GetType().Name); return 1; }
    }

    /// <summary>
    /// Appends one line with an ISO 8601 local timestamp to plugin.log in the control directory;
    /// file errors are swallowed so logging never ends the caller.
    /// </summary>
    internal static void WriteLog(string message)
    {
        try
        {
            Directory.CreateDirectory(ControlPaths.DirectoryPath);
            var path = Path.Combine(ControlPaths.DirectoryPath, "plugin.log");
            // Once the log exceeds 256 KiB it is moved to plugin.log.old, replacing any earlier
            // copy, so at most two files of about that size are kept.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                File.Move(path, path + ".old", true);
            File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + message + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Owns the WebSocket session with the panel software and all per-key state, which the receive
/// loop, handler tasks and live poller share.
/// </summary>
internal sealed class PluginConnection : IDisposable
{
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Allows one send at a time, since a ClientWebSocket does not support concurrent sends.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly ControlClient client = new(Path.Combine(AppContext.BaseDirectory, "altatec.stream.deck.exe"));
    /// <summary>
    /// Its token bounds the connect and is passed to every receive, send and control request;
    /// cancelling it ends polling and pending work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Handler tasks still running; only the receive loop touches this set, so it needs no locking.
    /// </summary>
    private readonly HashSet<Task> operations = [];
    /// <summary>
    /// Appearance revision per context; presses and responses started under an older revision are
    /// ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> appearances = new();
    private readonly KeyPresses presses = new();
    /// <summary>
    /// Last settings seen for open and configure keys, used to add caption fields to later
    /// requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonElement> captionSettings = new();
    /// <summary>
    /// Keys the control application marked live, with the action id and revision they were
    /// registered under.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Id, int Revision)> liveActions = new();

    internal async Task RunAsync(int port, string uuid)
    {
        // The connect gets 10 seconds; the deadline is then removed so the same token governs the
        // whole session.
        lifetime.CancelAfter(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), lifetime.Token);
        lifetime.CancelAfter(Timeout.InfiniteTimeSpan);
        await SendAsync(new { @event = "registerPlugin", uuid });
        // This list request only shows whether the control application answers; a failure is
        // logged but does not stop the plug-in.
        var response = await client.SendAsync(new("list", null, 1), lifetime.Token);
        if (!response.Success) Program.WriteLog("Steuerzentrale beim Start: " + response.Code);
        _ = PollLiveAsync();
        var buffer = new byte[8192];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                // A message may arrive in several frames; they are gathered until EndOfMessage.
                result = await socket.ReceiveAsync(buffer.AsMemory(), lifetime.Token);
                // On a close frame the token is cancelled first, stopping the poller and pending
                // handlers, and the close is acknowledged with a fresh token because lifetime is
                // already cancelled.
                if (result.MessageType == WebSocketMessageType.Close)
                { lifetime.Cancel(); await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); return; }
                // Messages over 1 MiB throw, which ends the receive loop.
                if (message.Length + result.Count > 1024 * 1024)
                    throw new InvalidDataException("Stream-Deck-Nachricht ist zu groß.");
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType != WebSocketMessageType.Text) continue;
            using var json = JsonDocument.Parse(message.ToArray());
            // Finished handlers are pruned first; with 64 still running, further messages are
            // dropped rather than queued.
            operations.RemoveWhere(task => task.IsCompleted);
            if (operations.Count >= 64) continue;
            // The root is cloned because the JsonDocument is disposed when this iteration ends
            // while the handler keeps running.
            operations.Add(HandleSafelyAsync(json.RootElement.Clone()));
        }
    }

    /// <summary>
    /// Runs one event and logs only the exception type for the listed failures, so one bad event
    /// does not stop the receive loop.
    /// </summary>
    private async Task HandleSafelyAsync(JsonElement message)
    {
        try { await HandleAsync(message); }
        catch (Exception e) when (e is IOException or WebSocketException or JsonException or InvalidOperationException or OperationCanceledException or KeyNotFoundException)
        { Program.WriteLog("Aktionsfehler: " + e.GetType().Name); }
    }

    private async Task HandleAsync(JsonElement message)
    {
        if (!message.TryGetProperty("event", out var eventElement) || !message.TryGetProperty("context", out var contextElement)) return;
        var name = eventElement.GetString(); var context = contextElement.GetString()!;
        var action = message.TryGetProperty("action", out var actionElement) ? actionElement.GetString() : "";
        // Raising the revision here makes any appearance or live refresh still in flight for this
        // context discard its result.
        if (name is "willDisappear")
        {
            presses.Cancel(context);
            captionSettings.TryRemove(context, out _);
            liveActions.TryRemove(context, out _);
            appearances.AddOrUpdate(context, 1, (_, value) => value + 1);
            return;
        }
        if (name is "titleParametersDidChange" && message.TryGetProperty("payload", out var titlePayload)
            && titlePayload.TryGetProperty("settings", out var titleSettingsElement)
            && titlePayload.TryGetProperty("title", out var titleElement))
        {
            // Edits a copy of the key's settings so the original can be compared afterwards.
            var settings = JsonNode.Parse(titleSettingsElement.GetRawText()) as JsonObject ?? [];
            var title = titleElement.GetString() ?? "";
            // The title last recorded as the panel's own, or a default per action, is not taken as
            // a caption; for an open key showing "altatec" with nothing recorded, the caption
            // stays unchanged.
            var suppressed = settings["altatecNativeTitle"]?.GetValue<string>()
                ?? (action == "de.altatec.streamdeck.configure" ? "Programme" : "altatec");
            // Titles over 120 characters leave the caption unchanged; an empty title clears it.
            if (title.Length <= 120 && title != suppressed)
            {
                if (title.Length == 0) settings.Remove("altatecCaption"); else settings["altatecCaption"] = title;
                settings["altatecNativeTitle"] = title;
            }
            if (titlePayload.TryGetProperty("titleParameters", out var titleParameters))
            {
                // When the panel shows its own title the caption is not drawn, and the reverse.
                if (titleParameters.TryGetProperty("showTitle", out var showTitle))
                    settings["altatecCaptionDraw"] = !showTitle.GetBoolean();
                // The font size is kept within 6–18, so 24 is stored as 18.
                if (titleParameters.TryGetProperty("fontSize", out var fontSizeElement)
                    && fontSizeElement.TryGetInt32(out var fontSize))
                    settings["altatecCaptionFontSize"] = Math.Clamp(fontSize, 6, 18);
            }
            // Settings are written back only when something changed, compared against a fresh
            // parse of the original.
            if (!JsonNode.DeepEquals(settings, JsonNode.Parse(titleSettingsElement.GetRawText())))
                await SendAsync(new { @event = "setSettings", context, payload = settings });
            return;
        }
        // Both events clear pending presses and live registration and raise the revision, so a
        // key-up or refresh begun under the old settings is discarded.
        if (name is "willAppear" or "didReceiveSettings")
        {
            presses.Cancel(context);
            liveActions.TryRemove(context, out _);
            var revision = appearances.AddOrUpdate(context, 1, (_, value) => value + 1);
            if (action is "de.altatec.streamdeck.open" or "de.altatec.streamdeck.configure"
                && message.TryGetProperty("payload", out var appearancePayload)
                && appearancePayload.TryGetProperty("settings", out var appearanceSettings))
            {
                captionSettings[context] = appearanceSettings.Clone();
                if (action == "de.altatec.streamdeck.configure")
                {
                    // The configure key gets a rendered image, applied only if no newer appearance
                    // event arrived while waiting.
                    var rendered = await client.SendAsync(CaptionRequest("configure-appearance", null, appearanceSettings), lifetime.Token);
                    if (appearances.GetValueOrDefault(context) == revision)
                        await SendAsync(new { @event = "setImage", context, payload = new
                            { target = 0, image = rendered.Image ?? "images/key.png" } });
                    return;
                }
                var id = appearanceSettings.TryGetProperty("actionId", out var idElement) ? idElement.GetString() : null;
                // Only a settings change with an action id registers the assignment; on failure
                // the key shows an alert, the inspector gets the failure response, and no
                // appearance is rendered.
                if (name == "didReceiveSettings" && !string.IsNullOrWhiteSpace(id))
                {
                    var assigned = await client.SendAsync(new("assign", id, 1), lifetime.Token);
                    if (!assigned.Success)
                    {
                        await SendAsync(new { @event = "showAlert", context });
                        await SendAsync(new { @event = "sendToPropertyInspector", action, context, payload = assigned });
                        return;
                    }
                }
                // Without an action id nothing is requested and the key gets the default title and
                // image.
                var response = string.IsNullOrWhiteSpace(id) ? null
                    : await client.SendAsync(CaptionRequest("appearance", id, appearanceSettings), lifetime.Token);
                // Drops the response if the key disappeared or its settings changed while waiting.
                if (!appearances.TryGetValue(context, out var current) || current != revision) return;
                // The title is set only when the control application did not draw the caption into
                // the image.
                if (response?.CaptionRendered is not true)
                    await SendAsync(new { @event = "setTitle", context, payload = new
                        { target = 0, title = response?.Title ?? "altatec" } });
                await SendAsync(new { @event = "setImage", context, payload = new
                    { target = 0, image = response?.Image ?? "images/key.png" } });
                // Live keys are registered under this revision and refreshed once now; later
                // refreshes come from PollLiveAsync.
                if (response?.Live == true && id is not null)
                {
                    liveActions[context] = (id, revision);
                    await RefreshLiveAsync(context, id, revision);
                }
            }
        }
        else if (name is "propertyInspectorDidAppear" or "sendToPlugin")
        {
            // The inspector gets the action list unless sendToPlugin asks for configure or
            // preview.
            var command = "list";
            if (name == "sendToPlugin" && message.TryGetProperty("payload", out var inspectorPayload)
                && inspectorPayload.TryGetProperty("command", out var requested)
                && requested.GetString() == "configure") command = "configure";
            string? previewId = null;
            if (name == "sendToPlugin" && message.TryGetProperty("payload", out var payload)
                && payload.TryGetProperty("command", out var inspectorCommand)
                && inspectorCommand.GetString() == "preview")
            {
                command = "preview";
                previewId = payload.TryGetProperty("actionId", out var previewAction) ? previewAction.GetString() : null;
            }
            var captionRequest = captionSettings.TryGetValue(context, out var settings)
                ? CaptionRequest(command, previewId, settings)
                : new Request(command, previewId, 1, null, command == "preview");
            // A preview takes its caption fields from the inspector payload itself, replacing any
            // stored settings.
            if (command == "preview" && message.TryGetProperty("payload", out var previewPayload))
                captionRequest = CaptionRequest(command, previewId, previewPayload);
            var response = await client.SendAsync(captionRequest, lifetime.Token);
            await SendAsync(new { @event = "sendToPropertyInspector", action, context, payload = response });
        }
        else if (name is "keyDown" or "keyUp")
        {
            Request request;
            // The configure key acts on key-down alone; its key-up is ignored.
            if (action == "de.altatec.streamdeck.configure")
            {
                if (name != "keyDown") return;
                request = new("configure", null, 1);
            }
            else if (action == "de.altatec.streamdeck.open")
            {
                // A key event without a payload throws KeyNotFoundException, which
                // HandleSafelyAsync logs.
                var payload = message.GetProperty("payload");
                if (!payload.TryGetProperty("settings", out var settings)
                    || !settings.TryGetProperty("actionId", out var idElement)
                    || string.IsNullOrWhiteSpace(idElement.GetString()))
                {
                    // Without an assigned action any pending press is cleared, and only key-down
                    // shows an alert.
                    presses.Cancel(context);
                    if (name == "keyDown") await SendAsync(new { @event = "showAlert", context });
                    return;
                }
                // Inside a multi-action the action runs on key-down with no long-press timing.
                if (payload.TryGetProperty("isInMultiAction", out var multiAction)
                    && multiAction.ValueKind == JsonValueKind.True)
                {
                    if (name != "keyDown") return;
                    request = new("execute", idElement.GetString(), 1);
                }
                else
                {
                    // A normal key starts timing on key-down and runs on key-up; for example,
                    // down, an 850 ms hold, then up under the same revision sends execute-long.
                    var revision = appearances.GetValueOrDefault(context);
                    if (name == "keyDown") { presses.Begin(context, idElement.GetString()!, revision); return; }
                    var released = presses.Release(context, revision);
                    if (released is null) return;
                    request = new(released.LongPress ? "execute-long" : "execute", released.ActionId, 1);
                }
            }
            else return;
            // The result is shown on the key, forwarded to the inspector, and its code logged on
            // failure.
            var result = await client.SendAsync(request, lifetime.Token);
            await SendAsync(new { @event = result.Success ? "showOk" : "showAlert", context });
            await SendAsync(new { @event = "sendToPropertyInspector", action, context, payload = result });
            if (!result.Success) Program.WriteLog("Aktion: " + result.Code);
        }
    }

    /// <summary>
    /// Builds a request carrying caption fields from key settings, tolerating missing or wrongly
    /// typed values.
    /// </summary>
    private static Request CaptionRequest(string command, string? id, JsonElement settings)
    {
        string? caption = settings.TryGetProperty("altatecCaption", out var captionElement)
            && captionElement.ValueKind == JsonValueKind.String ? captionElement.GetString() : null;
        if (caption?.Length > 120) caption = caption[..120];
        // Drawing stays on unless the setting is the JSON value false.
        var captionDraw = !settings.TryGetProperty("altatecCaptionDraw", out var drawElement)
            || drawElement.ValueKind != JsonValueKind.False;
        // A missing or non-integer size gives 10; others are clamped, so 4 becomes 6.
        var captionFontSize = settings.TryGetProperty("altatecCaptionFontSize", out var fontSizeElement)
            && fontSizeElement.TryGetInt32(out var size) ? Math.Clamp(size, 6, 18) : 10;
        return new(command, id, 1, caption, captionDraw, captionFontSize);
    }

    /// <summary>
    /// Checks before and after the request that the key is still registered under the same id and
    /// revision, so a key that changed or disappeared meanwhile is left alone.
    /// </summary>
    private async Task RefreshLiveAsync(string context, string id, int revision)
    {
        if (!liveActions.TryGetValue(context, out var entry) || entry != (id, revision)
            || !appearances.TryGetValue(context, out var current) || current != revision) return;
        var response = await client.SendAsync(captionSettings.TryGetValue(context, out var settings)
            ? CaptionRequest("live-appearance", id, settings) : new("live-appearance", id, 1), lifetime.Token);
        if (!liveActions.TryGetValue(context, out var latest) || latest != (id, revision)
            || !appearances.TryGetValue(context, out var latestRevision) || latestRevision != revision) return;
        await SendAsync(new { @event = "setImage", context, payload = new
            { target = 0, image = response.Image ?? "images/unavailable.png" } });
    }

    private async Task PollLiveAsync()
    {
        try
        {
            // Every 15 seconds all live keys refresh concurrently from a snapshot, so keys added
            // or removed during a round do not disturb it; any caught failure, cancellation
            // included, ends polling.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(lifetime.Token))
                await Task.WhenAll(liveActions.ToArray().Select(entry =>
                    RefreshLiveAsync(entry.Key, entry.Value.Id, entry.Value.Revision)));
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException
            or IOException or WebSocketException or JsonException) { }
    }

    private async Task SendAsync<T>(T value)
    {
        // Serialization happens before the lock is taken, so only the socket send waits on it.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Wire.Options));
        await sending.WaitAsync(lifetime.Token);
        try { await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, lifetime.Token); }
        finally { sending.Release(); }
    }

    /// <summary>
    /// Cancels the shared token, stopping the poller and pending work, then disposes the socket.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel(); socket.Dispose();
    }
}

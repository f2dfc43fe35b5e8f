/*
 * The control centre's request handling: answers the plug-in's requests and the shortcut window's
 * presses. Key images are the action's icon run through CounterBadge with the menu's counter, the
 * running dot and, when asked, the caption drawn into the bottom band. Menu tiles are run by the
 * open menu; a closed menu is opened through the launcher and the regular login.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

sealed partial class ControlContext {
    internal async Task<Response> DispatchAsync(Request request, CancellationToken token, bool fromShortcut = false) {
        Catalog catalog;
        try { catalog = store.Load(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException) {
            return new(false, "catalog", "Der altatec-Katalog konnte nicht geladen werden: " + ex.Message);
        }
        switch (request.Command) {
            case "list":
                return new(true, "ok", $"{catalog.Actions.Count} Aktionen", Actions: catalog.Actions
                    .Select(a => new ActionSummary(a.Id, a.Name, LongPressActions.Description(a.MenuId))).ToArray());
            case "configure-appearance":
                return new(true, "ok", "Programme konfigurieren", Image: SelectionIcon.Data);
            case "configure":
                dispatcher.BeginInvoke(new Action(ShowConfiguration));
                return new(true, "ok", "Die Programmliste wird geöffnet.");
            case not ("assign" or "appearance" or "preview" or "live-appearance" or "execute" or "execute-long"):
                return new(false, "unknown-command", $"Unbekannter Befehl „{request.Command}“.");
        }
        if (catalog.Actions.FirstOrDefault(a => a.Id == request.ActionId) is not { } action)
            return new(false, "unknown-action", "Diese Aktion ist nicht mehr im altatec-Katalog. Bitte die Taste neu belegen.");
        if (request.Command == "assign")
            return action.Enabled ? new(true, "ok", $"„{action.Name}“ zugeordnet.") : new(false, "disabled", "Diese Aktion ist deaktiviert.");
        if (request.Command is "appearance" or "preview" or "live-appearance")
            return await Task.Run(() => AppearanceAsync(action, request, token), token);

        bool longPress = request.Command == "execute-long";
        // Enabled actions with a slot are replayed as their shortcut; the run itself comes back
        // through ExecuteShortcut with fromShortcut set.
        if (!fromShortcut && action.Enabled && action.ShortcutSlot != 0) return await ExecuteActionAsync(action, token, false, longPress);
        long ticket = BeginFeedback(action.Name);
        Response? response = null;
        try {
            string? menu = action.Executable.Length > 0 ? action.Executable : MenuPath(catalog);
            if (action.Enabled && action.MenuId.Length > 0 && menu is not null) {
                // The menu runs its own tile and may take the foreground for it.
                var reply = await new MenuClient().SendAsync(menu, request.Command, action.MenuId, token);
                if (reply.Code is not ("menu-unavailable" or "menu-exited")) {
                    Publish(history.Add(action.Name, new CommandResult(reply.Success, reply.Code, reply.Message)));
                    response = new(reply.Success, reply.Code, reply.Message);
                }
            }
            return response ??= await ExecuteActionAsync(action, token, true, longPress);
        } finally {
            EndFeedback(ticket, response?.Success == true, response?.Code ?? "timeout");
        }
    }

    /// <summary>The key image for one action, as the plug-in and the catalog preview show it.</summary>
    internal static async Task<Response> AppearanceAsync(ProgramAction action, Request request, CancellationToken token) {
        string? icon = action.MenuId.Length == 0 ? (File.Exists(action.Executable) ? ExternalProgramIcons.Extract(action.Executable) : null)
            : ExternalMenuPrograms.IsStaticMenu(action.MenuId) ? ExternalProgramIcons.Load(action.MenuId)
            : await MenuAppearance.LoadAsync(action, token);
        MenuReply? counter = action.MenuId.Length > 0 && !ExternalMenuPrograms.IsStaticMenu(action.MenuId) && action.Executable.Length > 0
            ? await new MenuClient().SendAsync(action.Executable, "count", action.MenuId, token) : null;
        bool hasCounter = counter is { Success: true, Count: not null };
        // A stale counter is shown as unknown with the warning mark, never as an old number.
        bool stale = hasCounter && CounterFreshness.IsStale(counter!.RefreshedAt, counter.Stale);
        bool? running = ProgramRunning.Read(action);
        string? caption = string.IsNullOrWhiteSpace(request.Caption) ? null : request.Caption;
        bool drawCaption = request.DrawCaption && caption is not null;
        string? image = CounterBadge.Render(icon, stale ? null : counter?.Count, counter?.NextAppointment, counter?.CurrentAppointment == true,
            stale, running, hasCounter, drawCaption);
        if (drawCaption && image is not null) image = DrawCaption(image, caption!, request.CaptionFontSize);
        return new(true, "ok", action.Name, image, caption ?? action.Name, drawCaption && image is not null, hasCounter || running is not null);
    }

    /// <summary>Writes the caption into the bottom band that CounterBadge's captionSpace leaves free.</summary>
    static string DrawCaption(string image, string caption, int fontSize) {
        using var source = new MemoryStream(Convert.FromBase64String(image[22..]));
        using var bitmap = new Bitmap(source);
        using (var graphics = Graphics.FromImage(bitmap)) {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Font sizes count for the 72-pixel key, so they are doubled on the 144-pixel image.
            using var font = new Font("Segoe UI", Math.Clamp(fontSize, 6, 18) * 2, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            graphics.DrawString(caption, font, Brushes.White, new RectangleF(2, 102, 140, 42), format);
        }
        using var output = new MemoryStream();
        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
    }
}

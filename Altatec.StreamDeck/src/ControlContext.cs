/*
 * Runs the tray side of the deck: a tray icon with a menu, a shortcut window and a local control
 * server whose requests, like shortcut presses, are handed to DispatchAsync. Background work
 * reaches the UI thread through a hidden control, and every such callback checks the lifetime
 * token first so nothing touches disposed controls during shutdown. Actions run either by
 * replaying them through the shortcut window or by launching them directly, after which the result
 * goes into the history and is published to the form and the tray. Stop cancels the token once,
 * then Dispose releases the components.
 */
using System.Runtime.InteropServices;
using Altatec.Control;

namespace Altatec.StreamDeck;

sealed partial class ControlContext : ApplicationContext {
    readonly CatalogStore store = new(ControlPaths.CatalogPath);
    readonly ProgramLauncher launcher = new(new WindowsPrograms());
    readonly ActionHistory history = new(50);
    readonly LaunchFeedback feedback = new(10000);
    readonly ShortcutWindow shortcuts;
    readonly NotifyIcon tray;
    readonly Icon trayIcon = AppBranding.CreateIcon();
    readonly Task server;
    readonly CancellationTokenSource lifetime = new();
    readonly CancellationToken stopToken;
    /// <summary>
    /// Hidden control used only for marshalling: InvokeRequired, Invoke and BeginInvoke work only
    /// once its handle exists on the UI thread.
    /// </summary>
    readonly System.Windows.Forms.Control dispatcher = new();
    CatalogForm? form;
    /// <summary>
    /// Time of the last warning balloon, so failures pop up at most once per 8 seconds.
    /// </summary>
    DateTimeOffset lastNotice;
    bool stopping;
    bool disposed;

    internal ControlContext(bool show) {
        stopToken = lifetime.Token;
        // Reading Handle creates the window handle now, on the constructing UI thread; otherwise
        // BeginInvoke from the server or launcher threads would fail.
        _ = dispatcher.Handle;
        tray = new NotifyIcon {
            Icon = trayIcon,
            Text = "altatec.stream.deck – Steuerzentrale",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        tray.ContextMenuStrip.Items.Add("Programme konfigurieren", null, (_, _) => ShowConfiguration());
        tray.ContextMenuStrip.Items.Add("Beenden", null, (_, _) => ExitThread());
        tray.DoubleClick += (_, _) => ShowConfiguration();
        shortcuts = new ShortcutWindow(ExecuteShortcut);
        shortcuts.Initialize();
        ReloadShortcuts();
        server = new ControlServer((request, token) => DispatchAsync(request, token)).RunAsync(stopToken);
        // Observes the server task so a fault shows an error balloon; cancellation, and any fault
        // after shutdown began, stay silent.
        _ = ObserveServerAsync();
        if (show) ShowConfiguration();
    }

    async Task ObserveServerAsync() {
        try {
            await server;
        } catch (OperationCanceledException) {
            return;
        } catch (Exception ex) {
            if (stopToken.IsCancellationRequested) return;
            tray.ShowBalloonTip(8000, "altatec-Verbindung unterbrochen", ex.Message, ToolTipIcon.Error);
        }
    }

    async Task<Response> ExecuteActionAsync(ProgramAction action, CancellationToken token, bool fromShortcut, bool longPress) {
        // Enabled actions with a shortcut slot that arrive from outside are replayed through the
        // shortcut window on the UI thread; fromShortcut stops that path from looping back here.
        if (!fromShortcut && action.Enabled && action.ShortcutSlot != 0) {
            // Asynchronous continuations keep the awaiting caller from resuming inline on the UI
            // thread when the result is set.
            TaskCompletionSource<Response> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.BeginInvoke(async () => {
                try { completion.TrySetResult(await shortcuts.TriggerAsync(action.Id, longPress ? "execute-long" : "execute")); }
                catch (Exception) { completion.TrySetResult(new Response(false, "shortcut-failed", "Die altatec-Tastenaktion konnte nicht ausgeführt werden.")); }
            }); return await completion.Task.WaitAsync(token);
        }
        // Direct path: launch, record in history, publish, then answer with the same success flag,
        // code and message.
        CommandResult result = await launcher.ExecuteAsync(action, token, longPress);
        Publish(history.Add(action.Name, result));
        return new Response(result.Success, result.Code, result.Message);
    }

    long BeginFeedback(string name) {
        // 0 means "no ticket"; EndFeedback ignores it, so a stopped context or a failed marshal
        // quietly skips feedback.
        if (stopToken.IsCancellationRequested) return 0;
        try { return dispatcher.InvokeRequired ? (long)dispatcher.Invoke(() => feedback.Begin(name)) : feedback.Begin(name); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return 0; }
    }

    void EndFeedback(long ticket, bool success, string code) {
        if (ticket == 0 || stopToken.IsCancellationRequested) return;
        if (dispatcher.InvokeRequired) dispatcher.BeginInvoke(() => EndFeedback(ticket, success, code));
        else feedback.Complete(ticket, success, code);
    }

    static string? MenuPath(Catalog catalog) {
        // Prefers a catalog action whose file name is the menu executable; otherwise the Program
        // Files (x86) default applies only while ALTATEC_STREAM_DECK_HOME is unset or empty, and
        // null is returned when it is set.
        return catalog.Actions.FirstOrDefault(a => string.Equals(Path.GetFileName(a.Executable), "altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase))?.Executable
            ?? (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME"))
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "altatec", "altatecAuswahlmenue.exe")
                : null);
    }

    void ShowConfiguration() {
        if (stopToken.IsCancellationRequested) return;
        // One form at a time: it is reused while alive and recreated after it has been closed and
        // disposed.
        if (form is null || form.IsDisposed) form = new CatalogForm(store, launcher, history, Publish, ReloadShortcuts, shortcuts.Snapshot);
        form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    void ReloadShortcuts() {
        if (stopToken.IsCancellationRequested) return;
        // On a catalog read failure Reload is skipped and only a warning balloon is shown.
        try { shortcuts.Reload(store.Load()); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException) {
            tray.ShowBalloonTip(6000, "altatec-Tastenkürzel", "Katalog konnte nicht geladen werden: " + ex.Message, ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// async void callback for the shortcut window; passing true sends the action straight to the
    /// launcher, and cancellation at shutdown is swallowed.
    /// </summary>
    async void ExecuteShortcut(string actionId) {
        try { shortcuts.Complete(actionId, await DispatchAsync(new Request(shortcuts.CommandFor(actionId), actionId), stopToken, true)); }
        catch (OperationCanceledException) { }
    }

    void Publish(ActionEntry entry) {
        if (stopToken.IsCancellationRequested) return;
        // Reposts itself onto the UI thread and returns, so the code below always runs there.
        if (dispatcher.InvokeRequired) { dispatcher.BeginInvoke(() => Publish(entry)); return; }
        if (form is { IsDisposed: false }) form.ShowResult(entry);
        // Example: failures at 0 s and 5 s both reach the form, but only the first raises a
        // balloon; a failure at 9 s raises another. Titles are cut to 60 characters.
        if (!entry.Result.Success && DateTimeOffset.Now - lastNotice > TimeSpan.FromSeconds(8)) {
            lastNotice = DateTimeOffset.Now;
            string title = "altatec · " + entry.ProgramName;
            tray.ShowBalloonTip(6000, title.Length > 60 ? title[..60] : title, entry.Result.Message, ToolTipIcon.Warning);
        }
    }

    void Stop() {
        // Reached from both ExitThreadCore and Dispose, so it runs once.
        if (stopping) return;
        stopping = true;
        lifetime.Cancel();
        tray.Visible = false;
        form?.Dispose();
    }

    protected override void ExitThreadCore() {
        Stop();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && disposed) return;
        if (disposing) {
            disposed = true;
            // Stop comes first so cancelled callbacks bail out before the dispatcher and the other
            // components are disposed.
            Stop();
            feedback.Dispose();
            shortcuts.Dispose();
            tray.Dispose();
            trayIcon.Dispose();
            dispatcher.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}

/*
 * Binds panel actions to global hotkeys on a message-only window and lets callers trigger one and
 * await its reply. Reload registers a hotkey for each enabled action that has a slot. TriggerAsync
 * sends that key combination, WndProc receives the hotkey message and passes the action id to
 * execute, and the reply arrives through Complete. Initialize must run first, because registration
 * needs the window handle.
 */
namespace Altatec.StreamDeck;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using Altatec.Control;

internal sealed class ShortcutWindow(Action<string> execute) : NativeWindow, IDisposable
{
    private readonly Dictionary<int, string> actions = [];
    private readonly List<ShortcutRegistration> registrations = [];
    private readonly Dictionary<string, TaskCompletionSource<Response>> pending = [];
    private readonly Dictionary<string, string> pendingCommands = [];

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// Tells the execute handler which command a trigger requested; a hotkey with no pending
    /// trigger counts as execute.
    /// </summary>
    internal string CommandFor(string id) => pendingCommands.GetValueOrDefault(id, "execute");

    internal async Task<Response> TriggerAsync(string id, string command = "execute")
    {
        // A repeated trigger while one is in flight shares its reply when the command matches and
        // is refused otherwise.
        if (pending.TryGetValue(id, out var earlier))
        {
            return pendingCommands[id] == command ? await earlier.Task :
                new(false, "action-busy", "Die andere Tastenaktion läuft noch. Bitte kurz warten.");
        }
        if (registrations.SingleOrDefault(r => r.ActionId == id && r.Registered) is not { } registration)
        {
            return new(false, "shortcut-unavailable", "Das altatec-Tastenkürzel ist nicht verfügbar.");
        }
        // Asynchronous continuations keep Complete from running the awaiting caller, and its
        // cleanup, inside its own call.
        var response = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending.Add(id, response);
        pendingCommands.Add(id, command);
        try
        {
            if (!RegisteredShortcut.Send(ShortcutDefinition.ForSlot(registration.Slot)))
            {
                return new(false, "shortcut-input", "Bitte gedrückte Strg-, Umschalt-, Alt- oder Windows-Tasten loslassen und erneut versuchen.");
            }
            try { return await response.Task.WaitAsync(TimeSpan.FromSeconds(23)); }
            catch (TimeoutException)
            {
                return new(false, "shortcut-timeout", "Die altatec-Tastenaktion hat nicht rechtzeitig geantwortet. Bitte den Aktionsverlauf prüfen.");
            }
        }
        finally
        {
            // Removal on every exit means a reply arriving after a timeout or failed send finds no
            // entry and is ignored.
            pending.Remove(id);
            pendingCommands.Remove(id);
        }
    }

    internal void Initialize()
    {
        CreateHandle(new CreateParams { Caption = "altatec.stream.deck shortcuts", Parent = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new(-3) : IntPtr.Zero });
    }

    internal void Complete(string id, Response response)
    {
        if (pending.TryGetValue(id, out var waiting)) waiting.TrySetResult(response);
    }

    internal IReadOnlyList<ShortcutRegistration> Snapshot() => registrations.ToArray();

    internal void Reload(Catalog catalog)
    {
        // Validation runs before any hotkey is released, so an exception from it leaves the
        // current registrations intact.
        catalog.Validate();
        foreach (var slot in actions.Keys) UnregisterHotKey(Handle, slot);
        actions.Clear();
        registrations.Clear();
        foreach (var action in catalog.Actions.Where(a => a.Enabled && a.ShortcutSlot != 0))
        {
            var shortcut = ShortcutDefinition.ForSlot(action.ShortcutSlot);
            // 0x4000 is the no-repeat modifier, so holding the keys fires once, and the slot
            // doubles as the hotkey id. Failed registrations are listed but never enter actions.
            var active = RegisterHotKey(Handle, shortcut.Slot, shortcut.Modifiers | 0x4000, shortcut.VirtualKey);
            if (active) actions.Add(shortcut.Slot, action.Id);
            registrations.Add(new(action.Id, action.Name, shortcut.Slot, shortcut.Label,
                active, active ? "Bereit" :
                "Tastenkürzel nicht verfügbar. Bitte ein anderes wählen."));
        }
    }

    protected override void WndProc(ref Message message)
    {
        // 0x0312 is WM_HOTKEY; its WParam carries the id given to RegisterHotKey, which is the
        // slot.
        if (message.Msg == 0x0312 && actions.TryGetValue(message.WParam.ToInt32(), out var action))
        {
            execute(action);
            return;
        }
        base.WndProc(ref message);
    }

    public void Dispose()
    {
        foreach (var slot in actions.Keys) UnregisterHotKey(Handle, slot);
        actions.Clear();
        DestroyHandle();
    }
}

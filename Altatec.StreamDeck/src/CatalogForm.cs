/*
 * Keeps a catalog of launchable programs in `store` and shows it in a searchable list, with one
 * tab for the catalog and one for recent results. Every change follows the same path: load a fresh
 * catalog from `store`, build an updated copy, save it, then let `Reload` read the file back,
 * re-register shortcuts and redraw the list. The `catalog` field is only a snapshot for drawing,
 * so edits never start from it. Dialog and file handlers run inside `Guard`, which turns the
 * expected I/O, JSON, access and argument exceptions into message boxes. Running an entry goes
 * through `launcher`, is recorded in `history`, and the entry is handed to `publish`.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

internal sealed class CatalogForm : Form
{
    /// <summary>
    /// The only persisted catalog; its `FilePath` is also used to open the catalog folder and to
    /// refuse exports onto the same file.
    /// </summary>
    private readonly CatalogStore store;
    private readonly ProgramLauncher launcher;
    private readonly ActionHistory history;
    /// <summary>
    /// Receives the `ActionEntry` that `history.Add` returns after each run started from this form.
    /// </summary>
    private readonly Action<ActionEntry> publish;
    private readonly Action reloadShortcuts;
    /// <summary>
    /// Read on every redraw to find shortcuts that failed to register.
    /// </summary>
    private readonly Func<IReadOnlyList<ShortcutRegistration>> shortcutStatus;
    /// <summary>
    /// Last loaded snapshot, read only by `RenderPrograms` and the status count; it stays empty
    /// until the form is first shown.
    /// </summary>
    private Catalog catalog = new();
    private readonly TextBox search = new() { Width = 400, PlaceholderText = "Programme suchen …" };
    /// <summary>
    /// Single selection keeps `Selected` unambiguous; each item's `Tag` holds its `ProgramAction`.
    /// </summary>
    private readonly ListView list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
    };
    private readonly ListView recent = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
    };
    private readonly Label status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 52,
        Padding = new Padding(12),
        AutoEllipsis = true,
    };
    private readonly ButtonPreview preview = new();

    internal CatalogForm(CatalogStore store, ProgramLauncher launcher, ActionHistory history,
        Action<ActionEntry> publish, Action reloadShortcuts,
        Func<IReadOnlyList<ShortcutRegistration>> shortcutStatus)
    {
        this.store = store;
        this.launcher = launcher;
        this.history = history;
        this.publish = publish;
        this.reloadShortcuts = reloadShortcuts;
        this.shortcutStatus = shortcutStatus;
        AppBranding.Apply(this);
        Text = "altatec.stream.deck · Programme";
        Font = new Font("Segoe UI", 10F);
        Size = new Size(1080, 650);
        MinimumSize = new Size(820, 500);
        StartPosition = FormStartPosition.CenterScreen;

        var guide = new Label
        {
            Dock = DockStyle.Top,
            Height = 76,
            Padding = new Padding(16, 12, 16, 8),
            Text = "Deine altatec-Programme auf Tastendruck\nProgramme hier hinterlegen. Die Tasten belegst du anschließend in der Stream-Deck-Software mit der Aktion „altatec · Programm öffnen“.",
        };

        list.Columns.Add("Programm", 230);
        list.Columns.Add("EXE-Datei", 510);
        list.Columns.Add("Aktiv", 65);
        list.Columns.Add("Datei", 105);
        list.Columns.Add("Globales Tastenkürzel", 310);
        // Double-click does nothing when no single item is selected, because `EditSelected` checks
        // `Selected` first.
        list.DoubleClick += (_, _) => EditSelected();

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(12, 6, 8, 6),
            WrapContents = true,
            AutoScroll = true,
        };
        // Edit, remove and executable import wrap themselves in `Guard`, while refresh, run and
        // copy catch their own exceptions.
        AddButton(buttons, "Einrichtung prüfen", (_, _) => Guard(ShowSetup));
        AddButton(buttons, "altatec-Menüpunkte", (_, _) => Guard(ChooseMenu));
        AddButton(buttons, "Programme finden", (_, _) => Guard(DiscoverPrograms));
        AddButton(buttons, "Hinzufügen", (_, _) => Guard(() => Edit(null)));
        AddButton(buttons, "Bearbeiten", (_, _) => EditSelected());
        AddButton(buttons, "Entfernen", (_, _) => RemoveSelected());
        AddButton(buttons, "EXE-Dateien wählen", (_, _) => ImportExecutables());
        // The handler awaits the launch, so the window stays responsive while the program opens.
        AddButton(buttons, "Ausführen", async (_, _) => await ExecuteSelectedAsync());
        AddButton(buttons, "Kennung kopieren", (_, _) => CopyId());
        AddButton(buttons, "Importieren", (_, _) => Guard(ImportCatalog));
        AddButton(buttons, "Exportieren", (_, _) => Guard(ExportCatalog));
        AddButton(buttons, "Aktualisieren", (_, _) => Reload());

        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 4, 8, 4) };
        searchRow.Controls.Add(search);
        // Each keystroke redraws the list from the cached snapshot without rereading the file.
        search.TextChanged += (_, _) => RenderPrograms();

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var programsTab = new TabPage("Programme");
        // Windows Forms docks controls in reverse order of adding, so `buttons` sits at the very
        // top with the search row beneath it, and the Fill list takes the space that is left.
        programsTab.Controls.Add(list);
        programsTab.Controls.Add(preview);
        // The preview gets null when the selection is cleared.
        list.SelectedIndexChanged += async (_, _) => await preview.ShowAsync(Selected);
        programsTab.Controls.Add(searchRow);
        programsTab.Controls.Add(buttons);
        recent.Columns.Add("Zeit", 90);
        recent.Columns.Add("Programm", 220);
        recent.Columns.Add("Ergebnis", 660);
        var historyTab = new TabPage("Letzte Aktionen");
        historyTab.Controls.Add(recent);
        tabs.TabPages.Add(programsTab);
        tabs.TabPages.Add(historyTab);

        var autostart = new CheckBox
        {
            Text = "Bei Windows-Anmeldung starten",
            AutoSize = true,
            Margin = new Padding(4, 7, 20, 0),
        };
        // Set while the checkbox is changed from code, so the handler does not write to the
        // registry in response.
        bool loadingAutostart = true;
        // The box is checked only when the Run key holds a string value under that name; a missing
        // key leaves `run` null and the box unchecked.
        using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            autostart.Checked = run?.GetValue("altatec.stream.deck") is string;
        loadingAutostart = false;
        autostart.CheckedChanged += (_, _) =>
        {
            if (loadingAutostart) return;
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (autostart.Checked)
                    run.SetValue("altatec.stream.deck", $"\"{Environment.ProcessPath}\" --background");
                else
                    run.DeleteValue("altatec.stream.deck", false);
                status.Text = "Autostart-Einstellung gespeichert.";
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // Flips the box back under the flag, so the displayed state keeps matching the
                // registry and the revert does not trigger another write.
                loadingAutostart = true;
                autostart.Checked = !autostart.Checked;
                loadingAutostart = false;
                ShowError(ex);
            }
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12, 8, 8, 4) };
        bottom.Controls.Add(autostart);
        AddButton(bottom, "Katalogordner öffnen", (_, _) => Guard(() =>
        {
            // Creates the folder first so the shell always has an existing folder to open.
            Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(store.FilePath)!) { UseShellExecute = true });
        }));

        Controls.Add(tabs);
        Controls.Add(guide);
        Controls.Add(status);
        Controls.Add(bottom);

        // Catalog and history are loaded only when the window is first shown.
        Shown += (_, _) =>
        {
            Reload();
            RefreshHistory();
            // `BeginInvoke` queues the setup dialog to open after the `Shown` handler returns; it
            // runs only while the marker file is missing.
            if (!File.Exists(Path.Combine(ControlPaths.DirectoryPath, "setup-completed.txt")))
                BeginInvoke(() => Guard(ShowSetup));
        };
    }

    private static void AddButton(System.Windows.Forms.Control parent, string text, EventHandler handler)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 32, Padding = new Padding(7, 0, 7, 0) };
        button.Click += handler;
        parent.Controls.Add(button);
    }

    /// <summary>
    /// Null when nothing is selected or the item's `Tag` is not a `ProgramAction`.
    /// </summary>
    private ProgramAction? Selected => list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as ProgramAction : null;

    /// <summary>
    /// On a caught error the previous snapshot and list stay as they were. With 3 entries the
    /// status reads "3 Programme · …".
    /// </summary>
    private void Reload()
    {
        try
        {
            catalog = store.Load();
            // Shortcuts are re-registered before drawing, because `RenderPrograms` reads their
            // registration state.
            reloadShortcuts();
            RenderPrograms();
            status.Text = catalog.Actions.Count == 0
                ? "Noch keine Programme hinterlegt. Über „Programme finden“ kannst du die gewünschten Programme auswählen."
                : $"{catalog.Actions.Count} Programme · Änderungen werden sofort gespeichert. Schließen lässt die Steuerzentrale im Hintergrund weiterlaufen.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            ShowError(ex);
        }
    }

    private void RenderPrograms()
    {
        // Keeps the selected Id so the same entry is selected again after the rebuild; if the
        // filter hides it, nothing ends up selected.
        string? selected = Selected?.Id;
        // An empty filter matches every entry, because `Contains("")` is always true.
        string filter = search.Text.Trim();
        // Action Ids must be unique here, since `ToDictionary` throws `ArgumentException` on a
        // duplicate key.
        var shortcuts = shortcutStatus().ToDictionary(s => s.ActionId, StringComparer.Ordinal);
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (var action in catalog.Actions.Where(a => a.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || a.Executable.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Slot 0 means no shortcut and shows a dash. A slot whose registration failed
                // shows its label followed by " · nicht verfügbar"; entries missing from
                // `shortcutStatus` show the label alone.
                string shortcut = action.ShortcutSlot == 0
                    ? "–"
                    : ShortcutDefinition.ForSlot(action.ShortcutSlot).Label;
                if (shortcuts.TryGetValue(action.Id, out var registration) && !registration.Registered)
                    shortcut += " · nicht verfügbar";
                var item = new ListViewItem(
                [
                    action.Name, action.Executable, action.Enabled ? "Ja" : "Nein",
                    File.Exists(action.Executable) ? "Vorhanden" : "Fehlt",
                    shortcut,
                ])
                { Tag = action, ForeColor = action.Enabled ? SystemColors.WindowText : SystemColors.GrayText };
                list.Items.Add(item);
                item.Selected = action.Id == selected;
            }
        }
        finally
        {
            list.EndUpdate();
        }
    }

    internal void RefreshHistory()
    {
        // Rebuilt in full from `history.Snapshot()`; times are shown in local time and failed
        // results in dark red.
        recent.Items.Clear();
        foreach (var entry in history.Snapshot())
        {
            recent.Items.Add(new ListViewItem([entry.Time.ToLocalTime().ToString("HH:mm:ss"), entry.ProgramName, entry.Result.Message])
            {
                ForeColor = entry.Result.Success ? SystemColors.WindowText : Color.DarkRed,
            });
        }
    }

    /// <summary>
    /// Lets callers outside this form show a result both in the history tab and in the status line.
    /// </summary>
    internal void ShowResult(ActionEntry entry)
    {
        RefreshHistory();
        status.Text = $"{entry.ProgramName}: {entry.Result.Message}";
    }

    private void ShowSetup()
    {
        using var setup = new FirstRunSetup(store, launcher);
        setup.ShowDialog(this);
        // Reloads no matter how the dialog closed, since the setup dialog was given `store` and
        // `launcher`.
        Reload();
    }

    private void ChooseMenu()
    {
        // Reuses the path of an existing entry whose file name matches case-insensitively;
        // otherwise it falls back to the `altatec` folder under Program Files (x86).
        string? known = store.Load().Actions
            .FirstOrDefault(a => string.Equals(Path.GetFileName(a.Executable), "altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase))?.Executable;
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "altatec", "altatecAuswahlmenue.exe");
        using var picker = new MenuPicker(known ?? fallback, launcher);
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        // Adds to a fresh load, passing `RegisteredShortcut.IsAvailable` as a delegate.
        Save(MenuCatalog.Add(store.Load(), picker.Executable, picker.Selection, RegisteredShortcut.IsAvailable));
        status.Text = "Menüpunkte übernommen. In Stream Deck die altatec-Aktion auf eine freie Taste ziehen und den Menüpunkt auswählen. Name, Symbol und Tastenkürzel werden automatisch eingerichtet.";
    }

    private void DiscoverPrograms()
    {
        using var picker = new ProgramPicker();
        if (picker.ShowDialog(this) == DialogResult.OK)
            Save(CatalogOperations.AddPrograms(store.Load(), picker.Selection));
    }

    private void ImportCatalog()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Programmkatalog importieren",
            Filter = "altatec-Programmkatalog (*.json)|*.json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // `FileNotFoundException` derives from `IOException`, so `Guard` shows it as a message
        // box.
        if (!File.Exists(dialog.FileName)) throw new FileNotFoundException("Die ausgewählte Katalogdatei wurde nicht gefunden.");
        var imported = new CatalogStore(dialog.FileName).Load();
        // This first merge only counts the changes; when `Added` is 0 the import stops without
        // asking.
        var merge = CatalogOperations.Merge(store.Load(), imported);
        if (merge.Added == 0)
        {
            status.Text = "Alle importierten Aktionen sind bereits unverändert vorhanden.";
            return;
        }
        if (MessageBox.Show(this, $"{merge.Added} neue Aktionen übernehmen? {merge.Unchanged} vorhandene Aktionen bleiben unverändert. Dateipfade beziehen sich auf den ursprünglichen Rechner.", "Programmkatalog importieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The merge is redone against a fresh load after the prompt, so anything saved while the
        // question was open is kept. The counts shown in the prompt may therefore differ from what
        // is actually saved.
        Save(CatalogOperations.Merge(store.Load(), imported).Catalog);
    }

    private void ExportCatalog()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Programmkatalog exportieren",
            Filter = "altatec-Programmkatalog (*.json)|*.json",
            FileName = "altatec-programmkatalog.json",
            DefaultExt = "json",
            AddExtension = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Compares the full path case-insensitively with `store.FilePath`; the exception is turned
        // into a message box by `Guard`.
        if (string.Equals(Path.GetFullPath(dialog.FileName), store.FilePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Für den Export bitte eine separate Datei wählen.");
        // Exports a fresh load, not the cached snapshot.
        new CatalogStore(dialog.FileName).Save(store.Load());
        status.Text = "Programmkatalog exportiert. Aktionskennungen bleiben erhalten.";
    }

    private void Guard(Action action)
    {
        // Exception types outside the filter are not caught here.
        try { action(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            ShowError(ex);
        }
    }

    private void Save(Catalog updated)
    {
        try
        {
            store.Save(updated);
            // Reloading after the write makes the list, the shortcuts and the status all reflect
            // the saved file.
            Reload();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            ShowError(ex);
        }
    }

    private void EditSelected() => Guard(() =>
    {
        if (Selected is { } action) Edit(action);
    });

    /// <summary>
    /// Null means add. Any entry with the result's Id is removed and the result appended, so an
    /// edit replaces in place and an add appends. The list is then sorted by name, so renaming
    /// "Zeta" to "Alpha" moves it to the front.
    /// </summary>
    private void Edit(ProgramAction? action)
    {
        using var dialog = new ActionDialog(action);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var fresh = store.Load();
        var actions = fresh.Actions.Where(a => a.Id != dialog.Result.Id).ToList();
        actions.Add(dialog.Result);
        // The `with` copy keeps all other catalog properties unchanged.
        Save(fresh with { Actions = actions.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList() });
    }

    private void RemoveSelected() => Guard(RemoveSelectedCore);

    private void RemoveSelectedCore()
    {
        var action = Selected;
        if (action == null) return;
        if (MessageBox.Show(this, $"„{action.Name}“ aus dem Katalog entfernen? Zugeordnete Tasten sind danach ohne Funktion.", "Aktion entfernen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var fresh = store.Load();
        // Removes by Id from a fresh load; if the entry is already gone, the catalog is saved
        // unchanged.
        Save(fresh with { Actions = fresh.Actions.Where(a => a.Id != action.Id).ToList() });
    }

    private void ImportExecutables() => Guard(ImportExecutablesCore);

    private void ImportExecutablesCore()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "altatec-Programme auswählen",
            Filter = "Windowsprogramme (*.exe)|*.exe",
            Multiselect = true,
        };
        string altatecFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "altatec");
        if (Directory.Exists(altatecFolder)) dialog.InitialDirectory = altatecFolder;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The display name is the file name without its extension, so `C:\x\Tool.exe` becomes
        // "Tool".
        Save(CatalogOperations.AddPrograms(store.Load(), dialog.FileNames.Select(file => new DiscoveredProgram(Path.GetFileNameWithoutExtension(file), file))));
    }

    private async Task ExecuteSelectedAsync()
    {
        var selected = Selected;
        if (selected == null) return;
        status.Text = "Programm wird geöffnet …";
        // The 25-second token is passed to the launcher and disposed when the method ends.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        try
        {
            // The entry is reread by Id so that edits saved since the list was drawn are used for
            // the run.
            var fresh = store.Load().Actions.SingleOrDefault(a => a.Id == selected.Id);
            // An entry removed in the meantime produces a failed result with code "unknown-action"
            // instead of an exception, and that result is still recorded.
            var result = fresh == null
                ? new CommandResult(false, "unknown-action", "Die Aktion wurde zwischenzeitlich entfernt.")
                : await launcher.ExecuteAsync(fresh, deadline.Token, false);
            // History records the name from the list selection, not the name in the freshly loaded
            // entry.
            publish(history.Add(selected.Name, result));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // The form may have been closed while the launch was awaited, so no message box is
            // shown once it is disposed.
            if (!IsDisposed) ShowError(ex);
        }
    }

    private void CopyId()
    {
        if (Selected is not { } action) return;
        try
        {
            // `Clipboard.SetText` throws `ExternalException` when the clipboard cannot be opened.
            Clipboard.SetText(action.Id);
            status.Text = "Aktionskennung kopiert: " + action.Id;
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            ShowError(ex);
        }
    }

    private void ShowError(Exception exception)
    {
        // Shows only the exception message, with the form as the owner window.
        MessageBox.Show(this, exception.Message, "altatec.stream.deck", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

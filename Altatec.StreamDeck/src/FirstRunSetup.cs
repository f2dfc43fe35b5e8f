/*
 * The "Einrichtung prüfen" dialog: checks the selection menu's path, the login starter beside it,
 * the menu's counter wiring and the data folder, can open the menu through the regular login, and
 * on confirmation saves the menu into the catalog and writes the setup marker.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

/// <summary>
/// Checks whether the selection menu at the typed path can be used and, on confirmation, records
/// it. Check runs four independent tests and returns a SetupReport whose CanSave gates the accept
/// button. Run repeats Check on the current text and refills the list. Opening the menu through the
/// launcher is followed by another Run. Complete runs Check once more before it writes anything,
/// adds the menu to the catalog unless it is already listed, and then writes the setup marker.
/// </summary>
internal sealed class FirstRunSetup : Form {
    readonly CatalogStore store;
    readonly TextBox path = new() { Dock = DockStyle.Fill };
    readonly ListView checks = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    readonly Button accept = new() { Text = "Einrichtung abschließen", AutoSize = true };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12) };
    readonly CancellationTokenSource lifetime = new();
    SetupReport? report;

    internal FirstRunSetup(CatalogStore store, ProgramLauncher launcher) {
        this.store = store;
        Text = "Einrichtung prüfen";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(760, 420);
        StartPosition = FormStartPosition.CenterParent;
        // Prefills the path from the first catalog action whose file is altatecAuswahlmenue.exe,
        // compared case-insensitively, and otherwise from
        // ControlPaths.FindClassicAltatecExecutable.
        path.Text = store.Load().Actions.FirstOrDefault(a => string.Equals(Path.GetFileName(a.Executable), "altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase))?.Executable
            ?? ControlPaths.FindClassicAltatecExecutable();
        checks.Columns.Add("Prüfung", 250);
        checks.Columns.Add("Ergebnis", 80);
        checks.Columns.Add("Hinweis", 390);
        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(12), ColumnCount = 2 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.Controls.Add(path, 0, 0);
        var recheck = new Button { Text = "Prüfen", AutoSize = true };
        recheck.Click += (_, _) => Run();
        top.Controls.Add(recheck, 1, 0);
        // With right-to-left flow, the first button added (Schließen) ends up rightmost and the
        // open button leftmost.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        var open = new Button { Text = "Auswahlmenü öffnen", AutoSize = true };
        open.Click += async (_, _) => {
            var result = await launcher.ExecuteAsync(new ProgramAction { Name = "altatec-Auswahlmenü", Executable = path.Text.Trim() }, lifetime.Token);
            // The launch is awaited, so the form may have closed meanwhile; the status and checks
            // are touched only while it still exists.
            if (!IsDisposed) { status.Text = result.Message; Run(); }
        };
        accept.Click += (_, _) => Complete();
        buttons.Controls.Add(new Button { Text = "Schließen", AutoSize = true, DialogResult = DialogResult.Cancel });
        buttons.Controls.Add(accept);
        buttons.Controls.Add(open);
        Controls.Add(checks);
        Controls.Add(top);
        Controls.Add(status);
        Controls.Add(buttons);
        // Cancels a launch still pending from the open button once the window is closed.
        FormClosed += (_, _) => lifetime.Cancel();
        Run();
    }

    internal static SetupReport Check(string menu) {
        // Relative paths and empty text fail here, which also guarantees that GetDirectoryName
        // below has a folder to return.
        bool found = Path.IsPathFullyQualified(menu) && File.Exists(menu)
            && string.Equals(Path.GetFileName(menu), "altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase);
        bool login = found && File.Exists(Path.Combine(Path.GetDirectoryName(menu)!, "ALTATEC.exe"));
        string counters = "Das Auswahlmenü wurde nicht gefunden.";
        bool wired = false;
        if (found) {
            try {
                // A failed or negative counter check is reported but does not block saving; only
                // found, login and writable do.
                wired = MenuCompatibility.HasConfiguredCounters(menu);
                counters = wired ? "Zähler und Schnellaktionen sind angebunden." : "Dieses Auswahlmenü liefert keine Stream-Deck-Zähler. Die Tasten funktionieren ohne Zähler.";
            } catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException) {
                counters = "Das Auswahlmenü konnte nicht gelesen werden: " + ex.Message;
            }
        }
        bool writable;
        try {
            Directory.CreateDirectory(ControlPaths.DirectoryPath);
            // A uniquely named file is written and deleted to prove write access, so no existing
            // file is touched.
            var probe = Path.Combine(ControlPaths.DirectoryPath, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            writable = true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { writable = false; }
        return new(menu, found && login && writable, [
            new("Auswahlmenü gefunden", found, found ? menu : "Bitte den Pfad zu altatecAuswahlmenue.exe angeben."),
            new("altatec-Anmeldung (ALTATEC.exe)", login, login ? "Vorhanden; das Menü wird über die Anmeldung geöffnet." : "ALTATEC.exe fehlt neben dem Auswahlmenü."),
            new("Stream-Deck-Zähler", wired, counters),
            new("Datenordner beschreibbar", writable, ControlPaths.DirectoryPath),
        ]);
    }

    void Run() {
        report = Check(path.Text.Trim());
        checks.Items.Clear();
        foreach (var check in report.Checks)
            checks.Items.Add(new ListViewItem([check.Name, check.Good ? "OK" : "Fehlt", check.Detail]) { ForeColor = check.Good ? SystemColors.WindowText : Color.DarkRed });
        accept.Enabled = report.CanSave;
    }

    void Complete() {
        // Checks again right before saving, so a file removed since the last check is caught.
        Run();
        if (report is not { CanSave: true }) return;
        try {
            var catalog = store.Load();
            // The executable path is compared case-insensitively, so a menu already in the catalog
            // is not added twice.
            if (!catalog.Actions.Any(a => string.Equals(a.Executable, report.MenuPath, StringComparison.OrdinalIgnoreCase)))
                store.Save(catalog with { Actions = [.. catalog.Actions, new ProgramAction { Name = "altatec-Auswahlmenü", Executable = report.MenuPath, WorkingDirectory = Path.GetDirectoryName(report.MenuPath)! }] });
            File.WriteAllText(Path.Combine(ControlPaths.DirectoryPath, "setup-completed.txt"), DateTimeOffset.Now.ToString("O") + " " + report.MenuPath + Environment.NewLine);
            DialogResult = DialogResult.OK;
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) {
            status.Text = ex.Message;
        }
    }
}

/*
 * Modal dialog that scans a chosen folder in the background with ProgramDiscovery.Scan and lists
 * the results with check boxes, filtered by the search text, without running anything it finds.
 * Checked executables live in a set separate from the list, so a selection survives re-filtering;
 * changing the folder text discards both results and selection. A scan starts automatically when
 * the dialog is shown and the default folder exists. The accept button is enabled only while
 * something is selected and no scan is running, and Selection returns the checked entries from the
 * current results.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

sealed class ProgramPicker : Form {
    readonly TextBox directory = new() { Dock = DockStyle.Fill };
    readonly TextBox search = new() { Dock = DockStyle.Fill, PlaceholderText = "Programme nach Name oder Dateiname filtern …" };
    readonly ListView programs = new() { Dock = DockStyle.Fill, CheckBoxes = true, View = View.Details, FullRowSelect = true };
    readonly Label summary = new() { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(10, 8, 0, 0) };
    readonly Button scan = new() { Text = "Ordner durchsuchen", AutoSize = true };
    readonly Button accept = new() { Text = "Auswahl übernehmen", AutoSize = true, Enabled = false };
    /// <summary>
    /// Keyed by executable path, ignoring case, so checks persist while the filter hides and
    /// rebuilds items.
    /// </summary>
    readonly HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
    readonly CancellationTokenSource lifetime = new();
    IReadOnlyList<DiscoveredProgram> found = Array.Empty<DiscoveredProgram>();
    /// <summary>
    /// True while Render rebuilds the list, because adding pre-checked items raises ItemChecked,
    /// which must not change the selection.
    /// </summary>
    bool refreshing;

    /// <summary>
    /// Keeps the scan order and drops any selected path that is missing from the current results.
    /// </summary>
    internal IReadOnlyList<DiscoveredProgram> Selection => found.Where(p => selected.Contains(p.Executable)).ToArray();

    internal ProgramPicker() {
        Text = "altatec-Programme finden";
        Font = new Font("Segoe UI", 10);
        Size = new Size(990, 620);
        MinimumSize = new Size(760, 450);
        StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel top = new() { Dock = DockStyle.Top, Height = 130, Padding = new Padding(12), ColumnCount = 3, RowCount = 3 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.Controls.Add(new Label { Text = "Programmordner auswählen und gewünschte EXE-Dateien markieren. Es wird kein gefundenes Programm ausgeführt.", Dock = DockStyle.Fill }, 0, 0);
        // The control added last is the intro label, so it spans all three columns.
        top.SetColumnSpan(top.Controls[top.Controls.Count - 1], 3);
        top.Controls.Add(directory, 0, 1);
        Button browse = new() { Text = "Ordner wählen …", AutoSize = true };
        browse.Click += (_, _) => { using FolderBrowserDialog dialog = new() { Description = "Ordner der altatec-Programme", InitialDirectory = directory.Text, UseDescriptionForTitle = true }; if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = dialog.SelectedPath; };
        top.Controls.Add(browse, 1, 1);
        top.Controls.Add(scan, 2, 1);
        top.Controls.Add(search, 0, 2);
        top.SetColumnSpan(search, 3);

        programs.Columns.Add("Programm", 300);
        programs.Columns.Add("EXE-Datei", 600);
        programs.ItemChecked += (_, e) => { if (refreshing || e.Item.Tag is not DiscoveredProgram program) return; if (e.Item.Checked) selected.Add(program.Executable); else selected.Remove(program.Executable); UpdateSummary(); };
        search.TextChanged += (_, _) => Render();
        // Every edit, even a single keystroke, clears the results, so the list never shows
        // programs from another folder.
        directory.TextChanged += (_, _) => { found = Array.Empty<DiscoveredProgram>(); selected.Clear(); Render(); };
        scan.Click += async (_, _) => await ScanAsync();
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 6, 8, 6), FlowDirection = FlowDirection.RightToLeft };
        Button cancel = new() { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Setting DialogResult closes the modal dialog; with an empty selection the click does
        // nothing.
        accept.Click += (_, _) => { if (Selection.Count > 0) DialogResult = DialogResult.OK; };
        buttons.Controls.Add(accept);
        buttons.Controls.Add(cancel);

        // Docked controls added later are laid out first, so buttons and summary claim the bottom,
        // top the top, and the list fills what remains.
        Controls.Add(programs);
        Controls.Add(top);
        Controls.Add(summary);
        Controls.Add(buttons);
        CancelButton = cancel;

        directory.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "altatec");
        // Cancels a running scan when the dialog closes.
        FormClosed += (_, _) => lifetime.Cancel();
        Shown += async (_, _) => { if (Directory.Exists(directory.Text)) await ScanAsync(); };
    }

    async Task ScanAsync() {
        // A disabled scan button marks a running scan, so the automatic scan and a click cannot
        // overlap.
        if (!scan.Enabled) return;
        string path = directory.Text.Trim();
        scan.Enabled = false;
        accept.Enabled = false;
        summary.Text = "Programmnamen werden gelesen …";
        try {
            IReadOnlyList<DiscoveredProgram> discovered = await Task.Run(() => ProgramDiscovery.Scan(path, lifetime.Token), lifetime.Token);
            // Results are dropped if the dialog closed or the folder changed meanwhile; for
            // example, a scan of folder A is discarded once the box reads folder B.
            if (IsDisposed || !string.Equals(path, directory.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            found = discovered;
            selected.Clear();
            Render();
        } catch (OperationCanceledException) {
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) {
            if (!IsDisposed) MessageBox.Show(this, ex.Message, "Programmordner prüfen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } finally {
            // Re-enabling scan before UpdateSummary lets the accept button turn on again.
            if (!IsDisposed) { scan.Enabled = true; UpdateSummary(); }
        }
    }

    void Render() {
        refreshing = true;
        programs.BeginUpdate();
        try {
            programs.Items.Clear();
            // An empty filter keeps every program, since Contains with an empty string is true.
            string filter = search.Text.Trim();
            foreach (DiscoveredProgram program in found.Where(p => p.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || p.Executable.Contains(filter, StringComparison.CurrentCultureIgnoreCase))) {
                programs.Items.Add(new ListViewItem(new[] { program.Name, program.Executable }) { Tag = program, Checked = selected.Contains(program.Executable) });
            }
        } finally {
            programs.EndUpdate();
            refreshing = false;
        }
        UpdateSummary();
    }

    void UpdateSummary() {
        summary.Text = $"{found.Count} Programme gefunden · {selected.Count} ausgewählt";
        // Accept stays off during a scan, even with checked items.
        accept.Enabled = selected.Count > 0 && scan.Enabled;
    }
}

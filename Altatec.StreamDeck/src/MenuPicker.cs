/*
 * Lets the user pick a launcher executable, start it, request its menu list through MenuClient and
 * check entries to use. The loaded list lives in items, while selected holds the checked ids apart
 * from the list view, because Render rebuilds the view from items whenever the filter changes.
 * Changing the path discards items, icons and checks. Closing the form cancels lifetime. After an
 * OK result the caller reads Executable, Selection and Icons.
 */
using Altatec.Control;
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Altatec.StreamDeck;
internal sealed class MenuPicker : Form {
    private readonly TextBox executable = new() { Dock = DockStyle.Fill };
    private readonly TextBox search = new() { Dock = DockStyle.Fill, PlaceholderText = "altatec-Menüpunkte suchen …" };
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false };
    private readonly ButtonPreview preview = new() { Dock = DockStyle.Fill };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 64, Padding = new(10) };
    /// <summary>
    /// Cancelled in FormClosed so that awaited launches and loads stop once the dialog is gone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<string, string> icons = [];
    /// <summary>
    /// Checked menu ids are kept apart from the list view so that rows hidden by the search keep
    /// their check.
    /// </summary>
    private readonly HashSet<string> selected = [];
    private readonly MenuClient client = new();
    private List<MenuItem> items = [];
    private bool rendering;
    internal string Executable => executable.Text.Trim();
    /// <summary>
    /// Built from items rather than from the visible rows, so checked entries hidden by the filter
    /// are still returned.
    /// </summary>
    internal IReadOnlyList<MenuItem> Selection => items.Where(i => selected.Contains(i.Id)).ToArray();
    internal IReadOnlyDictionary<string, string> Icons => icons;

    internal MenuPicker(string path, ProgramLauncher launcher) {
        Text = "altatec-Menüpunkte auswählen"; Font = new("Segoe UI", 10F); ClientSize = new(800, 600); MinimumSize = new(700, 500); StartPosition = FormStartPosition.CenterParent; executable.Text = path;
        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, Padding = new(12), ColumnCount = 2, RowCount = 3 };
        top.ColumnStyles.Add(new(SizeType.Percent, 100)); top.ColumnStyles.Add(new(SizeType.Absolute, 200));
        top.Controls.Add(executable, 0, 0); var browse = new Button { Text = "Installation wählen …", Dock = DockStyle.Fill }; browse.Click += (_, _) => { using OpenFileDialog dialog = new() { Filter = "altatec-Auswahlmenü|altatecAuswahlmenue.exe" }; if (dialog.ShowDialog(this) == DialogResult.OK) executable.Text = dialog.FileName; }; top.Controls.Add(browse, 1, 0);
        var load = new Button { Text = "Menüpunkte laden", Dock = DockStyle.Fill }; load.Click += async (_, _) => await LoadMenuAsync(); top.Controls.Add(load, 0, 1);
        var startMenu = new Button { Text = "Auswahlmenü öffnen", Dock = DockStyle.Fill };
        startMenu.Click += async (_, _) => {
            try {
                ProgramAction action = new() { Name = "altatec-Auswahlmenü", Executable = Executable };
                // Runs the catalog's checks on the single action before it is started.
                new Catalog { Actions = [action] }.Validate();
                CommandResult result = await launcher.ExecuteAsync(action, lifetime.Token, false);
                // The launch may finish after the dialog has closed, so the label is only written
                // while the form is alive.
                if (!IsDisposed) status.Text = $"{result.Message} Bitte in altatec anmelden, dann Menüpunkte laden.";
            } catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException) { ShowError(exception); }
        };
        top.Controls.Add(startMenu, 1, 1);
        top.Controls.Add(search, 0, 2);
        list.Columns.Add("Menüpunkt", 480); list.Columns.Add("Kennung", 240);
        // Ignored while Render adds rows, so only the user's clicks change selected.
        list.ItemChecked += (_, e) => { if (!rendering && e.Item.Tag is MenuItem item) { if (e.Item.Checked) selected.Add(item.Id); else selected.Remove(item.Id); } };
        list.SelectedIndexChanged += async (_, _) => await PreviewAsync();
        search.TextChanged += (_, _) => Render();
        var split = new SplitContainer { Size = new(780, 400), Dock = DockStyle.Fill, SplitterDistance = 550 };
        split.Panel1.Controls.Add(list); split.Panel2.Controls.Add(preview);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new(8) };
        var accept = new Button { Text = "Übernehmen", AutoSize = true }; accept.Click += (_, _) => { if (Selection.Count == 0) { status.Text = "Bitte mindestens einen Menüpunkt markieren."; return; } DialogResult = DialogResult.OK; }; buttons.Controls.Add(accept);
        buttons.Controls.Add(new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, AutoSize = true });
        // split is added first so that docking gives it the space left over after the top panel,
        // the status label and the buttons.
        Controls.Add(split); Controls.Add(top); Controls.Add(status); Controls.Add(buttons);
        status.Text = "Die Liste kommt aus dem angemeldeten Auswahlmenü und berücksichtigt dessen verfügbare Menüpunkte.";
        FormClosed += (_, _) => lifetime.Cancel();
        // A different path makes the loaded list invalid, so the checks and icons are dropped with
        // it.
        executable.TextChanged += (_, _) => { items = []; icons.Clear(); selected.Clear(); Render(); };
    }

    private async Task LoadMenuAsync() {
        try {
            string requested = Executable;
            MenuReply reply = await client.SendAsync(requested, "list", null, lifetime.Token);
            // If the path was edited during the await, this reply belongs to the old path and is
            // dropped.
            if (IsDisposed || requested != Executable) return;
            if (!reply.Success) { status.Text = reply.Message; return; }
            // Keeps only the checks whose ids still exist. For example, selected {a, b} with new
            // items {b, c} leaves {b}.
            items = reply.Items ?? []; selected.IntersectWith(items.Select(i => i.Id)); icons.Clear(); Render();
            status.Text = $"{items.Count} altatec-Menüpunkte. Gewünschte Einträge markieren und übernehmen; Startaufruf und Kürzel werden automatisch zugeordnet.";
        } catch (OperationCanceledException) {
        } catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or ArgumentException or UnauthorizedAccessException) { ShowError(exception); }
    }
    private void Render() {
        rendering = true; list.Items.Clear();
        // An empty search matches every name, since Contains with an empty string is always true.
        foreach (MenuItem item in items.Where(i => i.Name.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))) list.Items.Add(new ListViewItem([item.Name, item.Id]) { Tag = item, Checked = selected.Contains(item.Id) });
        rendering = false;
    }
    private async Task PreviewAsync() {
        // The preview is shown only when exactly one row is selected. No row or several rows clear
        // it by passing null.
        if (list.SelectedItems.Count != 1 || list.SelectedItems[0].Tag is not MenuItem item) { await preview.ShowAsync(null); return; }
        // The preview action's id comes from MenuCatalog.ActionId, using the current path and the
        // menu id.
        await preview.ShowAsync(new ProgramAction { Id = MenuCatalog.ActionId(Executable, item.Id), Name = item.Name, Executable = Executable, MenuId = item.Id });
    }
    /// <summary>
    /// Errors may arrive after closing, so the label is written only while the form is not
    /// disposed.
    /// </summary>
    private void ShowError(Exception exception) { if (!IsDisposed) status.Text = exception.Message; }
}

/*
 * Builds a modal editor for one program action: fields start from the given action or a fresh one,
 * and saving copies them into a new record, validates it and only then replaces Result and closes
 * with OK. A non-empty MenuId locks the executable and arguments and disables the file picker.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

internal sealed class ActionDialog : Form
{
    /// <summary>
    /// Stays the caller's instance, or the new default one when null was passed, until a save
    /// passes validation, so after Cancel it is unchanged.
    /// </summary>
    internal ProgramAction Result { get; private set; }

    internal ActionDialog(ProgramAction? action)
    {
        Result = action ?? new ProgramAction();
        Text = action is null ? "Programm hinzufügen" : "Programm bearbeiten";
        Font = new System.Drawing.Font("Segoe UI", 10);
        ClientSize = new System.Drawing.Size(710, 410);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 3, RowCount = 8 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        var name = AddText("Name", Result.Name, 0);
        var executable = AddText("EXE-Datei", Result.Executable, 1);
        executable.ReadOnly = Result.MenuId.Length > 0;
        var directory = AddText("Arbeitsverzeichnis", Result.WorkingDirectory, 2);
        var arguments = AddText("Startparameter", Result.Arguments, 3);
        var browse = new Button { Text = "…", Dock = DockStyle.Fill };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Windowsprogramme (*.exe)|*.exe" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            executable.Text = dialog.FileName;
            // Name and directory are filled only while blank, so typed values survive; e.g.
            // C:\Tools\app.exe gives name app and directory C:\Tools.
            if (string.IsNullOrWhiteSpace(name.Text)) name.Text = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
            if (string.IsNullOrWhiteSpace(directory.Text)) directory.Text = System.IO.Path.GetDirectoryName(dialog.FileName);
        };
        browse.Enabled = Result.MenuId.Length == 0;
        arguments.ReadOnly = Result.MenuId.Length > 0;
        table.Controls.Add(browse, 2, 1);
        table.Controls.Add(new Label { Text = "Globales Tastenkürzel", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
        var shortcut = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        shortcut.Items.Add("Kein globales Tastenkürzel");
        for (var slot = 1; slot <= 24; slot++)
        {
            shortcut.Items.Add(ShortcutDefinition.ForSlot(slot).Label);
        }
        // Combo index equals the slot number: index 0 is the no-shortcut entry and 1 to 24 match
        // the slots added above, so ShortcutSlot must lie in 0..24 or this assignment throws.
        shortcut.SelectedIndex = Result.ShortcutSlot;
        table.Controls.Add(shortcut, 1, 4);
        var enabled = new CheckBox { Text = "Aktion aktiv", Checked = Result.Enabled, AutoSize = true };
        table.Controls.Add(enabled, 1, 5);
        var note = new Label { Text = "Die altatec-Aktion im Stream Deck verwendet das zugeordnete Kürzel automatisch. Andere Geräte können dasselbe Kürzel auslösen. Die altatec-Steuerzentrale muss laufen; das geschlossene Auswahlmenü wird über die reguläre altatec-Anmeldung geöffnet.", AutoSize = true, MaximumSize = new System.Drawing.Size(500, 0) };
        table.Controls.Add(note, 1, 6);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "Speichern", AutoSize = true };
        save.Click += (_, _) =>
        {
            // Every text field except the arguments is trimmed, so argument spacing passes through
            // unchanged; the record copy keeps all other properties of Result, such as MenuId.
            var candidate = Result with { Name = name.Text.Trim(), Executable = executable.Text.Trim(), WorkingDirectory = directory.Text.Trim(), Arguments = arguments.Text, Enabled = enabled.Checked, ShortcutSlot = shortcut.SelectedIndex };
            try
            {
                // Validation runs on a throwaway catalog holding only the candidate; on
                // InvalidDataException the message is shown, the dialog stays open and Result is
                // untouched.
                new Catalog { Actions = [candidate] }.Validate();
                Result = candidate;
                // Setting DialogResult closes the dialog; AcceptButton below lets Enter run this
                // handler.
                DialogResult = DialogResult.OK;
            }
            catch (InvalidDataException reason)
            {
                _ = MessageBox.Show(this, reason.Message, "Bitte prüfen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        var cancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        table.Controls.Add(buttons, 1, 7);
        AcceptButton = save;
        CancelButton = cancel;
        Controls.Add(table);

        // Puts the label in column 0 and the box in column 1 of the row, returning the box for
        // reading on save.
        TextBox AddText(string label, string value, int row)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            var text = new TextBox { Text = value, Dock = DockStyle.Fill };
            table.Controls.Add(text, 1, row);
            return text;
        }
    }
}

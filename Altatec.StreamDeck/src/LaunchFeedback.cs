/*
 * A small notice in the corner of the screen while an action is being opened and how it ended. It
 * never takes the focus and is gone after the timeout at the latest; each run gets a ticket, so a
 * late result of an older run does not overwrite the newer one. Used on the UI thread only.
 */
namespace Altatec.StreamDeck;

internal sealed class LaunchFeedback : IDisposable {
    readonly int timeout;
    readonly Notice notice = new();
    readonly System.Windows.Forms.Timer hide = new();
    long ticket;
    string name = "";

    internal LaunchFeedback(int timeoutMs) {
        timeout = timeoutMs;
        hide.Tick += (_, _) => { hide.Stop(); notice.Hide(); };
    }

    internal long Begin(string programName) {
        name = programName;
        Show($"„{name}“ wird geöffnet …", timeout);
        return ++ticket;
    }

    internal void Complete(long id, bool success, string code) {
        if (id != ticket) return;
        Show(success ? $"„{name}“ ist geöffnet." : $"„{name}“ konnte nicht geöffnet werden ({code}).", Math.Min(3000, timeout));
    }

    void Show(string text, int milliseconds) {
        notice.Text = text;
        var area = Screen.PrimaryScreen.WorkingArea;
        notice.Location = new Point(area.Right - notice.Width - 16, area.Bottom - notice.Height - 16);
        notice.Show();
        hide.Stop();
        hide.Interval = Math.Max(1, milliseconds);
        hide.Start();
    }

    public void Dispose() {
        hide.Dispose();
        notice.Dispose();
    }

    sealed class Notice : Form {
        readonly Label label = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White };

        internal Notice() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(360, 64);
            BackColor = ColorTranslator.FromHtml("#012D5A");
            Font = new Font("Segoe UI", 10F);
            Controls.Add(label);
        }

        public override string Text { get => label.Text; set => label.Text = value; }

        protected override bool ShowWithoutActivation => true;
    }
}

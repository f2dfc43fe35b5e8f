/*
 * Starts the control centre once per user. A second start asks the running one to show its window
 * and ends; --background starts with the tray icon only, as the autostart entry does.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        bool show = !args.Contains("--background");
        using var single = new Mutex(true, "altatec.stream.deck." + Environment.UserName, out bool first);
        if (!first) {
            if (show) new ControlClient(Application.ExecutablePath).SendAsync(new Request("configure"), CancellationToken.None).GetAwaiter().GetResult();
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ControlContext(show));
    }
}

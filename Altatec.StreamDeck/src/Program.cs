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
        // A lock on a file in the data folder marks the running instance; unlike a named mutex it
        // also holds across processes under Mono.
        Directory.CreateDirectory(ControlPaths.DirectoryPath);
        using var instance = new FileStream(Path.Combine(ControlPaths.DirectoryPath, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { instance.Lock(0, 1); }
        catch (IOException) {
            if (show) new ControlClient(Application.ExecutablePath).SendAsync(new Request("configure"), CancellationToken.None).GetAwaiter().GetResult();
            // Ends at once, as after Run below: Mono's normal exit can wait forever for the pool threads that served the pipes.
            Environment.Exit(0);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ControlContext(show));
        Environment.Exit(0);
    }
}

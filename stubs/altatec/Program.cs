// Stand-in for the classic altatec programs (ALTATEC.exe, ALTATEC_.exe, altatecAuswahlmenue.exe and module
// programs such as Terminplaner.net.exe), which these machines lack. build.sh bundles this one program under
// each of those names; it behaves by the name it runs under.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows.Forms;
using Altatec.Control;
using MenuItem = Altatec.Control.MenuItem;

internal static class Program
{
    internal static readonly string Self = Process.GetCurrentProcess().MainModule!.FileName;
    internal static readonly string Folder = Path.GetDirectoryName(Self)!;

    [STAThread]
    private static int Main(string[] args)
    {
        var name = Path.GetFileName(Self);
        // The login starter opens the main program and the menu, then ends without a window of its own.
        if (name.Equals("ALTATEC.exe", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length > 0) { Console.Error.WriteLine("Die altatec-Anmeldung wird ohne Argumente gestartet."); return 2; }
            Start("ALTATEC_.exe").Dispose();
            Start("altatecAuswahlmenue.exe").Dispose();
            return 0;
        }
        // Every other name shows one window: the menu, or a program titled by its argument or its name.
        Application.Run(name.Equals("altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase) ? new MainWindow()
            : new Form { Text = args.Length > 0 ? args[0] : Path.GetFileNameWithoutExtension(name), Width = 480, Height = 320 });
        return 0;
    }

    internal static Process Start(string file, string title = "") =>
        Process.Start(new ProcessStartInfo(Path.Combine(Folder, file), title.Length > 0 ? "\"" + title + "\"" : "") { UseShellExecute = false, WorkingDirectory = Folder })!;
}

/// <summary>One tile of the data file; Count null means the tile has no counter.</summary>
internal sealed class Tile
{
    public string Id = "", Name = "";
    public string? Color, Letter, Module, Title, NextAppointment;
    public long? Count;
    public bool CurrentAppointment, Stale;
    public string[]? Executables;
}

internal sealed class MenuData { public List<Tile> Items = []; }

/// <summary>The selection menu: a window plus the pipe that MenuClient talks to.</summary>
internal sealed class MainWindow : Form
{
    private Func<Tile, long?>? _DeckCounterProvider;
    private Func<Tile, MenuReply>? _DeckCounterMetadataProvider;
    private Func<Tile, bool, MenuReply>? _DeckQuickAction;
    private Func<Tile, string[]>? _DeckExternalPrograms;
    private static readonly JsonSerializerOptions DataOptions = new(JsonSerializerDefaults.Web) { IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip };
    private static string DataFile => Path.GetFullPath(Environment.GetEnvironmentVariable("ALTATEC_MENU_DATA") is { Length: > 0 } file ? file : Path.Combine(Program.Folder, "..", "menu.json"));

    public MainWindow()
    {
        Text = "Auswahlmenü";
        Width = 640;
        Height = 400;
        Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Menüdaten: " + DataFile });
        ConfigureStreamDeckCounter();
        Task.Run(ServeAsync);
    }

    private void ConfigureStreamDeckCounter()
    {
        _DeckCounterProvider = tile => tile.Count;
        _DeckCounterMetadataProvider = tile => new(true, "ok", "", Count: _DeckCounterProvider(tile), RefreshedAt: DateTimeOffset.Now,
            NextAppointment: tile.NextAppointment is { } next ? DateTime.Parse(next, System.Globalization.CultureInfo.InvariantCulture) : null,
            CurrentAppointment: tile.CurrentAppointment, Stale: tile.Stale);
        _DeckQuickAction = Execute;
        _DeckExternalPrograms = tile => tile.Executables ?? [];
    }

    /// <summary>One request and one reply per connection; the next connection is accepted meanwhile.</summary>
    private async Task ServeAsync()
    {
        var name = MenuProtocol.PipeName(Program.Self);
        NamedPipeServerStream Listen() => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (PipeOptions)0x20000000);
        // Mono resets the clients queued on a pipe name when its last instance closes, so the next one waits first.
        var next = Listen();
        while (true)
        {
            var pipe = next;
            await pipe.WaitForConnectionAsync();
            next = Listen();
            _ = Task.Run(async () =>
            {
                using (pipe)
                {
                    using var request = JsonDocument.Parse(await Wire.ReadAsync(pipe, default));
                    var root = request.RootElement;
                    var id = root.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                    MenuReply reply;
                    try { reply = Answer(root.GetProperty("command").GetString() ?? "", id); }
                    catch (Exception error) { reply = new(false, "failed", "Das Auswahlmenü konnte die Anfrage nicht ausführen: " + error.Message); }
                    await Wire.WriteAsync(pipe, reply, default);
                }
            });
        }
    }

    /// <summary>Reads the data file anew for every request, so changes show at once.</summary>
    private MenuReply Answer(string command, string? id)
    {
        if (command is not ("list" or "icon" or "count" or "execute" or "execute-long" or "resolve"))
            return new(false, "unknown-command", $"Unbekannter Befehl „{command}“.");
        var data = JsonSerializer.Deserialize<MenuData>(File.ReadAllBytes(DataFile), DataOptions)!;
        if (command == "list") return new(true, "ok", $"{data.Items.Count} Menüpunkte", Items: data.Items.Select(t => new MenuItem(t.Id, t.Name)).ToList());
        if (data.Items.FirstOrDefault(t => t.Id == id) is not { } tile) return new(false, "unknown-id", $"Unbekannter Menüpunkt „{id}“.");
        return command switch
        {
            "icon" => new(true, "ok", tile.Name, Icon: DrawIcon(tile)),
            "count" => _DeckCounterMetadataProvider!(tile),
            "resolve" => _DeckExternalPrograms!(tile) is { Length: > 0 } paths ? new(true, "ok", tile.Name, Executable: paths[0], Executables: paths)
                : new(false, "no-external", "Für diesen Menüpunkt ist kein externes Programm hinterlegt."),
            _ => _DeckQuickAction!(tile, command == "execute-long"),
        };
    }

    /// <summary>Opens the tile's module from the menu's folder, or its first existing external program.</summary>
    private static MenuReply Execute(Tile tile, bool longPress)
    {
        var title = longPress ? LongPressActions.Description(tile.Id) : tile.Title;
        if (longPress && title is null) return new(false, "no-long-press", "Für diesen Menüpunkt gibt es keine Aktion bei langem Drücken.");
        var file = tile.Module is { } module ? Path.Combine(Program.Folder, module) : tile.Executables?.FirstOrDefault(File.Exists);
        if (file is null || !File.Exists(file)) return new(false, "not-found", "Das Programm des Menüpunkts wurde nicht gefunden.");
        Program.Start(file, title ?? "").Dispose();
        return new(true, "started", (title ?? tile.Name) + " wird geöffnet.");
    }

    private static readonly object Drawing = new();

    /// <summary>A 144-pixel PNG: the tile's colour with its letter. Drawn one at a time: libgdiplus under Mono
    /// crashes when text is drawn on several threads at once.</summary>
    private static string DrawIcon(Tile tile)
    {
        lock (Drawing) return DrawIconAlone(tile);
    }

    private static string DrawIconAlone(Tile tile)
    {
        using var bitmap = new Bitmap(144, 144);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 80, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            graphics.Clear(ColorTranslator.FromHtml(tile.Color ?? "#012D5A"));
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.DrawString(tile.Letter ?? tile.Name.Substring(0, 1), font, Brushes.White, new RectangleF(0, 0, 144, 144), format);
        }
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
    }
}

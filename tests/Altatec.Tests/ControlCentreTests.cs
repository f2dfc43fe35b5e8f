// The control centre (altatec.stream.deck.exe) and the plug-in as they run: started through ControlClient
// beside the stand-in menu, under Xvfb with the win32 stand-in.
using System.Diagnostics;
using System.Drawing;
using Altatec.Control;
using Altatec.StreamDeck;
using Altatec.StreamDeck.Plugin;
using Xunit;

namespace Altatec.Tests;

/// <summary>
/// Tests here share the ClassicLogin fixture, set ALTATEC_STREAM_DECK_HOME for the whole process
/// and save the catalog under ControlPaths, so the "ControlPaths" collection keeps them from
/// running alongside other tests in that collection.
/// </summary>
[Collection("ControlPaths")]
public sealed class ControlCentreTests : IClassFixture<ClassicLogin>, IDisposable
{
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "altatec.stream.deck.exe");
    readonly ClassicLogin login;
    /// <summary>
    /// Set one second back so that Dispose, through ClassicLogin.Started, still counts processes
    /// that were started right around the moment the test began.
    /// </summary>
    readonly DateTime since = DateTime.Now.AddSeconds(-1);
    readonly ProgramAction tile, plain;

    public ControlCentreTests(ClassicLogin login)
    {
        this.login = login;
        // Must run before CatalogStore and ControlPaths are used below, so that the catalog file
        // lands under the fixture's home and not under a shared location.
        Environment.SetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME", login.Home);
        // The catalog starts empty, so the two menu tiles become its first two actions, in this
        // order, and Actions[0] is the Terminplaner tile.
        var catalog = MenuCatalog.Add(new Catalog(), login.Menu, [new MenuItem("tileTerminplaner", "Terminplaner"), new MenuItem("tileKassenbuch", "Kassenbuch")]);
        // Slot 3 is what the execute test depends on: this program is reached through its global
        // shortcut and not through the menu.
        plain = new ProgramAction { Id = "modul", Name = "Modul", Executable = Path.Combine(ClassicLogin.Build, "Terminplaner.net.exe"), ShortcutSlot = 3 };
        tile = catalog.Actions[0];
        // The saved catalog holds the two tiles followed by the plain program, which is the order
        // the list test expects: Terminplaner, Kassenbuch, Modul.
        new CatalogStore(ControlPaths.CatalogPath).Save(catalog with { Actions = [.. catalog.Actions, plain] });
    }

    /// <summary>
    /// Each call builds a fresh ControlClient and blocks on the async send, so the tests stay
    /// synchronous and every request travels on its own connection.
    /// </summary>
    static Response Send(string command, string? id = null, string? caption = null, bool draw = false) =>
        new ControlClient(Exe).SendAsync(new Request(command, id, 1, caption, draw), CancellationToken.None).GetAwaiter().GetResult();

    static Color Pixel(string? image, int x, int y)
    {
        // Cuts off the 22-character "data:image/png;base64," prefix, decodes the rest as a PNG and
        // requires a 144 by 144 key image before any pixel is read.
        using var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(image!.Substring(22))));
        Assert.Equal(new Size(144, 144), bitmap.Size);
        return bitmap.GetPixel(x, y);
    }

    /// <summary>
    /// Kills only processes that match these names and were started since the constructor ran, so
    /// the next test starts without a running program or login.
    /// </summary>
    public void Dispose()
    {
        foreach (var name in new[] { "Terminplaner.net", "ALTATEC_" })
            foreach (var process in ClassicLogin.Started(name, since)) using (process) process.Kill();
    }

    [Fact]
    public void ListAssignAndUnknownsAreAnswered()
    {
        // Besides the listed names, the first entry carries its long-press text, which comes from
        // LongPressActions for "tileTerminplaner".
        var list = Send("list");
        Assert.Equal(["Terminplaner", "Kassenbuch", "Modul"], list.Actions!.Select(a => a.Name));
        Assert.Equal("Neuer Termin", list.Actions![0].LongAction);
        Assert.True(Send("assign", plain.Id).Success);
        // Unknown action ids and unknown command names give distinct codes, so a caller can tell a
        // stale key from a wrong command.
        Assert.Equal("unknown-action", Send("assign", "gibt-es-nicht").Code);
        Assert.Equal("unknown-action", Send("execute", "gibt-es-nicht").Code);
        Assert.Equal("unknown-command", Send("bogus", plain.Id).Code);
        Assert.StartsWith("data:image/png;base64,", Send("configure-appearance").Image);
        Assert.True(Send("configure").Success);
        // The running control centre holds the shortcut of slot 1, so nobody else may register it.
        Assert.False(RegisteredShortcut.IsAvailable(1));
        // Slot 24 is not used by the saved catalog, so it must still be free while slot 1 is not.
        Assert.True(RegisteredShortcut.IsAvailable(24));
    }

    [Fact]
    public void AppearanceShowsTheMenuCounterAndTheCaption()
    {
        // The expected colour at pixel (96, 4) of the key image.
        var orange = Color.FromArgb(0xF4, 0xA6, 0x21);
        var key = Send("appearance", tile.Id);
        Assert.Equal(("Terminplaner", true, false), (key.Title, key.Live, key.CaptionRendered));
        // With the count that ClassicLogin holds for the tile, the live image shows this colour at
        // (96, 4).
        Assert.Equal(orange, Pixel(key.Image, 96, 4));
        login.SetCount("tileTerminplaner", 0);
        // A count of 0 removes the colour from that spot.
        Assert.NotEqual(orange, Pixel(Send("live-appearance", tile.Id).Image, 96, 4));
        login.SetCount("tileTerminplaner", 5);
        // Inserts a "stale" flag after the count by editing the text of the data file directly, so
        // this only works while SetCount writes the exact text "count":5 without spaces.
        File.WriteAllText(login.Data, File.ReadAllText(login.Data).Replace("\"count\":5", "\"count\":5,\"stale\":true"));
        var stale = Send("live-appearance", tile.Id).Image;
        // A count reported as stale puts the colour at (8, 121) as well as at (96, 4).
        Assert.Equal((orange, orange), (Pixel(stale, 96, 4), Pixel(stale, 8, 121)));
        // Only with draw set is the caption painted into the image; the title then follows the
        // caption instead of the menu name.
        var drawn = Send("appearance", tile.Id, "Termine", draw: true);
        Assert.Equal(("Termine", true), (drawn.Title, drawn.CaptionRendered));
        var titled = Send("preview", plain.Id, "Termine");
        // Without draw, a preview takes the caption as its title but does not render it.
        Assert.Equal(("Termine", false, true), (titled.Title, titled.CaptionRendered, titled.Live));
    }

    [Fact]
    public void ExecuteRunsTilesInTheMenuAndProgramsThroughTheirShortcut()
    {
        // A tile is executed through the menu and answers "started".
        var run = Send("execute", tile.Id);
        Assert.Equal("started", run.Code);
        Assert.Equal("Neuer Termin wird geöffnet.", Send("execute-long", tile.Id).Message);
        // The long press exists only for tiles that LongPressActions describes, so the Kassenbuch
        // tile answers "no-long-press".
        Assert.Equal("no-long-press", Send("execute-long", MenuCatalog.ActionId(login.Menu, "tileKassenbuch")).Code);
        // Removes the program the tile started, so the shortcut path below has to start its own
        // single copy.
        foreach (var process in ClassicLogin.Started("Terminplaner.net", since)) using (process) process.Kill();
        // The program action has slot 3: the request is replayed as Strg+Umschalt+F15 and comes back as a hotkey.
        Assert.Equal("started", Send("execute", plain.Id).Code);
        // The second execute finds the copy already running and activates it, and the next line
        // checks that only one process exists.
        Assert.Equal("activated", Send("execute", plain.Id).Code);
        Assert.Single(ClassicLogin.Started("Terminplaner.net", since));
    }

    [Fact]
    public void ASecondStartHandsOverAndEnds()
    {
        // The first request starts or reaches the running control centre before a second copy of
        // the executable is launched.
        Assert.True(Send("list").Success);
        using var second = Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false })!;
        // The second copy must end by itself within 20 seconds with exit code 0, and afterwards
        // the first copy still answers.
        Assert.True(second.WaitForExit(20000));
        Assert.Equal(0, second.ExitCode);
        Assert.True(Send("list").Success);
    }

    [Fact]
    public void ThePlugInShowsKeysAndRunsPressesInTheStandInHost()
    {
        Assert.True(Send("list").Success);
        // A script of Stream Deck events that the host process plays back: k1 is bound to the real
        // tile, k2 to the unknown id "weg", with pauses so that the answers can arrive.
        var events = Path.Combine(login.Home, "events.json");
        File.WriteAllText(events, """
            [{"event":"willAppear","action":"de.altatec.streamdeck.open","context":"k1","payload":{"settings":{"actionId":"TILE"}}},
             {"event":"willAppear","action":"de.altatec.streamdeck.open","context":"k2","payload":{"settings":{"actionId":"weg"}}},
             {"event":"didReceiveSettings","context":"k2","payload":{"settings":{"actionId":"weg"}}},
             {"event":"wait","ms":3000}, {"event":"keyDown","context":"k1","hold":100}, {"event":"wait","ms":3000},
             {"event":"titleParametersDidChange","context":"k1","payload":{"title":"Termine","titleParameters":{"showTitle":false,"fontSize":24}}},
             {"event":"wait","ms":3000}]
            """.Replace("TILE", tile.Id));
        // The host's build output sits two folders above the test binaries, under
        // stubs/streamdeck.
        var host = Path.Combine(AppContext.BaseDirectory, "..", "..", "stubs", "streamdeck", "bin", "Release", "net10.0", "streamdeck.dll");
        var start = new ProcessStartInfo("dotnet", $"\"{host}\" \"{Path.Combine(AppContext.BaseDirectory, "..", "de.altatec.streamdeck.sdPlugin")}\" \"{events}\" \"{Path.Combine(login.Home, "images")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Each expected fragment is matched against the exact JSON the plug-in sends, so any
        // change in property order or spacing makes these checks fail.
        Assert.Contains("\"event\":\"setTitle\",\"context\":\"k1\",\"payload\":{\"target\":0,\"title\":\"Terminplaner\"}", output);
        Assert.Contains("\"event\":\"setImage\",\"context\":\"k1\",\"payload\":{\"target\":0,\"image\":\"data:image/png", output);
        // The key bound to an unknown action gets an alert, while the 100 ms press on the real
        // tile gets showOk.
        Assert.Contains("{\"event\":\"showAlert\",\"context\":\"k2\"}", output);
        Assert.Contains("{\"event\":\"showOk\",\"context\":\"k1\"}", output);
        Assert.Contains("\"altatecCaption\":\"Termine\"", output);
        // A requested font size of 24 is stored in the settings as 18, next to the caption taken
        // from the title change.
        Assert.Contains("\"altatecCaptionFontSize\":18", output);
    }

    [Fact]
    public void ThePlugInRefusesMissingArguments()
    {
        // Starting the plug-in without its full set of arguments makes it exit with 2 and write
        // the German error to plugin.log under the fixture's home.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "altatec.stream.deck.plugin.exe"), "-port 0 -pluginUUID x") { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("Stream-Deck-Startangaben ungültig.", File.ReadAllText(Path.Combine(login.Home, "plugin.log")));
    }
}

public sealed class ControlCentreRuleTests
{
    /// <summary>
    /// A clock that moves only when a test changes Now; with a frequency of 10,000,000 per second,
    /// one unit is 100 ns.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        internal long Now;
        public override long TimestampFrequency => 10_000_000;
        public override long GetTimestamp() => Now;
    }

    [Fact]
    public void AHoldOfSevenHundredMillisecondsIsLong()
    {
        var clock = new Clock();
        var presses = new KeyPresses(clock);
        // A second Begin on the same key while a press is held is refused and leaves the first
        // action "a" in place.
        Assert.True(presses.Begin("k", "a", 1));
        Assert.False(presses.Begin("k", "b", 1));
        // 6,999,000 units is 699.9 ms, just below the threshold, so the press counts as short.
        clock.Now += 6_999_000;
        Assert.Equal(new CompletedPress("a", false), presses.Release("k", 1));
        presses.Begin("k", "a", 1);
        // 7,000,000 units is exactly 700 ms, which already counts as long.
        clock.Now += 7_000_000;
        Assert.Equal(new CompletedPress("a", true), presses.Release("k", 1));
        presses.Begin("k", "a", 1);
        // A release carrying a different number than the Begin yields nothing, and it also drops
        // the pending press, because the matching release afterwards yields null too.
        Assert.Null(presses.Release("k", 2));
        Assert.Null(presses.Release("k", 1));
    }

    [Fact]
    public void CounterLabelsStayShort()
    {
        // Missing counts show "?", and anything above 999 is cut to "999+", so the label never
        // exceeds four characters.
        Assert.Equal(["?", "0", "999", "999+"], new long?[] { null, 0, 999, 1000 }.Select(CounterLabel.Format));
    }

    [Fact]
    public void HistoryKeepsTheNewestUpToItsCapacity()
    {
        // With a capacity of 2, adding a, b and c drops a, and the snapshot lists the newest
        // first.
        var history = new ActionHistory(2);
        foreach (var name in new[] { "a", "b", "c" }) history.Add(name, new CommandResult(true, "ok", name));
        Assert.Equal(["c", "b"], history.Snapshot().Select(e => e.ProgramName));
    }
}

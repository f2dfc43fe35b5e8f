/*
 * Exercises the Altatec.Control library directly, without the running control centre: the catalog
 * operations, menu slot assignment, folder scanning and the catalog store, the launcher's rules
 * through an in-memory platform, counter freshness and shortcut slots, and the menu compatibility
 * check against a freshly compiled assembly. It also covers one in-process exchange between
 * ControlClient and ControlServer and the exit codes of part.exe. Every test points
 * ALTATEC_STREAM_DECK_HOME at a new temporary folder, and all executables are empty files created
 * there, so only their paths matter.
 */
using System.Diagnostics;
using System.IO;
using Altatec.Control;
using Xunit;

namespace Altatec.Tests;

/// <summary>Jobs of Altatec.Control through its own code; each test keeps its data in a folder of its own.</summary>
public sealed class ControlLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder named by a
    /// new GUID.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "altatec-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Directs ControlPaths under the test folder; the store test checks that the catalog path
    /// starts there.
    /// </summary>
    public ControlLibraryTests() => Environment.SetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME", Path.Combine(folder, "home"));

    /// <summary>
    /// Removes the folder recursively, including the home and any compiled assemblies.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Creates an empty file and returns its full path, so that path checks which require an
    /// existing absolute file pass.
    /// </summary>
    string Exe(string name) { var path = Path.Combine(folder, name); File.WriteAllText(path, ""); return path; }

    static ProgramAction Program(string name, string exe, int slot = 0, bool enabled = true) => new() { Name = name, Executable = exe, ShortcutSlot = slot, Enabled = enabled };

    [Fact]
    public void AddProgramsSkipsKnownPathsAndSortsByName()
    {
        var zeta = Exe("zeta.exe");
        var catalog = new Catalog { Actions = [Program("Zeta", zeta)] };
        // The second entry repeats zeta's path and the third reaches alpha.exe through a "."
        // segment, so both are dropped as known paths; "alpha" sorting before "Zeta" also shows
        // that the order is not ordinal, where uppercase Z would come first.
        var result = CatalogOperations.AddPrograms(catalog, [new("alpha", Exe("alpha.exe")), new("Zeta again", zeta.ToUpperInvariant() == zeta ? zeta : zeta), new("alpha twice", Path.Combine(folder, ".", "alpha.exe"))]);
        Assert.Equal(["alpha", "Zeta"], result.Actions.Select(a => a.Name));
        Assert.Equal(folder, result.Actions[0].WorkingDirectory);
        // The input catalog keeps its single action, so AddPrograms returns a new catalog instead
        // of changing the one passed in.
        Assert.Single(catalog.Actions);
    }

    [Fact]
    public void MergeCountsAndRefusesAConflictingId()
    {
        var one = Program("Eins", Exe("one.exe"));
        var two = Program("Zwei", Exe("two.exe"));
        // Merging [one, two] into [one] counts one as unchanged and two as added.
        var merge = CatalogOperations.Merge(new Catalog { Actions = [one] }, new Catalog { Actions = [one, two] });
        Assert.Equal((1, 1), (merge.Added, merge.Unchanged));
        Assert.Equal(2, merge.Catalog.Actions.Count);
        // The incoming "two" keeps its Id but has a different name, so the whole merge fails, and
        // the new "Drei" is not taken over either.
        var error = Assert.Throws<InvalidDataException>(() => CatalogOperations.Merge(merge.Catalog, new Catalog { Actions = [two with { Name = "Anders" }, Program("Drei", Exe("three.exe"))] }));
        Assert.Contains("es wurde nichts übernommen", error.Message);
    }

    [Fact]
    public void MenuCatalogTakesTheLowestFreeAvailableSlotAndStopsAtTwentyFour()
    {
        var menu = Exe("altatecAuswahlmenue.exe");
        // Slot 1 is used, slot 2 belongs to a disabled action, and slot 4 is used; the predicate
        // passed below marks slot 3 as unavailable.
        var catalog = new Catalog { Actions = [Program("A", Exe("a.exe"), 1), Program("B", Exe("b.exe"), 2, enabled: false), Program("C", Exe("c.exe"), 4)] };
        var result = MenuCatalog.Add(catalog, menu, [new MenuItem("tileA", "Kachel A"), new MenuItem("tileB", "Kachel B"), new MenuItem("tileA", "doppelt")], slot => slot != 3);
        // tileA gets 2, which shows that a disabled action does not hold its slot; tileB skips the
        // unavailable 3 and the used 4 and gets 5, and the repeated tileA is not added a second
        // time.
        Assert.Equal([2, 5], result.Actions.Where(a => a.MenuId.Length > 0).Select(a => a.ShortcutSlot));
        // The first added menu action follows the three existing ones at index 3, and its Id is
        // the one ActionId builds from the menu path and the tile name.
        Assert.Equal(MenuCatalog.ActionId(menu.ToUpperInvariant() == menu ? menu : menu, "tileA"), result.Actions[3].Id);
        var full = new Catalog { Actions = Enumerable.Range(1, 24).Select(s => Program("P" + s, Exe($"p{s}.exe"), s)).ToArray() };
        // With all 24 slots used by programs, adding a tile fails with this message instead of
        // leaving the tile without a slot.
        Assert.Equal("Alle 24 globalen altatec-Tastenkürzel sind belegt.", Assert.Throws<InvalidDataException>(() => MenuCatalog.Add(full, menu, [new MenuItem("x", "X")])).Message);
    }

    [Fact]
    public void ScanListsOnlyExecutablesOfAFullFolder()
    {
        // Only files ending in .exe, in any letter case, are listed, without their extension; the
        // folder named sub.exe and notes.txt are left out, and "alpha" comes before "Beta" even
        // though ordinal order would put B first.
        Exe("Beta.exe"); Exe("alpha.EXE"); Exe("notes.txt");
        Directory.CreateDirectory(Path.Combine(folder, "sub.exe"));
        Assert.Equal(["alpha", "Beta"], ProgramDiscovery.Scan(folder).Select(p => p.Name));
        // A relative folder is refused as invalid data, while a missing absolute folder raises
        // DirectoryNotFoundException.
        Assert.Throws<InvalidDataException>(() => ProgramDiscovery.Scan("relative"));
        Assert.Throws<DirectoryNotFoundException>(() => ProgramDiscovery.Scan(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void StoreSavesAndReloadsAndRefusesAnInvalidCatalog()
    {
        var store = new CatalogStore(ControlPaths.CatalogPath);
        var action = Program("Editor", Exe("editor.exe"), 3) with { Arguments = "-x" };
        store.Save(new Catalog { Actions = [action] });
        // What is loaded back equals what was saved, field by field, including Arguments.
        Assert.Equal(action, Assert.Single(store.Load().Actions));
        Assert.StartsWith(Path.Combine(folder, "home"), store.FilePath);
        // Each invalid field is checked on its own, by the German keyword in the message: a blank
        // name, an executable without a full path, a relative working directory and slot 25.
        foreach (var (bad, text) in new (ProgramAction, string)[] {
            (action with { Name = " " }, "Namen"), (action with { Executable = "editor.exe" }, "vollständigen Pfad"),
            (action with { WorkingDirectory = "rel" }, "Arbeitsverzeichnis"), (action with { ShortcutSlot = 25 }, "Tastenkürzel") })
            Assert.Contains(text, Assert.Throws<InvalidDataException>(() => store.Save(new Catalog { Actions = [bad] })).Message);
        // Two actions with different Ids but the same slot are refused; the next check gives both
        // the same Id with different slots and is refused as duplicated.
        Assert.Contains("dasselbe Tastenkürzel", Assert.Throws<InvalidDataException>(() => new Catalog { Actions = [action, action with { Id = "2" }] }.Validate()).Message);
        Assert.Contains("mehrfach", Assert.Throws<InvalidDataException>(() => new Catalog { Actions = [action, action with { ShortcutSlot = 0 }] }.Validate()).Message);
        // A menu action with only a name and a MenuId passes validation, without an executable.
        new Catalog { Actions = [new ProgramAction { Name = "Menü", MenuId = "tileX" }] }.Validate();
        // After all the refused saves, the file still holds the last valid catalog, and the folder
        // contains only that one file.
        Assert.Equal(action, Assert.Single(store.Load().Actions));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(store.FilePath)!));
    }

    /// <summary>
    /// Keeps the platform in memory: Run registers a program as already running, Start records
    /// "executable arguments" and hands out ids from 100, and Unverifiable makes every search
    /// report that it cannot tell.
    /// </summary>
    sealed class FakePlatform : IProgramPlatform
    {
        internal readonly List<ProgramInstance> Running = [];
        internal readonly List<string> Started = [];
        internal bool Unverifiable;
        /// <summary>
        /// Returns the running instances whose recorded executable matches the one asked for.
        /// </summary>
        public InstanceSearch Find(string executable) => new(Running.Where(r => Started.Count == 0 || true).Where(r => Names[r] == executable).ToArray(), Unverifiable);
        internal readonly Dictionary<ProgramInstance, string> Names = [];
        /// <summary>
        /// A started instance is recorded in Names but not in Running, so Find never reports it;
        /// IsAlive still sees it.
        /// </summary>
        public ProgramInstance Start(ProgramAction action) { var instance = new ProgramInstance(100 + Started.Count); Started.Add(action.Executable + " " + action.Arguments); Names[instance] = action.Executable; return instance; }
        public bool IsAlive(ProgramInstance instance) => Names.ContainsKey(instance);
        /// <summary>
        /// The message carries the instance id, so a test can tell which instance was activated.
        /// </summary>
        public Task<CommandResult> ActivateAsync(ProgramInstance instance, CancellationToken token) => Task.FromResult(new CommandResult(true, "activated", "aktiviert " + instance.Id));
        internal void Run(string exe, int id) { var instance = new ProgramInstance(id); Running.Add(instance); Names[instance] = exe; }
    }

    [Fact]
    public async Task LauncherStartsOnceActivatesAndRefusesWhatItCannotTell()
    {
        var exe = Exe("editor.exe");
        var platform = new FakePlatform();
        var launcher = new ProgramLauncher(platform);
        // The second call activates instead of starting again, so platform.Started stays at one
        // entry.
        Assert.Equal("started", (await launcher.ExecuteAsync(Program("Editor", exe))).Code);
        Assert.Equal("activated", (await launcher.ExecuteAsync(Program("Editor", exe))).Code);
        Assert.Single(platform.Started);
        Assert.Equal("disabled", (await launcher.ExecuteAsync(Program("Editor", exe, enabled: false))).Code);

        var other = Exe("other.exe");
        platform.Run(other, 7);
        // Exactly one running copy with id 7 is activated.
        Assert.Equal("aktiviert 7", (await launcher.ExecuteAsync(Program("Other", other))).Message);
        platform.Run(other, 8);
        // A second running copy with id 8 makes the choice ambiguous, and nothing is activated.
        Assert.Equal("ambiguous", (await launcher.ExecuteAsync(Program("Other", other))).Code);
        platform.Unverifiable = true;
        // When the platform cannot tell whether a copy is running, nothing is started; Started
        // still holds one entry.
        Assert.Equal("unverifiable", (await launcher.ExecuteAsync(Program("Third", Exe("third.exe")))).Code);
        Assert.Single(platform.Started);
    }

    [Fact]
    public async Task MenuActionsOpenTheLoginOrTheResolvedProgram()
    {
        var menu = Exe("altatecAuswahlmenue.exe");
        var login = Exe("ALTATEC.exe");
        var platform = new FakePlatform();
        Assert.Equal("started", (await new ProgramLauncher(platform).ExecuteAsync(new ProgramAction { Name = "Kachel", Executable = menu, MenuId = "tileX" })).Code);
        // Without a resolver, a menu action starts ALTATEC.exe from the menu's folder with empty
        // arguments, hence the trailing space.
        Assert.Equal(login + " ", platform.Started.Single());

        var first = Exe("tc64.exe");
        var second = Exe("tc.exe");
        platform.Run(second, 9);
        // The resolver names tc64.exe, which is not running, but it also lists tc.exe, which runs
        // as id 9, so that copy is activated instead of starting tc64.exe.
        var resolver = new ProgramLauncher(platform, (_, _) => Task.FromResult(new MenuReply(true, "ok", "", Executable: first, Executables: [second, "relative.exe"])));
        Assert.Equal("aktiviert 9", (await resolver.ExecuteAsync(new ProgramAction { Name = "TC", Executable = menu, MenuId = "tile_Totalcmd" })).Message);
        var refused = new ProgramLauncher(platform, (_, _) => Task.FromResult(new MenuReply(false, "no-program", "Kein Programm.")));
        // A refusal from the resolver is returned unchanged as the command result.
        Assert.Equal(new CommandResult(false, "no-program", "Kein Programm."), await refused.ExecuteAsync(new ProgramAction { Name = "TC", Executable = menu, MenuId = "buttonStarten1" }));
        var empty = new ProgramLauncher(platform, (_, _) => Task.FromResult(new MenuReply(true, "ok", "", Executable: "rel.exe")));
        // A resolved program with a relative path is answered with "external-path".
        Assert.Equal("external-path", (await empty.ExecuteAsync(new ProgramAction { Name = "TC", Executable = menu, MenuId = "tile_HeidiSQL" })).Code);
    }

    [Fact]
    public void CounterFreshnessAllowsMinusFiveToFortyFiveSeconds()
    {
        var now = DateTimeOffset.UtcNow;
        // The window is inclusive at both ends: 45 seconds old and 5 seconds ahead are fresh,
        // while 46 and 6 are stale.
        Assert.False(CounterFreshness.IsStale(now.AddSeconds(-45), now: now));
        Assert.True(CounterFreshness.IsStale(now.AddSeconds(-46), now: now));
        Assert.False(CounterFreshness.IsStale(now.AddSeconds(5), now: now));
        Assert.True(CounterFreshness.IsStale(now.AddSeconds(6), now: now));
        // A reported stale flag wins even over a timestamp of exactly now, and a missing timestamp
        // is always stale.
        Assert.True(CounterFreshness.IsStale(now, reportedStale: true, now: now));
        Assert.True(CounterFreshness.IsStale(null));
    }

    [Fact]
    public void ShortcutSlotsMapOntoFunctionKeysAndCompanionsByTile()
    {
        // Slots 1 and 13 share the third value 124 but differ in the second value and in the
        // label; slot 24 gets 135, and 25 is out of range.
        Assert.Equal(new ShortcutDefinition(1, 6, 124, "Strg + Umschalt + F13"), ShortcutDefinition.ForSlot(1));
        Assert.Equal(new ShortcutDefinition(13, 2, 124, "Strg + F13"), ShortcutDefinition.ForSlot(13));
        Assert.Equal(135u, ShortcutDefinition.ForSlot(24).VirtualKey);
        Assert.Throws<ArgumentOutOfRangeException>(() => ShortcutDefinition.ForSlot(25));
        // Only tiles known to LongPressActions have a description; any other tile gets null.
        Assert.Equal("Neuer Termin", LongPressActions.Description("tileTerminplaner"));
        Assert.Null(LongPressActions.Description("tileKassenbuch"));
    }

    [Fact]
    public void CompatibilityNeedsAllFourCounterStores()
    {
        // Compiles a tiny executable whose MainWindow has the four fields and a
        // ConfigureStreamDeckCounter method containing a switch plus the given assignments, so the
        // check has a real assembly to inspect.
        string Build(string name, string stores)
        {
            var output = Path.Combine(folder, name + ".exe");
            var source = "public class MainWindow { object _DeckCounterProvider, _DeckCounterMetadataProvider, _DeckQuickAction, _DeckExternalPrograms; " +
                "void ConfigureStreamDeckCounter(object o) { switch (o.GetHashCode()) { case 1: case 2: break; } " + stores + " } public static void Main() {} }";
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = output, GenerateExecutable = true }, source);
            Assert.False(result.Errors.HasErrors);
            return output;
        }
        Assert.True(MenuCompatibility.HasConfiguredCounters(Build("full", "_DeckCounterProvider = o; _DeckCounterMetadataProvider = o; _DeckQuickAction = o; _DeckExternalPrograms = o;")));
        // Leaving out the assignment to _DeckExternalPrograms is enough to fail the check.
        Assert.False(MenuCompatibility.HasConfiguredCounters(Build("partial", "_DeckCounterProvider = o; _DeckCounterMetadataProvider = o; _DeckQuickAction = o;")));
    }

    [Fact]
    public async Task ControlClientAndServerExchangeOneRequest()
    {
        using var stop = new CancellationTokenSource();
        // Runs the server in this process; it answers each request with "command:actionId" and one
        // action whose long press is "Neu".
        var server = new ControlServer((request, _) => Task.FromResult(new Response(true, "ok", request.Command + ":" + request.ActionId, Actions: [new("a", "A", "Neu")]))).RunAsync(stop.Token);
        // missing.exe does not exist, yet the request succeeds, because a server is already
        // listening under this home.
        var response = await new ControlClient(Path.Combine(folder, "missing.exe")).SendAsync(new Request("assign", "a1"), CancellationToken.None);
        Assert.Equal(("assign:a1", "Neu"), (response.Message, response.Actions![0].LongAction));
        // Requests that queue while another is answered are answered too, not reset.
        for (var round = 0; round < 200; round++)
            Assert.All(await Task.WhenAll(Enumerable.Range(0, 32).Select(_ => new ControlClient(Path.Combine(folder, "missing.exe")).SendAsync(new Request("list"), CancellationToken.None))),
                queued => Assert.True(queued.Success, queued.Message));
        stop.Cancel();
        // Cancelling the token ends RunAsync with an OperationCanceledException or a subclass.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server);
        Environment.SetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME", Path.Combine(folder, "other"));
        // Under a different home, the client finds no server, cannot start missing.exe and answers
        // "control-missing" instead of throwing.
        Assert.Equal("control-missing", (await new ControlClient(Path.Combine(folder, "missing.exe")).SendAsync(new Request("list"), CancellationToken.None)).Code);
    }

    [Fact]
    public void PartChecksForTheLoginStarterBesideTheFile()
    {
        (int, string) Run(string arguments)
        {
            // part.exe is expected in a "part" folder beside the test binaries' folder.
            var part = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "part", "part.exe");
            using var process = Process.Start(new ProcessStartInfo(part, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, text.Trim());
        }
        var menu = Exe("menu.exe");
        // Without ALTATEC.exe beside menu.exe, the check exits with 2 and the German message.
        Assert.Equal((2, "Direkter Auswahlmenüstart deaktiviert. Bitte ALTATEC.exe zur Anmeldung starten."), Run($"--check \"{menu}\""));
        Exe("ALTATEC.exe");
        // Once ALTATEC.exe exists in the same folder, the check exits with 0.
        Assert.Equal((0, "Regulärer altatec-Anmeldestarter vorhanden."), Run($"--check \"{menu}\""));
        // A relative menu path exits with 2 as well.
        Assert.Equal(2, Run("--check menu.exe").Item1);
    }
}

// Runs Altatec.Control against the stand-in for the classic altatec programs (stubs/altatec/build, made by
// stubs/altatec/build.sh), which these machines lack. Needs the win32 stand-in mapped beside Altatec.Control.dll.
using System.Diagnostics;
using System.Text.Json.Nodes;
using Altatec.Control;
using Xunit;

namespace Altatec.Tests;

/// <summary>Logs in once through ALTATEC.exe with a temp copy of the menu data and a temp data folder.</summary>
public sealed class ClassicLogin : IDisposable
{
    /// <summary>
    /// Resolved from the test binaries' folder: its grandparent must hold stubs/altatec/build.
    /// </summary>
    public static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "stubs", "altatec", "build"));
    public readonly string Menu = Path.Combine(Build, "altatecAuswahlmenue.exe");
    /// <summary>
    /// A new GUID per fixture keeps each run's menu data and icon cache apart.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "altatec-classic-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Home, "menu.json");
    /// <summary>
    /// One second before construction, so processes that this login starts still pass the StartTime
    /// filter in Started.
    /// </summary>
    private readonly DateTime since = DateTime.Now.AddSeconds(-1);

    public ClassicLogin()
    {
        Directory.CreateDirectory(Home);
        // The shared menu.json is copied so that SetCount can rewrite the copy.
        File.Copy(Path.Combine(Build, "..", "menu.json"), Data);
        // Set on the test process, so every child it starts inherits this home. The /proc scan in
        // Dispose matches on it, and MenuAppearance caches icons under it.
        Environment.SetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME", Home);
        var start = new ProcessStartInfo(Path.Combine(Build, "ALTATEC.exe")) { UseShellExecute = false, WorkingDirectory = Build };
        // Only the login gets the data path. The menu inherits it because Program.Start keeps the
        // parent's environment.
        start.EnvironmentVariables["ALTATEC_MENU_DATA"] = Data;
        Process.Start(start)!.Dispose();
        try
        {
            // Polls without pause until the menu's pipe answers list. If Send throws instead, the
            // catch disposes the fixture and rethrows at once.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline;)
                if (Send("list", null).Success) return;
            throw new TimeoutException("Das Auswahlmenü hat nicht geantwortet.");
        }
        catch (Exception) { Dispose(); throw; }
    }

    /// <summary>
    /// Blocks on the async client because the constructor and most facts are synchronous. id is
    /// null only for list.
    /// </summary>
    public MenuReply Send(string command, string? id) => new MenuClient().SendAsync(Menu, command, id!, CancellationToken.None).GetAwaiter().GetResult();

    public void SetCount(string id, long count)
    {
        // Comments in the copy are skipped, and the rewritten file no longer has them.
        var data = JsonNode.Parse(File.ReadAllText(Data), null, new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        data["items"]!.AsArray().First(item => (string?)item!["id"] == id)!["count"] = count;
        File.WriteAllText(Data, data.ToJsonString());
    }

    /// <summary>Every stand-in program from the build folder started since the login, e.g. to stop them.</summary>
    public static IEnumerable<Process> Started(string name, DateTime since) => Process.GetProcessesByName(name).Where(process =>
    {
        // MainModule and StartTime can throw for exited processes or those of other users, and
        // such processes are left out.
        try { return process.MainModule?.FileName.StartsWith(Build + Path.DirectorySeparatorChar) == true && process.StartTime >= since; }
        catch (Exception) { return false; }
    });

    public void Dispose()
    {
        foreach (var name in new[] { "ALTATEC", "ALTATEC_", "altatecAuswahlmenue", "Terminplaner.net" })
            foreach (var process in Started(name, since))
                using (process) { process.Kill(); process.WaitForExit(5000); }
        // Also ends what was started with this data folder, such as a control centre or a plug-in.
        foreach (var folder in Directory.GetDirectories("/proc"))
            try
            {
                // Reads each process's command line and environment from /proc. The trailing NUL
                // keeps a longer home that shares this prefix from matching. Entries that can't be
                // read or parsed, such as folders without a number, throw and are skipped.
                if (File.ReadAllText(folder + "/cmdline").Contains("altatec") && File.ReadAllText(folder + "/environ").Contains("ALTATEC_STREAM_DECK_HOME=" + Home + "\0"))
                    using (var process = Process.GetProcessById(int.Parse(Path.GetFileName(folder)))) if (!process.HasExited) process.Kill();
            }
            catch (Exception) { }
        Directory.Delete(Home, true);
    }
}

/// <summary>
/// Shares the ControlPaths collection, so these tests don't run in parallel with other classes in
/// it. The fixture changes a process-wide environment variable.
/// </summary>
[Collection("ControlPaths")]
public sealed class ClassicProgramTests(ClassicLogin login) : IClassFixture<ClassicLogin>
{
    [Fact]
    public void MenuClientListsTheDataFileAndRefusesUnknowns()
    {
        var reply = login.Send("list", null);
        Assert.True(reply.Success, reply.Message);
        // The menu maps items in file order, so the IDs come in the order of the copied menu.json.
        Assert.Equal(["tileTerminplaner", "tileWiedervorlagen", "tileKassenbuch", "tile_Totalcmd"], reply.Items!.Select(item => item.Id));
        Assert.Equal("unknown-id", login.Send("count", "tileUnbekannt").Code);
        Assert.Equal("unknown-command", login.Send("bogus", "tileTerminplaner").Code);
    }

    [Fact]
    public void CountFollowsTheDataFile()
    {
        var first = login.Send("count", "tileTerminplaner");
        Assert.True(first.Success, first.Message);
        // 3 and 14:30 are the tileTerminplaner entry in the copied data. RefreshedAt is the reply
        // time, so the count is fresh.
        Assert.Equal(3, first.Count);
        Assert.Equal("14:30", first.NextAppointment?.ToString("HH:mm"));
        Assert.False(CounterFreshness.IsStale(first.RefreshedAt, first.Stale));
        // Answer rereads the file for every request, so the new count shows without restarting the
        // menu.
        login.SetCount("tileTerminplaner", 42);
        Assert.Equal(42, login.Send("count", "tileTerminplaner").Count);
        // tileKassenbuch has no count in the data, so Count stays null.
        Assert.Null(login.Send("count", "tileKassenbuch").Count);
    }

    [Fact]
    public async Task IconIsCachedAndServedFromDisk()
    {
        var icon = login.Send("icon", "tileTerminplaner").Icon;
        // iVBORw0KGgo is the base64 form of the PNG file signature.
        Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", icon);
        var action = new ProgramAction { Name = "Terminplaner", Executable = login.Menu, MenuId = "tileTerminplaner" };
        Assert.Equal(icon, await MenuAppearance.LoadAsync(action, CancellationToken.None));
        // LoadAsync left exactly one PNG under Home/icons.
        var cached = Assert.Single(Directory.GetFiles(Path.Combine(login.Home, "icons"), "*.png"));
        // A different picture in the cache file shows that the second call reads the disk, not the menu.
        var other = login.Send("icon", "tileKassenbuch").Icon!;
        File.WriteAllBytes(cached, Convert.FromBase64String(other.Substring("data:image/png;base64,".Length)));
        Assert.Equal(other, await MenuAppearance.LoadAsync(action, CancellationToken.None));
    }

    [Fact]
    public async Task ExecuteOpensTheModule()
    {
        var since = DateTime.Now.AddSeconds(-1);
        var reply = login.Send("execute", "tileTerminplaner");
        Assert.True(reply.Success, reply.Message);
        var module = Path.Combine(ClassicLogin.Build, "Terminplaner.net.exe");
        // Waits up to 50 × 100 ms = 5 s for the module to appear.
        for (var tries = 0; tries < 50 && new WindowsPrograms().Find(module).Matches.Count == 0; tries++) await Task.Delay(100);
        Assert.Single(new WindowsPrograms().Find(module).Matches);
        // Stops only the module processes started since this test began.
        foreach (var process in ClassicLogin.Started("Terminplaner.net", since)) using (process) process.Kill();
    }

    [Fact]
    public void FindTellsTheLoginFromTheMenu()
    {
        var programs = new WindowsPrograms();
        var menu = Assert.Single(programs.Find(login.Menu).Matches);
        // ALTATEC.exe ends after starting ALTATEC_.exe, so finding the login path must yield the
        // ALTATEC_ process, and that process must not be the menu.
        var logins = programs.Find(Path.Combine(ClassicLogin.Build, "ALTATEC.exe")).Matches;
        using var main = Process.GetProcessById(Assert.Single(logins).Id);
        Assert.Equal("ALTATEC_", main.ProcessName);
        Assert.NotEqual(menu.Id, main.Id);
    }
}

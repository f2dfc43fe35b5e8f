/*
 * Opens the program for a panel action so that each executable runs at most once. A single running
 * instance is activated. If none is running, one is started and remembered. Several candidates, or
 * one that cannot be checked, make it refuse. Menu actions reach ExecuteAsync either through an
 * optional resolver that supplies program paths or as a start of the menu executable with
 * arguments, and a per-path semaphore there serialises the scan, start and activate steps so two
 * presses cannot both start a copy.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace Altatec.Control;

public sealed record CommandResult(bool Success, string Code, string Message);

public sealed record ProgramInstance(int Id, long StartedAt = 0);

/// <summary>Process scan result. Only confirmed matches may be restored or counted.</summary>
public sealed record InstanceSearch(IReadOnlyList<ProgramInstance> Matches, bool HasUnverifiableCandidate = false);

/// <summary>Starts classic ALTATEC EXE actions exactly once and activates them through an injected platform adapter.</summary>
public sealed class ProgramLauncher
{
    private readonly IProgramPlatform platform;
    private readonly Func<ProgramAction, CancellationToken, Task<MenuReply>>? externalResolver;
    /// <summary>
    /// One semaphore per full executable path, compared case-insensitively; entries are created on
    /// demand and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Locks for resolver-supplied programs, keyed by menu id plus the directory of the first
    /// returned path.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> externalGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Instance this launcher last started per path, reused only while the platform reports it
    /// alive.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProgramInstance> started = new(StringComparer.OrdinalIgnoreCase);

    public ProgramLauncher(IProgramPlatform platform, Func<ProgramAction, CancellationToken, Task<MenuReply>>? externalResolver = null)
    {
        this.platform = platform;
        this.externalResolver = externalResolver;
    }

    public async Task<CommandResult> ExecuteAsync(ProgramAction action, CancellationToken cancellationToken = default, bool longPress = false)
    {
        if (!action.Enabled) return new(false, "disabled", "Diese Aktion ist deaktiviert.");
        if (action.MenuId.Length > 0) return await ExecuteMenuAsync(action, cancellationToken, longPress);
        // Normalising to a full path makes relative and absolute spellings share one gate and one
        // started entry.
        var executable = Path.GetFullPath(action.Executable);
        var gate = gates.GetOrAdd(executable, _ => new SemaphoreSlim(1, 1));
        bool acquired = false;
        try
        {
            await gate.WaitAsync(cancellationToken);
            // Set only after the wait succeeds, so a cancelled wait does not release a semaphore
            // it never took.
            acquired = true;
            // The selection menu is never started directly: one running copy is activated,
            // otherwise ALTATEC.exe from the same directory is opened by a recursive call that
            // takes that file's own gate while this one is held.
            if (Path.GetFileName(executable).Equals("altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase))
            {
                var menu = platform.Find(executable);
                if (menu.HasUnverifiableCandidate) return new(false, "unverifiable", "Das laufende Auswahlmenü kann nicht geprüft werden. Es wird kein weiteres altatec gestartet.");
                if (menu.Matches.Count > 1) return new(false, "ambiguous", "Mehrere Auswahlmenüs sind geöffnet. Bitte das gewünschte Fenster manuell auswählen.");
                if (menu.Matches.Count == 1) return await platform.ActivateAsync(menu.Matches[0], cancellationToken);
                var altatecPath = Path.Combine(Path.GetDirectoryName(executable)!, "ALTATEC.exe");
                return await ExecuteAsync(action with { Executable = altatecPath, Arguments = "", WorkingDirectory = Path.GetDirectoryName(altatecPath)! }, cancellationToken);
            }
            ProgramInstance? instance = null;
            if (started.TryGetValue(executable, out var saved) && platform.IsAlive(saved)) instance = saved;
            else
            {
                // Drops a dead or missing record before scanning, so an early refusal below cannot
                // leave a stale instance to be reused later.
                started.TryRemove(executable, out _);
                var search = platform.Find(executable);
                if (search.HasUnverifiableCandidate) return new(false, "unverifiable", "Ein gleichnamiger Prozess kann nicht geprüft werden. Es wird keine zusätzliche Instanz gestartet. Bitte die Berechtigungen prüfen.");
                if (search.Matches.Count > 1) return new(false, "ambiguous", "Mehrere Instanzen dieser EXE sind geöffnet. Bitte das gewünschte Fenster manuell auswählen.");
                instance = search.Matches.SingleOrDefault();
            }
            bool launched = instance is null;
            if (instance is null)
            {
                instance = platform.Start(action);
                // Recorded before activation, so a later press reuses this instance even if
                // activating it fails or is cancelled.
                started[executable] = instance;
            }
            var result = await platform.ActivateAsync(instance, cancellationToken);
            // Only a fresh launch that activated successfully is reported as started; otherwise
            // the activation result passes through unchanged.
            return result.Success && launched ? result with { Code = "started", Message = "Programm gestartet und aktiviert." } : result;
        }
        catch (OperationCanceledException)
        {
            return new(false, "timeout", "Die Aktion wurde abgebrochen oder hat zu lange gedauert. Es wird keine zweite Instanz gestartet.");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return new(false, "failed", $"Das Programm konnte nicht geöffnet werden: {ex.Message}");
        }
        finally { if (acquired) gate.Release(); }
    }

    /// <summary>
    /// Chooses among the resolver's validated paths: an uncheckable process or more than one
    /// running instance across all paths refuses, one match selects its path, none selects the
    /// first. For example, paths A and B with B running once opens B, which ExecuteAsync then
    /// activates.
    /// </summary>
    private async Task<CommandResult> ExecuteExternalAsync(ProgramAction action, MenuReply reply, CancellationToken token)
    {
        var paths = ExternalMenuPrograms.Validate(action.MenuId, reply);
        if (paths is null) return new(false, "external-path", "Das Auswahlmenü hat keinen gültigen Programmpfad geliefert. Bitte altatec aktualisieren.");
        var gate = externalGates.GetOrAdd(action.MenuId + ":" + Path.GetDirectoryName(paths[0])!, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var searches = paths.Select(path => (path, search: platform.Find(path))).ToArray();
            if (searches.Any(candidate => candidate.search.HasUnverifiableCandidate)) return new(false, "unverifiable", "Ein laufendes Programm kann nicht geprüft werden. Es wird keine weitere Instanz gestartet.");
            var matches = searches.SelectMany(candidate => candidate.search.Matches.Select(instance => (candidate.path, instance))).ToArray();
            if (matches.Length > 1) return new(false, "ambiguous", "Mehrere Programminstanzen sind bereits geöffnet. Bitte das gewünschte Fenster manuell auswählen.");
            var executable = matches.Length == 1 ? matches[0].path : paths[0];
            return await ExecuteAsync(action with { MenuId = "", Executable = executable, Arguments = "", WorkingDirectory = Path.GetDirectoryName(executable)! }, token);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The resolver is consulted only for ids starting with buttonStarten or listed as static
    /// menus; its failures become menu-unavailable, while cancellation is rethrown and reaches
    /// ExecuteAsync's caller as an exception, because that call sits outside its try.
    /// </summary>
    private async Task<CommandResult> ExecuteMenuAsync(ProgramAction action, CancellationToken token, bool longPress)
    {
        var executable = action.Executable.Length > 0 ? action.Executable : ControlPaths.FindAltatecExecutable(ControlPaths.FindClassicDirectory()!) ?? ControlPaths.FindClassicAltatecExecutable()!;
        MenuReply? reply = null;
        if (externalResolver is not null && (action.MenuId.StartsWith("buttonStarten", StringComparison.Ordinal) || ExternalMenuPrograms.IsStaticMenu(action.MenuId)))
            try { reply = await externalResolver(action, token); }
            catch (OperationCanceledException) { throw; }
            catch { return new(false, "menu-unavailable", "Das Auswahlmenü konnte nicht geprüft werden. Bitte altatec aktualisieren."); }
        if (reply is not null)
        {
            // A non-ok status becomes the result code, with the resolver's error text when
            // present.
            if (!reply.Success) return new(false, reply.Code, reply.Message ?? "Das Auswahlmenü konnte nicht geöffnet werden.");
            return await ExecuteExternalAsync(action, reply, token);
        }
        // Without a resolver reply the menu executable runs with --menu, the id and optionally
        // --longpress; if it is altatecAuswahlmenue.exe, ExecuteAsync's special branch replaces
        // these arguments.
        return await ExecuteAsync(action with { MenuId = "", Executable = executable, Arguments = $"--menu {action.MenuId}" + (longPress ? " --longpress" : "") }, token);
    }
}

/*
 * The program catalogue: the actions a key or shortcut can run, the rules every saved catalogue
 * keeps, and the JSON file it is stored in. Save writes a temp file and moves it into place, so a
 * reader never sees a half-written catalogue.
 */
using System.Text.Json;

namespace Altatec.Control;

public sealed record ProgramAction
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public string Executable { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";
    public string Arguments { get; init; } = "";
    /// <summary>Selection-menu tile run by the menu itself; empty for a plain program.</summary>
    public string MenuId { get; init; } = "";
    public bool Enabled { get; init; } = true;
    /// <summary>0 for none, 1 to 24 for the global shortcut of ShortcutDefinition.ForSlot.</summary>
    public int ShortcutSlot { get; init; }
}

public sealed record Catalog
{
    public IReadOnlyList<ProgramAction> Actions { get; init; } = [];

    public void Validate()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var slots = new Dictionary<int, ProgramAction>();
        foreach (var action in Actions)
        {
            if (string.IsNullOrWhiteSpace(action.Id)) throw new InvalidDataException("Eine Aktion hat keine Kennung.");
            if (!ids.Add(action.Id)) throw new InvalidDataException($"Die Kennung „{action.Id}“ ist mehrfach vergeben.");
            if (string.IsNullOrWhiteSpace(action.Name)) throw new InvalidDataException("Bitte einen Namen für die Aktion angeben.");
            if (action.Name.Length > 120) throw new InvalidDataException($"Der Name „{action.Name[..40]}…“ ist länger als 120 Zeichen.");
            if (action.ShortcutSlot is < 0 or > 24) throw new InvalidDataException($"„{action.Name}“ hat ein ungültiges Tastenkürzel.");
            if (action.Enabled && action.ShortcutSlot != 0 && !slots.TryAdd(action.ShortcutSlot, action))
                throw new InvalidDataException($"„{slots[action.ShortcutSlot].Name}“ und „{action.Name}“ verwenden dasselbe Tastenkürzel.");
            // Menu actions may leave the executable empty; the menu is then looked up at run time.
            if ((action.MenuId.Length == 0 || action.Executable.Length > 0) &&
                (!Path.IsPathFullyQualified(action.Executable) || !action.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"Für „{action.Name}“ bitte den vollständigen Pfad einer EXE-Datei angeben.");
            if (action.WorkingDirectory.Length > 0 && !Path.IsPathFullyQualified(action.WorkingDirectory))
                throw new InvalidDataException($"Das Arbeitsverzeichnis von „{action.Name}“ muss ein vollständiger Pfad sein.");
        }
    }
}

public sealed class CatalogStore(string path)
{
    public string FilePath { get; } = Path.GetFullPath(path);

    public Catalog Load()
    {
        if (!File.Exists(FilePath)) return new Catalog();
        var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(FilePath), Wire.Options)
            ?? throw new InvalidDataException("Die Katalogdatei ist leer.");
        catalog.Validate();
        return catalog;
    }

    public void Save(Catalog catalog)
    {
        catalog.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(catalog, Wire.Options)); File.Move(temp, FilePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/*
 * Lists the programs in one folder and merges their menu entries into a catalog. Scan returns a
 * sorted, capped list of executables with readable display names. Add appends one action per new
 * menu entry, with a stable id and the lowest free global shortcut slot from 1 to 24.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Altatec.Control;

public static class MenuCatalog
{
    /// <summary>
    /// The result is deterministic: the same executable path, in any letter case, and the same menu
    /// id always give the same 32-character lowercase hex id.
    /// </summary>
    public static string ActionId(string executable, string menuId)
    {
        string key = Path.GetFullPath(executable).ToUpperInvariant() + ":" + menuId;
        return "menu." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();
    }

    public static Catalog Add(Catalog catalog, string executable, IEnumerable<MenuItem> items,
        Func<int, bool>? shortcutAvailable = null)
    {
        var actions = catalog.Actions.ToList();
        foreach (var item in items)
        {
            // Entries already present for this executable are skipped, so repeating an import
            // never adds an entry twice.
            if (actions.Any(a => a.MenuId == item.Id && string.Equals(a.Executable, executable, StringComparison.OrdinalIgnoreCase))) continue;
            // Rebuilt on every pass, so slots given to actions added earlier in this loop count as
            // used, while disabled actions free their slot. Example: enabled slots 1, 2 and 4 with
            // no callback give slot 3.
            var used = actions.Where(a => a.Enabled).Select(a => a.ShortcutSlot).ToHashSet();
            // FirstOrDefault yields 0 when no slot from 1 to 24 qualifies. The caller's catalog is
            // left unchanged because only a copy of its list was modified.
            int slot = Enumerable.Range(1, 24).FirstOrDefault(s => !used.Contains(s) && (shortcutAvailable?.Invoke(s) ?? true));
            if (slot == 0) throw new InvalidDataException("Alle 24 globalen altatec-Tastenkürzel sind belegt.");
            actions.Add(new ProgramAction { Id = ActionId(executable, item.Id), Name = item.Name, Executable = executable, MenuId = item.Id, ShortcutSlot = slot });
        }
        var result = catalog with { Actions = actions };
        result.Validate();
        return result;
    }
}

public sealed record DiscoveredProgram(string Name, string Executable);

public static class ProgramDiscovery
{
    public static IReadOnlyList<DiscoveredProgram> Scan(string directory, CancellationToken cancellationToken = default)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new InvalidDataException("Bitte einen vollständigen Programmordner auswählen.");
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Der Programmordner wurde nicht gefunden.");
        var found = new List<DiscoveredProgram>();
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            // Checked before adding, so exactly 2000 programs pass and the 2001st aborts the scan.
            if (found.Count >= 2000) throw new InvalidDataException("Der Ordner enthält mehr als 2.000 Programme. Bitte einen kleineren Ordner auswählen.");
            string displayName = Path.GetFileNameWithoutExtension(file);
            try
            {
                string? description = FileVersionInfo.GetVersionInfo(file).FileDescription;
                if (!string.IsNullOrWhiteSpace(description)) displayName = description;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
            // Control characters are removed before trimming. If nothing remains, the file name is
            // used, and any name is cut to 120 characters.
            displayName = new string(displayName.Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (displayName.Length == 0) displayName = Path.GetFileNameWithoutExtension(file);
            if (displayName.Length > 120) displayName = displayName[..120];
            found.Add(new DiscoveredProgram(displayName, Path.GetFullPath(file)));
        }
        // Ordering by path as well gives a stable order when two programs share a display name.
        return found.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Executable, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

public sealed record CatalogMerge(Catalog Catalog, int Added, int Unchanged);

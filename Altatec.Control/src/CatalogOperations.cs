/*
 * Builds new catalogues without changing the ones passed in. Discovered programs are appended
 * unless their full executable path is already present, and imported catalogues are merged by
 * action Id, stopping on any conflict. Both operations validate their inputs first and the result
 * last, and return actions sorted by name ignoring case.
 */
namespace Altatec.Control;

/// <summary>Safe, non-destructive program-catalogue merge operations.</summary>
public static class CatalogOperations
{
    public static Catalog AddPrograms(Catalog catalog, IEnumerable<DiscoveredProgram> programs)
    {
        catalog.Validate();
        // Paths are normalised with GetFullPath and compared ignoring case, so relative or
        // differently cased spellings of one executable count as the same program.
        var existing = new HashSet<string>(catalog.Actions.Select(a => Path.GetFullPath(a.Executable)), StringComparer.OrdinalIgnoreCase);
        var actions = catalog.Actions.ToList();
        foreach (var program in programs) {
            var executable = Path.GetFullPath(program.Executable);
            // Add returns false for paths already in the catalogue or seen earlier in this batch,
            // so duplicates within programs are skipped too.
            if (!existing.Add(executable)) continue;
            actions.Add(new ProgramAction {
                Name = program.Name,
                Executable = executable,
                WorkingDirectory = Path.GetDirectoryName(executable)
            });
        }
        var result = catalog with {
            Actions = actions
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
        };
        result.Validate();
        return result;
    }

    public static CatalogMerge Merge(Catalog current, Catalog incoming)
    {
        current.Validate();
        incoming.Validate();
        var merged = current.Actions.ToDictionary(a => a.Id, StringComparer.Ordinal);
        var added = 0;
        var unchanged = 0;
        foreach (var action in incoming.Actions) {
            if (merged.TryGetValue(action.Id, out var existing)) {
                // An identical entry counts as unchanged. A differing one throws before any result
                // is built, so the import is all or nothing.
                if (existing != action) {
                    throw new InvalidDataException(
                        $"Die Aktion „{existing.Name}“ besitzt dieselbe Kennung wie ein abweichender Importeintrag. Bitte zuerst die Unterschiede prüfen; es wurde nichts übernommen.");
                }
                unchanged++;
                continue;
            }
            merged.Add(action.Id, action);
            added++;
        }
        var result = current with {
            Actions = merged.Values
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
        };
        result.Validate();
        return new CatalogMerge(result, added, unchanged);
    }
}

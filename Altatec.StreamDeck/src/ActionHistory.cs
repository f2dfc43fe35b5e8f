/*
 * The most recent action results, newest first, shared by the tray, the catalog window and the
 * plug-in's requests, which add from several threads.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

internal sealed record ActionEntry(DateTimeOffset Time, string ProgramName, CommandResult Result);

internal sealed class ActionHistory(int capacity) {
    readonly List<ActionEntry> entries = [];

    internal ActionEntry Add(string programName, CommandResult result) {
        var entry = new ActionEntry(DateTimeOffset.Now, programName, result);
        lock (entries) {
            entries.Insert(0, entry);
            if (entries.Count > capacity) entries.RemoveRange(capacity, entries.Count - capacity);
        }
        return entry;
    }

    internal IReadOnlyList<ActionEntry> Snapshot() {
        lock (entries) return entries.ToArray();
    }
}

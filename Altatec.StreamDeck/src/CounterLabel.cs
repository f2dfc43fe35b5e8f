/*
 * The text of a key's counter badge: an unknown count shows "?", and counts over 999 are cut to
 * "999+", which CounterBadge draws on its wider badge.
 */
namespace Altatec.StreamDeck;

internal static class CounterLabel {
    internal static string Format(long? count) => count switch {
        null => "?",
        > 999 => "999+",
        _ => count.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}

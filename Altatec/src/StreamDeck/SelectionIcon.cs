/*
 * Reads the embedded selection icon on every access and returns its bytes as a base64 PNG data
 * URL; a missing resource throws InvalidDataException.
 */
using System;
using System.IO;

namespace Altatec.StreamDeck;

/// <summary>
/// Das eingebettete Auswahl-Symbol als PNG-Daten-URL.
/// </summary>
internal static class SelectionIcon
{
    internal static string Data
    {
        get
        {
            using var resource = typeof(SelectionIcon).Assembly.GetManifestResourceStream("altatec.stream.deck.selection")
                ?? throw new InvalidDataException("Das Auswahl-Symbol fehlt im Programmpaket.");
            using var memory = new MemoryStream();
            // Copying into a MemoryStream yields the whole byte array that Convert.ToBase64String
            // needs.
            resource.CopyTo(memory);
            return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
        }
    }
}

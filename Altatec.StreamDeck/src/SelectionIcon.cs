/*
 * Reads the embedded selection image on every access and returns it as a base64 PNG data URI; a
 * missing resource throws InvalidDataException.
 */
namespace Altatec.StreamDeck;

internal static class SelectionIcon
{
    internal static string Data
    {
        get
        {
            using var reader = typeof(SelectionIcon).Assembly.GetManifestResourceStream("altatec.stream.deck.selection")
                ?? throw new InvalidDataException("Das Auswahl-Symbol fehlt im Programmpaket.");
            using var bytes = new MemoryStream();
            reader.CopyTo(bytes);
            return "data:image/png;base64," + Convert.ToBase64String(bytes.ToArray());
        }
    }
}

/*
 * Builds two install locations: the plugin folder in the Stream Deck plugins path under roaming
 * application data, and the data folder under local application data.
 */
using System;
using System.IO;

namespace Altatec.Setup;

/// <summary>
/// Wohin ein Vorgang schreibt. Das Plugin liegt dort, wo Stream Deck es von
/// selbst sucht.
/// </summary>
internal sealed record SetupPaths(string Plugin, string Data)
{
    /// <summary>
    /// Computed anew on each read, so it follows the current user's profile folders.
    /// </summary>
    internal static SetupPaths Current
    {
        get
        {
            var application = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var plugin = Path.Combine(application, "Elgato", "StreamDeck", "Plugins", "de.altatec.streamdeck.sdPlugin");
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "altatec", "stream.deck");
            return new SetupPaths(plugin, data);
        }
    }
}

namespace Altatec.Control;

/// <summary>Returns a profile-specific parameterless companion without changing the normal tile action.</summary>
public static class LongPressActions
{
    /// <param name="menuId">The normal action identifier assigned to a Stream Deck key</param>
    /// <returns>A descriptive title, or null when the action has no parameterless companion</returns>
    public static string? Description(string menuId) => menuId switch
    {
        "tileTerminplaner" => "Neuer Termin",
        "tileTicket" => "Tickettabelle",
        "tileWiedervorlagen" => "Neue Sprach-Wiedervorlage",
        "tileComCenter" => "Neue E-Mail",
        _ => null
    };
}

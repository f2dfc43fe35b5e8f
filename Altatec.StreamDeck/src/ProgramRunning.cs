/*
 * Decides whether the suite module behind a panel tile is already running. Target turns an action
 * into a ProgramTarget. Read checks that the target's file exists and finds processes started from
 * it. When the target carries a window title, Read also asks HasWindow whether one of those
 * processes shows a visible window beginning with that title. Read answers true or false, or null
 * when the state cannot be determined.
 */
namespace Altatec.StreamDeck;

using System.Runtime.InteropServices;
using System.Text;
using Altatec.Control;

/// <summary>
/// Holds no state besides the fixed Targets table, so each Read checks the system again.
/// </summary>
internal static class ProgramRunning
{
    /// <summary>
    /// Keys are tile identifiers compared ordinally, so case must match exactly. Each value holds a
    /// bare file name, later placed in the folder of the action's executable, plus an optional
    /// window title. Tiles that share one host executable are told apart only by that title.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, ProgramTarget> Targets =
        new Dictionary<string, ProgramTarget>(StringComparer.Ordinal)
        {
            ["tilePostIt"] = new("altatec.aufgabenverwaltung.exe"),
            ["tiledokumentenverwaltung"] = new("altatec.dokumente.exe"),
            ["tileRoutenplaner"] = new("WordModul.exe", "Routenplaner"),
            ["tileComCenter"] = new("altatec.comcenter.exe"),
            ["tileWiedervorlagen"] = new("ALTATEC_.exe", "Wiedervorlagentabelle"),
            ["tileSprachWV"] = new("altatec.sprachwv.exe"),
            ["tileSerienassistent"] = new("ALTATEC_.exe", "Serienbrief und Serienfax Assistent..."),
            ["tileInfoDatenbank"] = new("ALTATECInfo.exe"),
            ["tileProjektverwaltung"] = new("ALTATEC_.exe", "Projektverwaltung"),
            ["tileSchulungsverwaltung"] = new("Schulungsverwaltung.exe"),
            ["tileBesprechungsprotokoll"] = new("Projektsteuerung.exe"),
            ["tileScanner"] = new("ScannerScanner.exe"),
            ["tileTicket"] = new("ALTATEC_.exe", "Ticketprogramm"),
            ["tileTickettabelle"] = new("ALTATEC_.exe", "Tickettabelle"),
            ["tileServicereport"] = new("ServiceReport.exe"),
            ["tileAnrufmonitor"] = new("Telefonliste.exe"),
            ["tileCallcenteroutbound"] = new("ALTATEC_.exe", "Call Center (out bound)"),
            ["tileVertreterPLZ"] = new("VertreterPLZZuordnung.exe"),
            ["tileInternetNavigator"] = new("ALTATECInternetNavigator.exe"),
            ["tilePushverwaltung"] = new("altatec.pushverwaltung.exe"),
            ["tileAngebote"] = new("ALTATECAngebot.exe"),
            ["tileAuftragsverwaltung"] = new("ALTATEC_.exe", "Auftragsverwaltung"),
            ["tileAuftragsstatistik"] = new("AuftragsStat.exe"),
            ["tileBIManager"] = new("altatec.BIManager.net.exe"),
            ["tileLagerabfrage"] = new("ALTATEC_.exe", "Lagerabfrage..."),
            ["tileArtikelstamm"] = new("ALTATEC_.exe", "Artikelstammdaten"),
            ["tileZahlungsverkehr"] = new("EMISZV.exe"),
            ["tileKassenbuch"] = new("ALTATEC_.exe", "Kassenbuch"),
            ["tileOffenePostenverwaltung"] = new("OPVerwaltung.exe"),
            ["tileProduktionsAuftrag"] = new("PAAuftrag.exe"),
            ["tileFIBU"] = new("FIBU.exe"),
            ["tileReklamation"] = new("RMAModul.exe"),
            ["tileManuellerWarenzugang"] = new("ALTATEC_.exe", "Manueller Warenzugang"),
            ["tileLadenkasse"] = new("ALTATEC_.exe", "Ladenkasse /"),
            ["tileBestellvorschlag"] = new("ALTATEC_.exe", "Bestellvorschlagsliste"),
            ["tileSNVerwaltung"] = new("SNVerwaltung.exe"),
            ["tileLiquiditätsübersicht"] = new("Liquiditätsübersicht.exe"),
            ["tilePreisanfrage"] = new("ALTATEC_.exe", "Preisanfrage - Verwaltung"),
            ["tileWerkstattauftrag"] = new("Werkstattauftrag.exe"),
            ["tileAuftragsschnellerfassung"] = new("WordModul.exe", "Auftrag Schnellerfassung"),
            ["tileTeileverwaltung"] = new("WordModul.exe", "Teileverwaltung"),
            ["tileZentralerWareneingang"] = new("Wordmodul.exe", "Zentraler-Wareneingang"),
            ["tileWEUmbuchen"] = new("ALTATEC_.exe", "Wareneingangsnummer umbuchen..."),
            ["tileLieferscheinFiliale"] = new("ALTATEC_.exe", "Lieferschein Filiale"),
            ["tileRahmenauftraege"] = new("ALTATEC_.exe", "Rahmenauftragsverwaltung"),
            ["tileChargenVerwaltung"] = new("ChargenVerwaltung.exe"),
            ["tileWarenkorb"] = new("MicrotrendArtikel.exe"),
            ["tileBestellungeinscannen"] = new("ALTATEC_.exe", "Eingescannte Artikel bestellen..."),
            ["tileKatalogverwaltung"] = new("ALTATEC_.exe", "Webshop Artikelzuordnung"),
            ["tileemisphone"] = new("Portal_Phone.exe"),
            ["tileemisvideos"] = new("altatec crmerpInfo.exe"),
            ["tilePersonalZeiterfassung"] = new("Personalzeiterfassung.exe"),
            ["tilePersonalStempeluhr"] = new("Stempeluhr.exe"),
            ["tileProjektZeiterfassung"] = new("ProjektZeiterfassung.exe"),
            ["tileProjektzeiterfassungStempeluhr"] = new("ProjektStempeluhr.exe"),
            ["tileVerträge"] = new("ALTATEC_.exe", "Verträge"),
            ["tileUrlaubsverwaltung"] = new("Urlaubsverwaltung.exe"),
            ["tileSpesenabrechnung"] = new("ALTATEC_.exe", "Spesenabrechnung"),
            ["tileKilometerabrechnung"] = new("ALTATEC_.exe", "KM - Abrechnung"),
            ["tileServiceverwaltung"] = new("Wordmodul.exe", "Serviceverwaltung"),
            ["tileTagesübersicht"] = new("Wordmodul.exe", "Tages-Übersicht"),
            ["tileTourAnrufliste"] = new("ALTATEC_.exe", "Anruferliste"),
            ["tileGeraetedatenbank"] = new("Wordmodul.exe", "Geräteverwaltung"),
            ["tileRMADatenbank"] = new("Wordmodul.exe", "RMA-Verwaltung"),
            ["tileRezeptEinlesen"] = new("Wordmodul.exe", "Telematik-Rezept einlesen..."),
            ["tileTourenverwaltung"] = new("Wordmodul.exe", "Tourenverwaltung"),
            ["tileHandyabgleich"] = new("TelefonbuchExport.exe"),
            ["tilePDAabgleich"] = new("Outlook_Export.exe"),
            ["tileNotizPrivat"] = new("ALTATEC_.exe", "Privater Notiz Zettel"),
            ["tileNotizGlobal"] = new("ALTATEC_.exe", "Globaler Notiz Zettel"),
            ["tilePostmappe"] = new("altatec.postmappe.wpf.exe"),
            ["tileKonfiguration"] = new("ALTATEC_.exe", "Konfiguration"),
            ["tileDienstprogramme"] = new("ALTATEC_.exe", "Dienstprogramme"),
            ["tileMandantenverwaltung"] = new("Mandantenverwaltung.exe"),
            ["tilePersonalstamm"] = new("Personalstamm.exe"),
            ["tileMenukonfig"] = new("ALTATEC_.exe", "Auswahlmenü einrichten..."),
            ["tileKIChat"] = new("altatec.ki.chat.exe"),
            ["tileChat"] = new("emischat.exe"),
            ["tileClientUpdate"] = new("WordModul.exe", "Client Update"),
            ["tileDatenbanktool"] = new("Dbtool.exe"),
            ["tileALTATECImport"] = new("ALTATEC_.exe", "Adressimport"),
            ["tileNummernverwaltung"] = new("NrKreise.exe"),
            ["tileSQLExecute"] = new("SqlExecute.exe"),
            ["tileWasistneu"] = new("HTML-Viewer.exe"),
            ["tileLizenzverwaltung"] = new("altatec.Lizenzverwaltung.exe"),
            ["tileVoIPKonfig"] = new("YealinkKonfig.exe"),
            ["tileTerminplaner"] = new("Terminplaner.net.exe"),
        };

    /// <summary>
    /// An empty MenuId means the action names its own program, which is used as is. The two
    /// external tool tiles are located through ExternalProgramIcons, giving null if nothing is
    /// found. Any other tile is looked up in Targets and its file is placed in the executable's
    /// folder, while unknown tiles give null. Example: Executable C:\App\ALTATEC_.exe with
    /// tileKassenbuch yields C:\App\ALTATEC_.exe with title Kassenbuch.
    /// </summary>
    internal static ProgramTarget? Target(ProgramAction action) =>
        action.MenuId.Length == 0 ? new(action.Executable) :
        ExternalMenuPrograms.IsStaticMenu(action.MenuId) ?
        ExternalProgramIcons.FindExecutable(action.MenuId) is { } executable ? new(executable) : null :
        Targets.TryGetValue(action.MenuId, out var target) ? target with { File = Path.Combine(Path.GetDirectoryName(action.Executable)!, target.File) } : null;

    /// <summary>
    /// Null stands for unknown: no target, a missing file, a process search reporting a candidate
    /// it cannot verify, or one of the caught path, access or Win32 errors. Other exceptions
    /// propagate.
    /// </summary>
    internal static bool? Read(ProgramAction action)
    {
        try
        {
            // Without a title, any matching process counts as running. With a title, some matching
            // process must own a visible window whose text starts with it. HasWindow is only
            // reached with a non-empty title, since an empty prefix would match every visible
            // window.
            return Target(action) is not { File: var path, WindowTitle: var title } || !File.Exists(path) ? null :
                new WindowsPrograms().Find(path) is { HasUnverifiableCandidate: false } search ?
                title.Length == 0 ? search.Matches.Count > 0 : search.Matches.Any(p => HasWindow(p.Id, title)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// Walks all top-level windows and records a hit in a captured local, because the callback
    /// cannot return a value to the caller.
    /// </summary>
    internal static bool HasWindow(int processId, string title)
    {
        var found = false;
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out var owner);
            // Returning true continues the walk, so windows of other processes and hidden windows
            // are skipped.
            if (owner != processId || !IsWindowVisible(handle)) return true;
            // Text beyond the 1024-character buffer, terminator included, is cut off, which does
            // not affect a prefix test with a shorter title.
            var text = new StringBuilder(1024);
            GetWindowText(handle, text, text.Capacity);
            if (!text.ToString().StartsWith(title, StringComparison.OrdinalIgnoreCase)) return true;
            found = true;
            // Returning false ends the walk at the first match. EnumWindows then reports failure,
            // so the answer is taken from found rather than from its return value.
            return false;
        }, 0);
        return found;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, nint data);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out int id);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    /// <summary>
    /// Unicode is declared so titles with umlauts are read without loss, and the buffer's capacity
    /// is passed as the maximum length.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint handle, StringBuilder text, int maximum);
    /// <summary>
    /// The delegate only has to stay alive for the synchronous EnumWindows call that uses it.
    /// </summary>
    private delegate bool WindowCallback(nint handle, nint data);
}

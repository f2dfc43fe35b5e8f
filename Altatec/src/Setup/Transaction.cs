namespace Altatec.Setup;

/// <summary>
/// Ein Eintrag im Inhaltsverzeichnis des Pakets: relativer Pfad und SHA-256-Wert
/// der Datei, also die Prüfliste dafür, ob die Installation vollzählig und
/// unverfälscht vorliegt.
/// </summary>
internal sealed record PayloadFile(string Path, string Sha256);

/// <summary>
/// Der Stempel eines Vorgangs: Er hält fest, wohin zurückgerollt werden kann.
/// </summary>
internal sealed record Transaction(string Plugin, string Data, string AltatecDirectory, string Backup, bool HadPlugin, string Manifest);

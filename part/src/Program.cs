/// <summary>
/// Returns exit code 0 only for a --check start naming an existing file beside ALTATEC.exe, and 2
/// otherwise.
/// </summary>
internal static class Program {
    private static int Main(string[] args) {
        // The checks short-circuit, so the folder is taken only from a rooted path to an existing
        // file.
        if (args.Length == 2 && args[0] == "--check" && System.IO.Path.IsPathRooted(args[1]) && System.IO.File.Exists(args[1]) && System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(args[1]), "ALTATEC.exe"))) {
            System.Console.WriteLine("Regulärer altatec-Anmeldestarter vorhanden.");
            return 0;
        }
        System.Console.Error.WriteLine("Direkter Auswahlmenüstart deaktiviert. Bitte ALTATEC.exe zur Anmeldung starten.");
        return 2;
    }
}

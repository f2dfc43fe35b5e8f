/*
 * Where the control centre keeps its data and where the classic installation is looked for. The
 * setting ALTATEC_STREAM_DECK_HOME moves the data folder, e.g. for a second profile or a test.
 */
namespace Altatec.Control;

public static class ControlPaths
{
    public static string DirectoryPath =>
        Environment.GetEnvironmentVariable("ALTATEC_STREAM_DECK_HOME") is { Length: > 0 } home
            ? Path.GetFullPath(home)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "altatec", "stream.deck");

    public static string CatalogPath => Path.Combine(DirectoryPath, "catalog.json");

    /// <summary>The classic installation folder under Program Files (x86), or null when it is missing.</summary>
    public static string? FindClassicDirectory()
    {
        var directory = Path.GetDirectoryName(FindClassicAltatecExecutable())!;
        return Directory.Exists(directory) ? directory : null;
    }

    /// <summary>The selection menu in that folder, or null.</summary>
    public static string? FindAltatecExecutable(string? directory) =>
        directory is not null && Path.Combine(directory, "altatecAuswahlmenue.exe") is var menu && File.Exists(menu) ? menu : null;

    /// <summary>The default menu path, whether or not it exists.</summary>
    public static string FindClassicAltatecExecutable() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "altatec", "altatecAuswahlmenue.exe");
}

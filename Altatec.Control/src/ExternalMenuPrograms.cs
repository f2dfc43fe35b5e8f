/*
 * Menu tiles that open a program outside the classic suite: the menu names the program's path,
 * and only fully qualified .exe paths are taken from its reply.
 */
namespace Altatec.Control;

public static class ExternalMenuPrograms
{
    public static bool IsStaticMenu(string menuId) => menuId is "tile_Totalcmd" or "tile_HeidiSQL";

    /// <returns>The distinct usable paths, Executable first, or null when there is none</returns>
    public static IReadOnlyList<string>? Validate(string menuId, MenuReply reply)
    {
        var paths = new[] { reply.Executable }.Concat(reply.Executables ?? [])
            .Where(p => p is not null && Path.IsPathFullyQualified(p) && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return paths.Length > 0 ? paths : null;
    }
}

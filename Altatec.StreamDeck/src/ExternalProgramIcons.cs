/*
 * Finds the installed executable of a known tool and turns its icon into a 144-pixel PNG data URI.
 * Load maps the menu id to candidate file names, Find gathers possible locations from registry App
 * Paths and Uninstall entries plus default folders, and Resolve returns the first location whose
 * folder holds one of those names. The shell icon is then drawn centred on navy and cached per
 * file version. File, registry or interop failures give null.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Altatec.StreamDeck;

internal static class ExternalProgramIcons
{
    /// <summary>
    /// Keys combine path, last-write time and size, so a replaced executable misses the cache;
    /// comparison ignores case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> cache = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("shell32.dll", EntryPoint = "SHDefExtractIconW", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIcon(string file, int index, uint flags, out nint large, out nint small, uint sizes);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    internal static string? Load(string menuId)
    {
        var names = Executables(menuId);
        if (names.Length == 0) return null;
        try
        {
            var executable = Find(menuId, names);
            if (executable is null) return null;
            var file = new System.IO.FileInfo(executable);
            var cacheKey = executable + ":" + file.LastWriteTimeUtc.Ticks + ":" + file.Length;
            if (cache.TryGetValue(cacheKey, out var cached)) return cached;
            var image = Extract(executable);
            if (image is not null)
            {
                // Once over 16 entries the whole cache is emptied rather than evicting single
                // items, which bounds memory.
                if (cache.Count > 16) cache.Clear();
                cache[cacheKey] = image;
            }
            return image;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Names are tried in this order, so the 64-bit Total Commander binary wins when both share a
    /// folder; unknown ids get none, which makes Load and Resolve return null.
    /// </summary>
    private static string[] Executables(string menuId) => menuId switch
    {
        "tile_Totalcmd" => ["totalcmd64.exe", "totalcmd.exe"],
        "tile_HeidiSQL" => ["heidisql.exe"],
        _ => [],
    };

    internal static string? FindExecutable(string menuId) => Find(menuId, Executables(menuId));

    private static string? Find(string menuId, string[] names)
    {
        // Any other id is searched as HeidiSQL; only Uninstall entries whose DisplayName starts
        // with this text add hints.
        var product = menuId == "tile_Totalcmd" ? "Total Commander" : "HeidiSQL";
        List<string> hints = [];
        // Hint order is the priority: current user before machine, 64-bit before 32-bit view, App
        // Paths before Uninstall values, default folders last.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                foreach (var executable in names)
                {
                    using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + executable);
                    if (key?.GetValue("") is string value) hints.Add(value);
                }
                using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var child in uninstall.GetSubKeyNames())
                {
                    using var package = uninstall.OpenSubKey(child);
                    if (package?.GetValue("DisplayName") is not string name || !name.StartsWith(product, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var value in new[] { "InstallLocation", "DisplayIcon", "UninstallString" })
                    {
                        if (package.GetValue(value) is string hint) hints.Add(hint);
                    }
                }
            }
        }
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            System.IO.Path.GetPathRoot(Environment.SystemDirectory)!,
        })
        {
            // e.g. totalcmd under Program Files, under Program Files (x86) and at the system drive
            // root.
            hints.Add(System.IO.Path.Combine(root, menuId == "tile_Totalcmd" ? "totalcmd" : "HeidiSQL"));
        }
        return Resolve(menuId, hints);
    }

    internal static string? Resolve(string menuId, IEnumerable<string> hints)
    {
        var names = Executables(menuId);
        foreach (var hint in hints)
        {
            var value = Environment.ExpandEnvironmentVariables(hint.Trim());
            if (value.StartsWith('"'))
            {
                var end = value.IndexOf('"', 1);
                if (end < 0) continue;
                value = value[1..end];
            }
            else if (!System.IO.Directory.Exists(value))
            {
                // An unquoted non-folder is cut after its first .exe, dropping icon indexes or
                // switches, e.g. C:\TC\totalcmd64.exe,0.
                var executableEnd = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (executableEnd < 0) continue;
                value = value[..(executableEnd + 4)];
            }
            if (!System.IO.Path.IsPathFullyQualified(value)) continue;
            // Only the hint's folder is used, so an uninstaller path still finds the main
            // executable beside it.
            var directory = System.IO.Directory.Exists(value) ? value : System.IO.Path.GetDirectoryName(value);
            if (directory is null) continue;
            foreach (var name in names)
            {
                var executable = System.IO.Path.Combine(directory, name);
                if (System.IO.File.Exists(executable)) return executable;
            }
        }
        return null;
    }

    internal static string? Extract(string path)
    {
        nint large = 0;
        nint small = 0;
        try
        {
            // The size argument packs 128 pixels for the large icon in the low word and 32 for the
            // small one in the high word; a non-zero result or empty handle means no icon.
            if (SHDefExtractIcon(path, 0, 0, out large, out small, 128 | (32 * 65536)) != 0 || large == 0) return null;
            using Icon icon = Icon.FromHandle(large);
            using var bitmap = icon.ToBitmap();
            return Render(bitmap);
        }
        finally
        {
            // Icon.FromHandle does not take ownership, so both handles are released here, the
            // small one only when distinct.
            if (large != 0) _ = DestroyIcon(large);
            if (small != 0 && small != large) _ = DestroyIcon(small);
        }
    }

    internal static string Render(System.Drawing.Image original)
    {
        using var bitmap = new System.Drawing.Bitmap(144, 144);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.Clear(System.Drawing.ColorTranslator.FromHtml("#012D5A"));
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // Fits a 92-pixel square keeping aspect ratio, enlarging small icons too, centred
        // horizontally and within y 12 to 104; e.g. 64 by 32 scales by 1.4375 to 92 by 46 at (26,
        // 35).
        var scale = Math.Min(92F / original.Width, 92F / original.Height);
        var width = original.Width * scale;
        var height = original.Height * scale;
        graphics.DrawImage(original, (144 - width) / 2, 12 + (92 - height) / 2, width, height);
        using var output = new System.IO.MemoryStream();
        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
    }
}

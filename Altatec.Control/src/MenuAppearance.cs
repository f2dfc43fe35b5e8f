/*
 * Returns a menu icon as a PNG data URI, preferring a disk cache named by a hash of executable and
 * menu id, and otherwise asking the menu program and caching the checked, decoded bytes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Altatec.Control;

/// <summary>Caches one dynamic PNG per EXE/menu pair.</summary>
public static class MenuAppearance
{
    public static async Task<string?> LoadAsync(ProgramAction action, CancellationToken token)
    {
        if (action.MenuId.Length == 0) return null;
        // Upper-casing the executable lets different casings share one cache file; the fixed
        // prefix is part of the hashed key.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("menu-key-v5-three-colors:" + action.Executable.ToUpperInvariant() + ":" + action.MenuId)));
        var file = Path.Combine(ControlPaths.DirectoryPath, "icons", hash + ".png");
        if (File.Exists(file))
        {
            var bytes = await File.ReadAllBytesAsync(file, token);
            // Oversized cached files are ignored and fetched again.
            if (bytes.Length <= 40000) return "data:image/png;base64," + Convert.ToBase64String(bytes);
        }
        var reply = await new MenuClient().SendAsync(action.Executable, "icon", action.MenuId, token);
        // 40000 bytes encode to about 53,336 base64 characters, so with the prefix a maximal icon
        // stays under the 54,000-character limit.
        if (reply.Icon is null || !reply.Icon.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || reply.Icon.Length > 54_000) return null;
        var png = Convert.FromBase64String(reply.Icon["data:image/png;base64,".Length..]);
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a unique temp file and then moving it means readers never see a partial PNG;
        // the finally removes the temp file if the move did not happen.
        try { await File.WriteAllBytesAsync(temp, png, token); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return reply.Icon;
    }
}

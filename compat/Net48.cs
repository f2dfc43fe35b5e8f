/*
 * Fills the few .NET 8 members that the code calls and that neither net48 nor the Polyfill package
 * has, as C# 14 extension members; linked into each project that needs them.
 */
global using Altatec.Compat;
using System.IO.Pipes;

namespace Altatec.Compat;

internal static class Net48
{
    extension(Path)
    {
        /// <summary>Rooted at a drive with a separator, a UNC share, or on Unix at '/'.</summary>
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal) :
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal);
    }

    extension(PipeOptions)
    {
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
    }
}

/*
 * Sends one command to a running menu program over a named pipe and returns its JSON reply as a
 * MenuReply. MenuProtocol builds a pipe name that both sides derive from the same user, session
 * and executable path. MenuClient connects, checks that the server process is that executable in
 * the same session, then writes the request and reads the reply. Expected failures come back as
 * unsuccessful replies with a short code and a German message rather than as exceptions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Altatec.Control;

public sealed record MenuItem(string Id, string Name, string? Icon = null);

public sealed record MenuReply(
    bool Success, string Code, string Message, List<MenuItem>? Items = null, string? Icon = null, long? Count = null,
    DateTimeOffset? RefreshedAt = null, DateTime? NextAppointment = null, bool CurrentAppointment = false, bool Stale = false,
    string? Executable = null, IReadOnlyList<string>? Executables = null);

public static class MenuProtocol
{
    /// <summary>
    /// Hashes the user's SID, the session id and the upper-cased full path together, so the same
    /// program run by another user or in another session gets a different pipe; the first 24 hex
    /// digits keep 96 bits of the SHA-256.
    /// </summary>
    public static string PipeName(string executable)
    {
        string identity = UserIdentity;
        string session = Process.GetCurrentProcess().SessionId.ToString();
        string path = Path.GetFullPath(executable).ToUpperInvariant();
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity + ":" + session + ":" + path)));
        return "altatec.menu.v1." + hash[..24];
    }

    /// <summary>The user's SID on Windows; elsewhere, where Mono has no SID, the user name.</summary>
    internal static string UserIdentity =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WindowsIdentity.GetCurrent().User!.Value : Environment.UserName;
}

public sealed class MenuClient
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint id);

    public async Task<MenuReply> SendAsync(string executable, string command, string? id, CancellationToken token)
    {
        using var pipe = new NamedPipeClientStream(".", MenuProtocol.PipeName(executable), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // Throws TimeoutException after 1200 ms when nothing is listening, which the handler
            // below reports as menu-unavailable.
            await pipe.ConnectAsync(1200, token);
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint serverId))
                return new MenuReply(false, "identity", "Die Identität des Auswahlmenüs konnte nicht geprüft werden.");
            // GetProcessById throws ArgumentException when the server process is no longer
            // running, caught below as menu-exited.
            using var process = Process.GetProcessById((int)serverId);
            if (process.SessionId != Process.GetCurrentProcess().SessionId ||
                !string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                return new MenuReply(false, "identity", "Die Verbindung gehört nicht zum gewählten Auswahlmenü.");
            // Only the execute commands let the menu process take the foreground, so a window it
            // opens can come to the front.
            if (command is "execute" or "execute-long") AllowSetForegroundWindow(serverId);
            await Wire.WriteAsync(pipe, new { version = 1, command, id }, token);
            return JsonSerializer.Deserialize<MenuReply>(await Wire.ReadAsync(pipe, token), Wire.Options) ??
                new MenuReply(false, "protocol", "Leere Menüantwort.");
        }
        catch (TimeoutException)
        {
            return new MenuReply(false, "menu-unavailable", "Bitte das aktualisierte altatec-Auswahlmenü öffnen und anmelden.");
        }
        catch (ArgumentException)
        {
            return new MenuReply(false, "menu-exited", "Das Auswahlmenü wurde inzwischen beendet.");
        }
        catch (InvalidOperationException)
        {
            return new MenuReply(false, "menu-exited", "Das Auswahlmenü wurde inzwischen beendet.");
        }
    }
}

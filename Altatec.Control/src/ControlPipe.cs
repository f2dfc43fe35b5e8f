/*
 * The link between the panel plug-in and the control centre: one request and one response per
 * connection on a named pipe that belongs to the current user. The client starts the control
 * centre in the background when nothing answers and tries again; every failure comes back as an
 * unsuccessful Response with a German message, as MenuClient does.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Altatec.Control;

public sealed class ControlServer(Func<Request, CancellationToken, Task<Response>> handler)
{
    /// <summary>Per user, session and data folder, so each profile reaches its own control centre.</summary>
    internal static string PipeName =>
        "altatec.stream.deck.v1." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            MenuProtocol.UserIdentity + ":" + Process.GetCurrentProcess().SessionId + ":" + ControlPaths.DirectoryPath.ToUpperInvariant())))[..24];

    public async Task RunAsync(CancellationToken token)
    {
        NamedPipeServerStream Listen() => new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Mono closes a pipe name's socket with its last instance and resets the clients queued there,
        // so the next instance is waiting before a connected one is served.
        var next = Listen();
        while (true)
        {
            var pipe = next;
            // Mono's wait ignores the token, so cancelling also closes the waiting pipe.
            try { using (token.Register(pipe.Dispose)) await pipe.WaitForConnectionAsync(token); }
            catch { pipe.Dispose(); token.ThrowIfCancellationRequested(); throw; }
            next = Listen();
            _ = ServeAsync(pipe, token);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        using (pipe)
        {
            try
            {
                var request = JsonSerializer.Deserialize<Request>(await Wire.ReadAsync(pipe, token), Wire.Options)
                    ?? throw new InvalidDataException("Leere Anfrage.");
                Response response;
                // A failing command is answered, so the client is never left waiting.
                try { response = await handler(request, token); }
                catch (Exception ex) when (ex is not OperationCanceledException) { response = new(false, "failed", ex.Message); }
                await Wire.WriteAsync(pipe, response, token);
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or OperationCanceledException) { }
        }
    }
}

public sealed class ControlClient(string executable)
{
    /// <summary>Lets one caller at a time start the control centre, so parallel requests start it once.</summary>
    private static readonly SemaphoreSlim starting = new(1, 1);

    public async Task<Response> SendAsync(Request request, CancellationToken token)
    {
        try
        {
            try { return await ExchangeAsync(request, 1000, token); }
            catch (TimeoutException) { }
            await starting.WaitAsync(token);
            try
            {
                try { return await ExchangeAsync(request, 200, token); }
                catch (TimeoutException) { }
                if (!File.Exists(executable))
                    return new(false, "control-missing", "Die altatec-Steuerzentrale wurde nicht gefunden. Bitte altatec.stream.deck neu installieren.");
                Process.Start(new ProcessStartInfo(executable, "--background") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)! })?.Dispose();
                return await ExchangeAsync(request, 15000, token);
            }
            finally { starting.Release(); }
        }
        catch (TimeoutException)
        {
            return new(false, "control-unavailable", "Die altatec-Steuerzentrale antwortet nicht. Bitte altatec.stream.deck starten.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return new(false, "control-failed", "Die Verbindung zur altatec-Steuerzentrale ist fehlgeschlagen: " + ex.Message);
        }
    }

    private static async Task<Response> ExchangeAsync(Request request, int timeout, CancellationToken token)
    {
        using var pipe = new NamedPipeClientStream(".", ControlServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(timeout, token);
        await Wire.WriteAsync(pipe, request, token);
        return JsonSerializer.Deserialize<Response>(await Wire.ReadAsync(pipe, token), Wire.Options)
            ?? new Response(false, "protocol", "Leere Antwort der Steuerzentrale.");
    }
}

/*
 * The .NET 8 timer and WebSocket members that the plug-in calls and net48 lacks.
 */
using System.Net.WebSockets;
using System.Runtime.InteropServices;

namespace System.Net.WebSockets
{
    /// <summary>
    /// Carries the three values that the .NET 8 receive result gives, copied from the net48
    /// WebSocketReceiveResult.
    /// </summary>
    internal readonly record struct ValueWebSocketReceiveResult(int Count, WebSocketMessageType MessageType, bool EndOfMessage);
}

namespace System.Threading
{
    /// <summary>Ticks once per period while someone waits; disposing it ends nothing that is not waiting.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        public async Task<bool> WaitForNextTickAsync(CancellationToken token = default)
        {
            // Each wait starts at the call, so time spent between calls lengthens the interval. A
            // cancelled token throws from Task.Delay, and the result is never false.
            await Task.Delay(period, token);
            return true;
        }

        public void Dispose() { }
    }
}

namespace Altatec.Compat
{
    internal static class Net48Plugin
    {
        extension(WebSocket socket)
        {
            public async Task<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken token)
            {
                // Memory over an array yields that array's segment, so the receive writes straight
                // into the caller's buffer.
                MemoryMarshal.TryGetArray<byte>(buffer, out var segment);
                var result = await socket.ReceiveAsync(segment, token);
                return new(result.Count, result.MessageType, result.EndOfMessage);
            }

            // net48 sends only an ArraySegment, so memory that is not backed by an array throws
            // ArgumentException.
            public Task SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken token) =>
                MemoryMarshal.TryGetArray(buffer, out var segment) ? socket.SendAsync(segment, type, endOfMessage, token) : throw new ArgumentException(nameof(buffer));
        }
    }
}

/*
 * One message on a pipe: a 4-byte little-endian length, then that many bytes of UTF-8 JSON. The
 * same options serve the pipes and the panel socket, whose events are camelCase.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Altatec.Control;

public static class Wire
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        var message = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, body.Length);
        body.CopyTo(message, 4);
        await stream.WriteAsync(message, 0, message.Length, token);
        await stream.FlushAsync(token);
    }

    public static async Task<byte[]> ReadAsync(Stream stream, CancellationToken token)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(await ReadExactlyAsync(stream, 4, token));
        if (length is < 0 or > 16 * 1024 * 1024) throw new InvalidDataException("Ungültige Nachrichtenlänge.");
        return await ReadExactlyAsync(stream, length, token);
    }

    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        for (int read = 0, got; read < count; read += got)
            if ((got = await stream.ReadAsync(buffer, read, count - read, token)) == 0)
                throw new EndOfStreamException("Die Verbindung wurde vorzeitig beendet.");
        return buffer;
    }
}

using System.Buffers.Binary;
using System.Text.Json;
using DravoRio.Shared.Constants;

namespace DravoRio.Shared.Contracts;

/// <summary>
/// One pipe message: a 4-byte little-endian length, then that many bytes of UTF-8 JSON. A length
/// of 0 or above AppConstants.MaxPipeMessageBytes is refused with an IOException.
/// </summary>
public static class PipeMessage
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, CheckLength(body.Length));
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken = default)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var body = new byte[CheckLength(BinaryPrimitives.ReadInt32LittleEndian(header))];
        await stream.ReadExactlyAsync(body, cancellationToken);
        try
        {
            return JsonSerializer.Deserialize<T>(body, Json) ?? throw new IOException("The pipe message is empty.");
        }
        catch (JsonException exception)
        {
            throw new IOException("The pipe message is not valid.", exception);
        }
    }

    private static int CheckLength(int length) =>
        length is > 0 and <= AppConstants.MaxPipeMessageBytes
            ? length
            : throw new IOException($"A pipe message of {length} bytes is refused.");
}

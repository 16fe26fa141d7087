/*
 * Frames messages exchanged with the PDF engine worker over a stream. Each message is an 8-byte
 * little-endian prefix holding the header and payload lengths, then a JSON header, then raw
 * payload bytes. Both writing and reading check the lengths against fixed caps. The shared Json
 * options turn WPF Rect and Size values into plain number arrays. WorkerReply holds its value as
 * an untyped JsonElement until Read<T> picks a type.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfG;

/// <summary>
/// From leaves Error and ErrorType null, so only a caller that builds the record directly sets
/// them.
/// </summary>
internal sealed record WorkerReply(JsonElement Value, DocumentInfo? Info = null, string? Error = null, string? ErrorType = null) {
    public T Read<T>() => JsonSerializer.Deserialize<T>(Value, WorkerProtocol.Json)!;
    public static WorkerReply From<T>(T value, DocumentInfo? info = null)
        => new(JsonSerializer.SerializeToElement(value, WorkerProtocol.Json), info);
}

internal sealed record WorkerPacket<T>(T Message, byte[] Bytes);

internal static class WorkerProtocol
{
    /// <summary>
    /// Caps the JSON header at 8 MiB.
    /// </summary>
    internal const int MaxHeader = 8 * 1024 * 1024;
    /// <summary>
    /// Caps the raw payload at 256 MiB.
    /// </summary>
    internal const int MaxBytes = 256 * 1024 * 1024;

    internal static readonly JsonSerializerOptions Json = new() {
        IncludeFields = true,
        Converters = { new RectConverter(), new SizeConverter() }
    };

    private sealed class RectConverter : JsonConverter<System.Windows.Rect>
    {
        public override System.Windows.Rect Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            double[] values = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
            // Needs exactly four finite numbers in the order [x, y, width, height], for example
            // [0, 0, 100, 50]; NaN or infinity is rejected.
            if (values.Length != 4 || values.Any(x => !double.IsFinite(x))) throw new JsonException("Invalid rectangle.");
            return new System.Windows.Rect(values[0], values[1], values[2], values[3]);
        }

        public override void Write(Utf8JsonWriter writer, System.Windows.Rect value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new[] { value.X, value.Y, value.Width, value.Height }, options);
    }

    private sealed class SizeConverter : JsonConverter<System.Windows.Size>
    {
        public override System.Windows.Size Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            double[] values = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
            // Needs exactly two finite numbers, [width, height].
            if (values.Length != 2 || values.Any(x => !double.IsFinite(x))) throw new JsonException("Invalid size.");
            return new System.Windows.Size(values[0], values[1]);
        }

        public override void Write(Utf8JsonWriter writer, System.Windows.Size value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new[] { value.Width, value.Height }, options);
    }

    internal static async Task WriteAsync<T>(Stream stream, T message, byte[] bytes, CancellationToken token)
    {
        // The header is serialized first because its length must be known before the prefix is
        // written.
        byte[] header = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // The lengths are checked before anything is written, so an oversized message leaves the
        // stream untouched.
        ValidateLengths(header.Length, bytes.Length);
        // A 120-byte header with an empty payload gives the prefix 78 00 00 00 00 00 00 00.
        byte[] prefix = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, header.Length);
        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(4), bytes.Length);
        await stream.WriteAsync(prefix, token).ConfigureAwait(false);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    internal static async Task<WorkerPacket<T>> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        byte[] prefix = new byte[8];
        // ReadExactlyAsync throws if the stream ends before all 8 bytes arrive.
        await stream.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
        int headerLength = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        int bytesLength = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(4));
        // The lengths are checked before allocating, so a corrupt prefix cannot request a huge
        // buffer or a negative size.
        ValidateLengths(headerLength, bytesLength);
        byte[] header = new byte[headerLength];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        // A header that reads as JSON null is reported as a missing message.
        T message = JsonSerializer.Deserialize<T>(header, Json) ?? throw new InvalidDataException("Missing worker message.");
        byte[] bytes = new byte[bytesLength];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return new WorkerPacket<T>(message, bytes);
    }

    private static void ValidateLengths(int header, int bytes)
    {
        // The header must be 2 bytes to 8 MiB, and the payload 0 to 256 MiB, so an empty payload
        // is valid.
        if (header < 2 || header > MaxHeader || bytes < 0 || bytes > MaxBytes)
            throw new InvalidDataException("The PDF engine response exceeds the supported size.");
    }
}

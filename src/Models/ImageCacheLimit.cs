using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Corkboard.Models;

/// <summary>
/// Normalization for the optional on-disk image-cache byte limit. Gigabytes
/// is the unit: an Int32 byte count cannot name anything past 2.0 GiB, so the
/// settings value must be widened before multiplying out.
/// </summary>
internal static class ImageCacheLimit
{
    /// <summary>
    /// Used both for out-of-range values and for JSON that is not an Int32 number.
    /// </summary>
    internal const int DefaultGb = 2;
    // The byte count stays representable as Int64 whatever steps apply.
    internal const int MaximumGb = 100;

    /// <summary>A non-negative value inside the ceiling; anything else means
    /// the default.</summary>
    internal static int Normalize(int value) => value is < 0 or > MaximumGb ? DefaultGb : value;

    /// <summary>Exact byte count for a normalized gigabyte value. Int32 math
    /// overflows at 2147483648.</summary>
    internal static long ToBytes(int value) => Normalize(value) * 1024L * 1024L * 1024L;

    /// <summary>
    /// Strict parse for hand edits: only plain digits within the ceiling are
    /// accepted.
    /// </summary>
    internal static bool TryParse(string text, out int value)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so "+5", " 5" and "1,000"
        // all fail; "007" parses as 7.
        if (int.TryParse(text,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
        {
            var parsed = value;
            // Plain digits past the ceiling, such as "101", parse but are refused; value still
            // holds the parsed number when false is returned.
            return parsed is >= 0 and <= MaximumGb;
        }

        return false;
    }
}

/// <summary>
/// Reading is lenient: a string, a fractional number or a number past Int32 becomes the default
/// instead of failing the whole settings load.
/// </summary>
internal sealed class ImageCacheLimitConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var value)
            ? ImageCacheLimit.Normalize(value)
            : SkipToDefault(ref reader);

    private static int SkipToDefault(ref Utf8JsonReader reader)
    {
        // The unread token, object or array has to be skipped so the reader ends on the value's
        // last token, as a converter must.
        reader.Skip();
        return ImageCacheLimit.DefaultGb;
    }

    /// <summary>
    /// Normalizing on write means an out-of-range value in memory is never saved.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(ImageCacheLimit.Normalize(value));
}

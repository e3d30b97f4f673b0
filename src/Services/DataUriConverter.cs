/*
 * Builds "data:<mime>;base64,<payload>" from a fixed extension table, and FromDataUri reverses
 * this, looking the MIME type up in the same table to choose an extension. An unknown type gives
 * ".bin".
 */
namespace Corkboard.Services;

// Converts between bytes and data URIs. A URI that cannot be read yields empty
// bytes, which the ingestion layer already rejects.
public static class DataUriConverter
{
    public static string ToDataUri(byte[] bytes, string extension)
    {
        // Extension lookup ignores case, and an unknown extension is labelled
        // application/octet-stream, which reads back as ".bin".
        var mime = ExtensionToMime.GetValueOrDefault(extension, "application/octet-stream");
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }
    public static (byte[], string) FromDataUri(string dataUri)
    {
        var commaIndex = dataUri.IndexOf(',');
        // The header is read from index 5, after the five characters of "data:", so a comma before
        // that leaves no header.
        if (commaIndex < 5)
            return ([], ".bin");

        var mime = MimeOf(dataUri.AsSpan(5, commaIndex - 5));
        ReadOnlySpan<char> payload = dataUri.AsSpan(commaIndex + 1);

        // One pre-sized array, filled in place.
        var bytes = new byte[Base64SizeOf(payload)];
        if (!Convert.TryFromBase64Chars(payload, bytes, out var written))
            return ([], ".bin");

        // The decoder skips whitespace, so fewer bytes can be written than were estimated, and the
        // array is trimmed to the count actually written.
        if (written != bytes.Length)
            Array.Resize(ref bytes, written);

        return (bytes, ExtensionOf(mime));
    }

    private static ReadOnlySpan<char> MimeOf(ReadOnlySpan<char> header)
    {
        var semicolon = header.IndexOf(';');
        return semicolon >= 0 ? header[..semicolon] : header;
    }

    private static int Base64SizeOf(ReadOnlySpan<char> payload)
    {
        var padding = 0;
        if (payload.Length > 0 && payload[^1] == '=') padding++;
        if (payload.Length > 1 && payload[^2] == '=') padding++;
        // Four characters with one '=' give 4 / 4 × 3 − 1 = 2 bytes.
        return Math.Max(0, payload.Length / 4 * 3 - padding);
    }

    private static readonly Dictionary<string, string> ExtensionToMime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"]   = "image/png",
        [".jpg"]   = "image/jpeg",
        [".jpeg"]  = "image/jpeg",
        [".bmp"]   = "image/bmp",
        [".webp"]  = "image/webp",
        [".gif"]   = "image/gif",
        [".mp4"]   = "video/mp4",
        [".webm"]  = "video/webm",
        [".mov"]   = "video/quicktime",
        [".pdf"]   = "application/pdf",
        [".mhtml"] = "multipart/related",
    };

    private static string ExtensionOf(ReadOnlySpan<char> mime)
    {
        // Matching is ordinal and case-sensitive, unlike the extension keys, so "IMAGE/PNG" yields
        // ".bin".
        foreach (var (extension, contentType) in ExtensionToMime)
            if (mime.SequenceEqual(contentType))
                return extension;
        return ".bin";
    }
}

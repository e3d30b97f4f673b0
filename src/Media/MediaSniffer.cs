namespace Corkboard.Media;

/// <summary>
/// What a downloaded image actually is, decided without trusting the response's
/// own labelling.
///
/// A host is not obliged to send a faithful <c>Content-Type</c>, so the bytes
/// are asked first. These are the only signatures the board has formats for,
/// kept in one place so the decision is testable on its own and so adding a
/// format is a change here rather than a change mid-download.
/// </summary>
internal static class MediaSniffer
{
    /// <summary>
    /// What the response's <c>Content-Type</c> says, ignoring any parameters,
    /// or nothing where it names no format this knows.
    /// </summary>
    internal static (MediaKind Kind, string Extension) FromContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return (MediaKind.Unknown, "");
        // Parameters such as a charset are cut off and the type lower-cased, so "Image/PNG; q=1"
        // still matches.
        return contentType.Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => (MediaKind.Image, ".jpg"),
            "image/png" => (MediaKind.Image, ".png"),
            "image/gif" => (MediaKind.Image, ".gif"),
            "image/webp" => (MediaKind.Image, ".webp"),
            "image/bmp" => (MediaKind.Image, ".bmp"),
            "image/tiff" => (MediaKind.Image, ".tiff"),
            "video/mp4" => (MediaKind.Video, ".mp4"),
            "video/webm" => (MediaKind.Video, ".webm"),
            "video/quicktime" => (MediaKind.Video, ".mov"),
            _ => (MediaKind.Unknown, ""),
        };
    }

    /// <summary>
    /// What the bytes say, or nothing where they say nothing this knows.
    /// The extension carries the leading dot, as <see cref="System.IO.Path.GetExtension(string)"/> does.
    /// </summary>
    internal static (MediaKind Kind, string Extension) FromMagicBytes(ReadOnlySpan<byte> head)
    {
        // Order matters only where signatures could overlap; each check first makes sure the head
        // is long enough to index.
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
            return (MediaKind.Image, ".jpg");
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
            return (MediaKind.Image, ".png");
        if (head.Length >= 6 && head[0] == 0x47 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x38)
            return (MediaKind.Image, ".gif");
        if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8))
            return (MediaKind.Image, ".webp");
        if (head.Length >= 2 && head[0] == 0x42 && head[1] == 0x4D)
            return (MediaKind.Image, ".bmp");
        // ISO base media: a four-byte box length, then 'ftyp' holding the brand, which tells the
        // HEIF and AVIF stills that share the container from video.
        if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8))
            return System.Text.Encoding.ASCII.GetString(head[8..12]) switch
            {
                "heic" or "heix" or "mif1" or "msf1" => (MediaKind.Image, ".heic"),
                "avif" or "avis" => (MediaKind.Image, ".avif"),
                _ => (MediaKind.Video, ".mp4"),
            };
        // EBML, which Matroska and WebM share. Which of the two it is cannot
        // be decided from four bytes, so it is named .webm.
        if (head.Length >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
            return (MediaKind.Video, ".webm");
        // TIFF is not recognised from its bytes; only a response labelled as
        // one is taken for an image.
        return (MediaKind.Unknown, "");
    }

    /// <summary>
    /// The bytes, then the response's own labelling, then nothing.
    /// The caller should still let WPF have the final say and must
    /// be ready for "nothing".
    /// </summary>
    internal static (MediaKind Kind, string Extension) Identify(string? contentType, ReadOnlySpan<byte> head)
    {
        // The bytes win over the labelling, so a file sent with the wrong type is still named by
        // what it is.
        var sniffed = FromMagicBytes(head);
        return sniffed.Kind != MediaKind.Unknown ? sniffed : FromContentType(contentType);
    }
}

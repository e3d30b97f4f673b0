using System.Text.Json;

namespace Corkboard.Services;

/// <summary>The id of an Are.na block, and the media its JSON record points at.</summary>
internal static class ArenaBlock
{
    /// <summary>
    /// The video and the image worth keeping of an Are.na block; either may be missing.
    /// </summary>
    internal readonly record struct Media(Uri? Video, Uri? Image);

    /// <summary>Whether an address is on Are.na or one of its subdomains.</summary>
    internal static bool IsArena(Uri uri) =>
        uri.Host.Equals("are.na", StringComparison.OrdinalIgnoreCase) ||
        uri.Host.EndsWith(".are.na", StringComparison.OrdinalIgnoreCase);

    /// <summary>The id of an Are.na block, from the segment after "block" in its address.</summary>
    internal static string? IdOf(Uri uri)
    {
        if (!IsArena(uri)) return null;
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For "/user/block/123" the id is "123"; with no "block" segment, or nothing after it, the
        // result is null.
        string? id = segments.SkipWhile(part => !part.Equals("block", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        // Only all-digit ids are kept, so "block/abc" gives null.
        return id is { Length: > 0 } && id.All(char.IsDigit) ? id : null;
    }

    /// <summary>Reads what Are.na's block record shows an item by.</summary>
    internal static Media Read(JsonElement block)
    {
        // Anything but a JSON object, including null, gives a Media with both addresses missing.
        if (block.ValueKind is not JsonValueKind.Object) return default;

        string kind = block.TryGetProperty("class", out var k) && k.ValueKind is JsonValueKind.String ? k.GetString()! : "";
        switch (kind)
        {
            case "Image":
                return new(null, Url(block, "image", "original"));
            // An attachment without an object "attachment" falls through to the empty result.
            case "Attachment" when block.TryGetProperty("attachment", out var att) && att.ValueKind is JsonValueKind.Object:
                string type = att.TryGetProperty("content_type", out var ct) && ct.ValueKind is JsonValueKind.String ? ct.GetString() ?? "" : "";
                if (att.TryGetProperty("url", out var link) && link.ValueKind is JsonValueKind.String && Uri.TryCreate(link.GetString(), UriKind.Absolute, out var url))
                {
                    // For a video the block's own original image is kept beside it, presumably as
                    // its still frame.
                    if (type.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                        return new(url, Url(block, "image", "original"));
                    if (type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                        return new(null, url);
                }
                // Attachments of any other type, or without an absolute url, keep nothing.
                break;
        }
        return default;
    }

    private static Uri? Url(JsonElement block, string property, string rendition) =>
        block.TryGetProperty(property, out var image) && image.ValueKind is JsonValueKind.Object &&
        image.TryGetProperty(rendition, out var sized) && sized.ValueKind is JsonValueKind.Object &&
        sized.TryGetProperty("url", out var url) && url.ValueKind is JsonValueKind.String &&
        Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uri)
            ? uri
            : null;
}

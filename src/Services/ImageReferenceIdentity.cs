using System.Text.RegularExpressions;

namespace Corkboard.Services;

/// <summary>
/// Rendition-independent identity for a remote image. Pinterest and Tumblr host the SAME photo
/// at many sizes by baking the size into the URL — as a path segment (`/216x/`, `/736x/`,
/// `/originals/`) or a filename suffix (`-1200x630.png`) — and Pinterest migrated i.pinimg.com
/// from the `/{hash}.ext` layout to `/{width}x/{hash}.ext`. So two URLs carrying the identical
/// image normalize to exactly one key. Used only to compare media, never to fetch or display it.
/// </summary>
internal static class ImageReferenceIdentity
{
    private static readonly Regex Size = new(
        @"-\d{2,5}x\d{2,5}(?=\.\w{2,5}$)",
        RegexOptions.Compiled);

    // Query parameters that only pick a size, quality or format of the same image.
    private static readonly HashSet<string> Renditions = new(StringComparer.Ordinal)
    {
        "w", "width", "h", "height", "q", "quality", "fm", "format", "dpr", "fit", "crop", "auto", "cache_bust", "cb",
    };

    // Expiring CDN authorization — a different signature per load, and never image identity.
    private static readonly HashSet<string> Signatures = new(StringComparer.Ordinal)
    {
        "sig", "signature", "expires", "Expires", "Signature", "Key-Pair-Id",
        "X-Amz-Signature", "X-Amz-Date", "X-Amz-Expires", "X-Amz-Credential",
        "X-Amz-Security-Token", "X-Amz-Algorithm", "X-Amz-SignedHeaders",
    };

    internal static string Key(Uri uri)
    {
        // Strips a filename size suffix only right before the extension, e.g.
        // "/a/photo-1200x630.png" becomes "/a/photo.png".
        var path = Size.Replace(uri.AbsolutePath, "");

        // Pinterest inserts a width segment into an otherwise identical media path.
        if (uri.Host.Equals("i.pinimg.com", StringComparison.OrdinalIgnoreCase))
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Drops a leading "originals" or width segment such as "736x" or "236x350", but only
            // when a filename follows, so "/736x/ab.jpg" and "/ab.jpg" share a key.
            if (parts.Length > 1 && (parts[0] == "originals" || Regex.IsMatch(parts[0], @"^\d+x(?:\d+)?$")))
                path = "/" + string.Join('/', parts.Skip(1));
        }

        var raster = Regex.IsMatch(path, @"\.(?:png|jpe?g|gif|webp|avif)$", RegexOptions.IgnoreCase);
        var query = string.Join('&', uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part =>
            {
                var name = part.Split('=', 2)[0];
                // Signature parameters are dropped only for raster file paths; elsewhere they are
                // kept, since without an image extension the parameter may not be pure
                // authorization. Names match case-sensitively.
                return !Renditions.Contains(name) && (!raster || !Signatures.Contains(name));
            }));

        // Scheme, host and port are kept while the fragment is discarded; remaining query parts
        // keep their original order and encoding.
        return uri.GetLeftPart(UriPartial.Authority) + path + (query.Length == 0 ? "" : "?" + query);
    }
}

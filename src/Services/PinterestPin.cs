using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Corkboard.Services;

/// Parses <c>PinResource</c> data: Pinterest posts <c>__PWS_DATA__</c>, so the
/// image is already full resolution (<c>orig</c>) and a video no longer needs
/// downloading to be found.
internal static class PinterestPin
{
    /// Every pinboard card in <c>carousel_data</c>, or the single media of the
    /// data root. Story pins count too: each page's media becomes an entry,
    /// so the list pages through them.
    internal static IReadOnlyList<Media> ReadItems(JsonElement root)
    {
        // Anything but a JSON object yields an empty list rather than throwing, so callers can
        // pass any parsed document.
        if (root.ValueKind != JsonValueKind.Object)
            return [];
        JsonElement data = root;
        // Responses wrapped in resource_response carry the pin under data. A wrapper without data
        // ends the read here, so the root is never used as a fallback.
        if (root.TryGetProperty("resource_response", out var wrapper))
        {
            if (wrapper.ValueKind != JsonValueKind.Object
                || !wrapper.TryGetProperty("data", out data))
                return [];
        }
        if (data.ValueKind != JsonValueKind.Object)
            return [];

        var items = new List<Media>();
        // Carousel slots win over story pages and the root. An empty or media-less carousel falls
        // through to the later shapes.
        if (data.TryGetProperty("carousel_data", out var carousel)
            && carousel.ValueKind == JsonValueKind.Object
            && carousel.TryGetProperty("carousel_slots", out var slots)
            && slots.ValueKind == JsonValueKind.Array)
        {
            foreach (var owner in slots.EnumerateArray())
                Append(owner, ref items);
            // Returning only when something was found keeps a carousel of bare slots from hiding
            // the pin's own media.
            if (items.Count > 0)
                return items;
        }

        // A story pin keeps all of its media in story_pin_data.pages instead.
        if (data.TryGetProperty("story_pin_data", out var story)
            && story.ValueKind == JsonValueKind.Object
            && story.TryGetProperty("pages", out var pages)
            && pages.ValueKind == JsonValueKind.Array)
        {
            foreach (var page in pages.EnumerateArray())
            {
                if (page.ValueKind == JsonValueKind.Object
                    && page.TryGetProperty("blocks", out var blocks)
                    && blocks.ValueKind == JsonValueKind.Array)
                    foreach (var block in blocks.EnumerateArray())
                        Append(block, ref items);
            }
            if (items.Count > 0)
                return items;
        }

        // Neither carousel nor story produced media, so the data object itself is read. The list
        // stays empty when it has none.
        Append(data, ref items);
        return items;
    }

    /// The server data a Pinterest page carries.
    private static readonly Regex PageData = new(
        "<script\\b[^>]*id\\s*=\\s*[\"']__PWS_DATA__[\"'][^>]*>([\\s\\S]*?)</script>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// The media of the pin <paramref name="id"/> in a Pinterest page's <c>__PWS_DATA__</c>, read
    /// as <see cref="ReadItems"/> reads it; empty when the page holds no such pin.
    internal static IReadOnlyList<Media> ReadPage(string html, string id)
    {
        var data = PageData.Match(html);
        if (!data.Success)
            return [];
        try
        {
            using var document = JsonDocument.Parse(data.Groups[1].Value);
            return Find(document.RootElement, id) is { } pin ? ReadItems(pin) : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// The object of the page data that is the pin <paramref name="id"/>: the one with that id
    /// that holds media, wherever the page keeps it.
    private static JsonElement? Find(JsonElement value, string id)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("id", out var own) && own.ValueKind == JsonValueKind.String && own.GetString() == id
                && (value.TryGetProperty("images", out _) || value.TryGetProperty("videos", out _)
                    || value.TryGetProperty("carousel_data", out _) || value.TryGetProperty("story_pin_data", out _)))
                return value;
            foreach (var property in value.EnumerateObject())
                if (Find(property.Value, id) is { } found)
                    return found;
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in value.EnumerateArray())
                if (Find(entry, id) is { } found)
                    return found;
        }
        return null;
    }

    /// Whether <paramref name="uri"/> leads to Pinterest.
    internal static bool IsPinterest(Uri uri)
    {
        string host = uri.Host.ToLowerInvariant();
        return host == "pin.it"
               || Domains.Any(domain => host == "pinterest." + domain
                                        || host.EndsWith(".pinterest." + domain, StringComparison.Ordinal));
    }

    /// The numeric Pin id of a (resolved, canonical) Pinterest pin URL, or
    /// <c>null</c> when <paramref name="uri"/> is not one.
    internal static string? IdOf(Uri uri)
    {
        // Takes the path segment right after "pin", in any case. For /pin/some-title--123456/ that
        // segment is "some-title--123456".
        string? slug = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(part => !part.Equals("pin", StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .FirstOrDefault();
        if (string.IsNullOrEmpty(slug))
            return null;
        // The last "--" separates a title slug from the id, so "some-title--123456" gives
        // "123456". A slug without it must itself be all digits.
        int dash = slug.LastIndexOf("--", StringComparison.Ordinal);
        string id = dash >= 0 ? slug[(dash + 2)..] : slug;
        // A non-numeric remainder, such as a title with no id, yields null rather than a partial
        // id.
        return id.Length > 0 && id.All(char.IsDigit) ? id : null;
    }

    /// The first of <see cref="ReadItems"/>, or an empty one.
    internal static Media Read(JsonElement root) => ReadItems(root).FirstOrDefault(new Media([], null));

    /// One media item of <paramref name="owner"/> (its usable variants, best
    /// first) and still image, if it has any. Yet another shape, the one used
    /// by e.g. <c>InterestRecommendationResource</c>, carries a single
    /// <c>image</c> object and a single <c>video</c> object instead of the
    /// plural pair.
    private static Media ReadSingle(JsonElement owner)
    {
        // The plural "videos" wins. The singular "video" is read only when the plural gives no
        // usable URL.
        var videos = VideoList(owner, "videos");
        if (videos.Count == 0)
            videos = VideoList(owner, "video");
        Uri? image = Original(owner);
        // The single image object is read only when no images map gave a URL.
        if (image == null && owner.TryGetProperty("image", out var singular)
            && singular.ValueKind == JsonValueKind.Object)
            image = Original(singular);
        return new Media(videos, image);
    }

    /// The <c>orig</c> size of an <c>images</c> map, or its widest one when
    /// <c>orig</c> is missing.
    private static Uri? Original(JsonElement owner, string property = "images")
    {
        if (!owner.TryGetProperty(property, out var images) || images.ValueKind != JsonValueKind.Object)
            return null;
        // "orig" is preferred, and "originals" is tried as a second name. Either one skips the
        // width search.
        Uri? orig = Url(images, "orig") ?? Url(images, "originals");
        if (orig != null)
            return orig;
        Uri? widest = null;
        // Starting below zero lets a size without a readable width (counted as 0) still be picked.
        // Equal widths keep the first one met.
        int breadth = -1;
        foreach (var size in images.EnumerateObject())
        {
            if (size.Value.ValueKind != JsonValueKind.Object)
                continue;
            Uri? candidate = Url(images, size.Name);
            if (candidate == null)
                continue;
            int width = size.Value.TryGetProperty("width", out var value)
                        && value.ValueKind == JsonValueKind.Number
                        && value.TryGetInt32(out int number)
                ? number
                : 0;
            if (width <= breadth)
                continue;
            widest = candidate;
            breadth = width;
        }
        return widest;
    }

    /// <summary>
    /// Only absolute http or https URLs pass. Other schemes, relative paths or non-string values
    /// give null.
    /// </summary>
    private static Uri? Url(JsonElement owner, string property)
        => owner.TryGetProperty(property, out var entry)
           && entry.ValueKind == JsonValueKind.Object
           && entry.TryGetProperty("url", out var address)
           && address.ValueKind == JsonValueKind.String
           && Uri.TryCreate(address.GetString(), UriKind.Absolute, out var uri)
           && (uri.Scheme == "http" || uri.Scheme == "https")
            ? uri
            : null;

    /// The downloads Pinterest itself offers: <c>V_720P</c> etc.'s MP4s,
    /// widest first. Failing those, the MP4s of the renditions' own HLS
    /// playlists; they carry the identical stream — used by boards, whose
    /// cover only offers HLS.
    private static IReadOnlyList<Uri> VideoList(JsonElement owner, string property)
    {
        var mp4Qualities = new List<Uri>();
        if (!owner.TryGetProperty(property, out var videos) || videos.ValueKind != JsonValueKind.Object)
            return mp4Qualities;
        if (!videos.TryGetProperty("video_list", out var qualities) || qualities.ValueKind != JsonValueKind.Object)
            return mp4Qualities;
        var mp4s = new List<(Uri Address, int Width)>();
        var playlists = new List<Uri>();
        foreach (var entry in qualities.EnumerateObject())
        {
            // Entries without a usable URL are skipped and never stop the scan.
            Uri? url = Url(qualities, entry.Name);
            if (url == null)
                continue;
            string path = url.AbsolutePath;
            // .mov counts with .mp4 as a direct download. Other extensions are ignored unless they
            // are playlists.
            if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase))
            {
                int width = entry.Value.TryGetProperty("width", out var value)
                            && value.ValueKind == JsonValueKind.Number
                            && value.TryGetInt32(out int number)
                    ? number
                    : 0;
                mp4s.Add((url, width));
            }
            else if (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                playlists.Add(url);
        }
        // Direct files come first, widest first. Those without a width sort last.
        mp4Qualities.AddRange(mp4s.OrderByDescending(entry => entry.Width).Select(entry => entry.Address));
        // Guessed MP4s from playlists follow the direct ones. Contains drops any guess equal to a
        // direct file or to an earlier guess.
        foreach (var playlist in playlists)
            foreach (var mp4 in Mp4Beside(playlist))
                if (!mp4Qualities.Contains(mp4))
                    mp4Qualities.Add(mp4);
        return mp4Qualities;
    }

    /// The MP4s Pinterest serves beside an HLS rendition (e.g.
    /// <c>…/hls/a/b/c/720p/xyz.m3u8</c> alongside <c>…/a/b/c/720p/xyz.mp4</c>
    /// and <c>…/a/b/c/expMp4/xyz_720w.mp4</c>) — the same quality ladder the
    /// web player loads as its HEVC fallback. Best first.
    internal static IEnumerable<Uri> Mp4Beside(Uri playlist)
    {
        var parts = playlist.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int marker = Array.FindIndex(parts, part => part.Equals("hls", StringComparison.OrdinalIgnoreCase));
        // A path without "hls", or with "hls" as its last segment, gives no guesses.
        if (marker < 0 || marker == parts.Length - 1)
            yield break;
        string prefix = string.Join('/', parts[..marker]);
        string file = Path.GetFileNameWithoutExtension(parts[^1]);
        // A suffix after the first underscore is cut, so "xyz_720w" becomes "xyz". A leading
        // underscore (index 0) is kept.
        int underscore = file.IndexOf('_');
        if (underscore > 0)
            file = file[..underscore];
        string folder = string.Join('/', parts[(marker + 1)..^1]);
        string stem = folder.Length > 0 ? folder + "/" + file : file;

        string Source(string where, string name) =>
            $"{playlist.Scheme}://{playlist.Host}/{prefix}/{where}/{name}";

        // These URLs are built, not read, so any of them may not exist. The caller's chain has to
        // tolerate failures and move on.
        yield return new Uri(Source("720p", stem + ".mp4"));
        foreach (var width in new[] { "720w", "540w", "360w", "240w" })
            yield return new Uri(Source("expMp4", stem + "_" + width + ".mp4"));
        yield return new Uri(Source("1080p", stem + ".mp4"));
        yield return new Uri(Source("480p", stem + ".mp4"));
    }

    /// One Pin's media: a short download chain running best video first, the
    /// still image being what can never run out (retain nothing: Pinterest's
    /// originals are large).
    internal readonly record struct Media(IReadOnlyList<Uri> VideoCandidates, Uri? Image);

    /// Domains serving Pinterest, with their regional sub-domains.
    private static readonly string[] Domains =
    [
        "com", "it", "fr", "de", "es", "co.uk", "ca", "com.au", "jp", "at",
        "ch", "pt", "ru", "se", "dk", "nz", "co.kr", "com.mx", "com.br",
    ];

    /// Adds <paramref name="owner"/>'s media (video — Pinterest-made
    /// downloads, then the HLS renditions' — or image) to
    /// <paramref name="items"/>, when it has any.
    private static void Append(JsonElement owner, ref List<Media> items)
    {
        if (owner.ValueKind != JsonValueKind.Object)
            return;
        var media = ReadSingle(owner);
        if (media.VideoCandidates.Count > 0 || media.Image != null)
            items.Add(media);
    }
}

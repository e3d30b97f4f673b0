/*
 * Builds a palette of up to eight dominant colors from picture items on a board. Sources picks
 * every photo, GIF and link, or only those selected or reachable through selected groups; Extract
 * reads each item's bytes, using the preview for links and the crop for photos. ExtractParts pools
 * sampled pixels from all images into shared coarse color bins, keeps the most common bins whose
 * mean colors lie far enough apart, and reports each as a share of the kept colors.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Services;

/// <summary>A deduplicated color and its estimated share of sampled pixels.</summary>
public sealed record BoardPaletteColor(string Hex, int Weight, string? Name = null)
{
    public string Label => string.IsNullOrWhiteSpace(Name) ? Hex : Name;
    public string Rgb => ColorValue.TryParse(Hex, "HEX", out var color) ? ColorValue.Rgb(color) : "";
    /// <summary>
    /// Weight is zero for colors that did not come from sampling, so those read as custom.
    /// </summary>
    public string Detail => Weight > 0 ? $"{Weight}% sampled" : "Custom color";
    public string SecondaryLabel => string.IsNullOrWhiteSpace(Name) ? Detail : Hex;
}

/// <summary>Samples photos, GIFs, and link previews directly from board memory.</summary>
public static class BoardPaletteExtractor
{
    private const int SampleWidth = 144;

    public static IReadOnlyList<BoardPaletteColor> Extract(BoardViewModel board, bool selectedOnly = false)
        => Extract(Sources(board, selectedOnly));

    /// <summary>The selected photo/GIF/link items plus any supported media inside the selected groups.</summary>
    public static IEnumerable<BoardItemViewModel> Sources(BoardViewModel board, bool selectedOnly)
    {
        if (!selectedOnly)
            return board.Items.Where(IsPaletteSource);

        // Ids must be unique among board items, since ToDictionary throws on duplicate keys.
        var byId = board.Items.ToDictionary(item => item.Id);
        HashSet<string> ids = [.. board.SelectedItems.Select(item => item.Id)];
        Queue<BoardItemViewModel> queue = new(board.SelectedItems);
        // Walks selected groups breadth first, adding members of nested groups too; ids.Add
        // returning false keeps a member listed twice, or a group cycle, from being queued again.
        while (queue.TryDequeue(out var selected))
            if (selected.Type == BoardItemType.Group)
                foreach (var id in selected.MemberIds)
                    if (ids.Add(id) && byId.TryGetValue(id, out var member))
                        queue.Enqueue(member);
        // Results follow board order, not selection order.
        return board.Items.Where(item => IsPaletteSource(item) && ids.Contains(item.Id));
    }

    public static IReadOnlyList<BoardPaletteColor> Extract(IEnumerable<BoardItemViewModel> items)
        => ExtractParts(items.Where(item => item.Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Link)
            .OrderByDescending(item => item.Width * item.Height)
            .Select(item => (item.Type == BoardItemType.Link ? item.PreviewBytes : item.ReadMediaBytes(), PartOf(item)))
            .Where(source => source.Item1 is { Length: > 0 })!);

    public static ImageCrop? PartOf(BoardItemViewModel item)
        => item.Type == BoardItemType.Photo ? item.Crop : null;

    /// <summary>Extracts dominant common colors from supported visual media.</summary>
    /// <remarks>Palette output is always sorted in descending order of sampled pixel share.</remarks>
    public static IReadOnlyList<BoardPaletteColor> ExtractImages(IEnumerable<byte[]> images, CancellationToken cancellationToken = default) =>
        ExtractParts(images.Select(bytes => (bytes, default(ImageCrop?))), cancellationToken);

    public static IReadOnlyList<BoardPaletteColor> ExtractParts(IEnumerable<(byte[] Bytes, ImageCrop? Crop)> images, CancellationToken cancellationToken = default) {
        // Bins are keyed by the top four bits of each channel and hold channel sums and a count,
        // so each bin's mean color can be recovered.
        var bins = new Dictionary<int, (long R, long G, long B, int Count)>();
        foreach (var (bytes, crop) in images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            AddImage(bytes, crop, bins);
        }

        List<(Color Color, int Weight)> candidates = [];
        // Ties in count are broken by bin key, so the same input yields the same palette.
        foreach (var pair in bins.OrderByDescending(pair => pair.Value.Count).ThenBy(pair => pair.Key))
        {
            var (r, g, b, count) = pair.Value;
            var color = Color.FromRgb((byte)(r / count), (byte)(g / count), (byte)(b / count));
            // A bin whose mean lies within 38 RGB distance of an already kept color is dropped in
            // favor of the more common one.
            if (candidates.Any(existing => Distance(existing.Color, color) < 38)) continue;
            candidates.Add((color, count));
            if (candidates.Count == 8) break;
        }

        // Shares are relative to the kept colors only: counts 300, 100 and 100 give 60, 20 and 20
        // percent, and rounding can keep the shares from summing to 100.
        var total = candidates.Sum(entry => entry.Weight);
        return candidates.Select(entry => new BoardPaletteColor(
            $"#{entry.Color.R:X2}{entry.Color.G:X2}{entry.Color.B:X2}",
            total == 0 ? 0 : (int)Math.Round(entry.Weight * 100.0 / total))).ToArray();
    }

    private static void AddImage(byte[] bytes, ImageCrop? crop, Dictionary<int, (long R, long G, long B, int Count)> bins)
    {
        try
        {
            // The picture is read upright by its EXIF orientation, as the board draws it and a
            // crop is measured on it, with its longer side shrunk to 144 pixels when larger;
            // smaller images are read at full size.
            if (BoardItemViewModel.FullPicture(bytes, SampleWidth) is not { } sized) return;

            FormatConvertedBitmap converted = new(sized, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Bgra32 fixes the byte order read below as blue, green, red, alpha, four bytes per
            // pixel.
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            // A crop becomes a pixel rectangle of the sized bitmap; with no crop the whole bitmap
            // is read.
            var rect = crop?.Pixels(converted.PixelWidth, converted.PixelHeight) ??
                new Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight);

            // Every second pixel on every second row is read, about a quarter of the pixels.
            for (var y = rect.Y; y < rect.Y + rect.Height; y += 2)
                for (var x = rect.X; x < rect.X + rect.Width; x += 2)
                {
                    var offset = y * stride + x * 4;
                    // Mostly transparent pixels are skipped.
                    if (pixels[offset + 3] < 128) continue;
                    var b = pixels[offset]; var g = pixels[offset + 1]; var r = pixels[offset + 2];
                    // For r 200, g 100, b 50 the key is 12 << 8 | 6 << 4 | 3 = 3171.
                    var bin = ((r >> 4) << 8) | ((g >> 4) << 4) | (b >> 4);
                    var current = bins.GetValueOrDefault(bin);
                    bins[bin] = (current.R + r, current.G + g, current.B + b, current.Count + 1);
                }
        }
        catch
        {
            // Skip any source that fails to decode.
        }
    }

    private static Color ColorFromBin(int bin) => Color.FromRgb(
        (byte)Math.Min(255, ((bin >> 8) & 15) * 17 + 8),
        (byte)Math.Min(255, ((bin >> 4) & 15) * 17 + 8),
        (byte)Math.Min(255, (bin & 15) * 17 + 8));

    private static double Distance(Color a, Color b)
    {
        // Plain Euclidean distance in RGB, from 0 up to about 441.
        var r = a.R - b.R; var g = a.G - b.G; var b2 = a.B - b.B;
        return Math.Sqrt(r * r + g * g + b2 * b2);
    }

    internal static bool IsPaletteSource(BoardItemViewModel item) => item.Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Link;
}

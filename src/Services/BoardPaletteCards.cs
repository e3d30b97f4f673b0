/*
 * Lays out a palette as a grid of swatches: each color becomes a small solid PNG photo item with a
 * fitted text label under it, and one group item encloses them all. Build first creates every
 * photo and label pair while tracking the tallest pair per row, then places the pairs row by row
 * from those heights, and returns the group followed by the interleaved photos and labels.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Services;

/// <summary>Converts extracted colors into movable photo and rendered-HTML label surfaces.</summary>
internal static class BoardPaletteCards
{
    private const double SampleWidth = 160;
    private const double SampleHeight = 84;
    private const double Gap = 16;
    private const double Padding = 20;
    private const double LabelGap = 8;
    private const double LabelFontSize = 11;

    /// <summary>
    /// Z order keeps the group at firstZ beneath its members: color i gets its photo at firstZ + 2i
    /// + 1 and its label at firstZ + 2i + 2. Pairs are stored photo then label, so color i sits at
    /// indexes 2i and 2i + 1.
    /// </summary>
    internal static IReadOnlyList<BoardItemViewModel> Build(IReadOnlyList<BoardPaletteColor> colors, Point origin, int firstZ)
    {
        if (colors.Count == 0) return [];
        // At most four columns: six colors give four columns and two rows, with the second row
        // half filled.
        var columns = Math.Min(4, colors.Count);
        var rows = (int)Math.Ceiling(colors.Count / (double)columns);
        var items = new List<BoardItemViewModel>(colors.Count * 2);
        var rowHeights = new double[rows];
        for (var i = 0; i < colors.Count; i++)
        {
            var color = colors[i];
            // A color whose Hex does not parse aborts the whole build instead of being skipped.
            if (!ColorValue.TryParse(color.Hex, "HEX", out var parsed))
                throw new ArgumentException("Palette colors must contain a valid HEX value.", nameof(colors));
            var hex = ColorValue.Hex(parsed);
            var label = (string.IsNullOrWhiteSpace(color.Name) ? "" : color.Name.Trim() + "\n") + hex + "\nRGB " + ColorValue.Rgb(parsed);
            var photo = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Photo, 0, 0, SampleWidth, SampleHeight, firstZ + i * 2 + 1);
            photo.SetMedia(SolidPng(parsed), ".png");
            var text = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Text, 0, 0, 172, 0, firstZ + i * 2 + 2)
            {
                NoteText = label,
                FontSize = LabelFontSize,
                TextAlign = "Left",
                TextColorHex = "",
            };
            // The label starts with zero height, and its height is read only after this call, so
            // rows can grow with longer names.
            Corkboard.Media.TextFit.Fit(text);
            var labelHeight = text.Height;
            items.Add(photo); items.Add(text);
            var row = i / columns;
            // Each row is as tall as its tallest swatch plus label: a label 40 high gives 84 + 8 -
            // 6 + 40 = 126.
            rowHeights[row] = Math.Max(rowHeights[row], SampleHeight + LabelGap - 6 + labelHeight);
        }
        var y = origin.Y + Padding;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                if (index >= colors.Count) break;
                var photo = items[index * 2]; var text = items[index * 2 + 1];
                photo.X = origin.X + Padding + column * (SampleWidth + Gap); photo.Y = y;
                // Labels sit 6 left of their swatch and 2 below its bottom, the same offset the
                // row heights assume.
                text.X = photo.X - 6; text.Y = photo.Y + SampleHeight + LabelGap - 6;
            }
            y += rowHeights[row] + Gap;
        }
        // With four columns the group is 4 × 160 + 3 × 16 + 2 × 20 = 728 wide; its color is the
        // first entry's Hex as given, not the normalized form.
        var group = new BoardItemViewModel(Guid.NewGuid().ToString("N"), BoardItemType.Group, origin.X, origin.Y, columns * SampleWidth + Math.Max(0, columns - 1) * Gap + Padding * 2, rowHeights.Sum() + Math.Max(0, rows - 1) * Gap + Padding * 2, firstZ)
        {
            MemberIds = [.. items.Select(item => item.Id)],
            GroupColorHex = colors[0].Hex,
        };
        return [group, .. items];
    }

    private static byte[] SolidPng(Color color)
    {
        var pixels = Enumerable.Range(0, 4).SelectMany(_ => new[] { color.B, color.G, color.R, (byte)255 }).ToArray();
        // A 2 by 2 opaque image in BGRA byte order, so each row is 8 bytes.
        var source = BitmapSource.Create(2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 8);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using MemoryStream stream = new(); encoder.Save(stream); return stream.ToArray();
    }
}

using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Media;

/// <summary>
/// The one measurement of what's written in a note or a text label, drawn and
/// measured with the same font size, family and wrap every text surface uses.
///
/// A note's padding is wider than a text label's, because a note is a box
/// its words sit inside, while a text label is just the line itself.
/// </summary>
internal static class TextLayout
{
    /// <summary>Empty padding on the left and right of a note.</summary>
    internal const double NotePaddingX = 16;
    /// <summary><see cref="NotePaddingX"/>'s vertical counterpart.</summary>
    internal const double NotePaddingY = 12;

    /// <summary>Empty padding on the left and right of a text label.</summary>
    internal const double PlainPaddingX = 6;
    /// <summary><see cref="PlainPaddingX"/>'s vertical counterpart.</summary>
    internal const double PlainPaddingY = 6;

    /// <summary>
    /// Nothing in this class reads this inset.
    /// </summary>
    internal const double EditorInset = 2;

    /// <summary>The smallest font size an item can be given.</summary>
    internal const double MinFontSize = 6;
    /// <summary>A sanity ceiling: anything past this is a paste or a typo, not a design decision.</summary>
    internal const double MaxFontSize = 800;

    /// <summary>The inset every glyph is given inside a board item's own drawn box.</summary>
    internal static Size Padding(BoardItemType type) => type == BoardItemType.Note ? new(NotePaddingX, NotePaddingY) : new(PlainPaddingX, PlainPaddingY);

    /// <summary>The room left for glyphs inside <paramref name="bounds"/>, once <see cref="Padding"/> has taken its share of every side.</summary>
    internal static Rect TextArea(BoardItemType type, Rect bounds)
    {
        Size padding = Padding(type);
        return new(padding.Width, padding.Height,
            Math.Max(0, bounds.Width - padding.Width * 2),
            Math.Max(0, bounds.Height - padding.Height * 2));
    }

    /// <param name="item">The item a bit of text belongs to.</param>
    /// <returns>Its own typeface choice when it has one, resolving to the theme's display/body family when it doesn't.</returns>
    internal static FontFamily FamilyOf(BoardItemViewModel item) =>
        FamilyFor(item.FontFamilyName) ?? ThemedFamily(item.Type == BoardItemType.Text
            ? "DisplayFont" : "BodyFont");

    /// <summary>
    /// The font family one of the application's resource keys names, cached
    /// once found, or the fallback family when there's no such resource.
    /// </summary>
    internal static FontFamily ThemedFamily(string key)
    {
        if (Themed.TryGetValue(key, out var cached)) return cached;
        var family = System.Windows.Application.Current?.TryFindResource(key) as FontFamily;
        // Only a family that was actually found gets cached. A missing resource returns the
        // fallback each time, so it is looked up again on the next call.
        return family is null ? Fallback : Themed.GetOrAdd(key, family);
    }

    /// <summary>
    /// A font size of zero or below means it was never set, so it falls back to 14, then stays
    /// within the size limits.
    /// </summary>
    internal static double FontSizeOf(BoardItemViewModel item) => Math.Clamp(item.FontSize > 0 ? item.FontSize : 14, MinFontSize, MaxFontSize);

    /// <summary>
    /// The height one line takes, whether or not anything is written yet,
    /// with the family's leading but no padding of its own.
    /// </summary>
    internal static double LineHeight(BoardItemViewModel item) =>
        new FormattedText("X", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, TypefaceFor(FamilyOf(item), item.IsBold, item.IsItalic), FontSizeOf(item),
                Brushes.Black, 1)
            .Height;

    /// <summary>
    /// Lays out what's written in an item with its typeface, size, alignment
    /// and underline, so drawing and measuring agree on the same glyphs.
    /// </summary>
    /// <param name="wrapWidth">
    /// The width to wrap at. A non-positive value lays the text out as one
    /// unbounded line instead, so a text label measures as one line wide
    /// whatever its box happens to be at the time.
    /// </param>
    /// <param name="ink">The text's colour.</param>
    /// <param name="pixelsPerDip">Passed through to <see cref="FormattedText"/>'s own pixels-per-DIP.</param>
    internal static FormattedText Build(BoardItemViewModel item, double wrapWidth, Brush ink, double pixelsPerDip = 1)
    {
        var typeface = TypefaceFor(FamilyOf(item), item.IsBold, item.IsItalic);
        var text = new FormattedText(item.NoteText ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, FontSizeOf(item), ink, pixelsPerDip)
        {
            Trimming = TextTrimming.None,
            TextAlignment = item.TextAlign switch
            {
                "Center" => TextAlignment.Center,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };
        // MaxTextWidth wraps; leaving it unset instead leaves the line's own
        // width as the whole answer rather than constrained to any box's.
        if (wrapWidth > 0) text.MaxTextWidth = wrapWidth;
        if (item.IsUnderline) text.SetTextDecorations(TextDecorations.Underline);
        return text;
    }

    /// <summary>
    /// What <paramref name="item"/>'s words come to when laid out wrapping at
    /// <paramref name="wrapWidth"/>. Always at least one line tall, so an empty
    /// item still has a caret to type into. While one is being typed into, a
    /// trailing line break already counts as a line.
    /// </summary>
    internal static Size Measure(BoardItemViewModel item, double wrapWidth)
    {
        double lineHeight = LineHeight(item);
        var words = item.NoteText ?? "";
        // With no text, the width is 0 and the height is one line, which leaves room for the
        // caret.
        if (words.Length == 0) return new(0, lineHeight);

        var text = Build(item, wrapWidth, Brushes.Black);
        // FormattedText's own Width is how far out the line actually reaches,
        // wrapping or not. Trailing spaces count while it's being edited.
        text.TextAlignment = TextAlignment.Left;
        double width = item.IsEditing ? text.WidthIncludingTrailingWhitespace : text.Width;
        double height = text.Height;
        // A trailing break adds an empty line that FormattedText doesn't count, and the caret sits
        // on that line while typing.
        if (item.IsEditing && (words[^1] is '\n' or '\r'))
            height += lineHeight;
        return new(width, Math.Max(lineHeight, height));
    }

    /// <summary>
    /// Finds the <see cref="Typeface"/> the family actually has for this
    /// weight/style pair, falling back to the upright face of that weight,
    /// and to a plain typeface of the family when it has neither.
    /// </summary>
    internal static Typeface TypefaceFor(FontFamily family, bool isBold, bool isItalic)
    {
        var weight = isBold ? FontWeights.Bold : FontWeights.Normal;
        var style = isItalic ? FontStyles.Italic : FontStyles.Normal;
        Typeface? regular = null;
        foreach (var typeface in family.GetTypefaces())
        {
            if (typeface.Weight != weight) continue;
            if (typeface.Style == style) return typeface;
            if (typeface.Style == FontStyles.Normal) regular = typeface;
        }
        // Creating the typeface here lets WPF synthesize the weight and style the family doesn't
        // actually have.
        return regular ?? new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal);
    }

    /// <summary>
    /// Always <see langword="null"/>, so the caller resolves to the theme's
    /// display/body family instead.
    /// </summary>
    internal static FontFamily? FamilyFor(string? name) => null;

    internal static Brush InkFor(string hex)
    {
        // A blank or unparseable colour gives null despite the non-nullable return type, so
        // callers must check for it.
        if (string.IsNullOrWhiteSpace(hex)) return null!;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // It is frozen so the brush can be shared and used across threads.
            brush.Freeze();
            return brush;
        }
        catch
        {
            return null!;
        }
    }

    private static readonly FontFamily Fallback = new("Segoe UI");
    private static readonly ConcurrentDictionary<string, FontFamily> Themed = new();

    internal static readonly string[] InkPalette =
    [
        "#F5F3EF", "#1C1A17", "#D6453F", "#E08A2B", "#3F9E5A", "#3A7BD5", "#8B5CD6", "#8A8580",
    ];
}

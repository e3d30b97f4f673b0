namespace Corkboard.Media;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

/// <summary>
/// The title a group carries at its top-left, as small as it can be read.
///
/// Its own constants and rule rather than a share of NoteCard's: the two write
/// the same schema column, but the card is an editor that edits in place with
/// an empty title reserving a line, while this has one line and no measure-
/// changes-on-focus to dodge. Reused, the one place with different wants is an
/// if; the place with the same want is where they drift.
/// </summary>
internal static class GroupTitle
{
    /// <summary>
    /// Screen units: ScreenRect builds at the fixed size and BoardRect divides by zoom, so the
    /// title keeps its size on screen while its board reservation shrinks as zoom grows.
    /// </summary>
    internal const double FontSize = 12;
    internal const double Gap = 6;
    internal const double Inset = 2;

    /// <summary>A group drawn this narrow is too small to report what it holds.</summary>
    internal const double MinGroupWidth = 48;

    internal const int MaxLength = 80;

    internal static bool Applies(BoardItemViewModel item)
        => item.Type == BoardItemType.Group && !item.IsReferenceSet;

    /// <summary>
    /// A reference set or any other kind yields an empty title, which ScreenRect treats as
    /// reserving nothing.
    /// </summary>
    internal static string Of(BoardItemViewModel item)
        => Applies(item) ? Clean(item.NoteText) : "";

    /// <summary>
    /// One line, bounded length. The inline editor is single line, so a paste
    /// with newlines must be flattened or the measure and the edit disagree.
    /// </summary>
    internal static string Clean(string? title) =>
        (title ?? "").Replace("\r", " ").Replace("\n", " ").Trim() is { Length: > MaxLength } t
            ? t[..MaxLength]
            : (title ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    internal static Typeface Typeface() => new(
        TextLayout.ThemedFamily("BodyFont"),
        FontStyles.Normal,
        FontWeights.SemiBold,
        FontStretches.Normal);

    internal static FormattedText Build(string title, Brush ink, double maxWidth, double pixelsPerDip = 1)
        => new(title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface(), FontSize, ink, pixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The group's own tint, deepened toward ink on both the light and dark
    /// papers. A straight mix drags the tint toward the surface; halving the
    /// distance to the ink keeps the hue and sets it.
    /// </summary>
    internal static Brush Ink(string? groupHex, Brush themedText)
    {
        try
        {
            // A null, empty or unreadable hex makes the converter throw, and the catch falls back
            // to the plain themed text.
            var tint = (Color)ColorConverter.ConvertFromString(groupHex ?? "");
            var ink = (themedText as SolidColorBrush)?.Color ?? Colors.Black;
            // The channels are averaged, each sum at most 510, so halving always fits a byte; for
            // example tint R 196 with ink R 0 gives 98.
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)((tint.R + ink.R) / 2),
                (byte)((tint.G + ink.G) / 2),
                (byte)((tint.B + ink.B) / 2)));
            // Frozen so the brush can be shared and is not tracked for changes.
            brush.Freeze();
            return brush;
        }
        catch { return themedText; }
    }

    /// <summary>Whether a group is drawn large enough for a title to read.</summary>
    internal static bool Shows(BoardItemViewModel item, double zoom)
        => Applies(item) && item.Width * zoom >= MinGroupWidth;

    /// <summary>
    /// Where the title sits in screen units: its own block, above the group's
    /// top edge, at the group's left edge plus the corner gap.
    /// An empty title, or a group too small to report itself, reserves nothing.
    /// </summary>
    internal static Rect ScreenRect(BoardItemViewModel item, double zoom)
    {
        var title = Of(item);
        if (title.Length == 0 || !Shows(item, zoom)) return Rect.Empty;
        // The width is clipped by the inset on both sides, so a long title trims with an ellipsis
        // inside the group's own width.
        var text = Build(title, Brushes.Black, item.Width * zoom - Inset * 2, 1);
        // A negative Y puts the block above the group's top edge, its height plus the gap clear of
        // it.
        return new Rect(Inset, -(text.Height + Gap), text.Width, text.Height);
    }

    /// <summary>The reservation in board units, for the extent that frames it.</summary>
    internal static Rect BoardRect(BoardItemViewModel item, double zoom)
    {
        var screen = ScreenRect(item, zoom);
        // A zero or negative zoom would divide by nothing, so it reserves nothing rather than an
        // infinite rect.
        if (screen.IsEmpty || zoom <= 0) return Rect.Empty;
        // Spans from the group's left edge to the title's right plus one inset, and from the
        // title's top down to the group's top edge.
        return new Rect(
            item.X,
            item.Y + screen.Y / zoom,
            (screen.Right + Inset) / zoom,
            -screen.Y / zoom);
    }
}

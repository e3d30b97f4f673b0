using System.Windows;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Media;

/// <summary>
/// How a note or a text label sizes itself to what's written in it.
///
/// A <b>note</b> grows top and bottom to hold its words. Its width never hugs:
/// it's what the lines wrap at, so widening adds to a line and narrowing wraps
/// it onto more. A note that hugs its words keeps hugging through a change of
/// width; one stretched past its words keeps the extra.
///
/// A <b>text label</b> is a line written in the middle of the room. It grows
/// both ways: sides when it's unwrapped, top and bottom when it wraps. Its
/// width follows its content until the width is pinned by dragging or by the
/// Size panel. After that, what's typed into it wraps inside the pinned width
/// instead of pushing the far side away.
/// </summary>
internal static class TextFit
{
    /// <summary>What <see cref="MinWidth"/> is for a note.</summary>
    internal const double MinNoteWidth = 80;

    /// <summary>What a new note is given before anything's been typed in it.</summary>
    internal const double DefaultNoteWidth = 220;

    /// <summary>
    /// Only notes and text labels size themselves to their words; every other item type is left to
    /// its own bounds.
    /// </summary>
    internal static bool Applies(BoardItemViewModel item) => item.Type is BoardItemType.Note or BoardItemType.Text;

    /// <summary>
    /// How narrow it can go, wrapping what's written as it goes. A text
    /// label's is its font size plus a little; a note's is
    /// <see cref="MinNoteWidth"/>.
    /// </summary>
    internal static double MinWidth(BoardItemViewModel item)
    {
        // Anything reaching here that isn't a note is a text label, so the floor scales with its
        // font: a 14-point label can go down to 26.
        if (item.Type != BoardItemType.Note) return Math.Ceiling(TextLayout.FontSizeOf(item) + 12);
        return MinNoteWidth;
    }

    /// <summary>What a box this wide needs to hold everything written in it.</summary>
    internal static double HeightFor(BoardItemViewModel item, double width)
    {
        Size padding = TextLayout.Padding(item.Type);
        // The wrap width is clamped to at least 1, because a zero or negative width would lay the
        // words out as one unbounded line instead of wrapping them.
        return Math.Ceiling(TextLayout.Measure(item, Math.Max(1, width - padding.Width * 2)).Height + padding.Height * 2);
    }

    /// <summary>The size that holds what's written without wrapping it.</summary>
    internal static Size NaturalSize(BoardItemViewModel item)
    {
        Size padding = TextLayout.Padding(item.Type);
        // A wrap width of 0 measures the words as one unwrapped line.
        Size content = TextLayout.Measure(item, 0);
        // The extra point keeps the measured line from wrapping when it is laid out again at
        // exactly this width, since rounding can leave it a fraction short.
        return new(Math.Max(MinWidth(item), Math.Ceiling(content.Width + padding.Width * 2) + 1),
            Math.Ceiling(content.Height + padding.Height * 2));
    }

    /// <summary>
    /// Whether an item is at its natural height, or already hugging. Measured
    /// rather than stored so an item carrying a height someone chose by hand
    /// is left entirely alone.
    /// </summary>
    internal static bool Hugs(BoardItemViewModel item) => Math.Abs(item.Height - HeightFor(item, item.Width)) < 1;

    /// <summary>
    /// The single place a text item's bounds are brought in line with what's
    /// written in it. A text label's width follows its content until pinned;
    /// anything else just keeps its minimum, and either way the height comes
    /// from wrapping at the width it ends up with.
    /// </summary>
    internal static void Fit(BoardItemViewModel item)
    {
        // A note grows to hold its words, whatever width it arrived at, but a
        // note that's been stretched keeps the extra.
        if (item.Type == BoardItemType.Note)
        {
            double natural = HeightFor(item, item.Width);
            if (item.Height < natural) item.Height = natural;
            return;
        }
        if (item.Type != BoardItemType.Text) return;
        if (item.TextAutoWidth)
        {
            // Whatever the width was, what it is now is what the words need.
            // Compute both before assigning: whichever is assigned first is
            // measured against a box that doesn't fit it yet.
            Size natural = NaturalSize(item);
            SetWidthAnchored(item, natural.Width);
            item.Height = natural.Height;
        }
        else
        {
            if (item.Width < MinWidth(item)) item.Width = MinWidth(item);
            item.Height = HeightFor(item, item.Width);
        }
    }

    /// <summary>
    /// Carries out a change to an item the way everything that means to touch
    /// the words does it: a hugging note stays hugging, anything else is
    /// fitted again afterwards.
    /// </summary>
    internal static void Change(BoardItemViewModel item, Action<BoardItemViewModel> change)
    {
        // This has to be measured before the change runs, because afterwards the height is
        // compared against words that have already moved.
        bool hugged = item.Type == BoardItemType.Note && Hugs(item);
        change(item);
        // A hugging note is set to its natural height even when that is shorter, so it shrinks
        // with its words; Fit would only ever grow it.
        if (hugged) item.Height = HeightFor(item, item.Width);
        else Fit(item);
    }

    /// <summary>
    /// Takes on an item, deciding whether a text label's width follows its
    /// words: the given value when there is one, otherwise measured from
    /// whether the words already fit the current width on one line.
    /// </summary>
    internal static void Adopt(BoardItemViewModel item, bool? autoWidth)
    {
        // Only a text label has a width that can follow its words; a note goes straight on to Fit.
        if (item.Type == BoardItemType.Text)
        {
            Size padding = TextLayout.Padding(item.Type);
            // Half a point of slack absorbs rounding in a stored width.
            item.TextAutoWidth = autoWidth ?? TextLayout.Measure(item, 0).Width <= item.Width - padding.Width * 2 + 0.5;
        }
        // The flag has to be settled before Fit runs, because Fit reads it to choose between
        // following the words and wrapping inside a pinned width.
        Fit(item);
    }

    /// <summary>
    /// Sets the width without drifting the words off the mark they were
    /// anchored to: a centred line stays centred on its own middle, a right
    /// aligned one keeps its right-hand edge.
    /// </summary>
    static void SetWidthAnchored(BoardItemViewModel item, double width)
    {
        double delta = item.Width - width;
        // Differences under a hundredth of a point are ignored, so repeated fits don't creep X
        // along through rounding.
        if (Math.Abs(delta) < 0.01) return;
        if (item.TextAlign == "Center") item.X += delta / 2;
        else if (item.TextAlign == "Right") item.X += delta;
        item.Width = width;
    }

    /// <summary>
    /// Grows or shrinks text by dragging one of its corners: the font size
    /// scales with the drag, a pinned width scales with it, and the corner
    /// opposite the one being dragged stays where it was.
    /// </summary>
    internal static void ScaleText(BoardItemViewModel item, string corner, Rect start, double startFontSize, double dx, double dy)
    {
        // The scale comes from the horizontal drag alone, and dy is never used. It is clamped so
        // the font stays between the size limits: at a 12-point start it can go from 0.5 up to
        // about 66.7.
        double scale = Math.Clamp((start.Width + (corner.Contains('w') ? -dx : dx)) / start.Width,
            TextLayout.MinFontSize / startFontSize, TextLayout.MaxFontSize / startFontSize);
        item.FontSize = startFontSize * scale;
        if (!item.TextAutoWidth)
        {
            double padding = TextLayout.PlainPaddingX * 2;
            // Only the text area scales, and the padding stays fixed. With a 100-point box at
            // twice the size that gives (100 - 12) * 2 + 12 = 188.
            item.Width = (start.Width - padding) * scale + padding;
        }
        // Fit runs before the position is set, because the opposite corner can only be placed once
        // the final size is known.
        Fit(item);
        item.X = corner.Contains('w') ? start.Right - item.Width : start.X;
        item.Y = corner.Contains('n') ? start.Bottom - item.Height : start.Y;
    }

    /// <summary>
    /// Drags the edge an item's words wrap at, never narrower than its
    /// minimum. A text label's width is pinned from then on.
    /// </summary>
    /// <param name="snap">How a dragged distance gets from points to a number a width actually is.</param>
    internal static void SetWrapWidth(BoardItemViewModel item, string side, Rect start, bool startedHugging, double dx, Func<double, double>? snap = null)
    {
        double raw = start.Width + (side.Contains('w') ? -dx : dx);
        // Snapping happens before the minimum is applied, so a snapped value can never take the
        // width below the minimum.
        double width = Math.Max(MinWidth(item), snap is null ? raw : snap(raw));
        // It's about to be a number someone dragged to, so Fit must not undo it.
        if (item.Type == BoardItemType.Text) item.TextAutoWidth = false;
        item.Width = width;
        item.X = side.Contains('w') ? start.Right - width : start.X;
        double wanted = HeightFor(item, width);
        // A text label and a note that started out hugging take the height the
        // wrap needs; a stretched note keeps its height unless the words need more.
        item.Height = item.Type == BoardItemType.Text || startedHugging ? wanted : Math.Max(start.Height, wanted);
        // Wrapping never moves the top edge, even when the drag was on a west side.
        item.Y = start.Y;
    }

    /// <summary>
    /// What's written in a label or a note, for the Size panel to scale it by:
    /// the font size and, unless this label's width follows its words, the
    /// box around them.
    /// </summary>
    internal static void ScaleWithArrangement(BoardItemViewModel item, Rect start, double startFontSize, double scale)
    {
        item.FontSize = Math.Clamp(startFontSize * scale, TextLayout.MinFontSize, TextLayout.MaxFontSize);
        if (item.Type == BoardItemType.Text && item.TextAutoWidth)
        {
            Size natural = NaturalSize(item);
            item.Width = natural.Width;
            item.Height = natural.Height;
        }
        else
        {
            double padding = TextLayout.Padding(item.Type).Width * 2;
            item.Width = Math.Max(MinWidth(item), (start.Width - padding) * scale + padding);
            // A note's height scales along with it, and the Fit below then only grows it if the
            // words need more.
            if (item.Type == BoardItemType.Note) item.Height = start.Height * scale;
            Fit(item);
        }
    }

    /// <summary>
    /// Resizes a note by dragging one of its corners. The anchored corner is
    /// whichever one isn't being grabbed. It keeps its minimum width and never
    /// gets shorter than its words need.
    /// </summary>
    internal static void ResizeNote(BoardItemViewModel item, string corner, Rect start, double dx, double dy, Func<double, double>? snap = null)
    {
        // Grabbing a west or north corner moves that edge, so a drag toward the left or up makes
        // the note bigger.
        double width = start.Width + (corner.Contains('w') ? -dx : dx);
        double height = start.Height + (corner.Contains('n') ? -dy : dy);
        width = Math.Max(MinNoteWidth, snap is null ? width : snap(width));
        // The words' height is the floor, and it is taken after snapping so a snapped height can
        // never cut off text.
        height = Math.Max(HeightFor(item, width), snap is null ? height : snap(height));
        item.Width = width;
        item.Height = height;
        item.X = corner.Contains('w') ? start.Right - width : start.X;
        item.Y = corner.Contains('n') ? start.Bottom - height : start.Y;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Corkboard.Controls;

/// <summary>
/// Attached properties for menu entries, read by <see cref="MenuPanel"/>.
/// </summary>
public static class MenuParts
{
    /// <summary>The glyph's key; blank if none.</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(MenuParts), new());

    /// <summary>
    /// A null or empty value means the entry has no glyph.
    /// </summary>
    public static string? GetGlyph(DependencyObject entry) => (string?)entry.GetValue(GlyphProperty);
    public static void SetGlyph(DependencyObject entry, string? value) => entry.SetValue(GlyphProperty, value);

    /// <summary>
    /// Gives the menu itself a glyph column. Inherited, so every row of the
    /// menu sees it.
    /// </summary>
    public static readonly DependencyProperty RowIconsProperty =
        DependencyProperty.RegisterAttached("RowIcons", typeof(bool), typeof(MenuParts),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Set on the menu. Inheritance carries it down to every entry.
    /// </summary>
    public static bool GetRowIcons(DependencyObject menu) => (bool)menu.GetValue(RowIconsProperty);
    public static void SetRowIcons(DependencyObject menu, bool value) => menu.SetValue(RowIconsProperty, value);

    /// <summary>
    /// Marks an entry for the quick row: the entries marked this way line up
    /// side by side as one row, under which the ordinary column lists the rest.
    /// </summary>
    /// <remarks>
    /// <para>Changing it re-measures the menu panel that holds the entry.</para>
    /// </remarks>
    public static readonly DependencyProperty QuickProperty =
        DependencyProperty.RegisterAttached("Quick", typeof(bool), typeof(MenuParts),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// AffectsParentMeasure makes the MenuPanel re-sort its entries whenever this flag changes.
    /// </summary>
    public static bool GetQuick(DependencyObject entry) => (bool)entry.GetValue(QuickProperty);
    public static void SetQuick(DependencyObject entry, bool value) => entry.SetValue(QuickProperty, value);

    /// <summary>
    /// The word a quick entry stands for in the row. A quick button has no
    /// room for its whole name.
    /// </summary>
    /// <remarks>
    /// <para>Not inherited: it is set on each entry by hand.</para>
    /// </remarks>
    public static readonly DependencyProperty ShortProperty =
        DependencyProperty.RegisterAttached("Short", typeof(string), typeof(MenuParts), new());

    public static string? GetShort(DependencyObject entry) => (string?)entry.GetValue(ShortProperty);
    public static void SetShort(DependencyObject entry, string? value) => entry.SetValue(ShortProperty, value);
}

/// <summary>
/// Arranges a menu's quick entries as one row of equal-width cells across the
/// top, with its ordinary entries below.
/// </summary>
/// <remarks>
/// <para>The row's cells share the width the panel is given; the list below
/// is as wide as its widest entry. A rule is drawn in the gap between them.</para>
/// </remarks>
public sealed class MenuPanel : Panel
{
    /// <summary>
    /// Vertical space between the quick row and the list. The rule is drawn inside it.
    /// </summary>
    private const double Gap = 9;

    /// <summary>
    /// The rule between the row and the column. Unset, it is not drawn.
    /// </summary>
    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(MenuPanel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? LineBrush
    {
        get => (Brush?)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>
    /// Separates the shown entries into the quick row, the ordinary list, and
    /// the dropped rules: a rule that would lead the list, follow another rule,
    /// or end the list is dropped rather than drawn. Entries that are not
    /// shown land in none of the three.
    /// </summary>
    internal static (List<T> Quick, List<T> Listed, List<T> Dropped) Sort<T>(
        IEnumerable<T> entries, Func<T, bool> shown, Func<T, bool> quick, Func<T, bool> rule)
    {
        // Order is kept within each list. For example, [rule, A, rule, rule, B, rule] gives Listed
        // [A, rule, B] and drops the other three rules. Quick entries never count as rules.
        var quickEntries = new List<T>();
        var listed = new List<T>();
        var dropped = new List<T>();
        foreach (var entry in entries)
        {
            // Hidden entries are skipped before the rule check, so a rule next to a hidden entry
            // is judged by its shown neighbours.
            if (!shown(entry)) continue;
            if (quick(entry)) quickEntries.Add(entry);
            else if (rule(entry) && (listed.Count == 0 || rule(listed[^1]))) dropped.Add(entry);
            else listed.Add(entry);
        }
        // A trailing rule can only be known once all entries are seen, so it is removed after the
        // loop.
        if (listed.Count > 0 && rule(listed[^1])) { dropped.Add(listed[^1]); listed.RemoveAt(listed.Count - 1); }
        return (quickEntries, listed, dropped);
    }

    private readonly List<UIElement> _quick = new();
    private readonly List<UIElement> _listed = new();
    private readonly List<UIElement> _dropped = new();
    private double _rowHeight;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Collapsed counts as hidden. Hidden entries still take part in the sort but land in none
        // of the lists, so they are never measured or arranged.
        var (quick, listed, dropped) = Sort(InternalChildren.Cast<UIElement>(),
            entry => entry.Visibility != Visibility.Collapsed,
            MenuParts.GetQuick,
            entry => entry is Separator);
        _quick.Clear(); _quick.AddRange(quick);
        _listed.Clear(); _listed.AddRange(listed);
        _dropped.Clear(); _dropped.AddRange(dropped);

        // Quick entries are measured unconstrained, because the cell width is only decided at
        // arrange time.
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double cell = 0;
        _rowHeight = 0;
        foreach (var entry in _quick)
        {
            entry.Measure(free);
            cell = Math.Max(cell, entry.DesiredSize.Width);
            _rowHeight = Math.Max(_rowHeight, entry.DesiredSize.Height);
        }

        // Each quick entry takes a whole cell, as wide as the widest one.
        var width = cell * _quick.Count;
        // With no quick entries the row height stays 0, so the list starts at the top.
        double height = _rowHeight;
        foreach (var entry in _listed)
        {
            // List entries get the offered width but unbounded height, and are stacked one under
            // another.
            entry.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            width = Math.Max(width, entry.DesiredSize.Width);
            height += entry.DesiredSize.Height;
        }

        // Dropped rules are measured as zero-size boxes and never drawn.
        foreach (var entry in _dropped)
            entry.Measure(new Size(0, 0));

        // The gap only exists when there is both a row and a list, the same rule used by arrange
        // and render.
        if (_quick.Count > 0 && _listed.Count > 0)
            height += Gap;

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The row divides the final width, not the measured one. For example, 300 wide with 3
        // quick entries gives cells of 100.
        double cell = _quick.Count > 0 ? finalSize.Width / _quick.Count : 0;
        for (int i = 0; i < _quick.Count; i++)
            _quick[i].Arrange(new Rect(i * cell, 0, cell, _rowHeight));

        // When there is no quick row, the list starts at y = 0 and no gap is added.
        double y = _quick.Count > 0 ? _rowHeight + (_listed.Count > 0 ? Gap : 0) : 0;
        foreach (var entry in _listed)
        {
            entry.Arrange(new Rect(0, y, finalSize.Width, entry.DesiredSize.Height));
            y += entry.DesiredSize.Height;
        }

        // Dropped rules still get a zero rect, so they take part in layout but take up no space.
        foreach (var entry in _dropped)
            entry.Arrange(new Rect(0, 0, 0, 0));

        // The rule's position depends on _rowHeight and the final width, so it is redrawn after
        // every arrange.
        InvalidateVisual();
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // With no brush, or only one of the row and the list, there is no gap and so no rule.
        if (LineBrush is null || _quick.Count == 0 || _listed.Count == 0) return;

        // A one-unit line in the gap beneath the row, on a half-unit centre,
        // inset 4 from each edge.
        double y = Math.Round(_rowHeight + 4.5) + 0.5;
        // For example, a row height of 30 gives Round(34.5) = 34 (rounding half to even), plus
        // 0.5, so the line sits at 34.5.
        drawingContext.DrawLine(new Pen(LineBrush, 1), new Point(4, y), new Point(RenderSize.Width - 4, y));
    }
}

/*
 * Builds one round swatch per palette colour into the Swatches list at construction time, then
 * highlights whichever swatch matches the attached item's group colour. Attach sets the item and
 * redraws the highlight. A click on a swatch reports the item and that swatch's colour string
 * through ColourChosen, then redraws the highlight.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// A small row of colour swatches, styled as a pill, for choosing an item's group colour.
/// </summary>
public partial class GroupColourBar : UserControl
{
    /// <summary>
    /// The colour strings do three jobs: they are parsed into brushes, stored as each swatch's Tag
    /// and shown as its tooltip, so each must be a string ColorConverter can parse.
    /// </summary>
    private static readonly string[] Palette = Media.GroupPalette.Colours;

    /// <summary>Pill metrics.</summary>
    public const double PillHeight = 44;
    public const double GapBelowOutline = 16;
    private const double OutlineInflation = 4;

    public const double GapBelowCard = 20;

    public const double PillWidth = 322;

    public event Action<BoardItemViewModel, string>? ColourChosen;

    private BoardItemViewModel? _item;

    public GroupColourBar()
    {
        InitializeComponent();
        Build();
    }

    /// <summary>Attach the bar to one item.</summary>
    public void Attach(BoardItemViewModel item)
    {
        _item = item;
        Refresh();
    }

    /// <summary>
    /// Runs once, from the constructor, so the swatch list is never rebuilt; Refresh only restyles
    /// the existing swatches.
    /// </summary>
    private void Build()
    {
        foreach (string colour in Palette)
        {
            var swatch = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Tag = colour,
                ToolTip = colour
            };
            swatch.MouseLeftButtonDown += Swatch_MouseLeftButtonDown;
            Swatches.Items.Add(swatch);
        }
    }

    /// <summary>Redraw which swatch, if any, matches the current colour.</summary>
    public void Refresh()
    {
        foreach (object? child in Swatches.Items)
        {
            if (child is Border swatch && swatch.Tag is string colour)
            {
                // The comparison ignores case, so "#ff0000" matches a tag of "#FF0000". With no
                // attached item the right side is null, so no swatch matches and every border is
                // cleared.
                bool current = string.Equals(colour, _item?.GroupColorHex, StringComparison.OrdinalIgnoreCase);
                swatch.BorderBrush = current ? (Brush)FindResource("TextPrimaryBrush") : Brushes.Transparent;
                swatch.BorderThickness = new Thickness(current ? 2 : 0);
            }
        }
    }

    /// <summary>
    /// Reports the colour only when an item is attached. Refresh runs afterwards, so the highlight
    /// moves only if a handler has already updated the item's GroupColorHex. Marking the event
    /// handled keeps the click from reaching parent elements.
    /// </summary>
    private void Swatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: string colour } && _item is BoardItemViewModel item)
            ColourChosen?.Invoke(item, colour);
        Refresh();
        e.Handled = true;
    }
}

/*
 * Draws a crop preview over an item's picture. It first draws the full image or a placeholder
 * fill, with the item's regional picture laid over its own area when one exists. On top come a
 * dark scrim outside the kept rectangle, optional thirds guides and a shadowed outline. Show
 * subscribes to the item's property changes and Hide unsubscribes. Each repaint takes a fresh
 * regional-picture lease and disposes the previous one. Pen widths are divided by zoom so they
 * stay constant on screen.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

internal sealed class CropOverlay : FrameworkElement
{
    private static readonly Brush Scrim = Frozen(new SolidColorBrush(Color.FromArgb(158, 10, 10, 10)));
    private static readonly Brush Line = Frozen(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)));
    private static readonly Brush LineShadow = Frozen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)));
    private static readonly Brush Thirds = Frozen(new SolidColorBrush(Color.FromArgb(82, 255, 255, 255)));
    private static readonly Brush Empty = Frozen(new SolidColorBrush(Color.FromRgb(38, 37, 35)));
    private readonly DrawingVisual _drawing = new();
    /// <summary>
    /// This lease backs the current drawing and is held until the next repaint replaces it.
    /// </summary>
    private PhotoRegionLease? _drawnRegion;
    private BoardItemViewModel? _item;
    /// <summary>
    /// Keeps the last non-null Image, so a momentarily null Image does not blank the preview. Hide
    /// clears it.
    /// </summary>
    private ImageSource? _lastImage;
    private double _zoom = 1;
    private Rect _picture;
    private Rect _kept;
    private bool _choosing;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _drawing : throw new ArgumentOutOfRangeException(nameof(index));

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    public CropOverlay()
    {
        AddVisualChild(_drawing);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }

    internal void Show(BoardItemViewModel item, Rect picture, Rect kept, double zoom)
    {
        // Hiding first detaches any previous item's handler before the new item is attached.
        Hide();
        _item = item;
        _picture = picture;
        _kept = kept;
        _zoom = zoom > 0 ? zoom : 1;
        _choosing = false;
        item.PropertyChanged += OnItemChanged;
        Visibility = Visibility.Visible;
        Repaint();
    }

    internal void Hide()
    {
        if (_item is not null) _item.PropertyChanged -= OnItemChanged;
        _item = null;
        _lastImage = null;
        // With _item null, this repaint draws nothing and disposes the held lease.
        Repaint();
        Visibility = Visibility.Collapsed;
    }

    internal void SetKept(Rect kept, bool choosing)
    {
        _kept = kept;
        _choosing = choosing;
        Repaint();
    }

    internal void SetZoom(double zoom)
    {
        if (_item is null || zoom <= 0 || Math.Abs(zoom - _zoom) < 1e-9) return;
        _zoom = zoom;
        Repaint();
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BoardItemViewModel.Image)
            or nameof(BoardItemViewModel.RegionalPicture))
            Repaint();
    }

    private void Repaint()
    {
        // The old lease is disposed only after the new drawing is closed, so its frame stays valid
        // until it is replaced.
        var retiredRegion = _drawnRegion;
        _drawnRegion = _item?.AcquireRegionalPicture();
        using (var dc = _drawing.RenderOpen())
            Paint(dc);
        retiredRegion?.Dispose();
    }

    private void Paint(DrawingContext dc)
    {
        if (_item is null || _picture.Width <= 0 || _picture.Height <= 0)
            return;

        _lastImage = _item.Image ?? _lastImage;

        var region = _drawnRegion;
        if (region is not null)
        {
            var frame = region.Frame;
            var source = frame.Plan.Source;
            var span = frame.Plan.SourceRect;
            // Maps the region's source rectangle proportionally onto the picture. For example, a
            // 200-wide source with span X 50 on a 400-wide picture at X 0 lands at X 100.
            var destination = new Rect(
                _picture.X + span.X / source.Width * _picture.Width,
                _picture.Y + span.Y / source.Height * _picture.Height,
                span.Width / source.Width * _picture.Width,
                span.Height / source.Height * _picture.Height);
            if (_lastImage is { } full)
            {
                // The full image is clipped to exclude the region, so it shows only around the
                // region's bitmap.
                dc.PushClip(new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(_picture),
                    new RectangleGeometry(destination)));
                dc.DrawImage(full, _picture);
                dc.Pop();
            }

            dc.DrawImage(frame.Bitmap, destination);
        }
        else if (_lastImage is not null)
            dc.DrawImage(_lastImage, _picture);
        else
            dc.DrawRectangle(Empty, null, _picture);

        var kept = _kept;
        kept.Intersect(_picture);
        // With no overlap, a zero-size rect makes the scrim cover the whole picture.
        if (kept.IsEmpty) kept = new Rect(_picture.Location, new Size(0, 0));
        var scrim = new CombinedGeometry(
            GeometryCombineMode.Exclude,
            new RectangleGeometry(_picture),
            new RectangleGeometry(kept));
        scrim.Freeze();
        dc.DrawGeometry(Scrim, null, scrim);

        if (kept.Width <= 0 || kept.Height <= 0) return;

        // One on-screen unit in this layer's units. For example, zoom 2 gives 0.5.
        var physical = 1 / _zoom;
        // Guides appear only while choosing and when the kept area exceeds 90 on-screen units on
        // both axes.
        if (_choosing && kept.Width * _zoom > 90 && kept.Height * _zoom > 90)
        {
            var lines = new Pen(Thirds, physical);
            lines.Freeze();
            for (var i = 1; i <= 2; i++)
            {
                var x = kept.X + kept.Width * i / 3;
                var y = kept.Y + kept.Height * i / 3;
                dc.DrawLine(lines, new Point(x, kept.Top), new Point(x, kept.Bottom));
                dc.DrawLine(lines, new Point(kept.Left, y), new Point(kept.Right, y));
            }
        }

        var shadow = new Pen(LineShadow, 3 * physical);
        shadow.Freeze();
        var stroke = new Pen(Line, 1.25 * physical);
        stroke.Freeze();
        // The wider shadow is drawn first so the thin light stroke sits centred on it.
        dc.DrawRectangle(null, shadow, kept);
        dc.DrawRectangle(null, stroke, kept);
    }
}

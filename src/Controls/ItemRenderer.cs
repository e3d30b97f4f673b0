using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// Every way an item looks, in one place.
///
/// <para>
/// Both the live path (the <see cref="MediaCanvasPanel"/> container) and the
/// fallback painter ask these same rules about inset, radius and type handling,
/// so there is exactly one answer to "what does this item look like".
/// </para>
///
/// <para>
/// Everything here paints in WPF's own units: the host's layout space and the
/// <see cref="DrawingContext"/> it was handed. The container's viewport transform
/// carries the item to the screen.
/// </para>
/// </summary>
internal static class ItemRenderer
{
    /// <summary>
    /// How thick an item's selection outline is, in screen pixels.
    ///
    /// The same number for every path that draws selection.
    /// </summary>
    internal const double SelectionThickness = 1.4;

    /// <summary>
    /// How far out the selection outline sits, in screen pixels — constant.
    ///
    /// Divided by the zoom when drawn, so the gap on screen does not change as
    /// the view scales.
    /// </summary>
    internal const double SelectionClearance = 4;

    /// <summary>
    /// How thick a quiet selection border is, in screen pixels.
    ///
    /// Finer than <see cref="SelectionThickness"/>, for an item that is one of
    /// several selected.
    /// </summary>
    private const double QuietThickness = 1.0;

    /// <summary>How much of the accent survives a quiet border.</summary>
    private const double QuietOpacity = 0.55;

    /// <summary>Diameter of a loading indicator, in screen pixels.</summary>
    internal const double LoadingSize = 14;

    /// <summary>Stroke width of a loading indicator, in screen pixels.</summary>
    internal const double LoadingStroke = 1.75;

    /// <summary>
    /// How far a loading indicator sits inside the card's top-right corner, in
    /// screen pixels.
    /// </summary>
    internal const double LoadingInset = 10;

    /// <summary>The loading indicator's turn period.</summary>
    internal const double LoadingTurn = 900;

    /// <summary>How far the hover badge sits inside the item's top-left corner, in item units.</summary>
    private const double BadgeInset = 10;

    /// <summary>A group's fill, as an alpha over its own hue.</summary>
    private const byte GroupFillAlpha = 26;

    /// <summary>A group's edge, as an alpha over its own hue.</summary>
    private const byte GroupEdgeAlpha = 150;

    /// <summary>
    /// How thick a group's edge is, in screen pixels.
    ///
    /// Not <see cref="QuietThickness"/>: that quiets a selected item, while a
    /// group's edge is drawn only when it is not selected.
    /// </summary>
    internal const double GroupEdgeThickness = 1.25;

    /// <summary>
    /// The loading track's colours. A dark halo under a light line, so the
    /// indicator reads on any frame: white alone vanishes on a bright one.
    /// Absolute rather than themed, since it sits over pictures, not over the theme.
    /// </summary>
    private static readonly Brush LoadingHalo =
        Frozen(Color.FromArgb(92, 0, 0, 0));

    private static readonly Brush LoadingLine =
        Frozen(Color.FromArgb(235, 255, 255, 255));

    private static Brush Res(FrameworkElement host, string key) =>
        (Brush)host.FindResource(key);

    // ------------------------------------------------------------------
    // Fallback painter

    // The card's corner radius, or 0 when Appearance has squared them; 8 when
    // the theme defines none.
    private static double CardRadius(FrameworkElement host) =>
        (host.DataContext as AppViewModel)?.RoundedCorners == false
            ? 0
            : host.TryFindResource("RadiusCard") is CornerRadius r
                ? r.TopLeft
                : 8;

    /// <summary>Paints one item into item space.</summary>
    public static void Draw(FrameworkElement host, DrawingContext dc, BoardItemViewModel item)
    {
        var bounds = new Rect(
            0, 0,
            Math.Max(0, item.Width),
            Math.Max(0, item.Height));
        // A zero-sized item paints nothing; negative sizes were clamped to 0 just above, so they
        // land here too.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // While importing, a media or page item shows only its blank card; notes, text, groups and
        // links still paint their contents.
        if (item.IsImporting &&
            item.Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Video or BoardItemType.Pdf or BoardItemType.Page)
        {
            // DrawCardBackground pushes a rounded clip and does not pop it, so everything drawn
            // after it for this item is clipped to the card's corners; the caller's scope has to
            // absorb that push.
            DrawCardBackground(host, dc, bounds);
            return;
        }

        switch (item.Type)
        {
            case BoardItemType.Photo:
                DrawCardBackground(host, dc, bounds);
                // Rotation applies only to photo, GIF and video contents; the card background is
                // drawn before the turn, so it stays upright.
                using (Turned(dc, bounds, item, out var photo)) DrawPhoto(host, dc, photo, item);
                break;

            case BoardItemType.Gif:
                DrawCardBackground(host, dc, bounds);
                using (Turned(dc, bounds, item, out var gif)) DrawGif(host, dc, gif, item);
                break;

            case BoardItemType.Video:
                DrawCardBackground(host, dc, bounds);
                using (Turned(dc, bounds, item, out var video))
                    DrawVideoContent(host, dc, video, item);
                break;

            case BoardItemType.Pdf:
                DrawCardBackground(host, dc, bounds);
                DrawMedia(host, dc, bounds, item.PdfPageImage, item.HasPdf, false, "Drop a PDF here");
                break;

            case BoardItemType.Page:
                DrawCardBackground(host, dc, bounds);
                DrawPage(dc, bounds, item);
                break;

            case BoardItemType.Note:
                DrawNote(host, dc, bounds, item);
                break;

            case BoardItemType.Text:
                DrawPlainText(host, dc, bounds, item);
                break;

            case BoardItemType.Group:
                DrawGroup(host, dc, bounds, item);
                break;

            case BoardItemType.Link:
                DrawCardBackground(host, dc, bounds);
                DrawLink(host, dc, bounds, item);
                break;
        }
    }

    /// <summary>
    /// The selection border, and which corners it rounds. Nothing for an item
    /// that is not selected.
    /// </summary>
    internal static void DrawSelection(FrameworkElement host, DrawingContext dc,
        BoardItemViewModel item, double zoom, bool oneOfSeveral = false, bool marks = true)
    {
        // Only a selected item gets an outline; all other items return here with nothing drawn.
        if (!item.IsSelected) return;
        // A frame draws one border (its own outline), not two.
        var clearance = item.Type == BoardItemType.Group ? 0 : SelectionClearance;
        DrawSelectionOutline(host, dc, new Rect(0, 0, item.Width, item.Height),
            zoom, RadiusFor(host, item), clearance, oneOfSeveral, marks, item.PortSides);
    }

    /// <summary>
    /// The corner radius an item's card is drawn with, or <c>0</c> when
    /// Appearance has squared them. Every path that paints a card asks this,
    /// so the whole board agrees on the one setting.
    /// </summary>
    internal static double RadiusFor(FrameworkElement host, BoardItemViewModel item) =>
        RadiusFor(item.Type, CardRadius(host));

    /// <summary>
    /// The corner radius of a card-framed item, given the board's card radius:
    /// a note caps it at 12, a text item at 6, everything else takes it as is.
    /// </summary>
    internal static double RadiusFor(BoardItemType type, double cardRadius) =>
        type switch
        {
            BoardItemType.Note => Math.Min(cardRadius, 12),
            BoardItemType.Text => Math.Min(cardRadius, 6),
            _ => cardRadius
        };

    /// <summary>
    /// Turns the item's contents by the item's <see cref="BoardItemViewModel.Rotation"/>,
    /// about its centre, when it has one; yields the rectangle the contents are
    /// laid out in, and a scope that pops the pushed transform.
    /// </summary>
    private static TurnScope Turned(DrawingContext dc, Rect bounds,
        BoardItemViewModel item, out Rect area)
    {
        // With no rotation nothing is pushed, and the default scope holds a null context, so
        // disposing it pops nothing.
        if (item.Rotation == 0) { area = bounds; return default; }
        var centre = new Point(
            bounds.X + bounds.Width / 2,
            bounds.Y + bounds.Height / 2);
        // The contents are laid out upright and turned as a whole.
        area = item.IsOnItsSide
            ? new Rect(centre.X - bounds.Height / 2, centre.Y - bounds.Width / 2,
                bounds.Height, bounds.Width)
            : bounds;
        dc.PushTransform(new RotateTransform(item.Rotation, centre.X, centre.Y));
        return new TurnScope(dc);
    }

    private readonly struct TurnScope(DrawingContext dc) : IDisposable
    {
        private readonly DrawingContext? _dc = dc;

        /// <summary>
        /// The null check is what lets the default scope from an unrotated item be disposed safely
        /// without a matching push.
        /// </summary>
        public void Dispose() => _dc?.Pop();
    }

    private static void DrawCardBackground(FrameworkElement host, DrawingContext dc, Rect bounds)
    {
        var r = CardRadius(host);
        // This clip is left pushed on purpose, so the item's later drawing keeps the card's
        // rounded corners.
        dc.PushClip(new RectangleGeometry(bounds, r, r));
        dc.DrawRectangle(Res(host, "CardBgBrush"), null, bounds);
    }

    /// <summary>
    /// Draws a selected item's outline — <see cref="SelectionThickness"/> wide (or
    /// <see cref="QuietThickness"/> when quiet), kept <paramref name="screenClearance"/>
    /// screen pixels out of the item on every side, parted where a port lies and
    /// finished with corner marks unless quiet.
    /// </summary>
    private static void DrawSelectionOutline(FrameworkElement host, DrawingContext dc,
        Rect bounds, double zoom, double radius, double screenClearance,
        bool quiet, bool marks,
        IReadOnlySet<ConnectionSide>? ports = null)
    {
        // A zero or negative zoom is treated as 1, so the divisions below never divide by zero or
        // flip sign.
        var scale = zoom > 0 ? zoom : 1;
        // The clearance is given in screen pixels and converted to item units. For example, 4 px
        // at zoom 2 is 2 units, which shows as 4 px again once the viewport scales it.
        var clearance = screenClearance / scale;
        var rect = bounds;
        rect.Inflate(clearance, clearance);
        var brush = Res(host, "SelectionLineBrush");
        // The quiet variant copies the accent colour at reduced opacity; a theme brush that is not
        // a solid colour is used unchanged, at full strength.
        if (quiet && brush is SolidColorBrush solid)
        {
            brush = new SolidColorBrush(solid.Color) { Opacity = QuietOpacity };
            brush.Freeze();
        }
        var pen = new Pen(brush,
            (quiet ? QuietThickness : SelectionThickness) / scale);
        pen.Freeze();
        // RadiusFor returns 0 when corners are squared, so radius > 0 is what tells
        // SelectionCornerRadius whether the board's corners are rounded.
        var cornerRadius = SelectionCornerRadius(radius > 0, radius, clearance);
        if (ports != null && ports.Count > 0)
            // A port is where the connector lands, so the outline parts to meet
            // it on that side.
            dc.DrawGeometry(null, pen, PortOutline(rect, cornerRadius, ports, 5 / scale));
        else
            dc.DrawRoundedRectangle(null, pen, rect, cornerRadius, cornerRadius);

        // Corner marks in the ink colour; not drawn for a quiet outline or when
        // marks are turned off.
        if (quiet || !marks) return;
        dc.DrawGeometry(null, MarkPen(host, scale),
            CornerMarks.Build(rect, cornerRadius, CornerMarks.Arm / scale));
    }

    // ------------------------------------------------------------------
    // Ports

    /// <summary>
    /// The selection outline, broken where a port lies on it.
    ///
    /// A port's side is split at its middle by a gap centred on the
    /// connection point, so the connector reads as meeting the outline rather
    /// than crossing it. The four sides and the four corner arcs are separate
    /// figures.
    /// </summary>
    internal static Geometry PortOutline(Rect rect, double radius,
        IReadOnlySet<ConnectionSide> ports, double gap)
    {
        // The radius is capped at half the shorter side, so two corner arcs never overlap along a
        // side, and is floored at 0.
        var r = Math.Max(0, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            void Side(Point from, Point to, ConnectionSide side)
            {
                ctx.BeginFigure(from, isFilled: false, isClosed: false);
                var v = to - from;
                // A side shorter than twice the gap stays whole, since splitting it would leave
                // negative segments.
                if (ports.Contains(side) && v.Length > 2 * gap)
                {
                    var unit = v / v.Length;
                    var mid = from + v / 2;
                    ctx.LineTo(mid - unit * gap, isStroked: true, isSmoothJoin: false);
                    // Starting a new figure, instead of drawing an unstroked line, leaves the gap
                    // with no join across it.
                    ctx.BeginFigure(mid + unit * gap, isFilled: false, isClosed: false);
                }
                ctx.LineTo(to, isStroked: true, isSmoothJoin: false);
            }

            // The sides run clockwise between the ends of the corner arcs: top, right, bottom,
            // left.
            Side(new Point(rect.Left + r, rect.Top), new Point(rect.Right - r, rect.Top), ConnectionSide.Top);
            Side(new Point(rect.Right, rect.Top + r), new Point(rect.Right, rect.Bottom - r), ConnectionSide.Right);
            Side(new Point(rect.Right - r, rect.Bottom), new Point(rect.Left + r, rect.Bottom), ConnectionSide.Bottom);
            Side(new Point(rect.Left, rect.Bottom - r), new Point(rect.Left, rect.Top + r), ConnectionSide.Left);
            // With a radius of 0 the sides meet exactly at the corners, so no arcs are needed.
            if (r > 0)
            {
                void Corner(Point from, Point to)
                {
                    ctx.BeginFigure(from, isFilled: false, isClosed: false);
                    ctx.ArcTo(to, new Size(r, r), 0, isLargeArc: false,
                        SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
                }

                // The corners are drawn clockwise, starting at top-right, and each one matches the
                // side ends above it.
                Corner(new Point(rect.Right - r, rect.Top), new Point(rect.Right, rect.Top + r));
                Corner(new Point(rect.Right, rect.Bottom - r), new Point(rect.Right - r, rect.Bottom));
                Corner(new Point(rect.Left + r, rect.Bottom), new Point(rect.Left, rect.Bottom - r));
                Corner(new Point(rect.Left, rect.Top + r), new Point(rect.Left + r, rect.Top));
            }
        }
        geo.Freeze();
        return geo;
    }

    // ------------------------------------------------------------------
    // Fallback painter: selection geometry

    /// <summary>The corner-mark pen in the theme's ink, 2 screen pixels wide.</summary>
    internal static Pen MarkPen(FrameworkElement host, double zoom)
    {
        // A 2 px screen width is divided by the zoom so it keeps its size on screen; a zoom of 0
        // or less counts as 1.
        var pen = new Pen(Res(host, "TextPrimaryBrush"), CornerMarks.Thickness / (zoom > 0 ? zoom : 1))
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
            LineJoin = PenLineJoin.Miter
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// The radius of a selection outline that keeps its clearance round a
    /// rounded card — card radius plus the clearance — or none where the
    /// board's corners are square.
    /// </summary>
    internal static double SelectionCornerRadius(
        bool roundedCorners, double cardRadius, double clearance) =>
        roundedCorners ? cardRadius + clearance : 0;

    // ------------------------------------------------------------------
    // Fallback painter: loading indicator pattern

    /// <summary>
    /// Where <see cref="DrawVideoLoading"/> sits: the arc's own square, on the
    /// card's top-right.
    ///
    /// Inset by <c>r · (1 - √½)</c> plus a little — clear of a rounded corner —
    /// and at least <see cref="LoadingInset"/> screen pixels.
    /// </summary>
    internal static Rect LoadingRect(BoardItemViewModel item, double zoom,
        double cornerRadius)
    {
        // The caller must pass a positive zoom; DrawVideoLoading checks this before calling, but
        // other callers must check it themselves.
        var size = LoadingSize / zoom;
        var r = Math.Min(cornerRadius, Math.Min(item.Width, item.Height) / 2);
        // On a rounded corner, the arc's closest point to the box corner lies r·(1−√½) in along
        // each axis. For example, r = 12 gives about 3.5, plus 4 px, so 7.5; at zoom 1 the 10 px
        // minimum wins.
        var inset = Math.Max(LoadingInset / zoom, r * (1 - Math.Sqrt(0.5)) + 4 / zoom);
        return new Rect(item.Width - inset - size, inset, size, size);
    }

    /// <summary>
    /// Paints the loading indicator: a 270° arc, turned by <paramref name="turn"/>,
    /// a light line over a dark halo.
    /// </summary>
    internal static void DrawVideoLoading(DrawingContext dc, BoardItemViewModel item,
        double zoom, double turn, double cornerRadius)
    {
        if (zoom <= 0) return;
        var area = LoadingRect(item, zoom, cornerRadius);

        // A 270° sweep, with its start advanced by the turn.
        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        var radius = area.Width / 2;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // Angles are clockwise from straight up.
            Point At(double degrees)
            {
                // The −90° moves angle zero from +x to straight up; turn is in whole revolutions,
                // so 0.25 advances the arc by 90°.
                var a = (turn * 360 + degrees - 90) * Math.PI / 180;
                return new Point(
                    centre.X + radius * Math.Cos(a),
                    centre.Y + radius * Math.Sin(a));
            }
            ctx.BeginFigure(At(0), isFilled: false, isClosed: false);
            // A 270° sweep needs isLargeArc true, or WPF would pick the short 90° arc between the
            // same endpoints.
            ctx.ArcTo(At(270), new Size(radius, radius), 0, isLargeArc: true,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        var halo = new Pen(LoadingHalo, 3.5 / zoom)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var line = new Pen(LoadingLine, LoadingStroke / zoom)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The halo is drawn first and wider, 3.5 against 1.75 px, so it shows as a dark rim on
        // both sides of the light line.
        dc.DrawGeometry(null, halo, geo);
        dc.DrawGeometry(null, line, geo);
    }

    private static Brush Frozen(Color colour)
    {
        var b = new SolidColorBrush(colour);
        b.Freeze();
        return b;
    }

    // ------------------------------------------------------------------
    // Fallback painter

    /// <summary>
    /// A small label over the item's top-left corner, for what the item cannot
    /// show on its own: a GIF's <c>GIF</c>, a video's duration, a PDF page's
    /// label, a page's domain.
    ///
    /// Item space, so the container scales the pill with the item.
    /// </summary>
    internal static void DrawHoverBadge(FrameworkElement host, DrawingContext dc,
        BoardItemViewModel item)
    {
        string? text = item.Type switch
        {
            BoardItemType.Gif when item.HasMedia => "GIF",
            BoardItemType.Video when !string.IsNullOrEmpty(item.DurationLabel) =>
                item.DurationLabel,
            BoardItemType.Pdf when item.HasPdf =>
                item.IsPdfLoading ? "Loading page…" : item.PdfPageLabel,
            BoardItemType.Page when item.HasPage && !string.IsNullOrWhiteSpace(item.LinkHost) =>
                item.LinkHost,
            _ => null
        };
        if (text == null) return;

        var label = FormattedTextFor(host, text, 10, FontWeights.SemiBold, Brushes.White);
        // The width padding is 14, giving 7 px on each side to match the text offset below.
        var size = new Size(label.Width + 14, label.Height + 6);
        var pill = new Point(BadgeInset, BadgeInset);
        var pillRect = new Rect(pill, size);
        dc.DrawRoundedRectangle(Res(host, "BadgeOverlayBrush"), null, pillRect, 7, 7);
        dc.DrawText(label, new Point(pillRect.X + 7, pillRect.Y + 3));
    }

    private static FormattedText FormattedTextFor(FrameworkElement host, string text, double size,
        FontWeight weight, Brush brush)
    {
        var typeface = new Typeface(
            (FontFamily)host.FindResource("BodyFont"),
            FontStyles.Normal, weight, FontStretches.Normal);
        return new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, size, brush,
            VisualTreeHelper.GetDpi(host).PixelsPerDip);
    }

    /// <summary>Fills the bounds with the whole image, centred and cropped to fit.</summary>
    private static void DrawUniformToFill(FrameworkElement host, DrawingContext dc,
        Rect bounds, System.Windows.Media.Imaging.BitmapSource source)
    {
        var pw = source.PixelWidth;
        var ph = source.PixelHeight;
        if (pw <= 0 || ph <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return;

        // Max rather than Min makes the image cover the bounds and crop the overflow. For example,
        // an 800×400 image in 200×200 scales by 0.5, becomes 400×200, and shifts left by 100.
        var scale = Math.Max(bounds.Width / pw, bounds.Height / ph);
        var width = pw * scale;
        var height = ph * scale;
        var x = bounds.X + (bounds.Width - width) / 2;
        var y = bounds.Y + (bounds.Height - height) / 2;

        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawImage(source, new Rect(x, y, width, height));
        dc.Pop();
    }

    /// <summary>The same fill, for one part of the image — a crop.</summary>
    internal static void DrawPart(DrawingContext dc, Rect bounds,
        System.Windows.Media.Imaging.BitmapSource source, Corkboard.Media.ImageCrop part)
    {
        // The crop's X, Y, Width and Height are fractions of the image, so they are multiplied by
        // its pixel size to get the part's size.
        var subWidth = source.PixelWidth * part.Width;
        var subHeight = source.PixelHeight * part.Height;
        if (subWidth <= 0 || subHeight <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return;

        var scale = Math.Max(bounds.Width / subWidth, bounds.Height / subHeight);
        var width = subWidth * scale;
        var height = subHeight * scale;
        // The whole image is drawn at the crop's scale and shifted so the crop's origin lands at
        // the centred part position; the clip hides the rest of the image.
        var left = bounds.X + (bounds.Width - width) / 2 - part.X * source.PixelWidth * scale;
        var top = bounds.Y + (bounds.Height - height) / 2 - part.Y * source.PixelHeight * scale;

        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawImage(source, new Rect(left, top,
            source.PixelWidth * scale, source.PixelHeight * scale));
        dc.Pop();
    }

    private static void DrawEmptyPlaceholder(FrameworkElement host, DrawingContext dc,
        Rect bounds, string label)
    {
        dc.DrawRectangle(Res(host, "DropBg1Brush"), null, bounds);

        var mutedBrush = Res(host, "TextMutedBrush");
        // The title comes from words in the label, so a caller's label has to contain "video",
        // "GIF" or "PDF" to get the matching title.
        var title = label.Contains("video", StringComparison.OrdinalIgnoreCase) ? "Add a video"
            : label.Contains("GIF", StringComparison.OrdinalIgnoreCase) ? "Add a GIF"
            : label.Contains("PDF", StringComparison.OrdinalIgnoreCase) ? "Add a PDF"
            : "Add an image";
        var titleText = FormattedTextFor(host, title, 12, FontWeights.SemiBold,
            Res(host, "TextPrimaryBrush"));
        // Below 190×112 there is room for the title only, so the icon and hint are dropped.
        if (bounds.Width < 190 || bounds.Height < 112)
        {
            dc.DrawText(titleText, new Point(bounds.X + (bounds.Width - titleText.Width) / 2,
                bounds.Y + (bounds.Height - titleText.Height) / 2));
            return;
        }

        var actionText = FormattedTextFor(host, "Drop a file or paste from clipboard", 9.5,
            FontWeights.Normal, mutedBrush);
        const double iconSize = 22;
        const double iconGap = 10;
        const double lineGap = 4;
        var groupHeight = iconSize + iconGap + titleText.Height + lineGap + actionText.Height;
        var y = bounds.Y + (bounds.Height - groupHeight) / 2;
        var centre = bounds.X + bounds.Width / 2;
        var iconPen = new Pen(mutedBrush, 1.35);
        iconPen.Freeze();
        // The tray and arrow are drawn inside the 22-unit icon band at the top of the centred
        // group; y + 14 is simply the arrow's end.
        var tray = new Rect(centre - 12, y + 11, 24, 9);
        dc.DrawRoundedRectangle(null, iconPen, tray, 2, 2);
        dc.DrawLine(iconPen, new Point(centre, y + 1), new Point(centre, y + 14));
        dc.DrawLine(iconPen, new Point(centre - 4, y + 6), new Point(centre, y + 2));
        dc.DrawLine(iconPen, new Point(centre + 4, y + 6), new Point(centre, y + 2));

        var titleY = y + iconSize + iconGap;
        dc.DrawText(titleText, new Point(centre - titleText.Width / 2, titleY));
        dc.DrawText(actionText, new Point(
            centre - actionText.Width / 2, titleY + titleText.Height + lineGap));
    }

    private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }

    // A page's paper and scroll thumb. They stay absolute because the paper
    // is absolute.
    private static readonly Brush PagePaper = Frozen(Brushes.White.Clone());
    private static readonly Brush PageScrollThumb = Frozen(
        new SolidColorBrush(Color.FromArgb(120, 20, 20, 20)));
    private static readonly Pen PageScrollThumbEdge = FrozenPen(new Pen(
        new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 1));

    private static Pen FrozenPen(Pen pen) { pen.Freeze(); return pen; }

    /// <summary>
    /// A page: its paper, the tiles in view at its scroll position and, when it
    /// scrolls, a scroll thumb.
    /// </summary>
    private static void DrawPage(DrawingContext dc, Rect bounds, BoardItemViewModel item)
    {
        dc.DrawRectangle(PagePaper, null, bounds);
        if (!item.HasPage) return;

        // The scale goes from page pixels to item units, based on width. The visible page range
        // runs from top to bottom in page pixels.
        var scale = bounds.Width / item.PageWidth;
        var top = item.PageScrollClamped;
        var bottom = top + bounds.Height / scale;
        var tileSize = item.PageTileHeight;
        dc.PushClip(new RectangleGeometry(bounds));
        // The loop starts at the tile containing the scroll top and stops at the first tile that
        // begins below the visible bottom, so only tiles in view are drawn.
        for (var i = (int)(top / tileSize);
             i < item.PageTiles.Count && i * (double)tileSize < bottom;
             i++)
        {
            var tile = item.PageTile(i);
            if (tile == null) continue;
            var tileTop = i * (double)tileSize;
            // The last tile can be shorter than the tile height, so its rows are capped at what is
            // left of the page.
            var rows = Math.Min(tileSize, item.PageHeight - i * tileSize);
            // Half a unit taller, so no seam shows between neighbouring tiles.
            dc.DrawImage(tile, new Rect(
                bounds.X,
                bounds.Y + (tileTop - top) * scale,
                bounds.Width,
                rows * scale + 0.5));
        }

        if (item.MaxPageScroll > 0)
        {
            // The thumb's length matches the share of the page in view, with an 18-unit minimum so
            // it stays grabbable on long pages.
            var thumbHeight = Math.Max(18,
                bounds.Height * (bottom - top) / item.PageHeight);
            // Its offset runs from 0 at the top to the full free track at the maximum scroll. The
            // thumb is then inset by 4 at each end.
            var thumbY = (bounds.Height - thumbHeight) * top / item.MaxPageScroll;
            var thumbRect = new Rect(
                bounds.Right - 8,
                bounds.Y + thumbY + 4,
                4,
                Math.Max(6, thumbHeight - 8));
            dc.DrawRoundedRectangle(
                PageScrollThumb, PageScrollThumbEdge, thumbRect,
                2,
                2);
        }

        // This pops the clip pushed above the tile loop; it has to come after the thumb so the
        // thumb is clipped too.
        dc.Pop();
    }

    /// <summary>
    /// An image's own picture: none while a crop overlay is editing it, the
    /// regional window over the full bitmap when one is present, or the bitmap
    /// fitted all over.
    /// </summary>
    internal static void DrawPhoto(FrameworkElement host, DrawingContext dc,
        Rect bounds, BoardItemViewModel item)
    {
        // While the crop overlay is editing, it draws the picture itself, so drawing here too
        // would show it twice.
        if (item.PhotoInCropOverlay) return;
        var source = item.Image;
        var region = item.RegionalPicture;

        if (region is null)
        {
            // A crop places one part, otherwise the picture goes in whole.
            DrawMedia(host, dc, bounds, source, item.HasMedia, false, null, item.Crop);
            return;
        }

        var regionSource = region.Plan.Source;
        // Map the window against the full bitmap through the same mapping the
        // crop overlay uses, with the picture turned for an on-its-side item;
        // the full image fills everything outside the window.
        var mapping = PhotoViewMapping.Create(
            item.Width, item.Height, item.Crop, item.IsOnItsSide,
            regionSource.Width, regionSource.Height);
        var place = mapping.Place(
            region.Plan.SourceRect, regionSource.Width, regionSource.Height);
        dc.PushClip(new RectangleGeometry(bounds));
        if (source is not null)
        {
            // The full image is clipped away from the window so the sharper regional bitmap is not
            // drawn over a blurry copy.
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(bounds), new RectangleGeometry(place)));
            dc.DrawImage(source, mapping.FullImage);
            dc.Pop();
        }
        dc.DrawImage(region.Bitmap, place);
        dc.Pop();
    }

    /// <summary>
    /// A picture: the cropped part when there is a crop, the whole image fitted
    /// otherwise, and the "Add a…" card while there is no media at all.
    /// </summary>
    private static void DrawMedia(FrameworkElement host, DrawingContext dc, Rect bounds,
        System.Windows.Media.Imaging.BitmapSource? image, bool hasMedia, bool isVideo,
        string? emptyLabel = null, Corkboard.Media.ImageCrop? crop = null)
    {
        // A crop is used only when there is an image; with no image and hasMedia true, nothing is
        // drawn and the card background shows.
        if (image is not null && crop is { } c)
            DrawPart(dc, bounds, image, c);
        else if (image is not null)
            DrawUniformToFill(host, dc, bounds, image);
        else if (!hasMedia)
            DrawEmptyPlaceholder(host, dc, bounds, emptyLabel ??
                (isVideo ? "Drag a video here" : "Drag an image here"));
    }

    /// <summary>The local file behind an animated picture, when its source has one.</summary>
    internal static string? GifPathFor(BoardItemViewModel item) =>
        item.GifSource?.UriSource?.LocalPath;

    private static void DrawGif(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
    {
        if (!item.HasMedia)
        {
            DrawEmptyPlaceholder(host, dc, bounds, "Drag a GIF here");
            return;
        }

        // Only the panel drives the animation, and only for an item large
        // enough to play.
        if (host is MediaCanvasPanel live && item.IsLargeEnoughToPlay)
        {
            var path = GifPathFor(item);
            // Frames are looked up by local file path, so a GIF source without a file always falls
            // back to the first frame.
            var frames = path is null ? null : live.GetGifFrames(path);
            if (frames is { Length: > 0 })
            {
                live.EnsureGifAnimating(item);
                DrawUniformToFill(host, dc, bounds,
                    frames[live.GetGifFrameIndex(item) % frames.Length]);
                return;
            }
        }
        else
        {
            // Too small to move: stop its clock.
            if (host is MediaCanvasPanel p) p.StopGifAnimating(item);
        }
        // The first frame, until decoded frames are available.
        if (item.GifSource is { } first)
            DrawUniformToFill(host, dc, bounds, first);
    }

    /// <summary>
    /// A video's picture. It fills the card edge to edge like a photo or GIF:
    /// the decoded frame when the panel keeps a decoder open, otherwise the poster.
    /// </summary>
    private static void DrawVideoContent(
        FrameworkElement host,
        DrawingContext dc,
        Rect bounds,
        BoardItemViewModel item
    )
    {
        if (!item.HasVideo)
        {
            DrawEmptyPlaceholder(host, dc, bounds, "Drag a video here");
            return;
        }

        // The decoded clip when there is one; otherwise the poster.
        if (host is MediaCanvasPanel clips && item.KeepDecoderOpen)
        {
            var clip = clips.GetClip(item);
            var decoded = clip?.Image;
            if (decoded is not null)
            {
                // The decoded frame gets its own rounded clip, the same shape as the card clip
                // pushed by DrawCardBackground.
                dc.PushClip(new RectangleGeometry(
                    bounds, CardRadius(host), CardRadius(host)));
                dc.DrawImage(decoded, VideoRect(bounds, clip!.VideoWidth, clip.VideoHeight));
                dc.Pop();
                return;
            }

            DrawVideoFallback(host, dc, bounds, item);
            return;
        }

        DrawVideoFallback(host, dc, bounds, item);
    }

    /// <summary>
    /// A video's cached poster. When there is none yet the panel requests one —
    /// from the known file, or from the item's bytes — and the card shows a
    /// placeholder until it arrives.
    /// </summary>
    private static void DrawVideoFallback(FrameworkElement host, DrawingContext dc,
        Rect bounds, BoardItemViewModel item)
    {
        // Prefer a real source path when the file is known; fall back to the
        // item's in-memory bytes only when there is none.
        var knownPath = item.LinkedVideoPath ?? item.SourceFilePath;
        // A path that no longer exists on disk counts as unknown, so extraction falls back to the
        // in-memory bytes.
        var hasKnownPath = knownPath != null && File.Exists(knownPath);
        var key = item.PosterCacheKey;
        // This lookup and the request below both use the poster's default cache size; the sizes
        // have to match, or the cached poster would never be found.
        var poster = VideoPosterService.TryGetCached(key);
        if (poster is not null)
        {
            DrawUniformToFill(host, dc, bounds, poster);
            return;
        }

        if (host is MediaCanvasPanel panel)
        {
            // The extractor runs off the UI thread, so the completion marshals back to the panel's
            // dispatcher before redrawing. Only the live panel requests posters.
            VideoPosterService.RequestAsyncFor(key, () =>
            {
                if (hasKnownPath)
                    return VideoThumbnail.TryExtract(knownPath!);
                var bytes = item.VideoBytes;
                if (bytes is not { Length: > 0 })
                    return null;
                return VideoThumbnail.TryExtract(bytes);
            }, () => panel.Dispatcher.BeginInvoke(
                new Action(() => panel.RedrawIfPresent(item))));
        }

        // The drop background stands in for the poster until the request completes and triggers a
        // redraw.
        dc.DrawRectangle(Res(host, "DropBg1Brush"), null, bounds);
    }

    private static Rect VideoRect(Rect bounds, int naturalW, int naturalH)
    {
        if (naturalW <= 0 || naturalH <= 0) return bounds;
        var scale = Math.Max(bounds.Width / naturalW, bounds.Height / naturalH);
        var width = naturalW * scale;
        var height = naturalH * scale;
        return new Rect(
            bounds.X + (bounds.Width - width) / 2,
            bounds.Y + (bounds.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// A note's paper, its one-pixel border and its words: the note's own colour
    /// where it has one, otherwise the theme's.
    /// </summary>
    private static void DrawNote(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
    {
        var (fill, line) = NotePaint(host, item);

        var radius = RadiusFor(host, item);
        dc.DrawRoundedRectangle(fill, null, bounds, radius, radius);
        // One border, its stroke kept inside the paper's edge.
        if (bounds.Width > 1 && bounds.Height > 1)
        {
            var pen = new Pen(line, 1);
            pen.Freeze();
            // An inner corner sits inside its outer one by half the stroke,
            // so a rounded line keeps its radius minus that — which is what
            // keeps the ring an even width round a corner.
            var inner = Math.Max(0, radius - 0.5);
            dc.DrawRoundedRectangle(null, pen,
                new Rect(0.5, 0.5, bounds.Width - 1, bounds.Height - 1),
                inner,
                inner);
        }
        DrawWords(host, dc, bounds, item, Res(host, "NoteTextBrush"));
    }

    /// <summary>
    /// A note's two brushes — paper, and the outline that holds it against that
    /// paper — composed from its hex colour over the theme's paper, or the
    /// theme's own when it has none or the hex does not parse.
    /// </summary>
    private static (Brush Fill, Brush Line) NotePaint(FrameworkElement host,
        BoardItemViewModel item)
    {
        Brush fill = Res(host, "NoteBgBrush");
        Brush line = Res(host, "NoteBorderBrush");
        // A blank hex means the theme's own note colours.
        if (string.IsNullOrWhiteSpace(item.NoteColorHex)) return (fill, line);

        try
        {
            var color = (Color)ColorConverter.ConvertFromString(item.NoteColorHex);
            // A custom note colour is blended over the theme's paper, so a theme without a solid
            // paper colour blends over white.
            var paper = fill is SolidColorBrush t ? t.Color : Colors.White;
            var paint = new SolidColorBrush(NotePaper.Compose(paper, color));
            var stroke = new SolidColorBrush(NotePaper.ComposeBorder(paper, color));
            paint.Freeze();
            stroke.Freeze();
            return (paint, stroke);
        }
        catch { return (fill, line); }
    }

    /// <summary>A plain text item: the words, nothing between them and the board.</summary>
    private static void DrawPlainText(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
        => DrawWords(host, dc, bounds, item, Res(host, "TextPrimaryBrush"));

    /// <summary>
    /// An item's words, unless it is being edited. Asks the same
    /// <see cref="TextLayout"/> for the area, the ink and the text build that
    /// the editor uses.
    /// </summary>
    private static void DrawWords(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item, Brush themedInk)
    {
        // While the item is being edited, the editor draws the words, so drawing them here would
        // show them twice.
        if (item.IsEditing || string.IsNullOrEmpty(item.NoteText)) return;
        var area = TextLayout.TextArea(item.Type, bounds);
        if (area.Width <= 0) return;
        // The item's own ink colour wins; the themed ink is used when InkFor returns null.
        var ink = TextLayout.InkFor(item.TextColorHex) ?? themedInk;
        var text = TextLayout.Build(item, area.Width, ink,
            VisualTreeHelper.GetDpi(host).PixelsPerDip);
        dc.DrawText(text, area.TopLeft);
    }

    /// <summary>
    /// A group: a wash of its colour, or — for a reference set — its card.
    /// </summary>
    private static void DrawGroup(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
    {
        var radius = CardRadius(host);

        if (item.IsReferenceSet)
        {
            DrawReferenceSet(host, dc, bounds, item, radius);
            return;
        }

        var (wash, _) = GroupBrushes(item.GroupColorHex);
        dc.DrawRoundedRectangle(wash, null, bounds, radius, radius);
    }

    /// <summary>
    /// A group's edge, inside its bounds, in screen pixels.
    ///
    /// Not drawn for a selected group, nor when the group is 2.5 px or less on
    /// screen in either direction, so a glimpsed group stays a wash. A reference
    /// set's edge is the muted ink at half opacity.
    /// </summary>
    private static void DrawGroupEdge(FrameworkElement host, DrawingContext dc,
        BoardItemViewModel item, double zoom)
    {
        // The edge is drawn in screen pixels, so the caller's context must not be scaled by the
        // zoom; the sizes are scaled by hand here.
        var drawnWidth = item.Width * zoom;
        var drawnHeight = item.Height * zoom;
        if (item.IsSelected || drawnWidth <= 2.5 || drawnHeight <= 2.5) return;

        Brush edge;
        if (item.IsReferenceSet)
        {
            // Muted, so the group stays quieter than the pictures it collects.
            edge = Res(host, "TextMutedBrush").Clone();
            edge.Opacity = 0.5;
            edge.Freeze();
        }
        else
        {
            edge = GroupBrushes(item.GroupColorHex).Edge;
        }

        var pen = new Pen(edge, GroupEdgeThickness);
        pen.Freeze();
        // The path runs half a stroke in from the bounds, so the whole stroke
        // lands inside them, and the radius shrinks by the same amount so the
        // ring stays even round a corner.
        var drawInset = GroupEdgeThickness / 2;
        // The arc is the card radius in screen pixels, capped at half the shorter drawn side, then
        // shrunk by half the stroke. For example, radius 8 at zoom 1.5 gives 12 − 0.625 = 11.375.
        var arc = Math.Max(0, Math.Min(CardRadius(host) * zoom,
            Math.Min(drawnWidth, drawnHeight) / 2) - drawInset);
        dc.DrawRoundedRectangle(null, pen,
            new Rect(drawInset, drawInset,
                // Less the stroke: it is centred on the path, so a bounds-sized
                // rect would hang its outer half outside the bounds.
                drawnWidth - GroupEdgeThickness,
                drawnHeight - GroupEdgeThickness),
            arc, arc);
    }

    /// <summary>
    /// The group's edge, and its name above its top edge, in screen pixels.
    /// </summary>
    internal static void DrawGroupTitle(FrameworkElement host, DrawingContext dc,
        BoardItemViewModel item, double zoom)
    {
        DrawGroupEdge(host, dc, item, zoom);

        // Whether the title shows at all is the group's job (GroupTitle.Shows).
        if (item.IsEditing || !GroupTitle.Shows(item, zoom)) return;

        var name = GroupTitle.Of(item);
        // An empty name draws nothing, not even an empty label.
        if (name.Length == 0) return;

        var ink = GroupTitle.Ink(item.GroupColorHex,
            Res(host, "TextPrimaryBrush"));
        var text = GroupTitle.Build(name, ink,
            item.Width * zoom - 4,
            VisualTreeHelper.GetDpi(host).PixelsPerDip);
        // A negative y puts the title above the group's top edge, 6 px clear of it.
        dc.DrawText(text, new Point(2,
            -(text.Height + 6)));
    }

    /// <summary>A group's wash and edge from its hex, at the scheme's two alphas.</summary>
    private static (Brush Wash, Brush Edge) GroupBrushes(string hex)
    {
        try
        {
            var colour = (Color)ColorConverter.ConvertFromString(hex);
            var wash = new SolidColorBrush(Color.FromArgb(GroupFillAlpha,
                colour.R, colour.G, colour.B));
            var edge = new SolidColorBrush(Color.FromArgb(GroupEdgeAlpha,
                colour.R, colour.G, colour.B));
            wash.Freeze();
            edge.Freeze();
            return (wash, edge);
        }
        catch
        {
            // An invalid hex gives no wash and a plain gray edge; it does not throw.
            return (Brushes.Transparent, Brushes.Gray);
        }
    }

    /// <summary>
    /// A reference set: a card with a collection mark, its first note line as a
    /// kicker, its second as its name, and a rule beneath them.
    /// </summary>
    private static void DrawReferenceSet(FrameworkElement host, DrawingContext dc,
        Rect bounds, BoardItemViewModel item, double radius)
    {
        var rect = bounds;
        var muted = Res(host, "TextMutedBrush");

        dc.DrawRoundedRectangle(Res(host, "CardBgBrush"), null, rect, radius, radius);

        // Below 60×60 the card is drawn blank, because the mark, text and rule would not fit.
        if (rect.Width < 60 || rect.Height < 60) return;

        // A mark for "this is a collection", top-left.
        const double mark = 18;
        const double markGap = 10;
        var markRect = new Rect(rect.X + 24,
            rect.Y + 22, mark, mark);
        DrawCollectionMark(dc, markRect, muted);

        // A missing note text counts as empty, which gives a single empty line, so neither the
        // kicker nor the name is drawn.
        var lines = (item.NoteText ?? "").Split('\n');
        var x = markRect.Right + markGap;
        if (lines.Length > 0 && lines[0].Length > 0)
        {
            // Uppercase the way a kicker is, without mutating NoteText — which is what gets saved.
            var kicker = FormattedTextFor(host, lines[0].ToUpperInvariant(),
                10, FontWeights.SemiBold, muted);
            dc.DrawText(kicker, new Point(x, rect.Y + 16));
        }
        if (lines.Length > 1 && lines[1].Length > 0)
        {
            var name = FormattedTextFor(host, lines[1],
                13, FontWeights.Medium,
                Res(host, "TextPrimaryBrush"));
            dc.DrawText(name, new Point(x, rect.Y + 31));
        }

        // The rule sits at a fixed 62 below the top, under the name line at +31; it is 24 in from
        // each side like the mark.
        var divider = rect.Y + 62;
        var rule = new Pen(Res(host, "BorderBrush"), 1);
        rule.Freeze();
        dc.DrawLine(rule,
            new Point(rect.X + 24, divider),
            new Point(rect.Right - 24, divider));
    }

    /// <summary>
    /// A 2×2 grid of rounded squares — drawn here because the renderer
    /// references no icon assets.
    /// </summary>
    private static void DrawCollectionMark(DrawingContext dc, Rect bounds, Brush brush)
    {
        const double gap = 4;
        // Four gaps between two cells fit the bounds exactly. For example, 18 wide gives cells of
        // 7.
        var cell = (bounds.Width - gap) / 2;
        for (var row = 0; row < 2; row++)
        {
            for (var column = 0; column < 2; column++)
            {
                var r = new Rect(bounds.X + column * (cell + gap),
                    bounds.Y + row * (cell + gap), cell, cell);
                dc.DrawRoundedRectangle(brush, null, r,
                    2,
                    2);
            }
        }
    }

    /// <summary>
    /// A link's card: the fetched preview image filling a band at the top, the
    /// title and domain below. Until a preview arrives, the band is the drop
    /// background. A marketplace listing gets its own card.
    /// </summary>
    private static void DrawLink(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
    {
        if (VintedLink.IsListing(item))
        {
            DrawVinted(host, dc, bounds, item);
            return;
        }

        var inset = 14.0;
        var width = Math.Max(1, bounds.Width - inset * 2);
        var title = FormattedTextFor(host, item.LinkTitle, 13, FontWeights.SemiBold,
            Res(host, "NoteTextBrush"));
        title.MaxTextWidth = width;
        title.MaxLineCount = 2;
        title.Trimming = TextTrimming.CharacterEllipsis;
        var domain = FormattedTextFor(host, item.LinkHost, 11, FontWeights.Normal,
            Res(host, "TextMutedBrush"));
        domain.MaxTextWidth = width;
        domain.MaxLineCount = 1;
        domain.Trimming = TextTrimming.CharacterEllipsis;

        // The details band height is padding top and bottom, plus the title, a 4-unit gap and the
        // domain.
        var detailsHeight = inset * 2 + title.Height + 4 + domain.Height;
        // Capped at 45% of the card, so a short card keeps its picture; the
        // domain is left out when the band cannot hold it.
        var detailsBand = Math.Min(detailsHeight, bounds.Height * .45);
        // The half-unit tolerance lets a band that is only a rounding error short still count as
        // fitting, so the domain is not dropped.
        var fits = detailsBand >= detailsHeight - .5;
        var image = new Rect(0, 0, bounds.Width, Math.Max(0, bounds.Height - detailsBand));
        var details = new Rect(0, image.Height, bounds.Width, detailsBand);

        if (item.HasPreview && item.PreviewImage is { } preview)
            DrawUniformToFill(host, dc, image, preview);
        else
            dc.DrawRectangle(Res(host, "DropBg1Brush"), null, image);
        // This pen is created unfrozen on every draw; it is the hairline along the top of the
        // details band.
        dc.DrawRectangle(Res(host, "NoteBgBrush"), new Pen(Res(host, "HairlineBrush"), 1), details);

        dc.PushClip(new RectangleGeometry(details));
        dc.DrawText(title, new Point(inset, details.Y + inset));
        if (fits) dc.DrawText(domain, new Point(inset, details.Y + inset + title.Height + 4));
        dc.Pop();
    }

    /// <summary>A Vinted listing's card: picture filling the upper face, price and
    /// a state-colored availability button on the lower one.</summary>
    private static void DrawVinted(FrameworkElement host, DrawingContext dc, Rect bounds,
        BoardItemViewModel item)
    {
        var inset = VintedCard.Padding;
        // The details band is capped at 88 units and at half the card, whichever is smaller.
        var details = Math.Min(VintedCard.FooterHeight, bounds.Height * .5);
        var image = new Rect(0, 0, bounds.Width, Math.Max(0, bounds.Height - details));
        var detailsRect = new Rect(0, image.Height, bounds.Width, details);
        if (item.HasPreview && item.PreviewImage is { } preview)
            DrawUniformToFill(host, dc, image, preview);
        else
            dc.DrawRectangle(Res(host, "DropBg1Brush"), null, image);
        dc.DrawRectangle(Res(host, "NoteBgBrush"), new Pen(Res(host, "HairlineBrush"), 1), detailsRect);

        var button = VintedCard.ButtonRect(bounds.Width, bounds.Height);
        var title = FormattedTextFor(host, item.LinkTitle, 13, FontWeights.SemiBold,
            Res(host, "NoteTextBrush"));
        title.MaxTextWidth = Math.Max(1, bounds.Width - inset * 2);
        title.MaxLineCount = 2;
        title.Trimming = TextTrimming.CharacterEllipsis;
        var source = FormattedTextFor(host, "Vinted", 11, FontWeights.Normal,
            Res(host, "TextMutedBrush"));
        var price = string.IsNullOrWhiteSpace(item.LinkPrice) ? "Price unavailable" : item.LinkPrice;
        var priceText = FormattedTextFor(host, price, 11, FontWeights.SemiBold,
            Res(host, "NoteTextBrush"));
        // The price stops 8 before the button, or at the right inset when VintedCard leaves no
        // button.
        var right = button.IsEmpty ? bounds.Width - inset : button.X - 8;
        // The price starts after the source name plus 8, so its width limit subtracts that as
        // well.
        priceText.MaxTextWidth = Math.Max(1, right - inset - source.WidthIncludingTrailingWhitespace - 8);
        priceText.MaxLineCount = 1;
        priceText.Trimming = TextTrimming.CharacterEllipsis;
        // The footer line is centred 22 up from the card's bottom; the source name and price are
        // both centred vertically on it.
        var footerY = bounds.Height - 12 - 10;

        dc.PushClip(new RectangleGeometry(detailsRect));
        dc.DrawText(title, new Point(inset, detailsRect.Y + inset - 2));
        dc.DrawText(source, new Point(inset, footerY - source.Height / 2));
        dc.DrawText(priceText, new Point(inset + source.WidthIncludingTrailingWhitespace + 8,
            footerY - priceText.Height / 2));
        dc.Pop();

        if (!button.IsEmpty)
            DrawVintedButton(host, dc, button, item);
    }

    private static void DrawVintedButton(FrameworkElement host, DrawingContext dc, Rect button,
        BoardItemViewModel item)
    {
        var availability = VintedLink.Parse(item.LinkAvailability);
        // Any availability that is not recognised, including an unknown state, shows in the muted
        // ink.
        var tint = availability switch
        {
            VintedLink.Availability.Available => VintedGreen,
            VintedLink.Availability.Sold or VintedLink.Availability.Unavailable => VintedRed,
            _ => Res(host, "TextMutedBrush")
        };
        // The tint is drawn at 14% for the button's fill and at full strength for its label, so
        // one brush makes both.
        dc.PushOpacity(.14);
        dc.DrawRoundedRectangle(tint, null, button, button.Height / 2, button.Height / 2);
        dc.Pop();
        var statusText = item.LinkChecking ? "Checking…" : VintedLink.Label(availability);
        var label = FormattedTextFor(host, statusText,
            10.5, FontWeights.SemiBold, tint);
        // The label is inset 4 on each side and centred within that width.
        label.MaxTextWidth = button.Width - 8;
        label.MaxLineCount = 1;
        label.Trimming = TextTrimming.CharacterEllipsis;
        label.TextAlignment = TextAlignment.Center;
        dc.DrawText(label, new Point(button.X + 4,
            button.Y + (button.Height - label.Height) / 2));
    }

    // The availability colours of a listing's button.
    private static readonly Brush VintedGreen =
        Frozen(Color.FromRgb(0x2e, 0x9e, 0x5b));
    private static readonly Brush VintedRed =
        Frozen(Color.FromRgb(0xd0, 0x46, 0x3b));
}

using System.Windows;

namespace Corkboard.Media;

/// <summary>
/// How much of an image the card shows. The image is stored whole and
/// untouched; a card that is only a detail is that detail fitted to the
/// card, so the crop is this view over the pixels and nothing is lost by it.
/// </summary>
public readonly record struct ImageCrop(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Just below one, so a crop that is whole but for rounding is still taken as no crop.
    /// </summary>
    const double Whole = 0.999;

    /// <summary>
    /// The least share of each axis a crop may be; anything smaller is a
    /// sliver rather than a detail, and is taken as no crop at all.
    /// </summary>
    internal const double MinimumShare = 0.01;

    /// <summary>
    /// Builds a crop, or nothing where there is nothing to crop: the whole
    /// image is simply not cropped, so it is stored as if it never was and
    /// the two agree everywhere they are compared. The guard makes a
    /// malformed crop from a hand-edited file a whole image rather than a
    /// broken one.
    /// </summary>
    internal static ImageCrop? From(double? x, double? y, double? width, double? height)
    {
        if (x is not { } cx || y is not { } cy
            || width is not { } cw || height is not { } ch
            || !double.IsFinite(cx) || !double.IsFinite(cy)
            || !double.IsFinite(cw) || !double.IsFinite(ch))
            return null;
        // The origin is clamped first so the size limits below are worked out from a point inside
        // the image; x 0.7 with width 0.5 becomes width 0.3.
        cx = Math.Clamp(cx, 0, 1); cy = Math.Clamp(cy, 0, 1);
        cw = Math.Min(cw, 1 - cx); ch = Math.Min(ch, 1 - cy);
        // A sliver on either axis is not a crop.
        if (cw < MinimumShare || ch < MinimumShare) return null;
        // Both axes must be whole to drop the crop; a full-width crop that trims the height is
        // still kept.
        if (cw >= Whole && ch >= Whole) return null;
        return new ImageCrop(cx, cy, cw, ch);
    }

    /// <summary>
    /// The frame the whole image would occupy, which the fitting and dimming
    /// settle measures - a crop proportion is drawn from how the pixels
    /// compare with it.
    /// </summary>
    internal Rect FullFrame(Rect card) =>
        new(card.X - X * (card.Width / Width),
            card.Y - Y * (card.Height / Height),
            card.Width / Width,
            card.Height / Height);

    /// <summary>The full frame the card shows, or the card when nothing is cropped.</summary>
    internal static Rect FullFrame(Rect card, ImageCrop? crop) =>
        crop is { } c ? c.FullFrame(card) : card;

    /// <summary>
    /// The crop a drag across the picture asks for: the selection's position
    /// and size inside the full image, as the shares the crop stores. The
    /// selection is clipped to the image first, so a drag starting on the
    /// parchment margin still crops the picture rather than failing. What
    /// remains too small is nothing, and the card is unchanged.
    /// </summary>
    internal static ImageCrop? FromSelection(Rect fullFrame, Rect selection)
    {
        // A zero-size frame would divide by zero below, so it crops nothing.
        if (fullFrame.Width <= 0 || fullFrame.Height <= 0) return null;
        selection.Intersect(fullFrame);
        if (selection.IsEmpty) return null;
        return From(
            (selection.X - fullFrame.X) / fullFrame.Width,
            (selection.Y - fullFrame.Y) / fullFrame.Height,
            selection.Width / fullFrame.Width,
            selection.Height / fullFrame.Height);
    }

    /// <summary>
    /// Where a drag from <paramref name="from"/> to <paramref name="to"/>
    /// cuts, clipped to the image. Holding Shift makes it square - the largest
    /// square the dragged sides allow inside the image, growing from the pin
    /// toward the pointer from wherever the pin sits.
    /// </summary>
    internal static Rect Selection(Point from, Point to, Rect bounds, bool square)
    {
        from = new Point(Math.Clamp(from.X, bounds.Left, bounds.Right), Math.Clamp(from.Y, bounds.Top, bounds.Bottom));
        to = new Point(Math.Clamp(to.X, bounds.Left, bounds.Right), Math.Clamp(to.Y, bounds.Top, bounds.Bottom));
        // Rect from two points orders them itself, so a drag up or left still yields a positive
        // size.
        if (!square) return new Rect(from, to);

        var right = to.X >= from.X;
        var down = to.Y >= from.Y;
        // The longer dragged side is taken, then cut back by the room left toward the image edge
        // in each drag direction.
        var side = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
        side = Math.Min(side, right ? bounds.Right - from.X : from.X - bounds.Left);
        side = Math.Min(side, down ? bounds.Bottom - from.Y : from.Y - bounds.Top);
        return new Rect(
            new Point(from.X, from.Y),
            new Point(from.X + (right ? side : -side), from.Y + (down ? side : -side)));
    }

    /// <summary>The crop worked out against the image's real pixels, for <see cref="CroppedBitmap"/>.</summary>
    internal Int32Rect Pixels(int pixelWidth, int pixelHeight)
    {
        // Clamped so the origin stays a real pixel and width and height are at least one, which a
        // cropped bitmap needs.
        var x = Math.Clamp((int)Math.Round(X * pixelWidth), 0, Math.Max(0, pixelWidth - 1));
        var y = Math.Clamp((int)Math.Round(Y * pixelHeight), 0, Math.Max(0, pixelHeight - 1));
        var w = Math.Clamp((int)Math.Round(Width * pixelWidth), 1, pixelWidth - x);
        var h = Math.Clamp((int)Math.Round(Height * pixelHeight), 1, pixelHeight - y);
        return new Int32Rect(x, y, w, h);
    }
}

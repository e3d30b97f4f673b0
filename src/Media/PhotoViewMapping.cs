/*
 * Maps a source image of sw by sh pixels onto a card and back again. Create scales the image so
 * its crop covers the card's area, and SourceToCard and Place turn that fit into a matrix and card
 * rectangles. VisibleSource runs the mapping backwards, from a viewport to the source pixels
 * actually shown. Plan uses those pixels and the on-screen scale to decide whether a reduced,
 * tile-aligned region should be decoded instead of the whole image, and returns null whenever it
 * should not.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Corkboard.Media;

/// <summary>
/// The geometry step of decoded detail: where the image sits on the card,
/// and which part of it the card's crop shows.
///
/// card to image: S(p) = M.Position + M.Scale * p. `sw`/`sh` is the pixel
/// size of the source the card displays.
/// </summary>
internal readonly record struct PhotoViewMapping(
    Rect FullImage,
    Rect Area)
{
    internal static PhotoViewMapping Create(
        double width,
        double height,
        ImageCrop? crop,
        bool onSide,
        int sw,
        int sh)
    {
        // When onSide is set, the area keeps the card's centre but swaps its sides: a 200 by 100
        // card gives the rectangle (50, -50, 100, 200).
        Rect area = onSide
            ? new Rect((width - height) / 2, (height - width) / 2,
                height, width)
            : new Rect(0, 0, width, height);
        // A null crop means the whole source, given in fractions of its width and height.
        ImageCrop active = crop ?? new ImageCrop(0, 0, 1, 1);

        // Max makes the crop cover the area and overflow it on the other axis: an area of 200 by
        // 100 with a 400 by 400 source and no crop gives max(0.5, 0.25) = 0.5.
        double scale = Math.Max(
            area.Width / (sw * active.Width),
            area.Height / (sh * active.Height));
        // Centres the cropped part in the area, then shifts the image left and up by the crop's
        // origin so that part, not the image's corner, lands in the area; the example gives (0,
        // -50, 200, 200), with 50 units hanging off the top and the bottom.
        Rect full = new(
            area.X + (area.Width - sw * active.Width * scale) / 2
                - active.X * sw * scale,
            area.Y + (area.Height - sh * active.Height * scale) / 2
                - active.Y * sh * scale,
            sw * scale, sh * scale);
        return new PhotoViewMapping(full, area);
    }

    /// <summary>
    /// Scales source pixels to FullImage's size and moves them to its origin; it matches Create's
    /// fit only when given the same sw and sh.
    /// </summary>
    internal Matrix SourceToCard(int sw, int sh) => new(
        FullImage.Width / sw, 0,
        0, FullImage.Height / sh,
        FullImage.X, FullImage.Y);

    /// <summary>
    /// Rect.Transform returns the axis-aligned bounding box of the transformed corners, so under a
    /// rotation the result can be larger than the rectangle itself.
    /// </summary>
    private static Rect Bounds(Matrix matrix, Rect rect)
    {
        return Rect.Transform(rect, matrix);
    }

    internal Rect Place(Rect source, int sw, int sh) =>
        Bounds(SourceToCard(sw, sh), source);

    internal Rect VisibleSource(
        Services.PhotoRegionSource source,
        Rect viewport,
        double itemX,
        double itemY,
        double width,
        double height,
        int rotation)
    {
        // An empty image would leave the matrix below without an inverse, and an empty card or
        // viewport has nothing to show.
        if (viewport.IsEmpty || width <= 0 || height <= 0
            || FullImage.Width <= 0 || FullImage.Height <= 0)
        {
            return Rect.Empty;
        }

        // Composes source to card, then a rotation by rotation degrees about the card's centre,
        // then the offset to the item's place, giving source to viewport space.
        Matrix transform = SourceToCard(source.Width, source.Height);
        transform.RotateAt(rotation, width / 2, height / 2);
        transform.Translate(itemX, itemY);
        Matrix toSource = transform;
        toSource.Invert();

        // First estimate: the whole viewport mapped into source pixels and clipped to the image.
        Rect visible = Bounds(toSource, viewport);
        visible.Intersect(new Rect(0, 0, source.Width, source.Height));

        // Only picture behind the card's area can be read on screen
        Matrix inverse = Matrix.Identity;
        inverse.RotateAt(rotation, width / 2, height / 2);
        inverse.Translate(itemX, itemY);
        // Area, the rectangle the image was fitted to, placed in viewport space; image beyond it
        // is overflow from the cover fit.
        Rect coverage = Bounds(inverse, Area);
        coverage.Intersect(viewport);
        if (coverage.IsEmpty || visible.IsEmpty)
        {
            return Rect.Empty;
        }

        // The result is the source under the part of the area inside the viewport, so overflow
        // outside the area is not requested.
        visible = Bounds(toSource, coverage);
        visible.Intersect(new Rect(0, 0, source.Width, source.Height));
        return visible;
    }

    internal Services.PhotoRegionPlan? Plan(
        Services.PhotoRegionSource source,
        Rect viewport,
        double physicalScale,
        double itemX,
        double itemY,
        double width,
        double height,
        int rotation,
        bool wasRegional)
    {
        // A zero, negative, NaN or infinite screen scale gives no plan.
        if (physicalScale <= 0 || double.IsNaN(physicalScale)
            || double.IsInfinity(physicalScale))
        {
            return null;
        }

        Rect visible = VisibleSource(source, viewport,
            itemX, itemY, width, height, rotation);
        // Four bytes per pixel, counted in long so a large region cannot overflow int.
        long Bytes(Int32Rect rect) =>
            (long)rect.Width * rect.Height * 4L;

        // Maps the visible source rectangle into a decode of levelWidth by levelHeight pixels,
        // rounds its edges outward to whole multiples of Tile, widens it by Halo on every side and
        // clamps it to the decode's bounds.
        Int32Rect Region(int levelWidth, int levelHeight)
        {
            int left = Math.Max(0,
                (int)Math.Floor(visible.Left * levelWidth / source.Width
                    / Services.PhotoRegionService.Tile) * Services.PhotoRegionService.Tile - Services.PhotoRegionService.Halo);
            int top = Math.Max(0,
                (int)Math.Floor(visible.Top * levelHeight / source.Height
                    / Services.PhotoRegionService.Tile) * Services.PhotoRegionService.Tile - Services.PhotoRegionService.Halo);
            int right = Math.Min(levelWidth,
                (int)Math.Ceiling(visible.Right * levelWidth / source.Width
                    / Services.PhotoRegionService.Tile) * Services.PhotoRegionService.Tile + Services.PhotoRegionService.Halo);
            int bottom = Math.Min(levelHeight,
                (int)Math.Ceiling(visible.Bottom * levelHeight / source.Height
                    / Services.PhotoRegionService.Tile) * Services.PhotoRegionService.Tile + Services.PhotoRegionService.Halo);
            return new Int32Rect(left, top,
                Math.Max(0, right - left),
                Math.Max(0, bottom - top));
        }

        if (visible.IsEmpty)
        {
            return null;
        }

        // Share of the source's pixels that the visible rectangle covers, from 0 to 1.
        double coverage = visible.Width * visible.Height
            / ((double)source.Width * source.Height);
        // Screen pixels per source pixel; fullScale caps it at 1, so fullBytes is measured at no
        // more than native size.
        double scale = FullImage.Width / source.Width * physicalScale;
        double fullScale = Math.Min(1, scale);
        double fullBytes = (double)source.Width * fullScale
            * source.Height * fullScale * 4;
        // The limits are tighter once a region was in use, so a view near a limit does not flip
        // between full and regional decode: a full decode under 32 MiB, or 16 MiB after a region,
        // gives null, and so does one up to 96 MiB when more than half, or 70 percent after a
        // region, of the image is visible.
        bool ordinary = fullBytes
            < (wasRegional ? 16 : 32) * 1024 * 1024;
        bool cheap = coverage > (wasRegional ? 0.7 : 0.5);
        if (ordinary || (cheap && fullBytes <= 96L * 1048576)) return null;

        // Largest power of two not above 1 / scale, so the decode keeps at least one pixel per
        // screen pixel: scale 0.3 gives 3.33, log2 1.74, floor 1, level 2, a half-size decode.
        int level = scale >= 1 ? 1
            : (int)Math.Pow(2, Math.Floor(Math.Log2(1 / scale)));
        level = Math.Clamp(level, 1, 128);
        // Ceiling division, so 10001 pixels at level 2 gives 5001 and the last partial block is
        // kept.
        int pixelWidth = (source.Width + level - 1) / level;
        int pixelHeight = (source.Height + level - 1) / level;
        Int32Rect region = Region(pixelWidth, pixelHeight);

        // A region too large at the power-of-two level falls back to the
        // nearest sixteenth of the full size at or above the needed scale
        if (Bytes(region) > Services.PhotoRegionService.MaxAtlasBytes && fullScale < 1)
        {
            // fullScale 0.3 gives ceil(4.8) / 16 = 0.3125 of full size, smaller than the half size
            // of level 2 but not below the needed scale.
            double step = Math.Min(1, Math.Ceiling(fullScale * 16) / 16);
            pixelWidth = (int)Math.Ceiling(source.Width * step);
            pixelHeight = (int)Math.Ceiling(source.Height * step);
            region = Region(pixelWidth, pixelHeight);
        }
        // A region still over the atlas budget, or empty after clamping, gives null like the other
        // rejected cases.
        if (region.IsEmpty || Bytes(region) > Services.PhotoRegionService.MaxAtlasBytes)
        {
            return null;
        }
        // NeededSource keeps the unpadded visible rectangle in source pixels, beside the padded
        // region in level pixels.
        return new Services.PhotoRegionPlan(source, pixelWidth,
            pixelHeight, region)
        {
            NeededSource = visible
        };
    }
}

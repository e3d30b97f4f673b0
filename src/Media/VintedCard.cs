/*
 * Finds where a fixed-size button sits in a card's bottom-right corner, and tests a card-local
 * point against it only when the card is big enough and the button shows large enough at the
 * current zoom.
 */
using System.Windows;

namespace Corkboard.Media;

/// <summary>
/// Where the "View listing" strip sits on a storefront paper, when there is one.
/// </summary>
internal static class VintedCard
{
    public const double NewWidth = 280;
    public const double NewHeight = 440;
    public const double FooterHeight = 88;
    public const double Padding = 14;
    public const double ButtonWidth = 76;
    public const double ButtonHeight = 20;

    public static Rect ButtonRect(double width, double height)
    {
        // Below either threshold there is no button, so IsHit reports no hit.
        if (width < 190 || height < 150) return Rect.Empty;
        return new(width - Padding - ButtonWidth, height - 12 - ButtonHeight, ButtonWidth, ButtonHeight);
    }

    public static bool IsHit(double width, double height, Point local, double zoom)
    {
        var rect = ButtonRect(width, height);
        // Zoom turns the button's size into its on-screen size; under 40 by 14 it counts as too
        // small to hit.
        return !rect.IsEmpty && rect.Width * zoom >= 40 && rect.Height * zoom >= 14
                             && rect.Contains(local);
    }
}

/*
 * Shares one ScaleTransform among attached elements and sets it to the inverse of the zoom, so
 * they keep their on-screen size.
 */
using System.Windows;
using System.Windows.Media;

namespace Corkboard.Controls;

public static class ChromeScale
{
    public static ScaleTransform Counter { get; } = new(1, 1);

    public static void AttachTo(params UIElement[] elements)
    {
        foreach (var element in elements)
            element.RenderTransform = Counter;
    }

    public static void SetZoom(double zoom)
    {
        // A zero or negative zoom falls back to scale 1. For example, zoom 2 gives 0.5.
        double inverse = zoom > 0 ? 1 / zoom : 1;
        if (Math.Abs(Counter.ScaleX - inverse) < 1e-4) return;
        Counter.ScaleX = inverse;
        Counter.ScaleY = inverse;
    }
}

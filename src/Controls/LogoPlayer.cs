using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Corkboard.Services;

namespace Corkboard.Controls;

/// <summary>
/// The app's mark, flat or metallic as <see cref="LogoStyleService"/> decides, and its short
/// animation. The mark's art is not part of the program, so a blank placeholder stands in for it.
/// </summary>
public sealed class LogoPlayer : FrameworkElement
{
    private static readonly Brush Metallic = Freeze(new LinearGradientBrush(
        Color.FromRgb(0xE8, 0xE8, 0xEC), Color.FromRgb(0x8C, 0x8C, 0x94), 90));

    private static readonly TimeSpan Length = TimeSpan.FromMilliseconds(600);

    /// <summary>The flat mark's colour, held as a resource reference so a theme switch redraws it.</summary>
    private static readonly DependencyProperty FlatFillProperty =
        DependencyProperty.Register("FlatFill", typeof(Brush), typeof(LogoPlayer),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public LogoPlayer()
    {
        Width = Height = 48;
        SetResourceReference(FlatFillProperty, "TextPrimaryBrush");
        Loaded += (_, _) => LogoStyleService.Changed += InvalidateVisual;
        Unloaded += (_, _) => LogoStyleService.Changed -= InvalidateVisual;
    }

    /// <summary>Whether the animation is running now.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>Plays the animation once, backwards when <paramref name="reverse"/>, and straight
    /// to its end when <paramref name="instant"/>.</summary>
    public void Play(bool reverse, bool instant)
    {
        var run = new DoubleAnimation(reverse ? 1 : 0.35, reverse ? 0.35 : 1,
            instant ? TimeSpan.Zero : Length) { EasingFunction = new CubicEase() };
        run.Completed += (_, _) => IsPlaying = false;
        IsPlaying = true;
        BeginAnimation(OpacityProperty, run);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The placeholder: a rounded square, as large as the smaller side allows, in the middle.
        double side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0) return;
        Brush fill = LogoStyleService.IsFlat
            ? GetValue(FlatFillProperty) as Brush ?? Brushes.Gray
            : Metallic;
        var box = new Rect((ActualWidth - side) / 2, (ActualHeight - side) / 2, side, side);
        drawingContext.DrawRoundedRectangle(fill, null, box, side / 4, side / 4);
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}

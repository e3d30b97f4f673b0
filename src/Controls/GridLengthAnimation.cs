using System.Windows;
using System.Windows.Media.Animation;

namespace Corkboard.Controls;

/// <summary>Animates a grid length.</summary>
/// <remarks>
/// You cannot animate a grid column width directly in WPF, this fakes it with an
/// <see cref="AnimationClock"/> driven value.
/// </remarks>
public sealed class GridLengthAnimation : AnimationTimeline
{
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(nameof(From), typeof(double), typeof(GridLengthAnimation));

    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(nameof(To), typeof(double), typeof(GridLengthAnimation));

    public static readonly DependencyProperty EasingFunctionProperty =
        DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));

    public double From
    {
        get => (double)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public double To
    {
        get => (double)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    /// <summary>
    /// An optional easing applied to the progress; a dependency property like From and To, as the
    /// clock runs a frozen copy of the animation that carries only those.
    /// </summary>
    public IEasingFunction? EasingFunction
    {
        get => (IEasingFunction?)GetValue(EasingFunctionProperty);
        set => SetValue(EasingFunctionProperty, value);
    }

    public override Type TargetPropertyType => typeof(GridLength);

    protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

    /// <summary>
    /// Both default values are ignored; the animation always runs From to To.
    /// </summary>
    public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue,
        AnimationClock clock)
    {
        // Progress is null before the clock starts, and the column then sits at From.
        if (clock.CurrentProgress is not double progress)
        {
            return new GridLength(From);
        }

        // Easing may return values outside 0 to 1, which overshoot past To or undershoot From.
        double eased = EasingFunction?.Ease(progress) ?? progress;

        // Always a pixel length; a star or auto width is replaced while this runs. From 100 to 300
        // at 0.5 gives 200.
        return new GridLength(From + (To - From) * eased);
    }
}

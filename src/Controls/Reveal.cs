using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Corkboard.Controls;

/// <summary>
/// A panel that lets a box appear by growing out of its edge instead of switching on – the board menu and the welcome
/// surface fold out this way. Its width is animated with layout (the child keeps its own width and is clipped, so content
/// beside it is pushed rather than painted over) while the child fades in on opening and out on closing.
/// </summary>
public sealed class Reveal : Decorator
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(Reveal), new PropertyMetadata(false, (d, _) => ((Reveal)d).AnimateToState()));

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    /// <summary>
    /// When false the animation is skipped - the box settles at once. For content that is itself on a clock, whose own
    /// animation would fight this resizing for the same frames.
    /// </summary>
    public static readonly DependencyProperty AnimatedProperty = DependencyProperty.Register(
        nameof(Animated), typeof(bool), typeof(Reveal), new PropertyMetadata(true));

    public bool Animated
    {
        get => (bool)GetValue(AnimatedProperty);
        set => SetValue(AnimatedProperty, value);
    }

    /// <summary>
    /// What the animation drives: the share of the child's width the panel takes up (0 closed, 1 open). The child is
    /// laid out at its own width and clipped - so growing reveals it and content beside it is reflowed rather than
    /// covered.
    /// </summary>
    private static readonly DependencyProperty ShareProperty = DependencyProperty.Register(
        "Share", typeof(double), typeof(Reveal),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private static readonly TimeSpan OpenDuration = TimeSpan.FromMilliseconds(460); // the width opening: enough to be read
    private static readonly TimeSpan FadeIn = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan FadeInAfter = TimeSpan.FromMilliseconds(170); // arrives as the width settles, not all at once
    private static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan CloseAfter = TimeSpan.FromMilliseconds(120); // the child fades out first, then the width folds
    private static readonly TimeSpan CloseDuration = TimeSpan.FromMilliseconds(380);

    public Reveal()
    {
        // Clipping to this panel's bounds is what hides the part of the child that is wider than
        // the animated width.
        ClipToBounds = true;
        // Snap to the current state once rendered rather than animate in from an unset value.
        Loaded += (_, _) => Settle();
    }

    /// <summary>
    /// Stop any animation and hold the state the flags say.
    /// </summary>
    private void Settle()
    {
        BeginAnimation(ShareProperty, null);
        // Settle holds the end state as a local value, so later reads of Share see it, not an
        // animation.
        SetValue(ShareProperty, IsOpen ? 1d : 0d);
        if (Child is null) return;
        Child.BeginAnimation(OpacityProperty, null);
        Child.Opacity = 1;
        // Opacity goes back to 1 so that a later AnimateToState fades from a known value.
        Child.Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed; // closed stays out of focus and hit-testing
    }

    private void AnimateToState()
    {
        // If the panel is not yet loaded, AnimateToState falls back to Settle; Loaded then settles again, so
        // nothing animates from the default of 0.
        if (Child is null || !IsLoaded || !Animated) { Settle(); return; }

        var opening = IsOpen;
        // When opening from collapsed, the child becomes visible at opacity 0, so the fade starts
        // transparent and not at full opacity.
        if (opening && Child.Visibility != Visibility.Visible)
        {
            Child.BeginAnimation(OpacityProperty, null);
            Child.Opacity = 0;
            Child.Visibility = Visibility.Visible;
        }

        // Interrupt an animation already running by taking its value, not by staying there.
        var share = (double)GetValue(ShareProperty);
        var opacity = Child.Opacity;
        BeginAnimation(ShareProperty, null);
        SetValue(ShareProperty, share);
        Child.BeginAnimation(OpacityProperty, null);
        Child.Opacity = opacity;

        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var shareAnimation = new DoubleAnimation(opening ? 1 : 0, opening ? OpenDuration : CloseDuration) { EasingFunction = ease };
        var fade = new DoubleAnimation(opening ? 1 : 0, opening ? FadeIn : FadeOut) { EasingFunction = ease };
        // Opening grows the width first and fades in 170 ms later. Closing fades out first and
        // starts folding 120 ms later.
        if (opening) fade.BeginTime = FadeInAfter;
        else
        {
            shareAnimation.BeginTime = CloseAfter;
            // The child is collapsed only if the panel is still closed when the fold ends, so a
            // reopen during the fold keeps it visible.
            shareAnimation.Completed += (_, _) => { if (!IsOpen && Child is not null) Child.Visibility = Visibility.Collapsed; };
        }

        BeginAnimation(ShareProperty, shareAnimation);
        Child.BeginAnimation(OpacityProperty, fade);
    }

    // The width is the whole layout change, so the animation reads as objects being pushed aside. The child is shown at
    // its full width the whole time – clipping does the reveal visually – and the clip is this panel's own layout box.
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return new Size();
        // Always measured at its own width: growing reveals the content (it is clipped) instead of squashing it.
        Child.Measure(new Size(double.PositiveInfinity, constraint.Height));
        var full = Child.DesiredSize;
        return new Size(full.Width * (double)GetValue(ShareProperty), full.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The child keeps its FULL width at every arrange - not the animating width - so its content lays out
        // once. Clipping does the reveal visually.
        Child?.Arrange(new Rect(0, 0, Child.DesiredSize.Width, arrangeSize.Height));
        // The full arrange size is returned, so the clip stays at the width given by measure.
        return arrangeSize;
    }

}

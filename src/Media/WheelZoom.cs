namespace Corkboard.Media;

/// <summary>
/// Pure math helpers for mouse-wheel zoom acceleration, kept separate from the
/// WPF controls so the curve is easy to inspect.
/// </summary>
internal static class WheelZoom
{
    // Size change of one wheel notch before any acceleration.
    internal const double BaseStep = 0.08;

    // Upper bound of the per-notch step multiplier at a weight of 1.0: a notch
    // that immediately follows the previous one moves up to this many times the
    // base step.
    internal const double MaxAcceleration = 4.0;

    // The multiplier for one notch's step is 1 + jump × weight × (MaxAcceleration - 1).
    // `jump` spans [0, 1]: a notch right after the previous one jumps the most,
    // while a notch a full gesture gap later gets no acceleration at all.
    internal static double AccelerationWeight(string zoomSpeed) => zoomSpeed switch
    {
        "Slow" => 0.35,
        "Fast" => 1.6,
        _ => 1.0,
    };

    /// <summary>
    /// The size multiplier for a run of <paramref name="notches"/> mouse-wheel
    /// notches (negative = zoom out), accelerated by how soon they follow the
    /// previous notch.
    /// </summary>
    internal static double FactorFor(
        double notches, TimeSpan sinceLastNotch, double weight)
    {
        // Zero notches means no movement, so the factor stays at 1 whatever the timing.
        if (notches == 0) return 1.0;
        // Clamping keeps jump in [0, 1]: a negative gap counts as an immediate notch, and anything
        // at or past GestureGap counts as a full gap.
        var milliseconds = Math.Clamp(sinceLastNotch.TotalMilliseconds, 0, GestureGap.TotalMilliseconds);
        // Example: 125 ms after the previous notch gives jump = 0.5; at weight 1.0 the multiplier
        // is 2.5 and the step is 0.2.
        var jump = 1.0 - milliseconds / GestureGap.TotalMilliseconds;
        var multiplier = 1.0 + jump * weight * (MaxAcceleration - 1.0);
        var step = BaseStep * multiplier;
        // Zooming out uses the reciprocal of the zoom-in factor, so one notch in and one notch out
        // at equal timing cancel to exactly 1.
        return notches > 0 ? Math.Pow(1.0 + step, notches) : Math.Pow(1.0 / (1.0 + step), -notches);
    }

    /// <summary>
    /// The gap between consecutive notches at or beyond which a notch gets no
    /// acceleration. Shorter gaps accelerate more.
    /// </summary>
    internal static readonly TimeSpan GestureGap = TimeSpan.FromMilliseconds(250);
}

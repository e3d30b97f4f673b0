namespace Corkboard.Media;

/// <summary>
/// The scaled-image decode ladder. Widths double from 128 until they cover the on-screen width,
/// so shrinking away and back never decodes twice; capped at the given ceiling.
/// </summary>
internal static class DetailLadder
{
    internal const int FirstStep = 128;

    internal static int StepFor(double onScreenWidth, int ceiling)
    {
        var step = FirstStep;
        // For a width of 300 and a ceiling of 2048, the steps are 128, 256, 512, giving 512. A
        // ceiling under 128 returns the ceiling.
        while (step < onScreenWidth && step < ceiling)
        {
            step *= 2;
        }
        return Math.Min(step, ceiling);
    }
}

namespace Corkboard.Media;

/// <summary>
/// GIF frame delays, given in hundredths of a second. A delay of <c>0</c> or <c>1</c> is taken
/// as unspecified and plays at 100 ms.
/// </summary>
internal static class GifTiming
{
    internal static readonly TimeSpan Default = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// 5 hundredths gives 50 ms. A value of 0, 1 or below falls back to 100 ms.
    /// </summary>
    internal static TimeSpan DelayFor(int hundredths) => hundredths > 1
        ? TimeSpan.FromMilliseconds(hundredths * 10)
        : Default;
}

/*
 * Four GIF frame disposal modes; a default value is Unspecified, numbered 0.
 */
namespace Corkboard.Media;

internal enum GifDisposal
{
    Unspecified = 0,
    Keep = 1,
    RestoreBackground = 2,
    RestorePrevious = 3,
}

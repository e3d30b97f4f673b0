/*
 * Three media kinds; Unknown is 0, so a default value is Unknown.
 */
namespace Corkboard.Media;

internal enum MediaKind
{
    Unknown = 0,
    Image = 1,
    Video = 2,
}

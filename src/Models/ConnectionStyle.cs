/*
 * Three connection line styles with fixed numbers; a default value is Straight.
 */
namespace Corkboard.Models;

internal enum ConnectionStyle
{
    Straight = 0,
    Smooth = 1,
    Rounded = 2,
}

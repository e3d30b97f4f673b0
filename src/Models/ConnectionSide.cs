/*
 * Four connection sides numbered 0 to 3; a default value is Left.
 */
namespace Corkboard.Models;

internal enum ConnectionSide
{
    Left = 0,
    Right = 1,
    Top = 2,
    Bottom = 3,
}

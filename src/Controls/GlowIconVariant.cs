/*
 * Two glow icon variants whose explicit numbers stay fixed even if members are reordered.
 */
namespace Corkboard.Controls;

public enum GlowIconVariant
{
    Outline = 0,
    Solid = 1,
}

/*
 * Three icon weights numbered 0 to 2; a default value is Regular.
 */
namespace Corkboard.Controls;

public enum IconWeight
{
    Regular = 0,
    Medium = 1,
    Semibold = 2,
}

using System.Windows;

namespace Corkboard.Media;

/// <summary>
/// Horizontal/vertical drag constraint. The axis commits once per gesture, at the first frame
/// that moves while Shift is held, and later frames simply hold it until Shift is released.
/// </summary>
internal sealed class AxisLock
{
    /// <summary>True holds horizontal; false holds vertical; null is unlocked.</summary>
    private bool? _horizontal;

    /// <summary>
    /// HoldsX pins X so only vertical travel passes; HoldsY pins Y. A horizontal commit sets
    /// HoldsY.
    /// </summary>
    internal bool HoldsX => _horizontal == false;
    internal bool HoldsY => _horizontal == true;

    /// <summary>Constrains a frame's travel, committing an axis on the first frame that moves.</summary>
    internal Vector Apply(Vector travel, bool shift)
    {
        if (!shift)
        {
            _horizontal = null;
            return travel;
        }
        // Zero travel does not commit, so a motionless Shift frame leaves the axis open. Equal
        // travel commits horizontal.
        if (_horizontal == null && travel.LengthSquared > 0)
        {
            _horizontal = Math.Abs(travel.X) >= Math.Abs(travel.Y);
        }
        if (HoldsX)
        {
            return new Vector(0, travel.Y);
        }
        return HoldsY ? new Vector(travel.X, 0) : travel;
    }
}

/*
 * One link to a target item, with optional label, style and sides.
 */
namespace Corkboard.Models;

internal sealed record BoardConnection(string TargetId, string? Label = null,
    ConnectionStyle? Style = null,
    ConnectionSide? SourceSide = null, ConnectionSide? TargetSide = null);

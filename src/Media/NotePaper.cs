namespace Corkboard.Media;

using System.Windows;
using System.Windows.Media;

/// <summary>
/// How a note card leaves the shared paper.
///
/// A note differs from the other kinds in that its card belongs to it: a
/// shape's fill can be taken off and it shows the surface again, but a note
/// carries a face of its own, and that face is the paper. So the tint is
/// composed against the paper rather than left transparent: the result is an
/// opaque card, found by the hit-test wherever it is drawn.
/// </summary>
internal static class NotePaper
{
    /// <summary>
    /// How strongly the tint sits over the paper: the tint's own share of a
    /// card's face.
    /// </summary>
    internal const double TintStrength = 0.34;

    /// <summary>
    /// A card's own tint over its own paper's face, at
    /// <see cref="TintStrength"/> of the tint.
    /// </summary>
    internal static Color Compose(Color paper, Color tint) => Color.FromRgb(
        Mix(tint.R, paper.R), Mix(tint.G, paper.G), Mix(tint.B, paper.B));

    // The border deepens the tint rather than borrowing the paper's border,
    // which is the whole point of it: a tinted card has to read as its own
    // colour, not as plain paper wearing one.
    internal static Color ComposeBorder(Color paper, Color tint) => Color.FromRgb(
        // Stronger than the fill: enough to mark the card's own edge against
        // both its face and its neighbour.
        Mix(tint.R, paper.R, 0.58),
        Mix(tint.G, paper.G, 0.58),
        Mix(tint.B, paper.B, 0.58));

    /// <summary>
    /// The fill uses TintStrength, a third or so of the tint; the border's 0.58 lets the tint
    /// dominate.
    /// </summary>
    private static byte Mix(byte top, byte bottom)
        => Mix(top, bottom, TintStrength);

    /// <summary>
    /// Rounded and clamped, so the blend always fits a byte; at 0.34 a tint of 255 over paper of 0
    /// gives 87.
    /// </summary>
    private static byte Mix(byte top, byte bottom, double strength) => (byte)Math.Clamp(
        Math.Round(top * strength + bottom * (1 - strength)), 0, 255);

    /// <summary>The eight tints a note can take.</summary>
    internal static readonly string[] Palette =
    [
        "#E86A6A", "#E8975A", "#D9C24E", "#7FBF6A", "#4FBFA0", "#5AA6E8", "#8E7FE0", "#D97FB8",
    ];
}

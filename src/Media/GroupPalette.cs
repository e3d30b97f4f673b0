namespace Corkboard.Media;

/// <summary>The fixed colour choices a group can hold.</summary>
internal static class GroupPalette
{
    // Ten subdued tones: a group colour is a tint laid under a card, so it
    // has to sit softly enough that the card drawn over it still reads.
    // Saturation is held moderate and the early primaries pulled back - they
    // were bright enough that equal-size groups stood apart as the overlap
    // grew. The values repeat the theme's group tints, so the colour picker
    // and a group drawn without its own hue read as one palette.
    internal static readonly string[] Colours =
    [
        "#C4605A", "#C8824F", "#BFAA48", "#8CAB4F", "#52A68A",
        "#5B93B8", "#7078C2", "#9370BE", "#BD6A98", "#9A9A9A",
    ];

    /// <summary>
    /// Kept equal to the last palette entry, so an unset colour reads as one of the choices.
    /// </summary>
    internal const string Neutral = "#9A9A9A";

    // Earlier boards were saved with brighter tints; they keep their colour,
    // drawn the softer way now, so an old board is not repainted just by
    // opening it.
    private static readonly Dictionary<string, string> Earlier = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#F2555A"] = "#C4605A", ["#F2913D"] = "#C8824F", ["#F2D43D"] = "#BFAA48",
        ["#8DD44B"] = "#8CAB4F", ["#3DBF95"] = "#52A68A", ["#3DAEF2"] = "#5B93B8",
        ["#5A7BF2"] = "#7078C2", ["#A15AF2"] = "#9370BE", ["#F25AC8"] = "#BD6A98",
        ["#4AB8D8"] = "#5B93B8",
    };

    /// <summary>
    /// Reads a saved colour in today's palette, leaving anything that was
    /// never one of the old tints exactly as it was.
    /// </summary>
    internal static string Current(string? hex) =>
        string.IsNullOrWhiteSpace(hex) ? Neutral
            : Earlier.TryGetValue(hex.Trim(), out var current) ? current
            : hex;
}

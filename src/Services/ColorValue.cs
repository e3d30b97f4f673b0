/*
 * Formats a colour as HEX, RGB, CMYK or HSL text and parses text in those same four formats back
 * into an opaque colour. Any format name other than HEX, RGB or CMYK is formatted as HSL, but
 * TryParse refuses names it does not know. Parsed channel values all pass through Byte, which
 * rounds and clamps them to 0-255.
 */
using System.Windows.Media;

namespace Corkboard.Services;

// Conversions between the colour models the colour popup shows, and the string form
// the element carries. All of it is pure string and number work so it can be tested
// without a window open.
internal static class ColorValue
{

    // Uppercase.
    internal static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Decimal channels separated by a comma and a space, e.g. 255, 128, 0.
    /// </summary>
    internal static string Rgb(Color color) => $"{color.R}, {color.G}, {color.B}";

    /// <summary>
    /// Numbers are written with at most three decimals in the invariant culture, so the decimal
    /// mark is always a point.
    /// </summary>
    internal static string Format(Color color, string format)
    {
        static string Number(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        if (format == "HEX") return Hex(color);
        if (format == "RGB") return Rgb(color);

        var (r, g, b) = (color.R / 255.0, color.G / 255.0, color.B / 255.0);
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));

        if (format == "CMYK")
        {
            // When max is 0 (pure black), each (max - channel) / max would be 0/0, so a fixed
            // string is returned instead. Orange 255,128,0 gives max 1, so the result is "0%,
            // 49.804%, 100%, 0%".
            var k = 1 - max;
            return max == 0
                ? "0%, 0%, 0%, 100%"
                : $"{Number((max - r) / max * 100)}%, {Number((max - g) / max * 100)}%, {Number((max - b) / max * 100)}%, {Number(k * 100)}%";
        }

        // HSL, the CSS working model.
        var chroma = max - min;
        // For 255,128,0: max 1, min 0, chroma 1, lightness 0.5 and saturation 1 / (1 - 0) = 1.
        var lightness = (max + min) / 2;
        var saturation = chroma == 0 ? 0 : chroma / (1 - Math.Abs(2 * lightness - 1));
        var hue = chroma == 0 ? 0
            : max == r ? ((g - b) / chroma + 6) % 6
            : max == g ? (b - r) / chroma + 2
            : (r - g) / chroma + 4;

        return $"{Number(hue * 60)}, {Number(saturation * 100)}%, {Number(lightness * 100)}%";
    }

    // Refuses rather than clamping, so a half-typed value keeps the field open with an
    // error instead of silently reshaping what was typed. Unitless numbers are read as
    // 0-255 values for RGB and percentages for the rest.
    internal static bool TryParse(string? input, string format, out Color color)
    {
        color = default;
        var text = input?.Trim() ?? "";

        if (format == "HEX")
        {
            text = text.TrimStart('#');
            // Three-digit shorthand doubles each digit, so "f80" becomes "ff8800".
            if (text.Length == 3) text = string.Concat(text.Select(c => new string(c, 2)));
            // Exactly six digits are required, so an eight-digit value carrying alpha is refused.
            if (text.Length != 6 || !uint.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var number))
                return false;
            // Each 8-bit group is taken by shifting and then truncating to a byte: 0xFF8800 gives
            // 255, 136, 0.
            color = Color.FromRgb((byte)(number >> 16), (byte)(number >> 8), (byte)number);
            return true;
        }

        if (format != "RGB" && format != "HSL" && format != "CMYK") return false;

        var name = format.ToLowerInvariant();
        // A functional form such as "rgb(255, 0, 0)" is accepted in any case, with the name and
        // parentheses stripped.
        if (text.StartsWith(name + "(", StringComparison.OrdinalIgnoreCase) && text.EndsWith(')'))
            text = text[(name.Length + 1)..^1];

        // Runs of whitespace, commas or semicolons separate values, and empty pieces from leading
        // or trailing separators are dropped.
        var parts = System.Text.RegularExpressions.Regex.Split(text, @"[\s,;]+").Where(p => p.Length > 0).ToArray();
        if (parts.Length != (format == "CMYK" ? 4 : 3)) return false;

        var numbers = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var percent = parts[i].EndsWith('%');
            // AllowDecimalPoint allows no sign, exponent or thousands separator. Trailing '%' and
            // degree signs are trimmed before the number is read.
            if (!double.TryParse(parts[i].TrimEnd('%', '°'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)
                || !double.IsFinite(value) || value < 0)
                return false;

            // RGB runs 0-255 for unitless, and 0-100 for percentages. Hue runs to 360
            // and has no percentage form; anything beyond the limit is rejected.
            var limit = format == "RGB" ? (percent ? 100 : 255) : format == "HSL" && i == 0 ? 360 : 100;
            // For example, 300 or 120% for an RGB channel is refused, and so is a hue written as a
            // percentage.
            if (value > limit || (format == "HSL" && i == 0 && percent)) return false;

            // RGB percentages are scaled to 0-255, so 50% gives 127.5, which Byte rounds to 128.
            numbers[i] = format switch
            {
                "RGB" when percent => value * 255 / 100,
                _ => value
            };
        }

        switch (format)
        {
            case "RGB":
                color = Color.FromRgb(Byte(numbers[0]), Byte(numbers[1]), Byte(numbers[2]));
                break;
            case "CMYK":
                // Each channel is 255 × (1 − ink) × (1 − K): 0,50,100,0 gives 255, 127.5 → 128, 0.
                color = Color.FromRgb(
                    Byte(255 * (1 - numbers[0] / 100) * (1 - numbers[3] / 100)),
                    Byte(255 * (1 - numbers[1] / 100) * (1 - numbers[3] / 100)),
                    Byte(255 * (1 - numbers[2] / 100) * (1 - numbers[3] / 100)));
                break;
            default:
                // Dividing by 60 gives the hue sector from 0 to 6, and % 360 wraps a hue of 360
                // back to 0.
                var (hue, saturation, lightness) = (numbers[0] % 360 / 60, numbers[1] / 100, numbers[2] / 100);
                var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
                var x = chroma * (1 - Math.Abs(hue % 2 - 1));
                var match = lightness - chroma / 2;
                var rgb = hue switch
                {
                    < 1 => (chroma, x, 0d),
                    < 2 => (x, chroma, 0d),
                    < 3 => (0d, chroma, x),
                    < 4 => (0d, x, chroma),
                    < 5 => (x, 0d, chroma),
                    _ => (chroma, 0d, x),
                };
                // Adding match lifts the channels to the requested lightness. HSL 30,100,50 gives
                // chroma 1, x 0.5 and match 0, so the colour is 255, 128, 0.
                color = Color.FromRgb(Byte((rgb.Item1 + match) * 255), Byte((rgb.Item2 + match) * 255), Byte((rgb.Item3 + match) * 255));
                break;
        }
        return true;
    }

    /// <summary>
    /// Rounds half away from zero and clamps, so a value slightly outside 0-255 from floating-point
    /// error cannot wrap in the byte cast.
    /// </summary>
    private static byte Byte(double value) => (byte)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
}

using System.Windows;
using System.Windows.Media;
using Corkboard.Models;

namespace Corkboard.Controls;

/// <summary>The colour and look of our glass.</summary>
public static class GlassLook
{
    /// <summary>The four glass tones, by name.</summary>
    public static readonly IReadOnlyDictionary<string, Color> Tones = new Dictionary<string, Color>
    {
        ["Lighter"] = Color.FromRgb(242, 240, 236),
        ["Light"] = Color.FromRgb(191, 189, 184),
        ["Dark"] = Color.FromRgb(30, 29, 26),
        ["Darker"] = Color.FromRgb(11, 11, 10)
    };

    /// <summary>
    /// The tone as set, before it is matched to the theme; kept so a theme change can re-derive
    /// Tone from it.
    /// </summary>
    private static string _chosen = "Dark";
    private static bool _darkTheme = true;

    /// <summary>Whether glass is wanted, from the settings. On by default.</summary>
    public static bool Enabled { get; private set; } = true;

    /// <summary>Which of the four the glass currently takes, for the theme it is shown in.</summary>
    public static string Tone { get; private set; } = "Dark";

    /// <summary>Raised whenever the look of the glass changes.</summary>
    public static event Action? Changed;

    /// <summary>The glass colour. Copies through to each menu when the glass is drawn.</summary>
    public static Color Colour { get; private set; } = Color.FromRgb(30, 29, 26);

    /// <summary>Whether glass is drawn at all, which needs more than the setting.</summary>
    public static bool Active => Enabled && LiquidGlassEffect.IsSupported;

    /// <summary>
    /// Whether the glass is light.
    /// </summary>
    public static bool IsLight => Luminance(Colour) > 0.55 && Darkness > 0.25;

    /// <summary>The control colours that go with the glass, for these menus.</summary>
    /// <remarks>Built on first use.</remarks>
    public static ResourceDictionary Palette => IsLight ? Light.Value : Dark.Value;

    private static ResourceDictionary Theme(string name) => new() { Source = new Uri($"pack://application:,,,/Tabletop;component/Themes/{name}.xaml") };

    /// <summary>Takes the glass settings and announces the new look.</summary>
    public static void Apply(AppSettings settings)
    {
        Enabled = settings.GlassEnabled;
        // A null tone is taken as empty, which ForTheme reads as neither extreme, so it falls back
        // to Light or Dark.
        _chosen = settings.GlassTone ?? "";
        Tone = ForTheme(_chosen, _darkTheme);
        Colour = Tones[Tone];
        // Each setting is clamped to zero to one, so a bad or missing value can neither overflow a
        // byte alpha nor reach the shader as NaN.
        Darkness = Unit(settings.GlassDarkness);
        Frost = Unit(settings.GlassFrost);
        Edge = Unit(settings.GlassEdge);
        Aberration = Unit(settings.GlassAberration);
        Glare = Unit(settings.GlassGlare);
        GlareAngle = Unit(settings.GlassGlareAngle);
        // Raised last, so handlers see every value already updated.
        Changed?.Invoke();
    }

    /// <summary>
    /// The tone that looks right behind a menu of whatever theme is in use.
    /// </summary>
    public static string ForTheme(string tone, bool darkTheme)
    {
        // Only the extreme is kept across themes; "Lighter" on a dark theme becomes "Darker", and
        // any unknown name becomes the plain tone.
        bool lightMenu = tone is "Darker" or "Lighter";
        if (!darkTheme)
        {
            return lightMenu ? "Lighter" : "Light";
        }
        return lightMenu ? "Darker" : "Dark";
    }

    /// <summary>The window had its theme changed, so the glass tone is to be to match.</summary>
    /// <remarks>Only announced when it would change, since this is called often.</remarks>
    public static void FollowTheme(bool darkTheme)
    {
        // Skipped when unchanged, so listeners do not redo their look on every call.
        if (_darkTheme == darkTheme)
        {
            return;
        }
        _darkTheme = darkTheme;
        Tone = ForTheme(_chosen, _darkTheme);
        Colour = Tones[Tone];
        Changed?.Invoke();
    }

    /// <summary>How strongly the glass is tinted, from zero to one.</summary>
    public static double Darkness { get; private set; } = .38;
    /// <summary>Most at one, which is the blur copying the surface.</summary>
    public static double Frost { get; private set; } = .18;
    /// <summary>How far in the rim reaches, as a fraction of forty.</summary>
    public static double Edge { get; private set; } = .53;
    /// <summary>How strong the fringe is.</summary>
    public static double Aberration { get; private set; } = .08;
    /// <summary>How bright the streaks are.</summary>
    public static double Glare { get; private set; } = .5;
    /// <summary>Which way the light comes from, as a fraction of a turn.</summary>
    public static double GlareAngle { get; private set; } = .14;

    /// <summary>The direction the streaks move along, for the shader.</summary>
    public static Vector LightDirection
    {
        get
        {
            // A fraction of a turn in radians; 0.25 gives (1, 0), pointing right, and 0 gives (0,
            // -1), pointing up in screen terms.
            double angle = GlareAngle * Math.PI * 2;

            return new Vector(Math.Sin(angle), -Math.Cos(angle));
        }
    }

    /// <summary>How light the edges are, for the shader to print as given.</summary>
    /// <remarks>
    /// The glass colour is mixed towards white and lifted a little in <see cref="Lab"/> lightness.
    /// </remarks>
    public static Color EdgeLight
    {
        get
        {
            // How much of the colour to spend on lifting it.
            double share = Darkness * 0.625;
            double Mix(byte channel)
            {
                // Moves the channel towards 255 by (1 - share), giving a 0 to 1 value for
                // Lab.From.
                return (255 + ((channel - 255) * share)) / 255;
            }

            Color colour = Colour;

            var (l, a, b) = Lab.From(Mix(colour.R), Mix(colour.G), Mix(colour.B));
            // Four L* units brighter, clamped so a near-white colour cannot go past 100.
            return Lab.ToColor(Math.Clamp(l + 4, 0, 100), a, b);
        }
    }

    /// <summary>Clamps a setting to zero to one, and gives zero where it is not a number.</summary>
    private static double Unit(double value)
    {
        // NaN and infinities become zero rather than being clamped, which Math.Clamp would not do
        // for NaN.
        return double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    /// <summary>The relative luminance of a colour, from zero to one.</summary>
    private static double Luminance(Color colour)
    {
        // Rec. 709 weights on the stored sRGB bytes, without linearising first, so this is an
        // approximation.
        return ((0.2126 * colour.R) + (0.7152 * colour.G) + (0.0722 * colour.B)) / 255;
    }

    /// <summary>
    /// CIE L*a*b* at D65, the space a lightness value is meant in.
    /// </summary>
    internal static class Lab
    {
        /// <summary>
        /// The D65 white point, normalised so Y is one.
        /// </summary>
        private const double Xn = .95045592705, Yn = 1, Zn = 1.08905775076;

        public static (double L, double A, double B) From(double r, double g, double b)
        {
            static double Linear(double e)
            {
                // The sRGB transfer curve, with its linear segment below 0.04045.
                return e > .04045 ? Math.Pow((e + .055) / 1.055, 2.4) : e / 12.92;
            }

            static double F(double t)
            {
                // The CIE cube root, with the linear segment below (6/29)^3 so dark values stay
                // finite and smooth.
                return t > .00885645167 ? Math.Cbrt(t) : (7.78703703704 * t) + .13793103448;
            }

            r = Linear(r); g = Linear(g); b = Linear(b);
            double x = F(((.4124 * r) + (.3576 * g) + (.1805 * b)) / Xn);
            double y = F(((.2126 * r) + (.7152 * g) + (.0722 * b)) / Yn);
            double z = F(((.0193 * r) + (.1192 * g) + (.9505 * b)) / Zn);
            return (116.0 * y - 16, 500 * (x - y), 200 * (y - z));
        }

        public static Color ToColor(double l, double a, double b)
        {
            static double F(double t)
            {
                // The inverse of F, with 0.206897 being 6/29.
                return t > .206897 ? t * t * t : .12841854934 * (t - .137931034);
            }

            static byte Srgb(double g)
            {
                // Negative linear values from out-of-gamut Lab are cut to zero before Pow, which
                // would otherwise give NaN.
                g = Math.Max(g, 0);
                g = g <= .0031308 ? 12.92 * g : (1.055 * Math.Pow(g, 1 / 2.4)) - .055;
                return (byte)Math.Round(Math.Clamp(g, 0, 1) * 255);
            }

            double fy = (l + 16) / 116;
            double x = Xn * F(fy + (a / 500));
            double y = Yn * F(fy);
            double z = Zn * F(fy - (b / 200));
            return Color.FromRgb(
                Srgb((3.2406255 * x) - (1.537208 * y) - (.4986286 * z)),
                Srgb((-.9689307 * x) + (1.8757561 * y) + (.0415175 * z)),
                Srgb((.0557101 * x) - (.2040211 * y) + (1.0569959 * z)));
        }
    }

    /// <summary>
    /// Lazy, so each theme file is loaded once on first use and the same instance is shared by
    /// every menu.
    /// </summary>
    private static readonly Lazy<ResourceDictionary> Dark = new(() => Theme("Dark"));
    private static readonly Lazy<ResourceDictionary> Light = new(() => Theme("Light"));
}

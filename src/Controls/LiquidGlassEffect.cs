using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace Corkboard.Controls;

/// <summary>The glass, as the shader that draws it.</summary>
/// <remarks>
/// It samples three images: the frosted copy of the surface, a sharp one, and a wide strip around the outside.
/// </remarks>
public sealed class LiquidGlassEffect : ShaderEffect
{
    /// <summary>
    /// One shader for every instance; the same PixelShader object is shared.
    /// </summary>
    private static readonly PixelShader Shader = new() { UriSource = new Uri("pack://application:,,,/Tabletop;component/Assets/Shaders/LiquidGlass.ps") };

    /// <summary>Whether this machine can draw the shader at all.</summary>
    /// <remarks>
    /// Needs render tier 2, which is full WPF hardware rendering, pixel shader 3.0, and a process
    /// not forced to software rendering.
    /// </remarks>
    public static bool IsSupported => (RenderCapability.Tier >> 16) >= 2
        && RenderCapability.IsPixelShaderVersionSupported(3, 0)
        && RenderOptions.ProcessRenderMode != System.Windows.Interop.RenderMode.SoftwareOnly;

    #region Dependency properties

    /// <summary>
    /// A pixel shader can only bind a constant register, which is what WPF sets with
    /// <see cref="ShaderEffect.UpdateShaderValue"/> and a callback naming the register.
    /// </summary>
    private static DependencyProperty Constant<T>(string name, int register, T value)
    {
        // The register number must match the constant register the shader reads; changing an order
        // here breaks the shader silently.
        return DependencyProperty.Register(name, typeof(T), typeof(LiquidGlassEffect), new UIPropertyMetadata(value, PixelShaderConstantCallback(register)));
    }

    /// <summary>The whole glass surface, for turning a pixel of it into where it came from.</summary>
    public Point Size
    {
        get => (Point)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>Where the glass starts, around all four sides.</summary>
    public double Pad
    {
        get => (double)GetValue(PadProperty);
        set => SetValue(PadProperty, value);
    }

    /// <summary>How round every corner is.</summary>
    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    /// <summary>How many pixels the magnifying bulge takes up from the edge.</summary>
    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    /// <summary>How far in there is any change at all, in pixels.</summary>
    public double Distance
    {
        get => (double)GetValue(DistanceProperty);
        set => SetValue(DistanceProperty, value);
    }

    /// <summary>The light from the rim, outside.</summary>
    public Color EdgeLight
    {
        get => (Color)GetValue(EdgeLightProperty);
        set => SetValue(EdgeLightProperty, value);
    }

    /// <summary>How strong the fringe is, by the outermost sample's travel.</summary>
    public double Aberration
    {
        get => (double)GetValue(AberrationProperty);
        set => SetValue(AberrationProperty, value);
    }

    /// <summary>The glass, as far back as the plate, over the copy behind.</summary>
    public Color Tint
    {
        get => (Color)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    /// <summary>The streaks, as four numbers rather than a colour so nothing gets clamped to one.</summary>
    public Point4D Glare
    {
        get => (Point4D)GetValue(GlareProperty);
        set => SetValue(GlareProperty, value);
    }

    /// <summary>How saturated the colour behind comes out.</summary>
    public double Saturation
    {
        get => (double)GetValue(SaturationProperty);
        set => SetValue(SaturationProperty, value);
    }

    /// <summary>
    /// How much the colour behind is dimmed, negative to lighten it instead.
    /// </summary>
    public double Dim
    {
        get => (double)GetValue(DimProperty);
        set => SetValue(DimProperty, value);
    }

    /// <summary>Which way the whole surface is lit.</summary>
    public Point Light
    {
        get => (Point)GetValue(LightProperty);
        set => SetValue(LightProperty, value);
    }

    /// <summary>How dark the ground beside the glass is, the conventional reading of raised.</summary>
    public double Shadow
    {
        get => (double)GetValue(ShadowProperty);
        set => SetValue(ShadowProperty, value);
    }

    /// <summary>How far the curve holds full before it turns, 1 a circular corner.</summary>
    public double Roundness
    {
        get => (double)GetValue(RoundnessProperty);
        set => SetValue(RoundnessProperty, value);
    }

    /// <summary>How much of the tint shows through where it is thinnest.</summary>
    public double Absorb
    {
        get => (double)GetValue(AbsorbProperty);
        set => SetValue(AbsorbProperty, value);
    }

    /// <summary>How much of the surface behind is reflected.</summary>
    public double Reflect
    {
        get => (double)GetValue(ReflectProperty);
        set => SetValue(ReflectProperty, value);
    }

    /// <summary>How much the magnification eases off towards the edge.</summary>
    public double EdgeZoom
    {
        get => (double)GetValue(EdgeZoomProperty);
        set => SetValue(EdgeZoomProperty, value);
    }

    /// <summary>The surface the glass is over, wherever it is drawn.</summary>
    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>The same surface a second time framed by the glass, the one left sharp off it.</summary>
    public Brush Sharp
    {
        get => (Brush)GetValue(SharpProperty);
        set => SetValue(SharpProperty, value);
    }

    /// <summary>A wider, heavily blurred slice of the surface, for the light leaking round the outside.</summary>
    public Brush Wide
    {
        get => (Brush)GetValue(WideProperty);
        set => SetValue(WideProperty, value);
    }

    /// <summary>
    /// Sampler registers 0 to 2 must match the samplers in the shader; Input at 0 is the element's
    /// own rendering when unset.
    /// </summary>
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(nameof(Input), typeof(LiquidGlassEffect), 0);
    public static readonly DependencyProperty SharpProperty = RegisterPixelShaderSamplerProperty(nameof(Sharp), typeof(LiquidGlassEffect), 1);
    public static readonly DependencyProperty WideProperty = RegisterPixelShaderSamplerProperty(nameof(Wide), typeof(LiquidGlassEffect), 2);

    /// <summary>
    /// Constant registers 0 to 16 are fixed by the shader and must stay in this order.
    /// </summary>
    public static readonly DependencyProperty SizeProperty = Constant(nameof(Size), 0, new Point(100, 100));
    public static readonly DependencyProperty PadProperty = Constant(nameof(Pad), 1, 22d);
    public static readonly DependencyProperty RadiusProperty = Constant(nameof(Radius), 2, 20d);
    public static readonly DependencyProperty ThicknessProperty = Constant(nameof(Thickness), 3, 14d);
    public static readonly DependencyProperty DistanceProperty = Constant(nameof(Distance), 4, 21d);
    /// <summary>
    /// Colours reach the shader as four floats from 0 to 1, so alpha 36 is about 0.14.
    /// </summary>
    public static readonly DependencyProperty EdgeLightProperty = Constant(nameof(EdgeLight), 5, Color.FromArgb(36, 255, 255, 255));
    public static readonly DependencyProperty AberrationProperty = Constant(nameof(Aberration), 6, .08d);
    public static readonly DependencyProperty TintProperty = Constant(nameof(Tint), 7, Color.FromArgb(156, 30, 29, 26));
    /// <summary>
    /// Point4D rather than Color, so the first value can go past 1.
    /// </summary>
    public static readonly DependencyProperty GlareProperty = Constant(nameof(Glare), 8, new Point4D(.6, 1.1, .8, 0));
    public static readonly DependencyProperty SaturationProperty = Constant(nameof(Saturation), 9, 1.25d);
    public static readonly DependencyProperty DimProperty = Constant(nameof(Dim), 10, .45d);
    /// <summary>
    /// A unit vector up and to the left, about 45 degrees.
    /// </summary>
    public static readonly DependencyProperty LightProperty = Constant(nameof(Light), 11, new Point(-.7071, -.7071));
    public static readonly DependencyProperty ShadowProperty = Constant(nameof(Shadow), 12, .09d);
    public static readonly DependencyProperty RoundnessProperty = Constant(nameof(Roundness), 13, 3d);
    public static readonly DependencyProperty AbsorbProperty = Constant(nameof(Absorb), 14, 1d);
    public static readonly DependencyProperty ReflectProperty = Constant(nameof(Reflect), 15, .22d);
    public static readonly DependencyProperty EdgeZoomProperty = Constant(nameof(EdgeZoom), 16, 6d);

    #endregion

    public LiquidGlassEffect()
    {
        // Set before any value is pushed, so the registers go to this shader.
        PixelShader = Shader;

        // The callbacks that push a property to its register only run when that property is
        // told to update, so every default is pushed to the shader once here.
        foreach (var property in new[] { InputProperty, SharpProperty, WideProperty, SizeProperty,
            PadProperty, RadiusProperty, ThicknessProperty, DistanceProperty, EdgeLightProperty,
            AberrationProperty, TintProperty, GlareProperty, SaturationProperty, DimProperty,
            LightProperty, ShadowProperty, RoundnessProperty, AbsorbProperty, ReflectProperty,
            EdgeZoomProperty })
        {
            UpdateShaderValue(property);
        }
    }
}

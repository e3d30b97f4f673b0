using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace Corkboard.Controls;

/// <summary>
/// A surface that looks as if it is glass sitting over whatever is behind it.
/// </summary>
public sealed class GlassSurface : Grid
{
    /// <summary>
    /// Must match the Pad the shader is given; both brushes are shifted back by it so the glass
    /// lines up with its padding.
    /// </summary>
    public const double Pad = 22;

    /// <summary>The blur radius at full frost.</summary>
    private const double MostBlur = 40;

    /// <summary>How far in the rim reaches at full edge.</summary>
    private const double MostDistance = 40;

    /// <summary>How wide the magnifying bulge is, in pixels.</summary>
    private const double EdgeWidth = 14;

    /// <summary>How much the magnification eases off towards the edge.</summary>
    private const double MostEdgeZoom = 6;

    /// <summary>How bright the streaks are at full glare.</summary>
    private const double MostGlare = 1.2;

    /// <summary>How sharply the streaks cut off.</summary>
    private const double GlareGathering = 1.1;

    /// <summary>How much of the streaks shows on the far side.</summary>
    private const double GlareFarSide = 0.8;

    /// <summary>The strength of the light from the rim.</summary>
    private const double EdgeLightAmount = 0.14;

    /// <summary>How dark the ground beside the glass is.</summary>
    private const double ShadowAmount = 0.09;

    /// <summary>How far past the glass the frosted copy samples.</summary>
    private const double BlurReach = 60;

    public GlassSurface()
    {
        // The glow lies under everything; the frosted copy, rounded and then blurred, is what the
        // shader is handed as its input, beside the sharp copy and the strip around it.
        _glowBrush.Visual = _glow;
        Background = _glowBrush;
        _picture.Background = _frosted;
        Children.Add(new Border { Child = _picture, Effect = _blur });
        _effect.Sharp = _sharp;
        _effect.Wide = _wideStrip;
        Effect = _effect;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    #region Public properties

    /// <summary>The shader that draws this glass.</summary>
    public LiquidGlassEffect Look => _effect;

    /// <summary>How round the glass is, copied through to the shader's corner radius.</summary>
    public double GlassRadius
    {
        get => _effect.Radius;
        set => _effect.Radius = value;
    }

    /// <summary>How much the rim and its light are scaled, <c>1</c> as tuned for menus.</summary>
    public double RimScale { get; set; } = 1;

    /// <summary>How bright the light streaks are, copied through to the shader.</summary>
    public double GlareScale { get; set; } = 1;

    /// <summary>The least the glass is tinted, to stand out against a plain surface behind it.</summary>
    public double LeastTint { get; set; }

    /// <summary>The backdrop this draws the picture of.</summary>
    public FrameworkElement? Behind
    {
        get => _behind;
        set
        {
            // Skipped when unchanged, so the brushes are not re-pointed and Follow does not run
            // needlessly.
            if (ReferenceEquals(_behind, value))
            {
                return;
            }

            _behind = value;
            _frosted.Visual = value;
            _sharp.Visual = value;
            _wideStrip.Visual = value;
            // Placed straight away, since the new visual may sit somewhere else.
            Follow();
        }
    }

    #endregion

    #region Look and placement

    /// <summary>The window backdrop that menus draw their glass over.</summary>
    public static FrameworkElement? WindowLayer { get; set; }

    /// <summary>Whether this glass decides for itself whether to sit over the window layer.</summary>
    public bool OverWindow { get; set; }

    /// <summary>Whether this glass is the one actually being shown at the moment.</summary>
    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        private set => SetValue(IsShownProperty, value);
    }

    public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(
        nameof(IsShown), typeof(bool), typeof(GlassSurface), new PropertyMetadata(false));

    private void DecideOverWindow()
    {
        // Null when this glass is not in a context menu template; then the active window is the
        // owner.
        var menu = TemplatedParent as ContextMenu;

        // A menu is owned by the window its target is in. Without a target the active window is taken.
        var owner = menu?.PlacementTarget is { } target
            ? Window.GetWindow(target)
            : Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);

        var layer = WindowLayer;

        // Only drawn when the layer is in the same window as the menu's owner, since a layer in
        // another window would be sampled at the wrong place.
        if (GlassLook.Active && layer is not null && owner is not null && Window.GetWindow(layer) == owner)
        {
            Behind = layer;
            Visibility = Visibility.Visible;
            IsShown = true;
        }
        else
        {
            // A fallback that was silently never shown is named once, in the log.
            if (!_loggedNoGlass && GlassLook.Active)
            {
                _loggedNoGlass = true;
                string what = layer is null ? "none" : "set";
                string targetName = menu?.PlacementTarget is null ? "none" : menu.PlacementTarget.GetType().Name;
                string window = owner is null ? "none" : owner.GetType().Name;
                Services.AppLog.Note("glass", $"A menu opened without glass: layer {what}, target {targetName}, owner {window}");
            }

            Visibility = Visibility.Collapsed;
            IsShown = false;
        }

        // The menu picks up the control colours that go with the glass, and only while the glass is shown.
        if (menu is not null)
        {
            var palette = IsShown ? GlassLook.Palette : null;

            // Compared by reference, so the same dictionary is never merged twice and the old one
            // is removed before another is added.
            if (!ReferenceEquals(palette, _palette))
            {
                if (_palette is not null)
                {
                    menu.Resources.MergedDictionaries.Remove(_palette);
                }

                if (palette is not null)
                {
                    menu.Resources.MergedDictionaries.Add(palette);
                }
            }

            // Stored even when unchanged, so Remove later always names what was added.
            _palette = palette;
        }
    }

    #endregion

    #region Placement

    private void OnLookChanged()
    {
        ApplyLook();
        if (OverWindow)
        {
            DecideOverWindow();
        }
    }

    private void ApplyLook()
    {
        Color colour = GlassLook.Colour;

        // At least LeastTint of the glass, so a dark rim can stand out over a surface that
        // happens to be dark itself.
        _effect.Tint = Color.FromArgb((byte)Math.Round(Math.Max(GlassLook.Darkness, LeastTint) * 255), colour.R, colour.G, colour.B);
        // At Edge 0.53 and RimScale 1, the rim reaches about 21 pixels in.
        _effect.Distance = MostDistance * GlassLook.Edge * RimScale;

        // Kept at least six pixels wide so the rim keeps its antialiasing at small scales.
        _effect.Thickness = Math.Max(6, EdgeWidth * RimScale);
        _effect.EdgeZoom = MostEdgeZoom * RimScale;
        Color edge = GlassLook.EdgeLight;
        _effect.EdgeLight = Color.FromArgb((byte)Math.Round(EdgeLightAmount * 255), edge.R, edge.G, edge.B);
        _effect.Glare = new Point4D(MostGlare * GlassLook.Glare * GlareScale, GlareGathering, GlareFarSide, 0);
        ApplyLight();
        _effect.Shadow = ShadowAmount;
        _effect.Aberration = GlassLook.Aberration;
        // Negative lightens the colour behind for light glass, positive dims it for dark.
        _effect.Dim = GlassLook.IsLight ? -0.45 : 0.45;

        // At Frost 0.18 the blur radius is 7.2.
        _blur.Radius = MostBlur * GlassLook.Frost;
    }

    private void ApplyLight()
    {
        Vector direction = GlassLook.LightDirection;
        _effect.Light = new Point(direction.X, direction.Y);
    }

    /// <summary>Maps a region from screen pixels onto the image the shader is given.</summary>
    /// <remarks>
    /// Applied to all three images, as a crop rather than a scale.
    /// </remarks>
    public void Follow()
    {
        // Nothing is measured before layout, and a zero Size would divide by zero in the shader.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _effect.Size = new Point(ActualWidth, ActualHeight);

        if (_behind is null)
        {
            return;
        }

        // Translated through both presentation sources rather than assumed. A menu is its own
        // window, so TranslatePoint alone cannot reach the element it renders a copy of, and would
        // compute its viewbox from its own origin, at the wrong place by the window's whole offset.
        PresentationSource? ours = PresentationSource.FromVisual(this);
        PresentationSource? theirs = PresentationSource.FromVisual(_behind);
        // Either element not yet in a window cannot be mapped, so this waits for a later call.
        if (ours is null || theirs is null)
        {
            return;
        }

        Point origin = ReferenceEquals(ours, theirs)
            ? TranslatePoint(new Point(0, 0), _behind)
            : _behind.PointFromScreen(PointToScreen(new Point(0, 0)));

        var viewbox = new Rect(origin, new Size(ActualWidth, ActualHeight));

        // Only on change, since each of these makes the brushes copy the backdrop again.
        if (viewbox == _placed)
        {
            return;
        }

        _placed = viewbox;

        _sharp.Viewbox = viewbox;

        // Inflated rather than positioned at a fixed offset, so the strip samples further round.
        Rect wide = viewbox;
        wide.Inflate(WideReach, WideReach);
        _wideStrip.Viewbox = wide;

        // The glow is a fixed fraction of the surface, so it changes when the surface does.
        _glow.Width = Math.Max(8, ActualWidth / 4);
        _glow.Height = Math.Max(8, ActualHeight / 4);
        _glowBrush.Viewbox = new Rect(0, 0, _glow.Width, _glow.Height);

        // Inflated last, since viewbox is already stored in _placed and _sharp.
        viewbox.Inflate(BlurReach, BlurReach);
        _frosted.Viewbox = viewbox;
    }

    #endregion

    #region Attaching and noticing

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Follow();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed on load and removed on unload, so the static event does not keep an unloaded
        // glass alive.
        GlassLook.Changed += OnLookChanged;

        if (OverWindow)
        {
            // Reset on every load, so a reopened menu settles again and may log again.
            _frames = 0;
            _loggedNoGlass = false;
            CompositionTarget.Rendering += OnFrame;
        }

        OnLookChanged();
        Follow();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        GlassLook.Changed -= OnLookChanged;
        // Safe when never subscribed; removing an unadded handler does nothing.
        CompositionTarget.Rendering -= OnFrame;
    }

    #endregion

    #region Updating every frame

    /// <summary>How many frames the glass decides again, after it is loaded, before it only follows.</summary>
    private const int SettlingFrames = 30;

    /// <summary>
    /// Looks again at what the glass is over, until it has stopped changing.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        // For the first 30 frames only; after that only Follow runs, which returns early when
        // nothing moved.
        if (_frames < SettlingFrames)
        {
            _frames++;

            // Decided again each frame, since the glass being over the window is not settled at
            // the instant it opens.
            DecideOverWindow();

            // Repainted each frame while settling, since nothing tells the copy that its backdrop changed.
            _picture.InvalidateVisual();
        }

        // Still following each frame after that.
        Follow();
    }

    #endregion

    #region Behaviour

    private readonly VisualBrush _frosted = new()
    {
        Stretch = Stretch.Fill,

        // The source's own size, not one inferred from the brush's inflated viewbox.
        ViewboxUnits = BrushMappingMode.Absolute,
        Transform = new TranslateTransform(-Pad, -Pad)
    };

    private readonly VisualBrush _sharp = new()
    {
        Stretch = Stretch.Fill,
        ViewboxUnits = BrushMappingMode.Absolute,
        Transform = new TranslateTransform(-Pad, -Pad)
    };

    /// <summary>A wider copy of the surface around the glass.</summary>
    private readonly VisualBrush _wideStrip = new()
    {
        Stretch = Stretch.Fill,
        ViewboxUnits = BrushMappingMode.Absolute,
        TileMode = TileMode.None
    };

    /// <summary>How much smaller the glow's corners are than the glass.</summary>
    private const double GlowShrink = 4;

    /// <summary>How much the glow is blurred once drawn.</summary>
    private const double GlowBlur = 11;

    /// <summary>How far round the glass the wide strip samples.</summary>
    private const double WideReach = 160;

    /// <summary>
    /// The glow around the glass, a radial gradient blurred once drawn.
    /// </summary>
    private readonly Border _glow = new()
    {
        Background = new RadialGradientBrush([
            new GradientStop(Color.FromArgb(0, 255, 255, 255), .68),
            new GradientStop(Colors.White, 1)
        ])
        {
            // Relative mapping (the default), so the ring's centre and radii follow the glow's
            // size, which Follow changes with the glass.
            GradientOrigin = new Point(.5, .5)
        },
        Effect =
            new BlurEffect
            {
                KernelType = KernelType.Gaussian,
                Radius = GlowBlur
            }
    };

    /// <summary>The glow, sliced to its own size through its viewbox.</summary>
    /// <remarks>Changed on every <see cref="Follow"/>, never recreated.</remarks>
    private readonly VisualBrush _glowBrush = new()
    {
        Stretch = Stretch.Fill,
        ViewboxUnits = BrushMappingMode.Absolute,
        TileMode = TileMode.None
    };

    /// <summary>The same pixels, magnified and tinted, behind a rim magnified and lit rather than drawn over.</summary>
    private readonly Border _picture = new()
    {
        // A copy is itself, not the control that holds it.
        IsHitTestVisible = false,

        // Follows this control's rounded corner rather than being a square overlaid on it.
        Effect = new LiquidGlassEffect { Pad = 0, Radius = Pad, Distance = 0 }
    };

    /// <summary>
    /// One per surface, unlike the shared shader, since each surface has its own values.
    /// </summary>
    private readonly LiquidGlassEffect _effect = new();

    private readonly BlurEffect _blur = new();

    /// <summary>Where this last copied, so remeasuring can be told apart from actually moving.</summary>
    private Rect _placed;
    private FrameworkElement? _behind;

    /// <summary>Which resource scheme has been put over this menu for the glass behind it, so only ever one.</summary>
    private ResourceDictionary? _palette;

    /// <summary>How many frames have been decided since the glass was loaded.</summary>
    private int _frames;

    /// <summary>Whether a menu without glass has been logged already.</summary>
    private bool _loggedNoGlass;

    #endregion
}

using System.Windows;
using SharpVectors.Converters;

namespace Corkboard.Controls;

/// <summary>This application's own icons, drawn with the colour provided by the text colour of the elements using it.</summary>
public partial class GlowIcon
{
    #region Dependency properties

    /// <summary>The name of the SVG in the set chosen, without the extension.</summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(GlowIcon), new PropertyMetadata("image", OnIconChanged));

    /// <summary>
    /// Changing Weight re-resolves the icon path, since the weight is a folder in it.
    /// </summary>
    public static readonly DependencyProperty WeightProperty =
        DependencyProperty.Register(nameof(Weight), typeof(IconWeight), typeof(GlowIcon), new PropertyMetadata(IconWeight.Medium, OnIconChanged));

    /// <summary>
    /// Shares the callback, though the variant takes no part in the path.
    /// </summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(GlowIconVariant), typeof(GlowIcon), new PropertyMetadata(GlowIconVariant.Outline, OnIconChanged));

    /// <summary>The one result of <see cref="Icon"/> and <see cref="Weight"/>, for the SVG viewbox to be bound to.</summary>
    private static readonly DependencyPropertyKey IconUriPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IconUri), typeof(Uri), typeof(GlowIcon), new PropertyMetadata(null));

    public static readonly DependencyProperty IconUriProperty = IconUriPropertyKey.DependencyProperty;

    #endregion

    public IconWeight Weight
    {
        get => (IconWeight)GetValue(WeightProperty);
        set => SetValue(WeightProperty, value);
    }

    public GlowIcon()
    {
        InitializeComponent();
        // Bound in code once the named element exists, so every later IconUri change reaches the
        // viewbox.
        MaskSource.SetBinding(SvgViewbox.UriSourceProperty, new System.Windows.Data.Binding(nameof(IconUri)) { Source = this });
        // Run once here, since the callbacks only run on a change and the default would otherwise
        // never resolve.
        UpdateIconUri();
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Outline or solid.</summary>
    public GlowIconVariant Variant
    {
        get => (GlowIconVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    /// <summary>The file this resolves to, or nothing where there is no name to resolve.</summary>
    public Uri? IconUri
    {
        get => (Uri?)GetValue(IconUriProperty);
        private set => SetValue(IconUriPropertyKey, value);
    }

    private static void OnIconChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        ((GlowIcon)target).UpdateIconUri();
    }

    private void UpdateIconUri()
    {
        // An empty or null name gives no URI, so the viewbox draws nothing instead of failing to
        // load a file.
        IconUri = string.IsNullOrEmpty(Icon)
            ? null
            : new Uri($"pack://application:,,,/Tabletop;component/Assets/Icons/Tabletop/{Weight.ToString().ToLowerInvariant()}/{Icon}.svg", UriKind.Absolute);
    }
}

// Stand-in for SharpVectors' SvgViewbox (the package is not served here): a plain Viewbox that
// holds the SVG's address in UriSource and draws nothing, since the icon art is missing anyway.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    public static readonly DependencyProperty UriSourceProperty = DependencyProperty.Register(
        nameof(UriSource), typeof(Uri), typeof(SvgViewbox));

    public Uri? UriSource
    {
        get => (Uri?)GetValue(UriSourceProperty);
        set => SetValue(UriSourceProperty, value);
    }
}

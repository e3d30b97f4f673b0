/*
 * A FrameworkElement that hosts added visuals as its own visual children and draws its own content
 * on each render through whatever Paint delegate is set.
 */
using System.Windows;
using System.Windows.Media;

namespace Corkboard.Controls;

internal sealed class ConnectionLayer : FrameworkElement
{
    private readonly VisualCollection _children;

    public ConnectionLayer()
    {
        _children = new VisualCollection(this);
    }

    internal Action<DrawingContext>? Paint { get; set; }

    internal void Add(Visual visual) => _children.Add(visual);

    internal void Remove(Visual visual) => _children.Remove(visual);

    protected override int VisualChildrenCount => _children.Count;

    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>
    /// Setting Paint does not trigger a render by itself, so a new delegate takes effect on the
    /// next render pass.
    /// </summary>
    protected override void OnRender(DrawingContext context) => Paint?.Invoke(context);
}

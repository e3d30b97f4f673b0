using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace Corkboard.Dialogs;

/// <summary>
/// The post-update "what's new" panel. Read-only — its only exit is the Got it
/// button.
/// </summary>
public partial class ChangelogDialog : Window
{
    public ChangelogDialog()
    {
        InitializeComponent();
    }

    void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land inside any button, including on its inner text or border, are excluded
        // so the button still gets its click instead of the window starting a drag.
        if (e.ButtonState == MouseButtonState.Pressed && !IsButtonDescendant(e.OriginalSource as DependencyObject))
            DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, using the logical parent for content
    /// elements such as text runs; a null or detached source yields false.
    /// </summary>
    static bool IsButtonDescendant(DependencyObject? source)
    {
        for (var current = source; current != null;
             current = current is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
            if (current is System.Windows.Controls.Primitives.ButtonBase)
                return true;
        return false;
    }

    void GotIt_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

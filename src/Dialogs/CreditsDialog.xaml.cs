using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Corkboard.Dialogs;

/// <summary>
/// The About panel; it closes on its Close button or Esc.
/// </summary>
public partial class CreditsDialog : Window
{
    public CreditsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing counts as a true result, since the panel has nothing to cancel.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc dismisses the panel.
        if (e.Key == Key.Escape) { DialogResult = true; e.Handled = true; return; }
        // Other keys fall through so default window handling still applies.
        base.OnKeyDown(e);
    }
}

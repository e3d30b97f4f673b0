using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Corkboard.Dialogs;

/// <summary>
/// Collects a free-text description for a bug report. The app bundles the
/// description with its own state, then offers two ways to send it.
/// </summary>
public partial class BugReportDialog : Window
{
    /// <summary>
    /// Read live from the box, so it reflects whatever was typed even after the dialog closes;
    /// empty text is passed through as is.
    /// </summary>
    public string Description => DescriptionBox.Text;

    public BugReportDialog()
    {
        InitializeComponent();
        // The instructions are set in code rather than markup, so the wording here is what the
        // user sees.
        SendInstructions.Text =
            "Saving puts the report on your clipboard as a single .zip file " +
            "and opens the folder holding it. Beside it are two ways to send " +
            "it to " + Services.BugReportService.Address + ": one opens Gmail in your browser, the other opens your " +
            "mail app with the file already attached. Nothing leaves your " +
            "computer until you send it.";
        Loaded += (_, _) => DescriptionBox.Focus(); // type the description at once
    }

    void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Returning early keeps clicks in the description box from starting a drag, which would
        // swallow text selection.
        if (e.OriginalSource is TextBox) return; // the description box edits in place
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

using System.Windows;
using Corkboard.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// Applies the item's own typography attributes (family, weight, ink) to the live editor - kept
// exactly in step with how the renderer draws the text card outside of an edit session.
public partial class BoardItemControl
{
    void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter adds a line; Ctrl+Enter or Escape ends editing, keeping the text either way.
        if (e.Key == Key.Escape || e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            EndEditing();
        }
    }

    void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ViewModel is not { IsEditing: true } viewModel)
            return;

        // The first keystroke pushes the capture, making the whole edit one undo step.
        if (_undoPoint is { } point)
        {
            App?.ActiveBoard?.PushUndoPoint(point);
            _undoPoint = null;
        }
        // Assigned only on a difference, avoiding a change loop with the model.
        if (viewModel.NoteText != Editor.Text)
            viewModel.NoteText = Editor.Text;
        FitWhileEditing(viewModel);
    }

    void ApplyTextStyle()
    {
        if (ViewModel is not { } viewModel || !TextFit.Applies(viewModel))
            return;

        // The editor takes the same typeface the renderer draws with
        var family = TextLayout.FamilyOf(viewModel);
        Editor.FontFamily = family;
        Editor.FontSize = TextLayout.FontSizeOf(viewModel);
        var typeface = TextLayout.TypefaceFor(family, viewModel.IsBold, viewModel.IsItalic);
        Editor.FontWeight = typeface.Weight;
        Editor.FontStyle = typeface.Style;
        Editor.FontStretch = typeface.Stretch;
        // Its alignment too ("Left", "Center" and "Right" are TextAlignment's own names).
        Editor.TextAlignment = Enum.TryParse(viewModel.TextAlign, out TextAlignment align) ? align : TextAlignment.Left;
        // The item's own colour, else the theme's ink for its kind
        var fallback = (Brush)FindResource(viewModel.Type == BoardItemType.Text ? "TextPrimaryBrush" : "NoteTextBrush");
        var fg = TextLayout.InkFor(viewModel.TextColorHex) ?? fallback;
        Editor.Foreground = fg;
        Editor.CaretBrush = fg;
        Editor.TextDecorations = viewModel.IsUnderline ? TextDecorations.Underline : null;
    }
}

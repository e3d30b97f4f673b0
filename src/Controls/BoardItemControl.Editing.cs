using System;
using System.Windows;
using Corkboard.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// Text editing: the in-place editor a note/text opens (BeginEditing, which sizes and focuses it),
// reading the caret out of a click (CaretIndexUnderPointer), and taking the field back down again
// (FinishEditing) - including the keep-or-remove decision for a text item emptied while editing.
public partial class BoardItemControl
{
    // The editor sits exactly where the renderer draws the text - padding, size, wrapping and
    // alignment all track the current box, so typing happens in place rather than in a dialog
    void LayoutEditor(BoardItemViewModel viewModel)
    {
        var textArea = TextLayout.TextArea(viewModel.Type, new Rect(0, 0, viewModel.Width, viewModel.Height));
        // Width +4 balances the −2 offset on both sides of the TextBox.
        Canvas.SetLeft(Editor, textArea.X - 2);   // −2: TextBox content sits 2px right of its layout bounds
        Canvas.SetTop(Editor, textArea.Y);
        Editor.Width = textArea.Width + 4;
        // An auto-width text grows on one line, so the editor must not wrap it.
        Editor.TextWrapping = viewModel is { Type: BoardItemType.Text, TextAutoWidth: true }
            ? TextWrapping.NoWrap
            : TextWrapping.Wrap;
    }

    // Floor of a note's height while editing - the declared box the editor starts in
    double _editFloor;

    void FitWhileEditing(BoardItemViewModel viewModel)
    {
        if (viewModel.Type == BoardItemType.Note)
        {
            // The note never shrinks below the height it had when editing began; other notes have
            // a floor of 0.
            viewModel.Height = Math.Max(_editFloor, TextFit.HeightFor(viewModel, viewModel.Width));
        }
        else
        {
            TextFit.Fit(viewModel);
        }
        LayoutEditor(viewModel);
        _canvas?.UpdateTextToolbarPosition();
    }

    // Captured when editing starts and pushed on the first keystroke, so an edit is one undo step
    object? _undoPoint;

    void BeginEditing()
    {
        if (ViewModel is not { IsEditing: false } viewModel || !TextFit.Applies(viewModel))
            return;

        // An empty card just placed already has its undo step, the one that takes it away again;
        // typing into it joins that step
        var board = App?.ActiveBoard;
        _undoPoint = viewModel.NoteText.Length > 0 || board?.AddedSinceLastUndoPoint(viewModel) == false
            ? board?.CaptureUndoPoint() : null;
        // A note taller than its text keeps its declared height while editing
        _editFloor = viewModel.Type == BoardItemType.Note && !TextFit.Hugs(viewModel) ? viewModel.Height : 0;
        // The editor opens on the card's words; set before IsEditing, so TextChanged leaves them be.
        Editor.Text = viewModel.NoteText;
        viewModel.IsEditing = true;
        ApplyTextStyle();
        FitWhileEditing(viewModel);
        EditorLayer.Visibility = Visibility.Visible;

        // Deferred so the editor is laid out before focus and the caret land
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () =>
            {
                // Editing may have ended before this queued work runs, and then focus must not be
                // taken.
                if (!viewModel.IsEditing)
                    return;              // the click already moved on
                Keyboard.Focus(Editor);
                // With no usable hit the caret goes to the end.
                Editor.CaretIndex = CaretIndexUnderPointer() ?? Editor.Text.Length;
            });
    }

    // The caret position under the pointer, rounded to the nearer side of the character
    int? CaretIndexUnderPointer()
    {
        if (Editor.Text.Length == 0)
            return null;   // an empty field puts the caret at the end anyway
        // Only over the field's own area - beside or beyond it the measured index lands on the
        // nearest character and throws the caret off to that character's side
        var point = Mouse.GetPosition(Editor);
        if (point.X < 0 || point.Y < 0 || point.X > Editor.ActualWidth || point.Y > Editor.ActualHeight)
            return null;
        var index = Editor.GetCharacterIndexFromPoint(point, snapToText: true);
        if (index < 0)
            return null;
        var start = Editor.GetRectFromCharacterIndex(index);
        var end = Editor.GetRectFromCharacterIndex(index, trailingEdge: true);
        // Rounds to the nearer side, as in the click handler on the editor layer.
        if (point.X > (start.X + end.X) / 2)
            index++;
        return Math.Min(index, Editor.Text.Length);
    }

    // Shared by losing focus and the keys that end editing
    void EndEditing()
    {
        if (ViewModel is not { IsEditing: true } endViewModel)
            return;
        FinishEditing(endViewModel);
        _canvas?.Focus();
        _canvas?.UpdateTextToolbarPosition();
    }

    // Closes the editor; a text item left empty is removed, anything else grows its group to fit
    void FinishEditing(BoardItemViewModel viewModel)
    {
        // IsEditing is cleared first so the LostFocus this may trigger finds nothing to end.
        viewModel.IsEditing = false;
        EditorLayer.Visibility = Visibility.Collapsed;
        // An edit that never typed drops its capture; nothing is pushed.
        _undoPoint = null;

        // Trailing blank lines belong to no one's text
        var trimmed = viewModel.NoteText.TrimEnd();
        // Assigned only when trimming changed it, avoiding a needless change notification.
        if (trimmed.Length != viewModel.NoteText.Length)
            viewModel.NoteText = trimmed;

        // Only Text items are removed when empty; an empty note stays.
        if (viewModel.Type == BoardItemType.Text && trimmed.Length == 0)
        {
            // Deferred: the editor's own LostFocus pass is still on the stack when this runs,
            // and removing the item in the middle of it touches the editor layer mid-update
            var board = App?.ActiveBoard;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                () => board?.Items.Remove(viewModel));
            return;
        }

        // A note keeps at least its declared height; other text fits its words
        if (viewModel.Type == BoardItemType.Note)
            viewModel.Height = Math.Max(_editFloor, TextFit.HeightFor(viewModel, viewModel.Width));
        else
            TextFit.Fit(viewModel);

        if (App?.ActiveBoard is { } activeBoard)
            GroupFit.Grow(activeBoard, [viewModel]);
    }
}

using System.Windows;
using Corkboard.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// A group's title: its layout on the frame, its rename field, and keeping or discarding the rename.
public partial class BoardItemControl
{
    // Places the group's title on its frame, hiding it where it doesn't show at this zoom
    void LayoutTitle(BoardItemViewModel viewModel)
    {
        var zoom = _canvas?.Zoom ?? 1;
        // Hidden at this zoom unless a rename is open, which must stay visible.
        if (!GroupTitle.Shows(viewModel, zoom))
        {
            // A rename in progress keeps its field up
            if (!(viewModel.IsEditing && GroupTitle.Applies(viewModel)))
                TitleLayer.Visibility = Visibility.Collapsed;
            return;
        }

        TitleLayer.Visibility = Visibility.Visible;
        var title = GroupTitle.ScreenRect(viewModel, zoom);
        TitlePlaceholder.Visibility = title.IsEmpty && !viewModel.IsEditing ? Visibility.Visible : Visibility.Collapsed;
        // The box sits over the drawn title, above the frame, so a click there renames it; Width
        // and Height only cap it while it isn't the thing being edited
        Canvas.SetTop(TitleBox, title.IsEmpty ? 0 : title.Y);
        TitleBox.Width = viewModel.IsEditing || title.IsEmpty ? double.NaN : title.Right + 2;
        TitleBox.Height = viewModel.IsEditing || title.IsEmpty ? double.NaN : title.Height;
    }

    // The title when the rename opened: Escape puts it back
    string _titleBefore = "";

    void BeginTitleEdit()
    {
        // A second begin while editing is ignored, so _titleBefore is not overwritten mid-rename.
        if (ViewModel is not { } viewModel || !GroupTitle.Applies(viewModel) || viewModel.IsEditing)
            return;
        _titleBefore = GroupTitle.Of(viewModel);
        TitleEditor.Text = _titleBefore;
        // The ink depends on the group colour, falling back to the theme's primary text brush.
        TitleEditor.Foreground = TitleEditor.CaretBrush =
            GroupTitle.Ink(viewModel.GroupColorHex, (Brush)FindResource("TextPrimaryBrush"));
        viewModel.IsEditing = true;
        TitleEditor.Visibility = Visibility.Visible;
        TitleLayer.Visibility = Visibility.Visible;
        LayoutTitle(viewModel);
        // Deferred so the field has been laid out before focus lands
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () =>
            {
                if (!viewModel.IsEditing)
                    return;
                Keyboard.Focus(TitleEditor);
                // Selecting all lets typing replace the whole title.
                TitleEditor.SelectAll();
            });
    }

    void EndTitleEdit(bool keep)
    {
        if (ViewModel is not { IsEditing: true } viewModel || !GroupTitle.Applies(viewModel))
            return;
        FinishTitleEdit(viewModel, keep);
        _canvas?.Focus();
    }

    // Shared by Escape (keep = false), Enter, losing focus and unloading mid-rename
    void FinishTitleEdit(BoardItemViewModel viewModel, bool keep)
    {
        // Cancel commits the old title, which then matches and leaves no undo step.
        var committed = keep ? GroupTitle.Clean(TitleEditor.Text) : _titleBefore;
        viewModel.IsEditing = false;
        TitleEditor.Visibility = Visibility.Collapsed;
        // An unchanged title pushes no undo snapshot.
        if (committed != _titleBefore)
        {
            // The snapshot is pushed before the text changes so undo restores the old title.
            App?.PushUndoSnapshot();
            viewModel.NoteText = committed;
        }
        LayoutTitle(viewModel);   // also restores plain display when zoomed out, via Shows()
    }

    void TitleBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not { IsEditing: false } || App?.MediaLocked == true)
            return;
        e.Handled = true;
        BeginTitleEdit();
    }

    void TitleEditor_LostFocus(object sender, RoutedEventArgs e) => EndTitleEdit(keep: true);

    void TitleEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape))
            return;
        e.Handled = true;
        EndTitleEdit(keep: e.Key == Key.Enter);
    }

    void RenameGroupMenuItem_Click(object sender, RoutedEventArgs e) => BeginTitleEdit();
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// Runs the XAML-generated setup that creates the named elements, such as LogoMark, the
    /// handlers reference.
    /// </summary>
    public Sidebar()
    {
        InitializeComponent();
    }

    // Clicking the logo plays its animation, unless it is already playing.
    private void LogoMark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Keeps the click from bubbling up to the elements beneath.
        e.Handled = true;
        if (!LogoMark.IsPlaying)
            LogoMark.Play(false, false);
    }

    // A chosen row becomes the open board. A row that goes away leaves the list with no choice,
    // which must not close the board: CloseBoardAsync picks the next one itself.
    private void Boards_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is AppViewModel app && (sender as ListBox)?.SelectedItem is BoardViewModel board)
            app.ActiveBoard = board;
    }

    // A new board is named straight away.
    private void NewBoard_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AppViewModel app) return;
        app.NewBoardCommand.Execute(null);
        if (app.ActiveBoard is { } board) BeginRename(board);
    }

    // Closing asks first when the board has unsaved changes.
    private async void CloseBoard_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AppViewModel app && (sender as FrameworkElement)?.DataContext is BoardViewModel board)
            await app.CloseBoardAsync(board);
    }

    // Double-clicking a board's name starts an inline rename.
    private void BoardNameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        // Only a row bound to a BoardViewModel can be renamed; anything else leaves the click
        // unhandled.
        if ((sender as FrameworkElement)?.DataContext is not BoardViewModel board) return;
        e.Handled = true;
        BeginRename(board);
    }

    public void BeginRename(BoardViewModel board)
    {
        board.IsEditingName = true;
        // The row has to swap in NameTextBox before the TextBox can take keyboard focus - its
        // contents are then highlighted so typing replaces them outright.
        Dispatcher.BeginInvoke(new Action(() => FocusNameBox(this, board)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private static bool FocusNameBox(DependencyObject parent, BoardViewModel board)
    {
        // Every row holds a TextBox named NameTextBox, so the board's DataContext picks out the
        // one being renamed.
        if (parent is TextBox { Name: "NameTextBox" } textBox && textBox.DataContext == board)
        {
            textBox.Focus();
            textBox.SelectAll();

            return true;
        }

        // Depth-first walk over the visual tree, stopping at the first match; if the row has no
        // generated visuals, nothing gets focus.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FocusNameBox(VisualTreeHelper.GetChild(parent, i), board)) return true;

        return false;
    }

    // Losing focus keeps whatever was typed and just closes the editor, rather than
    // silently discarding it.
    private void NameTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BoardViewModel board) return;
        if (sender is TextBox textBox)
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        board.IsEditingName = false;
    }

    // Enter and Escape both close the editor, syncing the box with its binding first.
    private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Escape or Key.Enter)) return;

        if ((sender as FrameworkElement)?.DataContext is BoardViewModel board)
        {
            if (sender is TextBox textBox)
            {
                var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                // The binding updates on every keystroke, so the source already holds the typed
                // text when Enter or Escape arrives.
                if (e.Key == Key.Enter)
                    binding?.UpdateTarget();
                else
                    binding?.UpdateSource();
            }

            board.IsEditingName = false;
        }

        // Marked handled even when the row has no board, so the key goes no further.
        e.Handled = true;
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Corkboard.Media;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class BoardItemControl : UserControl
{
    /// <summary>
    /// Set on Loaded from the nearest BoardCanvas ancestor; null until then, so every use is
    /// null-checked.
    /// </summary>
    BoardCanvas? _canvas;
    /// <summary>
    /// The item whose PropertyChanged is subscribed; kept separately so Unloaded unsubscribes the
    /// same instance even if DataContext has changed.
    /// </summary>
    BoardItemViewModel? _watchedItem;
    AppViewModel? _watchedApp;

    // A thumb shorter than this has no room for the side handles to clear the corners
    const double SideHandleNeedsHeight = 34;

    /// <summary>
    /// Width over height at the start of a resize, used when the corner drag keeps the aspect;
    /// stays at its last value for a zero-height item.
    /// </summary>
    double _aspectRatio = 1.0;
    AxisLock _axisLock = new();

    public BoardItemControl()
    {
        InitializeComponent();
        // The chrome - frame, handles, caption - keeps its on-screen size at any zoom
        ChromeScale.AttachTo(HandleTl, HandleTr, HandleBl, HandleBr, HandleW, HandleE, TitleLayer);
    }

    BoardItemViewModel? ViewModel => DataContext as BoardItemViewModel;
    AppViewModel? App => _canvas?.DataContext as AppViewModel;

    void Editor_LostFocus(object sender, RoutedEventArgs e) => EndEditing();

    // A click on the editor layer while editing puts the caret beside the nearest character
    void EditorLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not { IsEditing: true })
            return;

        e.Handled = true;
        Keyboard.Focus(Editor);
        var point = e.GetPosition(Editor);
        // An empty field has no characters to measure, so the caret goes to 0 without a hit test.
        var index = Editor.Text.Length == 0
                        ? 0
                        : Editor.GetCharacterIndexFromPoint(point, snapToText: true);
        // A point outside the text gives a negative index; the caret then goes to the end.
        if (index < 0)
        {
            Editor.CaretIndex = Editor.Text.Length;
            return;
        }
        if (index < Editor.Text.Length)
        {
            var left = Editor.GetRectFromCharacterIndex(index);
            var right = Editor.GetRectFromCharacterIndex(index, trailingEdge: true);
            // Past the middle of the character the caret goes after it, e.g. left 10 and right 18
            // put the split at 14.
            if (point.X > (left.X + right.X) / 2)
                index++;
        }
        // The step past the last character can reach Text.Length, never beyond it.
        Editor.CaretIndex = Math.Min(index, Editor.Text.Length);
    }
}

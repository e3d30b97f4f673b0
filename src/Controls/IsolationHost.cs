using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Corkboard.Controls;

/// <summary>
/// Carries the board canvas into an <see cref="IsolationWindow"/> while the board is isolating,
/// so the focused items float over everything else where they stood, and puts it back after.
/// The main window hands on the canvas's <see cref="BoardCanvas.FocusStarting"/> and
/// <see cref="BoardCanvas.IsolationChanged"/> to <see cref="Starting"/> and <see cref="Changed"/>,
/// and may give the keys the isolation window leaves unhandled to the main window's shortcuts.
/// </summary>
internal sealed class IsolationHost(Window main, BoardCanvas canvas, Func<KeyEventArgs, bool>? shortcut = null)
{
    private IsolationWindow? _window;
    private Rect _start;
    private (int Left, int Top, int Right, int Bottom) _startOnScreen;

    /// <summary>Notes where the focused items stand, while the canvas still shows them in place.</summary>
    internal void Starting()
    {
        _start = canvas.IsolationStartRect;
        // PointToScreen gives device pixels, which is what the window is placed in.
        Point topLeft = canvas.PointToScreen(_start.TopLeft), bottomRight = canvas.PointToScreen(_start.BottomRight);
        _startOnScreen = ((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
            (int)Math.Round(bottomRight.X), (int)Math.Round(bottomRight.Y));
    }

    internal void Changed(bool isolating)
    {
        if (isolating && _window is null && _start.Width > 0 && _start.Height > 0)
        {
            // The canvas reads the app from its inherited DataContext, which the new window passes on.
            _window = new IsolationWindow(canvas) { DataContext = canvas.DataContext, WindowShortcut = shortcut };
            _window.ZoomRequested += Zoom;
            // Closed by its own keys (Alt+F4) the window would take the canvas with it: the focus is
            // left instead, which brings the canvas back and closes the window after this Closing.
            _window.Closing += (_, e) =>
            {
                if (_window is null || !main.IsVisible) return;
                e.Cancel = true;
                main.Dispatcher.InvokeAsync(canvas.LeaveFocus);
            };
            // The canvas leaves its place in the main window's grid, and goes back to it after.
            _home = (Panel)canvas.Parent;
            _homeIndex = _home.Children.IndexOf(canvas);
            _home.Children.Remove(canvas);
            _window.TakeBoard();
            var (left, top, right, bottom) = _startOnScreen;
            _window.ShowAt(left, top, right, bottom);
            // The canvas now starts where the items did, so they fill it from its corner at the
            // zoom they had, which the wheel then steps from; leaving the focus restores the view.
            canvas.PlaceIsolated(new Rect(_start.Size));
            canvas.Focus();
        }
        else if (!isolating && _window is { } window)
        {
            _window = null;
            window.GiveBoardBack();
            _home!.Children.Insert(Math.Min(_homeIndex, _home.Children.Count), canvas);
            window.Close();
            main.Activate();
            canvas.Focus();
        }
    }

    private Panel? _home;
    private int _homeIndex;

    /// <summary>The wheel over the window steps the items' zoom, and the window takes their new
    /// size from its top left corner, which the items keep.</summary>
    private void Zoom(int delta)
    {
        if (_window is not { } window) return;
        canvas.ZoomIsolated(delta);
        Rect items = canvas.FocusedRect;
        DpiScale dpi = VisualTreeHelper.GetDpi(canvas);
        window.Resize((int)Math.Round(items.Right * dpi.DpiScaleX), (int)Math.Round(items.Bottom * dpi.DpiScaleY));
    }
}

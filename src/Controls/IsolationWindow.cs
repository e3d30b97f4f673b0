/*
 * Provides a chromeless, topmost, non-activating window that can host the shared board canvas,
 * show a still picture over it, and be moved or sized in screen coordinates. When its handle is
 * created, it turns off DWM transitions, optionally starts cloaked, changes its native styles to a
 * popup tool window, and subclasses its window procedure. The replacement procedure raises the
 * maximum track size and, while a drag is in progress, rejects any move that differs from the
 * rectangle the drag last reported. Mouse presses start a drag, and MoveEnded fires only when the
 * bounds changed. The wheel either asks for zoom or, with Ctrl held, changes opacity. Arrow keys
 * nudge the window and always raise MoveEnded.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Corkboard.Controls;

/// <summary>
/// Borderless, topmost tool window that can host the board canvas and show a still picture.
/// </summary>
internal sealed class IsolationWindow : Window
{
    private readonly BoardCanvas _canvas;
    private readonly Grid _root;
    private readonly Image _still;

    /// <summary>
    /// The still image is added to the root now, while the canvas is only added by TakeBoard.
    /// </summary>
    internal IsolationWindow(BoardCanvas canvas)
    {
        _root = new Grid();
        _still = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _canvas = canvas;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "Tabletop";
        _root.Children.Add(_still);
        Content = _root;

        PreviewMouseLeftButtonDown += Pressed;
        PreviewMouseWheel += Wheel;
        PreviewKeyDown += NudgeWithArrows;
        KeyDown += (_, e) =>
        {
            // The shortcut callback only sees keys that the content left unhandled.
            if (!e.Handled && (WindowShortcut?.Invoke(e) ?? false))
                e.Handled = true;
        };
        SourceInitialized += (_, _) =>
        {
            int on = 1;
            // Turns DWM transitions off before any cloaking or showing, so the window appears and
            // disappears without animation.
            DwmSetWindowAttribute(Handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref on, sizeof(int));
            if (StartsCloaked) SetCloaked(true);

            int style = GetWindowLong(Handle, GWL_STYLE);
            // Sets the popup style and removes the caption, system menu and sizing frame.
            // SWP_FRAMECHANGED in the following SetWindowPos call makes the frame change take
            // effect.
            SetWindowLong(Handle, GWL_STYLE, (style | WS_POPUP) & ~(WS_SYSMENU | WS_CAPTION | WS_THICKFRAME));
            SetWindowLong(Handle, GWL_EXSTYLE, GetWindowLong(Handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            // The delegate is kept in a field so the garbage collector cannot free it while native
            // code still calls it through the function pointer.
            _wrappedProc = WrappedProc;
            _wpfProc = SetWindowLongPtr(Handle, GWLP_WNDPROC,
                Marshal.GetFunctionPointerForDelegate(_wrappedProc));
        };
    }

    private const int WM_MOVING = 0x0216;
    private const int WM_WINDOWPOSCHANGING = 0x0046;
    /// <summary>
    /// These are byte offsets into the structure that lParam points to: x is read at WindowPosX, y
    /// four bytes later, and the flags at WindowPosFlags.
    /// </summary>
    private const int WindowPosX = 16;
    private const int WindowPosFlags = 32;
    private const uint SWP_FRAMECHANGED = 0x0020;

    /// <summary>Whether the window is cloaked as soon as its handle exists.</summary>
    internal bool StartsCloaked { get; init; }

    /// <summary>Handles a key the window's content left unhandled; returns true when it was consumed.</summary>
    internal Func<KeyEventArgs, bool>? WindowShortcut { get; init; }

    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProc(IntPtr previous, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    private const int DWMWA_CLOAK = 13;
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int GWLP_WNDPROC = -4;
    private const int WM_NCDESTROY = 0x0082;

    private WndProc? _wrappedProc;
    private IntPtr _wpfProc;
    /// <summary>
    /// _carrying is true only while DragMove runs in Pressed, and _carriedTo holds the last
    /// rectangle that WM_MOVING reported during that drag.
    /// </summary>
    private bool _carrying;
    private RECT? _carriedTo;
    internal event Action? MoveEnded;
    internal event Action<int>? ZoomRequested;

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct MINMAXINFO
    {
        public POINT Reserved;
        public POINT MaxSize;
        public POINT MaxPosition;
        public POINT MinTrackSize;
        public POINT MaxTrackSize;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    private IntPtr Handle => new WindowInteropHelper(this).Handle;

    internal void SetCloaked(bool cloaked)
    {
        int flag = cloaked ? 1 : 0;
        DwmSetWindowAttribute(Handle, DWMWA_CLOAK, ref flag, sizeof(int));
        // Showing the window again also puts it back at the top of the topmost z-order, without
        // moving, sizing or activating it.
        if (!cloaked) SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Shows the window at a 1x1 size at the origin first, so that a handle exists, and then places
    /// it with exact screen coordinates.
    /// </summary>
    internal void ShowAt(int left, int top, int right, int bottom)
    {
        Left = 0;
        Top = 0;
        Width = 1;
        Height = 1;
        Show();
        Place(left, top, right, bottom);
    }

    internal void Place(int left, int top, int right, int bottom)
    {
        // Width and height are clamped to at least 1, so a rectangle with right equal to left
        // still gives a 1-pixel-wide window.
        SetWindowPos(Handle, IntPtr.Zero, left, top, Math.Max(1, right - left), Math.Max(1, bottom - top),
            SWP_NOZORDER | SWP_NOACTIVATE);
        UpdateLayout();
    }

    internal void Resize(int width, int height)
    {
        SetWindowPos(Handle, IntPtr.Zero, 0, 0, Math.Max(1, width), Math.Max(1, height),
            SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
        UpdateLayout();
    }

    /// <summary>
    /// Reads the current native window rectangle in screen coordinates.
    /// </summary>
    internal (int Left, int Top, int Right, int Bottom) Bounds
    {
        get
        {
            GetWindowRect(Handle, out RECT r);
            return (r.Left, r.Top, r.Right, r.Bottom);
        }
    }

    internal void TakeBoard()
    {
        // Inserting the canvas at index 0 puts it behind the still image, because later Grid
        // children draw on top.
        _root.Children.Insert(0, _canvas);
    }

    internal void GiveBoardBack()
    {
        _root.Children.Remove(_canvas);
    }

    internal Panel Root => _root;

    internal void ShowStill(ImageSource picture, Point screenTopLeft, Size size)
    {
        // The screen point is converted to window-local coordinates, and the image's margin then
        // offsets it from the top-left corner.
        Point local = PointFromScreen(screenTopLeft);
        _still.Source = picture;
        _still.Width = size.Width;
        _still.Height = size.Height;
        _still.Margin = new Thickness(local.X, local.Y, 0, 0);
        _still.Visibility = Visibility.Visible;
    }

    internal void DropStill()
    {
        _still.Source = null;
        _still.Visibility = Visibility.Collapsed;
    }

    private IntPtr WrappedProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            MINMAXINFO info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // Raises the maximum tracking size to 32000 by 32000, so the system does not limit how
            // large the window can be made.
            info.MaxTrackSize = new POINT { X = 32000, Y = 32000 };
            Marshal.StructureToPtr(info, lParam, false);
        }
        if (msg == WM_MOVING && _carrying)
            _carriedTo = Marshal.PtrToStructure<RECT>(lParam);
        if (msg == WM_WINDOWPOSCHANGING && _carrying && _carriedTo.HasValue)
        {
            RECT wanted = _carriedTo.Value;
            uint flags = (uint)Marshal.ReadInt32(lParam, WindowPosFlags);
            int x = Marshal.ReadInt32(lParam, WindowPosX), y = Marshal.ReadInt32(lParam, WindowPosX + 4);
            // While a drag is in progress, a position change that differs from the rectangle
            // recorded from WM_MOVING gets SWP_NOMOVE added, so only that recorded position is
            // applied.
            if ((flags & SWP_NOMOVE) == 0 && (x != wanted.Left || y != wanted.Top))
                Marshal.WriteInt32(lParam, WindowPosFlags, (int)(flags | SWP_NOMOVE));
        }
        IntPtr previous = _wpfProc;
        // On WM_NCDESTROY the original procedure is put back before the message is forwarded to
        // it, so the window is no longer subclassed when it is destroyed.
        if (msg == WM_NCDESTROY) SetWindowLongPtr(hwnd, GWLP_WNDPROC, previous);
        return CallWindowProc(previous, hwnd, msg, wParam, lParam);
    }

    private void Pressed(object? sender, MouseButtonEventArgs e)
    {
        // Presses on the canvas's media controls are not handled here, so those controls receive
        // the click.
        if (_canvas.IsOnMediaControls(e.OriginalSource))
        {
            return;
        }
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            _canvas.LeaveFocus();
            return;
        }

        _canvas.Focus();
        (int L, int T, int R, int B) beforeDrag = Bounds;
        _carrying = true;
        _carriedTo = null;
        // DragMove blocks until the mouse button is released. The finally block clears _carrying
        // even if DragMove throws.
        try { DragMove(); }
        finally { _carrying = false; }
        (int L, int T, int R, int B) afterDrag = Bounds;
        // Comparing the bounds before and after the drag means a plain click that did not move the
        // window raises no MoveEnded.
        if (beforeDrag != afterDrag) MoveEnded?.Invoke();
    }

    private void Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            ZoomRequested?.Invoke(e.Delta);
            return;
        }
        e.Handled = true;
        // Each wheel notch changes opacity by 0.1, clamped to the range 0.2 to 1.0. For example,
        // 0.25 scrolled down gives 0.15, which is clamped to 0.2.
        Opacity = Math.Clamp(Opacity + Math.Sign(e.Delta) * 0.1, 0.2, 1.0);
    }

    private void NudgeWithArrows(object sender, KeyEventArgs e)
    {
        // Arrow keys are left alone while a TextBox has focus, and when any modifier other than
        // Shift alone is held.
        if (Keyboard.FocusedElement is TextBox) return;
        var mods = Keyboard.Modifiers;
        if (mods != ModifierKeys.None && mods != ModifierKeys.Shift) return;
        int step = Keyboard.Modifiers == ModifierKeys.Shift ? 10 : 1;
        Vector? nudge = e.Key switch
        {
            Key.Left => new Vector(-step, 0),
            Key.Right => new Vector(step, 0),
            Key.Up => new Vector(0, -step),
            Key.Down => new Vector(0, step),
            _ => null,
        };
        if (nudge is null) return;
        e.Handled = true;
        // The step is in device-independent units and is scaled to pixels. For example, Shift+Left
        // at a DPI scale of 1.5 moves the window -10 * 1.5 = -15 pixels.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        GetWindowRect(Handle, out RECT r);
        SetWindowPos(Handle, IntPtr.Zero, r.Left + (int)Math.Round(nudge.Value.X * dpi), r.Top + (int)Math.Round(nudge.Value.Y * dpi),
0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        MoveEnded?.Invoke();
    }
}

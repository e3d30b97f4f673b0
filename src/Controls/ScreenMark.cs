using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Corkboard.Controls;

/// <summary>
/// A pixel a visual test can find: a 3×3 magenta square drawn where the pointer was, whose arrival
/// on the composed desktop is read back with GDI, so a test knows the window was actually on the
/// screen and not just rendered.
///
/// <para>It has to be SHOWN on the window's own surface - a hidden window has nothing there and
/// reads black.</para>
/// </summary>
internal sealed class ScreenMark
{
    private static readonly Color Colour = Color.FromRgb(255, 0, 255);

    private readonly Panel _host;
    private readonly Rectangle _dot;
    private readonly (int x, int y) _at; // physical screen pixel

    internal ScreenMark(Panel host, Point where)
    {
        _host = host;
        var dpi = VisualTreeHelper.GetDpi(host);
        _dot = new Rectangle
        {
            Width = 3 / dpi.DpiScaleX,
            Height = 3 / dpi.DpiScaleY,
            Fill = new SolidColorBrush(Colour),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(
                Math.Round(where.X * dpi.DpiScaleX) / dpi.DpiScaleX,
                Math.Round(where.Y * dpi.DpiScaleY) / dpi.DpiScaleY, 0, 0),
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        // The spans and ZIndex keep the mark above everything if the host is a Grid with rows and
        // columns.
        System.Windows.Controls.Grid.SetColumnSpan(_dot, 99);
        System.Windows.Controls.Grid.SetRowSpan(_dot, 99);
        Panel.SetZIndex(_dot, int.MaxValue);
        host.Children.Add(_dot);
        // Layout must run before PointToScreen, or the square has no position yet.
        host.UpdateLayout();
        // The pixel is probed at the mark's own CENTRE (1.5 px in).
        var centre = _dot.PointToScreen(new Point(1.5 / dpi.DpiScaleX, 1.5 / dpi.DpiScaleY));
        // The physical pixel the square's centre sits on.
        _at = ((int)Math.Floor(centre.X), (int)Math.Floor(centre.Y));
    }

    /// <summary>
    /// Call <paramref name="then"/> once magenta has appeared beneath the point, or once
    /// <paramref name="mostMilliseconds"/> have passed. The check runs on its own thread so nothing
    /// of ours - a render, a layout pass - is the thing the reading is taken with.
    /// </summary>
    internal void WhenSeen(int mostMilliseconds, Action then)
    {
        var dispatcher = _host.Dispatcher;
        var at = _at;
        new Thread(() =>
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (!IsColour(Read(at.x, at.y)) && timer.ElapsedMilliseconds < mostMilliseconds) System.Threading.Thread.Sleep(8);
            // The mark is removed on the UI thread before the callback, at Send priority, so it
            // runs ahead of other queued work.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => { _host.Children.Remove(_dot); then(); }));
        }) { IsBackground = true, Name = "ScreenMark" }.Start();
    }

    // Within 24 on each channel, so a colour slightly changed on its way to the screen still counts.
    private static bool IsColour(Color c) => Math.Abs(c.R - Colour.R) < 24 && Math.Abs(c.G - Colour.G) < 24 && Math.Abs(c.B - Colour.B) < 24;

    private static Color Read(int x, int y)
    {
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, 1, 1);
        var old = SelectObject(memory, bitmap);
        try
        {
            // CAPTUREBLT also copies layered windows, so a layered window shows up in the reading.
            BitBlt(memory, 0, 0, 1, 1, screen, x, y, SRCCOPY | CAPTUREBLT);
            var colour = GetPixel(memory, 0, 0);
            // GetPixel returns 0x00BBGGRR, so red is the low byte.
            return Color.FromRgb((byte)(colour & 0xFF), (byte)((colour >> 8) & 0xFF), (byte)((colour >> 16) & 0xFF));
        }
        finally
        {
            // The old bitmap goes back into the memory DC before the bitmap and DC are deleted.
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern uint GetPixel(IntPtr dc, int x, int y);
}

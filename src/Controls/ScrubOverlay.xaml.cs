using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// A DIM scrim with a draggable track line across the bottom —
/// the scrubbing countenance.
/// </summary>
public partial class ScrubOverlay : UserControl
{
    // The scrim's fade, each way.
    private const double FadeMs = 110;
    private MediaCanvasPanel? _panel;
    private BoardItemViewModel? _item;
    private bool _scrubbing;

    public ScrubOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Attach the overlay to a specific MediaCanvasPanel + item so
    /// the seek target / progress reading has somewhere to land.
    /// </summary>
    public void Attach(MediaCanvasPanel panel, BoardItemViewModel item)
    {
        _panel = panel;
        _item = item;
        Refresh();
    }

    /// <summary>
    /// Refresh the track line from the panel's current progress
    /// reading. No-op when not attached or mid-scrub (the user's
    /// pointer position is the source of truth during drag).
    /// </summary>
    public void Refresh()
    {
        if (_panel is null || _item is null || _scrubbing) return;
        var progress = _panel.GetProgress(_item).Item1;
        // ActualWidth times progress, so a progress of 0.25 on a 400 px overlay fills 100 px. A
        // negative result is held at 0.
        TrackFill.Width = Math.Max(0, ActualWidth * progress);
    }

    public void Show()
    {
        // A second Show while already fully visible does not restart the fade.
        if (Visibility == Visibility.Visible && Root.Opacity >= 1) return;
        Visibility = Visibility.Visible;
        // The fade starts from the current opacity, so showing partway through a hide reverses
        // smoothly.
        Root.BeginAnimation(OpacityProperty, new DoubleAnimation(Root.Opacity, 1, TimeSpan.FromMilliseconds(FadeMs)));
    }

    public void Hide()
    {
        if (Visibility != Visibility.Visible) return;
        var fade = new DoubleAnimation(Root.Opacity, 0, TimeSpan.FromMilliseconds(FadeMs));
        // Collapsing after the fade ends means a hidden scrim no longer catches clicks.
        fade.Completed += (_, _) => Visibility = Visibility.Collapsed;
        Root.BeginAnimation(OpacityProperty, fade);
    }

    private void ScrubTo(double x)
    {
        if (_panel is null || _item is null || ActualWidth <= 0) return;
        // The pointer is clamped to the track, so dragging past either edge seeks to 0 or 1.
        var fraction = Math.Clamp(x / ActualWidth, 0, 1);
        TrackFill.Width = ActualWidth * fraction;
        _panel.SeekTo(_item, fraction);
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _scrubbing = true;
        // Capturing the mouse keeps MouseMove and MouseUp coming while the drag leaves the
        // overlay, so _scrubbing is always cleared.
        CaptureMouse();
        ScrubTo(e.GetPosition(this).X);
        e.Handled = true;
    }

    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_scrubbing) return;
        ScrubTo(e.GetPosition(this).X);
        e.Handled = true;
    }

    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        ReleaseMouseCapture();
        e.Handled = true;
    }
}

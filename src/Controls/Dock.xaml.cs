using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

public partial class Dock : UserControl
{
    private FrameworkElement? _blurSource;
    private DispatcherTimer? _hideTimer;
    private DispatcherTimer? _feedbackTimer;
    private ResourceDictionary? _palette;
    private bool _compact;
    private bool _isHidden;
    private bool _suppressedForItemFocus;
    private DateTime _followUntil;
    private bool _following;
    private AppViewModel? App => DataContext as AppViewModel;

    // Per-button Visibility bindings we've replaced with a constant while in compact mode,
    // so we can put them back exactly when flipping out.
    private readonly Dictionary<UIElement, BindingBase> _compactBindings = new();

    public Dock()
    {
        InitializeComponent();

        GlassLook.Changed += ApplyBackdrop;
        // Keep the frosted surface a consistent distance past each edge so the rim
        // lighting (bevel, glow) sits inside one even band all the way around.
        Glass.Margin = new Thickness(-22, -22, -22, OuterBorder.Margin.Bottom - 22);
        SizeChanged += (_, _) => UpdateBlurGeometry();
        OuterBorder.SizeChanged += (_, _) => UpdateOuterClip();
    }

    /// <summary>
    /// Raised when the sidebar affordance is activated, so the host can flip the sidebar
    /// between expanded and compact in lockstep.
    /// </summary>
    public event EventHandler? SidebarRequested;

    /// <summary>
    /// Reflows the toolbar between a wide and a narrow layout. At the narrow one only the
    /// always-visible buttons and the overflow button remain.
    /// </summary>
    public void SetCompact(bool compact)
    {
        // Repeating the current mode must not run again, or the saved bindings would be
        // overwritten by the constant Collapsed value.
        if (_compact == compact) return;
        _compact = compact;

        foreach (UIElement child in ActionRow.Children)
        {
            if (ReferenceEquals(child, MoreButton))
            {
                child.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            // The always-visible buttons keep their place in both layouts.
            if (child is Button { ToolTip: "Add file" or "Lock all media" or "Pause all video/GIF" })
                continue;

            if (compact)
            {
                // Record whatever binding was there so restoring puts it back.
                var binding = BindingOperations.GetBindingBase(child, VisibilityProperty);
                // Only bound buttons are recorded. The others get their local value cleared when
                // the wide layout returns.
                if (binding is not null) _compactBindings[child] = binding;
                child.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (_compactBindings.Remove(child, out var binding))
                    BindingOperations.SetBinding(child, VisibilityProperty, binding);
                else
                    child.ClearValue(VisibilityProperty);
            }
        }
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MoreButton };

        void Collect(Panel panel)
        {
            foreach (UIElement child in panel.Children)
            {
                // A decorator wrapping a panel contributes its contents while something is selected.
                if (child is Decorator { Child: Panel nested })
                {
                    // A nested panel's buttons are listed only while something is selected.
                    if (App?.HasSelection == true)
                        Collect(nested);
                    continue;
                }

                if (child is not Button button || ReferenceEquals(button, MoreButton))
                    continue;

                // Only what is actually missing from the toolbar belongs in the menu; the
                // always-visible ones (Add file, Lock, Pause) would just be duplicated.
                if (button.Visibility == Visibility.Collapsed
                    || !ReferenceEquals(panel, ActionRow))
                {
                    // The palette entry is left out while the palette feature is off.
                    if (ReferenceEquals(button.Command, App?.OpenBoardPaletteCommand)
                        && App?.ColorPaletteEnabled != true)
                        continue;

                    menu.Items.Add(new MenuItem
                    {
                        Header = button.ToolTip,
                        Command = button.Command,
                        CommandParameter = button.CommandParameter,
                        IsEnabled = button.IsEnabled,
                    });
                }
            }
        }

        Collect(ActionRow);
        menu.Items.Add(new Separator());
        var sidebarItem = new MenuItem { Header = "Show/hide sidebar" };
        sidebarItem.Click += (_, _) => SidebarRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(sidebarItem);

        menu.IsOpen = true;
    }

    private void UpdateOuterClip()
    {
        if (OuterBorder.ActualWidth <= 0 || OuterBorder.ActualHeight <= 0) return;
        // Half the height gives pill-shaped ends that follow the border's actual size.
        var radius = OuterBorder.ActualHeight / 2;
        OuterBorder.CornerRadius = new CornerRadius(radius);
        OuterBorder.Clip = SquircleGeometry.Build(new Rect(0, 0, OuterBorder.ActualWidth, OuterBorder.ActualHeight), new CornerRadius(radius), 3);
        FlatLayer.CornerRadius = new CornerRadius(radius);
        Glass.GlassRadius = radius;
    }

    /// <summary>Name the region behind the dock so the backing layer samples it.</summary>
    /// <param name="source">The visual the glass should blur.</param>
    public void AttachBlurSource(FrameworkElement source)
    {
        _blurSource = source;
        Glass.Behind = source;
        source.SizeChanged += (_, _) => UpdateBlurGeometry();
        ApplyBackdrop();
        UpdateBlurGeometry();
    }

    private void UpdateBlurGeometry()
    {
        if (_blurSource is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        Glass.Follow();
    }

    private void ApplyBackdrop()
    {
        var glass = GlassLook.Active && _blurSource is not null;
        // The glass stays collapsed while the dock is hidden, even with the glass look active.
        Glass.Visibility = glass && !_isHidden ? Visibility.Visible : Visibility.Collapsed;
        FlatLayer.Visibility = glass ? Visibility.Collapsed : Visibility.Visible;

        var next = glass ? GlassLook.Palette : null;
        // An unchanged palette is not removed and re-added to the merged dictionaries.
        if (ReferenceEquals(next, _palette)) return;
        if (_palette is not null) Resources.MergedDictionaries.Remove(_palette);
        if (next is not null) Resources.MergedDictionaries.Add(next);
        _palette = next;
    }

    public void SetItemFocusMode(bool active)
    {
        _suppressedForItemFocus = active;
        // A pending auto-hide must not fire during or right after a focus change.
        _hideTimer?.Stop();
        if (active)
        {
            _isHidden = true;
            IsHitTestVisible = false;
            AnimateDockState(visible: false, milliseconds: 180);
        }
        else
        {
            _isHidden = false;
            IsHitTestVisible = true;
            AnimateDockState(visible: true, milliseconds: 180);
            ArmHideTimer();
        }
    }

    private void Dock_Loaded(object sender, RoutedEventArgs e) => ArmHideTimer();

    private void Dock_MouseEnter(object sender, MouseEventArgs e)
    {
        _hideTimer?.Stop();
        AnimateDockState(visible: true, milliseconds: 150);
    }

    private void Dock_MouseLeave(object sender, MouseEventArgs e) => ArmHideTimer();

    /// <summary>Brings a hidden dock back and rearms the auto-hide timer, unless item
    /// focus keeps it hidden.</summary>
    public void Reveal()
    {
        if (_suppressedForItemFocus)
            return;

        if (_isHidden)
        {
            _isHidden = false;
            IsHitTestVisible = true;
            AnimateDockState(visible: true, milliseconds: 190);
        }

        ArmHideTimer();
    }

private void ArmHideTimer()
    {
        _hideTimer?.Stop();
        if (_suppressedForItemFocus)
            return;

        if (App?.DockAutoHideEnabled == false)
        {
            if (_isHidden)
            {
                _isHidden = false;
                IsHitTestVisible = true;
                AnimateDockState(visible: true, milliseconds: 190);
            }
            return;
        }

        // A fresh timer on every arm restarts the full 5 seconds.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            _isHidden = true;
            IsHitTestVisible = false;
            AnimateDockState(visible: false, milliseconds: 260);
        };
        _hideTimer.Start();
    }

    public void ApplyAutoHidePreference()
    {
        if (App?.DockAutoHideEnabled == false)
        {
            _hideTimer?.Stop();
            _isHidden = false;
            IsHitTestVisible = true;
            AnimateDockState(visible: true, milliseconds: 190);
            return;
        }

        ArmHideTimer();
    }

private void AnimateDockState(bool visible, double milliseconds)
    {
        var duration = TimeSpan.FromMilliseconds(milliseconds);
        var ease = new CubicEase { EasingMode = visible ? EasingMode.EaseOut : EasingMode.EaseIn };
        // The slide distance is at least 48, so a dock that isn't measured yet still moves off.
        var travel = Math.Max(48, ActualHeight - 10);
        var fade = new DoubleAnimation(visible ? 1 : 0, duration) { EasingFunction = ease };
        var slide = new DoubleAnimation(visible ? 0 : travel, duration) { EasingFunction = ease };

        // Bring the backing view up alongside the dock itself, before it starts rising.
        var glass = GlassLook.Active && _blurSource is not null;
        if (visible && glass)
            Glass.Visibility = Visibility.Visible;
        else if (!visible)
            fade.Completed += (_, _) =>
            {
                // A reveal may start before this fade ends, so the glass is collapsed only if the
                // dock is still hidden.
                if (_isHidden) Glass.Visibility = Visibility.Collapsed;
            };

        BeginAnimation(OpacityProperty, fade);
        DockTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
        FollowWhileMoving(duration);
    }

    // Keep the glass surface aligned with the dock for the whole slide by re-following
    // it on every rendered frame until the slide is over.
    private void FollowWhileMoving(TimeSpan duration)
    {
        // Extended 60 ms past the animation so the final frame is followed too. Later calls only
        // push the end time out.
        _followUntil = DateTime.UtcNow + duration + TimeSpan.FromMilliseconds(60);
        // Keeps a single Rendering subscription however many animations overlap.
        if (_following) return;
        _following = true;
        CompositionTarget.Rendering += FollowFrame;
    }

    private void FollowFrame(object? sender, EventArgs e)
    {
        Glass.Follow();
        if (DateTime.UtcNow < _followUntil) return;
        CompositionTarget.Rendering -= FollowFrame;
        _following = false;
    }

    // Small visual ack that a command really runs, shown beside the button that fired it.
    private void DockFeedback_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string message })
            return;

        FeedbackText.Text = message;
        FeedbackPill.Visibility = Visibility.Visible;
        FeedbackPill.BeginAnimation(OpacityProperty, new DoubleAnimation(
            1, TimeSpan.FromMilliseconds(110))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        _feedbackTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // Removing before adding keeps exactly one handler across repeated clicks.
        _feedbackTimer.Tick -= HideFeedback;
        _feedbackTimer.Tick += HideFeedback;
        // Stopping and restarting gives each click a full 900 ms before the pill fades.
        _feedbackTimer.Stop();
        _feedbackTimer.Start();
    }

    private void HideFeedback(object? sender, EventArgs e)
    {
        _feedbackTimer?.Stop();
        var fade = new DoubleAnimation(
            0, TimeSpan.FromMilliseconds(170)
        )
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fade.Completed += (_, _) => FeedbackPill.Visibility = Visibility.Collapsed;
        FeedbackPill.BeginAnimation(OpacityProperty, fade);
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// A clip's controls: the play/pause pill, and a speaker button for video clips.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Play/pause stops and resumes <i>this</i> clip by hand.</description></item>
/// <item><description>A <b>click</b> on the speaker brings this clip's sound in or
/// silences it.</description></item>
/// <item><description><b>Shift-click</b> makes sound persistent or releases it.</description></item>
/// </list>
/// </remarks>
public partial class MediaPlayerBar : UserControl
{
    // Empty subpaths at both corners pin every glyph's bounds to the 24-unit box.
    private const string Box = "M0,0 Z M24,24 Z ";

    private MediaCanvasPanel? _panel;
    private BoardItemViewModel? _item;

    // The state each glyph was drawn in, so a Refresh that changes nothing does
    // not animate anything.
    private bool? _lastPaused;
    private int? _lastSoundState;

    // When the current copy of this clip began loading; the spinner only shows
    // once the load has outlasted SpinnerGrace.
    private DateTime? _loadingSince;

    public MediaPlayerBar()
    {
        InitializeComponent();

        // Freezing lets one glyph instance serve every bar and be read off the UI thread. The
        // static fields are already built before this runs, and freezing an already frozen
        // geometry does nothing.
        PlayIcon.Freeze(); PauseIcon.Freeze();
        SoundOnIcon.Freeze(); SoundOffIcon.Freeze();
    }

    // Filled triangle in the 24-unit box.
    private static readonly Geometry PlayIcon = Geometry.Parse(Box +
        "M8.00056 20.6663C6.66722 21.4367 5 20.4745 5 18.9346V5.06537C5 3.52548 6.66722 2.56326 8.00055 3.33363"
        + "L20.0028 10.2683C21.3354 11.0382 21.3354 12.9618 20.0028 13.7317L8.00056 20.6663Z");

    // Two rounded bars in the 24-unit box.
    private static readonly Geometry PauseIcon = Geometry.Parse(Box +
        "M7 21C5.89543 21 5 20.1046 5 19V5C5 3.89543 5.89543 3 7 3H8C9.10457 3 10 3.89543 10 5V19"
        + "C10 20.1046 9.10457 21 8 21H7ZM14 5C14 3.89543 14.8954 3 16 3H17C18.1046 3 19 3.89543 19 5"
        + "V19C19 20.1046 18.1046 21 17 21H16C14.8954 21 14 20.1046 14 19V5Z");

    // Monochrome -- the body, the curves and (for off) the slash all share this
    // one path data, so every piece moves together.
    private static readonly Geometry SoundOnIcon = Geometry.Parse(Box +
        "M3 15.9999C1.89543 15.9999 1 15.1045 1 13.9999V9.99995C1 8.89538 1.89543 7.99995 3 7.99995H7"
        + "L12.3492 3.41492C12.9979 2.85891 14 3.31982 14 4.17417V19.8257"
        + "C14 20.6801 12.9979 21.141 12.3492 20.585L7 15.9999H3ZM17.4509 7.6082"
        + "C17.1909 7.28549 16.7122 7.28776 16.4191 7.5808C16.1261 7.87385 16.1309 8.34633 16.3814 8.67651"
        + "C16.665 9.05044 16.9002 9.45997 17.0806 9.89548C17.357 10.5627 17.4992 11.2778 17.4992 11.9999"
        + "C17.4992 12.7221 17.357 13.4372 17.0806 14.1044C17.0694 14.1316 17.0579 14.1587 17.0462 14.1858"
        + "C16.8706 14.591 16.6473 14.9728 16.3814 15.3234C16.1309 15.6536 16.1261 16.126 16.4191 16.4191"
        + "C16.7122 16.7121 17.1909 16.7144 17.4509 16.3917C17.8688 15.873 18.2113 15.2964 18.4672 14.6787"
        + "C18.8189 13.8294 19 12.9192 19 11.9999C19 11.0807 18.8189 10.1704 18.4672 9.32116"
        + "C18.4512 9.28256 18.4348 9.24411 18.4182 9.20583C18.1682 8.63162 17.8427 8.09442 17.4509 7.6082"
        + "ZM19.2301 4.76981C19.5328 4.46714 20.0259 4.46543 20.3065 4.78866C21.0816 5.68154 21.7089 6.6949 22.1627 7.79043"
        + "C22.2318 7.95725 22.2967 8.12557 22.3574 8.29523C22.7822 9.48283 23 10.736 23 11.9999"
        + "C23 13.4445 22.7155 14.8749 22.1627 16.2095C21.7089 17.305 21.0816 18.3183 20.3065 19.2112"
        + "C20.0259 19.5345 19.5328 19.5327 19.2301 19.2301C18.9275 18.9274 18.9302 18.4386 19.2071 18.1122"
        + "C19.8403 17.3655 20.3547 16.5237 20.7306 15.6163C21.2055 14.4698 21.4499 13.2409 21.4499 11.9999"
        + "C21.4499 10.759 21.2055 9.53013 20.7306 8.38362C20.3547 7.4762 19.8403 6.6344 19.2071 5.88773"
        + "C18.9302 5.56128 18.9275 5.07248 19.2301 4.76981Z");

    /// <summary>
    /// Drawn in the same 24-unit box as SoundOnIcon, with a slash through it, so the two swap
    /// without shifting.
    /// </summary>
    private static readonly Geometry SoundOffIcon = Geometry.Parse(Box +
        "M3.06067 3.00007C2.76778 2.70717 2.2929 2.70717 2.00001 3.00006C1.70711 3.29296 1.70711 3.76783 2.00001 4.06072"
        + "L5.93934 8.00006H3C1.89543 8.00006 1 8.89549 1 10.0001V14.0001C1 15.1046 1.89543 16.0001 3 16.0001H7"
        + "L12.3492 20.5851C12.9979 21.1411 14 20.6802 14 19.8258V16.0607"
        + "L19.9393 22C19.976 22.0367 20.0154 22.0687 20.057 22.0962"
        + "C20.3481 22.2884 20.7437 22.2563 21 22C21.2929 21.7072 21.2929 21.2323 21 20.9394"
        + "L3.06067 3.00007ZM17.9189 15.7372L16.8233 14.6416C16.9185 14.4677 17.0045 14.2884 17.0806 14.1045"
        + "C17.357 13.4373 17.4992 12.7222 17.4992 12.0001C17.4992 11.2779 17.357 10.5628 17.0806 9.89559"
        + "C16.9002 9.46008 16.665 9.05055 16.3814 8.67662C16.1309 8.34644 16.1261 7.87395 16.4191 7.58091"
        + "C16.7122 7.28787 17.1909 7.2856 17.4509 7.60831C17.8688 8.12695 18.2113 8.70358 18.4672 9.32127"
        + "C18.8189 10.1705 19 11.0808 19 12.0001C19 12.9193 18.8189 13.8296 18.4672 14.6788"
        + "C18.3145 15.0475 18.1309 15.4015 17.9189 15.7372ZM20.7922 18.6105L19.6833 17.5017"
        + "C20.1022 16.9166 20.4539 16.2843 20.7306 15.6164C21.2055 14.4699 21.4499 13.241 21.4499 12.0001"
        + "C21.4499 10.7591 21.2055 9.53024 20.7306 8.38372C20.3547 7.4763 19.8403 6.63451 19.2071 5.88783"
        + "C18.9302 5.56138 18.9275 5.07258 19.2301 4.76991C19.5328 4.46725 20.0259 4.46554 20.3065 4.78877"
        + "C20.4034 4.90038 20.4979 5.01387 20.5902 5.12917C21.2357 5.93627 21.7656 6.83195 22.1627 7.79054"
        + "C22.7155 9.12512 23 10.5555 23 12.0001C23 13.4446 22.7155 14.875 22.1627 16.2096"
        + "C21.8078 17.0662 21.3469 17.8726 20.7922 18.6105ZM14 11.8183L8.71323 6.53158"
        + "L12.3492 3.41502C12.9979 2.85902 14 3.31993 14 4.17428V11.8183Z");

    // The pill's exact size.
    public const double PillWidth = 92, PillHeight = 48;

    // One colour, shared by every item's speaker button. Frozen so the render
    // thread's read of it is safe.
    private static readonly Brush PersistentAudioBrush = MakePersistentAudioBrush();
    private static SolidColorBrush MakePersistentAudioBrush()
    {
        // Frozen right after creation, so it is never changed once shared.
        var brush = new SolidColorBrush(Color.FromRgb(0x3D, 0xAE, 0xF2));
        brush.Freeze();
        return brush;
    }

    /// <summary>Binds this pill to an item and its panel. Safe to re-call.</summary>
    public void Attach(MediaCanvasPanel panel, BoardItemViewModel item)
    {
        // A different item or panel means the cached glyph states and the load stamp belong to
        // another clip. Clearing them stops the first Refresh from animating a change that never
        // happened, and stops a stale load time from showing the spinner at once.
        if (!ReferenceEquals(_item, item) || !ReferenceEquals(_panel, panel))
        {
            _lastPaused = null;
            _lastSoundState = null;
            _loadingSince = null;
            SetLoading(false);
            // Drops any leftover ScaleTransform from an earlier animation, so the glyph starts at
            // full size.
            PlayPauseIcon.RenderTransform = Transform.Identity;
            SoundIcon.RenderTransform = Transform.Identity;
        }

        _panel = panel;
        _item = item;
        Refresh();
    }

    /// <summary>Re-reads the state and re-lays out. Cheap; safe to call whenever anything changes.</summary>
    public void Refresh()
    {
        // Before Attach there is nothing to read. The pill keeps whatever it last showed.
        if (_panel == null || _item == null) return;

        var paused = _panel.IsPausedByHand(_item);
        var loading = _panel.IsVideoLoading(_item);
        if (loading)
            _loadingSince ??= DateTime.UtcNow;   // stamped the first pass it is seen true
        else
            _loadingSince = null;
        // The spinner only appears on a Refresh that runs after the grace has passed. For example,
        // a load first seen at t=0 shows no spinner on a Refresh at 200 ms, but does on one at 300
        // ms.
        SetLoading(_loadingSince is { } since && DateTime.UtcNow - since > SpinnerGrace);
        PlayPauseIcon.Icon = paused ? "play-filled" : "pause-filled";
        PlayPauseButton.ToolTip = paused ? "Play" : "Pause";

        // A null state is the first draw after Attach. It only records the state and does not
        // animate.
        if (_lastPaused is { } wasPaused && wasPaused != paused)
            AnimateSymbol(PlayPauseIcon);
        _lastPaused = paused;

        // Only video clips have sound. Any other type hides the speaker and returns before any
        // sound state is read.
        var hasSound = _item.Type == BoardItemType.Video;
        SoundButton.Visibility = hasSound ? Visibility.Visible : Visibility.Collapsed;

        // Centred until there is a speaker to leave room for.
        PlayPauseButton.HorizontalAlignment = hasSound ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        if (!hasSound) return;

        var sounding = _panel.IsAudible(_item);
        // Persistence only counts while the clip is audible, so a persistent flag on a silent clip
        // still reads as silent.
        var persistent = sounding && _panel.IsAudiblePersistent(_item);

        // 0 means silent, 1 audible and 2 persistent. Only a change between these values animates
        // the speaker.
        var soundState = persistent ? 2 : sounding ? 1 : 0;
        if (_lastSoundState is { } wasState && wasState != soundState)
            AnimateSymbol(SoundIcon);
        _lastSoundState = soundState;

        SoundIcon.Icon = sounding ? "volume-high-filled" : "volume-mute-filled";
        // Looked up on each Refresh, so a theme change to TextPrimaryBrush is picked up the next
        // time the bar refreshes.
        SoundIcon.Foreground = persistent ? PersistentAudioBrush : (Brush)FindResource("TextPrimaryBrush");
        SoundButton.ToolTip = persistent ? "Persistent -- shift-click to release"
                            : sounding ? "Silence this clip (shift-click to keep it playing)"
                            : "Listen to this clip";
    }

    /// <summary>
    ///     The symbol briefly shrinks, swells to 112% and settles back, over
    ///     240 ms. Skipped when desktop animation or the app's animations are off.
    /// </summary>
    private void AnimateSymbol(FrameworkElement symbol)
    {
        // The window's AppViewModel is checked only when there is one. With no window, or another
        // DataContext, only the system setting decides.
        if (!SystemParameters.ClientAreaAnimation
            || ((FrameworkElement)Window.GetWindow(this))?.DataContext is AppViewModel { AnimationsEnabled: false })
            return;

        // A fresh transform each time replaces any animation still running on the old one.
        var scale = new ScaleTransform(1, 1);
        symbol.RenderTransform = scale;

        // With FillBehavior.Stop, the scale falls back to its base of 1 when the animation ends,
        // so no scale is left applied.
        var swell = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(240),
            FillBehavior = FillBehavior.Stop,
        };
        // Starts at 88%, peaks at 112% at 100 ms, and is back to 100% at 240 ms.
        swell.KeyFrames.Add(new EasingDoubleKeyFrame(0.88, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        swell.KeyFrames.Add(new EasingDoubleKeyFrame(1.12, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100)),
                                                     new CubicEase { EasingMode = EasingMode.EaseOut }));
        swell.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240)),
                                                     new CubicEase { EasingMode = EasingMode.EaseInOut }));
        // The same timeline drives both axes, so the glyph scales evenly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, swell);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, swell);
    }

    /// <summary>
    ///     A load shorter than this never shows its spinner.
    /// </summary>
    private static readonly TimeSpan SpinnerGrace = TimeSpan.FromMilliseconds(250);

    /// <summary>
    ///     Swaps the play glyph for a spinning arc, or back.
    /// </summary>
    private void SetLoading(bool loading)
    {
        // No-op when already in the asked state. This keeps the 900 ms spin from restarting on
        // every Refresh while loading.
        if ((LoadingIcon.Visibility == Visibility.Visible) == loading) return;

        LoadingIcon.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        PlayPauseIcon.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;

        // Gated on desktop animation and the app preference, the same rule as
        // the symbol animation.
        LoadingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        // The old rotation is cleared first in every case, so the angle returns to its base value.
        // The arc then only spins when animations are allowed; otherwise it shows as a still arc.
        if (loading)
        {
            if (SystemParameters.ClientAreaAnimation
                && ((FrameworkElement)Window.GetWindow(this))?.DataContext is not AppViewModel { AnimationsEnabled: false })
                LoadingRotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900))
                    { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_panel == null || _item == null) return;
        // Flips the hand-pause state, then refreshes at once so the glyph follows without waiting
        // for the panel.
        _panel.SetPausedByHand(_item, !_panel.IsPausedByHand(_item));
        Refresh();
    }

    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        if (_panel == null || _item == null) return;
        // Shift held asks for persistence. How the toggle acts on that flag is up to the panel.
        _panel.ToggleAudible(_item, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        Refresh();
    }
}

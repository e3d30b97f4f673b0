/*
 * Lets the user edit application settings in a window where every change takes effect at once.
 * Each control handler writes one or more private fields and then calls ApplyNow, which builds a
 * fresh AppSettings from all the fields, passes it to the live-apply callback, saves it and
 * refreshes every button, switch and text box from the fields. The fields are therefore the single
 * source of truth, and the controls are only redrawn from them. Text inputs and sliders commit
 * later: text on Enter or loss of focus, glass sliders after a short timer. The window closes
 * itself when it loses activation, except while a child dialog it opened is showing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Corkboard.Controls;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;

namespace Corkboard.Dialogs;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Each entry becomes one swatch button and must be a string ColorConverter accepts, or
    /// building the swatches throws.
    /// </summary>
    private static readonly string[] ColorPalette = GroupPalette.Colours;
    /// <summary>
    /// Called on every applied change, before the settings are saved.
    /// </summary>
    private readonly Action<AppSettings> _applyLive;
    private readonly Func<Task<string>>? _checkForUpdates;
    private bool _automaticUpdates;
    /// <summary>
    /// Set once Closing fires, so a deactivation during shutdown does not call Close a second time.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True only while ShowChildDialog is blocked in ShowDialog.
    /// </summary>
    private bool _childDialogOpen;
    private bool _isDarkMode;
    private bool _flatLogo;
    private bool _roundedCorners;
    private bool _windowRimVisible;
    private bool _animationsEnabled;
    private string _zoomSpeed;
    private string _connectionStyle;
    private bool _dockAutoHide;
    private bool _autoHideWindowControls;
    private bool _recentOnEmptyBoard;
    private int _imageCacheLimitGb;
    private bool _betaFeaturesEnabled;
    private bool _colorPaletteEnabled;
    private bool _showGridDefault;
    private bool _snapToGridDefault;
    private string _videoProfile;
    private string _selectedGroupColor;
    /// <summary>
    /// Runs on every ApplyNow; it is internal and settable so the save step can be replaced without
    /// touching the apply logic.
    /// </summary>
    internal Action<AppSettings> SaveSettings { get; set; } = AppSettingsService.Save;
    /// <summary>
    /// Starts as the settings passed in, so closing without changes hands back the original object;
    /// ApplyNow replaces it with each rebuilt copy.
    /// </summary>
    public AppSettings ResultSettings { get; private set; }

    public SettingsDialog(AppSettings current, Action<AppSettings> applyLive, Func<Task<string>>? checkForUpdates = null)
    {
        InitializeComponent();
        // First sizing uses SystemParameters.WorkArea; FitToScreen later recomputes the limits for
        // the work area ScreenArea reports for this window once it has a handle and on each
        // resize.
        CardBorder.MaxHeight = CardHeightFor(SystemParameters.WorkArea.Height);
        CardBorder.MaxWidth = Math.Max(420, SystemParameters.WorkArea.Width - WindowMargin);
        SourceInitialized += (_, _) => FitToScreen();
        SizeChanged += (_, _) => FitToScreen();
        _applyLive = applyLive;
        _checkForUpdates = checkForUpdates;
        // Every field must be copied before BuildColorSwatches and UpdateToggleButtons run,
        // because both read the fields to draw the controls.
        _automaticUpdates = current.CheckForUpdatesAutomatically;
        ResultSettings = current;
        _isDarkMode = current.IsDarkMode;
        _flatLogo = current.FlatLogo;
        _roundedCorners = current.RoundedCorners;
        _windowRimVisible = current.WindowRimVisible;
        _animationsEnabled = current.AnimationsEnabled;
        _zoomSpeed = current.ZoomSpeed;
        _connectionStyle = current.ConnectionStyle;
        _dockAutoHide = current.DockAutoHideEnabled;
        _autoHideWindowControls = current.AutoHideWindowControls;
        _recentOnEmptyBoard = current.RecentOnEmptyBoard;
        _imageCacheLimitGb = current.ImageCacheLimitGb;
        _betaFeaturesEnabled = current.BetaFeaturesEnabled;
        _colorPaletteEnabled = current.ColorPaletteEnabled;
        _showGridDefault = current.ShowGridDefault;
        _snapToGridDefault = current.SnapToGridDefault;
        _videoProfile = current.VideoProfile;
        _glassEnabled = current.GlassEnabled;
        // A tone that is not a key of GlassLook.Tones falls back to the default AppSettings tone;
        // null is turned into an empty string before the lookup.
        _glassTone = GlassLook.Tones.ContainsKey(current.GlassTone ?? "")
            ? current.GlassTone : new AppSettings().GlassTone;
        _glassDarkness = current.GlassDarkness;
        _glassFrost = current.GlassFrost;
        _glassEdge = current.GlassEdge;
        _glassAberration = current.GlassAberration;
        _glassGlare = current.GlassGlare;
        _glassGlareAngle = current.GlassGlareAngle;
        // The saved hex is parsed and rewritten through ColorValue.Hex so it compares equal to a
        // swatch tag; text that does not parse falls back to a fixed grey.
        _selectedGroupColor = ColorValue.TryParse(current.DefaultGroupColorHex, "HEX", out var parsed)
            ? ColorValue.Hex(parsed)
            : "#9A9A9A";
        BuildColorSwatches();
        UpdateToggleButtons();
        ShortcutsPane.ItemsSource = ShortcutCategories;
        // Reopens on the pane shown last, since _lastCategory is static and outlives each dialog
        // instance.
        ShowCategory(_lastCategory);
        Closing += (_, _) => _closing = true;
        // Closing on deactivation makes a click outside the window dismiss it; opening a child
        // dialog also deactivates this window, which is why _childDialogOpen is checked.
        Deactivated += (_, _) =>
        {
            if (ShouldCloseOnDeactivation(_closing, _childDialogOpen))
            {
                Close();
            }
        };
    }

    private void BuildColorSwatches()
    {
        foreach (var colour in ColorPalette)
        {
            // The palette string is stored in Tag so the click handler and UpdateGroupColor can
            // compare it with _selectedGroupColor without reading the brush back.
            var button = new Button { Style = (Style)ColorSwatchGrid.FindResource("ColorChoiceStyle"), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)), ToolTip = colour, Tag = colour };
            AutomationProperties.SetName(button, $"Group color {colour}");
            button.Click += ColorSwatch_Click;
            ColorSwatchGrid.Children.Add(button);
        }
        // Marks the starting colour and fills the text box once all swatches exist.
        UpdateGroupColor();
    }

    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string colour })
            return;
        _selectedGroupColor = colour;
        UpdateGroupColor();
        ApplyNow();
    }

    /// <summary>
    /// The match is case-insensitive, so a stored "#ABCDEF" still highlights a swatch whose tag is
    /// "#abcdef". The chosen swatch gets a theme-bound border, all others a transparent one.
    /// </summary>
    private void UpdateGroupColor()
    {
        foreach (Button button in ColorSwatchGrid.Children)
        {
            if (string.Equals((string)button.Tag, _selectedGroupColor, StringComparison.OrdinalIgnoreCase))
            {
                button.SetResourceReference(Control.BorderBrushProperty, "TextPrimaryBrush");
            }
            else
            {
                button.BorderBrush = Brushes.Transparent;
            }
        }

        // Writing the text raises GroupColorInput_TextChanged, which redraws the preview and hides
        // the error hint.
        GroupColorInput.Text = _selectedGroupColor;
    }

    /// <summary>
    /// Validates while the user types without committing anything; on invalid text the preview
    /// keeps the last valid colour and the field shows the delete-coloured border and the hint.
    /// </summary>
    private void GroupColorInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building the controls, before
        // the preview exists.
        if (GroupColorPreview is null)
            return;
        var valid = ColorValue.TryParse(GroupColorInput.Text, "HEX", out var colour);
        if (valid)
            GroupColorPreview.Fill = new SolidColorBrush(colour);
        GroupColorField.SetResourceReference(Border.BorderBrushProperty, valid ? "HairlineBrush" : "DeleteColorBrush");
        GroupColorHint.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CommitGroupColor()
    {
        if (!ColorValue.TryParse(GroupColorInput.Text, "HEX", out var colour))
        {
            // Revert the field to the last valid colour rather than leaving it stale.
            GroupColorInput.Text = _selectedGroupColor;
            return;
        }

        // Normalises the text, so typing the current colour in another case or form counts as
        // unchanged and skips the apply and save.
        var hex = ColorValue.Hex(colour);
        var changed = !string.Equals(hex, _selectedGroupColor, StringComparison.OrdinalIgnoreCase);
        _selectedGroupColor = hex;
        // Runs even when nothing changed, so the field shows the normalised hex in place of what
        // was typed.
        UpdateGroupColor();
        if (changed)
            ApplyNow();
    }

    private void GroupColorInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitGroupColor();
    }

    private void GroupColorInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitGroupColor();
            // Selecting the text lets the user type a new value right away after Enter.
            GroupColorInput.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Revert without committing, and stay in the dialog.
            GroupColorInput.Text = _selectedGroupColor;
            e.Handled = true;
        }
    }

    private void ImageCacheLimitInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Can run during InitializeComponent before the hint control is assigned.
        if (ImageCacheLimitHint is null)
            return;
        ImageCacheLimitHint.Visibility = ImageCacheLimit.TryParse(ImageCacheLimitInput.Text, out _)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Same commit rule as the group colour: invalid text is put back to the stored value, and an
    /// unchanged value triggers no apply or save.
    /// </summary>
    private void CommitImageCacheLimit()
    {
        if (!ImageCacheLimit.TryParse(ImageCacheLimitInput.Text, out var value))
        {
            ImageCacheLimitInput.Text = _imageCacheLimitGb.ToString();
            return;
        }

        if (_imageCacheLimitGb != value)
        {
            _imageCacheLimitGb = value;
            ApplyNow();
        }
    }

    private void ImageCacheLimitInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitImageCacheLimit();
    }

    private void ImageCacheLimitInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitImageCacheLimit();
            ImageCacheLimitInput.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Handling Escape here keeps it from reaching OnKeyDown, which would close the window.
            ImageCacheLimitInput.Text = _imageCacheLimitGb.ToString();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Steps from the typed value when it parses, otherwise from the stored one, then clamps to
    /// 0..100; for example, a stored 5 with unparsable text and Increase gives 6. ApplyNow rewrites
    /// the text box, and UpdateToggleButtons disables each button at its end of the range.
    /// </summary>
    private void ImageCacheStep_Click(object sender, RoutedEventArgs e)
    {
        var current = ImageCacheLimit.TryParse(ImageCacheLimitInput.Text, out var parsed)
            ? parsed
            : _imageCacheLimitGb;
        _imageCacheLimitGb = Math.Clamp(current + (sender == ImageCacheIncrease ? 1 : -1), 0, 100);
        ApplyNow();
    }

    private void LightTheme_Click(object sender, RoutedEventArgs e) { _isDarkMode = false; ApplyNow(); }
    private void DarkTheme_Click(object sender, RoutedEventArgs e) { _isDarkMode = true; ApplyNow(); }
    private void MetallicLogo_Click(object sender, RoutedEventArgs e) { _flatLogo = false; ApplyNow(); }
    private void FlatLogo_Click(object sender, RoutedEventArgs e) { _flatLogo = true; ApplyNow(); }
    private void Rounded_Click(object sender, RoutedEventArgs e) { _roundedCorners = true; ApplyNow(); }
    private void Square_Click(object sender, RoutedEventArgs e) { _roundedCorners = false; ApplyNow(); }

    private void Category_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag })
            ShowCategory(tag);
    }

    /// <summary>
    /// Shows one pane and hides the rest, using the pane names that the category radio buttons
    /// carry in Tag; an unknown name falls back to Appearance. Setting IsChecked can raise
    /// Category_Checked, which calls back with the same name, so the second pass changes nothing.
    /// </summary>
    internal void ShowCategory(string name)
    {
        var categories = new[]
        {
            ("Appearance", AppearancePane as FrameworkElement),
            ("Workspace", WorkspacePane),
            ("Boards", BoardsPane),
            ("Advanced", AdvancedPane),
            ("Shortcuts", ShortcutsPane),
            ("About", AboutPane)
        };
        if (!categories.Any(page => page.Item1 == name))
            name = "Appearance";
        foreach (var (pageName, page) in categories)
            page.Visibility = pageName == name ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in CategoryList.Children.OfType<RadioButton>())
            item.IsChecked = (string)item.Tag == name;
        PaneTitle.Text = name;
        // Each pane starts at the top rather than at the previous pane's scroll offset.
        SettingsScroll.ScrollToVerticalOffset(0);
        _lastCategory = name;
    }

    /// <summary>
    /// Caps the card at the work area less WindowMargin and then pulls the window back inside the
    /// area vertically.
    /// </summary>
    private void FitToScreen()
    {
        var area = ScreenArea.WorkAreaOf(this);
        CardBorder.MaxHeight = CardHeightFor(area.Height);
        CardBorder.MaxWidth = Math.Max(420, area.Width - WindowMargin);
        // Before layout there is no height or position yet, so clamping is skipped.
        if (ActualHeight <= 0 || double.IsNaN(Top))
            return;
        var bounded = ClampTop(Top, ActualHeight, area.Top, area.Bottom);
        // Top is only rewritten when the clamped value differs by more than half a unit.
        if (Math.Abs(bounded - Top) > 0.5)
            Top = bounded;
    }

    /// <summary>
    /// Clamps the work area height less the margin into 240..900: a 1040-high area gives 900 (984
    /// capped), 800 gives 744, and 200 gives the 240 floor.
    /// </summary>
    internal static double CardHeightFor(double workAreaHeight) => Math.Max(240, Math.Min(900, workAreaHeight - WindowMargin));

    /// <summary>
    /// Keeps the bottom edge inside the area first, then the top wins: top 700, height 400 and area
    /// 0..1040 gives min(700, 640) = 640. When the window is taller than the area, the result is
    /// areaTop.
    /// </summary>
    internal static double ClampTop(double top, double height, double areaTop, double areaBottom) =>
        Math.Max(areaTop, Math.Min(top, areaBottom - height));

    /// <summary>
    /// Scrolls the settings pane from anywhere on the card. One wheel notch (Delta 120) moves 48
    /// units, and a positive delta scrolls up; Delta 240 subtracts 96 from the offset.
    /// </summary>
    private void CardBorder_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With nothing to scroll, the event is left unhandled so it reaches the control under the
        // pointer.
        if (SettingsScroll.ScrollableHeight <= 0)
            return;
        SettingsScroll.ScrollToVerticalOffset(SettingsScroll.VerticalOffset - e.Delta / 120.0 * 48);
        e.Handled = true;
    }

    private void ZoomSlow_Click(object sender, RoutedEventArgs e) { _zoomSpeed = "Slow"; ApplyNow(); }
    private void ZoomNormal_Click(object sender, RoutedEventArgs e) { _zoomSpeed = "Normal"; ApplyNow(); }
    private void ZoomFast_Click(object sender, RoutedEventArgs e) { _zoomSpeed = "Fast"; ApplyNow(); }
    private void WireStraight_Click(object sender, RoutedEventArgs e) { _connectionStyle = "Straight"; ApplyNow(); }
    private void WireSmooth_Click(object sender, RoutedEventArgs e) { _connectionStyle = "Smooth"; ApplyNow(); }
    private void WireRounded_Click(object sender, RoutedEventArgs e) { _connectionStyle = "Rounded"; ApplyNow(); }
    private void VideoQuality_Click(object sender, RoutedEventArgs e) { _videoProfile = "Quality"; ApplyNow(); }
    private void VideoPerformance_Click(object sender, RoutedEventArgs e) { _videoProfile = "Performance"; ApplyNow(); }

    /// <summary>
    /// One handler serves every switch by reading all of them back at once, so it does not need to
    /// know which one was clicked.
    /// </summary>
    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        _windowRimVisible = WindowBorderSwitch.IsChecked ?? false;
        _dockAutoHide = DockAutoHideSwitch.IsChecked ?? false;
        _autoHideWindowControls = WindowControlsAutoHideSwitch.IsChecked ?? false;
        _recentOnEmptyBoard = RecentOnEmptyBoardSwitch.IsChecked ?? false;
        _colorPaletteEnabled = ColorPaletteSwitch.IsChecked ?? false;
        _animationsEnabled = AnimationsSwitch.IsChecked ?? false;
        _showGridDefault = ShowGridSwitch.IsChecked ?? false;
        _snapToGridDefault = SnapToGridSwitch.IsChecked ?? false;
        _betaFeaturesEnabled = BetaFeaturesSwitch.IsChecked ?? false;
        _automaticUpdates = AutomaticUpdatesSwitch.IsChecked ?? false;
        _glassEnabled = GlassSwitch.IsChecked ?? false;
        ApplyNow();
    }

    // Applies the glass values to the shared look right away, so every panel on the screen
    // changes while the slider is still moving; the settings file is written once it settles.
    private void GlassAmount_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // _settingGlass is true while UpdateToggleButtons writes the sliders, which would
        // otherwise call back into this handler. The last slider is null while InitializeComponent
        // is still creating them.
        if (_settingGlass || GlassGlareAngleSlider is null)
            return;
        _glassDarkness = GlassDarknessSlider.Value;
        _glassFrost = GlassFrostSlider.Value;
        _glassEdge = GlassEdgeSlider.Value;
        _glassAberration = GlassAberrationSlider.Value;
        _glassGlare = GlassGlareSlider.Value;
        _glassGlareAngle = GlassGlareAngleSlider.Value;
        // Updates the look without ApplyNow, so the live callback and the save are not run for
        // every slider step.
        GlassLook.Apply(BuildSettings());
        // Created on first use. The Tick handler is removed before it is added so it is attached
        // once. Stopping and then starting restarts the 350 ms wait, so the save happens once the
        // slider has been still that long.
        _glassSave ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _glassSave.Tick -= GlassSave_Tick;
        _glassSave.Tick += GlassSave_Tick;
        _glassSave.Stop();
        _glassSave.Start();
    }

    /// <summary>
    /// Stops the timer first so the save runs once per pause rather than every 350 ms.
    /// </summary>
    private void GlassSave_Tick(object? sender, EventArgs e)
    {
        _glassSave?.Stop();
        ApplyNow();
    }

    /// <summary>
    /// Resets only the tone and the slider values; the glass on or off switch keeps its state.
    /// </summary>
    private void GlassReset_Click(object sender, RoutedEventArgs e)
    {
        var defaults = new AppSettings();
        _glassTone = defaults.GlassTone;
        _glassDarkness = defaults.GlassDarkness;
        _glassFrost = defaults.GlassFrost;
        _glassEdge = defaults.GlassEdge;
        _glassAberration = defaults.GlassAberration;
        _glassGlare = defaults.GlassGlare;
        _glassGlareAngle = defaults.GlassGlareAngle;
        ApplyNow();
    }

    private void GlassTone_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the tone name that UpdateToggleButtons wrote for the current theme.
        if (sender is Button { Tag: string tone })
        {
            _glassTone = tone;
            ApplyNow();
        }
    }

    /// <summary>
    /// Does nothing when no update check was supplied. The button stays disabled during the await,
    /// so only one check runs at a time. Any exception becomes a fixed message, and finally
    /// re-enables the button on both paths.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (_checkForUpdates is null)
            return;
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatus.Text = "Checking for updates…";
        try
        {
            UpdateStatus.Text = await _checkForUpdates();
        }
        catch
        {
            UpdateStatus.Text = "Could not check for updates. Try again later.";
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Redraws every control from the fields. It runs after each ApplyNow and once in the
    /// constructor, so the controls never keep a value the fields do not hold.
    /// </summary>
    private void UpdateToggleButtons()
    {
        Choose(LightThemeButton, !_isDarkMode);
        Choose(DarkThemeButton, _isDarkMode);
        Choose(MetallicLogoButton, !_flatLogo);
        Choose(FlatLogoButton, _flatLogo);
        Choose(RoundedButton, _roundedCorners);
        Choose(SquareButton, !_roundedCorners);
        Choose(ZoomSlowButton, _zoomSpeed == "Slow");
        Choose(ZoomNormalButton, _zoomSpeed == "Normal");
        Choose(ZoomFastButton, _zoomSpeed == "Fast");
        Choose(WireStraightButton, _connectionStyle == "Straight");
        // Any connection style other than Straight or Rounded shows as Smooth; likewise any video
        // profile other than Performance shows as Quality.
        Choose(WireSmoothButton, _connectionStyle is not "Straight" and not "Rounded");
        Choose(WireRoundedButton, _connectionStyle == "Rounded");
        Choose(VideoQualityButton, _videoProfile != "Performance");
        Choose(VideoPerformanceButton, _videoProfile == "Performance");

        WindowBorderSwitch.IsChecked = _windowRimVisible;
        DockAutoHideSwitch.IsChecked = _dockAutoHide;
        WindowControlsAutoHideSwitch.IsChecked = _autoHideWindowControls;
        RecentOnEmptyBoardSwitch.IsChecked = _recentOnEmptyBoard;
        // Rewriting the text here also throws away any uncommitted typing in the cache box.
        ImageCacheLimitInput.Text = _imageCacheLimitGb.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ImageCacheDecrease.IsEnabled = _imageCacheLimitGb > 0;
        ImageCacheIncrease.IsEnabled = _imageCacheLimitGb < 100;
        ColorPaletteSwitch.IsChecked = _colorPaletteEnabled;
        AnimationsSwitch.IsChecked = _animationsEnabled;
        ShowGridSwitch.IsChecked = _showGridDefault;
        SnapToGridSwitch.IsChecked = _snapToGridDefault;
        BetaFeaturesSwitch.IsChecked = _betaFeaturesEnabled;
        AutomaticUpdatesSwitch.IsChecked = _automaticUpdates;
        GlassSwitch.IsChecked = _glassEnabled;
        GlassControls.IsEnabled = _glassEnabled;
        GlassControls.Opacity = _glassEnabled ? 1 : 0.4;
        // Guards the slider writes below so their ValueChanged events do not rebuild and reapply
        // the glass mid-refresh.
        _settingGlass = true;
        GlassDarknessSlider.Value = _glassDarkness;
        GlassFrostSlider.Value = _glassFrost;
        GlassEdgeSlider.Value = _glassEdge;
        GlassAberrationSlider.Value = _glassAberration;
        GlassGlareSlider.Value = _glassGlare;
        GlassGlareAngleSlider.Value = _glassGlareAngle;
        _settingGlass = false;
        // The two tone buttons take their label and Tag from GlassLook.ForTheme for the current
        // theme. A button is marked when the stored tone maps to the same theme tone, so a saved
        // tone stays marked after a theme switch.
        var plain = GlassLook.ForTheme("Dark", _isDarkMode);
        var stronger = GlassLook.ForTheme("Darker", _isDarkMode);
        GlassPlainButton.Content = GlassPlainButton.Tag = plain;
        GlassStrongerButton.Content = GlassStrongerButton.Tag = stronger;
        var effective = GlassLook.ForTheme(_glassTone, _isDarkMode);
        Choose(GlassPlainButton, effective == plain);
        Choose(GlassStrongerButton, effective == stronger);
    }

    /// <summary>
    /// Uses resource references rather than fixed brushes, so the marked state recolours itself
    /// when the theme resources change.
    /// </summary>
    private static void Choose(Button button, bool chosen)
    {
        button.SetResourceReference(Control.BackgroundProperty, chosen ? "ControlActiveBgBrush" : "CardBgBrush");
        button.SetResourceReference(Control.BorderBrushProperty, chosen ? "TextMutedBrush" : "BorderBrush");
        button.SetResourceReference(Control.ForegroundProperty, chosen ? "TextPrimaryBrush" : "TextMutedBrush");
        button.FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Carries over the fields this dialog never edits (the changelog marker and the recent and
    /// pinned file lists) from the last ResultSettings; every other value comes from the fields.
    /// </summary>
    private AppSettings BuildSettings() => new()
    {
        LastSeenChangelogVersion = ResultSettings.LastSeenChangelogVersion,
        RecentFiles = ResultSettings.RecentFiles,
        PinnedFiles = ResultSettings.PinnedFiles,
        ImageCacheLimitGb = _imageCacheLimitGb,
        SnapToGridDefault = _snapToGridDefault,
        ShowGridDefault = _showGridDefault,
        IsDarkMode = _isDarkMode,
        FlatLogo = _flatLogo,
        RoundedCorners = _roundedCorners,
        WindowRimVisible = _windowRimVisible,
        AnimationsEnabled = _animationsEnabled,
        ZoomSpeed = _zoomSpeed,
        ConnectionStyle = _connectionStyle,
        DockAutoHideEnabled = _dockAutoHide,
        AutoHideWindowControls = _autoHideWindowControls,
        RecentOnEmptyBoard = _recentOnEmptyBoard,
        BetaFeaturesEnabled = _betaFeaturesEnabled,
        ColorPaletteEnabled = _colorPaletteEnabled,
        CheckForUpdatesAutomatically = _automaticUpdates,
        VideoProfile = _videoProfile,
        DefaultGroupColorHex = _selectedGroupColor,
        GlassEnabled = _glassEnabled,
        GlassTone = _glassTone,
        GlassDarkness = _glassDarkness,
        GlassFrost = _glassFrost,
        GlassEdge = _glassEdge,
        GlassAberration = _glassAberration,
        GlassGlare = _glassGlare,
        GlassGlareAngle = _glassGlareAngle
    };

    /// <summary>
    /// The order matters: the live callback sees the same object that is saved and exposed as
    /// ResultSettings, and the controls are redrawn last from the fields.
    /// </summary>
    private void ApplyNow()
    {
        ResultSettings = BuildSettings();
        _applyLive(ResultSettings);
        SaveSettings(ResultSettings);
        UpdateToggleButtons();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape anywhere in the window closes it unless a child control has already handled the key,
    /// as the text boxes do.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void Changelog_Click(object sender, RoutedEventArgs e) => ShowChildDialog(new ChangelogDialog { Owner = this });

    private void Credits_Click(object sender, RoutedEventArgs e) => ShowChildDialog(new CreditsDialog { Owner = this });

    /// <summary>
    /// True only when the window is neither already closing nor showing a child dialog.
    /// </summary>
    internal static bool ShouldCloseOnDeactivation(bool isClosing, bool childDialogOpen) => !isClosing && !childDialogOpen;

    /// <summary>
    /// Keeps this window open while a modal child is shown. The finally clears the flag even if
    /// ShowDialog throws, or later deactivations would never close the window.
    /// </summary>
    private void ShowChildDialog(Window dialog)
    {
        _childDialogOpen = true;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            _childDialogOpen = false;
        }
    }

    private const string SiteUrl = "https://tabletop.example";
    internal const string SupportUrl = "https://tabletop.example/support";
    /// <summary>
    /// Subtracted from both work area dimensions when sizing the card.
    /// </summary>
    private const double WindowMargin = 56;
    private bool _glassEnabled;
    private string _glassTone = "Dark";
    private double _glassDarkness;
    private double _glassFrost;
    private double _glassEdge;
    private double _glassAberration;
    private double _glassGlare;
    private double _glassGlareAngle;
    /// <summary>
    /// True only inside UpdateToggleButtons while the sliders are being written.
    /// </summary>
    private bool _settingGlass;
    /// <summary>
    /// Debounce timer for slider saves; it stays null until a slider first moves.
    /// </summary>
    private DispatcherTimer? _glassSave;

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler. A failure is logged and
    /// not rethrown, so the dialog stays open.
    /// </summary>
    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppLog.Failure("shell", "Could not open " + SupportUrl, exception);
        }
    }

    // The wordmark is a link to the project website.
    private void SiteMark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from bubbling to the parent elements.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppLog.Failure("shell", "Could not open " + SiteUrl, exception);
        }
    }

    // Keeps the panel's rounded corners as the panel is resized, so it never reads as a sharp
    // window once the height snaps to fit the screen.
    private void CardBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (CardBorder.ActualWidth <= 0 || CardBorder.ActualHeight <= 0)
            return;
        // The TopLeft value of the RadiusPanel resource is used for every corner and for both axes
        // of the clip.
        var radius = ((CornerRadius)FindResource("RadiusPanel")).TopLeft;
        CardBorder.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, CardBorder.ActualWidth, CardBorder.ActualHeight), radius, radius);
    }

    /// <summary>
    /// One row of the shortcuts pane.
    /// </summary>
    private sealed record ShortcutRow(string Key, string Action);

    private sealed record ShortcutCategory(string Name, ShortcutRow[] Rows);

    /// <summary>
    /// Static data that the constructor binds to the shortcuts pane; a new row only needs to be
    /// added here.
    /// </summary>
    private static readonly ShortcutCategory[] ShortcutCategories =
    [
        new("Navigate",
        [
            new ShortcutRow("Wheel", "Zoom"),
            new ShortcutRow("Z + drag left / right", "Scrubby zoom at pointer"),
            new ShortcutRow("Shift + Z + drag", "Precision scrubby zoom"),
            new ShortcutRow("Space + drag", "Pan board"),
            new ShortcutRow("Space", "Frame selection / board"),
            new ShortcutRow("Ctrl+L / F11", "Full screen"),
            new ShortcutRow("Ctrl+Space / Ctrl+F", "Find in board"),
            new ShortcutRow("Ctrl+Shift+Space", "Find a board"),
            new ShortcutRow("T / P", "Sidebar / on top"),
        ]),
        new("Select & transform",
        [
            new ShortcutRow("Ctrl+A", "Select all"),
            new ShortcutRow("Shift + drag", "Keep the move horizontal or vertical"),
            new ShortcutRow("Arrows", "Select next item"),
            new ShortcutRow("Alt+arrows", "Nudge (with Shift, ten times as far)"),
            new ShortcutRow("G", "Move"),
            new ShortcutRow("G → X / Y", "Constrain axis"),
            new ShortcutRow("S", "Scale"),
            new ShortcutRow("Hold Shift", "Precision"),
            new ShortcutRow("Click / Esc / RMB", "Confirm / cancel"),
            new ShortcutRow("Del / X", "Delete"),
        ]),
        new("Connections",
        [
            new ShortcutRow("Port + drag", "Create a connection"),
            new ShortcutRow("Wire end + drag", "Detach or reconnect a wire"),
            new ShortcutRow("Click a wire", "Select it (Shift adds, Del removes)"),
            new ShortcutRow("Hold Y + drag", "Cut the wires crossed"),
        ]),
        new("Arrange & edit",
        [
            new ShortcutRow("Ctrl+C / X / V / D", "Copy / cut / paste / duplicate"),
            new ShortcutRow("Ctrl+Z / Y", "Undo / redo"),
            new ShortcutRow("Ctrl+G", "Group selection"),
            new ShortcutRow("C, then drag", "Crop a photo (R restores it)"),
            new ShortcutRow("Wheel on a selected page", "Scroll a saved web page (Ctrl + wheel on any page)"),
            new ShortcutRow("Page Up / Page Down, Home / End", "Move through the selected page"),
            new ShortcutRow("A", "Arrange in a grid"),
            new ShortcutRow("Ctrl+arrows", "Directional layout"),
            new ShortcutRow("C", "Group colour"),
        ]),
        new("Files & app",
        [
            new ShortcutRow("Ctrl+N / Shift+Ctrl+N", "New board / add note"),
            new ShortcutRow("Ctrl+O / Ctrl+S", "Open / save board"),
            new ShortcutRow("Ctrl+Alt+R", "Open a recent board"),
            new ShortcutRow("Ctrl+Shift+S", "Save board as"),
            new ShortcutRow("Ctrl+Shift+O", "Open source folder"),
            new ShortcutRow("F2", "Rename board"),
            new ShortcutRow("Ctrl+W / Ctrl+,", "Close board / settings"),
            new ShortcutRow("Ctrl+M", "Minimize"),
            new ShortcutRow("Alt+F4 / Alt+X", "Close Tabletop"),
        ]),
        new("Pen tablet & video",
        [
            new ShortcutRow("Pen button + drag", "Pan the board"),
            new ShortcutRow("Hold Ctrl", "Show video timeline controls"),
        ]),
    ];

    /// <summary>
    /// Static, so every new dialog in the same process opens on the pane shown last; ShowCategory
    /// updates it.
    /// </summary>
    private static string _lastCategory = "Appearance";
}

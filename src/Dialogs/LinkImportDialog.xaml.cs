/*
 * Validates a typed web address and records the choices the caller reads after the dialog closes:
 * the Link, whether to scan the page for candidates, and how many of them (20, 40 or 60). The mode
 * and count buttons only set a property and restyle themselves through UpdateMode and UpdateCount.
 * Link is set just before DialogResult becomes true, so it stays null on Cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Wpf = System.Windows.Media;

namespace Corkboard.Dialogs;

/// <summary>Collects a public URL and asks whether to add it or only explore
/// its bounded candidate list.</summary>
public partial class LinkImportDialog : Window
{
    public Uri? Link { get; private set; }
    public bool ExploreCollection { get; private set; }
    /// <summary>
    /// The default of 20 matches the count button UpdateCount highlights at start. The value is
    /// kept even when Single mode is chosen.
    /// </summary>
    public int MaxCandidates { get; private set; } = 20;

    public LinkImportDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => UrlTextBox.Focus();
        // These run once so the toggles, hint, button label and count row match the default
        // properties before any click.
        UpdateMode();
        UpdateCount();
    }

    void Import_Click(object sender, RoutedEventArgs e) => TryImport();

    void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the same way as the Import button. Marking it handled stops the key from
        // routing further.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        TryImport();
    }

    void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Any edit hides a shown error, so the error only reflects the last failed attempt.
        if (ErrorText.Visibility == Visibility.Visible)
            ErrorText.Visibility = Visibility.Collapsed;
    }

    void TryImport()
    {
        if (!Uri.TryCreate(UrlTextBox.Text.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Link is set before DialogResult, which closes the dialog, so the caller always finds it
        // filled on success.
        Link = uri;
        DialogResult = true;
    }
    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    void Single_Click(object sender, RoutedEventArgs e) { ExploreCollection = false; UpdateMode(); }
    void Collect_Click(object sender, RoutedEventArgs e) { ExploreCollection = true; UpdateMode(); }
    void Count20_Click(object sender, RoutedEventArgs e) { MaxCandidates = 20; UpdateCount(); }
    void Count40_Click(object sender, RoutedEventArgs e) { MaxCandidates = 40; UpdateCount(); }
    void Count60_Click(object sender, RoutedEventArgs e) { MaxCandidates = 60; UpdateCount(); }

    void UpdateMode()
    {
        var activeBackground = (Brush)FindResource("ControlActiveBgBrush");
        // Unlike the count buttons, the unselected mode button has no fill.
        Wpf.SolidColorBrush inactiveBackground = Brushes.Transparent;
        var activeForeground = (Brush)FindResource("TextPrimaryBrush");
        var inactiveForeground = (Brush)FindResource("TextMutedBrush");
        SingleButton.Background = ExploreCollection ? inactiveBackground : activeBackground;
        CollectButton.Background = ExploreCollection ? activeBackground : inactiveBackground;
        SingleButton.Foreground = ExploreCollection ? inactiveForeground : activeForeground;
        CollectButton.Foreground = ExploreCollection ? activeForeground : inactiveForeground;
        ModeHint.Text = ExploreCollection
            ? "Scans the page, then lets you choose which references to add."
            : "Adds the linked asset or the page preview directly.";
        ImportButton.Content = ExploreCollection ? "Scan page" : "Add asset";
        // The count only matters for scanning, so its row is hidden in single mode.
        CountSection.Visibility = ExploreCollection ? Visibility.Visible : Visibility.Collapsed;
    }

    void UpdateCount()
    {
        var activeBackground = (Brush)FindResource("ControlActiveBgBrush");
        var inactiveBackground = (Brush)FindResource("CardBgBrush");
        Count20Button.Background = MaxCandidates == 20 ? activeBackground : inactiveBackground;
        Count40Button.Background = MaxCandidates == 40 ? activeBackground : inactiveBackground;
        Count60Button.Background = MaxCandidates == 60 ? activeBackground : inactiveBackground;
    }
}

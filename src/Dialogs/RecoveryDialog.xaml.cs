using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Corkboard.Dialogs;

/// <summary>
/// Lists boards whose copies survived an earlier run and lets them be
/// recovered — or thrown away.
/// </summary>
public partial class RecoveryDialog : Window
{
    /// <summary>What the user chose: nothing (leave it in the recovery
    /// folder), opening the recovered boards, or discarding them.</summary>
    internal enum Decision { Later, Recover, Discard }
    internal Decision Choice { get; private set; }

    /// <summary>
    /// Each board's time is turned into a relative label once here, so the labels do not update
    /// while the dialog stays open.
    /// </summary>
    internal RecoveryDialog(IEnumerable<(string Name, DateTime When)> boards)
    {
        InitializeComponent();

        var rows = boards.Select(board => new Row(board.Name, Ago(board.When))).ToList();
        BoardList.ItemsSource = rows;

        // With an empty list the dialog becomes a notice: only the Recover button remains,
        // relabelled OK.
        if (rows.Count == 0)
        {
            // Every copy turned out to need nothing — say so instead of offering
            // an empty choice.
            TitleText.Text = "Nothing to recover";
            SubtitleText.Text = "Every board was saved, or its copy has already been recovered.";
            SubtitleText.Margin = new Thickness(0, 0, 0, 18);
            ListFrame.Visibility = Visibility.Collapsed;
            RecoverButton.Content = "OK";
            LaterButton.Visibility = Visibility.Collapsed;
            DiscardButton.Visibility = Visibility.Collapsed;
        }
        else if (rows.Count == 1)
        {
            RecoverButton.Content = "Recover board";
        }
        else
        {
            RecoverButton.Content = $"Recover {rows.Count} boards";
        }
    }

    /// <summary>
    /// Utc times are converted to local first; any other kind is treated as already local. For
    /// example 30 minutes ago gives "30 min ago", 3 hours ago today gives its clock time such as
    /// "14:05", and last week gives "d MMM HH:mm". A future time has a negative age and shows "just
    /// now".
    /// </summary>
    internal static string Ago(DateTime date)
    {
        var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        var age = DateTime.Now - local;

        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (local.Date == DateTime.Today) return local.ToString("HH:mm");
        if (local.Date == DateTime.Today.AddDays(-1)) return "yesterday " + local.ToString("HH:mm");
        return local.ToString("d MMM HH:mm");
    }

    void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is no longer down, so the exception is caught and
        // ignored.
        try { DragMove(); } catch (InvalidOperationException) { /* button released between the event and the drag */ }
    }

    void Recover_Click(object sender, RoutedEventArgs e)
    {
        // In the empty notice the OK button maps to Later, so nothing is recovered, yet the result
        // is still true.
        Choice = BoardList.Items.Count == 0 ? Decision.Later : Decision.Recover;
        DialogResult = true;
    }

    void Later_Click(object sender, RoutedEventArgs e)
    {
        Choice = Decision.Later;
        // Later is the only choice that returns false; Choice defaults to Later, so closing any
        // other way reads the same.
        DialogResult = false;
    }

    void Discard_Click(object sender, RoutedEventArgs e)
    {
        Choice = Decision.Discard;
        DialogResult = true;
    }

    /// <summary>
    /// Display row for the list; When holds the text from Ago, not a date.
    /// </summary>
    internal sealed record Row(string Name, string When);
}

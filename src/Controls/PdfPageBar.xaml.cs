/*
 * Keeps a pill of paging controls in step with one PDF item. Attach moves the PropertyChanged
 * subscription onto the new item, and Refresh rereads the label, the enabled state of both buttons
 * and the progress bar whenever the page index, page count or loading flag changes. The previous
 * and next clicks ask the item to load the adjacent page, and the property changes that follow
 * drive the refresh.
 */
using System.ComponentModel;
using System.Windows;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

/// <summary>
/// A PDF card's paging controls: previous / "n of m" / next, with a progress
/// bar while a page is loading.
/// </summary>
public partial class PdfPageBar : System.Windows.Controls.UserControl
{
    public const double PillWidth = 152, PillHeight = 42, Gap = 10;
    private BoardItemViewModel? _item;

    public PdfPageBar()
    {
        InitializeComponent();
    }

    /// <summary>Binds this pill to a PDF item. Safe to re-call.</summary>
    public void Attach(BoardItemViewModel item)
    {
        // Re-attaching the same item only refreshes, so the handler is never subscribed twice.
        if (ReferenceEquals(_item, item))
        {
            Refresh();
            return;
        }

        // Unhooking the old item first stops it from refreshing a bar it no longer owns.
        if (_item != null) _item.PropertyChanged -= Item_PropertyChanged;
        _item = item;
        if (_item != null) _item.PropertyChanged += Item_PropertyChanged;
        Refresh();
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BoardItemViewModel.PdfPageIndex)
                           or nameof(BoardItemViewModel.PdfPageCount)
                           or nameof(BoardItemViewModel.IsPdfLoading))
            Refresh();
    }

    private void Refresh()
    {
        var item = _item;
        if (item is null) return;
        PageLabel.Text = item.PdfPageLabel;
        // Both buttons stay disabled while a page loads, so clicks cannot stack page requests.
        PreviousButton.IsEnabled = !item.IsPdfLoading && item.PdfPageIndex > 0;
        // Needs a known count and a following page: at index 2 of 3 pages, 2 + 1 < 3 is false, so
        // next is disabled.
        NextButton.IsEnabled = !item.IsPdfLoading && item.PdfPageCount > 0
                               && item.PdfPageIndex + 1 < item.PdfPageCount;
        LoadingBar.Visibility = item.IsPdfLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_item is { } item)
            await item.LoadPdfPageAsync(item.PdfPageIndex - 1, 1024);
        e.Handled = true;
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_item is { } item)
            await item.LoadPdfPageAsync(item.PdfPageIndex + 1, 1024);
        e.Handled = true;
    }
}

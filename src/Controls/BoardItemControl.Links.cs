using System.IO;
using System.Windows;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// Clicks that open things - links, Vinted cards, editors, focus on an item - and dropping a file
// into an empty media box.
public partial class BoardItemControl
{
    void BoardItemControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ViewModel is not { } viewModel)
            return;

        // A single click on a Vinted card's status area checks the listing
        if (e.ClickCount == 1 && viewModel.Type == BoardItemType.Link && VintedLink.IsListing(viewModel)
            && App is { } vintedApp && VintedCard.IsHit(viewModel.Width, viewModel.Height,
                e.GetPosition(this), _canvas?.Zoom ?? 1))
        {
            e.Handled = true;
            vintedApp.CheckVintedAsync(viewModel, false);
            return;
        }

        // Everything below needs a double-click.
        if (e.ClickCount < 2)
            return;

        // A double-click on a group's title belongs to the title
        if (e.OriginalSource is DependencyObject { } source && IsInside(source, TitleLayer))
            return;

        switch (viewModel.Type)
        {
            case BoardItemType.Link:
                e.Handled = true;
                OpenLink();
                break;
            case BoardItemType.Note or BoardItemType.Text:
                // A double-click inside an open editor stays with the TextBox for word selection.
                if (!viewModel.IsEditing)
                {
                    e.Handled = true;
                    BeginEditing();
                }
                break;
            default:
                e.Handled = true;
                _canvas?.FocusOnItem(viewModel);
                break;
        }
    }

    // Opens the item's web address, if it has one
    void OpenLink()
    {
        if (ViewModel is { LinkUrl: { Length: > 0 } url })
            SafeLinks.TryOpen(url);
    }

    void LinkOpenButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;   // the press must not start a drag
        OpenLink();
    }

    // An empty image, GIF, video or PDF box accepts a dropped file
    void BoardItemControl_DragOver(object sender, DragEventArgs e)
    {
        // Images and GIFs need no media, videos no video, PDFs no PDF; filled boxes refuse the
        // drop.
        var fillable = ViewModel is { } vm && (vm.Type is BoardItemType.Photo or BoardItemType.Gif && !vm.HasMedia
                                               || vm.Type == BoardItemType.Video && !vm.HasVideo
                                               || vm.Type == BoardItemType.Pdf && !vm.HasPdf);
        e.Effects = fillable && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Not handled when not fillable, so the drop can bubble to the canvas.
        e.Handled = fillable;
    }

    async void BoardItemControl_Drop(object sender, DragEventArgs e)
    {
        if (ViewModel is not { } viewModel || App is not { } appVm
            || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
        // Exactly one existing file the item accepts; anything else leaves the drop unhandled.
        if (paths.Length != 1 || !File.Exists(paths[0]) || !AppViewModel.CanFill(viewModel, paths[0]))
            return;

        e.Handled = true;
        await appVm.FillItemFromFile(viewModel, paths[0]);
    }
}

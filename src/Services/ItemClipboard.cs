using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// What copying a card puts on the clipboard: its picture, its text, its file.
/// </summary>
internal readonly record struct ClipboardPlan(bool Bitmap, bool Text, bool File)
{
    internal bool IsEmpty => !Bitmap && !Text && !File;
}

internal static class ItemClipboard
{
    /// <summary>
    /// The format a card's own Ctrl+V looks for.
    /// </summary>
    private const string SelectionFormat = "Tabletop.SelectionToken";

    /// <summary>
    /// Whether the clipboard holds the selection copied with this exact token.
    /// </summary>
    internal static bool ContainsSelection(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        // Reading the clipboard can throw when another program holds it; that counts as not
        // holding the selection.
        try { return Clipboard.GetData(SelectionFormat) is string stored && stored == token; }
        catch { return false; }
    }

    /// <summary>
    /// What each card type puts on the clipboard when copied on its own.
    /// </summary>
    internal static ClipboardPlan PlanFor(Models.BoardItemType type) => type switch
    {
        // A photo is its picture and its file.
        Models.BoardItemType.Photo => new ClipboardPlan(Bitmap: true, Text: false, File: true),
        // An animated picture is one card; in a file manager it is its own file.
        Models.BoardItemType.Gif => new ClipboardPlan(Bitmap: true, Text: false, File: true),
        // No raster at all. The file is the image.
        Models.BoardItemType.Video => new ClipboardPlan(Bitmap: false, Text: false, File: true),
        // Vector: the bitmap may only be the preview, so the file is the image.
        Models.BoardItemType.Pdf => new ClipboardPlan(Bitmap: false, Text: false, File: true),
        // The saved page is a file too, text behind it.
        Models.BoardItemType.Page => new ClipboardPlan(Bitmap: false, Text: true, File: true),
        // The body is what is asked for.
        Models.BoardItemType.Note or Models.BoardItemType.Text
            => new ClipboardPlan(Bitmap: false, Text: true, File: false),
        // A link is its address.
        Models.BoardItemType.Link => new ClipboardPlan(Bitmap: false, Text: true, File: false),
        _ => default,
    };

    /// <summary>
    /// Copies one card as whatever it really is. Returns whether anything was copied.
    /// </summary>
    internal static bool Copy(ViewModels.BoardItemViewModel item)
        => CopySelection([item]);

    /// <summary>The picture as it appears on the card: its crop, then its rotation.</summary>
    private static BitmapSource Shown(BitmapSource picture, Media.ImageCrop? crop, int rotation)
    {
        // Nothing to change: the original picture is returned as it is, not frozen.
        if (crop is null && rotation == 0) return picture;
        BitmapSource result = crop is { } c
            ? new CroppedBitmap(picture, c.Pixels(picture.PixelWidth, picture.PixelHeight))
            : picture;
        if (rotation != 0) result = new TransformedBitmap(result, new RotateTransform(rotation));
        // Frozen so the clipboard can use it from any thread.
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Copies the selection, with a token marking it so a paste made on this board can restore
    /// it. A single card is also offered as what it really is. Returns whether anything was
    /// copied.
    /// </summary>
    internal static bool CopySelection(IReadOnlyList<ViewModels.BoardItemViewModel> selection, string? token = null)
    {
        if (selection.Count == 0) return false;
        // Only a single card is offered as its picture, text or file.
        var single = selection.Count == 1 ? selection[0] : null;
        // A selection of several cards has an empty plan and can be copied only through its token.
        var plan = single is not null ? PlanFor(single.Type) : default;
        // Nothing to offer at all, so the clipboard is left as it was.
        if (plan.IsEmpty && string.IsNullOrEmpty(token)) return false;

        try
        {
            var data = new DataObject();
            var offered = false;

            if (!string.IsNullOrEmpty(token))
            {
                // The token is stored as a string in this private format, which ContainsSelection
                // compares exactly.
                data.SetData(SelectionFormat, token);
                offered = true;
            }

            if (plan.Bitmap)
            {
                // The full-resolution picture as it shows; a photo keeps its crop, and the
                // rotation applies to every picture.
                var picture = single?.FullPicture(8192)
                              ?? single?.Image;
                if (picture is not null)
                {
                    // Only a photo keeps its crop; every picture is rotated.
                    data.SetImage(Shown(picture, single!.Type == Models.BoardItemType.Photo
                                                     ? single.Crop
                                                     : null, single.Rotation));
                    offered = true;
                }
            }

            if (plan.Text)
            {
                var text = TextFor(single);
                if (!string.IsNullOrEmpty(text))
                {
                    data.SetText(text);
                    offered = true;
                }
            }

            if (plan.File)
            {
                // The media as what it is: a movie as a movie.
                var file = FileFor(single);
                if (file is not null)
                {
                    // The temporary file has to outlive the copy, because another program may
                    // paste it later.
                    MediaTempFiles.KeepForClipboard(file);
                    data.SetFileDropList(new System.Collections.Specialized.StringCollection { file });
                    offered = true;
                }
            }

            // Each part is offered only if it could be produced, so a plan that comes out with
            // nothing leaves the clipboard untouched.
            if (!offered) return false;

            // Left on the clipboard after the app exits, which is the point of a copy.
            Clipboard.SetDataObject(data, copy: true);
            return true;
        }
        catch (Exception ex)
        {
            // The host can always refuse the clipboard.
            AppLog.Failure("clipboard", "Could not copy the selected cards", ex);
            return false;
        }
    }

    /// <summary>
    /// The text a card puts on the clipboard. A note is what the user wrote; a link or a page
    /// offers its web address.
    /// </summary>
    private static string? TextFor(ViewModels.BoardItemViewModel? item)
        => item?.Type switch
        {
            // A note is text.
            Models.BoardItemType.Note or Models.BoardItemType.Text => item.NoteText,
            // A link or a page offers its address.
            Models.BoardItemType.Link or Models.BoardItemType.Page => item.LinkUrl,
            _ => item?.NoteText,
        };

    /// <summary>
    /// The file a card puts on the clipboard, if it has one.
    /// </summary>
    private static string? FileFor(ViewModels.BoardItemViewModel? item)
        => item?.Type switch
        {
            Models.BoardItemType.Video when item.HasVideo => item.EnsureVideoTempFile(),
            Models.BoardItemType.Pdf when item.HasPdf => item.EnsurePdfTempFile(),
            // The saved copy of the page.
            Models.BoardItemType.Page => item.EnsurePageFile(),
            // What is shown, so the file matches the preview.
            Models.BoardItemType.Photo when item.HasMedia => item.EnsureShownFile(),
            Models.BoardItemType.Gif when item.HasMedia => item.EnsureMediaFile(),
            _ => null,
        };
}

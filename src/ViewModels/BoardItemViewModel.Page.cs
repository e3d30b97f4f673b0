using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>
/// A saved web page: its full-length picture cut into tiles of <see cref="PageTileHeight"/>
/// rows, scrolled inside the card, with the page's web archive when one was kept.
/// </summary>
public partial class BoardItemViewModel
{
    private IReadOnlyList<byte[]> _pageTiles = [];
    private BitmapSource?[]? _tileImages;

    /// <summary>Encoded tiles, top to bottom.</summary>
    public IReadOnlyList<byte[]> PageTiles => _pageTiles;
    /// <summary>The page's width and height in its own pixels.</summary>
    public int PageWidth { get; private set; }
    public int PageHeight { get; private set; }
    public int PageTileHeight { get; private set; }
    /// <summary>The page as a web archive (MHTML); null when none was kept.</summary>
    public byte[]? PageArchive { get; private set; }

    public bool HasPage => _pageTiles.Count > 0 && PageWidth > 0 && PageHeight > 0 && PageTileHeight > 0;

    /// <summary>How far down the page the card shows, in page pixels; see <see cref="PageScrollClamped"/>.</summary>
    [ObservableProperty] private double pageScrollY;

    /// <summary>How many page pixels the card shows top to bottom at its current shape.</summary>
    public double PageViewHeight => Width > 0 && PageWidth > 0 ? Height * PageWidth / Width : 0;

    public double MaxPageScroll => Math.Max(0, PageHeight - PageViewHeight);

    /// <summary>The scroll position kept inside the page, however the card has been resized since.</summary>
    public double PageScrollClamped => Math.Clamp(PageScrollY, 0, MaxPageScroll);

    public void SetPage(byte[]? archive, IReadOnlyList<byte[]> tiles, int width, int height, int tileHeight)
    {
        PageArchive = archive;
        _pageTiles = tiles;
        _tileImages = null;
        PageWidth = width;
        PageHeight = height;
        PageTileHeight = tileHeight;
        OnPropertyChanged(nameof(PageArchive));
        OnPropertyChanged(nameof(PageTiles));
        OnPropertyChanged(nameof(PageWidth));
        OnPropertyChanged(nameof(PageHeight));
        OnPropertyChanged(nameof(PageTileHeight));
        OnPropertyChanged(nameof(HasPage));
    }

    public void ScrollPageBy(double pagePixels) => ScrollPageTo(PageScrollClamped + pagePixels);

    public void ScrollPageTo(double pageY) => PageScrollY = Math.Clamp(pageY, 0, MaxPageScroll);

    /// <summary>Tile <paramref name="index"/> decoded, kept until the card's media is released.</summary>
    public BitmapSource? PageTile(int index)
    {
        if (index < 0 || index >= _pageTiles.Count) return null;
        _tileImages ??= new BitmapSource?[_pageTiles.Count];
        return _tileImages[index] ??= DecodeBytes(_pageTiles[index], 0);
    }

    /// <summary>
    /// The part of the page in view, as one JPEG: what a reader that knows nothing of pages
    /// shows. Null without a page. Safe off the UI thread.
    /// </summary>
    public (byte[] Bytes, string Extension)? PageView()
    {
        if (!HasPage) return null;
        var tiles = _pageTiles;
        int width = PageWidth, tileHeight = PageTileHeight;
        var top = (int)Math.Floor(PageScrollClamped);
        var rows = (int)Math.Min(PageHeight - top, Math.Ceiling(PageViewHeight > 0 ? PageViewHeight : PageHeight));
        if (rows <= 0) return null;
        try
        {
            var stride = width * 4;
            var pixels = new byte[stride * rows];
            for (var i = top / tileHeight; i < tiles.Count && i * tileHeight < top + rows; i++)
            {
                if (DecodeBytes(tiles[i], 0) is not { } decoded) continue;
                var tile = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
                // The rows of this tile that fall inside the view.
                var from = Math.Max(top, i * tileHeight) - i * tileHeight;
                var to = Math.Min(top + rows, i * tileHeight + tileHeight) - i * tileHeight;
                to = Math.Min(to, tile.PixelHeight);
                var copyWidth = Math.Min(width, tile.PixelWidth);
                if (to <= from || copyWidth <= 0) continue;
                tile.CopyPixels(new Int32Rect(0, from, copyWidth, to - from), pixels,
                    stride, (i * tileHeight + from - top) * stride);
            }
            var view = BitmapSource.Create(width, rows, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(view));
            using var output = new MemoryStream();
            encoder.Save(output);
            return (output.ToArray(), ".jpg");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Failure("media.page", "Could not draw the part of a saved page in view", ex);
            return null;
        }
    }

    private void CopyPageFrom(BoardItemViewModel other)
    {
        if (!ReferenceEquals(_pageTiles, other._pageTiles) || !ReferenceEquals(PageArchive, other.PageArchive))
        {
            SetPage(other.PageArchive, other._pageTiles, other.PageWidth, other.PageHeight, other.PageTileHeight);
            _tileImages = other._tileImages is { } decoded ? [.. decoded] : null;
        }
        PageScrollY = other.PageScrollY;
    }
}

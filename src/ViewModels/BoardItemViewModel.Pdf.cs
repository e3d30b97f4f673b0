using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Services;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace Corkboard.ViewModels;

/// <summary>A PDF card shows one page at a time, rendered through PDFium.</summary>
public partial class BoardItemViewModel
{
    /// <summary>Pixels across the page's shorter side when no width is asked for.</summary>
    private const int DefaultPdfPageWidth = 1024;

    [ObservableProperty] private BitmapSource? pdfPageImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PdfPageLabel))] private int pdfPageIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PdfPageLabel))] private int pdfPageCount;
    [ObservableProperty] private bool isPdfLoading;

    private int _pdfGeneration;
    private bool _pdfFailed;

    /// <summary>"3 of 12"; empty until the document has been read.</summary>
    public string PdfPageLabel => PdfPageCount > 0 ? $"{PdfPageIndex + 1} of {PdfPageCount}" : "";

    /// <summary>
    /// Renders page <paramref name="index"/> (kept inside the document) with its shorter side
    /// <paramref name="width"/> pixels, off the UI thread. A later call supersedes an earlier one
    /// still running.
    /// </summary>
    public async Task LoadPdfPageAsync(int index, int width = DefaultPdfPageWidth)
    {
        if (!HasPdf) return;
        var generation = ++_pdfGeneration;
        index = PdfPageCount > 0 ? Math.Clamp(index, 0, PdfPageCount - 1) : Math.Max(0, index);
        IsPdfLoading = true;
        try
        {
            var page = await Task.Run(() => RenderPdfPage(index, Math.Max(16, width)));
            if (generation != _pdfGeneration) return;
            if (page is not { } rendered)
            {
                _pdfFailed = true;
                // An unread document keeps the page it was asked to show, so saving doesn't lose it.
                if (PdfPageCount == 0) PdfPageIndex = index;
                return;
            }
            _pdfFailed = false;
            PdfPageCount = rendered.Count;
            PdfPageIndex = rendered.Index;
            PdfPageImage = rendered.Image;
        }
        finally
        {
            if (generation == _pdfGeneration) IsPdfLoading = false;
        }
    }

    private (BitmapSource Image, int Index, int Count)? RenderPdfPage(int index, int width)
    {
        if (ReadPdfBytes() is not { Length: > 0 } bytes) return null;
        try
        {
            using var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(width, width * 4));
            var count = reader.GetPageCount();
            if (count <= 0) return null;
            index = Math.Clamp(index, 0, count - 1);
            using var page = reader.GetPageReader(index);
            // Unprinted parts of a page come back transparent; they show as white paper.
            var pixels = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
            int pixelWidth = page.GetPageWidth(), pixelHeight = page.GetPageHeight();
            var image = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, pixelWidth * 4);
            image.Freeze();
            return (image, index, count);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Failure("media.pdf", $"Could not render page {index + 1} of a PDF", ex);
            return null;
        }
    }

    /// <summary>A new document starts unread.</summary>
    private void ResetPdf()
    {
        _pdfGeneration++;
        _pdfFailed = false;
        IsPdfLoading = false;
        PdfPageImage = null;
        PdfPageCount = 0;
        PdfPageIndex = 0;
    }
}

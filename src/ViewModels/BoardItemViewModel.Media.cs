using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Models;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>
/// A card's media: held as bytes (embedded in the board) or linked to a file on disk, read back
/// on demand, and written to session temp files when another program needs a path.
/// </summary>
public partial class BoardItemViewModel
{
    private byte[]? _mediaBytes;
    private string _mediaExtension = "";
    private string? _linkedMediaPath;
    private byte[]? _videoBytes;
    private string _videoExtension = "";
    private string? _linkedVideoPath;
    private byte[]? _pdfBytes;
    private string? _linkedPdfPath;
    private byte[]? _previewBytes;
    private string _previewExtension = "";
    private BitmapSource? _previewImage;

    /// <summary>Embedded picture bytes; null when the picture is linked or absent.</summary>
    public byte[]? MediaBytes => _mediaBytes;
    /// <summary>The picture's extension with its dot, such as ".jpg".</summary>
    public string MediaExtension => _mediaExtension;
    public string? LinkedMediaPath => _linkedMediaPath;
    public byte[]? VideoBytes => _videoBytes;
    public string VideoExtension => _videoExtension;
    public string? LinkedVideoPath => _linkedVideoPath;
    public string? LinkedPdfPath => _linkedPdfPath;

    /// <summary>The file the media first came from, when known.</summary>
    [ObservableProperty] private string? sourceFilePath;

    /// <summary>A video's length as shown on its badge, such as "1:15".</summary>
    [ObservableProperty] private string durationLabel = "";

    /// <summary>Asset-cache scope of the board this card is on; see <see cref="Services.CacheScope"/>.</summary>
    internal string CacheScope { get; set; } = Services.CacheScope.Unsaved;

    public bool HasMedia => _mediaBytes is not null || _linkedMediaPath is not null;
    public bool HasVideo => _videoBytes is not null || _linkedVideoPath is not null;
    public bool HasPdf => _pdfBytes is not null || _linkedPdfPath is not null;

    /// <summary>
    /// Holds a picture (photo or GIF) in the board itself. Where the bytes came from is not
    /// known here: the caller sets <see cref="SourceFilePath"/> afterwards when it knows.
    /// </summary>
    public void SetMedia(byte[] bytes, string extension)
    {
        _mediaBytes = bytes;
        _linkedMediaPath = null;
        _mediaExtension = NormalizeExtension(extension);
        SourceFilePath = null;
        MediaReplaced();
    }

    /// <summary>Links a picture to its file on disk; the file becomes the card's source.</summary>
    public void SetLinkedMedia(string path, string extension)
    {
        _linkedMediaPath = path;
        _mediaBytes = null;
        _mediaExtension = NormalizeExtension(extension);
        SourceFilePath = path;
        MediaReplaced();
    }

    public void SetVideo(byte[] bytes, string extension)
    {
        _videoBytes = bytes;
        _linkedVideoPath = null;
        _videoExtension = NormalizeExtension(extension);
        SourceFilePath = null;
        VideoReplaced();
    }

    public void SetLinkedVideo(string path, string extension)
    {
        _linkedVideoPath = path;
        _videoBytes = null;
        _videoExtension = NormalizeExtension(extension);
        SourceFilePath = path;
        VideoReplaced();
    }

    /// <summary>Holds a PDF in the board; <paramref name="sourcePath"/> is where it came from, if known.</summary>
    public void SetPdf(byte[] bytes, string? sourcePath)
    {
        _pdfBytes = bytes;
        _linkedPdfPath = null;
        SourceFilePath = sourcePath;
        PdfReplaced();
    }

    public void SetLinkedPdf(string path)
    {
        _linkedPdfPath = path;
        _pdfBytes = null;
        SourceFilePath = path;
        PdfReplaced();
    }

    /// <summary>
    /// The embedded bytes, or the linked file's bytes; null when there is neither or the file
    /// can't be read. Safe off the UI thread.
    /// </summary>
    public byte[]? ReadMediaBytes() => _mediaBytes ?? ReadFile(_linkedMediaPath);

    public byte[]? ReadVideoBytes() => _videoBytes ?? ReadFile(_linkedVideoPath);

    public byte[]? ReadPdfBytes() => _pdfBytes ?? ReadFile(_linkedPdfPath);

    private static byte[]? ReadFile(string? path)
    {
        if (path is null) return null;
        try { return File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrEmpty(extension)) return "";
        extension = extension.ToLowerInvariant();
        return extension.StartsWith('.') ? extension : "." + extension;
    }

    private void MediaReplaced()
    {
        OnPropertyChanged(nameof(MediaBytes));
        OnPropertyChanged(nameof(MediaExtension));
        OnPropertyChanged(nameof(LinkedMediaPath));
        // Notified even when it stays true: replaced media is a document change.
        OnPropertyChanged(nameof(HasMedia));
        ResetPicture();
        if (IsInView) SetInView(true, OnScreenWidth);
    }

    private void VideoReplaced()
    {
        OnPropertyChanged(nameof(VideoBytes));
        OnPropertyChanged(nameof(VideoExtension));
        OnPropertyChanged(nameof(LinkedVideoPath));
        OnPropertyChanged(nameof(HasVideo));
        // A card on screen learns at once whether its new video plays.
        if (IsInView) SetInView(true, OnScreenWidth);
    }

    private void PdfReplaced()
    {
        OnPropertyChanged(nameof(LinkedPdfPath));
        OnPropertyChanged(nameof(HasPdf));
        ResetPdf();
    }

    /// <summary>
    /// The key a video's poster is cached under: its file when it has one, so every view of
    /// the same file shares a poster; otherwise the card itself.
    /// </summary>
    public string PosterCacheKey => _linkedVideoPath ?? SourceFilePath ?? "item:" + Id;

    // ---- Link previews ----------------------------------------------------------

    public byte[]? PreviewBytes => _previewBytes;
    public string PreviewExtension => _previewExtension;
    public bool HasPreview => _previewBytes is { Length: > 0 };

    /// <summary>A link's preview picture, decoded on first use.</summary>
    public BitmapSource? PreviewImage => _previewImage ??= HasPreview ? DecodeBytes(_previewBytes!, PreviewDecodeWidth) : null;

    private const int PreviewDecodeWidth = 640;

    public void SetPreview(byte[] bytes, string extension)
    {
        _previewBytes = bytes;
        _previewExtension = NormalizeExtension(extension);
        _previewImage = null;
        OnPropertyChanged(nameof(PreviewBytes));
        OnPropertyChanged(nameof(PreviewExtension));
        OnPropertyChanged(nameof(PreviewImage));
        OnPropertyChanged(nameof(HasPreview));
    }

    // ---- Session temp files -------------------------------------------------------

    /// <summary>
    /// A file holding the picture: the linked file when it is there, otherwise the bytes written
    /// to a session temp file. Null when the card has no picture.
    /// </summary>
    public string? EnsureMediaFile()
    {
        if (_linkedMediaPath is { } linked && File.Exists(linked)) return linked;
        return _mediaBytes is { } bytes ? WriteTempFile(bytes, _mediaExtension) : null;
    }

    /// <summary>A file holding the picture as the card shows it: cropped and turned.</summary>
    public string? EnsureShownFile()
    {
        if (Crop is null && Rotation == 0) return EnsureMediaFile();
        return ShownPart() is { } shown ? WriteTempFile(shown.Bytes, shown.Extension) : EnsureMediaFile();
    }

    public string? EnsureVideoTempFile()
    {
        if (_linkedVideoPath is { } linked && File.Exists(linked)) return linked;
        return _videoBytes is { } bytes ? WriteTempFile(bytes, _videoExtension) : null;
    }

    public string? EnsurePdfTempFile()
    {
        if (_linkedPdfPath is { } linked && File.Exists(linked)) return linked;
        return _pdfBytes is { } bytes ? WriteTempFile(bytes, ".pdf", "pdf") : null;
    }

    /// <summary>The saved page: its web archive when it has one, else the part in view as a picture.</summary>
    public string? EnsurePageFile()
    {
        if (PageArchive is { Length: > 0 } archive) return WriteTempFile(archive, ".mhtml");
        return PageView() is { } view ? WriteTempFile(view.Bytes, view.Extension) : null;
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> once under a name taken from the card's source and the
    /// bytes' digest, and registers the file for deletion at the end of the session.
    /// </summary>
    private string? WriteTempFile(byte[] bytes, string extension, string? folder = null)
    {
        try
        {
            var directory = folder is null ? MediaTempFiles.Directory : Path.Combine(MediaTempFiles.Directory, folder);
            Directory.CreateDirectory(directory);
            var stem = Path.GetFileNameWithoutExtension(SourceFilePath);
            if (string.IsNullOrWhiteSpace(stem)) stem = Type.ToString();
            var digest = MediaAssetIdentity.For(bytes).Digest[..12].ToLowerInvariant();
            var path = Path.Combine(directory, $"{stem}-{digest}{extension}");
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            return MediaTempFiles.Register(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Failure("media", "Could not write a temporary copy of a card's media", ex);
            return null;
        }
    }

    // ---- Derived pictures -----------------------------------------------------------

    /// <summary>
    /// The photo as the card shows it, cropped and turned, encoded as a file's bytes; null when
    /// there is nothing to show or the picture can't be decoded. Safe off the UI thread.
    /// </summary>
    public (byte[] Bytes, string Extension)? ShownPart()
    {
        if (!HasMedia) return null;
        var crop = Type == BoardItemType.Photo ? Crop : null;
        var rotation = Rotation;
        if (crop is null && rotation == 0)
            return ReadMediaBytes() is { } whole ? (whole, _mediaExtension) : null;
        if (AssetKey() is not { } asset) return null;
        var derived = ImageDerivedCache.GetOrCreate($"{asset}|shown|{crop}|{rotation}", () =>
        {
            try
            {
                if (ReadMediaBytes() is not { } bytes) return null;
                BitmapSource picture = DecodeUpright(new MemoryStream(bytes, false), 0);
                if (crop is { } c) picture = new CroppedBitmap(picture, c.Pixels(picture.PixelWidth, picture.PixelHeight));
                if (rotation != 0) picture = new TransformedBitmap(picture, new RotateTransform(rotation));
                var jpeg = _mediaExtension is ".jpg" or ".jpeg";
                BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(picture));
                using var output = new MemoryStream();
                encoder.Save(output);
                return (output.ToArray(), jpeg ? ".jpg" : ".png");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Failure("media.image", "Could not render the shown part of a photo", ex);
                return null;
            }
        });
        return derived is { } part ? (part.Bytes, part.Type) : null;
    }

    /// <summary>
    /// The whole picture, uncropped and unturned, with its longer side at most
    /// <paramref name="maxSide"/> pixels; null when it can't be read.
    /// </summary>
    public BitmapSource? FullPicture(int maxSide) => ReadMediaBytes() is { } bytes ? FullPicture(bytes, maxSide) : null;

    /// <summary>
    /// A picture's encoded <paramref name="bytes"/> decoded whole and upright, with its longer
    /// side at most <paramref name="maxSide"/> pixels; null when they can't be read.
    /// </summary>
    internal static BitmapSource? FullPicture(byte[] bytes, int maxSide)
    {
        try
        {
            var (width, height) = PixelSizeOf(bytes, null);
            // The longer side is held to maxSide; the decode is asked for by width.
            var scale = Math.Min(1, maxSide / (double)Math.Max(1, Math.Max(width, height)));
            return DecodeUpright(new MemoryStream(bytes, false), scale < 1 ? Math.Max(1, (int)Math.Round(width * scale)) : 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Failure("media.image", "Could not decode a card's picture", ex);
            return null;
        }
    }

    /// <summary>A picture already in memory for a list row, without decoding anything.</summary>
    public ImageSource? CachedThumbnail() => Type switch
    {
        BoardItemType.Gif => (ImageSource?)GifSource ?? Image,
        BoardItemType.Pdf => PdfPageImage,
        BoardItemType.Link => _previewImage,
        BoardItemType.Page => _tileImages is { Length: > 0 } tiles ? tiles[0] : null,
        BoardItemType.Video => VideoPosterService.TryGetCached(PosterCacheKey),
        _ => Image ?? (_assetKey is { } asset ? ImageDecodeService.Instance.Get(PictureKey(asset, ImageDecodeService.BaseLevelWidth)) : null),
    };

    /// <summary>Decodes encoded picture bytes to a frozen bitmap, at <paramref name="width"/> pixels wide when above zero; null when they don't decode.</summary>
    private static BitmapSource? DecodeBytes(byte[] bytes, int width)
    {
        try { return DecodeUpright(new MemoryStream(bytes, false), width); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Failure("media.image", "Could not decode a picture", ex);
            return null;
        }
    }

    /// <summary>Takes on another card's media by reference, notifying only what changed.</summary>
    private void CopyMediaFrom(BoardItemViewModel other)
    {
        if (!ReferenceEquals(_mediaBytes, other._mediaBytes) || _linkedMediaPath != other._linkedMediaPath || _mediaExtension != other._mediaExtension)
        {
            _mediaBytes = other._mediaBytes;
            _linkedMediaPath = other._linkedMediaPath;
            _mediaExtension = other._mediaExtension;
            MediaReplaced();
            // The other card's decoded picture is the same picture; it shows until a sharper one lands.
            _assetKey = other._assetKey;
            _nativeWidth = other._nativeWidth;
            _nativeHeight = other._nativeHeight;
            Image = other.Image;
            GifSource = other.GifSource;
        }
        if (!ReferenceEquals(_videoBytes, other._videoBytes) || _linkedVideoPath != other._linkedVideoPath || _videoExtension != other._videoExtension)
        {
            _videoBytes = other._videoBytes;
            _linkedVideoPath = other._linkedVideoPath;
            _videoExtension = other._videoExtension;
            VideoReplaced();
        }
        if (!ReferenceEquals(_pdfBytes, other._pdfBytes) || _linkedPdfPath != other._linkedPdfPath)
        {
            _pdfBytes = other._pdfBytes;
            _linkedPdfPath = other._linkedPdfPath;
            PdfReplaced();
        }
        // A copy whose page was never drawn or was let go leaves the same page drawn here.
        if (PdfPageIndex != other.PdfPageIndex || other.PdfPageImage is not null && !ReferenceEquals(PdfPageImage, other.PdfPageImage))
        {
            PdfPageCount = other.PdfPageCount;
            PdfPageIndex = other.PdfPageIndex;
            PdfPageImage = other.PdfPageImage;
        }
        if (!ReferenceEquals(_previewBytes, other._previewBytes))
        {
            if (other._previewBytes is { } preview) SetPreview(preview, other._previewExtension);
            else
            {
                _previewBytes = null;
                _previewImage = null;
                OnPropertyChanged(nameof(PreviewBytes));
                OnPropertyChanged(nameof(PreviewImage));
                OnPropertyChanged(nameof(HasPreview));
            }
            _previewImage ??= other._previewImage;
        }
        CopyPageFrom(other);
        SourceFilePath = other.SourceFilePath;
        DurationLabel = other.DurationLabel;
    }
}

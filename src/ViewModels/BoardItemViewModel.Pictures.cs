using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.Services;

namespace Corkboard.ViewModels;

/// <summary>
/// A card's decoded pictures: the photo at the width the canvas asks for (through
/// <see cref="ImageDecodeService"/>), a sharp window over it for deep zoom (through
/// <see cref="PhotoRegionService"/>), a GIF's first frame, and whether a video or GIF is large
/// enough on screen to play. Everything decoded is let go once the card has been out of view
/// for a while.
/// </summary>
public partial class BoardItemViewModel
{
    /// <summary>Widest decode when the picture's own width is not known yet.</summary>
    private const int MaxDetailWidth = 8192;

    /// <summary>The photo decoded at the current detail step.</summary>
    [ObservableProperty] private BitmapSource? image;

    /// <summary>A GIF's picture, loaded from its file: <c>UriSource.LocalPath</c> is where its frames are read from.</summary>
    [ObservableProperty] private BitmapImage? gifSource;

    [ObservableProperty] private bool isInView;
    [ObservableProperty] private double onScreenWidth;
    /// <summary>Large enough on screen for a video or GIF to move (with hysteresis, see <see cref="PlaybackPolicy"/>).</summary>
    [ObservableProperty] private bool isLargeEnoughToPlay;
    /// <summary>A video's decoder stays open: while it is large enough in view, and for a grace time after it leaves.</summary>
    [ObservableProperty] private bool keepDecoderOpen;

    private string? _assetKey;
    private bool _assetKeyPending;
    private int _nativeWidth, _nativeHeight;
    private double _detailWidth, _detailDistance;
    private string? _wantedKey;
    private string? _shownKey;
    private bool _pictureFailed;
    private bool _gifLoading, _gifFailed;
    private int _gifWidth;
    private DateTime _lastSeenUtc = DateTime.UtcNow;

    private Rect? _photoOverlay;
    private Rect _viewport = Rect.Empty;
    private double _physicalScale;
    private PhotoRegionSource? _regionSource;
    private bool _regionProbing, _regionUnsupported, _regionAsked;
    private string? _regionKey;
    private PhotoRegionLease? _regionLease;

    /// <summary>The sharp window over part of the photo for deep zoom; null when the whole picture suffices.</summary>
    internal PhotoRegionFrame? RegionalPicture => _regionLease?.Frame;

    /// <summary>A hold on the current regional window that the caller disposes when done drawing it.</summary>
    internal PhotoRegionLease? AcquireRegionalPicture() => _regionLease?.Frame.Retain();

    /// <summary>True while the crop tool draws this photo's whole picture itself.</summary>
    public bool PhotoInCropOverlay => _photoOverlay is not null;

    /// <summary>
    /// Shows the whole picture at <paramref name="picture"/> (world units) while the crop tool is
    /// open; null returns to the card's own frame and crop.
    /// </summary>
    public void SetPhotoOverlay(Rect? picture)
    {
        _photoOverlay = picture;
        OnPropertyChanged(nameof(PhotoInCropOverlay));
        OnPictureGeometryChanged();
    }

    /// <summary>
    /// How wide, in board units, the whole picture is laid out: wider than the card when a crop
    /// shows only part of it. Times the zoom it is the decode width the canvas asks for.
    /// </summary>
    public double PictureWidth
    {
        get
        {
            if (_photoOverlay is { } overlay) return overlay.Width;
            if (Type is not (BoardItemType.Photo or BoardItemType.Gif)) return Width;
            var (pixelWidth, pixelHeight) = _nativeWidth > 0 ? (_nativeWidth, _nativeHeight)
                : Image is { PixelWidth: > 0, PixelHeight: > 0 } shown ? (shown.PixelWidth, shown.PixelHeight) : (0, 0);
            if (pixelWidth <= 0 || pixelHeight <= 0 || Width <= 0 || Height <= 0)
                return (IsOnItsSide ? Height : Width) / (Crop?.Width ?? 1);
            return PhotoViewMapping.Create(Width, Height, Type == BoardItemType.Photo ? Crop : null, IsOnItsSide, pixelWidth, pixelHeight).FullImage.Width;
        }
    }

    /// <summary>
    /// True once the card shows the picture it last asked for (or there is nothing to ask for),
    /// so an export can wait for every picture to land.
    /// </summary>
    public bool HasWantedPicture => Type switch
    {
        BoardItemType.Photo => !HasMedia || _pictureFailed || (_wantedKey is not null && _shownKey == _wantedKey),
        BoardItemType.Gif => !HasMedia || _gifFailed || GifSource is not null,
        BoardItemType.Pdf => !HasPdf || _pdfFailed || (PdfPageImage is not null && !IsPdfLoading),
        _ => true,
    };

    /// <summary>
    /// Where the card is on screen: in view or not, and how many device pixels wide. Decides
    /// whether a video or GIF plays and keeps its decoder.
    /// </summary>
    public void SetInView(bool inView, double onScreenWidth = 0)
    {
        _lastSeenUtc = DateTime.UtcNow;
        IsInView = inView;
        OnScreenWidth = onScreenWidth;
        IsLargeEnoughToPlay = CanPlay && PlaybackPolicy.ShouldPlay(inView, onScreenWidth, IsLargeEnoughToPlay);
        // Out of view the decoder is kept until ReleaseIdleMedia finds the grace time over.
        if (inView) KeepDecoderOpen = Type == BoardItemType.Video && HasVideo && IsLargeEnoughToPlay;
        if (inView && Type == BoardItemType.Pdf && HasPdf && PdfPageImage is null && !IsPdfLoading && !_pdfFailed)
            _ = LoadPdfPageAsync(PdfPageIndex);
    }

    private bool CanPlay => Type switch
    {
        BoardItemType.Video => HasVideo,
        BoardItemType.Gif => HasMedia,
        _ => false,
    };

    /// <summary>
    /// Asks for the picture at <paramref name="pixelWidth"/> device pixels, rounded up the
    /// <see cref="DetailLadder"/>; cards nearer the view's centre decode first.
    /// </summary>
    public void SetDetail(double pixelWidth, double distanceFromCentre)
    {
        _detailWidth = pixelWidth;
        _detailDistance = distanceFromCentre;
        if (Type == BoardItemType.Photo) RequestPicture();
        else if (Type == BoardItemType.Gif) RequestGif();
    }

    /// <summary>
    /// Drops every decode this card has queued, so nothing lands for a card that left, and lets
    /// go of its regional window, which only serves a card on screen.
    /// </summary>
    public void ReleaseImageRequests()
    {
        ImageDecodeService.Instance.CancelOwner(this);
        DropRegion();
        if (_shownKey != _wantedKey) _wantedKey = null;
    }

    /// <summary>
    /// Lets go of decoded media once the card has been out of view for longer than
    /// <paramref name="grace"/>; it is decoded again when it comes back.
    /// </summary>
    public void ReleaseIdleMedia(TimeSpan grace)
    {
        if (IsInView || DateTime.UtcNow - _lastSeenUtc < grace) return;
        KeepDecoderOpen = false;
        ReleaseImageRequests();
        _wantedKey = _shownKey = null;
        Image = null;
        GifSource = null;
        if (PdfPageImage is not null && !IsPdfLoading) PdfPageImage = null;
        _tileImages = null;
    }

    /// <summary>
    /// Picks the regional window for the part of the photo in <paramref name="worldViewport"/> at
    /// <paramref name="devicePxPerUnit"/>; <c>(Rect.Empty, 0)</c> asks for the whole picture only.
    /// </summary>
    public void UpdatePhotoView(Rect worldViewport, double devicePxPerUnit)
    {
        _viewport = worldViewport;
        _physicalScale = devicePxPerUnit;
        if (Type != BoardItemType.Photo || !HasMedia || worldViewport.IsEmpty || devicePxPerUnit <= 0 || _regionUnsupported)
        {
            DropRegion();
            return;
        }
        if (_regionSource is not { } source)
        {
            ProbeRegionSource();
            return;
        }
        var frame = _photoOverlay ?? new Rect(X, Y, Width, Height);
        var mapping = _photoOverlay is null
            ? PhotoViewMapping.Create(Width, Height, Crop, IsOnItsSide, source.Width, source.Height)
            : PhotoViewMapping.Create(frame.Width, frame.Height, null, false, source.Width, source.Height);
        var plan = mapping.Plan(source, worldViewport, devicePxPerUnit, frame.X, frame.Y, frame.Width, frame.Height,
            _photoOverlay is null ? Rotation : 0, _regionLease is not null);
        if (plan is null)
        {
            DropRegion();
            return;
        }
        // Asked for already, or showing it now.
        if (plan.Key == _regionKey) return;
        _regionKey = plan.Key;
        _regionAsked = true;
        var centre = new Point(worldViewport.X + worldViewport.Width / 2, worldViewport.Y + worldViewport.Height / 2);
        var priority = (new Point(frame.X + frame.Width / 2, frame.Y + frame.Height / 2) - centre).Length;
        PhotoRegionService.Instance.Request(this, plan, priority, (lease, failed) => OnUi(() => RegionArrived(plan, lease, failed)));
    }

    private void RegionArrived(PhotoRegionPlan plan, PhotoRegionLease? lease, bool failed)
    {
        if (plan.Key != _regionKey)
        {
            lease?.Dispose();
            return;
        }
        if (lease is null)
        {
            _regionKey = null;
            // A source the regional decoder can't read falls back to the ordinary picture for
            // good; a full budget or queue waits for room and asks again.
            if (failed) _regionUnsupported = true;
            else PhotoRegionService.Instance.WaitForCapacity(this, plan, () => OnUi(() => UpdatePhotoView(_viewport, _physicalScale)));
            return;
        }
        var retired = _regionLease;
        _regionLease = lease;
        OnPropertyChanged(nameof(RegionalPicture));
        retired?.Dispose();
    }

    private void DropRegion()
    {
        // Nothing asked for, waiting or held: the common case for a picture small on screen.
        if (!_regionAsked && _regionLease is null) return;
        _regionAsked = false;
        PhotoRegionService.Instance.CancelOwner(this);
        _regionKey = null;
        if (_regionLease is not { } retired) return;
        _regionLease = null;
        OnPropertyChanged(nameof(RegionalPicture));
        retired.Dispose();
    }

    /// <summary>Reads the picture's header off the UI thread to learn whether it can be decoded a region at a time.</summary>
    private void ProbeRegionSource()
    {
        if (_regionProbing || AssetKeyIfKnown() is not { } identity) return;
        _regionProbing = true;
        byte[]? bytes = _mediaBytes;
        string? path = _linkedMediaPath;
        Task.Run(() => PhotoRegionSource.Probe(identity, bytes ?? [], bytes is null ? path : null)).ContinueWith(probe => OnUi(() =>
        {
            _regionProbing = false;
            // The media changed while the header was read.
            if (identity != _assetKey) return;
            if (probe.Result is not { } source)
            {
                _regionUnsupported = true;
                return;
            }
            _regionSource = source;
            _nativeWidth = source.Width;
            _nativeHeight = source.Height;
            UpdatePhotoView(_viewport, _physicalScale);
        }), TaskScheduler.Default);
    }

    // ---- Whole-picture decodes ------------------------------------------------------

    /// <summary>The decode cache key of this picture at one width of the ladder.</summary>
    private static string PictureKey(string asset, int width) => $"{asset}|w{width}";

    /// <summary>
    /// The picture's identity (digest of embedded bytes, or the linked file's stamp); computed on
    /// the calling thread. Null without media.
    /// </summary>
    private string? AssetKey()
    {
        if (_assetKey is { } known) return known;
        var bytes = _mediaBytes;
        var path = _linkedMediaPath;
        if (bytes is null && path is null) return null;
        var key = bytes is not null ? MediaAssetIdentity.For(bytes).Digest : MediaAssetIdentity.Linked(path!);
        if (ReferenceEquals(bytes, _mediaBytes) && path == _linkedMediaPath) _assetKey = key;
        return key;
    }

    /// <summary>The identity when already known; otherwise it is worked out off the UI thread and the picture asked for again.</summary>
    private string? AssetKeyIfKnown()
    {
        if (_assetKey is { } known) return known;
        if (_assetKeyPending || !HasMedia) return null;
        _assetKeyPending = true;
        var bytes = _mediaBytes;
        var path = _linkedMediaPath;
        Task.Run(() => (Key: AssetKey(), Size: PixelSizeOf(bytes, path))).ContinueWith(found => OnUi(() =>
        {
            _assetKeyPending = false;
            // New media that arrived meanwhile is asked for below; the same media that gave no
            // identity is left alone.
            var replaced = !ReferenceEquals(bytes, _mediaBytes) || path != _linkedMediaPath;
            if (!replaced && _assetKey is null) return;
            // The picture's own size caps the ladder, so a small picture is never decoded larger.
            if (!replaced && found.IsCompletedSuccessfully) (_nativeWidth, _nativeHeight) = found.Result.Size;
            if (Type == BoardItemType.Photo) RequestPicture();
            UpdatePhotoView(_viewport, _physicalScale);
        }), TaskScheduler.Default);
        return null;
    }

    /// <summary>The picture's pixel size, upright, from its header; (0, 0) when it can't be read.</summary>
    internal static (int Width, int Height) PixelSizeOf(byte[]? bytes, string? path)
    {
        try
        {
            using Stream stream = bytes is not null ? new MemoryStream(bytes, false) : File.OpenRead(path!);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return OrientationOf(frame) >= 5 ? (frame.PixelHeight, frame.PixelWidth) : (frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return (0, 0); }
    }

    private void RequestPicture()
    {
        if (!HasMedia || AssetKeyIfKnown() is not { } asset) return;
        var ceiling = _nativeWidth > 0 ? _nativeWidth : MaxDetailWidth;
        var step = DetailLadder.StepFor(Math.Max(1, _detailWidth), ceiling);
        var key = PictureKey(asset, step);
        // Showing already. Anything short of that is asked for again: the canvas drops queued
        // decodes whenever the view moves, and a request already queued is only joined.
        if (key == _wantedKey && (_shownKey == key || _pictureFailed)) return;
        _wantedKey = key;
        _pictureFailed = false;
        var bytes = _mediaBytes;
        var path = _linkedMediaPath;
        // Something small shows at once while the wanted width decodes.
        if (Image is null && step > ImageDecodeService.BaseLevelWidth)
            Request(PictureKey(asset, ImageDecodeService.BaseLevelWidth), ImageDecodeService.BaseLevelWidth);
        Request(key, step);

        void Request(string requestKey, int width) => ImageDecodeService.Instance.Request(requestKey, _detailDistance,
            () => DecodePicture(bytes, path, width),
            bitmap => OnUi(() => PictureArrived(asset, requestKey, bitmap)),
            owner: this, scope: CacheScope);
    }

    private void PictureArrived(string asset, string key, BitmapSource? bitmap)
    {
        // The media changed since this was asked for.
        if (asset != _assetKey) return;
        if (key == _wantedKey)
        {
            _shownKey = key;
            _pictureFailed = bitmap is null;
            if (bitmap is not null) Image = bitmap;
        }
        else if (Image is null && bitmap is not null) Image = bitmap;
    }

    /// <summary>
    /// Decodes the picture at <paramref name="width"/> pixels wide, or at its own width when that
    /// is smaller. Runs on a decode worker.
    /// </summary>
    private static BitmapSource? DecodePicture(byte[]? bytes, string? path, int width)
    {
        if (bytes is null && path is null) return null;
        using Stream stream = bytes is not null ? new MemoryStream(bytes, false) : File.OpenRead(path!);
        return DecodeUpright(stream, width);
    }

    /// <summary>
    /// Decodes a picture turned upright by its EXIF orientation, as the regional decoder turns
    /// it, at <paramref name="width"/> upright pixels wide when that is above zero and smaller
    /// than its own width. The result is frozen.
    /// </summary>
    private static BitmapSource DecodeUpright(Stream stream, int width)
    {
        var orientation = OrientationOf(BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0], out var storedWidth, out var storedHeight);
        var turned = orientation >= 5;
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        // A picture stored on its side is upright-wide along its stored height.
        if (width > 0 && width < (turned ? storedHeight : storedWidth))
        {
            if (turned) image.DecodePixelHeight = width;
            else image.DecodePixelWidth = width;
        }
        image.EndInit();
        if (orientation <= 1)
        {
            image.Freeze();
            return image;
        }
        var steps = new TransformGroup();
        // Mirrored orientations (2, 4, 5, 7) turn, then flip across.
        steps.Children.Add(new RotateTransform(orientation switch { 3 or 4 => 180, 5 or 6 => 90, 7 or 8 => 270, _ => 0 }));
        if (orientation is 2 or 4 or 5 or 7) steps.Children.Add(new ScaleTransform(-1, 1));
        var upright = new CachedBitmap(new TransformedBitmap(image, steps), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        upright.Freeze();
        return upright;
    }

    /// <summary>The EXIF orientation (1 to 8) a frame is stored with; 1 when it names none.</summary>
    private static int OrientationOf(BitmapFrame frame) => OrientationOf(frame, out _, out _);

    private static int OrientationOf(BitmapFrame frame, out int width, out int height)
    {
        width = frame.PixelWidth;
        height = frame.PixelHeight;
        try
        {
            return frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation
                && orientation is >= 1 and <= 8 ? orientation : 1;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException) { return 1; }
    }

    private void RequestGif()
    {
        var width = DetailLadder.StepFor(Math.Max(1, _detailWidth), _nativeWidth > 0 ? _nativeWidth : MaxDetailWidth);
        // A still already as sharp as asked for stays.
        if (!HasMedia || (GifSource is not null && width <= _gifWidth) || _gifLoading || _gifFailed) return;
        _gifLoading = true;
        var bytes = _mediaBytes;
        var path = _linkedMediaPath;
        Task.Run(() =>
        {
            // The frames are read from a file, so embedded bytes are written out first.
            if (EnsureMediaFile() is not { } file) return null;
            var gif = new BitmapImage();
            gif.BeginInit();
            gif.CacheOption = BitmapCacheOption.OnLoad;
            gif.UriSource = new Uri(file);
            gif.DecodePixelWidth = width;
            gif.EndInit();
            gif.Freeze();
            return gif;
        }).ContinueWith(load => OnUi(() =>
        {
            _gifLoading = false;
            if (!ReferenceEquals(bytes, _mediaBytes) || path != _linkedMediaPath) return;
            if (load.IsCompletedSuccessfully && load.Result is { } gif)
            {
                _gifWidth = width;
                GifSource = gif;
            }
            else
            {
                _gifFailed = true;
                if (load.Exception is { } error) AppLog.Failure("media.gif", "Could not load a GIF", error.GetBaseException());
            }
        }), TaskScheduler.Default);
    }

    /// <summary>New media: everything decoded from the old is dropped, and asked for again if the card is in view.</summary>
    private void ResetPicture()
    {
        ImageDecodeService.Instance.CancelOwner(this);
        DropRegion();
        _assetKey = null;
        _nativeWidth = _nativeHeight = 0;
        _wantedKey = _shownKey = null;
        _pictureFailed = _gifFailed = false;
        _gifWidth = 0;
        _regionSource = null;
        _regionUnsupported = false;
        Image = null;
        GifSource = null;
        if (IsInView) SetDetail(_detailWidth, _detailDistance);
    }

    /// <summary>The card's frame, crop or turn changed: the regional window is laid out anew.</summary>
    private void OnPictureGeometryChanged()
    {
        if (_regionKey is not null || _regionLease is not null) UpdatePhotoView(_viewport, _physicalScale);
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread: at once when already there, queued otherwise.</summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}

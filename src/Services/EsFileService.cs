/*
 * Reads and writes board documents in one of three forms: plain JSON, gzip-compressed JSON, or a
 * package holding the JSON alongside separate media entries. Saving first snapshots the board. It
 * then turns each item into a DTO whose media is embedded by a put function, referenced by file
 * path or handed to a package writer, and writes everything to a hidden temporary file that is
 * renamed over the destination. Loading detects the form, deserializes the JSON and rebuilds
 * view-model items, resolving stored media values through BoardSource.Take. One semaphore
 * serializes exports and compaction. Compaction replaces a saved file only while its size and
 * write time still match what the caller measured.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Corkboard.Models;
using Corkboard.Media;
using Corkboard.ViewModels;

namespace Corkboard.Services;
public static class EsFileService {
    public const string FileFilter = "Board Tabletop (*.table)|*.table";
    /// <summary>
    /// The same options are used for reading and writing, so enums written as names are parsed back
    /// from those names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// A count of one lets only a single export or compaction hold the gate at a time within the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim SaveGate = new(1, 1);
    public enum BoardFileForm { Plain, Gzip, Package }
    /// <summary>
    /// Owns the JSON stream and, for packages, the package reader, and disposes both. Scope is the
    /// cache scope derived from the file path and is used when media is copied into the shared
    /// packed store.
    /// </summary>
    public sealed class BoardSource : IDisposable {
        private readonly BoardPackage.Reader? _package;
        internal BoardSource(BoardFileForm form, Stream json, BoardPackage.Reader? package) { Form = form; Json = json; _package = package; }
        public BoardFileForm Form { get; }
        internal string? Scope { get; init; }
        public Stream Json { get; }
        /// <summary>
        /// Package references need a package reader, otherwise InvalidDataException is thrown. Any
        /// other value is decoded as a data URI. Non-empty bytes whose extension, prefixed with
        /// 'x', maps to a packed kind are also copied into the shared store. The bytes are returned
        /// either way.
        /// </summary>
        public (byte[] Bytes, string Extension) Take(string value) {
            if (BoardPackage.IsReference(value)) return (_package ?? throw new InvalidDataException("This document refers to embedded media but is not a complete board package."))
                .Take(value);
            (byte[] bytes, string extension) = DataUriConverter.FromDataUri(value);
            // Empty decoded bytes are never packed.
            if (bytes.Length > 0 && BoardPackage.Packed.KindOf('x' + extension) is { } kind)
                PackedMediaStore.Shared.Pack(bytes, kind, Scope);
            return (bytes, extension);
        }
        public Stream? OpenEntry(string value) => _package?.Open(value);
        public void UnpackAll() => _package?.UnpackAll();
        public void Dispose() { Json.Dispose(); _package?.Dispose(); }
    }

    /// <summary>
    /// Peeks at the first two bytes for the gzip magic number and restores the position, so the
    /// caller can read from the start. A stream shorter than two bytes counts as not compressed.
    /// </summary>
    public static bool IsCompressed(Stream stream) {
        if (!stream.CanSeek) throw new ArgumentException("The stream must be seekable to be looked at and rewound.", nameof(stream));
        long position = stream.Position;
        Span<byte> header = stackalloc byte[2];
        int count = stream.ReadAtLeast(header, 2, throwOnEndOfStream: false);
        stream.Position = position;
        return count == 2 && header[0] == 0x1F && header[1] == 0x8B;
    }
    /// <summary>
    /// Checks for a package first, then gzip, and otherwise treats the file as plain JSON. On
    /// success the returned source owns the FileStream. If anything throws, the stream is disposed
    /// before the exception propagates.
    /// </summary>
    public static BoardSource Open(string path) {
        FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        try {
            if (BoardPackage.IsPackage(f)) {
                BoardPackage.Reader package = new(f, path);
                // If opening the document entry fails, the package reader is disposed here, and
                // the outer catch then disposes the file stream.
                try { return new BoardSource(BoardFileForm.Package, package.OpenDocument(), package) { Scope = CacheScope.For(path) }; }
                catch { package.Dispose(); throw; }
            }
            // The GZipStream wraps the file stream without leaving it open, so disposing Json also
            // closes the file.
            return IsCompressed(f) ? new BoardSource(BoardFileForm.Gzip, new GZipStream(f, CompressionMode.Decompress), null) { Scope = CacheScope.For(path) }
                : new BoardSource(BoardFileForm.Plain, f, null) { Scope = CacheScope.For(path) };
        }
        catch { f.Dispose(); throw; }
    }
    /// <summary>
    /// Copies view state and clones every item that is not still importing. Clones keep their ids,
    /// so connections and group member ids in the copy still point at the right items.
    /// </summary>
    internal static BoardViewModel CaptureSaveSnapshot(BoardViewModel board) {
        BoardViewModel snapshot = new(board.Id, board.Name) { PanX = board.PanX, PanY = board.PanY, Scale = board.Scale };
        foreach (BoardItemViewModel item in board.Items.Where(item => !item.IsImporting)) snapshot.Items.Add(item.CloneWithSameId());
        return snapshot;
    }
    /// <summary>
    /// WaitAsync sits before the try, so a cancellation while waiting throws without reaching the
    /// finally that releases a gate it never took.
    /// </summary>
    internal static async Task CompactAsync(string path, long length, DateTime writtenUtc, PackedMediaStore store,
        string? scope, CancellationToken cancel) {
        await SaveGate.WaitAsync(cancel).ConfigureAwait(false);
        // The temporary file sits in the same directory, so the final move is a rename on one
        // volume. For example, "board.table" becomes ".board.table.<32 hex digits>.tmp".
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // The file counts as unchanged only if it exists and both its length and its UTC
            // last-write time equal the measured values.
            static bool Unchanged(string path, long length, DateTime writtenUtc) => new FileInfo(path) is { Exists: true } info && info.Length == length && info.LastWriteTimeUtc == writtenUtc;
            if (!Unchanged(path, length, writtenUtc)) return; // the file changed since it was measured; leave it alone
            await Task.Run(() => {
                IReadOnlyList<(string, string, long)> packed;
                using (FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024)) {
                    // Returns the entries that were packed. An empty list means the rewrite gained
                    // nothing.
                    packed = BoardPackage.Compact(source, output, store, scope, cancel);
                    // The data reaches disk before the rename, so the replaced file is never left
                    // with unflushed contents.
                    output.Flush(flushToDisk: true);
                }
                // A cancellation after writing leaves the original untouched, and the finally
                // deletes the temporary file.
                cancel.ThrowIfCancellationRequested();
                if (packed.Count == 0 || !Unchanged(path, length, writtenUtc)) return; // nothing worth packing, or the source changed while we read it
                File.Move(temporary, path, overwrite: true);
                // Tells the package layer which entries now live in the rewritten file.
                BoardPackage.Saved(path, packed);
                // Sizes are logged in megabytes with one decimal: a length of 12,345,678 bytes
                // prints as 12.3 MB.
                AppLog.Note("board", $"Compacted {Path.GetFileName(path)}: {packed.Count} pictures packed, {length / 1e6:0.0} MB -> {new FileInfo(path).Length / 1e6:0.0} MB");
            }, cancel).ConfigureAwait(false);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } SaveGate.Release(); }
    }
    /// <summary>
    /// The snapshot is taken synchronously on the calling thread before any background work starts.
    /// </summary>
    public static Task ExportAsync(string path, BoardViewModel board, bool embedMedia = true, bool compact = false) {
        BoardViewModel snapshot = CaptureSaveSnapshot(board);
        return ExportSnapshotAsync(path, snapshot, embedMedia, compact);
    }
    /// <summary>
    /// Recovery saves are always packaged and embed media. The recovery flag stops the packager
    /// from packing media, and preserveLinks keeps linked media paths instead of copying their
    /// bytes.
    /// </summary>
    internal static Task ExportRecoveryAsync(string path, BoardViewModel board) => ExportSnapshotAsync(path, CaptureSaveSnapshot(board), embedMedia: true, compact: true, recovery: true);
    /// <summary>
    /// The path is made absolute so the temporary file lands beside the real destination. Unlike
    /// compaction, the wait on the gate cannot be cancelled.
    /// </summary>
    private static async Task ExportSnapshotAsync(string path, BoardViewModel snapshot, bool embedMedia, bool compact, bool recovery = false) {
        string destination = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        await SaveGate.WaitAsync().ConfigureAwait(false);
        try {
            await Task.Run(() => {
                // A packager exists only when compact is set. Its Put then replaces data-URI
                // encoding for every media value in the document.
                BoardPackage.Writer? packager = compact ? new() { Scope = CacheScope.For(destination), PackMedia = !recovery } : null;
                // Passing null for put makes CreateDocument fall back to data URIs.
                EsBoardFile dto = CreateDocument(snapshot, embedMedia, includeSourcePaths: true, packager is null ? null : packager.Put, preserveLinks: recovery);
                using (FileStream f = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024)) {
                    // The packager owns the container layout and calls back to serialize the JSON
                    // document into the stream it supplies.
                    if (packager is not null) packager.Write(f, document => JsonSerializer.Serialize(document, dto, JsonOptions));
                    else JsonSerializer.Serialize(f, dto, JsonOptions);
                    f.Flush(flushToDisk: true);
                }
                // If anything before this move throws, the destination keeps its old contents and
                // the finally removes the partial temporary file.
                File.Move(temporary, destination, overwrite: true);
                // The packager is told the final path only after the rename has succeeded.
                packager?.Saved(destination);
            }).ConfigureAwait(false);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } SaveGate.Release(); }
    }
    /// <summary>
    /// Builds a self-contained preview. Media is always embedded, source paths are excluded, and
    /// the loop below clears the five remaining path fields, so only inline data is left.
    /// </summary>
    public static byte[] CreateSharePreviewDocument(BoardViewModel board) {
        var dto = CreateDocument(board, embedMedia: true, includeSourcePaths: false);
        dto.Format = "tabletop-share-preview"; dto.Version = 1;
        // The chained assignment sets all five path properties to null.
        foreach (var item in dto.Items) item.SourcePath = item.MediaFilePath = item.OriginalFilePath = item.VideoFilePath = item.PdfFilePath = null;
        return JsonSerializer.SerializeToUtf8Bytes(dto, JsonOptions);
    }
    /// <summary>
    /// Turns each item into a DTO. Media is stored by precedence: a live linked path when
    /// preserving links, then an existing source file when not embedding, then the item's bytes
    /// through put. Page items are written as photos and recognised again on import by their tile
    /// fields.
    /// </summary>
    private static EsBoardFile CreateDocument(BoardViewModel board, bool embedMedia, bool includeSourcePaths, Func<byte[], string, string>? put = null, bool preserveLinks = false) {
        put ??= DataUriConverter.ToDataUri;
        EsBoardFile dto = new() { Name = board.Name, PanX = board.PanX, PanY = board.PanY, Scale = board.Scale };
        foreach (BoardItemViewModel item in board.Items) {
            EsItemDto edit = new() {
                Id = item.Id,
                Type = item.Type == BoardItemType.Page ? BoardItemType.Photo : item.Type,
                X = item.X, Y = item.Y, W = item.Width, H = item.Height, Z = item.ZIndex,
                SourcePath = includeSourcePaths ? item.SourceFilePath : null,
                Connections = item.Connections.Count > 0 ? item.Connections.Select(EsConnection.From).ToList() : null
            };
            switch (item.Type) {
                case BoardItemType.Page:
                    edit.Type = BoardItemType.Photo;
                    // The rendered page view is stored as ordinary photo media, so a reader that
                    // ignores the page fields still shows an image.
                    if (item.PageView() is { } view) edit.MediaDataUri = put(view.Bytes, view.Extension);
                    edit.LinkUrl = item.LinkUrl; edit.LinkHost = item.LinkHost; edit.LinkTitle = item.LinkTitle;
                    // Tiles and the archive are written only when source paths are included. Share
                    // previews therefore import as plain photos.
                    if (includeSourcePaths && item.HasPage) {
                        if (item.PageArchive is { Length: > 0 } archive) edit.PageArchiveDataUri = put(archive, ".mhtml");
                        edit.PageTiles = item.PageTiles.Select(tile => put(tile, ".jpg")).ToList();
                        edit.PageWidth = item.PageWidth; edit.PageHeight = item.PageHeight; edit.PageTileHeight = item.PageTileHeight;
                        edit.PageScrollY = item.PageScrollClamped;
                    }
                    break;
                // A cropped or rotated photo stores its rendered shown part as the media and keeps
                // the original separately, with the crop and rotation under the Original fields.
                case BoardItemType.Photo when (item.Crop is not null || item.Rotation != 0) && item.ShownPart() is { } photoPart:
                    edit.MediaDataUri = put(photoPart.Bytes, photoPart.Extension);
                    if (includeSourcePaths) {
                        if (preserveLinks && item.LinkedMediaPath is { } linked) edit.OriginalFilePath = linked;
                        else if (!embedMedia && item.SourceFilePath is { } originalPath && File.Exists(originalPath)) edit.OriginalFilePath = originalPath;
                        else if (item.ReadMediaBytes() is not { } originalBytes) break;
                        else edit.OriginalDataUri = put(originalBytes, item.MediaExtension);
                        if (item.Crop is { } originalCrop) {
                            edit.OriginalCropX = originalCrop.X; edit.OriginalCropY = originalCrop.Y;
                            edit.OriginalCropW = originalCrop.Width; edit.OriginalCropH = originalCrop.Height;
                        }
                        if (item.Rotation != 0) edit.Rotation = item.Rotation;
                    }
                    break;
                // The last fallback stores LinkedMediaPath only when paths are allowed. It may be
                // null, and then the item has no media reference at all.
                case BoardItemType.Photo: case BoardItemType.Gif:
                    if (preserveLinks && item.LinkedMediaPath is { } liveImage) edit.MediaFilePath = liveImage;
                    else if (!embedMedia && item.SourceFilePath is { } imagePath && File.Exists(imagePath)) edit.MediaFilePath = imagePath;
                    else if (item.ReadMediaBytes() is { } imageBytes) edit.MediaDataUri = put(imageBytes, item.MediaExtension);
                    else if (includeSourcePaths) edit.MediaFilePath = item.LinkedMediaPath;
                    // The crop is written for gifs too, but on import it is applied only to
                    // photos.
                    if (item.Crop is { } crop) { edit.CropX = crop.X; edit.CropY = crop.Y; edit.CropW = crop.Width; edit.CropH = crop.Height; }
                    if (item.Rotation != 0) edit.Rotation = item.Rotation;
                    break;
                case BoardItemType.Video:
                    if (preserveLinks && item.LinkedVideoPath is { } liveVideo) edit.VideoFilePath = liveVideo;
                    else if (!embedMedia && item.SourceFilePath is { } videoPath && File.Exists(videoPath)) edit.VideoFilePath = videoPath;
                    else if (item.ReadVideoBytes() is { } videoBytes) edit.VideoDataUri = put(videoBytes, item.VideoExtension);
                    else if (includeSourcePaths) edit.VideoFilePath = item.LinkedVideoPath;
                    edit.DurationLabel = item.DurationLabel;
                    if (item.Rotation != 0) edit.Rotation = item.Rotation;
                    break;
                case BoardItemType.Pdf:
                    if (preserveLinks && item.LinkedPdfPath is { } liveDocument) edit.PdfFilePath = liveDocument;
                    else if (!embedMedia && (item.LinkedPdfPath ?? item.SourceFilePath) is { } documentPath && File.Exists(documentPath)) edit.PdfFilePath = documentPath;
                    else if (item.ReadPdfBytes() is { } documentBytes) edit.PdfDataUri = put(documentBytes, ".pdf");
                    else if (includeSourcePaths) edit.PdfFilePath = item.LinkedPdfPath;
                    edit.PdfPage = item.PdfPageIndex;
                    break;
                case BoardItemType.Note: case BoardItemType.Text:
                    edit.Text = item.NoteText; edit.FontSize = item.FontSize;
                    edit.Bold = item.IsBold; edit.Italic = item.IsItalic; edit.Underline = item.IsUnderline;
                    edit.Align = item.TextAlign;
                    // Only text items record auto width. Notes leave the field unset.
                    if (item.Type == BoardItemType.Text) edit.AutoWidth = item.TextAutoWidth;
                    edit.FontFamily = item.FontFamilyName; edit.TextColor = item.TextColorHex; edit.NoteColor = item.NoteColorHex;
                    break;
                case BoardItemType.Group:
                    // The member ids are copied into a new collection, so later edits to the item
                    // do not change the DTO.
                    edit.GroupColorHex = item.GroupColorHex; edit.MemberIds = [.. item.MemberIds]; edit.IsReferenceSet = item.IsReferenceSet;
                    // Plain groups with empty text leave Text unset.
                    if (item.IsReferenceSet || item.NoteText.Length > 0) edit.Text = item.NoteText;
                    break;
                case BoardItemType.Link:
                    edit.LinkUrl = item.LinkUrl; edit.LinkHost = item.LinkHost; edit.LinkTitle = item.LinkTitle;
                    edit.LinkPrice = item.LinkPrice; edit.LinkAvailability = item.LinkAvailability; edit.LinkCheckedAt = item.LinkCheckedAt;
                    if (item.PreviewBytes is not null) edit.PreviewDataUri = put(item.PreviewBytes, item.PreviewExtension);
                    break;
            }
            // Other item types carry a LinkUrl only when it is non-empty and source paths are
            // included.
            if (includeSourcePaths && item.Type is not BoardItemType.Link and not BoardItemType.Page && item.LinkUrl.Length > 0) edit.LinkUrl = item.LinkUrl;
            dto.Items.Add(edit);
        }
        return dto;
    }
    /// <summary>
    /// The imported board always gets a fresh id, but its items keep their stored ids so
    /// connections and group members still resolve.
    /// </summary>
    public static async Task<BoardViewModel> ImportAsync(string path) {
        using var source = Open(path);
        EsBoardFile dto = await JsonSerializer.DeserializeAsync<EsBoardFile>(source.Json, JsonOptions)
            ?? throw new InvalidDataException("Invalid .table file.");
        // Package entries are unpacked on a background thread after the JSON is parsed and before
        // any Take call below.
        await Task.Run(source.UnpackAll);
        // A blank name becomes "Imported board", and a scale of zero or less is reset to 1.
        BoardViewModel board = new(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(dto.Name) ? "Imported board" : dto.Name) {
            PanX = dto.PanX, PanY = dto.PanY, Scale = dto.Scale <= 0 ? 1 : dto.Scale
        };
        // These two flags decide the board's embed-media choice once all items are read.
        bool sawEmbeddedMedia = false, sawLinkedMedia = false;
        foreach (EsItemDto itemDto in dto.Items) {
            // A photo is rebuilt as a page only with at least one tile and positive width, height
            // and tile height. Tiles with PageWidth 0 stay a photo.
            bool isPage = itemDto.Type == BoardItemType.Photo && itemDto.PageTiles is { Count: > 0 } && itemDto.PageWidth > 0 && itemDto.PageHeight > 0 && itemDto.PageTileHeight > 0;
            // An item stored without an id gets a new one.
            BoardItemViewModel item = new(!string.IsNullOrEmpty(itemDto.Id) ? itemDto.Id : Guid.NewGuid().ToString("N"), isPage ? BoardItemType.Page : itemDto.Type,
                itemDto.X, itemDto.Y, itemDto.W, itemDto.H, itemDto.Z);
            string? recordedSource = itemDto.SourcePath;
            // Connections that fail to convert to a BoardConnection are dropped by OfType.
            if (itemDto.Connections is { } edges) item.Connections = edges.Select(edge => edge.ToConnection()).OfType<BoardConnection>().ToList();
            switch (item.Type) {
                case BoardItemType.Page:
                    sawEmbeddedMedia = true;
                    // Tiles that decode to no bytes are skipped.
                    var tiles = itemDto.PageTiles!.Select(tile => source.Take(tile).Bytes).Where(tile => tile.Length > 0).ToArray();
                    byte[]? archive = itemDto.PageArchiveDataUri is { } archiveUri ? source.Take(archiveUri).Bytes : null;
                    // The null-forgiving reads are backed by the isPage test, because a null value
                    // never compares greater than zero.
                    item.SetPage(archive is { Length: > 0 } ? archive : null, tiles, itemDto.PageWidth!.Value,
                        itemDto.PageHeight!.Value, itemDto.PageTileHeight!.Value);
                    // A missing or non-finite scroll offset becomes 0, and a negative one is
                    // clamped to 0.
                    item.PageScrollY = itemDto.PageScrollY is { } y && double.IsFinite(y) ? Math.Max(0, y) : 0;
                    item.LinkUrl = itemDto.LinkUrl ?? "";
                    item.LinkHost = itemDto.LinkHost ?? "";
                    item.LinkTitle = itemDto.LinkTitle ?? "";
                    break;
                // Mirrors the save-side case: an original must be present, together with a valid
                // crop or a rotation that normalizes to something other than zero.
                case BoardItemType.Photo when (itemDto.OriginalDataUri is not null || itemDto.OriginalFilePath is not null) && (ImageCrop.From(itemDto.OriginalCropX, itemDto.OriginalCropY, itemDto.OriginalCropW, itemDto.OriginalCropH) is not null || BoardItemViewModel.NormalizedRotation(itemDto.Rotation ?? 0) != 0):
                    var originalCrop = ImageCrop.From(itemDto.OriginalCropX, itemDto.OriginalCropY, itemDto.OriginalCropW, itemDto.OriginalCropH);
                    int originalRotation = BoardItemViewModel.NormalizedRotation(itemDto.Rotation ?? 0);
                    if (itemDto.OriginalDataUri is not null) {
                        sawEmbeddedMedia = true;
                        var (originalBytes, originalExtension) = source.Take(itemDto.OriginalDataUri);
                        item.SetMedia(originalBytes, originalExtension); item.Crop = originalCrop; item.Rotation = originalRotation;
                    } else {
                        sawLinkedMedia = true;
                        // If the linked original is gone, the already rendered shown part is
                        // loaded instead, without crop or rotation, since those are baked into it.
                        if (File.Exists(itemDto.OriginalFilePath!)) { item.SetLinkedMedia(itemDto.OriginalFilePath!, Path.GetExtension(itemDto.OriginalFilePath!)); item.Crop = originalCrop; item.Rotation = originalRotation; }
                        else if (itemDto.MediaDataUri is not null) { var (mediaBytes, mediaExtension) = source.Take(itemDto.MediaDataUri); item.SetMedia(mediaBytes, mediaExtension); }
                    }
                    break;
                case BoardItemType.Photo: case BoardItemType.Gif:
                    if (itemDto.MediaDataUri is not null) {
                        sawEmbeddedMedia = true;
                        var (imageBytes, imageExtension) = source.Take(itemDto.MediaDataUri);
                        item.SetMedia(imageBytes, imageExtension);
                    } else if (itemDto.MediaFilePath is not null) { sawLinkedMedia = true; if (File.Exists(itemDto.MediaFilePath)) item.SetLinkedMedia(itemDto.MediaFilePath, Path.GetExtension(itemDto.MediaFilePath)); }
                    // The crop is applied only to photos, even though gifs may carry crop fields.
                    if (itemDto.Type == BoardItemType.Photo) item.Crop = ImageCrop.From(itemDto.CropX, itemDto.CropY, itemDto.CropW, itemDto.CropH);
                    item.Rotation = BoardItemViewModel.NormalizedRotation(itemDto.Rotation ?? 0);
                    break;
                case BoardItemType.Video:
                    if (itemDto.VideoDataUri is not null) {
                        sawEmbeddedMedia = true;
                        var (videoBytes, videoExtension) = source.Take(itemDto.VideoDataUri);
                        item.SetVideo(videoBytes, videoExtension);
                    } else if (itemDto.VideoFilePath is not null) { sawLinkedMedia = true; if (File.Exists(itemDto.VideoFilePath)) item.SetLinkedVideo(itemDto.VideoFilePath, Path.GetExtension(itemDto.VideoFilePath)); }
                    item.DurationLabel = itemDto.DurationLabel ?? "";
                    item.Rotation = BoardItemViewModel.NormalizedRotation(itemDto.Rotation ?? 0);
                    break;
                case BoardItemType.Pdf:
                    if (itemDto.PdfDataUri is not null) {
                        sawEmbeddedMedia = true;
                        // The extension returned by Take is discarded, because SetPdf takes only
                        // the bytes and the recorded source path.
                        var (documentBytes, _) = source.Take(itemDto.PdfDataUri);
                        // keep the recorded source path even when the bytes are embedded
                        item.SetPdf(documentBytes, recordedSource);
                    } else if (itemDto.PdfFilePath is not null) { sawLinkedMedia = true; if (File.Exists(itemDto.PdfFilePath)) item.SetLinkedPdf(itemDto.PdfFilePath); }
                    // The stored page, or page 0 when none is stored, is loaded only after media
                    // has been attached, and the import waits for it.
                    if (item.HasPdf) await item.LoadPdfPageAsync(itemDto.PdfPage ?? 0);
                    break;
                case BoardItemType.Note: case BoardItemType.Text:
                    item.NoteText = itemDto.Text ?? "";
                    // A missing or non-positive font size keeps the item's default.
                    if (itemDto.FontSize is > 0) item.FontSize = itemDto.FontSize.Value;
                    item.IsBold = itemDto.Bold ?? false; item.IsItalic = itemDto.Italic ?? false; item.IsUnderline = itemDto.Underline ?? false;
                    if (!string.IsNullOrEmpty(itemDto.Align)) item.TextAlign = itemDto.Align;
                    item.FontFamilyName = itemDto.FontFamily ?? "";
                    item.TextColorHex = itemDto.TextColor ?? "";
                    item.NoteColorHex = itemDto.NoteColor ?? "";
                    TextFit.Adopt(item, itemDto.AutoWidth);
                    break;
                case BoardItemType.Group:
                    // A missing colour falls back to the fixed default before being passed through
                    // GroupPalette.Current.
                    item.GroupColorHex = GroupPalette.Current(itemDto.GroupColorHex ?? "#4AB8D8");
                    item.MemberIds = itemDto.MemberIds ?? [];
                    item.IsReferenceSet = itemDto.IsReferenceSet ?? false;
                    item.NoteText = itemDto.Text ?? "";
                    break;
                case BoardItemType.Link:
                    item.LinkUrl = itemDto.LinkUrl ?? ""; item.LinkHost = itemDto.LinkHost ?? ""; item.LinkTitle = itemDto.LinkTitle ?? "";
                    item.LinkPrice = itemDto.LinkPrice; item.LinkAvailability = itemDto.LinkAvailability; item.LinkCheckedAt = itemDto.LinkCheckedAt;
                    if (itemDto.PreviewDataUri is not null) { var (bytes, extension) = source.Take(itemDto.PreviewDataUri); item.SetPreview(bytes, extension); }
                    break;
            }
            // Keeps any source path the media setters already assigned and uses the recorded one
            // only otherwise.
            item.SourceFilePath ??= recordedSource;
            if (item.Type is not BoardItemType.Link and not BoardItemType.Page && !string.IsNullOrEmpty(itemDto.LinkUrl)) item.LinkUrl = itemDto.LinkUrl;
            board.Items.Add(item);
        }
        // Embedding is chosen if any media was embedded or no media was linked at all. A board
        // with only linked media gets false.
        board.EmbedMediaChoice = sawEmbeddedMedia || !sawLinkedMedia;
        // Records the freshly built board as being in its saved state.
        board.MarkSaved();
        return board;
    }
}

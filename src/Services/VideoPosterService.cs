using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services
{
    /// <summary>
    /// Video poster frames via the Windows shell thumbnail provider
    /// (IShellItemImageFactory), the same engine Explorer uses, so every
    /// video the shell can thumbnail is covered. Files that yield no
    /// image report no poster, which callers treat as "keep the generic
    /// placeholder". Posters are cached per path+size up to a byte budget
    /// (trim order: least recently used) and on disk across runs.
    /// </summary>
    public static class VideoPosterService
    {
        private const int DefaultSize = 256;
        private const long CacheBudgetBytes = 64L * 1024 * 1024;
        /// <summary>
        /// All four maps are guarded by Gate; Store, Evict and Touch assume the caller already
        /// holds it.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly LinkedList<string> Recency = new();
        private static readonly Dictionary<string, LinkedListNode<string>> RecencyIndex = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The keys being extracted, each with every callback waiting for its poster.</summary>
        private static readonly Dictionary<string, Action> InFlight = new(StringComparer.OrdinalIgnoreCase);
        // System-wide disk cache: extracted video stills survive restarts,
        // keyed by path+mtime+size so a changed file re-extracts.
        // File budget enforced by pruning least-recently-written files.
        private const long DiskCacheBudgetBytes = 150L * 1024 * 1024;
        private static long _cachedBytes;
        private static readonly object Gate = new();
        private static readonly object DiskGate = new();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path,
            IntPtr pbc,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Return the cached poster, or null when this path+size has not
        /// been extracted yet. Never blocks on extraction: callers show
        /// the generic video placeholder and let
        /// <see cref="RequestAsync"/> swap the still in when it lands.
        /// Failed extractions are cached too, so videos with no
        /// usable poster stop re-requesting on every relayout.
        /// </summary>
        public static BitmapSource TryGetCached(string path, int size = DefaultSize)
        {
            // Keys join path and size, so the same video at two sizes holds two entries;
            // comparison ignores case, in line with Windows paths.
            string key = path + "|" + size;
            lock (Gate)
            {
                if (!Cache.TryGetValue(key, out BitmapSource cached)) return null;
                // A hit, including a cached null, moves the key to the most-recent end of the
                // recency list.
                Touch(key);
                return cached;
            }
        }

        /// <summary>
        /// Extract the poster off the UI thread and fire onReady on the
        /// worker thread once it is cached. A poster already cached
        /// fires onReady at once; a request for a key in flight waits
        /// for that extraction.
        /// </summary>
        public static void RequestAsync(string path, Action onReady, int size = DefaultSize)
        {
            string key = path + "|" + size;
            if (!Join(key, onReady)) return;
            Task.Run(() =>
            {
                Get(path, size); // stores result or a negative cache entry
                Action? waiting;
                lock (Gate) { InFlight.Remove(key, out waiting); }
                // The callbacks run on the pool thread after the entry is stored, so each must
                // marshal to the UI itself, and a re-read then finds the entry.
                waiting!();
            });
        }

        /// <summary>
        /// Enters one request for a key: true for the first while the key is neither cached nor in
        /// flight, which then extracts. A later one adds its callback to those called when the
        /// extraction ends; a poster already cached calls it at once, a failed one (null) not at all.
        /// </summary>
        private static bool Join(string key, Action onReady)
        {
            BitmapSource? cached;
            lock (Gate)
            {
                // The InFlight check runs inside the same lock as the cache check, so two callers
                // asking at once start only one extraction.
                if (!Cache.TryGetValue(key, out cached))
                {
                    bool first = !InFlight.TryGetValue(key, out Action? waiting);
                    InFlight[key] = waiting + onReady;
                    return first;
                }
            }
            if (cached is not null) onReady();
            return false;
        }

        /// <summary>
        /// Cache a poster produced by the caller's own extractor under a
        /// caller-chosen key. Extraction, downscale and freeze all run off
        /// the UI thread, then onReady fires on the worker thread. Cached
        /// or in flight, the request is answered as <see cref="RequestAsync"/>
        /// answers it.
        /// </summary>
        public static void RequestAsyncFor(
            string cacheKey,
            Func<BitmapSource> extract,
            Action onReady,
            int size = DefaultSize)
        {
            string key = cacheKey + "|" + size;
            if (!Join(key, onReady)) return;
            // The extractor must be safe to run off-thread, and the
            // bitmap it returns is frozen here (frozen WPF objects are
            // free-threaded).
            Task.Run(() =>
            {
                BitmapSource still = null;
                try 
                {
                    // Any extractor failure or null result is stored as a null negative entry, so
                    // the key is not re-requested.
                    still = Downscale(extract(), size);
                }
                catch (Exception ex)
                {
                    AppLog.Failure("media.poster", "Still extraction failed: " + cacheKey, ex);
                }
                Action? waiting;
                lock (Gate)
                {
                    Store(key, still);
                    InFlight.Remove(key, out waiting);
                }

                waiting!();
            });
        }

        /// <summary>
        /// Capture-path entry: stash an already-extracted still under a
        /// request key, downscaled the same way as other posters. Unlike
        /// <see cref="RequestAsyncFor"/> this overwrites an existing
        /// in-memory entry, so a captured frame takes over from any poster
        /// already cached for the key.
        /// </summary>
        public static void Replace(string cacheKey, BitmapSource still, int size = DefaultSize)
        {
            if (still is null) return;
            BitmapSource poster = Downscale(still, size);
            string key = cacheKey + "|" + size;
            lock (Gate)
            {
                // Evicting first is needed because Store does nothing for a key that is already
                // present.
                Evict(key);
                Store(key, poster);
            }
        }

        /// <summary>
        /// Drop an in-memory cached entry so the next request re-extracts.
        /// </summary>
        public static void Forget(string cacheKey, int size = DefaultSize)
        {
            string key = cacheKey + "|" + size;
            lock (Gate)
            {
                Evict(key);
            }
        }

        /// <summary>
        /// Bound a source to the poster edge before caching, so large
        /// stills (a 4K frame is ~33 MB) don't stay resident at full
        /// resolution.
        /// </summary>
        private static BitmapSource Downscale(BitmapSource source, int size)
        {
            if (source is null) return null;
            int edge = Math.Max(source.PixelWidth, source.PixelHeight);
            if (edge <= size)
            {
                // Small sources are kept at their own size but still frozen, since the cache hands
                // them to other threads.
                source.Freeze();
                return source;
            }
            // The longest edge is scaled to the target; a 3840×2160 frame at size 256 uses factor
            // 0.0667 and becomes 256×144.
            double factor = (double)size / edge;
            var scaled = new TransformedBitmap(source,
                new ScaleTransform(factor, factor));
            scaled.Freeze();
            return scaled;
        }

        /// <summary>
        /// Synchronous extraction + cache. Prefer
        /// <see cref="TryGetCached"/> + <see cref="RequestAsync"/> from
        /// UI code; this blocks for as long as the shell takes.
        /// </summary>
        public static BitmapSource Get(string path, int size = DefaultSize)
        {
            string key = path + "|" + size;
            lock (Gate)
            {
                if (Cache.TryGetValue(key, out BitmapSource cached))
                {
                    Touch(key);
                    return cached;
                }
            }
            // Disk before extraction: another ledger, or a previous run of
            // this one, may already hold the still.
            BitmapSource still = LoadFromDisk(path, size);
            if (still is null)
            {
                try { still = Extract(path, size); }
                catch { /* no poster; callers show the placeholder */ }
                // Only real stills are written to disk; a failed extraction is negative-cached in
                // memory only and is retried in a later run.
                if (still is not null) SaveToDisk(path, size, still);
            }

            lock (Gate)
            {
                Store(key, still);
            }
            return still;
        }

        /// <summary>Bounded at entry: an ever-growing cache would keep
        /// every extracted still resident for the session; eviction just
        /// means re-extraction on the next miss.
        /// </summary>
        private static void Store(string key, BitmapSource poster)
        {
            // The same key may already be cached (a miss thread can race
            // an extraction thread); don't add a second recency node for
            // it. Nulls stay cached as negative entries so failed
            // extractions aren't re-attempted on every relayout.
            if (Cache.ContainsKey(key)) return;
            // The new entry is counted before trimming, so an entry bigger than the budget can
            // evict everything, itself included, from the front of the list.
            Cache[key] = poster;
            RecencyIndex[key] = Recency.AddLast(key);
            _cachedBytes += EstimateBytes(poster);
            while (_cachedBytes > CacheBudgetBytes && Recency.First is { } victim) Evict(victim.Value);
        }

        private static void Evict(string key)
        {
            if (!Cache.Remove(key, out BitmapSource evicted)) return;
            _cachedBytes -= EstimateBytes(evicted);
            // The recency node and index entry are removed with the cache entry, so the three
            // structures stay in step.
            if (RecencyIndex.Remove(key, out var node)) Recency.Remove(node);
        }

        /// <summary>
        /// Promote a key to most-recently-used so long sessions with a
        /// stable working set keep their posters resident regardless of
        /// extraction order.
        /// </summary>
        private static void Touch(string key)
        {
            if (!RecencyIndex.TryGetValue(key, out var node)) return;
            Recency.Remove(node);
            RecencyIndex[key] = Recency.AddLast(key);
        }

        /// <summary>
        /// What a cached poster costs in memory: four bytes per pixel.
        /// A null negative entry costs a token amount.
        /// </summary>
        private static long EstimateBytes(BitmapSource bitmap)
        {
            // A 256×144 poster costs 147,456 bytes; the null entry's 64 only lets negative entries
            // be evicted too.
            return bitmap is null ? 64 : (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
        }

        // ---- disk cache: system-wide, any ledger, survives restarts ----

        private static string DiskCacheDir
        {
            get { return Path.Combine(VerificationPaths.LocalApplicationData, "Tabletop", "PosterCache"); }
        }

        /// <summary>
        /// Bound the on-disk still cache on demand; every save also prunes
        /// after writing.
        /// </summary>
        public static void PruneToBudget()
        {
            lock (DiskGate) { PruneDiskCore(); }
        }

        private static void PruneDiskCore()
        {
            try
            {
                if (!Directory.Exists(DiskCacheDir)) return;
                var dir = new DirectoryInfo(DiskCacheDir);
                // Only names made of 64 hex characters plus ".png" are counted or deleted, which
                // matches what DiskCachePath produces, so unrelated files in the directory are
                // left alone.
                var files = Array.FindAll(dir.GetFiles("*.png"), f =>
                    f.Name.Length == 64 + 4 && Array.TrueForAll(f.Name[..64].ToCharArray(), Uri.IsHexDigit));
                long total = 0;
                foreach (var f in files) total += f.Length;
                if (total <= DiskCacheBudgetBytes) return;
                // Oldest writes go first; if a delete fails its bytes stay in the total, and the
                // loop moves on to the next file.
                foreach (var f in files.OrderBy(info => info.LastWriteTimeUtc))
                {
                    if (total <= DiskCacheBudgetBytes) break;
                    try
                    {
                        long length = f.Length;
                        f.Delete();
                        total -= length;
                    }
                    catch { /* skip files that cannot be removed */ }
                }
            }
            catch { /* pruning is best-effort */ }
        }

        private static string DiskCachePath(string videoPath, int size)
        {
            try
            {
                // The modification time is part of the hash, so an edited video maps to a new file
                // and the old still just ages out under pruning.
                long stamp = File.GetLastWriteTimeUtc(videoPath).Ticks;
                string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes($"{videoPath}|{stamp}|{size}")));
                return Path.Combine(DiskCacheDir, key + ".png");
            }
            catch { return null; }
        }

        private static BitmapSource LoadFromDisk(string videoPath, int size)
        {
            string file = DiskCachePath(videoPath, size);
            // A missing cache file or one that cannot be decoded counts as a miss and falls
            // through to extraction.
            if (file is null || !File.Exists(file)) return null;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Decode at creation: the cache-file lock releases and a
                // prune may delete afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        }

        /// <summary>
        /// Write the poster as a system-wide PNG named by the hash of the
        /// video's path, modification time and poster size, then prune
        /// the directory to its budget.
        /// </summary>
        private static void SaveToDisk(string videoPath, int size, BitmapSource poster)
        {
            string file = DiskCachePath(videoPath, size);
            if (file is null) return;
            lock (DiskGate)
            {
                try
                {
                    Directory.CreateDirectory(DiskCacheDir);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(poster));
                    // File.Create overwrites any existing still for the same key; DiskGate keeps
                    // the write and the prune from running at the same time as another save.
                    using (var stream = File.Create(file)) encoder.Save(stream);
                    PruneDiskCore();
                }
                catch { /* best-effort cache */ }
            }
        }

        /// <summary>
        /// Ask the shell for a poster-frame bitmap of the video, or null
        /// when the file is missing, the shell item cannot be created or
        /// no image comes back.
        /// </summary>
        private static BitmapSource Extract(string path, int size)
        {
            if (!File.Exists(path)) return null;
            var iid = typeof(IShellItemImageFactory).GUID;
            // A non-zero HRESULT, such as a path the shell cannot parse, means no poster rather
            // than an exception.
            if (SHCreateItemFromParsingName(path, System.IntPtr.Zero, ref iid, out IShellItemImageFactory factory) != 0
                || factory is null) return null;
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                // ThumbnailOnly: a file with no thumbnail fails rather than handing back its
                // file-type icon.
                factory.GetImage(new SIZE { cx = size, cy = size }, SIIGBF.ResizeToFit | SIIGBF.ThumbnailOnly, out hBitmap);
                if (hBitmap == IntPtr.Zero) return null;

                // The HBITMAP is copied into a WPF bitmap, which is why it can be deleted in the
                // finally block below.
                var frozen = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                frozen.Freeze();
                return frozen;
            }
            finally
            {
                // The GDI handle and the COM reference are released even when GetImage throws, so
                // a failing extraction does not leak either.
                if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
                Marshal.ReleaseComObject(factory);
            }
        }

        // ---- COM interop: the whole surface we use of IShellItemImageFactory ----

        [Flags]
        private enum SIIGBF
        {
            ResizeToFit = 0x0,
            ThumbnailOnly = 0x8,
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// Declared with no PreserveSig, so a failing HRESULT from GetImage surfaces as an
            /// exception, which Get catches.
            /// </summary>
            void GetImage(SIZE size, SIIGBF flags, out IntPtr bitmap);
        }
    }
}

/*
 * Decodes rectangular pixel regions of a photo at a requested scaled level on background workers,
 * caches the frozen bitmaps as leased frames, and charges their memory against a fixed byte
 * budget. Request either hands back a cached frame at once, joins or creates a job keyed by the
 * plan, or turns the caller away when too many jobs are queued. At most two workers take jobs by
 * lowest priority value, then arrival order, and never run two jobs for the same source at once.
 * Callers turned away for capacity can park a retry with WaitForCapacity, which a pooled capacity
 * check replays once budget frees. One lock guards all shared state, and Clear bumps a generation
 * so results already in flight are discarded.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PhotoSauce.MagicScaler;
using MagicPixelFormats = PhotoSauce.MagicScaler.PixelFormats;
using WpfPixelFormats = System.Windows.Media.PixelFormats;

namespace Corkboard.Services;

/// <summary>
/// Whole-display snapshot capacity margin. 320 MB gives the subscription,
/// current and neighbour tiles at 12.5% even with one edge per axis. If that
/// cannot fit one intentionally small snapshot, ordinary tile requests still
/// go to the proven tile path and full decode remains the final correctness
/// fallback when a source/backend cannot do this partial oriented decode.
/// </summary>
internal sealed class PhotoRegionService
{
    /// <summary>
    /// 320 × 1024 × 1024 = 335,544,320 bytes, the ceiling on the sum of all reservations held by
    /// running decodes and cached frames.
    /// </summary>
    internal const long Budget = 320L * 1024 * 1024;
    /// <summary>
    /// A plan whose PixelBytes exceed 96 MB (100,663,296 bytes) is never decoded here, even when
    /// the budget has room.
    /// </summary>
    internal const long MaxAtlasBytes = 96L * 1024 * 1024;
    internal const int Tile = 512;
    internal const int Halo = 4;
    /// <summary>
    /// Caps both the number of parked capacity waiters and the number of queued jobs that are not
    /// yet running.
    /// </summary>
    internal const int MaxPending = 16;
    /// <summary>
    /// _reserved counts bytes currently charged to the budget, and _peak is its high-water mark;
    /// the counters after them only feed Read.
    /// </summary>
    private long _reserved, _peak, _decodes, _hits, _failures, _sequence, _readBytes, _outputPixels;
    private int _workers, _generation;
    /// <summary>
    /// _cache and _lru hold the same keys; the front of _lru is the least recently used frame and
    /// is evicted first.
    /// </summary>
    private readonly Dictionary<string, PhotoRegionFrame> _cache = [];
    private readonly LinkedList<string> _lru = [];
    private readonly Dictionary<string, Job> _jobs = [];
    /// <summary>
    /// Source identities with a decode in progress; Next skips any job on these so one source is
    /// never decoded by two workers at once.
    /// </summary>
    private readonly HashSet<string> _activeAssets = [];
    /// <summary>
    /// Keyed by object identity, so one owner holds at most one parked plan and retry.
    /// </summary>
    private readonly Dictionary<object, (PhotoRegionPlan Plan, Action Retry)> _waiting = new(ReferenceEqualityComparer.Instance);
    private bool _capacityCheckScheduled;
    private readonly Func<PhotoRegionPlan, BitmapSource> _decode;
    private readonly object _gate = new();

    internal static PhotoRegionService Instance { get; } = new();

    internal readonly record struct Stats(long ReservedBytes, long PeakBytes, long Limit, int Pending,
        int Active, int Cached, long Decodes, long Hits, long Failures, long ReadBytes, long OutputPixels, int Waiting);

    internal PhotoRegionService(Func<PhotoRegionPlan, BitmapSource>? decode = null)
    {
        // The default decoder also adds each decode's read bytes and output pixels to the shared
        // counters, using Interlocked because it runs outside the lock.
        _decode = decode ?? (plan => Decode(plan, metrics =>
        {
            Interlocked.Add(ref _readBytes, metrics.ReadBytes);
            Interlocked.Add(ref _outputPixels, metrics.OutputPixels);
        }));
    }

    internal Stats Read()
    {
        // Pending counts only jobs not yet started, and Active counts sources being decoded, so a
        // running job appears in Active but not in Pending.
        lock (_gate) return new(_reserved, _peak, Budget,
            _jobs.Values.Count(job => !job.Running), _activeAssets.Count, _cache.Count,
            _decodes, _hits, _failures, _readBytes, _outputPixels, _waiting.Count);
    }

    internal void WaitForCapacity(object owner, PhotoRegionPlan plan, Action retry)
    {
        lock (_gate)
        {
            // When 16 owners are already parked, a new owner is dropped, but an owner already
            // parked may always replace its entry.
            if (_waiting.Count < MaxPending || _waiting.ContainsKey(owner))
                _waiting[owner] = (plan, retry);
            ScheduleCapacityCheck();
        }
    }

    private void ScheduleCapacityCheck()
    {
        // Called with _gate held; the flag keeps at most one check queued, and nothing is queued
        // while no one waits.
        if (_capacityCheckScheduled || _waiting.Count == 0) return;
        _capacityCheckScheduled = true;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Action[] retries;
            lock (_gate)
            {
                _capacityCheckScheduled = false;
                // Cached frames flagged CacheOnly count as space that eviction can win back, so a
                // waiter may be released before the budget is actually free.
                var reclaimable = _cache.Values.Where(frame => frame.CacheOnly).Sum(frame => frame.Plan.PixelBytes);
                var ready = _waiting
                    .Where(pair => pair.Value.Plan.PixelBytes <= MaxAtlasBytes && pair.Value.Plan.Reservation <= Budget - _reserved + reclaimable &&
                        _jobs.Values.Count(job => !job.Running) < MaxPending)
                    .Take(MaxPending).ToArray();
                // Only the retry actions are copied out, because they run after the lock is
                // released.
                retries = ready.Select(pair => pair.Value.Retry).ToArray();
                foreach (var entry in ready) _waiting.Remove(entry.Key);
            }
            foreach (var retry in retries)
                try { retry(); } catch { /* tile/view cleanup retains its own handler */ }
        });
    }

    internal void Request(object owner, PhotoRegionPlan plan, double priority, Action<PhotoRegionLease?, bool> completed)
    {
        PhotoRegionLease? hit = null;
        var rejected = false;
        lock (_gate)
        {
            // Dropping the owner's earlier subscriptions first keeps each owner attached to at
            // most one job.
            CancelOwnerLocked(owner);
            if (_cache.TryGetValue(plan.Key, out var frame))
            {
                _hits++;
                // Moving the key to the back of _lru marks the frame as most recently used, so
                // eviction reaches it last.
                _lru.Remove(plan.Key);
                _lru.AddLast(plan.Key);
                hit = frame.Retain();
            }
            else
            {
                if (!_jobs.TryGetValue(plan.Key, out Job? job))
                {
                    // An existing job, even a running one, is always joined; only creating a new
                    // job is refused, once 16 not-yet-running jobs exist.
                    if (_jobs.Values.Count(j => !j.Running) >= MaxPending) rejected = true;
                    else _jobs.Add(plan.Key, job = new Job(plan, _sequence++));
                }
                if (!rejected)
                {
                    job!.Owners[owner] = new(priority, completed);
                    // A job with several owners takes the smallest priority value among them, and
                    // smaller values are decoded first.
                    job.Priority = job.Owners.Values.Min(sub => sub.Priority);
                    StartWorkers();
                }
            }
        }
        // Completions run outside the lock; a rejection reports a null lease with the failure flag
        // false, so it is told apart from a decode that threw.
        if (hit is not null) completed(hit, false);
        else if (rejected) completed(null, false);
    }

    internal void CancelOwner(object owner)
    {
        lock (_gate) CancelOwnerLocked(owner);
    }

    internal void UpdatePriority(object owner, string key, double priority)
    {
        lock (_gate)
            if (_jobs.TryGetValue(key, out var job) && job.Owners.TryGetValue(owner, out var subscription))
            {
                // Only an owner already subscribed to the job under this key is updated; otherwise
                // the call changes nothing.
                job.Owners[owner] = subscription with { Priority = priority };
                job.Priority = job.Owners.Values.Min(value => value.Priority);
            }
    }

    private void CancelOwnerLocked(object owner)
    {
        _waiting.Remove(owner);
        foreach (var job in _jobs.Values.ToArray())
        {
            job.Owners.Remove(owner);
            // A running job keeps its entry even with no owners left; the worker removes it when
            // it finishes and then has no one to notify.
            if (!job.Running && job.Owners.Count == 0) _jobs.Remove(job.Plan.Key);
            else if (job.Owners.Count > 0)
                job.Priority = job.Owners.Values.Min(sub => sub.Priority);
        }
        ScheduleCapacityCheck();
    }

    /// <summary>
    /// Jobs nobody waits for or whose source is busy are skipped; among the rest the lowest
    /// priority value wins, then the lowest sequence, so equal priorities run in arrival order.
    /// </summary>
    private Job? Next() => _jobs.Values.Where(j => !j.Running && j.Owners.Count > 0 &&
        !_activeAssets.Contains(j.Plan.Source.Identity))
        .OrderBy(j => j.Priority).ThenBy(j => j.Sequence).FirstOrDefault();

    private void StartWorkers()
    {
        // Called with the lock held; it starts workers only while fewer than two exist and a job
        // is ready.
        while (_workers < 2 && Next() is not null)
        {
            _workers++;
            Task.Run(Work);
        }
    }

    private void Work()
    {
        while (true)
        {
            Job job;
            int generation;
            bool available;
            lock (_gate)
            {
                var next = Next();
                // The worker count is lowered under the same lock that StartWorkers checks, so a
                // job added later always finds room to start a worker.
                if (next is null) { _workers--; return; }
                job = next;
                job.Running = true;
                generation = _generation;
                _activeAssets.Add(job.Plan.Source.Identity);
                while (_reserved + job.Plan.Reservation > Budget && _lru.First is { } first) Evict(first.Value);
                // When the budget still cannot fit the plan, or the plan is over 96 MB, no decode
                // happens and the owners receive a null lease below.
                available = job.Plan.PixelBytes <= MaxAtlasBytes && _reserved + job.Plan.Reservation <= Budget;
                if (available)
                {
                    _reserved += job.Plan.Reservation;
                    _peak = Math.Max(_peak, _reserved);
                }
            }

            // Never wait for a free budget slot inside this worker. Treat an
            // exhausted budget as an immediate ordinary-path fallback instead.
            BitmapSource? bitmap = null;
            bool failed = false;
            if (available)
            {
                try
                {
                    bitmap = _decode(job.Plan);
                    // Freezing lets the bitmap be used from threads other than this worker.
                    if (!bitmap.IsFrozen) bitmap.Freeze();
                    Interlocked.Increment(ref _decodes);
                }
                catch { failed = true; Interlocked.Increment(ref _failures); }
            }

            var callbacks = new List<(Action<PhotoRegionLease?, bool> Callback, PhotoRegionLease? Lease)>();
            lock (_gate)
            {
                _activeAssets.Remove(job.Plan.Source.Identity);
                // The key is removed only when it still maps to this job object, which guards
                // against Clear having emptied the table while the decode ran.
                if (_jobs.TryGetValue(job.Plan.Key, out var current) && ReferenceEquals(current, job)) _jobs.Remove(job.Plan.Key);
                // A result is cached only when it succeeded, no Clear happened since the job
                // started, and someone still wants it.
                if (bitmap is not null && generation == _generation && job.Owners.Count > 0)
                {
                    // Example: with Reservation 40 MB and PixelBytes 16 MB, 24 MB is returned now
                    // and 16 MB stays charged until the frame's release callback subtracts
                    // retainedBytes.
                    _reserved -= job.Plan.Reservation - job.Plan.PixelBytes;
                    var retainedBytes = job.Plan.PixelBytes;
                    // The cached plan drops the source bytes and path so the frame does not keep
                    // them referenced.
                    var frame = new PhotoRegionFrame(job.Plan with
                    {
                        Source = job.Plan.Source with { Bytes = null, Path = null }
                    }, bitmap, () =>
                    {
                        lock (_gate)
                        {
                            _reserved -= retainedBytes;
                            ScheduleCapacityCheck();
                        }
                    });
                    _cache.Add(job.Plan.Key, frame);
                    _lru.AddLast(job.Plan.Key);
                    // Each owner gets its own Retain, so each lease is disposed separately.
                    foreach (var sub in job.Owners.Values) callbacks.Add((sub.Callback, frame.Retain()));
                }
                else
                {
                    // A reservation is returned only when one was taken; a decode that was never
                    // attempted reserved nothing.
                    if (available) _reserved -= job.Plan.Reservation;
                    // Only the active generation may trigger ordinary tile fallback;
                    // stale callbacks must not create a false negative afterwards.
                    if (generation == _generation)
                        foreach (var sub in job.Owners.Values) callbacks.Add((sub.Callback, null));
                }
                // Capacity just freed or moved to the cache can release parked waiters.
                ScheduleCapacityCheck();
            }
            foreach ((Action<PhotoRegionLease?, bool> callback, PhotoRegionLease? lease) in callbacks)
                // Keep a failed callback from abandoning completions which may
                // already have unbalanced a borrowed lease.
                try { callback(lease, failed); }
                catch { lease?.Dispose(); }
        }
    }

    private void Evict(string key)
    {
        // Release is called only when the key was actually cached; the key is dropped from _lru
        // either way.
        if (_cache.Remove(key, out var frame)) frame.Release();
        _lru.Remove(key);
    }

    internal void Clear()
    {
        lock (_gate)
        {
            // Workers compare against this value on completion, so anything started before the
            // Clear is neither cached nor reported.
            _generation++;
            _waiting.Clear();
            foreach (var job in _jobs.Values) job.Owners.Clear();
            _jobs.Clear();
            foreach (var key in _cache.Keys.ToArray()) Evict(key);
        }
    }

    /// <summary>Decode only the oriented level provided. The output is already
    /// expanded and rotated by MagicImageProcessor; no original image is held.</summary>
    internal readonly record struct DecodeMetrics(long ReadBytes, long OutputPixels,
        double Milliseconds, int Groups);

    internal static BitmapSource Decode(PhotoRegionPlan plan)
        => Decode(plan, null);

    internal static BitmapSource Decode(PhotoRegionPlan plan, Action<DecodeMetrics>? measured)
    {
        var stopwatch = Stopwatch.StartNew();
        // The counting wrapper records how many compressed bytes the decode reads for the metrics.
        using var stream = new CountedStream(plan.Source.Open());
        // Stretch resizes straight to the level size, so no crop or aspect change moves the
        // region's coordinates; a source that cannot produce exactly that size is rejected just
        // below.
        using var pipeline = MagicImageProcessor.BuildPipeline(stream, new ProcessImageSettings
        {
            Width = plan.LevelWidth,
            Height = plan.LevelHeight,
            ResizeMode = CropScaleMode.Stretch,
            Sharpen = false,
        });
        var source = pipeline.PixelSource;
        if (source.Width != plan.LevelWidth || source.Height != plan.LevelHeight)
            throw new NotSupportedException("Unexpected oriented level dimensions");
        var format = source.Format;
        if (format != MagicPixelFormats.Bgra32bpp && format != MagicPixelFormats.Bgr24bpp)
            throw new NotSupportedException("Regional pixel format is not supported");
        // Only these two formats reach here: 3 bytes per pixel for Bgr24, 4 for Bgra32.
        var storedBytes = format == MagicPixelFormats.Bgr24bpp ? 3 : 4;
        var target = new WriteableBitmap(plan.Pixels.Width, plan.Pixels.Height, 96, 96, WpfPixelFormats.Bgra32, null);

        // Bound both memory use and managed churn. Accepted live plans are at
        // most 96 MB, and 4 MB row groups leave room for zoomed partial-width regions
        // without retaining or rereading the original image.
        var rowsPerGroup = Math.Min(plan.Pixels.Height, 4 * 1024 * 1024 / plan.Pixels.Width);
        // A single buffer is reused for every group; a shorter last group fills only its front
        // part.
        var stored = new byte[plan.Pixels.Width * rowsPerGroup * storedBytes];
        // With 4-byte input the stored buffer is already in Bgra32 layout and is written out
        // directly, so no second buffer is made.
        var opaque = storedBytes == 4 ? stored : new byte[plan.Pixels.Width * rowsPerGroup * 4];
        var groups = 0;
        for (var top = 0; top < plan.Pixels.Height; top += rowsPerGroup)
        {
            // The step equals the full width, so this runs once per row group with left at 0.
            for (var left = 0; left < plan.Pixels.Width; left += plan.Pixels.Width)
            {
                var width = Math.Min(plan.Pixels.Width, plan.Pixels.Width - left);
                var height = Math.Min(rowsPerGroup, plan.Pixels.Height - top);
                // Region coordinates in the plan are offsets within the scaled level, so the
                // group's rectangle is moved by the plan's X and Y.
                source.CopyPixels(new(plan.Pixels.X + left, plan.Pixels.Y + top, width, height),
                    width * storedBytes, stored);
                if (storedBytes == 3)
                {
                    // WPF's Bgra32 blit has no opaque 24-bit conversion. Copying
                    // the bytes directly would xor-blend colour as alpha.
                    for (int s = 0, d = 0; s < width * height * 3; s += 3, d += 4)
                    {
                        // Each 3-byte pixel is widened to 4 bytes with alpha fixed at 255, making
                        // the region fully opaque.
                        opaque[d] = stored[s]; opaque[d + 1] = stored[s + 1]; opaque[d + 2] = stored[s + 2]; opaque[d + 3] = 255;
                    }
                }
                target.WritePixels(new Int32Rect(left, top, width, height), opaque, width * 4, 0);
                groups++;
            }
        }
        target.Freeze();
        // Output pixels are multiplied as long so large regions cannot overflow int.
        measured?.Invoke(new(stream.BytesRead, (long)plan.Pixels.Width * plan.Pixels.Height,
            stopwatch.Elapsed.TotalMilliseconds, groups));
        return target;
    }

    private readonly record struct Subscription(double Priority, Action<PhotoRegionLease?, bool> Callback);
    private sealed class Job(PhotoRegionPlan plan, long sequence)
    {
        internal readonly PhotoRegionPlan Plan = plan;
        internal readonly long Sequence = sequence;
        /// <summary>
        /// Owners are compared by reference, matching how callers are identified throughout the
        /// service.
        /// </summary>
        internal readonly Dictionary<object, Subscription> Owners = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Set and read only under the service lock; a running job is no longer counted as pending
        /// and is never picked again.
        /// </summary>
        internal bool Running;
        internal double Priority;
    }
    private sealed class CountedStream(Stream inner) : Stream
    {
        internal long BytesRead;
        /// <summary>
        /// Both Read overloads add the bytes actually returned, so the count holds whichever one
        /// the decoder calls.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            BytesRead += read;
            return read;
        }
        public override int Read(Span<byte> buffer)
        {
            var read = inner.Read(buffer);
            BytesRead += read;
            return read;
        }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() => inner.Flush();
        /// <summary>
        /// The wrapper is read-only: writes and resizing are refused, and disposing it also
        /// disposes the wrapped stream.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

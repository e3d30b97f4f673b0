/*
 * Serves bitmaps from an in-memory cache and otherwise queues one decode job per key, which a
 * small pool of background workers runs in priority order. Request either answers from the cache
 * at once or joins the caller to the job for that key and starts a worker if one is free and a job
 * is eligible. Each worker reads from the disk cache or decodes, then caches the frozen bitmap,
 * notifies every subscriber and queues a disk write. All dictionaries, the queue, the recency list
 * and the counters are shared, and they are read and changed only under _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// Priority-scheduled, shared image decoding and bitmap cache. Requests for
/// the same key share one decode; the cache is bounded by a byte budget.
/// </summary>
public sealed class ImageDecodeService
{
    public const int BaseLevelWidth = 128;
    private const long CacheBudgetBytes = 512L << 20;

    /// <summary>
    /// Decoding runs off the UI thread. Two cores are left to the OS and the
    /// UI, with never fewer than three and never more than six workers.
    /// </summary>
    private static readonly int MaxWorkers =
        Math.Clamp(Environment.ProcessorCount - 2, 3, 6);

    /// <summary>Comes after <see cref="MaxWorkers"/>: statics are set in the order written.</summary>
    public static ImageDecodeService Instance { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Holds the same keys as _recencyIndex, and _cachedBytes is the sum of EstimateBytes over its
    /// values.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _cache = new();
    /// <summary>
    /// Least recently used key first; _recencyIndex maps each key to its node so a key can be moved
    /// or removed without searching the list.
    /// </summary>
    private readonly LinkedList<string> _recency = new();
    private readonly Dictionary<string, LinkedListNode<string>> _recencyIndex = new();
    /// <summary>
    /// Holds every queued or running job; a job is in _pending only while it is not running.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new();
    /// <summary>
    /// Lowest priority value first, ties in request order; Sequence is unique, so no two jobs
    /// compare equal and the set never drops one as a duplicate.
    /// </summary>
    private readonly SortedSet<Job> _pending = new(Comparer<Job>.Create((a, b) =>
    {
        var priority = a.Priority.CompareTo(b.Priority);
        return priority == 0 ? a.Sequence.CompareTo(b.Sequence) : priority;
    }));
    private readonly int _maxWorkers;
    private readonly long _budget;
    private readonly ImageDiskCache? _disk;
    private long _cachedBytes;
    private long _hits;
    private long _misses;
    private long _sequence;
    private int _workers;
    /// <summary>
    /// Counts running jobs that were speculative when they started; NextJob holds back further
    /// speculative jobs while this is above zero.
    /// </summary>
    private int _speculativeWorkers;

    public ImageDecodeService() : this(MaxWorkers, ImageDiskCache.Shared)
    {
    }

    internal ImageDecodeService(int workers, ImageDiskCache? disk, long budget = CacheBudgetBytes)
    {
        // A worker count below one becomes one, and a negative budget becomes zero, which caches
        // only zero-pixel bitmaps.
        _maxWorkers = Math.Max(1, workers);
        _disk = disk;
        _budget = Math.Max(0, budget);
    }

    /// <summary>Synchronous cache probe.</summary>
    public BitmapSource? Get(string key)
    {
        lock (_gate)
        {
            if (!_cache.TryGetValue(key, out var bitmap))
            {
                _misses++;

                return null;
            }

            _hits++;

            Touch(key);
            return bitmap;
        }
    }

    public Stats Read()
    {
        lock (_gate)
        {
            // InFlight counts jobs still in _jobs but no longer queued, that is, the running ones.
            return new(_pending.Count, _jobs.Count - _pending.Count, _workers, _cache.Count,
                _cachedBytes, _budget, _hits, _misses);
        }
    }

    /// <summary>
    /// Publishes through <paramref name="completed"/>; for an uncachable
    /// bitmap this does not retain one.
    /// </summary>
    public void Request(
        string key,
        double priority,
        Func<BitmapSource?> decode,
        Action<BitmapSource?> completed,
        bool pin = false,
        object? owner = null,
        bool speculative = false,
        string? scope = null)
    {
        BitmapSource? cached;
        var start = false;
        lock (_gate)
        {
            if (!_cache.TryGetValue(key, out cached))
            {
                if (!_jobs.TryGetValue(key, out var job))
                {
                    job = new Job
                    {
                        Key = key,
                        Scope = scope,
                        Decode = decode,
                        Priority = priority,
                        Sequence = _sequence++,
                    };

                    _jobs.Add(key, job);
                    _pending.Add(job);
                }

                // Subscriptions are keyed by owner, or by the callback when no owner is given, so
                // a repeat request from the same owner replaces its earlier priority and callback.
                job.Subscribers[owner ?? completed] =
                    new Subscription(priority, completed, speculative);
                if (!job.Running)
                {
                    // The job is taken out before its priority changes, because the sorted set
                    // finds entries by the comparer and would not find it under the new priority.
                    _pending.Remove(job);
                    // The job runs at its most urgent subscriber's priority and counts as
                    // speculative only if every subscriber is.
                    job.Priority = job.Subscribers.Values.Min(subscriber => subscriber.Priority);
                    job.Speculative = job.Subscribers.Values.All(subscriber => subscriber.Speculative);
                    _pending.Add(job);
                }

                // The worker is counted under the lock before it starts, so concurrent requests
                // cannot start more than _maxWorkers.
                if (_workers < _maxWorkers && NextJob() is not null)
                {
                    _ = _workers++;
                    start = true;
                }
            }
            else
            {
                Touch(key);
            }
        }

        if (cached is not null)
        {
            // A cache hit calls back on the caller's thread, outside the lock; a miss calls back
            // later on a worker thread.
            completed(cached);
        }

        if (start)
        {
            _ = System.Threading.Tasks.Task.Run(Work);
        }
    }

    public void CancelOwner(object owner)
    {
        lock (_gate)
        {
            foreach (var job in _jobs.Values.ToArray())
            {
                // The owner is removed even from a running job, so it is not notified; a running
                // job is only left out of requeueing.
                if (!job.Subscribers.Remove(owner) || job.Running)
                {
                    continue;
                }

                _pending.Remove(job);
                if (job.Subscribers.Count == 0)
                {
                    // A queued job with no subscribers left is dropped entirely.
                    _jobs.Remove(job.Key);
                    continue;
                }

                job.Priority = job.Subscribers.Values.Min(subscriber => subscriber.Priority);
                job.Speculative = job.Subscribers.Values.All(subscriber => subscriber.Speculative);
                _pending.Add(job);
            }
        }
    }

    /// <summary>
    /// Discards all queued work that has not started yet; running jobs are
    /// left in flight. Discarded keys must be requested again.
    /// </summary>
    public void DropPending()
    {
        lock (_gate)
        {
            foreach (var job in _pending)
            {
                // Dropped jobs' subscribers are never called.
                _jobs.Remove(job.Key);
            }

            _pending.Clear();
        }
    }

    private Job? NextJob()
    {
        // Because the check and the increment in Work happen under the same lock, at most one
        // speculative job decodes at a time.
        return _pending.FirstOrDefault(job =>
            !job.Speculative || _speculativeWorkers == 0);
    }

    private void Work()
    {
        while (true)
        {
            Job? job;
            bool speculative;
            lock (_gate)
            {
                job = NextJob();
                if (job is null)
                {
                    // The worker exits when nothing eligible remains, which frees its slot for
                    // Request to start another.
                    _workers -= 1;
                    return;
                }

                _pending.Remove(job);
                job.Running = true;
                speculative = job.Speculative;
                if (speculative)
                {
                    _ = _speculativeWorkers++;
                }
            }

            BitmapSource? bitmap = null;
            var fromDisk = false;
            try
            {
                // The disk cache is tried first; Decode runs only on a miss. Freezing makes the
                // bitmap usable from other threads.
                bitmap = _disk?.Read(job.Key, job.Scope);
                fromDisk = bitmap is not null;
                bitmap ??= job.Decode();
                if (bitmap is not null && !bitmap.IsFrozen)
                {
                    bitmap.Freeze();
                }
            }
            catch (Exception exception)
            {
                // A failed read or decode leaves bitmap null, and subscribers are still called
                // with null.
                AppLog.Failure("media.image", $"Decode failed: {job.Key}", exception);
            }

            Action<BitmapSource?>[] subscribers = [];
            lock (_gate)
            {
                // If Forget or ClearMemory removed this job, or replaced it with a newer one, the
                // result is discarded and no one is notified.
                if (_jobs.TryGetValue(job.Key, out var current) &&
                    ReferenceEquals(current, job))
                {
                    _ = _jobs.Remove(job.Key);
                    subscribers = job.Subscribers.Values
                        .Select(subscriber => subscriber.Completed)
                        .ToArray();
                    // A result with no remaining subscribers is not cached.
                    if (bitmap is not null && subscribers.Length > 0)
                    {
                        Store(job.Key, bitmap);
                    }
                }
            }

            // The disk write gets its own copy so it never touches the
            // bitmap handed to subscribers.
            var encoder = !fromDisk && bitmap is not null &&
                subscribers.Length > 0 && _disk is not null
                ? ImageDiskCache.PrivateCopy(bitmap)
                : null;
            foreach (var notify in subscribers)
            {
                try
                {
                    notify(bitmap);
                }
                catch (Exception exception)
                {
                    AppLog.Failure("media.image", "Image delivery failed", exception);
                }
            }

            if (encoder is not null)
            {
                _disk!.EnqueueWrite(job.Key, encoder, job.Scope);
            }

            // The speculative slot is released only after delivery and the disk write are queued.
            if (speculative)
            {
                lock (_gate)
                {
                    _speculativeWorkers -= 1;
                }
            }
        }
    }

    private void Store(string key, BitmapSource bitmap)
    {
        // A bitmap larger than the whole budget is delivered but never cached.
        if (EstimateBytes(bitmap) > _budget)
        {
            return;
        }

        _cache[key] = bitmap;
        _recencyIndex[key] = _recency.AddLast(key);
        _cachedBytes += EstimateBytes(bitmap);

        // Evict least recently used entries until the byte budget holds.
        while (_cachedBytes > _budget && _recency.First is { } oldest)
        {
            // The new entry is last in the list, and it alone fits the budget, so the loop stops
            // before reaching it.
            Evict(oldest.Value);
        }
    }

    private void Evict(string key)
    {
        if (!_cache.Remove(key, out var bitmap))
        {
            return;
        }

        _cachedBytes -= EstimateBytes(bitmap);
        if (_recencyIndex.Remove(key, out var node))
        {
            _recency.Remove(node);
        }
    }

    private void Touch(string key)
    {
        if (!_recencyIndex.TryGetValue(key, out var node))
        {
            return;
        }

        _recency.Remove(node);
        // Moves the key to the most recently used end.
        _recencyIndex[key] = _recency.AddLast(key);
    }

    /// <summary>
    /// Bytes per pixel are rounded up and never counted below four. Example: 128 x 96 at 24 bits is
    /// 3 bytes per pixel, raised to 4, giving 49,152 bytes.
    /// </summary>
    private static long EstimateBytes(BitmapSource bitmap)
        => (long)bitmap.PixelWidth * bitmap.PixelHeight *
            Math.Max(4, (bitmap.Format.BitsPerPixel + 7) / 8);

    public void Forget(IEnumerable<string> keyPrefixes)
    {
        lock (_gate)
        {
            foreach (var prefix in keyPrefixes)
            {
                // Prefixes are matched ordinally; keys are copied first because Evict changes the
                // dictionary.
                foreach (var key in _cache.Keys.Where(k =>
                    k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                {
                    Evict(key);
                }

                foreach (var job in _jobs.Values.Where(j =>
                    j.Key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                {
                    // Running jobs are removed from _jobs too, so their results are discarded on
                    // completion.
                    _ = _pending.Remove(job);
                    _ = _jobs.Remove(job.Key);
                }
            }
        }
    }

    /// <summary>Drops cached bitmaps, queued jobs and pending disk writes.</summary>
    public void ClearMemory()
    {
        PhotoRegionService.Instance.Clear();
        _disk?.CancelPendingWrites();
        lock (_gate)
        {
            // Running workers keep their slots and finish, but their results find no current job
            // and are dropped.
            _pending.Clear();
            _jobs.Clear();
            _cache.Clear();
            _recency.Clear();
            _recencyIndex.Clear();
            _cachedBytes = 0;
        }
    }

    private sealed class Job
    {
        public required string Key;
        public string? Scope;
        public required Func<BitmapSource?> Decode;
        public required double Priority;
        public required long Sequence;
        public bool Running;
        public bool Speculative;
        /// <summary>
        /// Reference equality keeps distinct owner objects apart even if they compare equal.
        /// </summary>
        public Dictionary<object, Subscription> Subscribers { get; } =
            new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>Snapshot of the queue and cache counters.</summary>
    public readonly record struct Stats(int Pending, int InFlight, int Workers,
        int CachedEntries, long CachedBytes, long Budget, long Hits, long Misses);

    private readonly record struct Subscription(
        double Priority,
        Action<BitmapSource?> Completed,
        bool Speculative);
}

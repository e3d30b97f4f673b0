using System;
using System.Collections.Generic;

namespace Corkboard.Services;

/// <summary>
/// Bounded, keyed single-flight cache for derived image bytes. Concurrent
/// requests for one key share a single derivation; null results are not
/// retained, and entries are evicted least recently used first.
/// </summary>
internal static class ImageDerivedCache
{
    internal const long Budget = 128L << 20;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);
    private static readonly LinkedList<string> Recency = new();
    private static long _bytes;

    private sealed class Entry
    {
        /// <summary>
        /// ExecutionAndPublication runs create at most once per entry, even when several threads
        /// read Value together.
        /// </summary>
        public required Lazy<(byte[], string)?> Value;
        public required LinkedListNode<string> Node;
        public long Bytes;
        /// <summary>
        /// Accounted is set once the derivation's size has been added to the total. Eviction only
        /// removes accounted entries, so an in-flight derivation is never evicted.
        /// </summary>
        public bool Accounted;
    }

    internal static (byte[] Bytes, string Type)? GetOrCreate(
        string key, Func<(byte[] Bytes, string Type)?> create)
    {
        Entry entry;
        lock (Gate)
        {
            if (!Entries.TryGetValue(key, out entry!))
            {
                entry = new Entry
                {
                    Node = Recency.AddLast(key),
                    Value = new Lazy<(byte[], string)?>(create,
                        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication),
                };
                Entries[key] = entry;
            }
            else
            {
                Recency.Remove(entry.Node);
                Recency.AddLast(entry.Node);
            }
        }

        // Derivation runs outside the gate so a slow one never blocks
        // callers working with other keys.
        (byte[], string)? result;
        try
        {
            result = entry.Value.Value;
        }
        catch
        {
            // A failed derivation is not kept, so the next request derives it again.
            lock (Gate)
            {
                if (Entries.TryGetValue(key, out var failed) && ReferenceEquals(failed, entry))
                {
                    Remove(key);
                }
            }

            throw;
        }

        lock (Gate)
        {
            // The identity check skips accounting when this entry was evicted or replaced while it
            // was being derived. Only the first caller to finish accounts it.
            if (Entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry) && !entry.Accounted)
            {
                entry.Accounted = true;
                entry.Bytes = result?.Item1.Length ?? 0;
                _bytes += entry.Bytes;
                // A null result, or one larger than the whole budget, is still returned to this
                // caller but not kept, so the next request derives it again.
                if (result is null || entry.Bytes > Budget)
                {
                    Remove(key);
                }
            }

            // Evict the least recently used finished entries; entries still
            // being derived are skipped.
            while (_bytes > Budget || Entries.Count > 1024)
            {
                var node = Recency.First;
                while (node is not null && !Entries[node.Value].Accounted)
                {
                    node = node.Next;
                }

                if (node is null)
                {
                    // Only in-flight entries remain, so the total can stay over the limit until
                    // they finish.
                    break;
                }

                Remove(node.Value);
            }
        }

        return result;
    }

    private static void Remove(string key)
    {
        if (!Entries.Remove(key, out var entry))
        {
            return;
        }

        Recency.Remove(entry.Node);
        _bytes -= entry.Bytes;
    }
}

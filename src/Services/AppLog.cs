using System.Text;
using System.Windows;

namespace Corkboard.Services;

/// <summary>
/// Session-scoped event journal: a fixed ring of timestamped lines. Nothing here is
/// persisted, and the ring never grows beyond <see cref="Capacity"/> lines.
/// </summary>
internal static class AppLog
{
    internal const int Capacity = 400;

    /// <summary>
    /// Shared by all threads; every access to it goes through Gate.
    /// </summary>
    private static readonly Queue<string> Entries = new();
    private static readonly object Gate = new();
    private static readonly DateTime Started = DateTime.Now;

    /// <summary>Routine movement — cheap and part of expected operation.</summary>
    internal static void Note(string category, string message) => Add("INFO", category, message);

    /// <summary>A swallowed failure: something we chose to survive but must not hide.</summary>
    internal static void Failure(string category, string message, Exception error)
        => Add("WARN", category, $"{message} — {error.GetType().Name}: {error.Message}");

    private static void Add(string level, string category, string message)
    {
        // The timestamp is taken outside the lock, so under contention lines can be queued
        // slightly out of time order.
        var line = $"{DateTime.Now:HH:mm:ss.fff}  {level,-4}  {category,-12}  {message}";
        lock (Gate)
        {
            Entries.Enqueue(line);
            // The oldest lines are dropped first, keeping at most Capacity entries.
            while (Entries.Count > Capacity)
                Entries.Dequeue();
        }
        // stdout too, for anyone watching a debug session; free in a WinExe
        // nobody is watching.
        Console.WriteLine(line);
    }

    internal static string Dump()
    {
        var text = new StringBuilder();
        // The header carries the session start because each line holds only the time of day.
        text.AppendLine($"Session started {Started:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine();
        lock (Gate)
        {
            // Returns while still inside the lock; the lock is released on leaving the block.
            if (Entries.Count == 0) { text.AppendLine("No events recorded."); return text.ToString(); }
            text.AppendLine($"{Entries.Count} entries, oldest first.");
            text.AppendLine();
            foreach (var line in Entries) text.AppendLine(line);
        }
        return text.ToString();
    }

    internal static int Count { get { lock (Gate) return Entries.Count; } }

    internal static void Clear()
    {
        lock (Gate) Entries.Clear();
    }
}

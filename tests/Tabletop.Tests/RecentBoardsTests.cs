/*
 * Tests for the recent-boards helpers, which change two caller-owned lists in place: a recent list
 * with the newest entry at index 0, and a pinned list. Touch moves or adds a path at the front and
 * trims back to MaxCount without dropping pinned paths. TogglePin and Remove edit both lists.
 * Ordered builds the shown list as (Path, pinned) pairs.
 */
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

public class RecentBoardsTests
{
    [Fact]
    public void SamePathIgnoresCaseAndRelativeParts()
    {
        var file = Path.Combine(Path.GetTempPath(), "Boards", "Trip.table");
        // Different letter case and an x/.. detour must still name the same file.
        Assert.True(RecentBoards.SamePath(file, Path.Combine(Path.GetTempPath(), "boards", "x", "..", "TRIP.table")));
        Assert.False(RecentBoards.SamePath(file, Path.Combine(Path.GetTempPath(), "Boards", "Other.table")));
        // A null or empty path never matches anything, not even another null.
        Assert.False(RecentBoards.SamePath(null, null));
        Assert.False(RecentBoards.SamePath("", file));
    }

    [Fact]
    public void TouchMovesToTopOnceAndKeepsPinnedPastTheLimit()
    {
        // Entries 0 to MaxCount-1, newest first, so the pinned last entry is the oldest.
        var recent = Enumerable.Range(0, RecentBoards.MaxCount).Select(i => $"/b/{i}.table").ToList();
        var pinned = new List<string> { $"/b/{RecentBoards.MaxCount - 1}.table" };

        RecentBoards.Touch(recent, pinned, "/b/5.table");
        Assert.Equal("/b/5.table", recent[0]);
        Assert.Single(recent, path => path == "/b/5.table");

        // The list briefly holds MaxCount+1 entries. The oldest entry is pinned, so the trim drops
        // the next oldest, MaxCount-2.
        RecentBoards.Touch(recent, pinned, "/b/new.table");
        Assert.Equal(RecentBoards.MaxCount, recent.Count);
        // The oldest unpinned board went; the pinned one, older still, stayed.
        Assert.Contains(pinned[0], recent);
        Assert.DoesNotContain($"/b/{RecentBoards.MaxCount - 2}.table", recent);
    }

    [Fact]
    public void PinnedBoardsLeadTheShownListOnce()
    {
        var recent = new List<string> { "/b/a.table", "/b/b.table" };
        var pinned = new List<string>();
        // The pin keeps the spelling it was given. Ordered must then hide the differently cased
        // recent entry rather than list it twice.
        RecentBoards.TogglePin(recent, pinned, "/b/B.table");
        RecentBoards.TogglePin(recent, pinned, "/b/c.table");

        Assert.Equal(new[] { ("/b/B.table", true), ("/b/c.table", true), ("/b/a.table", false) },
            RecentBoards.Ordered(recent, pinned));

        // Unpinning matches across case. The board then shows again as a plain recent entry,
        // because pinning never took it out of the recent list.
        RecentBoards.TogglePin(recent, pinned, "/b/b.table");
        RecentBoards.Remove(recent, pinned, "/b/c.table");
        // Sorted first because the test does not fix the order of unpinned entries.
        Assert.Equal(new[] { ("/b/a.table", false), ("/b/b.table", false) },
            RecentBoards.Ordered(recent, pinned).OrderBy(entry => entry.Path));
    }
}

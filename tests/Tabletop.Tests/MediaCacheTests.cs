/*
 * Tests on-disk cache housekeeping with files made in fresh folders from TestRoot.NewFolder, where
 * Put fixes each file's size and age. SessionMediaCache.Prune trims to a byte budget, and
 * PruneOrphans removes leftovers only once no live run holds a .session lease.
 * MediaTempFiles.Prune works by age, BrowserJobProfile.SafeChild guards which folders count as
 * profiles, and CacheScope maps board paths to scope folder names.
 */
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>The on-disk caches' housekeeping: byte budgets, leftovers of dead runs, temp files.</summary>
public class MediaCacheTests
{
    private static string Put(string folder, string name, int bytes, int hoursOld)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, new byte[bytes]);
        // The age is set by backdating the last write time, which is what these prunes order and
        // judge by.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursOld));
        return path;
    }

    [Fact]
    public void PruneDeletesTheLeastRecentlyWrittenUntilUnderBudget()
    {
        var folder = TestRoot.NewFolder();
        var oldest = Put(folder, "a.tgif", 400, 3);
        var middle = Put(folder, "b.tgif", 400, 2);
        var newest = Put(folder, "c.tgif", 400, 1);
        File.SetLastWriteTimeUtc(oldest, DateTime.UtcNow); // a read touched it

        // The 1200 bytes are over the 900 budget. Once a has been touched, b is the least recently
        // written, and removing it leaves 800, so pruning stops there and a and c stay.
        SessionMediaCache.Prune(folder, 900);

        Assert.True(File.Exists(oldest));
        Assert.False(File.Exists(middle));
        Assert.True(File.Exists(newest));
    }

    [Fact]
    public void OrphansOfADeadRunGoButALiveRunsHalfWrittenFilesStay()
    {
        var folder = TestRoot.NewFolder();
        using var live = new SessionMediaCache(folder);
        live.EnsureDirectory();
        // Made while live's lease exists, as a write that live could still be doing.
        var half = Put(folder, "x.tgif.partial", 10, 0);
        var kept = Put(folder, "y.tgif", 10, 0);

        using (var other = new SessionMediaCache(folder))
        {
            other.PruneOrphans();
            Assert.True(File.Exists(half)); // the live session may still be writing it
        }

        live.Dispose(); // its run ends
        // A stale lease, named by a GUID and five hours old, with no run behind it. Once live is
        // disposed, next's PruneOrphans removes the .partial file and this lease but keeps the
        // finished y.tgif.
        Put(folder, Guid.NewGuid().ToString("N") + ".session", 0, 5); // a lease a crashed run left
        using var next = new SessionMediaCache(folder);
        next.EnsureDirectory();
        next.PruneOrphans();

        Assert.False(File.Exists(half));
        Assert.True(File.Exists(kept));
        Assert.Single(Directory.GetFiles(folder, "*.session")); // only next's own
    }

    [Fact]
    public void TempPruneSparesRecentFilesAndInstallersUnderADay()
    {
        var root = TestRoot.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "pdf"));
        Directory.CreateDirectory(Path.Combine(root, "Updates"));
        var stale = Put(root, "old.png", 1, 3);
        var fresh = Put(root, "new.png", 1, 1);
        var stalePdf = Put(Path.Combine(root, "pdf"), "page.pdf", 1, 3);
        var installer = Put(Path.Combine(root, "Updates"), "setup.exe", 1, 3);

        // With a two-hour limit, three-hour-old files go even inside a subfolder such as pdf,
        // while the three-hour-old installer under Updates stays.
        MediaTempFiles.Prune(root, TimeSpan.FromHours(2));

        Assert.False(File.Exists(stale));
        Assert.False(File.Exists(stalePdf));
        Assert.True(File.Exists(fresh));
        Assert.True(File.Exists(installer));
    }

    [Fact]
    public void OnlyAGuidNamedChildOfTheJobRootIsABrowserProfile()
    {
        Assert.StartsWith(VerificationPaths.Temp, BrowserJobProfile.Root);
        // Accepted only as an absolute path whose last part is a GUID in "N" form directly under
        // Root. A plain name, a nested folder, a ".." step out of Root and a relative path are all
        // refused.
        Assert.True(BrowserJobProfile.SafeChild(Path.Combine(BrowserJobProfile.Root, Guid.NewGuid().ToString("N"))));
        Assert.False(BrowserJobProfile.SafeChild(Path.Combine(BrowserJobProfile.Root, "profile")));
        Assert.False(BrowserJobProfile.SafeChild(Path.Combine(BrowserJobProfile.Root, Guid.NewGuid().ToString("N"), "inner")));
        Assert.False(BrowserJobProfile.SafeChild(Path.Combine(BrowserJobProfile.Root, "..", Guid.NewGuid().ToString("N"))));
        Assert.False(BrowserJobProfile.SafeChild(Guid.NewGuid().ToString("N"))); // relative
    }

    [Fact]
    public void EveryBoardGetsAScopeFolderAndOnlyScopeNamesAreTakenForOne()
    {
        var scope = CacheScope.For("/boards/Trip.table");

        Assert.True(CacheScope.IsScope(scope));
        // The scope depends on the normalised full path, compared without regard to case, so
        // "../boards/" and "TRIP" give the same scope. A different file gives another scope, and a
        // blank path gives Unsaved.
        Assert.Equal(scope, CacheScope.For("/boards/../boards/TRIP.table"));
        Assert.NotEqual(scope, CacheScope.For("/boards/Other.table"));
        Assert.Equal(CacheScope.Unsaved, CacheScope.For(" "));
        Assert.False(CacheScope.IsScope("Thumbnails"));
        // IsScope is case-sensitive and rejects ordinary folder names such as Thumbnails, so only
        // names that For produces count as scopes.
        Assert.False(CacheScope.IsScope(scope.ToUpperInvariant()));
    }
}

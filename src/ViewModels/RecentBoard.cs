using System.Windows.Media.Imaging;

namespace Corkboard.ViewModels;

/// <summary>One entry of the recent-boards list: a board file, whether it is pinned, and its picture.</summary>
public sealed class RecentBoard
{
    public RecentBoard(string path, bool isPinned, BitmapSource? picture)
    {
        Path = path;
        IsPinned = isPinned;
        Picture = picture;
    }

    /// <summary>The file's name without its extension.</summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public string Path { get; }
    public bool IsPinned { get; }
    /// <summary>How the board looked when it was last saved; null when there is none.</summary>
    public BitmapSource? Picture { get; }
}

/*
 * Value records holding board state for a bug report and a saved report's location.
 */
namespace Corkboard.Services;

public readonly record struct BugReportState(string BoardName, int ItemCount, int VisibleCount,
    int PlayingVideos, double Zoom, string VideoProfile);

public readonly record struct SavedReport(string Id, string Folder, string Archive);

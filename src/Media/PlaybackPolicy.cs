using System;
using System.Collections.Generic;
using System.Linq;

namespace Corkboard.Media;

/// <summary>
/// Which budget applies, so the constants are not copied at call sites.
/// </summary>
internal readonly record struct PlaybackProfile(
    int MaxConcurrentVideos,
    int MaxFrameWidth,
    double MaxFramesPerSecond)
{
    /// <summary>
    /// A zero frame rate here is kept as given.
    /// </summary>
    internal static readonly PlaybackProfile Quality =
        new(12, 2048, 0);

    internal static readonly PlaybackProfile Performance =
        new(3, 1024, 30);

    internal static PlaybackProfile For(VideoProfile profile) =>
        profile == VideoProfile.Performance ? Performance : Quality;
}

/// <summary>
/// Decides which clips play and at what frame size. Only what is on screen
/// becomes a candidate, ordered by distance to the viewport centre.
/// </summary>
internal static class PlaybackPolicy
{
    internal const double StartPlaybackWidth = 130;
    internal const double StopPlaybackWidth = 70;
    internal const int MaxOpensPerFrame = 2;
    internal const int DefaultFrameWidth = 512;

    internal static int FrameWidthFor(
        double onScreenWidth,
        PlaybackProfile profile) =>
        DetailLadder.StepFor(onScreenWidth, profile.MaxFrameWidth);

    internal static (int Width, int Height) FrameSizeFor(
        int nativeWidth,
        int nativeHeight,
        int level,
        PlaybackProfile profile)
    {
        if (nativeWidth <= 0 || nativeHeight <= 0)
            return (0, 0);
        int longer = Math.Max(nativeWidth, nativeHeight);
        // Scales down only, to the smaller of the on-screen step and the profile's largest edge;
        // the longer side is checked so tall frames stay within the limit too.
        double factor = Math.Min(1, Math.Min((double)level / nativeWidth,
            (double)profile.MaxFrameWidth / longer));
        // Each side keeps at least 1 pixel, so extreme aspect ratios never round to zero.
        return (Math.Max(1, (int)Math.Round(nativeWidth * factor)),
            Math.Max(1, (int)Math.Round(nativeHeight * factor)));
    }

    /// <summary>
    /// Hysteresis across the START/STOP band: the item is inside the viewport
    /// and it fills enough of it.
    /// </summary>
    internal static bool ShouldPlay(
        bool inView, double onScreenWidth, bool isPlaying) =>
        inView && onScreenWidth
            >= (isPlaying ? StopPlaybackWidth : StartPlaybackWidth);

    /// <summary>
    /// At most <paramref name="limit"/> keys, nearest the viewport centre
    /// first.
    /// </summary>
    internal static List<T> ChooseActive<T>(
        IEnumerable<PlaybackCandidate<T>> candidates,
        double viewportCentreX,
        double viewportCentreY,
        int limit)
    {
        if (limit <= 0)
            return [];
        // Uses squared distance, which keeps the same order as true distance without a square
        // root; OrderBy keeps the input order when distances are equal.
        return candidates
            .OrderBy(c =>
            {
                double dx = c.CentreX - viewportCentreX;
                double dy = c.CentreY - viewportCentreY;
                return dx * dx + dy * dy;
            })
            .Take(limit)
            .Select(c => c.Key)
            .ToList();
    }
}

internal readonly record struct PlaybackCandidate<T>(
    T Key, double CentreX, double CentreY);

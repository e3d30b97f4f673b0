using System.IO.Compression;

namespace Corkboard.Media;

/// <summary>
/// An animated GIF's composited frames: full canvas, four bytes per pixel, with a playback
/// delay for each frame.
/// </summary>
internal sealed record GifBlob(int Width, int Height, TimeSpan[] Delays, byte[][] Frames);

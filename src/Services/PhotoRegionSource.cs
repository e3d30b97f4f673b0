using System.IO;
using Corkboard.Media;

namespace Corkboard.Services;

internal sealed partial record PhotoRegionSource
{
    /// <summary>
    /// Whether the stream starts as a JPEG or a PNG, the two formats decoded region by region.
    /// Reads from the current position and leaves it moved.
    /// </summary>
    internal static bool SupportsStreamingFormat(Stream stream)
    {
        Span<byte> head = stackalloc byte[8];
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return MediaSniffer.FromMagicBytes(head[..read]).Extension is ".jpg" or ".png";
    }
}

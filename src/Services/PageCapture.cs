using System.Text;
using System.Text.Json.Nodes;

namespace Corkboard.Services;

/// <summary>
/// Saves a web page as the board keeps it: the rendered page cut into JPEG tiles of
/// <see cref="TileHeight"/> rows, and an MHTML archive of the document to open later. Runs as
/// one browser job (<see cref="WebViewBrowser"/>), so it needs the WebView2 runtime.
/// </summary>
internal static class PageCapture
{
    /// <summary>Rows of the page per tile.</summary>
    internal const int TileHeight = 2048;

    /// <summary>How far down a page is kept; anything longer is cut off there.</summary>
    internal const int MaxHeight = 30000;

    internal sealed record Result(string Title, byte[]? Archive, IReadOnlyList<byte[]> Tiles,
        int Width, int Height, int TileHeight);

    /// <summary>Whether a page can be saved at all: the browser job needs the runtime.</summary>
    internal static bool IsAvailable => WebViewRuntime.IsInstalled;

    /// <summary>
    /// The top and height of each tile of a page <paramref name="height"/> rows tall, cut at
    /// <see cref="MaxHeight"/>; the last tile holds what is left.
    /// </summary>
    internal static IReadOnlyList<(int Top, int Height)> Tiles(int height)
    {
        var kept = Math.Min(height, MaxHeight);
        var tiles = new List<(int, int)>();
        for (var top = 0; top < kept; top += TileHeight)
            tiles.Add((top, Math.Min(TileHeight, kept - top)));
        return tiles;
    }

    internal static Task<Result> CaptureAsync(Uri page, CancellationToken token = default)
        => WebViewBrowser.RunAsync(async (session, cancel) =>
        {
            await session.NavigateAsync(page, cancel);
            // The tiles are cut in the page's own pixels (a card's PageTileHeight rows each),
            // whatever the screen's scaling; width and height 0 leave the window's size alone.
            await session.SendAsync("Emulation.setDeviceMetricsOverride", new JsonObject
            {
                ["width"] = 0, ["height"] = 0, ["deviceScaleFactor"] = 1, ["mobile"] = false,
            }, cancel);
            await Task.Delay(1500, cancel); // let late page scripts settle, as discovery does
            // The discovery script scrolls the page through once, so lazy pictures are loaded
            // before the tiles are taken; it also reports the title.
            var found = await session.EvaluateAsync(DynamicImageDiscovery.Script, cancel);
            var metrics = await session.SendAsync("Page.getLayoutMetrics", null, cancel);
            var viewport = metrics["cssLayoutViewport"];
            var content = metrics["cssContentSize"] ?? metrics["contentSize"];
            var width = (int)Math.Ceiling((double?)viewport?["clientWidth"] ?? (double?)content?["width"] ?? 1280);
            var height = (int)Math.Ceiling((double?)content?["height"] ?? 0);
            if (width <= 0 || height <= 0) throw new InvalidOperationException("The page has nothing to show.");

            var archive = await session.SendAsync("Page.captureSnapshot", new JsonObject { ["format"] = "mhtml" }, cancel);
            var tiles = new List<byte[]>();
            foreach (var (top, rows) in Tiles(height))
            {
                var shot = await session.SendAsync("Page.captureScreenshot", new JsonObject
                {
                    ["format"] = "jpeg",
                    ["quality"] = 88,
                    ["captureBeyondViewport"] = true,
                    ["clip"] = new JsonObject { ["x"] = 0, ["y"] = top, ["width"] = width, ["height"] = rows, ["scale"] = 1 },
                }, cancel);
                tiles.Add(Convert.FromBase64String((string?)shot["data"] ?? ""));
            }
            var mhtml = (string?)archive["data"];
            return new Result((string?)found["title"] ?? "", mhtml is { Length: > 0 } ? Encoding.UTF8.GetBytes(mhtml) : null, tiles,
                width, Math.Min(height, MaxHeight), TileHeight);
        }, token, TimeSpan.FromSeconds(120));
}

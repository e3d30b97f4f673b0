/*
 * Carries a page's title, URL and the image addresses found on it.
 */
namespace Corkboard.Services;

internal sealed record BrowserImageDiscovery(
    string Title,
    string Url,
    IReadOnlyList<Uri> Images);

using System.Diagnostics;

namespace Corkboard.Services;

/// <summary>Opens a card's web address in the default browser.</summary>
internal static class SafeLinks
{
    /// <summary>
    /// Only an absolute http or https address is handed to the shell, so a stored link can never
    /// start a program or open a local file. False when it was refused or the shell failed; never
    /// throws.
    /// </summary>
    internal static bool TryOpen(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Note("links", $"Could not open {uri.Host}: {ex.Message}");
            return false;
        }
    }
}

using System.Text.RegularExpressions;

namespace Corkboard.Media;

/// <summary>
/// Picks a web address out of the formats a browser offers when something is dragged off a page.
///
/// <para>The names are the Windows clipboard format names. <see cref="UnicodeText"/> is tried
/// before the ANSI <see cref="Text"/>, and the HTML fragment comes last.</para>
/// </summary>
internal static class DraggedLink
{
    // The URL, then a newline and the page's title.
    internal const string MozUrl = "text/x-moz-url";
    internal const string UniformResourceLocatorW = "UniformResourceLocatorW";
    internal const string UniformResourceLocator = "UniformResourceLocator";
    internal const string UnicodeText = "UnicodeText";
    internal const string Text = "Text";
    internal const string Html = "HTML Format";

    internal static readonly string[] Formats =
    [
        MozUrl, UniformResourceLocatorW, UniformResourceLocator, UnicodeText, Text, Html,
    ];

    /// <summary>
    /// The address from the first format, in <see cref="Formats"/> order, that holds an http or
    /// https address; null if none does.
    /// </summary>
    internal static string? Choose(IReadOnlyDictionary<string, string> byFormat)
    {
        foreach (var format in Formats)
        {
            // A missing or blank format is skipped without stopping the search.
            if (!byFormat.TryGetValue(format, out var value) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            // Only the first line of MozUrl is taken, because the second line is the title.
            var url = format switch
            {
                MozUrl => FirstLine(value),
                Html => FromHtml(value),
                _ => Clean(value),
            };
            // A value that is not a web address lets the next format be tried.
            if (IsWebAddress(url))
            {
                return url;
            }
        }
        return null;
    }

    private static string? FirstLine(string value)
    {
        // Splitting on both \r and \n also handles CRLF. Split always returns at least one
        // element.
        return Clean(value.Split(['\n', '\r']).FirstOrDefault());
    }

    private static string? Clean(string? value)
    {
        // Surrounding whitespace may be on either side of a terminating NUL. " x \0" becomes "x".
        return value?.Trim().Trim('\0').Trim();
    }

    /// <summary>
    /// A dragged image's <c>&lt;img src></c>, else a dragged link's <c>&lt;a href></c>.
    /// </summary>
    private static string? FromHtml(string html)
    {
        // Only quoted attribute values match, and the captured group excludes the quotes.
        var image = Regex.Match(html, """<img[^>]+src\s*=\s*["']([^"']+)["']""", RegexOptions.IgnoreCase);
        if (image.Success)
        {
            return Clean(image.Groups[1].Value);
        }
        var link = Regex.Match(html, """<a[^>]+href\s*=\s*["']([^"']+)["']""", RegexOptions.IgnoreCase);
        return link.Success ? Clean(link.Groups[1].Value) : null;
    }

    internal static bool IsWebAddress(string? candidate) => Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https";
}

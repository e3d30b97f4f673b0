/*
 * Checks that every resource key the app looks up by name is defined. It gathers x:Key values from
 * App.xaml and the dark theme, requires the light theme to hold the same set, then regex-scans
 * each .cs and .xaml file under src for keys found nowhere.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Corkboard.Tests;

/// <summary>
/// Every resource the code looks up by key (FindResource throws when it is missing) is in
/// App.xaml or in both themes the window swaps between.
/// </summary>
public class ThemeResourceTests
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static string Src()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the test output folder to the first parent holding src/Tabletop.csproj; if
        // there is none, dir ends null and the next line throws.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "src", "Tabletop.csproj")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "src");
    }

    private static HashSet<string> Keys(string file) =>
        XDocument.Load(file).Descendants().Select(e => (string?)e.Attribute(Xaml + "Key"))
            .OfType<string>().ToHashSet();

    [Fact]
    public void EveryLookedUpKeyIsDefinedForBothThemes()
    {
        var src = Src();
        var dark = Keys(Path.Combine(src, "Themes", "Dark.xaml"));
        var light = Keys(Path.Combine(src, "Themes", "Light.xaml"));
        // Sorting both sets makes a key in only one theme fail here.
        Assert.Equal(dark.Order(), light.Order());

        var defined = Keys(Path.Combine(src, "App.xaml"));
        defined.UnionWith(dark);
        // Group 1 takes a quoted key from a code-side lookup, group 2 a bare key from a
        // DynamicResource or StaticResource markup extension.
        var lookup = new Regex(@"(?:\bFindResource|SetResourceReference\([^,]+,|LoadFrozenResource|Res\(host,)\s*\(?\s*""(\w+)""|(?:Dynamic|Static)Resource (\w+)\}");
        var missing = new List<string>();
        // Files under an obj folder are skipped, so build output is not scanned.
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml"))
                                 && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            // Keys a file defines for itself (a converter in its own resources) need nothing more.
            var own = file.EndsWith(".xaml") ? Keys(file) : [];
            foreach (Match match in lookup.Matches(text))
            {
                var key = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                if (!defined.Contains(key) && !own.Contains(key))
                    missing.Add($"{Path.GetFileName(file)}: {key}");
            }
        }
        Assert.Empty(missing);
    }
}

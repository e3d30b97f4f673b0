/*
 * Loads a page in a browser session and runs an injected script that scrolls to trigger lazy
 * loading, then gathers image references from elements, metadata and embedded script data. The
 * returned strings become a bounded list of absolute URLs. DiscoverAsync drives the session and
 * hands the script's output to Normalize. Normalize resolves each reference against the address
 * the browser reports and keeps one URL per identity key, preferring the highest declared width.
 */
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Uri = System.Uri;

namespace Corkboard.Services;

/// <summary>
/// Executes JavaScript on the rendered document to reveal the complete bounded lazy-image set that static HTML omits.
/// The script performs a small deterministic scroll, collects browser-resolved image references, then returns them with the page title and address.
/// It never evaluates attacker-supplied script strings and never echoes cookies, forms or authentication material.
/// </summary>
internal static class DynamicImageDiscovery
{
    /// <summary>
    /// Captures the width in a path suffix just before the file extension, so photo-1024x768.jpg
    /// yields 1024.
    /// </summary>
    private static readonly Regex SizeSuffix = new(@"-(\d{2,5})x\d{2,5}(?=\.\w+$)", RegexOptions.Compiled);
    /// <summary>
    /// Captures a w or width query value, so ?w=800 yields 800; this takes precedence over the path
    /// suffix.
    /// </summary>
    private static readonly Regex WidthQuery = new(@"[?&](?:w|width)=(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Scrolling steps one viewport at a time and stops at 40000 pixels or after six seconds. Its
    /// caps of 2000 entries and 8192 characters match the checks in Normalize.
    /// </summary>
    internal const string Script = """
(async()=>{
  const until=Date.now()+6000;
  for(let y=0;y<Math.max(document.documentElement.scrollHeight,document.body?.scrollHeight||0)&&y<40000&&Date.now()<until;y+=innerHeight){
    scrollTo(0,y);await new Promise(r=>setTimeout(r,90));
  }
  scrollTo(0,0);await new Promise(r=>setTimeout(r,350));
  const images=[],add=x=>{if(typeof x==='string'&&x.length<8192&&images.length<2000)images.push(x)};
  for(const e of document.querySelectorAll('img,picture source,meta[property="og:image"],meta[name="twitter:image"]')){
    add(e.currentSrc);
    for(const key of ['content','src','data-src','data-lazy-src','data-original','data-image'])add(e.getAttribute(key));
    for(const key of ['srcset','data-srcset'])for(const entry of (e.getAttribute(key)||'').split(','))add(entry.trim().split(/\s+/)[0]);
  }
  // Bound JSON work to page data. No evaluation of serialized script code, credentials or forms.
  let visited=0;
  const walk=(v,depth=0)=>{
    if(++visited>20000||depth>15)return;
    if(typeof v==='string'){if(/\.(avif|gif|jpe?g|png|webp)([?#]|$)/i.test(v))add(v);}
    else if(v&&typeof v==='object')for(const x of Object.values(v))walk(x,depth+1);
  };
  for(const script of document.scripts){
    const text=script.textContent||'';if(text.length>2000000)continue;
    if(script.type==='application/json'||script.type==='application/ld+json'||script.id==='__NEXT_DATA__')try{walk(JSON.parse(text))}catch{}
    for(const match of text.matchAll(/https?:[\\/]{2,4}[^"'\s<>]+/g)){
      const value=match[0].replace(/\\\//g,'/');if(/\.(avif|gif|jpe?g|png|webp)([?#]|$)/i.test(value))add(value);
    }
  }
  return {title:document.title,url:location.href,images};
})()
""";

    /// <summary>Resolves, filters, deduplicates and scores candidate image URLs according to their declared resolution.</summary>
    internal static IReadOnlyList<Uri> Normalize(Uri page, IEnumerable<string> sources, int limit = 40)
    {
        var best = new Dictionary<string, (Uri Uri, long Width)>(StringComparer.Ordinal);
        foreach (var source in sources.Take(2000))
        {
            if (string.IsNullOrWhiteSpace(source) || source.Length > 8192 || !Uri.TryCreate(page, WebUtility.HtmlDecode(source.Trim()), out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) continue;
            var identity = ImageReferenceIdentity.Key(uri);
            var width = WidthQuery.Match(uri.Query);
            var suffix = SizeSuffix.Match(uri.AbsolutePath);
            // References with no declared size score one billion, so they win over any sized
            // variant that shares the same identity key.
            var score = width.Success && long.TryParse(width.Groups[1].Value, out var w) ? w : suffix.Success && long.TryParse(suffix.Groups[1].Value, out var s) ? s : 1_000_000_000L;
            // Equal scores keep the first reference seen.
            if (!best.TryGetValue(identity, out var existing) || score > existing.Width) best[identity] = (uri, score);
        }
        // The limit is clamped, so 0 returns at most one URL and 500 returns at most 100.
        return best.Values.Select(x => x.Uri).Take(Math.Clamp(limit, 1, 100)).ToArray();
    }

    internal static Task<BrowserImageDiscovery> DiscoverAsync(Uri page, int limit = 40, CancellationToken token = default)
        => WebViewBrowser.RunAsync(async (session, cancel) =>
        {
            await session.NavigateAsync(page, cancel);
            await Task.Delay(1500, cancel); // let late page scripts settle before inspection
            var value = await session.EvaluateAsync(Script, cancel);
            // A missing images array yields no candidates; null entries become empty strings,
            // which Normalize skips.
            var candidates = value["images"]?.AsArray().Select(x => x?.GetValue<string>() ?? "") ?? [];
            // Relative references resolve against the browser's final address, falling back to the
            // requested page when that address is missing or not absolute.
            var resolved = Uri.TryCreate((string?)value["url"], UriKind.Absolute, out var inspected) ? inspected : page;
            return new BrowserImageDiscovery((string?)value["title"] ?? "", resolved.AbsoluteUri, Normalize(resolved, candidates, limit));
        }, token, TimeSpan.FromSeconds(45));
}

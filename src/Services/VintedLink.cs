using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Corkboard.ViewModels;

namespace Corkboard.Services;

/// <summary>
/// Recognises a live Vinted listing URL and extracts only its public
/// catalogue metadata; Tabletop never submits payment or buyer details.
/// </summary>
internal static class VintedLink
{
    internal enum Availability { Unknown, Available, Sold, Reserved, Unavailable }

    internal sealed record Metadata(string? Title, Uri? Image, string? Price, Availability Availability);

    static readonly string[] Domains =
    {
        "it", "fr", "de", "es", "com", "co.uk", "nl", "be", "pt", "pl", "cz", "sk", "lt", "at",
        "hu", "ro", "se", "dk", "fi", "gr", "hr", "ie", "lu", "ee", "lv",
    };
    /// <summary>
    /// The id must end the path or be followed by "-" or "/", so "/items/123abc" does not count as
    /// a listing.
    /// </summary>
    static readonly Regex ListingPath = new(@"^/items/\d+(?:-|/|$)", RegexOptions.Compiled);
    static readonly Regex LdJson = new("<script\\b[^>]*type\\s*=\\s*[\"']application/ld\\+json[\"'][^>]*>([\\s\\S]*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex ItemPrice = new("<div\\b[^>]*data-testid\\s*=\\s*[\"']item-price[\"'][^>]*>([\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
    static readonly string[] SoldWords = { "venduto", "sold", "vendu", "verkauft", "vendido", "verkocht", "sprzedane" };
    static readonly string[] ReservedWords = { "riservato", "prenotato", "reserved", "réservé", "reserviert", "reservado", "gereserveerd", "zarezerwowane" };
    static readonly string[] UnavailableWords = { "non disponibile", "unavailable", "indisponible" };
    static readonly string[] BuyWords = { "acquista", "acquista subito", "compra subito", "buy now", "acheter", "kaufen", "comprar", "kopen", "kup teraz" };

    public static bool IsListing(Uri uri)
    {
        if (uri.Scheme != "http" && uri.Scheme != "https") return false;
        string host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        return Domains.Any(domain => host == "vinted." + domain) && ListingPath.IsMatch(uri.AbsolutePath);
    }

    public static bool IsListing(BoardItemViewModel item) =>
        item.Type == Models.BoardItemType.Link
        && Uri.TryCreate(item.LinkUrl, UriKind.Absolute, out Uri? uri)
        && IsListing(uri);

    public static string FallbackTitle(Uri uri)
    {
        // Drops the leading item number, e.g. "/items/123-blue-coat" gives "blue coat"; a bare
        // number path falls back to the generic label.
        string slug = Regex.Replace(uri.AbsolutePath.TrimEnd('/').Split('/').LastOrDefault() ?? "", @"^\d+-?", "");
        return slug.Length > 0 ? slug.Replace('-', ' ') : "Vinted listing";
    }

    public static Metadata Read(string html, Uri url)
    {
        JsonElement? product = null;
        foreach (Match block in LdJson.Matches(html))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(block.Groups[1].Value);
                // Clone detaches the element from the document, which is disposed when this
                // iteration ends.
                if (FindProduct(document.RootElement, url) is { } found) { product = found.Clone(); break; }
            }
            catch (JsonException) { /* one malformed page block must not hide the others */ }
        }

        JsonElement? offer = null;
        if (product is { } productValue && productValue.TryGetProperty("offers", out JsonElement offers))
            offer = offers.ValueKind == JsonValueKind.Array ? (offers.GetArrayLength() > 0 ? offers[0] : null) : offers;

        JsonElement? price = offer is { ValueKind: JsonValueKind.Object } offerValue
            && offerValue.TryGetProperty("priceSpecification", out JsonElement specification)
            && specification.ValueKind == JsonValueKind.Object
            ? specification
            : null;

        // Structured data is preferred over meta tags; meta tags only fill fields the Product node
        // lacks.
        string? amount = Text(offer, "price") ?? Text(price, "price")
            ?? Meta("product:price:amount", html) ?? Meta("og:price:amount", html);
        string? currency = Text(offer, "priceCurrency") ?? Text(price, "priceCurrency")
            ?? Meta("product:price:currency", html) ?? Meta("og:price:currency", html);
        string? title = Text(product, "name") ?? Meta("og:title", html) ?? Meta("twitter:title", html);
        string? image = ImageSource(product) ?? Meta("og:image:secure_url", html)
            ?? Meta("og:image", html) ?? Meta("twitter:image", html);

        Uri? imageUri = null;
        // The image is resolved against the page URL so relative paths work; any scheme but http
        // or https is dropped.
        if (image is not null && Uri.TryCreate(url, WebUtility.HtmlDecode(image), out Uri? resolved)
            && resolved.Scheme is "http" or "https")
            imageUri = resolved;

        if (title is not null)
            title = Regex.Replace(WebUtility.HtmlDecode(title), @"\s*[-|–—]\s*Vinted\s*$", "", RegexOptions.IgnoreCase).Trim();
        // A price rendered on the page wins over the structured amount, so the seller-visible text
        // is kept as shown.
        return new Metadata(title, imageUri, ListingPrice(html) ?? FormatPrice(amount, currency), ReadAvailability(html, offer));
    }

    /// <summary>
    /// Reads the availability for sale as displayed in the item's sidebar.
    /// Vinted's own ItemSchema.offers remains "InStock" through every state
    /// of the lifecycle (it is the <i>item</i> condition), so only the
    /// rendered purchase area can tell that a listing is reserved or
    /// archived. The purchase area is inspected in isolation, never the
    /// whole document: "reserved" is also a promise made to the buyer and
    /// appears in the seller's own terms copy.
    /// </summary>
    internal static Availability ReadAvailability(string html, JsonElement? offer)
    {
        // Script and style commonly contain copy strings such as a product
        // named "Venduto" - and the modal host markup and state names which
        // every page carries: none of them may leak into the section.
        string visible = Regex.Replace(html, @"<(script|style)\b[\s\S]*?</\1>", "", RegexOptions.IgnoreCase);
        // The sidebar class attribute is the anchor; without it only the structured offer data
        // decides, and no cap or word list applies.
        Match anchor = Regex.Match(visible, @"class=[""'][^""']*item-page-sidebar-content[^""']*[""']");
        if (anchor.Success)
        {
            // The purchase area must be inspected before whatever follows it:
            // live pages render "reserved" inline in the seller's own terms.
            string tail = visible[(anchor.Index + anchor.Length)..];
            // A generous cap: on a live page the seller's own markup stands
            // between the class attribute and the price block, and it alone
            // reaches well past five thousand characters.
            string following = tail.Length > 40000 ? tail[..40000] : tail;
            Match price = Regex.Match(following, @"data-testid=[""']item-price[""']");
            // When no price block follows, only the first 4000 characters count as the purchase
            // area, so terms copy further down cannot supply a status label.
            string purchase = price.Success ? following[..price.Index] : following[..Math.Min(4000, following.Length)];
            List<string> labels = [.. Captures("<div\\b[^>]*class=[\"'][^\"']*web_ui__Cell__body[^\"']*[\"'][^>]*>([^<]{1,80})</div>", purchase)
                .Select(cell => WebUtility.HtmlDecode(cell).Trim().ToLowerInvariant())];
            // Sold outranks reserved, and reserved outranks unavailable, when several labels
            // appear together; labels must equal a listed word exactly, in lower case.
            if (labels.Any(label => SoldWords.Contains(label))) return Availability.Sold;
            if (labels.Any(label => ReservedWords.Contains(label))) return Availability.Reserved;
            if (labels.Any(label => UnavailableWords.Contains(label))) return Availability.Unavailable;
            // Buttons are searched across the whole capped window, not just the purchase area, and
            // must match a buy phrase exactly after tags are stripped.
            if (Captures(@"<button\b[^>]*>([\s\S]*?)</button>", following)
                .Select(button => WebUtility.HtmlDecode(Tags.Replace(button, "")).Trim().ToLowerInvariant())
                .Any(button => BuyWords.Contains(button)))
                return Availability.Available;
        }
        string? schema = Text(offer, "availability")?.Split('/').LastOrDefault();
        return schema switch
        {
            "InStock" or "LimitedAvailability" or "OnlineOnly" => Availability.Available,
            "SoldOut" => Availability.Sold,
            "OutOfStock" or "Discontinued" => Availability.Unavailable,
            "Reserved" => Availability.Reserved,
            _ => Availability.Unknown,
        };
    }

    static string? ListingPrice(string html)
    {
        Match match = ItemPrice.Match(html);
        if (!match.Success) return null;
        string text = WebUtility.HtmlDecode(Tags.Replace(match.Groups[1].Value, "")).Trim();
        // Rejects text over 40 characters, without digits, or containing characters other than
        // letters, digits, currency signs, spaces and separators.
        return text.Length is > 40 or 0 || !text.Any(char.IsDigit) || !Regex.IsMatch(text, @"^[\p{Sc}\p{L}\d\s.,\u00A0]+$")
            ? null : text;
    }

    /// <summary>
    /// Presents metadata in the viewer's own locale. The stored value is
    /// deliberately only a display string; no parser or recipient rounding may
    /// change the price of an unpaid catalogue item without a buyer checkout.
    /// </summary>
    internal static string? FormatPrice(string? amount, string? currency)
    {
        if (amount is null || currency is null
            || !Regex.IsMatch(amount, @"^\d{1,9}(?:[.,]\d{1,2})?$")
            || !decimal.TryParse(amount.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            return null;
        string? symbol = CurrencySymbol(currency.ToUpperInvariant());
        if (symbol is null) return null;
        CultureInfo culture = CultureInfo.CurrentCulture;
        string number = value.ToString("N2", culture);
        int pattern = culture.NumberFormat.CurrencyPositivePattern;
        // Patterns 1 and 3 put the symbol after the number, 0 and 2 before it; 2 and 3 with a space,
        // e.g. "€ 12,50" in nl-NL and "12,50 €" in fr-FR.
        return pattern switch
        {
            1 => number + symbol,
            2 => symbol + "\u00a0" + number,
            3 => number + "\u00a0" + symbol,
            _ => symbol + number,
        };
    }

    static string? CurrencySymbol(string code)
    {
        // The framework exposes only the currency used by each culture, but
        // RegionInfo names that three-letter ISO currency independently.
        if (code.Length != 3 || !code.All(char.IsAsciiLetterUpper)) return null;
        // The first specific culture whose region uses this currency supplies the symbol, so the
        // result depends on enumeration order; unknown codes yield null and no price.
        foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                RegionInfo region = new(culture.Name);
                if (region.ISOCurrencySymbol == code) return region.CurrencySymbol;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    static JsonElement? FindProduct(JsonElement value, Uri url)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement entry in value.EnumerateArray())
                if (FindProduct(entry, url) is { } found) return found;
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            // A Product is rejected only when its own url names a different host or path; a
            // Product without a usable url is accepted.
            if (value.TryGetProperty("@type", out JsonElement type) && IsProductType(type))
            {
                // Related-item carousels also contain Product nodes. Only a
                // Product whose canonical URL names the opened listing may
                // supply this item's title, price, and image.
                return value.TryGetProperty("url", out JsonElement product) && product.ValueKind == JsonValueKind.String
                    && Uri.TryCreate(url, product.GetString(), out Uri? canonical)
                    && (!canonical.Host.Equals(url.Host, StringComparison.OrdinalIgnoreCase)
                        || canonical.AbsolutePath.Trim('/') != url.AbsolutePath.Trim('/'))
                    ? null : value;
            }
            // Only "@graph" and "mainEntity" are descended into, so Products nested under other
            // keys are never found.
            foreach (string key in new[] { "@graph", "mainEntity" })
            {
                if (value.TryGetProperty(key, out JsonElement child)
                    && FindProduct(child, url) is { } found) return found;
            }
        }
        return null;
    }

    static bool IsProductType(JsonElement type) => type.ValueKind switch
    {
        JsonValueKind.String => IsProductName(type.GetString()),
        JsonValueKind.Array => type.EnumerateArray().Any(entry => entry.ValueKind == JsonValueKind.String && IsProductName(entry.GetString())),
        _ => false,
    };

    static bool IsProductName(string? name) => name is "Product" or "https://schema.org/Product" or "http://schema.org/Product";

    static string? Text(JsonElement? element, string key)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty(key, out JsonElement item)) return null;
        // Numbers keep their raw JSON text, e.g. 12.50 stays "12.50" rather than being
        // reformatted.
        string? text = item.ValueKind switch { JsonValueKind.String => item.GetString(), JsonValueKind.Number => item.GetRawText(), _ => null };
        text = text?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    static string? ImageSource(JsonElement? product)
    {
        if (product is not { ValueKind: JsonValueKind.Object } value
            || !value.TryGetProperty("image", out JsonElement image)) return null;
        return ImageSource(image);
    }

    static string? ImageSource(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { Length: > 0 } text ? text : null,
        JsonValueKind.Array => value.EnumerateArray().Select(ImageSource).FirstOrDefault(value => value is not null),
        JsonValueKind.Object => Text(value, "contentUrl") ?? Text(value, "url"),
        _ => null,
    };

    static string? Meta(string name, string html)
    {
        string escaped = Regex.Escape(name);
        // Meta attributes may appear in either order, so two alternatives are tried and whichever
        // group matched is used.
        Match match = Regex.Match(html,
            $"<meta[^>]+(?:property|name)=[\"']{escaped}[\"'][^>]+content=[\"']([^\"']*)[\"']|<meta[^>]+content=[\"']([^\"']*)[\"'][^>]+(?:property|name)=[\"']{escaped}[\"']",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        string text = WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
        return text.Length == 0 ? null : text;
    }

    static IEnumerable<string> Captures(string pattern, string html) =>
        Regex.Matches(html, pattern, RegexOptions.IgnoreCase).Select(match => match.Groups[1].Value);

    public static string Label(Availability availability) => availability switch
    {
        Availability.Available => "Available",
        Availability.Sold => "Sold",
        Availability.Reserved => "Reserved",
        Availability.Unavailable => "Unavailable",
        _ => "Check",
    };

    /// <summary>
    /// Key and Parse round-trip through lower-case enum names; any unrecognised key reads back as
    /// Unknown.
    /// </summary>
    public static string Key(Availability availability) => availability.ToString().ToLowerInvariant();

    public static Availability Parse(string key) => key switch
    {
        "available" => Availability.Available,
        "sold" => Availability.Sold,
        "reserved" => Availability.Reserved,
        "unavailable" => Availability.Unavailable,
        _ => Availability.Unknown,
    };

    public static void Apply(Availability availability, BoardItemViewModel item)
    {
        item.LinkAvailability = Key(availability);
        // An Unknown result clears the check time so it is not shown as a confirmed check.
        item.LinkCheckedAt = availability == Availability.Unknown ? null : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}

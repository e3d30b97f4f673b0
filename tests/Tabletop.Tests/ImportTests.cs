/*
 * Covers the readers behind link import. VintedLink turns a listing page's HTML into a title, an
 * image, a price and an availability, formats prices by the current culture, tells listing
 * addresses apart and writes a check result onto a card. PinterestPin.ReadPage picks the one pin
 * that a page's embedded data opens, and ImageReferenceIdentity.Key gives renditions of one
 * picture the same key. The BoardItemViewModel declared at the end carries only the four card
 * members used here.
 */
using System.Globalization;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;
using Xunit;

namespace Corkboard.Tests
{
    /// <summary>The readers a dropped or checked link rests on: Vinted listings, Pinterest pages, picture identity.</summary>
    public class ImportTests
    {
        /// <summary>
        /// Read gets this address along with the HTML: relative product and image URLs resolve
        /// against its host, and its path picks which product on the page is the listing.
        /// </summary>
        private const string Listing = "https://www.vinted.fr/items/4242-blue-wool-coat";

        [Fact]
        public void AVintedListingIsReadFromItsOwnProductAndTheShownPrice()
        {
            // The page holds decoys: an og:title for something else, a first Product for another
            // item, and a schema price of 30.00 EUR that differs from the shown 25,00 €. The
            // expected result takes the title from the product whose URL matches, with " - Vinted"
            // removed, and resolves "/photos/coat.jpg" against the listing host. The price is the
            // shown text, with &nbsp; decoded to U+00A0, and the availability comes from InStock.
            var html = """
                <html><head><meta property="og:title" content="Something else | Vinted">
                <script type="application/ld+json">{"@type":"Product","name":"Related scarf","url":"https://www.vinted.fr/items/99-scarf","image":"https://img.example/scarf.jpg"}</script>
                <script type="application/ld+json">{"@graph":[{"@type":"Product","name":"Blue wool coat - Vinted","url":"/items/4242-blue-wool-coat",
                  "image":[{"contentUrl":"/photos/coat.jpg"}],"offers":{"price":"30.00","priceCurrency":"EUR","availability":"https://schema.org/InStock"}}]}</script>
                </head><body><div data-testid="item-price"><span>25,00&nbsp;€</span></div></body></html>
                """;

            var listing = VintedLink.Read(html, new Uri(Listing));

            Assert.Equal("Blue wool coat", listing.Title);
            Assert.Equal("https://www.vinted.fr/photos/coat.jpg", listing.Image!.AbsoluteUri);
            Assert.Equal("25,00\u00a0€", listing.Price);
            Assert.Equal(VintedLink.Availability.Available, listing.Availability);
        }

        /// <summary>
        /// In every case the script's "sold", the later "reserved" and the schema's SoldOut are all
        /// overruled by the purchase area. A Buy now button gives Available, and an area holding
        /// both a reserved and a sold label gives Sold.
        /// </summary>
        [Theory]
        [InlineData("""<div class="web_ui__Cell__body">Reserved</div>""", "Reserved")]
        [InlineData("""<div class="web_ui__Cell__body">Riservato</div><div class="web_ui__Cell__body">Venduto</div>""", "Sold")]
        [InlineData("""<button type="button"><span>Buy now</span></button>""", "Available")]
        public void VintedAvailabilityComesFromThePurchaseAreaBeforeTheSchema(string purchase, string expected)
        {
            // The script's copy and the seller's terms after the price block name other states.
            var html = $$$"""
                <script>var label = "sold";</script>
                <div class="item-page-sidebar-content">{{{purchase}}}<div data-testid="item-price">25 €</div>
                <div class="web_ui__Cell__body">reserved</div></div>
                <script type="application/ld+json">{"@type":"Product","offers":{"availability":"https://schema.org/SoldOut"}}</script>
                """;

            Assert.Equal(expected, VintedLink.Read(html, new Uri(Listing)).Availability.ToString());
        }

        [Theory]
        [InlineData(1, "12.50€")]
        [InlineData(2, "€\u00a012.50")]
        public void AVintedPriceIsSpacedAsTheCurrencyPatternSays(int pattern, string expected)
        {
            var shown = CultureInfo.CurrentCulture;
            // A clone of the invariant culture with only CurrencyPositivePattern changed keeps "."
            // as the decimal separator. Pattern 1 (n$) puts no space between the amount and the
            // symbol, and pattern 2 ($ n) is expected to use a non-breaking space.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.CurrencyPositivePattern = pattern;
            CultureInfo.CurrentCulture = culture;
            try
            {
                Assert.Equal(expected, VintedLink.FormatPrice("12.50", "EUR"));
            }
            finally
            {
                // The culture is set for the current thread, so it is restored even when the
                // assertion fails.
                CultureInfo.CurrentCulture = shown;
            }
        }

        /// <summary>
        /// A listing needs a Vinted host, with or without www and under any country domain, and a
        /// path of /items/ then digits, optionally followed by a dash and a slug. So "4242abc", a
        /// member page and vinted.example are all refused. The fallback title is the slug with its
        /// dashes turned into spaces, or "Vinted listing" when there is no slug.
        /// </summary>
        [Theory]
        [InlineData("https://www.vinted.fr/items/4242-blue-wool-coat", true, "blue wool coat")]
        [InlineData("https://vinted.co.uk/items/4242", true, "Vinted listing")]
        [InlineData("https://www.vinted.fr/items/4242abc", false, null)]
        [InlineData("https://www.vinted.fr/member/4242", false, null)]
        [InlineData("https://vinted.example/items/4242", false, null)]
        public void OnlyAVintedItemAddressIsAListing(string url, bool listing, string? title)
        {
            var uri = new Uri(url);
            Assert.Equal(listing, VintedLink.IsListing(uri));
            if (listing) Assert.Equal(title, VintedLink.FallbackTitle(uri));
        }

        [Fact]
        public void AnUnknownCheckLeavesNoCheckTime()
        {
            var card = new BoardItemViewModel { Type = BoardItemType.Link, LinkUrl = Listing };

            // Apply stores the availability as text that Parse reads back. A known result also
            // stamps LinkCheckedAt, while Unknown clears it to null, so no check time remains.
            VintedLink.Apply(VintedLink.Availability.Sold, card);
            Assert.Equal(VintedLink.Availability.Sold, VintedLink.Parse(card.LinkAvailability!));
            Assert.NotNull(card.LinkCheckedAt);

            VintedLink.Apply(VintedLink.Availability.Unknown, card);
            Assert.Equal(VintedLink.Availability.Unknown, VintedLink.Parse(card.LinkAvailability!));
            Assert.Null(card.LinkCheckedAt);
        }

        [Fact]
        public void APinterestPageGivesThePinItOpensAndNothingElse()
        {
            // The page data holds a user whose id is also 222 and two pins, and only the pin keyed
            // by the requested id may come back. An absent id and unparsable data both give an
            // empty list rather than an exception.
            var html = """
                <html><script id="__PWS_DATA__" type="application/json">{"props":{"initialReduxState":{
                  "users":{"u":{"id":"222","username":"someone"}},
                  "pins":{"111":{"id":"111","images":{"orig":{"url":"https://i.pinimg.com/originals/other.jpg"}}},
                          "222":{"id":"222","images":{"orig":{"url":"https://i.pinimg.com/originals/wanted.jpg"}}}}}}}</script></html>
                """;

            Assert.Equal("https://i.pinimg.com/originals/wanted.jpg", Assert.Single(PinterestPin.ReadPage(html, "222")).Image!.AbsoluteUri);
            Assert.Empty(PinterestPin.ReadPage(html, "333"));
            Assert.Empty(PinterestPin.ReadPage("<html><script id=\"__PWS_DATA__\">{broken</script></html>", "222"));
        }

        /// <summary>
        /// Pinterest size folders such as 736x map to originals, and a "-1200x630" size suffix is
        /// dropped from a file name. Size and quality parameters (w, q, width) are ignored in any
        /// order while id is kept, and X-Amz-Signature is ignored too. A differing sig on an
        /// otherwise identical render URL keeps the two apart, as do different files in the same
        /// folder.
        /// </summary>
        [Theory]
        [InlineData("https://i.pinimg.com/736x/ab/cd.jpg", "https://i.pinimg.com/originals/ab/cd.jpg", true)]
        [InlineData("https://blog.example/wp/photo-1200x630.png", "https://blog.example/wp/photo.png", true)]
        [InlineData("https://cdn.example/a.jpg?w=300&q=80&id=7", "https://cdn.example/a.jpg?id=7&width=1200", true)]
        [InlineData("https://cdn.example/a.jpg?X-Amz-Signature=1", "https://cdn.example/a.jpg?X-Amz-Signature=2", true)]
        [InlineData("https://cdn.example/render?sig=1", "https://cdn.example/render?sig=2", false)]
        [InlineData("https://i.pinimg.com/736x/ab/cd.jpg", "https://i.pinimg.com/736x/ab/ef.jpg", false)]
        public void RenditionsOfOnePictureShareOneKey(string one, string other, bool same) =>
            Assert.Equal(same, ImageReferenceIdentity.Key(new Uri(one)) == ImageReferenceIdentity.Key(new Uri(other)));
    }
}

namespace Corkboard.ViewModels
{
    /// <summary>The members of a card that VintedLink reads and writes, so it compiles here without WPF.</summary>
    public sealed class BoardItemViewModel
    {
        public BoardItemType Type { get; init; }
        public string LinkUrl { get; set; } = "";
        public string? LinkAvailability { get; set; }
        /// <summary>
        /// Null after an Unknown check, as AnUnknownCheckLeavesNoCheckTime expects.
        /// </summary>
        public long? LinkCheckedAt { get; set; }
    }
}

/*
 * Tests the readers that turn Pinterest and Are.na JSON into media records and recognise their
 * addresses, and JsonSkimmer, a forward-only reader that steps through a board file and streams
 * base64 data URIs into a Stream. The skimmer tests follow its calling order: BeginObject or
 * BeginArray, then NextKey or NextElement before each value, and each value must be consumed by
 * exactly one read or SkipValue so the reader stays in step. DataUriConverter is checked both
 * ways, including on unreadable input.
 */
using System.Text;
using System.Text.Json;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>The readers that turn a link's page data or a board file into media.</summary>
public class LinkReaderTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void PinterestCarouselGivesEveryCardAtFullSize()
    {
        // The slots cover three cases: sized renditions only, where the widest (736x) is expected;
        // an orig, which is taken as is; and a javascript: URL, which must be dropped. The pin's
        // own cover is not among the carousel items.
        var page = Json("""
            {"resource_response":{"data":{
              "images":{"orig":{"url":"https://i.pinimg.com/originals/cover.jpg"}},
              "carousel_data":{"carousel_slots":[
                {"images":{"236x":{"url":"https://i.pinimg.com/236x/a.jpg","width":236},
                           "736x":{"url":"https://i.pinimg.com/736x/a.jpg","width":736}}},
                {"images":{"orig":{"url":"https://i.pinimg.com/originals/b.jpg"}}},
                {"images":{"orig":{"url":"javascript:alert(1)"}}}]}}}}
            """);

        var items = PinterestPin.ReadItems(page);

        Assert.Equal(["https://i.pinimg.com/736x/a.jpg", "https://i.pinimg.com/originals/b.jpg"],
            items.Select(item => item.Image!.AbsoluteUri));
    }

    [Fact]
    public void PinterestVideoPutsDirectFilesWidestFirstThenGuessesFromThePlaylist()
    {
        // The two direct MP4s must come widest first (720 before 480). The HLS playlist is not
        // offered itself; instead, a third candidate is built from its path, with /hls/ replaced
        // by /720p/ and .m3u8 by .mp4.
        var pin = Json("""
            {"videos":{"video_list":{
              "V_HLSV4":{"url":"https://v1.pinimg.com/videos/hls/ab/cd/ef/clip.m3u8"},
              "V_480P":{"url":"https://v1.pinimg.com/videos/mc/480p/ab/cd/ef/clip.mp4","width":480},
              "V_720P":{"url":"https://v1.pinimg.com/videos/mc/720p/ab/cd/ef/clip.mp4","width":720}}},
             "images":{"orig":{"url":"https://i.pinimg.com/originals/still.jpg"}}}
            """);

        var media = PinterestPin.Read(pin);

        Assert.Equal("https://v1.pinimg.com/videos/mc/720p/ab/cd/ef/clip.mp4", media.VideoCandidates[0].AbsoluteUri);
        Assert.Equal("https://v1.pinimg.com/videos/mc/480p/ab/cd/ef/clip.mp4", media.VideoCandidates[1].AbsoluteUri);
        Assert.Equal("https://v1.pinimg.com/videos/720p/ab/cd/ef/clip.mp4", media.VideoCandidates[2].AbsoluteUri);
        Assert.Equal("https://i.pinimg.com/originals/still.jpg", media.Image!.AbsoluteUri);
    }

    /// <summary>
    /// The id is the digits after the last "--" of the slug, or the whole segment when it is all
    /// digits. A title-only slug or a path that is not a pin gives null.
    /// </summary>
    [Theory]
    [InlineData("https://www.pinterest.co.uk/pin/summer-house--123456/", "123456")]
    [InlineData("https://pinterest.com/pin/987/", "987")]
    [InlineData("https://www.pinterest.com/pin/a-title-only/", null)]
    [InlineData("https://www.pinterest.com/someone/boards/", null)]
    public void PinterestPinIdComesAfterTheLastDoubleDash(string url, string? id) =>
        Assert.Equal(id, PinterestPin.IdOf(new Uri(url)));

    /// <summary>
    /// pin.it and pinterest.com with any subdomain pass, but a host that only contains the name or
    /// only starts with pinterest.com does not.
    /// </summary>
    [Theory]
    [InlineData("https://pin.it/abc", true)]
    [InlineData("https://nl.pinterest.com/pin/1/", true)]
    [InlineData("https://notpinterest.com/pin/1/", false)]
    [InlineData("https://pinterest.com.evil.example/pin/1/", false)]
    public void OnlyPinterestHostsArePinterest(string url, bool expected) =>
        Assert.Equal(expected, PinterestPin.IsPinterest(new Uri(url)));

    [Fact]
    public void ArenaVideoAttachmentKeepsItsStillBesideIt()
    {
        // For an attachment whose content type is video, the file becomes Video and the block's
        // original image stays beside it as Image.
        var block = Json("""
            {"class":"Attachment","attachment":{"content_type":"video/mp4","url":"https://attachments.are.na/1/clip.mp4"},
             "image":{"original":{"url":"https://images.are.na/1/still.jpg"}}}
            """);

        var media = ArenaBlock.Read(block);

        Assert.Equal("https://attachments.are.na/1/clip.mp4", media.Video!.AbsoluteUri);
        Assert.Equal("https://images.are.na/1/still.jpg", media.Image!.AbsoluteUri);
    }

    [Fact]
    public void ArenaImageBlockGivesItsOriginalAndOtherKindsNothing()
    {
        Assert.Equal("https://images.are.na/2/big.png",
            ArenaBlock.Read(Json("""{"class":"Image","image":{"original":{"url":"https://images.are.na/2/big.png"}}}""")).Image!.AbsoluteUri);
        // Equal(default, …) requires every field to be unset for a PDF attachment or a text block,
        // not just the image.
        Assert.Equal(default, ArenaBlock.Read(Json("""{"class":"Attachment","attachment":{"content_type":"application/pdf","url":"https://a.are.na/x.pdf"}}""")));
        Assert.Equal(default, ArenaBlock.Read(Json("""{"class":"Text","content":"hello"}""")));
    }

    [Theory]
    [InlineData("https://www.are.na/block/4521", "4521")]
    [InlineData("https://are.na/someone/channel/block/77", "77")]
    [InlineData("https://www.are.na/block/abc", null)]
    [InlineData("https://example.com/block/4521", null)]
    public void ArenaBlockIdIsTheNumberAfterBlock(string url, string? id) =>
        Assert.Equal(id, ArenaBlock.IdOf(new Uri(url)));

    [Fact]
    public void SkimmerWalksABoardAndDecodesItsPayload()
    {
        // Deterministic bytes let the decoded payload be compared byte for byte.
        var picture = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray();
        var json = "\uFEFF{\"name\":\"Caf\\u00e9 \\\"A\\\"\",\"skip\":{\"a\":[1,{\"b\":\"x\\\\y\"}],\"c\":null}," +
                   $"\"zoom\":1.5,\"media\":\"data:image/png;base64,{Convert.ToBase64String(picture)}\",\"tail\":[]}}";
        using var skimmer = new JsonSkimmer(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        string? name = null;
        double? zoom = null;
        var media = new MemoryStream();
        var found = new List<string>();

        skimmer.BeginObject();
        // NextKey returns false at the closing brace, and found records every key, read or
        // skipped, in document order.
        while (skimmer.NextKey(out var key))
        {
            found.Add(key);
            switch (key)
            {
                case "name": name = skimmer.ReadSmallString(); break;
                case "zoom": zoom = skimmer.ReadNumber(); break;
                // The limit is 1 << 20 = 1,048,576 decoded bytes. The decoded bytes go to media,
                // and kind reports the part before the comma.
                case "media": Assert.True(skimmer.ReadDataUri(media, 1 << 20, out var kind)); Assert.Equal("data:image/png;base64", kind); break;
                default: skimmer.SkipValue(); break;
            }
        }

        Assert.Equal(["name", "skip", "zoom", "media", "tail"], found);
        Assert.Equal("Café \"A\"", name);
        Assert.Equal(1.5, zoom);
        Assert.Equal(picture, media.ToArray());
    }

    [Theory]
    [InlineData("\"data:image/png;base64,AAAA\"", 2, false)]        // over the limit
    [InlineData("\"image/png;base64,AAAA\"", 100, false)]           // not a data URI
    [InlineData("\"data:image/png;base64,AA*A\"", 100, false)]      // not base64
    [InlineData("\"data:image/png;base64,\"", 100, false)]          // empty
    [InlineData("\"data:image/png;base64,AAAA\"", 3, true)]
    public void SkimmerRefusesPayloadsThatAreNotWholeDataUrisWithinTheLimit(string value, long most, bool accepted)
    {
        // The trailing 7 shows where the reader stands once ReadDataUri has returned, whether or
        // not the payload was accepted.
        using var skimmer = new JsonSkimmer(new MemoryStream(Encoding.UTF8.GetBytes("[" + value + ",7]")));
        skimmer.BeginArray();
        Assert.True(skimmer.NextElement());

        // AAAA decodes to 3 bytes, so a limit of 2 refuses it and a limit of 3 accepts it: the
        // limit counts decoded bytes and includes the bound itself.
        Assert.Equal(accepted, skimmer.ReadDataUri(new MemoryStream(), most, out _));
        Assert.True(skimmer.NextElement());
        Assert.Equal(7, skimmer.ReadNumber()); // still in step after the payload
    }

    [Fact]
    public void SkimmerKeepsAPaddedPayloadThatEndsWhereItFlushes()
    {
        var picture = new byte[44_999]; // 60,000 base64 characters, the last one padding
        using var skimmer = new JsonSkimmer(new MemoryStream(Encoding.UTF8.GetBytes(
            $"\"data:image/png;base64,{Convert.ToBase64String(picture)}\"")));
        var media = new MemoryStream();

        // 44,999 is 3 × 14,999 + 2, so the final group decodes to two bytes, and those must still
        // be written.
        Assert.True(skimmer.ReadDataUri(media, 1 << 20, out _));
        Assert.Equal(picture, media.ToArray());
    }

    [Fact]
    public void SkimmerStopsAtATruncatedFile()
    {
        using var skimmer = new JsonSkimmer(new MemoryStream("{\"name\":\"half"u8.ToArray()));
        skimmer.BeginObject();
        Assert.True(skimmer.NextKey(out _));
        // The input ends inside a string, and the read must throw rather than return the partial
        // "half".
        Assert.Throws<EndOfStreamException>(() => skimmer.ReadSmallString());
    }

    [Fact]
    public void DataUrisCarryMediaBothWaysAndUnreadableOnesGiveNothing()
    {
        var bytes = new byte[] { 1, 2, 3, 4, 5 };

        // ".JPEG" comes back as ".jpg", so the extension is normalised for case and spelling, and
        // an unknown ".xyz" comes back as ".bin".
        var (read, extension) = DataUriConverter.FromDataUri(DataUriConverter.ToDataUri(bytes, ".JPEG"));
        Assert.Equal(bytes, read);
        Assert.Equal(".jpg", extension);
        Assert.Equal(".bin", DataUriConverter.FromDataUri(DataUriConverter.ToDataUri(bytes, ".xyz")).Item2);
        // Bad base64, a missing comma and a lone "=" each give an empty byte array rather than an
        // exception.
        Assert.Empty(DataUriConverter.FromDataUri("data:image/png;base64,%%%").Item1);
        Assert.Empty(DataUriConverter.FromDataUri("no comma here").Item1);
        Assert.Empty(DataUriConverter.FromDataUri("data:image/png;base64,=").Item1);
    }
}

using Corkboard.Models;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

/// <summary>The saved form of a card's media and wires, as a board file writes and reads them.</summary>
public class BoardDocumentTests
{
    [Theory]
    [InlineData(".png", ".png")]
    [InlineData(".JPEG", ".jpg")]
    [InlineData(".pdf", ".pdf")]
    [InlineData(".mhtml", ".mhtml")]
    [InlineData(".xyz", ".bin")]
    public void EmbeddedMediaComesBackWithItsBytesAndKind(string saved, string loaded)
    {
        byte[] bytes = [0, 1, 2, 250, 251, 252, 253];

        var (back, extension) = DataUriConverter.FromDataUri(DataUriConverter.ToDataUri(bytes, saved));

        Assert.Equal(bytes, back);
        Assert.Equal(loaded, extension);
    }

    [Theory]
    [InlineData("data:image/png;base64,@@@@")]
    [InlineData("data,AAAA")]
    [InlineData("")]
    public void UnreadableMediaLoadsAsNoBytes(string value) =>
        Assert.Empty(DataUriConverter.FromDataUri(value).Item1);

    [Fact]
    public void WiresKeepTargetLabelStyleAndSides()
    {
        var edge = new BoardConnection("b", "next", ConnectionStyle.Smooth, ConnectionSide.Right, ConnectionSide.Top);

        Assert.Equal(edge, EsConnection.From(edge).ToConnection());
        Assert.Equal(new BoardConnection("b"), EsConnection.From(new BoardConnection("b")).ToConnection());
    }

    [Fact]
    public void WiresWithUnknownNamesLoseThemAndWiresWithoutTargetsAreDropped()
    {
        var odd = new EsConnection { TargetId = "b", Style = "Wavy", SourceSide = "Middle", TargetSide = "Left" };

        Assert.Equal(new BoardConnection("b", null, null, null, ConnectionSide.Left), odd.ToConnection());
        Assert.Null(new EsConnection { TargetId = "" }.ToConnection());
    }
}

using Corkboard.Models;
using Xunit;

namespace Corkboard.Tests;

/// <summary>The saved form of a card's wires, as a board file writes and reads them.</summary>
public class BoardDocumentTests
{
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

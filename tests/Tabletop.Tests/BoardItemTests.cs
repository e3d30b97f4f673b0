/*
 * Tests three card rules as plain static calls with no shared state: DetailLadder.StepFor picks
 * the width a picture is decoded at, PlaybackPolicy.ShouldPlay decides playback with a band that
 * keeps the current state, and EsConnection carries a BoardConnection to its saved form and back.
 */
using Corkboard.Media;
using Corkboard.Models;
using Xunit;

namespace Corkboard.Tests;

/// <summary>
/// A card's rules that hold without WPF: the widths its picture is decoded at, when it plays,
/// and the saved form of its wires.
/// </summary>
public class BoardItemTests
{
    /// <summary>
    /// Steps double from 128, and the smallest one that covers the on-screen width is picked: 0 and
    /// 128 give 128, 129 gives 256 and 300 gives 512. The ceiling caps the result even where it is
    /// not a step, so 700 under 600 gives 600, and 64 wins over the floor of 128.
    /// </summary>
    [Theory]
    [InlineData(0, 2048, 128)]
    [InlineData(128, 2048, 128)]
    [InlineData(129, 2048, 256)]
    [InlineData(300, 2048, 512)]
    [InlineData(5000, 2048, 2048)]
    [InlineData(700, 600, 600)]
    [InlineData(100, 64, 64)]
    public void PicturesDecodeAtTheDoublingStepThatCoversTheScreenUpToTheCeiling(double onScreen, int ceiling, int step) =>
        Assert.Equal(step, DetailLadder.StepFor(onScreen, ceiling));

    /// <summary>
    /// A stopped card starts at 130 but not at 129, and a playing one keeps playing at 71 but stops
    /// at 69, so sizes in between keep whatever state the card is in. Out of view, nothing plays,
    /// even at 900 while playing.
    /// </summary>
    [Theory]
    [InlineData(true, 129, false, false)]
    [InlineData(true, 130, false, true)]
    [InlineData(true, 71, true, true)]
    [InlineData(true, 69, true, false)]
    [InlineData(false, 900, true, false)]
    public void PlayingStartsAboveTheBandAndStopsBelowIt(bool inView, double onScreen, bool playing, bool plays) =>
        Assert.Equal(plays, PlaybackPolicy.ShouldPlay(inView, onScreen, playing));

    [Fact]
    public void WiresKeepTargetLabelStyleAndSides()
    {
        var edge = new BoardConnection("b", "next", ConnectionStyle.Smooth, ConnectionSide.Right, ConnectionSide.Top);

        // The round trip must give back every field, and the second check shows that a wire with
        // only a target keeps its optional fields unset.
        Assert.Equal(edge, EsConnection.From(edge).ToConnection());
        Assert.Equal(new BoardConnection("b"), EsConnection.From(new BoardConnection("b")).ToConnection());
    }

    [Fact]
    public void WiresWithUnknownNamesLoseThemAndWiresWithoutTargetsAreDropped()
    {
        var odd = new EsConnection { TargetId = "b", Style = "Wavy", SourceSide = "Middle", TargetSide = "Left" };

        // Unknown names such as "Wavy" or "Middle" become null instead of failing, while the known
        // "Left" still parses. An empty target yields no connection at all.
        Assert.Equal(new BoardConnection("b", null, null, null, ConnectionSide.Left), odd.ToConnection());
        Assert.Null(new EsConnection { TargetId = "" }.ToConnection());
    }
}

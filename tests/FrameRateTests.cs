using System.Text.Json;
using EVRARO.Editing;

namespace EVRARO.Tests;

public class FrameRateTests
{
    [Fact]
    public void ParsesARateAndConvertsBetweenFramesTimeAndJson()
    {
        Assert.True(FrameRate.TryParse("30000/1001", out var rate));
        Assert.Equal(1.001, rate.ToSeconds(30), 9);
        Assert.Equal("1.001", rate.SecondsText(30));
        Assert.Equal(30, rate.FloorFrames(1.001));
        Assert.Equal(30, rate.RoundFrames(1.0));
        Assert.Equal(1602, rate.SampleAt(1, 48_000));
        Assert.Equal("\"30000/1001\"", JsonSerializer.Serialize(rate));
        Assert.Equal(rate, JsonSerializer.Deserialize<FrameRate>("29.97"));
    }

    [Theory]
    [InlineData(" 59.94 ", "60000/1001")]
    [InlineData("50/2", "25/1")]
    public void TryParseReadsFractionsAndDecimals(string text, string expected)
    {
        Assert.True(FrameRate.TryParse(text, out var rate));
        Assert.Equal(expected, rate.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("0/1")]
    [InlineData("/5")]
    [InlineData("abc")]
    [InlineData("-30")]
    [InlineData("3000000000/1")]
    public void TryParseFailsToDefault(string text)
    {
        Assert.False(FrameRate.TryParse(text, out var rate));
        Assert.Equal(FrameRate.Default, rate);
    }

    [Fact]
    public void AnUnsetRateEqualsTheDefaultItReports()
    {
        FrameRate unset = default;
        Assert.Equal(FrameRate.Default, unset);
        Assert.Equal(FrameRate.Default.GetHashCode(), unset.GetHashCode());
    }

    [Theory]
    [InlineData(23.976, "24000/1001")]
    [InlineData(25.0002, "25/1")]
    [InlineData(23.5, "47/2")]
    [InlineData(double.NaN, "60/1")]
    public void FromDoubleRestoresNtscAndReducesOthers(double fps, string expected) =>
        Assert.Equal(expected, FrameRate.FromDouble(fps).ToString());

    [Fact]
    public void FramesAndSecondsRoundAsDocumented()
    {
        var ntsc = new FrameRate(30000, 1001);
        Assert.Equal("0.033366667", ntsc.SecondsText(1));
        // ToSeconds(3) * 30000 / 1001 lands just under 3; the nudge keeps it from flooring to 2.
        Assert.Equal(3, ntsc.FloorFrames(ntsc.ToSeconds(3)));
        Assert.Equal(0, ntsc.FloorFrames(double.PositiveInfinity));
        var two = new FrameRate(2, 1);
        Assert.Equal(1, two.RoundFrames(0.25));
        Assert.Equal(-1, two.RoundFrames(-0.25));
        Assert.Equal(0, two.RoundFrames(double.NaN));
        Assert.Equal(-1602, ntsc.SampleAt(-1, 48_000));
        Assert.Equal(0, ntsc.SampleAt(0, 48_000));
    }

    [Fact]
    public void JsonReadsNumbersAndStringsAndRejectsTheRest()
    {
        Assert.Equal(new FrameRate(24000, 1001), JsonSerializer.Deserialize<FrameRate>("\"24000/1001\""));
        Assert.Equal(new FrameRate(60, 1), JsonSerializer.Deserialize<FrameRate>("\"60\""));
        Assert.Equal(new FrameRate(47, 2), JsonSerializer.Deserialize<FrameRate>("23.5"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<FrameRate>("\"fast\""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<FrameRate>("true"));
    }
}

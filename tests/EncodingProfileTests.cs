namespace EVRARO.Tests;

public class EncodingProfileTests
{
    [Fact]
    public void FindsPresetsAndScalesTheirBitrate()
    {
        Assert.Equal(new QualityPreset("60h", "60F High 60M", 60, 60), EncodingProfile.Find("60h"));
        var user = EncodingProfile.Find(EncodingProfile.UserPresetId(45, 20));
        Assert.Equal(new QualityPreset("u45f20m", "45F 20M", 45, 20), user);
        Assert.Equal(120_000_000, EncodingProfile.Bitrate(60, 3840, 2160));
    }

    [Theory]
    [InlineData("u1f1m")]
    [InlineData("u240f250m")]
    public void TryReadUserPresetAcceptsTheRangeEdges(string id) =>
        Assert.True(EncodingProfile.TryReadUserPreset(id, out _, out _));

    [Theory]
    [InlineData("u0f5m")]
    [InlineData("u241f5m")]
    [InlineData("u30f0m")]
    [InlineData("u30f251m")]
    [InlineData("u-1f5m")]
    [InlineData("u30fm")]
    [InlineData("ufm")]
    [InlineData("x30f5m")]
    [InlineData("u30f5")]
    public void FindRejectsMalformedUserIds(string id)
    {
        Assert.False(EncodingProfile.TryReadUserPreset(id, out _, out _));
        Assert.Null(EncodingProfile.Find(id));
    }

    [Theory]
    [InlineData(1, 100, 100, EncodingProfile.MinBitrate)]
    [InlineData(250, 7680, 4320, EncodingProfile.MaxBitrate)]
    [InlineData(double.NaN, 1920, 1080, EncodingProfile.MinBitrate)]
    [InlineData(60, 0, 1080, EncodingProfile.MinBitrate)]
    public void BitrateScalesByTheSquareRootOfPixelsAndClamps(double mbps, int width, int height, int expected) =>
        Assert.Equal(expected, EncodingProfile.Bitrate(mbps, width, height));

    [Fact]
    public void BuildsNvencArgumentsOrTheSoftwareFallback()
    {
        Assert.Equal(
            ["-c:v", "h264_nvenc", "-preset", "p1", "-tune", "hq", "-rc", "cbr", "-b:v", "40000000", "-maxrate", "40000000",
             "-bufsize", "80000000", "-r", "60", "-fps_mode", "cfr", "-g", "120",
             "-metadata", "comment=EVRARO-settings/60/h264_nvenc/40000000", "-pix_fmt", "yuv420p", "-profile:v", "high"],
            EncodingProfile.VideoArguments(60, "h264_nvenc", 40_000_000));
        Assert.False(EncodingProfile.FitsNvenc(100, 40));
        Assert.Equal(
            ["-c:v", "libx264", "-preset", "veryfast", "-b:v", "40000000", "-maxrate", "40000000",
             "-bufsize", "80000000", "-r", "30", "-fps_mode", "cfr", "-g", "60", "-pix_fmt", "yuv420p", "-profile:v", "high",
             "-metadata", "comment=EVRARO-settings/30/libx264/40000000"],
            EncodingProfile.SoftwareVideoArguments(30, 40_000_000));
    }

    [Theory]
    [InlineData(0, "62111238")]
    [InlineData(10, "1000000")]
    [InlineData(int.MaxValue, "250000000")]
    public void VideoBitrateFallsBackAndClampsOnBothPaths(int bitrate, string expected)
    {
        var nvenc = EncodingProfile.VideoArguments(30, "hevc_nvenc", bitrate);
        var software = EncodingProfile.SoftwareVideoArguments(30, bitrate);
        Assert.Equal(expected, nvenc[Array.IndexOf(nvenc, "-b:v") + 1]);
        Assert.Equal(expected, software[Array.IndexOf(software, "-b:v") + 1]);
        Assert.Equal((long.Parse(expected) * 2).ToString(), nvenc[Array.IndexOf(nvenc, "-bufsize") + 1]);
    }

    [Fact]
    public void VideoArgumentsFollowFramesAndCodec()
    {
        var gpu = EncodingProfile.VideoArguments(60, "hevc_nvenc", 0, gpuFrames: true);
        Assert.DoesNotContain("-pix_fmt", gpu);
        Assert.DoesNotContain("-profile:v", gpu);
        Assert.Contains("-profile:v", EncodingProfile.VideoArguments(60, "h264_nvenc", 0, gpuFrames: true));
        Assert.True(EncodingProfile.FitsNvenc(146, 50));
        Assert.False(EncodingProfile.FitsNvenc(145, 50));
        Assert.False(EncodingProfile.FitsNvenc(146, 49));
        Assert.Throws<ArgumentOutOfRangeException>(() => EncodingProfile.VideoArguments(0, "h264_nvenc", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EncodingProfile.VideoArguments(241, "h264_nvenc", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EncodingProfile.VideoArguments(60, "libx264", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EncodingProfile.SoftwareVideoArguments(0, 0));
    }

    [Fact]
    public void BuildsAudioArgumentsAndLabel()
    {
        var options = new RecordingOptions();
        Assert.Equal(["-c:a", "aac", "-profile:a", "aac_low", "-b:a", "192k", "-ar", "48000", "-ac", "2"],
            EncodingProfile.AudioArguments(options));
        Assert.Equal("48 kHz · Stereo · 192 kbps", EncodingProfile.AudioLabel(options));
        Assert.Equal(["-c:a", "aac", "-profile:a", "aac_low", "-b:a", "128k", "-ar", "44100", "-ac", "1"],
            EncodingProfile.AudioArguments(44_100, 1, 128));
        Assert.Equal("48 kHz · Mono · 96 kbps", EncodingProfile.AudioLabel(options with { Channels = 1, AudioKbps = 96 }));
    }

    [Theory]
    [InlineData(44_100, 3, 128)]
    [InlineData(22_050, 1, 128)]
    [InlineData(44_100, 1, 100)]
    [InlineData(44_100, 0, 128)]
    public void AnInvalidAudioValueResetsAllThree(int sampleRate, int channels, int kbps)
    {
        Assert.False(EncodingProfile.IsValidAudio(sampleRate, channels, kbps));
        Assert.Equal(["-c:a", "aac", "-profile:a", "aac_low", "-b:a", "192k", "-ar", "48000", "-ac", "2"],
            EncodingProfile.AudioArguments(sampleRate, channels, kbps));
    }
}

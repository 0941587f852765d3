namespace EVRARO.Tests;

public class NvencSupportTests
{
    // These machines have ffmpeg with h264_nvenc but no NVIDIA GPU, so the trial encode fails and
    // the answer carries ffmpeg's own reason.
    [Fact]
    public async Task CheckReportsFfmpegsReason()
    {
        var message = await NvencSupport.CheckAsync("h264_nvenc");
        Assert.StartsWith("GPU/드라이버 또는 선택 코덱을 확인하세요. ", message);
        Assert.Contains("libcuda", message);
    }

    [Fact]
    public async Task RunAsyncGivesUpOnAToolThatOutlivesItsTimeout()
    {
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => MediaTools.RunAsync("sleep", TimeSpan.FromMilliseconds(200), "30"));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVRARO;

/// <summary>화질 프리셋.</summary>
public sealed record QualityPreset(string Id, string Label, int Fps, int ReferenceMbps);
/// <summary>인코딩에 사용할 비디오 코덱.</summary>
public sealed record VideoCodec(string Id, string Label);

/// <summary>녹화 화질 프로필이다. 초기 설정과 일반 설정은 같은 프리셋을 사용한다.</summary>
public static class EncodingProfile
{
    public const int Fps = 60;
    /// <summary>기본 프리셋. 60fps·High(60M).</summary>
    public const string DefaultPreset = "60h";
    /// <summary>사용자 지정 프리셋을 나타내는 표시값이다.</summary>
    public const string CustomPreset = "custom";
    /// <summary>비트레이트 기준 프레임 픽셀. 1920×1080.</summary>
    public const int ReferencePixels = 2073600;
    /// <summary>화질 블록 (ReferenceMbps — 1920×1080 기준 Mbps)</summary>
    public static readonly QualityPreset[] Presets =
    [
        new("60u", "60F Ultra 100M", 60, 100),
        new("60h", "60F High 60M", 60, 60),
        new("60m", "60F Mid 30M", 60, 30),
        new("60l", "60F Low 5M", 60, 5),
        new("30u", "30F Ultra 100M", 30, 100),
        new("30h", "30F High 60M", 30, 60),
        new("30m", "30F Mid 10M", 30, 10),
        new("30l", "30F Low 5M", 30, 5),
    ];
    /// <summary>비트레이트가 지정되지 않았을 때 쓰는 기본값 (약 62.1 Mbps).</summary>
    public const int LegacyBitrate = 62_111_238;
    /// <summary>비트레이트 설정 범위.</summary>
    public const int MinBitrate = 1_000_000;
    public const int MaxBitrate = 250_000_000;
    public const int MinMbps = 1;
    public const int MaxMbps = 250;
    public const string DefaultCodec = "h264_nvenc";
    /// <summary>코덱 순서(H.264·HEVC·AV1). 값은 `-c:v` 에 그대로 들어가는 인코더 이름이다.</summary>
    public static readonly VideoCodec[] Codecs =
    [
        new("h264_nvenc", "H.264"),
        new("hevc_nvenc", "HEVC"),
        new("av1_nvenc", "AV1"),
    ];
    /// <summary>인코딩 FPS 범위.</summary>
    public const int MinFps = 1;
    public const int MaxFps = 240;
    /// <summary>사용자 프리셋 목록 상한. 드롭다운 가독성과 저장 파일 비대화 방지 목적.</summary>
    public const int MaxUserPresets = 12;
    /// <summary>NVENC 최소 입력 크기. 이보다 작은 영역은 억지로 늘리지 않고 CPU 인코더로 우회한다.</summary>
    public const int NvencMinWidth = 146;
    public const int NvencMinHeight = 50;
    public static bool IsCodec(string id) => Codecs.Any(c => c.Id == id);
    public static bool IsFps(int fps) => fps is >= MinFps and <= MaxFps;

    /// <summary>사용자 정의(FPS/Mbps) 프리셋 ID. u{fps}f{mbps}m.</summary>
    public static string UserPresetId(int fps, int mbps) => $"u{fps}f{mbps}m";

    /// <summary>사용자 정의 프리셋의 표시 정의.</summary>
    public static QualityPreset UserPreset(int fps, int mbps) => new(UserPresetId(fps, mbps), $"{fps}F {mbps}M", fps, mbps);

    /// <summary>`u{fps}f{mbps}m` ID 판독. 범위가 밖이면 false.</summary>
    public static bool TryReadUserPreset(string id, out int fps, out int mbps)
    {
        fps = mbps = 0;
        // A length of 5 is the minimum, as in "u1f1m". NumberStyles.None below rejects signs,
        // spaces and separators, so "u-1f5m" fails.
        if (id is not { Length: >= 5 } || id[0] != 'u' || id[^1] != 'm') return false;
        var body = id[1..^1];
        // IndexOf finds the first 'f'. split > 0 rejects an empty FPS part, and an empty Mbps part
        // fails TryParse.
        var split = body.IndexOf('f');
        return split > 0
            && int.TryParse(body[..split], NumberStyles.None, CultureInfo.InvariantCulture, out fps)
            && IsFps(fps)
            && int.TryParse(body[(split + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out mbps)
            && mbps is >= MinMbps and <= MaxMbps;
    }

    /// <summary>ID로 프리셋을 찾는다. 사전 정의 → 없으면 u{fps}f{mbps}m 사용자 프리셋.</summary>
    public static QualityPreset? Find(string id)
    {
        // Built-in IDs take priority, so a user ID can never shadow "60h" and the others.
        var builtIn = Presets.FirstOrDefault(p => p.Id == id);
        if (builtIn != null) return builtIn;
        return TryReadUserPreset(id, out var fps, out var mbps) ? UserPreset(fps, mbps) : null;
    }

    /// <summary>프레임 크기와 기준값(Mbps@1080p) → 비트레이트. 화소 수의 제곱근에 비례해 조정한다.</summary>
    public static int Bitrate(double referenceMbps, int width, int height)
    {
        // A non-positive or non-finite reference, or an empty frame, gives the floor rate instead
        // of NaN or zero.
        if (width < 1 || height < 1 || !double.IsFinite(referenceMbps) || referenceMbps <= 0) return MinBitrate;
        // Scales by the square root of the pixel ratio. For example, 60 Mbps at 3840×2160 has 4×
        // the pixels, so ×2 gives 120,000,000; at 1280×720 it gives about 40,000,000. The result
        // is then clamped to 1–250 Mbps.
        return (int)Math.Clamp(Math.Round(
            referenceMbps * 1_000_000 * Math.Sqrt((double)width * height / ReferencePixels)), MinBitrate, MaxBitrate);
    }

    /// <summary>FPS와 코덱으로 비디오 FFmpeg 인수를 만든다. CBR을 기본으로 버퍼와 GOP도 설정한다.</summary>
    public static string[] VideoArguments(int fps, string codec, int bitrate, bool gpuFrames = false)
    {
        if (!IsFps(fps)) throw new ArgumentOutOfRangeException(nameof(fps));
        if (!IsCodec(codec)) throw new ArgumentOutOfRangeException(nameof(codec));
        // Zero or a negative value means "unset" and falls back to the default rate. Out-of-range
        // values are clamped instead of rejected.
        if (bitrate <= 0) bitrate = LegacyBitrate;
        bitrate = Math.Clamp(bitrate, MinBitrate, MaxBitrate);
        var rate = bitrate.ToString(CultureInfo.InvariantCulture);
        var args = new List<string>
        {
            "-c:v", codec, "-preset", "p1", "-tune", "hq", "-rc", "cbr", "-b:v", rate, "-maxrate", rate,
            "-bufsize", (bitrate * 2L).ToString(CultureInfo.InvariantCulture), "-r", fps.ToString(CultureInfo.InvariantCulture),
            "-fps_mode", "cfr", "-g", (fps * 2).ToString(CultureInfo.InvariantCulture), "-metadata", $"comment=EVRARO-settings/{fps}/{codec}/{rate}",
        };
        // GPU 프레임에는 픽셀 형식을 지정하지 않는다. CPU 프레임만 yuv420p로 변환한다.
        if (!gpuFrames) args.AddRange(["-pix_fmt", "yuv420p"]);
        // Only h264_nvenc gets the high profile, because the others are checked against the codec
        // list and "high" is an H.264 profile name.
        if (codec == DefaultCodec) args.AddRange(["-profile:v", "high"]);
        return [.. args];
    }
    /// <summary>GPU 프레임 인코딩 시 색 공간·범위 계수를 명시하는 필터.</summary>
    public const string GpuColorFilter = "setparams=colorspace=bt470bg:range=tv:color_primaries=bt709:color_trc=bt709";
    /// <summary>NVENC가 처리할 수 있는 최소 프레임 크기.</summary>
    public static bool FitsNvenc(int width, int height) => width >= NvencMinWidth && height >= NvencMinHeight;
    /// <summary>NVENC가 받지 못하는 작은 영역은 libx264로 인코딩한다.</summary>
    public static string[] SoftwareVideoArguments(int fps, int bitrate)
    {
        if (!IsFps(fps)) throw new ArgumentOutOfRangeException(nameof(fps));
        // Uses the same fallback and clamp as VideoArguments, so both paths give identical
        // bitrates for the same input.
        if (bitrate <= 0) bitrate = LegacyBitrate;
        bitrate = Math.Clamp(bitrate, MinBitrate, MaxBitrate);
        var rate = bitrate.ToString(CultureInfo.InvariantCulture);
        return ["-c:v", "libx264", "-preset", "veryfast", "-b:v", rate, "-maxrate", rate,
            "-bufsize", (bitrate * 2L).ToString(CultureInfo.InvariantCulture), "-r", fps.ToString(CultureInfo.InvariantCulture),
            "-fps_mode", "cfr", "-g", (fps * 2).ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", "-profile:v", "high",
            "-metadata", $"comment=EVRARO-settings/{fps}/libx264/{rate}"];
    }
    /// <summary>오디오 샘플레이트 선택지.</summary>
    public static readonly int[] SampleRates = [44_100, 48_000];
    /// <summary>오디오 비트레이트 선택지 (kbps).</summary>
    public static readonly int[] AudioKbpsChoices = [96, 128, 160, 192, 256];
    /// <summary>기본 샘플레이트 48kHz.</summary>
    public const int DefaultSampleRate = 48_000;
    /// <summary>기본 채널 수 (스테레오).</summary>
    public const int DefaultChannels = 2;
    /// <summary>기본 오디오 비트레이트 (kbps).</summary>
    public const int DefaultAudioKbps = 192;
    /// <summary>CPU 색상 변환 — BT.601 행렬·TV 범위, BT.709 primaries/TRC 표기.</summary>
    public static readonly string[] CpuColorArguments =
        ["-vf", "scale=out_color_matrix=bt601:out_range=tv",
         "-colorspace", "bt470bg", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv"];
    /// <summary>오디오 설정값(샘플레이트·채널·비트레이트) 유효성 판정.</summary>
    public static bool IsValidAudio(int sampleRate, int channels, int kbps)
        => SampleRates.Contains(sampleRate) && channels is >= 1 and <= 2 && AudioKbpsChoices.Contains(kbps);

    /// <summary>설정의 오디오 옵션으로 AAC 인수. 잘못된 값은 기본값으로 대체한다.</summary>
    public static string[] AudioArguments(RecordingOptions options)
        => AudioArguments(options.SampleRate, options.Channels, options.AudioKbps);

    /// <summary>순수 오디오 인수.</summary>
    public static string[] AudioArguments(int sampleRate, int channels, int kbps)
    {
        // If any one value is invalid, all three are reset together, so no mix of user and default
        // settings is emitted.
        if (!IsValidAudio(sampleRate, channels, kbps))
        {
            sampleRate = DefaultSampleRate; channels = DefaultChannels; kbps = DefaultAudioKbps;
        }
        // The bitrate is passed with a "k" suffix because the choices are in kbps, e.g. 192 →
        // "192k".
        return ["-c:a", "aac", "-profile:a", "aac_low", "-b:a",
            kbps.ToString(CultureInfo.InvariantCulture) + "k",
            "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-ac", channels.ToString(CultureInfo.InvariantCulture)];
    }

    /// <summary>설정 요약 표기.</summary>
    public static string AudioLabel(RecordingOptions options)
        => $"{options.SampleRate / 1000.0:0.#} kHz · {(options.Channels == 1 ? "Mono" : "Stereo")} · {options.AudioKbps} kbps";
}

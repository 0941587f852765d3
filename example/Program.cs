using EVRARO;
using EVRARO.Editing;
using NAudio.CoreAudioApi;

// Optional arguments: a frame-rate text, a preset ID, a width and a height.
FrameRate.TryParse(args.ElementAtOrDefault(0) ?? "60", out var rate);
var preset = EncodingProfile.Find(args.ElementAtOrDefault(1) ?? EncodingProfile.DefaultPreset)
    ?? EncodingProfile.Find(EncodingProfile.DefaultPreset)!;
int width = int.Parse(args.ElementAtOrDefault(2) ?? "1920");
int height = int.Parse(args.ElementAtOrDefault(3) ?? "1080");
var options = new RecordingOptions();

Console.WriteLine($"프레임률: {rate} ({rate.Value:0.###} fps)");
int bitrate = EncodingProfile.Bitrate(preset.ReferenceMbps, width, height);
Console.WriteLine($"프리셋: {preset.Id} ({preset.Label}), {width}x{height} 비트레이트 {bitrate}");
var video = EncodingProfile.FitsNvenc(width, height)
    ? EncodingProfile.VideoArguments(preset.Fps, options.Codec, bitrate)
    : EncodingProfile.SoftwareVideoArguments(preset.Fps, bitrate);
Console.WriteLine("비디오 인수: " + string.Join(' ', video));
Console.WriteLine("오디오 인수: " + string.Join(' ', EncodingProfile.AudioArguments(options)));
Console.WriteLine("오디오: " + EncodingProfile.AudioLabel(options));
Console.WriteLine($"NVENC 확인 ({options.Codec}): " + (await NvencSupport.CheckAsync(options.Codec) ?? "사용 가능"));
foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
    Console.WriteLine($"{flow} 장치: " + string.Join(", ", AudioDevices.List(flow).Select(d => $"[{d.Id}] {d.Name}")));

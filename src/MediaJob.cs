/*
 * Describes a probed media source, holds recording settings and tests whether an NVENC encoder can
 * run. The test builds an ffmpeg command that renders one synthetic color frame through the
 * codec's video arguments into a null output, so a normal return means the encoder started.
 */
namespace EVRARO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

public sealed record SourceProbe(double Duration, int Width, int Height,
 EVRARO.Editing.FrameRate FrameRate, bool HasVideo, bool HasAudio, string Codec,
 string ColorMatrix, bool FullRange, int SampleRate, int Channels, RecordingOptions Profile) {
 /// <summary>
 /// Optional probe details default to empty strings, so a probe can be built without them.
 /// </summary>
 public string ColorSpace { get; init; } = ""; public string ColorRange { get; init; } = "";
 public string PixelFormat { get; init; } = ""; public string RawFrameRate { get; init; } = "";
 public string AverageFrameRate { get; init; } = ""; public string AudioCodec { get; init; } = "";
 public string SampleAspectRatio { get; init; } = "";
 public double Rotation { get; init; }
 public int VideoBitrate { get; init; }
 public int AudioBitrate { get; init; }
}

public static class NvencSupport {
 public static async Task<string?> CheckAsync(string codec, int width = 320, int height = 180) {
  List<string> arguments = ["-v", "error", "-f", "lavfi", "-i",
   $"color=size={Math.Max(2,width&~1)}x{Math.Max(2,height&~1)}:rate={EncodingProfile.Fps}",
   "-frames:v", "1"];
  arguments.AddRange(EncodingProfile.VideoArguments(EncodingProfile.Fps, codec, 10_000_000, false));
  arguments.AddRange(["-f", "null", "-"]);
  // Null means success; an IOException becomes a hint plus its trimmed message, cancellation a
  // fixed timeout text, and anything else its bare message.
  try { await MediaTools.RunAsync("ffmpeg", TimeSpan.FromSeconds(10), [.. arguments]).ConfigureAwait(false); return null; }
  catch (OperationCanceledException) { return "NVENC 확인 시간 초과"; }
  catch (IOException error) { return "GPU/드라이버 또는 선택 코덱을 확인하세요. " + error.Message.Trim(); }
  catch (Exception error) { return error.Message; }
 }
}

public record RecordingOptions(int Fps=EncodingProfile.Fps,string Codec=EncodingProfile.DefaultCodec,
 bool SystemAudio=true,bool Microphone=false,double SystemVolume=1,double MicVolume=1,
 string Preset=EncodingProfile.DefaultPreset,int ReferenceMbps=60,int Bitrate=0,bool CaptureCursor=false,
 string MicDevice=AudioDeviceIds.DefaultId,string SystemDevice=AudioDeviceIds.DefaultId,
 int SampleRate=EncodingProfile.DefaultSampleRate,int Channels=EncodingProfile.DefaultChannels,
 int AudioKbps=EncodingProfile.DefaultAudioKbps);

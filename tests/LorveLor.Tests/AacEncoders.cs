namespace LorveLor;

// AacEncoders.cs builds on Windows only (Media Foundation); off Windows, Mp4Recorder gets FFmpeg's
// encoder, the fallback that file names.
internal static class AacEncoders
{
    public static IAacEncoder? TryCreate(Action<string>? log) => AacAudioEncoder.TryCreate(log);
}

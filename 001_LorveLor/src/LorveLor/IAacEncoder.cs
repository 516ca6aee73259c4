namespace LorveLor;

/// <summary>
/// An AAC encoder for the recorder: interleaved 16-bit stereo 48 kHz PCM in, raw AAC frames out.
/// MfAacEncoder (Media Foundation) and AacAudioEncoder (FFmpeg) both serve it.
/// </summary>
internal interface IAacEncoder : IDisposable
{
    byte[] AudioSpecificConfig { get; }
    int FrameSamples { get; }
    int Bitrate { get; }
    void Push(short[] interleaved, int samplesPerChannel, float gain, List<byte[]> output);
    void PushSilence(int samples, List<byte[]> output);
    void Flush(List<byte[]> output);
}

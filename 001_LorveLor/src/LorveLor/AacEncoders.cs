#if WINDOWS
using System;

namespace LorveLor;

/// <summary>
/// AAC 인코더 공장. <see cref="MfAacEncoder"/>(Media Foundation, 저지연)를
/// 우선하고, 불가능하면 FFmpeg AAC 인코더(<see cref="AacAudioEncoder"/>)로 폴백.
/// </summary>
internal static class AacEncoders
{
    public static IAacEncoder? TryCreate(Action<string>? log)
    {
        IAacEncoder? enc = MfAacEncoder.TryCreate(log);
        return enc ?? AacAudioEncoder.TryCreate(log);
    }
}
#endif

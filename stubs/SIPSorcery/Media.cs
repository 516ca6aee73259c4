// Stand-in for SIPSorceryMedia.Abstractions and SIPSorceryMedia.FFmpeg: the format types the viewer
// negotiates with, and FFmpeg's loader and software decoder. LorveLor decodes through FFmpeg.AutoGen
// itself (HwAcceleratedH264Decoder); the software decoder here has no codec and yields no frames.
namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { H264, H265 }
    public enum VideoPixelFormatsEnum { Bgr }

    public class VideoFormat
    {
        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
        }

        public VideoCodecsEnum Codec { get; }
        internal int FormatID { get; }
        internal int ClockRate { get; }
    }

    public class VideoSample
    {
        public uint Width;
        public uint Height;
        public byte[] Sample = [];
    }
}

namespace SIPSorceryMedia.FFmpeg
{
    using SIPSorceryMedia.Abstractions;

    public enum FfmpegLogLevelEnum { AV_LOG_WARNING }

    public static class FFmpegInit
    {
        /// <summary>Checks that FFmpeg's codec library is in libPath, as loading it would.</summary>
        public static void Initialise(FfmpegLogLevelEnum logLevel, string libPath)
        {
            _ = logLevel;
            bool found = Directory.Exists(libPath) && Directory.EnumerateFiles(libPath)
                .Any(f => Path.GetFileName(f).StartsWith("avcodec", StringComparison.OrdinalIgnoreCase)
                       || Path.GetFileName(f).StartsWith("libavcodec", StringComparison.OrdinalIgnoreCase));
            if (!found) throw new DllNotFoundException($"avcodec not found in {libPath}");
        }
    }

    public class FFmpegVideoEncoder
    {
        /// <summary>Null: this stand-in has no software decoder.</summary>
        public IEnumerable<VideoSample>? DecodeVideo(byte[] encodedSample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            _ = (encodedSample, pixelFormat, codec);
            return null;
        }
    }
}

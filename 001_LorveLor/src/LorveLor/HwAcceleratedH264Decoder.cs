/*
 * Holds the native FFmpeg state for decoding: codec context, hardware and software frames, packet,
 * scaler context and an optional hardware device context. The members here read each frame's
 * colour tags, set up the scaler's YUV-to-RGB coefficients, resolve a decoder override, route
 * FFmpeg warnings to the log, flush the decoder and release the native objects. Native pointers
 * are freed only in Dispose; _disposed keeps Flush and a second Dispose from touching freed
 * memory.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace LorveLor;

/// <summary>
/// FFmpeg-based H.264/HEVC video decoder with optional hardware acceleration.
/// </summary>
public sealed unsafe partial class HwAcceleratedH264Decoder : IDisposable
{
    AVCodecContext* _ctx;
    AVFrame* _frame;
    AVFrame* _swFrame;
    AVPacket* _pkt;
    SwsContext* _sws;
    int _swsW, _swsH;
    AVPixelFormat _swsSrcFmt = AVPixelFormat.AV_PIX_FMT_NONE;
    bool _swsFull = true, _sws709 = true;

    const int DstRingN = 12;
    byte[][]? _dstRing;
    int _dstRingIdx;
    int _dstRingW, _dstRingH;
    bool _gpuFrameHeld;

    // FFmpeg hwaccel for GPU decode (optional)
    AVBufferRef* _hwDeviceCtx;
    AVHWDeviceType _hwType;
    AVPixelFormat _hwPixFmt;
    bool _disposed;
    /// <summary>
    /// Nulled in Dispose only after the codec context that may call it has been freed.
    /// </summary>
    private AVCodecContext_get_format? _getFormatDelegate; // prevent GC

    // AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX
    private const int HwConfigMethodHwDeviceCtx = 0x01;

    private static readonly byte[] EyeCareLut = BuildEyeCareLut();

    /// <summary>Maps 0..255 linearly onto 22..200.</summary>
    private static byte[] BuildEyeCareLut()
    {
        // Rounds to the nearest value: 0 maps to 22, 128 to 22 + 22911 / 255 = 111, and 255 to 22
        // + 45517 / 255 = 200.
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
            lut[i] = (byte)(22 + (i * 178 + 127) / 255);
        return lut;
    }

    /// <summary>Stream color description, taken from the actual decoded frame.</summary>
    public bool LastFrameFullRange { get; private set; }
    public bool LastFrameBt709 { get; private set; }
    string? _lastColorLog;

    private void FrameColor(AVFrame* f, out bool fullRange, out bool bt709)
    {
        int cr = (int)f->color_range, cs = (int)f->colorspace;
        // Only JPEG range counts as full; an unspecified range is treated as studio range.
        fullRange = cr == (int)AVColorRange.AVCOL_RANGE_JPEG;
        // Tagged BT.709 is taken as is; full-range input not tagged as BT.601 is treated as BT.709.
        bool tagged601 = cs == (int)AVColorSpace.AVCOL_SPC_BT470BG || cs == (int)AVColorSpace.AVCOL_SPC_SMPTE170M;
        // An untagged full-range frame is treated as BT.709, an untagged studio-range frame as
        // BT.601.
        bt709 = cs == (int)AVColorSpace.AVCOL_SPC_BT709 || (!tagged601 && fullRange);
        string desc = $"{(fullRange ? "full" : "studio")}-range {(bt709 ? "BT.709" : "BT.601")} (range tag={cr}, matrix tag={cs})";
        // Logs only when the description changes, not on every frame.
        if (desc != _lastColorLog) { _lastColorLog = desc; Emit("[HwDecoder] stream colour: " + desc); }
    }

    /// <summary>Name of the active decoder.</summary>
    public string DecoderName { get; private set; } = "sw";

    /// <summary>True if using any hardware-accelerated decode path</summary>
    public bool IsHardwareAccelerated => _hwDeviceCtx != null;
    public bool IsSharedD3D11 { get; private set; }

    /// <summary>True if the named FFmpeg decoder offers a D3D11 hardware device configuration.</summary>
    public static bool SupportsModernD3D11(string codecName)
    {
        try
        {
            AVCodec* codec = ffmpeg.avcodec_find_decoder_by_name(codecName);
            if (codec == null) return false;
            // avcodec_get_hw_config returns null past the last configuration, which ends the loop.
            for (int i = 0; ; i++)
            {
                AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(codec, i);
                if (config == null) return false;
                if ((config->methods & HwConfigMethodHwDeviceCtx) != 0
                    && ffmpeg.av_get_pix_fmt_name(config->pix_fmt) == "d3d11")
                    return true;
            }
        }
        catch { return false; }
    }

    bool ShouldLogGpuPacket()
    {
        // Caps GPU packet logging at the first 10 calls.
        if (_gpuPacketLogCount >= 10) return false;
        _gpuPacketLogCount++;
        return true;
    }

    /// <summary>
    /// Precedence: an environment variable, then a text file next to the executable, then the same
    /// file name under common application data. Each value is trimmed and lowercased; blank values
    /// and exceptions fall through to the next source.
    /// </summary>
    private static string? ResolveDecoderOverride()
    {
        // Highest: process env — always wins if present
        try
        {
            var env = Environment.GetEnvironmentVariable("EVSARIX_DECODER");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim().ToLowerInvariant();
        }
        catch { }
        // Next: evsarix_decoder.txt beside the receiver exe.
        try
        {
            var baseDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                var path = System.IO.Path.Combine(baseDir, "evsarix_decoder.txt");
                if (System.IO.File.Exists(path))
                {
                    var content = System.IO.File.ReadAllText(path).Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(content)) return content;
                }
            }
        }
        catch { }

        // Last fallback: ProgramData
        try
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(programData))
            {
                var path = System.IO.Path.Combine(programData, "EvsarixServer", "evsarix_decoder.txt");
                if (System.IO.File.Exists(path))
                {
                    var content = System.IO.File.ReadAllText(path).Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(content)) return content;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Routes FFmpeg log output at WARNING and above to the given sink, prefixed with "[ffmpeg] ".
    /// </summary>
    private static av_log_set_callback_callback? _logCallbackDelegate;
    private static Action<string>? _staticLogSink;

    private static void InstallFfmpegLogHook(Action<string>? log)
    {
        _staticLogSink = log;
        // The native callback is installed once; later calls only swap the sink that the existing
        // delegate reads.
        if (_logCallbackDelegate != null) return;
        // The static field keeps the delegate alive while native code holds a pointer to it.
        _logCallbackDelegate = (p0, level, format, vl) =>
        {
            // FFmpeg log levels grow less severe as the number rises, so this passes warnings,
            // errors and fatal messages only.
            if (level > ffmpeg.AV_LOG_WARNING) return;
            try
            {
                const int BufSize = 1024;
                var buf = stackalloc byte[BufSize];
                int printPrefix = 1;
                ffmpeg.av_log_format_line(p0, level, format, vl, buf, BufSize, &printPrefix);
                string? text = Marshal.PtrToStringAnsi((IntPtr)buf)?.TrimEnd();
                if (!string.IsNullOrEmpty(text)) _staticLogSink?.Invoke("[ffmpeg] " + text);
            }
            catch { /* never let a log-callback exception propagate into libav */ }
        };
        try
        {
            ffmpeg.av_log_set_level(ffmpeg.AV_LOG_WARNING);
            ffmpeg.av_log_set_callback(_logCallbackDelegate);
        }
        catch (NotSupportedException) { }
    }

    public HwAcceleratedH264Decoder(Action<string>? log = null, string codec = "h264", bool forceSoftware = false, string? forceDecoderMode = null)
        : this(null, log, codec, forceSoftware, forceDecoderMode) { }

    /// <summary>
    /// Drops any held frame and flushes the codec's buffered state.
    /// </summary>
    public void Flush()
    {
        if (_disposed || _ctx == null) return;
        // A held GPU frame is released before the codec buffers are flushed.
        if (_gpuFrameHeld) { ffmpeg.av_frame_unref(_frame); _gpuFrameHeld = false; }
        ffmpeg.avcodec_flush_buffers(_ctx);
    }

    private static void ConfigureColorConversion(SwsContext* sws, bool srcFull, bool bt709)
    {
        int* coef = ffmpeg.sws_getCoefficients(bt709 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_ITU601);
        int_array4 c; c[0] = coef[0]; c[1] = coef[1]; c[2] = coef[2]; c[3] = coef[3];
        // The output is always studio range; brightness 0 and contrast and saturation of 1 << 16
        // are 1.0 in 16.16 fixed point, so only the matrix and the source range change.
        ffmpeg.sws_setColorspaceDetails(sws, c, srcFull ? 1 : 0, c, /*dstFull=Studio*/0, 0, 1 << 16, 1 << 16);
    }

    /// <summary>Forwards a message to the log sink, ignoring sink exceptions.</summary>
    private void Emit(string msg)
    {
        try { _log?.Invoke(msg); }
        catch { /* never let caller debug-code throw into libav callback */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
        // The pointer is copied to a local because the free functions take the address of a
        // pointer and then null it.
        if (_pkt != null) { var pkt = _pkt; ffmpeg.av_packet_free(&pkt); _pkt = null; }
        if (_frame != null) { var frame = _frame; ffmpeg.av_frame_free(&frame); _frame = null; }
        if (_swFrame != null) { var swFrame = _swFrame; ffmpeg.av_frame_free(&swFrame); _swFrame = null; }
        if (_ctx != null) { var ctx = _ctx; ffmpeg.avcodec_free_context(&ctx); _ctx = null; }
        if (_hwDeviceCtx != null) { var hwDeviceCtx = _hwDeviceCtx; ffmpeg.av_buffer_unref(&hwDeviceCtx); _hwDeviceCtx = null; }
        _getFormatDelegate = null;
    }

    private readonly Action<string>? _log;
    private readonly string _codecName;

    private int _gpuPacketLogCount;
    private int _gpuEagainLogCount;
}

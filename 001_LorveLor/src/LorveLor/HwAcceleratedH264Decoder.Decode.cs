using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace LorveLor;

public sealed unsafe partial class HwAcceleratedH264Decoder
{
    /// <summary>
    /// The leading field of FFmpeg's AVD3D11VADeviceContext (hwcontext_d3d11va.h), which FFmpeg.AutoGen
    /// does not bind. Only the device is set here; av_hwdevice_ctx_init fills in the rest.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11VADeviceContext
    {
        public IntPtr Device;
    }

    private static readonly int Eagain = ffmpeg.AVERROR(ffmpeg.EAGAIN);

    /// <param name="presenter">When given, D3D11VA decodes onto the presenter's own device, so its
    /// surfaces go to <see cref="D3D11VideoPresenter.TryPresent"/> without a copy.</param>
    /// <param name="hwDeviceType">"qsv", "d3d11va", another FFmpeg device type name, or "sw";
    /// null takes the EVSARIX_DECODER override, else D3D11VA.</param>
    public HwAcceleratedH264Decoder(D3D11VideoPresenter? presenter, Action<string>? log, string codec,
        bool forceSoftware = false, string? hwDeviceType = null)
    {
        _log = log;
        _codecName = codec;
        InstallFfmpegLogHook(log);

        string mode = forceSoftware ? "sw" : hwDeviceType?.Trim().ToLowerInvariant() ?? ResolveDecoderOverride() ?? "auto";
        try
        {
            if (mode is not ("sw" or "software" or "cpu") && !TryOpenHardware(presenter, mode))
                Emit($"[HwDecoder] hardware decode ({mode}) unavailable for {codec}; using software");
            if (_ctx == null)
                OpenSoftware();
            _frame = ffmpeg.av_frame_alloc();
            _swFrame = ffmpeg.av_frame_alloc();
            _pkt = ffmpeg.av_packet_alloc();
            Emit($"[HwDecoder] {DecoderName} ready (mode={mode}, sharedD3D11={IsSharedD3D11})");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private bool TryOpenHardware(D3D11VideoPresenter? presenter, string mode)
    {
        string decoderName = _codecName;
        AVHWDeviceType type;
        switch (mode)
        {
            case "auto" or "d3d11" or "d3d11va":
                type = AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA;
                break;
            case "qsv":
                // Quick Sync is a separate decoder (h264_qsv / hevc_qsv), not a hwaccel of the
                // native one.
                type = AVHWDeviceType.AV_HWDEVICE_TYPE_QSV;
                decoderName = _codecName + "_qsv";
                break;
            default:
                type = ffmpeg.av_hwdevice_find_type_by_name(mode);
                if (type == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE) return false;
                break;
        }

        AVCodec* codec = ffmpeg.avcodec_find_decoder_by_name(decoderName);
        if (codec == null) return false;
        AVPixelFormat hwPixFmt = AVPixelFormat.AV_PIX_FMT_NONE;
        for (int i = 0; ; i++)
        {
            AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(codec, i);
            if (config == null) break;
            if ((config->methods & HwConfigMethodHwDeviceCtx) != 0 && config->device_type == type)
            {
                hwPixFmt = config->pix_fmt;
                break;
            }
        }
        if (hwPixFmt == AVPixelFormat.AV_PIX_FMT_NONE) return false;

        bool shared = type == AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA && presenter != null
                      && presenter.DeviceNativePointer != IntPtr.Zero && SupportsModernD3D11(decoderName);
        AVBufferRef* device = null;
        int ret = shared
            ? CreateSharedD3D11Device(presenter!.DeviceNativePointer, &device)
            : ffmpeg.av_hwdevice_ctx_create(&device, type, null, null, 0);
        if (ret < 0)
        {
            Emit($"[HwDecoder] {ffmpeg.av_hwdevice_get_type_name(type)} device creation failed ({ret})");
            return false;
        }

        AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
        ctx->hw_device_ctx = ffmpeg.av_buffer_ref(device);
        _hwPixFmt = hwPixFmt;
        _getFormatDelegate = GetHwFormat;
        ctx->get_format = _getFormatDelegate;
        // One frame in, one frame out: frame threading would hold frames back.
        ctx->thread_count = 1;
        ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        ret = ffmpeg.avcodec_open2(ctx, codec, null);
        if (ret < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            ffmpeg.av_buffer_unref(&device);
            _getFormatDelegate = null;
            Emit($"[HwDecoder] {decoderName} open failed ({ret})");
            return false;
        }

        _ctx = ctx;
        _hwDeviceCtx = device;
        _hwType = type;
        IsSharedD3D11 = shared;
        DecoderName = $"{decoderName}+{ffmpeg.av_hwdevice_get_type_name(_hwType)}";
        return true;
    }

    /// <summary>Wraps the presenter's ID3D11Device in an FFmpeg D3D11VA device context.</summary>
    private static int CreateSharedD3D11Device(IntPtr d3d11Device, AVBufferRef** result)
    {
        AVBufferRef* device = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (device == null) return ffmpeg.AVERROR(ffmpeg.ENOMEM);
        var hwctx = (D3D11VADeviceContext*)((AVHWDeviceContext*)device->data)->hwctx;
        // FFmpeg releases the device when its context goes, so it is given its own reference.
        Marshal.AddRef(d3d11Device);
        hwctx->Device = d3d11Device;
        int ret = ffmpeg.av_hwdevice_ctx_init(device);
        if (ret < 0)
        {
            ffmpeg.av_buffer_unref(&device);
            return ret;
        }
        *result = device;
        return 0;
    }

    private AVPixelFormat GetHwFormat(AVCodecContext* ctx, AVPixelFormat* formats)
    {
        for (AVPixelFormat* p = formats; *p != AVPixelFormat.AV_PIX_FMT_NONE; p++)
            if (*p == _hwPixFmt) return *p;
        // The stream (profile, size) is beyond the hardware: FFmpeg's own choice is a software
        // format, and TryDecode converts it like any other frame.
        Emit($"[HwDecoder] {DecoderName}: hardware surfaces not offered for this stream; software frames");
        return ffmpeg.avcodec_default_get_format(ctx, formats);
    }

    private void OpenSoftware()
    {
        AVCodec* codec = ffmpeg.avcodec_find_decoder_by_name(_codecName);
        if (codec == null) throw new InvalidOperationException($"FFmpeg has no '{_codecName}' decoder");
        AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
        // Slice threads use every core without the extra frames of delay that frame threads add.
        ctx->thread_count = 0;
        ctx->thread_type = ffmpeg.FF_THREAD_SLICE;
        ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        int ret = ffmpeg.avcodec_open2(ctx, codec, null);
        if (ret < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            throw new InvalidOperationException($"avcodec_open2({_codecName}) failed ({ret})");
        }
        _ctx = ctx;
        DecoderName = "sw";
    }

    /// <summary>
    /// Feeds one Annex-B access unit. True with a null buffer means the decoder wants more input;
    /// otherwise the frame comes back as packed RGB, 3 bytes a pixel, which is what the viewer's
    /// CPU presenters (TryPresentFromCpu, PresentCpuFrame) and the composite take.
    /// </summary>
    public bool TryDecode(byte[] data, out byte[]? rgb, out int width, out int height)
    {
        rgb = null; width = 0; height = 0;
        // An empty packet would put the decoder into drain mode.
        if (_disposed || _ctx == null || data is null || data.Length == 0) return false;
        if (_gpuFrameHeld) { ffmpeg.av_frame_unref(_frame); _gpuFrameHeld = false; }

        int ret = Send(data);
        if (ret < 0 && ret != Eagain) return false;
        ret = ffmpeg.avcodec_receive_frame(_ctx, _frame);
        if (ret == Eagain) return true;
        if (ret < 0) return false;

        try
        {
            AVFrame* src = _frame;
            if (_hwDeviceCtx != null && _frame->format == (int)_hwPixFmt)
            {
                // Hardware surface without a shared presenter: read it back (NV12) first.
                if (ffmpeg.av_hwframe_transfer_data(_swFrame, _frame, 0) < 0) return false;
                src = _swFrame;
            }
            FrameColor(_frame, out bool fullRange, out bool bt709);
            LastFrameFullRange = fullRange;
            LastFrameBt709 = bt709;

            int w = src->width, h = src->height;
            var fmt = (AVPixelFormat)src->format;
            if (_sws == null || w != _swsW || h != _swsH || fmt != _swsSrcFmt || fullRange != _swsFull || bt709 != _sws709)
            {
                if (_sws != null) ffmpeg.sws_freeContext(_sws);
                _sws = ffmpeg.sws_getContext(w, h, fmt, w, h, AVPixelFormat.AV_PIX_FMT_RGB24, ffmpeg.SWS_BILINEAR, null, null, null);
                if (_sws == null) return false;
                ConfigureColorConversion(_sws, fullRange, bt709);
                (_swsW, _swsH, _swsSrcFmt, _swsFull, _sws709) = (w, h, fmt, fullRange, bt709);
            }

            // Output buffers rotate through a ring larger than the render channel (8 frames plus
            // the one being drawn), so a buffer is never overwritten while still queued.
            if (_dstRing == null || _dstRingW != w || _dstRingH != h)
            {
                _dstRing = new byte[DstRingN][];
                (_dstRingW, _dstRingH, _dstRingIdx) = (w, h, 0);
            }
            var dst = _dstRing[_dstRingIdx] ??= new byte[w * h * 3];
            _dstRingIdx = (_dstRingIdx + 1) % DstRingN;
            fixed (byte* d = dst)
            {
                ret = ffmpeg.sws_scale(_sws, src->data, src->linesize, 0, h,
                    new byte*[] { d, null, null, null }, new[] { w * 3, 0, 0, 0 });
            }
            if (ret <= 0) return false;

            if (ViewerColor.EyeCare)
                for (int i = 0; i < dst.Length; i++)
                    dst[i] = EyeCareLut[dst[i]];

            rgb = dst; width = w; height = h;
            return true;
        }
        finally
        {
            ffmpeg.av_frame_unref(_swFrame);
            ffmpeg.av_frame_unref(_frame);
        }
    }

    /// <summary>
    /// Shared-D3D11 decode: the frame stays on the GPU as a slice of the decoder's texture array on
    /// the presenter's device. True with a zero texture means no frame yet. The frame is held until
    /// the next call so its surface is not reused while the presenter reads it.
    /// </summary>
    public bool TryDecodeGpu(byte[] data, out IntPtr texture, out int index, out int width, out int height)
    {
        texture = IntPtr.Zero; index = 0; width = 0; height = 0;
        if (_disposed || _ctx == null || !IsSharedD3D11 || data is null || data.Length == 0) return false;
        if (_gpuFrameHeld) { ffmpeg.av_frame_unref(_frame); _gpuFrameHeld = false; }

        int ret = Send(data);
        if (ShouldLogGpuPacket()) Emit($"[HwDecoder] GPU packet {data.Length} B: send={ret}");
        if (ret < 0 && ret != Eagain) return false;
        ret = ffmpeg.avcodec_receive_frame(_ctx, _frame);
        if (ret == Eagain)
        {
            if (_gpuEagainLogCount++ < 5) Emit("[HwDecoder] GPU decode: no frame yet (EAGAIN)");
            return true;
        }
        if (ret < 0) return false;
        if (_frame->format != (int)_hwPixFmt)
        {
            // A software frame has no texture to present; failing lets the caller fall back.
            ffmpeg.av_frame_unref(_frame);
            return false;
        }

        FrameColor(_frame, out bool fullRange, out bool bt709);
        LastFrameFullRange = fullRange;
        LastFrameBt709 = bt709;
        // AV_PIX_FMT_D3D11: data[0] is the ID3D11Texture2D*, data[1] its array slice.
        texture = (IntPtr)_frame->data[0];
        index = (int)(nint)_frame->data[1];
        width = _frame->width;
        height = _frame->height;
        _gpuFrameHeld = true;
        return true;
    }

    private int Send(byte[] data)
    {
        fixed (byte* p = data)
        {
            // The packet is not reference-counted, so FFmpeg copies (and pads) the data.
            _pkt->data = p;
            _pkt->size = data.Length;
            int ret = ffmpeg.avcodec_send_packet(_ctx, _pkt);
            _pkt->data = null;
            _pkt->size = 0;
            return ret;
        }
    }
}

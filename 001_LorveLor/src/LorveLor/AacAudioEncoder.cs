using FFmpeg.AutoGen;

namespace LorveLor;

// AAC-LC through FFmpeg's built-in encoder: the fallback where Media Foundation's encoder is
// missing. Same contract as MfAacEncoder: interleaved 16-bit stereo 48 kHz PCM in, 1024-sample raw
// AAC frames out, and the AudioSpecificConfig taken from the encoder itself.
internal sealed unsafe class AacAudioEncoder : IAacEncoder
{
    const int SampleRate = 48000, Channels = 2;

    private AVCodecContext* _ctx;
    private AVFrame* _frame;
    private AVPacket* _pkt;
    // Planar float input that has not yet filled a whole 1024-sample frame.
    private readonly float[][] _fifo = [new float[1024], new float[1024]];
    private int _fifoCount;
    private long _pts;

    public byte[] AudioSpecificConfig { get; }
    public int FrameSamples => 1024;
    public int Bitrate => 192000;

    private AacAudioEncoder(AVCodecContext* ctx, byte[] asc)
    {
        _ctx = ctx;
        AudioSpecificConfig = asc;
        _frame = ffmpeg.av_frame_alloc();
        _pkt = ffmpeg.av_packet_alloc();
    }

    public static AacAudioEncoder? TryCreate(Action<string>? log)
    {
        AVCodecContext* ctx = null;
        try
        {
            AVCodec* codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
            if (codec == null) throw new InvalidOperationException("no AAC encoder in this FFmpeg build");
            ctx = ffmpeg.avcodec_alloc_context3(codec);
            // The native encoder takes planar float only.
            ctx->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            ctx->sample_rate = SampleRate;
            ffmpeg.av_channel_layout_default(&ctx->ch_layout, Channels);
            ctx->bit_rate = 192000;
            ctx->time_base = new AVRational { num = 1, den = SampleRate };
            // Global header: the AudioSpecificConfig goes to extradata instead of ADTS headers, and
            // the frames come out raw, as the MP4 track wants them.
            ctx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            int ret = ffmpeg.avcodec_open2(ctx, codec, null);
            if (ret < 0) throw new InvalidOperationException($"avcodec_open2 failed ({ret})");
            if (ctx->extradata == null || ctx->extradata_size <= 0)
                throw new InvalidOperationException("no AudioSpecificConfig");
            var asc = new ReadOnlySpan<byte>(ctx->extradata, ctx->extradata_size).ToArray();
            log?.Invoke("[Record] Audio: AAC via FFmpeg");
            return new AacAudioEncoder(ctx, asc);
        }
        catch (Exception ex)
        {
            if (ctx != null) ffmpeg.avcodec_free_context(&ctx);
            log?.Invoke($"[Record] FFmpeg AAC encoder unavailable ({ex.Message})");
            return null;
        }
    }

    public void Push(short[] interleaved, int samplesPerChannel, float gain, List<byte[]> output)
    {
        int n = Math.Min(samplesPerChannel, interleaved.Length / Channels);
        for (int i = 0; i < n; i++)
        {
            for (int c = 0; c < Channels; c++)
                _fifo[c][_fifoCount] = Math.Clamp(interleaved[i * Channels + c] * gain / 32768f, -1f, 1f);
            if (++_fifoCount == FrameSamples)
                EncodeFifo(output);
        }
    }

    // Keeps the AAC timeline gap-free while the video is being recorded but no audio is sent.
    public void PushSilence(int samples, List<byte[]> output)
    {
        for (int i = 0; i < samples; i++)
        {
            for (int c = 0; c < Channels; c++)
                _fifo[c][_fifoCount] = 0f;
            if (++_fifoCount == FrameSamples)
                EncodeFifo(output);
        }
    }

    public void Flush(List<byte[]> output)
    {
        if (_ctx == null) return;
        // The encoder accepts a short last frame, so the remainder is sent as is before draining.
        if (_fifoCount > 0) EncodeFifo(output);
        Check(ffmpeg.avcodec_send_frame(_ctx, null), "drain");
        Receive(output);
    }

    private void EncodeFifo(List<byte[]> output)
    {
        if (_ctx == null) { _fifoCount = 0; return; }
        ffmpeg.av_frame_unref(_frame);
        _frame->nb_samples = _fifoCount;
        _frame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
        _frame->sample_rate = SampleRate;
        Check(ffmpeg.av_channel_layout_copy(&_frame->ch_layout, &_ctx->ch_layout), "channel layout");
        Check(ffmpeg.av_frame_get_buffer(_frame, 0), "frame buffer");
        for (uint c = 0; c < Channels; c++)
            _fifo[c].AsSpan(0, _fifoCount).CopyTo(new Span<float>(_frame->data[c], _fifoCount));
        _frame->pts = _pts;
        _pts += _fifoCount;
        _fifoCount = 0;
        Check(ffmpeg.avcodec_send_frame(_ctx, _frame), "send frame");
        Receive(output);
    }

    private void Receive(List<byte[]> output)
    {
        while (true)
        {
            int ret = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF) return;
            Check(ret, "receive packet");
            // Empty outputs are skipped so callers never receive zero-length frames.
            if (_pkt->size > 0) output.Add(new ReadOnlySpan<byte>(_pkt->data, _pkt->size).ToArray());
            ffmpeg.av_packet_unref(_pkt);
        }
    }

    public void Dispose()
    {
        if (_pkt != null) { var pkt = _pkt; ffmpeg.av_packet_free(&pkt); _pkt = null; }
        if (_frame != null) { var frame = _frame; ffmpeg.av_frame_free(&frame); _frame = null; }
        if (_ctx != null) { var ctx = _ctx; ffmpeg.avcodec_free_context(&ctx); _ctx = null; }
    }

    private static void Check(int ret, string what)
    {
        if (ret < 0) throw new InvalidOperationException($"FFmpeg AAC {what} failed ({ret})");
    }
}


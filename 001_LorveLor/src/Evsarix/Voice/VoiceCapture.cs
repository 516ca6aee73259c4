using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace Evsarix.Voice;

/// <summary>
/// Microphone side of a call: captures the chosen microphone through WASAPI (shared mode), mixes
/// it to mono 48 kHz and hands out 20 ms Opus frames, each behind an 8-byte big-endian
/// timestamp, as the voice channel carries them. The microphone is open only between Start and
/// Stop.
/// </summary>
public sealed class VoiceCapture : IDisposable
{
    private const int SampleRate = 48000;
    private const int FrameSamples = 960;    // 20 ms at 48 kHz
    private const int FrameMs = 20;
    private const int MaxOpusBytes = 1275;   // the largest single Opus frame

    // Without echo cancellation, speakers feeding the microphone would send the peer their own
    // voice back; while the far end is audible the microphone is turned down instead. A peak of
    // 1000 is about -30 dBFS; the hold covers the room's echo tail.
    private const int FarEndPeak = 1000;
    private const long FarEndHoldTicks = 250 * TimeSpan.TicksPerMillisecond;
    private const float DuckGain = 0.3f;

    private readonly object _gate = new();
    private WasapiCapture? _capture;
    private IOpusEncoder? _encoder;
    private WdlResampler? _resampler;
    private int _inChannels;
    private int _inBytesPerSample;
    private bool _inFloat;
    private int _inRate;
    private float[] _mono = [];
    private float[] _resampled = [];
    private readonly short[] _frame = new short[FrameSamples];
    private int _frameFill;
    private long _nextTs;
    private string? _deviceId;
    private volatile float _volume = 1f;

    private readonly object _farGate = new();
    private IOpusDecoder? _farDecoder;
    private readonly short[] _farPcm = new short[FrameSamples * 6];   // up to 120 ms a packet
    private long _farEndUntilTicks;

    /// <summary>Endpoint id of the microphone; empty uses the default. A change while
    /// capturing reopens the microphone.</summary>
    public string? PreferredDeviceId
    {
        get => _deviceId;
        set
        {
            if (_deviceId == value) return;
            _deviceId = value;
            bool running;
            lock (_gate) running = _capture != null;
            if (!running) return;
            Stop();
            try { Start(); }
            catch (Exception ex) { Diagnostic?.Invoke("[voice] microphone switch failed: " + ex.Message); }
        }
    }

    /// <summary>Microphone gain: 0 .. 2.0 (1 = unity).</summary>
    public float Volume
    {
        get => _volume;
        set => _volume = value < 0 ? 0 : value > 2f ? 2f : value;
    }

    /// <summary>While muted the microphone stays open but no frames go out.</summary>
    public bool Muted { get; set; }

    /// <summary>One voice-channel message: timestamp then Opus.</summary>
    public event Action<byte[]>? FrameReady;
    public event Action<string>? Diagnostic;

    /// <summary>Opens the microphone; throws when it can't be opened (none, in use, or
    /// blocked by the privacy settings). Does nothing when already open.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_capture != null) return;
            var device = EvsarixAudioDevices.Resolve(DataFlow.Capture, _deviceId);
            var capture = new WasapiCapture(device, true, 40);
            try
            {
                var fmt = capture.WaveFormat is WaveFormatExtensible ext ? ext.ToStandardWaveFormat() : capture.WaveFormat;
                _inFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32;
                if (!_inFloat && !(fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample is 16 or 24 or 32))
                    throw new NotSupportedException($"the microphone's format ({fmt}) isn't supported");
                _inChannels = fmt.Channels;
                _inBytesPerSample = fmt.BitsPerSample / 8;
                _inRate = fmt.SampleRate;
                _resampler = null;
                if (_inRate != SampleRate)
                {
                    _resampler = new WdlResampler();
                    // Linear interpolation behind a low-pass: plenty for speech, cheap on the
                    // capture thread.
                    _resampler.SetMode(interp: true, filtercnt: 2, sinc: false, sinc_size: 64, sinc_interpsize: 32);
                    _resampler.SetFilterParms(0.693f, 0.707f);
                    _resampler.SetFeedMode(true);
                    _resampler.SetRates(_inRate, SampleRate);
                }
                _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                _frameFill = 0;
                // The far end drops a timestamp that isn't newer than the last it played, so
                // they keep rising across restarts.
                _nextTs = Math.Max(_nextTs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                _capture = capture;
                capture.StartRecording();
                Diagnostic?.Invoke($"[voice] microphone open: {device.FriendlyName} ({fmt.SampleRate} Hz, {fmt.Channels} ch, {fmt.BitsPerSample}-bit{(_inFloat ? " float" : "")})");
            }
            catch
            {
                _capture = null;
                _encoder = null;
                capture.Dispose();
                throw;
            }
        }
    }

    public void Stop()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            capture = _capture;
            _capture = null;
            _encoder = null;
            _resampler = null;
        }
        if (capture == null) return;
        // Outside the lock: stopping waits for the capture thread, which takes the lock.
        try { capture.StopRecording(); } catch { }
        try { capture.Dispose(); } catch { }
        Diagnostic?.Invoke("[voice] microphone closed");
    }

    /// <summary>A voice frame from the far end, about to be played here.</summary>
    public void ObserveFarEnd(byte[] wire)
    {
        // Only matters while the microphone is open.
        if (wire == null || wire.Length <= 8 || Volatile.Read(ref _capture) == null) return;
        lock (_farGate)
        {
            _farDecoder ??= OpusCodecFactory.CreateDecoder(SampleRate, 1);
            int n;
            try { n = _farDecoder.Decode(wire.AsSpan(8), _farPcm, _farPcm.Length, false); }
            catch { return; }
            int peak = 0;
            for (int i = 0; i < n; i++)
                peak = Math.Max(peak, Math.Abs((int)_farPcm[i]));
            if (peak >= FarEndPeak)
                Volatile.Write(ref _farEndUntilTicks, DateTime.UtcNow.Ticks + FarEndHoldTicks);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        List<byte[]>? ready = null;
        lock (_gate)
        {
            if (!ReferenceEquals(sender, _capture) || _encoder == null) return;
            int block = _inChannels * _inBytesPerSample;
            int frames = e.BytesRecorded / block;
            if (frames == 0) return;
            if (_mono.Length < frames) _mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0;
                int o = i * block;
                for (int c = 0; c < _inChannels; c++, o += _inBytesPerSample)
                    sum += ReadSample(e.Buffer, o);
                _mono[i] = sum / _inChannels;
            }

            float[] samples = _mono;
            int count = frames;
            if (_resampler != null)
            {
                _resampler.ResamplePrepare(frames, 1, out float[] inBuf, out int inOffset);
                Array.Copy(_mono, 0, inBuf, inOffset, frames);
                int cap = (int)((long)frames * SampleRate / _inRate) + 64;
                if (_resampled.Length < cap) _resampled = new float[cap];
                count = _resampler.ResampleOut(_resampled, 0, frames, cap, 1);
                samples = _resampled;
            }

            float gain = _volume * (DateTime.UtcNow.Ticks < Volatile.Read(ref _farEndUntilTicks) ? DuckGain : 1f);
            for (int i = 0; i < count; i++)
            {
                float v = samples[i] * gain * 32767f;
                _frame[_frameFill++] = (short)(v > 32767f ? 32767 : v < -32768f ? -32768 : v);
                if (_frameFill < FrameSamples) continue;
                _frameFill = 0;
                long ts = _nextTs;
                _nextTs += FrameMs;
                if (Muted) continue;
                var packet = new byte[8 + MaxOpusBytes];
                int len = _encoder.Encode(_frame, FrameSamples, packet.AsSpan(8), MaxOpusBytes);
                BinaryPrimitives.WriteInt64BigEndian(packet, ts);
                (ready ??= new()).Add(packet[..(8 + len)]);
            }
        }
        // Handed out after the lock, so a slow send never holds up Stop.
        if (ready != null)
            foreach (var frame in ready) FrameReady?.Invoke(frame);
    }

    private float ReadSample(byte[] b, int o)
    {
        if (_inFloat) return BitConverter.ToSingle(b, o);
        return _inBytesPerSample switch
        {
            2 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o)) / 32768f,
            3 => ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f,
            _ => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o)) / 2147483648f,
        };
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null) return;
        // The device went away or failed mid-call; the call goes on, listen-only.
        WasapiCapture? capture;
        lock (_gate)
        {
            capture = ReferenceEquals(sender, _capture) ? _capture : null;
            if (capture == null) return;
            _capture = null;
            _encoder = null;
        }
        Diagnostic?.Invoke("[voice] microphone stopped: " + e.Exception.Message);
        // This runs on the capture thread, which Dispose waits for.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { capture.Dispose(); } catch { }
        });
    }

    public void Dispose() => Stop();
}

/*
 * Receives timestamped Opus packets, decodes them to 48 kHz stereo 16-bit PCM and plays them
 * through WASAPI with a small jitter buffer. A caller thread hands packets to Submit, which only
 * copies and queues them. A dedicated decode thread then drops stale timestamps, decodes, applies
 * gain with a soft limiter and appends to a BufferedWaveProvider; playback starts only after a 200
 * ms preroll. AdaptiveResampler sits between that buffer and the output and nudges the consumption
 * rate to hold the fill level near a target, while a timer reports buffer pressure and
 * GetPlayoutTs turns fill level into a sender-time clock for A/V sync. ViewerColor separately
 * keeps a per-key on/off flag persisted as one key per line in a local file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Evsarix.Voice;

namespace LorveLor;

/// <summary>
/// LAN Opus 오디오 수신 플레이어 — 저지연 · 무응답 방지.
/// 파이프라인:
///   UDP 수신 스레드 → <see cref="Submit"/>(큐 적재만)
///   → 디코드 큐 → 디코드 스레드(Opus→PCM + 부드러운 압축기) →
///   BufferedWaveProvider → AdaptiveResampler → WasapiOut(공유모드).
/// 수신 패킷 = [ts:8B big-endian][Opus payload].
/// </summary>
internal sealed class AudioPlayer : IDisposable
{
    private const int SampleRate = 48000;
    private const int Channels = 2;
    /// <summary>
    /// 960 samples at 48 kHz is one 20 ms Opus frame; _pcm holds one frame for both channels
    /// interleaved.
    /// </summary>
    private const int FrameSamples = 960;          // 20 ms per channel
    /// <summary>
    /// 48000 samples × 2 channels × 2 bytes = 192000 bytes per second, so 38400 bytes is 200 ms of
    /// audio that must accumulate before Play is called.
    /// </summary>
    private const int PrerollBytes = 38400;        // 200 ms @48k/2ch/16bit

    /// <summary>
    /// Guards the buffer, output, timestamps and state flags, which the decode thread, the timer,
    /// the caller's thread and the playback-stopped rebuild task all touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly OpusDecoder _decoder = new(SampleRate, Channels);   // 48k 스테레오(상태유지 디코더 1개, 디코드 스레드 전용)
    private readonly short[] _pcm = new short[FrameSamples * Channels];
    private readonly byte[] _pcmBytes = new byte[FrameSamples * Channels * 2];
    private readonly Action<string> _log;
    private readonly float _gain = ResolveGain();
    // 재생 볼륨(0=무음..2) — 디코드 시 _gain*_volume 적용.
    private volatile float _volume = 1.0f;
    public float Volume
    {
        get => _volume;
        set
        {
            // Clamps to 0..2, so a value of 3 becomes 2 and -1 becomes 0; the decode thread
            // multiplies it with _gain on every frame.
            _volume = value < 0f ? 0f : (value > 2f ? 2f : value);
        }
    }
    /// <summary>
    /// 수신측 재생 게인. 기본값 2.5x, 필요시 EVSARIX_AUDIO_GAIN 환경변수(0 초과 8 이하)로 오버라이드.
    /// </summary>
    public static float PlaybackGain
    {
        get
        {
            return ResolveGain();
        }
    }

    private static float ResolveGain()
    {
        // Parse failure, zero, negative or anything above 8 falls back to 2.5; for example "9" or
        // "abc" both yield 2.5.
        if (float.TryParse(Environment.GetEnvironmentVariable("EVSARIX_AUDIO_GAIN"), out float fromEnv) && fromEnv > 0 && fromEnv <= 8f)
            return fromEnv;
        return 2.5f;
    }

    private readonly Stopwatch _fpsSw = Stopwatch.StartNew();
    /// <summary>
    /// MinValue means no packet accepted yet, which makes the first packet pass the ts &lt;=
    /// _lastTs check and keeps the playout clock invalid.
    /// </summary>
    private long _lastTs = long.MinValue;

    // ================ 디코딩 ================
    private readonly BlockingCollection<byte[]> _decodeQueue = new(256);
    private Thread _decodeThread;

    private IWavePlayer? _output;
    private BufferedWaveProvider? _buffer;
    private AdaptiveResampler? _resampler;
    private System.Threading.Timer? _pressureTimer;     // 오디오 지터버퍼 압박 감시
    private bool _pressured;
    /// <summary>
    /// Raised from the timer thread only when the pressured state flips, never on every tick.
    /// </summary>
    public Action<bool> PressureChanged;         // true = 압박(완화 필요), false = 해소(원복)
    private bool _started;
    private bool _muted;
    private bool _disposed;
    private bool _rebuilding;

    // 설정의 '재생 장치' 지정분 사용, 미지정 시 기본 장치
    private IWavePlayer NewOutput()
    {
        if (!string.IsNullOrEmpty(_deviceId))
            return new WasapiOut(EvsarixAudioDevices.Resolve(DataFlow.Render, _deviceId),
                AudioClientShareMode.Shared, useEventSync: true, latency: 80);
        // Shared mode with event sync and an 80 ms device latency; the render device is chosen by
        // _deviceId when one is given.
        return new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 80);
    }
    private readonly string _deviceId;
    private bool _firstFrameLogged;
    private long _diagCount;
    private int _diagOverflow;
    private int _diagUnderrun;
    private bool _clockInit;
    private long _clockLocalMs;
    private long _clockSenderTs;

    public AudioPlayer(Action<string> log, string deviceId = null)
    {
        _log = log;
        _deviceId = deviceId;
        try
        {
            // BufferedWaveProvider: 500ms 버퍼, 넘치면 버림.
            _buffer = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, Channels))
            {
                BufferDuration = TimeSpan.FromMilliseconds(500),
                DiscardOnBufferOverflow = true,
            };

            // Failure here or anywhere in this block leaves _buffer null, so Submit and the decode
            // path return immediately and the player stays silent instead of throwing.
            _output = NewOutput();
            _output.PlaybackStopped += OnPlaybackStopped;

            // EVSARIX_AUDIO_RESAMPLE=0 이면 리샘플러 없이 _buffer 에 직접 Init.
            // 기본: BufferedWaveProvider 를 감싼 AdaptiveResampler.
            if (Environment.GetEnvironmentVariable("EVSARIX_AUDIO_RESAMPLE") != "0")
            {
                // The resampler reads straight from _buffer, so its rate decisions react to the
                // same fill level that preroll and pressure checks use; 180 ms is the fill it
                // steers toward.
                _resampler = new AdaptiveResampler(_buffer, targetMs: 180);
                _output.Init(new SampleToWaveProvider16(_resampler));
            }
            else
            {
                _log($"[Audio] resampler DISABLED (EVSARIX_AUDIO_RESAMPLE=0)");
                _output.Init(_buffer);
            }
            try
            {
                var dev = _output.OutputWaveFormat;
                _log($"[Audio] output device format: {dev.SampleRate}Hz {dev.Channels}ch {dev.BitsPerSample}bit (feed={SampleRate}Hz {Channels}ch 16bit)");
            }
            catch { }
            // 디코딩 전용 스레드: Submit(UDP 수신 스레드)은 큐에만 넣고 즉시 반환.
            // 디코드+압축기+BufferedWaveProvider.AddSamples(+Play)는 이 스레드에서만.
            _decodeThread = new Thread(DecodeLoop) { IsBackground = true, Name = "EvsarixAudioDecode", Priority = ThreadPriority.AboveNormal };
            _decodeThread.Start();
            // 오디오 지터버퍼 압박 감시(40ms 주기)
            _pressureTimer = new System.Threading.Timer(_ => CheckPressure(), null, 200, 40);
            _log("[Audio] Player initialized (Opus 48kHz stereo -> WASAPI, dedicated decode thread)");
        }
        catch (Exception ex)
        {
            _log($"[Audio] Player init failed (no playback): {ex.Message}");
            _output = null;
            _buffer = null;
        }
    }

    private void CheckPressure()
    {
        int bufferedMs;
        lock (_gate)
        {
            if (_disposed || _buffer == null || !_started) return;
            // BufferedDuration is read under the lock because the decode thread appends and
            // Dispose nulls _buffer.
            bufferedMs = (int)_buffer.BufferedDuration.TotalMilliseconds;
        }
        // 임계(진입 110 / 해제 260, 비대칭 히스테리시스)
        bool want = _pressured ? bufferedMs < 260 : bufferedMs < 110;
        if (want != _pressured) { _pressured = want; try { PressureChanged?.Invoke(want); } catch { } }
    }
    // ================ UDP 수신 스레드 — 디코딩 없이 큐만 적재 ================
    public void Submit(byte[] wire)
    {
        // A packet of 8 bytes or fewer has a timestamp but no Opus payload.
        if (wire == null || wire.Length <= 8) return;
        lock (_gate)
        {
            if (_disposed || _muted || _buffer == null) return;
        }
        // UDP 수신 버퍼 재사용 → 큐 소유권 확보용 복사
        var copy = new byte[wire.Length];
        Buffer.BlockCopy(wire, 0, copy, 0, wire.Length);
        // 큐 포화 시 가장 오래된 항목을 버리고 최신 오디오를 넣음
        try
        {
            // The queue holds 256 packets, about 5 s of 20 ms frames; when full, the oldest queued
            // packet is removed so the newest audio is kept.
            if (!_decodeQueue.TryAdd(copy))
            {
                _decodeQueue.TryTake(out _);
                _decodeQueue.TryAdd(copy);
            }
        }
        // Dispose may complete and dispose the queue after the check above; the packet is dropped.
        catch (InvalidOperationException) { }
    }

    // ================ 디코딩 스레드 ================
    private void DecodeLoop()
    {
        try
        {
            foreach (var frame in _decodeQueue.GetConsumingEnumerable())
            {
                // A bad packet is caught here so one corrupt frame does not end the decode thread.
                try { DecodeAndBuffer(frame); }
                catch (Exception ex) { if (!_firstFrameLogged) { _log($"[Audio] decode error: {ex.Message}"); _firstFrameLogged = true; }}
            }
        }
        catch (Exception) { /* CompleteAdding/Dispose 경합 — 종료 */ }
    }
    private void DecodeAndBuffer(byte[] wire)
    {
        if (wire.Length <= 8) return;
        // The first 8 bytes are the sender timestamp in big-endian order; the rest is the Opus
        // payload.
        long ts = BinaryPrimitives.ReadInt64BigEndian(wire.AsSpan(0, 8));

        lock (_gate)
        {
            if (_disposed || _muted || _buffer == null) return;
            // The timestamp advances before decoding, so a packet that then fails to decode still
            // counts as processed, and a late packet carrying an older ts is discarded.
            if (ts <= _lastTs) return;   // 이미 처리한 ts 이하(중복/역순) 패킷은 버림
            _lastTs = ts;
        }

        // [ts:8B] 뒤의 Opus payload 를 int16 pcm[960×stereo] 로 디코드(decode_fec=false).
        int nSamples = _decoder.Decode(wire, 8, wire.Length - 8, _pcm, 0, FrameSamples, false);
        if (nSamples <= 0) return;

        float gainNow = _gain * _volume;
        // With gain 2.5 and volume 1 this loop always runs; only a product of exactly 1.0 skips
        // it.
        if (gainNow != 1.0f)
        {
            int total = nSamples * Channels;
            for (int i = 0; i < total; i++)
            {
                float v = _pcm[i] * gainNow / 32768f;
                // 0.8 knee 이상은 부드러운 tanh 압축기로 포화 방지
                float a = MathF.Abs(v);
                // Above 0.8 the magnitude is bent toward 1.0: for a = 0.9, (0.9-0.8)/0.2 = 0.5,
                // tanh(0.5) ≈ 0.462, so a becomes 0.8 + 0.2 × 0.462 ≈ 0.892. Large inputs approach
                // but never exceed 1.0.
                if (a > 0.8f) { a = 0.8f + (1f - 0.8f) * MathF.Tanh((a - 0.8f) / (1f - 0.8f)); v = MathF.CopySign(a, v); }
                if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                _pcm[i] = (short)(v * 32767f);
            }
        }

        int bytes = nSamples * Channels * 2;
        Buffer.BlockCopy(_pcm, 0, _pcmBytes, 0, bytes);

        lock (_gate)
        {
            if (_disposed || _muted || _buffer == null || _output == null) return;
            // Counts frames that will not fit in the 500 ms buffer; with DiscardOnBufferOverflow
            // set, AddSamples drops the excess instead of throwing.
            if (_buffer.BufferedBytes + bytes > _buffer.BufferLength) _diagOverflow++;
            int bufferedMsBefore = (int)_buffer.BufferedDuration.TotalMilliseconds;
            // An empty buffer after playback has started means the output already ran dry, which
            // is counted as an underrun.
            if (_started && bufferedMsBefore == 0) _diagUnderrun++;
            _buffer.AddSamples(_pcmBytes, 0, bytes);

            if (!_firstFrameLogged)
            {
                _log($"[Audio] First Opus frame decoded: {nSamples} samples/ch (gain={_gain:0.0}x)");
                _firstFrameLogged = true;
            }

            // Play is deferred until 200 ms is queued, giving the resampler a starting margin;
            // after mute or an output rebuild _started is false again, so this preroll repeats.
            if (!_started && _buffer.BufferedBytes >= PrerollBytes)
            {
                try { _output.Play(); _started = true; _log("[Audio] Playback started"); }
                catch (Exception ex) { _log($"[Audio] Play failed: {ex.Message}"); }
            }
            // ── Health: 250 프레임마다 ──
            if (++_diagCount % 250 == 0)
            {
                // 250 frames of 20 ms is about 5 s of audio; dividing 250 by the elapsed seconds
                // gives the received frame rate, and the 0.001 floor avoids dividing by zero.
                double rate = 250d / Math.Max(0.001, _fpsSw.Elapsed.TotalSeconds);
                _fpsSw.Restart();
                _log($"[Audio] health: buffer={_buffer.BufferedDuration.TotalMilliseconds:F0}ms (max={_buffer.BufferDuration.TotalMilliseconds:F0}) overflowDiscards={_diagOverflow} underruns={_diagUnderrun} rate={_resampler?.Ratio:0.000} recvFps={rate:F1} queue={_decodeQueue.Count}");
                _diagOverflow = 0; _diagUnderrun = 0;
            }
        }
    }


    // ================ Mute / 재생 크래시 복구 ================
    /// <summary>Mute controls: when true, pauses WASAPI output, clears the buffer
    /// and drops queued frames. Unmute resumes by re-prerolling.</summary>
    public void SetMuted(bool muted)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _muted = muted;
            if (muted)
            {
                try { _output?.Pause(); } catch { }
                // Clearing the buffer and setting _started false means unmuting waits for a fresh
                // 200 ms preroll instead of playing stale audio.
                _buffer?.ClearBuffer();
                // drain any queued frames
                while (_decodeQueue.TryTake(out _)) { }
                _started = false;
            }
            _log("[Audio] " + (muted ? "muted" : "unmuted"));
        }
    }

    public bool IsMuted { get { lock (_gate) return _muted; } }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // The flag lets only one rebuild task run even if PlaybackStopped fires several times.
            if (_rebuilding) return;
            _rebuilding = true;
        }
        _log("[Audio] Playback stopped unexpectedly" + (e.Exception != null ? ": " + e.Exception.Message : "") + " — rebuilding output");
        Task.Run(RebuildOutput);
    }

    private void RebuildOutput()
    {
        const int MaxAttempts = 30;
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // The first retry waits 200 ms and later ones 1 s, so 30 attempts span roughly 29 s.
            try { Thread.Sleep(attempt == 1 ? 200 : 1000); } catch { }
            lock (_gate)
            {
                if (_disposed || _buffer == null) { _rebuilding = false; return; }
                try { _output?.Dispose(); } catch { }
                try
                {
                    _output = NewOutput();
                    _output.PlaybackStopped += OnPlaybackStopped;
                    // The rebuilt output reads through the resampler as the first one did.
                    _output.Init(_resampler != null ? new SampleToWaveProvider16(_resampler) : _buffer);
                    // Audio queued for the old device is dropped and _started reset so the new
                    // device prerolls from scratch.
                    _buffer.ClearBuffer();
                    _started = false;
                    _rebuilding = false;
                    _log($"[Audio] Output rebuilt after stop (attempt {attempt}) — will re-preroll");
                    return;
                }
                catch (Exception ex)
                {
                    _output = null;
                    _log($"[Audio] Output rebuild attempt {attempt} failed: {ex.Message} — retrying");
                }
            }
            if (attempt >= MaxAttempts) { lock (_gate) _rebuilding = false; _log("[Audio] Output rebuild giving up after 30 attempts"); return; }
        }
    }

    /// ts-based playout clock for A/V sync. false while idle/underrun/muted.
    public bool IsClockValid { get { lock (_gate) return !_disposed && _started && _lastTs != long.MinValue; } }
    public long GetPlayoutTs()
    {
        lock (_gate)
        {
            if (_disposed || !_started || _buffer == null || _lastTs == long.MinValue) { _clockInit = false; return long.MinValue; }
            // Each stereo 16-bit sample frame is 4 bytes, so 19200 buffered bytes are 4800 frames,
            // or 100 ms.
            long buffered = _buffer.BufferedBytes / (Channels * 2);  // samples still in jitter buffer
            long bufferedMs = buffered * 1000 / SampleRate;
            // Treats ts as milliseconds: with _lastTs = 5000 and 100 ms buffered, the sample now
            // leaving the buffer was sent at 4900.
            long atWrite = _lastTs - bufferedMs;            // sender ts of sample at play position
            long tickNow = Environment.TickCount64;
            if (!_clockInit)
            {
                _clockInit = true;
                _clockLocalMs = tickNow;
                _clockSenderTs = atWrite;
                return _clockSenderTs;
            }
            long elapsed = tickNow - _clockLocalMs;
            if (elapsed < 0) elapsed = 0;
            long now = _clockSenderTs + elapsed;            // expected normally
            long dev = atWrite - now;
            // Small deviations are corrected by one eighth per call: if the clock predicted 4920
            // and the buffer says 4928, it returns 4921. Jumps beyond ±500 ms or calls more than
            // 200 ms apart snap straight to the buffer value.
            if (dev > 500 || dev < -500 || elapsed > 200) now = atWrite;   // jitter spike/gap/stall -> resync
            else now += dev / 8;                            // gentle rate correction
            _clockLocalMs = tickNow;
            _clockSenderTs = now;
            return now;
        }
    }

    public void Dispose()
    {
        IWavePlayer? p;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            p = _output;
            _output = null;
            _buffer = null;
        }
        try { _pressureTimer?.Dispose(); } catch { }
        // Completing the queue ends the decode loop; joining it before stopping the output
        // prevents the thread from still writing into the player it feeds.
        try { _decodeQueue.CompleteAdding(); } catch { }
        try { _decodeThread?.Join(TimeSpan.FromSeconds(1)); } catch { }
        try { _decodeQueue.Dispose(); } catch { }
        try { p?.Stop(); } catch { }
        try { p?.Dispose(); } catch { }
        _log("[Audio] Player disposed");
    }
}

/// <summary>
/// Wraps the jitter buffer and varies the input-to-output rate ratio between 0.988 and 1.012, so
/// consumption speeds up when the buffer is too full and slows down when it runs low.
/// </summary>
internal sealed class AdaptiveResampler : NAudio.Wave.ISampleProvider
{
    private readonly ISampleProvider _src;
    private readonly BufferedWaveProvider _buf;
    private readonly WdlResampler _resampler = new();
    private readonly int _ch;
    private readonly int _rate;
    private readonly int _targetMs;
    private double _ratio = 1.0;

    public WaveFormat WaveFormat => _src.WaveFormat;
    public double Ratio => _ratio;

    public AdaptiveResampler(BufferedWaveProvider buf, int targetMs)
    {
        _buf = buf;
        _src = buf.ToSampleProvider();
        _ch = _src.WaveFormat.Channels;
        _rate = _src.WaveFormat.SampleRate;
        _targetMs = targetMs;
        _resampler.SetMode(interp: true, filtercnt: 0, sinc: true, sinc_size: 64, sinc_interpsize: 32);
        _resampler.SetFilterParms(0.693f, 0.707f);
        _resampler.SetFeedMode(false);
        // Starts at equal rates, meaning a 1:1 pass-through until Read first adjusts the ratio.
        _resampler.SetRates(_rate, _rate);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int ch = _ch;
        int outFrames = count / ch;

        double ms = _buf.BufferedDuration.TotalMilliseconds;
        // 버퍼가 110~300ms 구간이면 비율 1.0 유지, 벗어나면 목표(targetMs) 쪽으로 서서히 보정.
        if (ms >= 110 && ms <= 300)
            _ratio = 1.0;
        else
        {
            double e = ms - _targetMs;
            // At 400 ms, e = 220 gives 1.132, clamped to 1.012; the ratio then moves 5% of the gap
            // per call, so from 1.0 it becomes 1.0006. At 50 ms the target clamps to 0.988,
            // consuming input more slowly.
            double target = Math.Clamp(1.0 + e * 0.0006, 0.988, 1.012);
            _ratio += (target - _ratio) * 0.05;
        }
        // Raising the input rate above the output rate makes each output block draw slightly more
        // buffered samples, draining the buffer.
        _resampler.SetRates(_rate * _ratio, _rate);

        // ResamplePrepare: 출력 outFrames 에 필요한 입력 프레임 수와 입력 버퍼를 받음
        int inSamples = _resampler.ResamplePrepare(outFrames, ch, out float[] inBuf, out int inOffset) * ch;
        int read = 0;
        // The source may return fewer samples than requested, so reading repeats until enough
        // input is gathered or no more is available.
        while (read < inSamples)
        {
            int got = _src.Read(inBuf, inOffset + read, inSamples - read);
            if (got <= 0) break;
            read += got;
        }
        // 부족분은 0으로 채움
        int outProduced = _resampler.ResampleOut(buffer, offset, read / ch, outFrames, ch);
        if (outProduced < outFrames)
            Array.Clear(buffer, offset + outProduced * ch, (outFrames - outProduced) * ch);
        // Always reports the full count, with any shortfall zero-filled, so the output sees
        // silence rather than an end of stream.
        return count;
    }
}

/// <summary>Viewer 색 조정(Eye-Care) — PC(키)별로 저장/적용.</summary>
internal static class ViewerColor
{
    private static readonly string PrefPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvsarixViewer", "eye_care_pcs");
    /// <summary>
    /// Loaded once when the class is first used; later changes live in memory and are rewritten in
    /// full on each save.
    /// </summary>
    private static readonly HashSet<string> _onPcs = LoadSet();
    private static string _currentKey = "default";
    private static volatile bool _eyeCare;
    public static bool EyeCare => _eyeCare;

    public static void SetCurrentPc(string key)
    {
        // Line breaks are stripped because the file stores one key per line; a blank or null key
        // maps to "default".
        _currentKey = string.IsNullOrWhiteSpace(key) ? "default" : key.Replace("\r", "").Replace("\n", "").Trim();
        lock (_onPcs) { _eyeCare = _onPcs.Contains(_currentKey); }
    }

    public static void SetEyeCare(bool on)
    {
        _eyeCare = on;
        lock (_onPcs)
        {
            if (on) _onPcs.Add(_currentKey); else _onPcs.Remove(_currentKey);
            Save();
        }
    }

    private static HashSet<string> LoadSet()
    {
        // Keys are compared ignoring case, so differently cased keys share one setting.
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(PrefPath))
                foreach (var line in File.ReadAllLines(PrefPath))
                    if (line.Trim().Length > 0) s.Add(line.Trim());
        }
        catch { }
        return s;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
            // Runs under the _onPcs lock held by SetEyeCare, so the set is not modified while it
            // is being written.
            File.WriteAllLines(PrefPath, _onPcs);
        }
        catch { }
    }
}

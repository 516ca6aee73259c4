using System;
using System.Buffers.Binary;
using System.Threading;
using Concentus.Structs;
using NAudio.Wave;

namespace Evsarix.Voice;

/// <summary>
/// Speaker side: decodes timestamp-prefixed Opus frames. A timestamp that is not
/// newer than the last one is a stale duplicate and is dropped.
/// </summary>
public sealed class VoicePlayer : IDisposable
{
    /// <summary>
    /// Guards the decoder, buffer, output and frame counters; Submit, Reset and Dispose all take
    /// it, while OnDevicesChanged takes it only to read the output.
    /// </summary>
    private readonly object _gate = new();
    private readonly OpusDecoder _decoder = new(48000, 1);
    /// <summary>
    /// Room for six 20 ms frames at 48 kHz mono, but each decode asks for at most 960 samples (one
    /// 20 ms frame).
    /// </summary>
    private readonly short[] _pcm = new short[960 * 6];
    private BufferedWaveProvider? _buffer;
    private WasapiOut? _out;
    private string? _deviceId;          // chosen speaker; null/empty = default
    private volatile float _volume = 1f;   // speaker gain, 0..2
    private string? _outDeviceId;       // endpoint id the open output renders on
    private bool _started;
    private int _framesSinceStart;      // prefill before play
    /// <summary>
    /// Starts below any real timestamp so the first frame after construction or Dispose is always
    /// accepted.
    /// </summary>
    private long _lastTs = long.MinValue;

    /// <summary>Speaker gain applied in the decode loop: 0 .. 2.0 (1 = unity).</summary>
    public float Volume
    {
        get => _volume;
        set => _volume = value < 0 ? 0 : value > 2f ? 2f : value;
    }

    /// <summary>Endpoint id of the output device; empty uses the default endpoint.</summary>
    public string? PreferredDeviceId
    {
        get => _deviceId;
        set
        {
            if (_deviceId == value) return;
            _deviceId = value;
            Dispose();   // the next voice frame opens the new device
        }
    }

    public event Action<string>? Diagnostic;
    /// <summary>UTC ticks of the last decoded voice frame.</summary>
    public long LastFrameTicks { get; private set; }

    public void Submit(byte[] wire)
    {
        // Eight bytes of big-endian timestamp come first; a frame with no payload after them is
        // ignored.
        if (wire == null || wire.Length <= 8) return;
        long ts = BinaryPrimitives.ReadInt64BigEndian(wire.AsSpan(0, 8));
        lock (_gate)
        {
            // Equal or older timestamps are dropped before decoding, so a frame repeated during a
            // device changeover is never played twice.
            if (ts <= _lastTs) return;     // duplicate from a changeover
            _lastTs = ts;
            EnsureOutput();
            int n;
            // A frame the decoder rejects is skipped, but its timestamp has already been recorded,
            // so a retry of the same frame is dropped too.
            try { n = _decoder.Decode(wire, 8, wire.Length - 8, _pcm, 0, 960, false); }
            catch { return; }
            if (n <= 0 || _buffer == null) return;
            // Gain is applied after decoding and before buffering, so a volume change takes effect
            // on the next frame.
            EvsarixAudioDevices.Scale(_pcm, n, _volume);
            var bytes = new byte[n * 2];
            Buffer.BlockCopy(_pcm, 0, bytes, 0, bytes.Length);
            _buffer.AddSamples(bytes, 0, bytes.Length);
            LastFrameTicks = DateTime.UtcNow.Ticks;

            // Playback starts only after three frames (about 60 ms) are buffered, so the device
            // does not underrun on the first frame.
            if (!_started && ++_framesSinceStart >= 3)
            {
                try { _out?.Play(); _started = true; }
                catch { /* retried on the next frame */ }
            }
        }
    }

    private void EnsureOutput()
    {
        if (_out != null) return;
        // Holds at most 400 ms; with overflow discarding, a stalled device drops new audio instead
        // of throwing from AddSamples.
        _buffer = new BufferedWaveProvider(new WaveFormat(48000, 16, 1))
        {
            BufferDuration = TimeSpan.FromMilliseconds(400),
            DiscardOnBufferOverflow = true
        };
        EvsarixAudioDevices.EnsureWatching();
        // Unsubscribing first keeps the handler attached once, however many times the output is
        // rebuilt.
        EvsarixAudioDevices.Changed -= OnDevicesChanged;
        EvsarixAudioDevices.Changed += OnDevicesChanged;
        // 60 ms shared-mode buffer.
        try
        {
            var endpoint = EvsarixAudioDevices.Resolve(NAudio.CoreAudioApi.DataFlow.Render, PreferredDeviceId);
            _outDeviceId = endpoint.ID;
            _out = new WasapiOut(endpoint, NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 60);
        }
        catch
        {
            // A null id never equals a resolved endpoint id, so the next device change always
            // triggers a switch.
            _outDeviceId = null;   // unknown endpoint - re-check once devices change
            _out = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 60);
        }
        // Captured so the handler can tell whether it belongs to the output still in use.
        var current = _out;
        _out.PlaybackStopped += (_, e) =>
        {
            // A stop raised by an output that was already replaced or disposed is ignored.
            if (Volatile.Read(ref _out) != current) return;
            Diagnostic?.Invoke($"[voice] speaker stopped unexpectedly ({e.Exception?.Message ?? "device gone"}) - reopening");
            ThreadPool.QueueUserWorkItem(_ => Reset(current));   // no-op when already rebuilt
        };
        try { _out.Init(_buffer); }
        catch
        {
            // An output that can't start (endpoint busy or just invalidated) is dropped with its
            // buffer, so Submit skips this frame and the next one builds a fresh output.
            StopOutput(_out);
            Volatile.Write(ref _out, null);
            _buffer = null;
        }
    }

    private void OnDevicesChanged()
    {
        WasapiOut? o;
        // The output is read under the lock, but the endpoint lookup runs outside it so Submit is
        // not blocked.
        lock (_gate) o = _out;
        if (o == null) return;
        string? target;
        try { target = EvsarixAudioDevices.Resolve(NAudio.CoreAudioApi.DataFlow.Render, PreferredDeviceId).ID; }
        catch
        {
            target = null;   // resolves nothing: must differ from any open endpoint
        }
        // When the resolved endpoint is the one already open, the event concerned some other
        // device and the output is kept.
        if (target != null && target == _outDeviceId) return;   // unrelated endpoint event
        Diagnostic?.Invoke("[voice] speaker devices changed - switching");
        // Deferred off the notification thread, after the devices settle.
        ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(700); Reset(o); });
    }

    private void Reset(WasapiOut o)
    {
        lock (_gate)
        {
            // Two requests can queue for the same output, from a stop and a device change; only
            // the first rebuilds it.
            if (_out != o) return; // already replaced (PlaybackStopped + changed race)
            Volatile.Write(ref _out, null);
            _buffer = null;
            _started = false;
            _framesSinceStart = 0;
        }
        // Stopped outside the lock; the next Submit opens a fresh output through EnsureOutput.
        StopOutput(o);
    }

    private static void StopOutput(WasapiOut? o)
    {
        if (o == null) return;
        try { o.Stop(); } catch { }
        try { o.Dispose(); } catch { }
    }

    public void Dispose()
    {
        EvsarixAudioDevices.Changed -= OnDevicesChanged;
        WasapiOut? o;
        lock (_gate)
        {
            o = _out;
            Volatile.Write(ref _out, null);
            _buffer = null;
            _started = false;
            _framesSinceStart = 0;
            // Unlike Reset, the timestamp is also cleared, so frames from a new stream are not
            // dropped as stale after a device change.
            _lastTs = long.MinValue;
        }
        StopOutput(o);
    }
}

/*
 * Turns a live stream of H.264 or H.265 access units, plus optional Opus audio packets, into a
 * fragmented MP4 file. Write and WriteAudio can be called from any thread: they stamp each item
 * with the recorder's own clock and put it on one bounded queue. A single background loop reads
 * the queue. Video goes through AddAccessUnit and FlushFragment, and audio goes through AddAudio
 * (AAC re-encode or Opus passthrough) and FlushAudio. Nothing is written until a key frame arrives
 * with SPS/PPS (and VPS for HEVC) known; then WriteHeader emits ftyp and moov, and every later
 * sample is timed relative to that frame. DisposeAsync completes the queue so the loop can flush
 * the remaining samples before the file is closed.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Channels;
using Concentus.Structs;

namespace LorveLor;

/// <summary>
/// Records the receiver's live H.264/H.265 stream to a fragmented MP4 file.
/// Each access unit is muxed as it is handed over, and fragments are flushed
/// every ~1 s.
/// Codec extradata comes from the NALs in the stream itself: an IDR that carries
/// SPS/PPS/VPS starts the file directly; otherwise the last parameter sets are
/// injected before it.
/// </summary>
internal sealed partial class Mp4Recorder : IAsyncDisposable
{
    /// <summary>
    /// Video ticks per second, used both for the recorder clock and the video mdhd; 0.5 s of
    /// stopwatch time becomes 45,000 ticks.
    /// </summary>
    private const int Timescale = 90_000;
    /// <summary>
    /// A video fragment is cut once its oldest pending sample is at least this many ticks past the
    /// fragment start.
    /// </summary>
    private const long FragmentTicks = Timescale; // 1 s in 90 kHz

    private readonly FileStream _fs;
    /// <summary>
    /// Video and audio share one queue, so the writer sees them in enqueue order. With DropOldest,
    /// TryWrite never blocks a producer: once 2000 items wait, the oldest is discarded to make
    /// room.
    /// </summary>
    private readonly Channel<(byte[] Data, bool Key, long Ticks, bool Audio)> _queue =
        Channel.CreateBounded<(byte[] Data, bool Key, long Ticks, bool Audio)>(
            new BoundedChannelOptions(2000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    /// <summary>
    /// Started in the constructor, so items are accepted before any header exists.
    /// </summary>
    private readonly Task _writer;
    private readonly bool _hevc;
    /// <summary>
    /// Queried once, when the header is written, to fill tkhd and the sample entry.
    /// </summary>
    private readonly Func<(int W, int H)> _frameSize;
    private readonly Action<string> _log;

    // Audio track: decoded Opus frames re-encoded to AAC-LC for
    // playback compatibility.
    private readonly bool _withAudio;
    private const int AudioRate = 48000, AudioChannels = 2, OpusPreSkip = 312;
    // Audio fragments are written independently of video ones, each in its
    // own timescale.
    private long _audioFragBase;
    // AAC encoder when available; passthrough Opus fallback otherwise.
    private IAacEncoder? _aac;
    /// <summary>
    /// Created only when an AAC encoder exists; the passthrough path stores Opus packets without
    /// decoding them.
    /// </summary>
    private OpusDecoder? _opusDecoder;
    private readonly float _audioGain;
    /// <summary>
    /// Latest parameter sets seen, overwritten whenever a unit carries new ones; used for the codec
    /// config box and for injection before key frames that lack them.
    /// </summary>
    private byte[]? _vps, _sps, _pps;
    private bool _headerWritten;
    private uint _sequence;
    /// <summary>
    /// Stays -1 until the first usable key frame; its tick becomes zero for every video and audio
    /// timestamp.
    /// </summary>
    private long _firstTicks = -1;
    /// <summary>
    /// Relative tick where the current video fragment began; compared against FragmentTicks.
    /// </summary>
    private long _fragmentStart;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Samples of the video fragment being built, in arrival order with relative ticks.
    /// </summary>
    private readonly List<(byte[] Nal, long Ticks, bool Key)> _pending = [];
    /// <summary>
    /// One-sample lookahead: a sample's duration is the gap to the next one, so each unit waits
    /// here until its successor arrives.
    /// </summary>
    private (byte[] Nal, long Ticks, bool Key)? _held;

    public string Path { get; }
    public long BytesWritten => _fs.Length;
    public bool Started => _headerWritten;
    /// <summary>
    /// Zero until the header is written; afterwards measured from the first key frame's enqueue
    /// time.
    /// </summary>
    public TimeSpan Elapsed => _firstTicks < 0
        ? TimeSpan.Zero : TimeSpan.FromSeconds((NowTicks() - _firstTicks) / (double)Timescale);
    /// <summary>Interrupted recordings are finalised too: the writer task (below)
    /// drains the queue, flushes the last partial fragment and the file is closed
    /// once the channel completes in DisposeAsync.</summary>
    public Mp4Recorder(string path, bool hevc, Func<(int W, int H)> frameSize, Action<string> log,
                       bool withAudio = false, float audioGain = 1f)
    {
        // The full path is both exposed and used for the directory and the file.
        path = Path = System.IO.Path.GetFullPath(path);
        _hevc = hevc; _withAudio = withAudio; _audioGain = audioGain;
        _frameSize = frameSize; _log = log;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileMode.Create truncates an existing file. FileShare.Read lets other readers open it
        // while recording, and writes go through a 1 MiB buffer.
        _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
        _writer = Task.Run(WriteLoopAsync);
    }

    /// <summary>access unit fetched by the export pump (any thread)</summary>
    public void Write(byte[] annexB, bool isKey)
    {
        // Null or empty units are ignored and never reach the queue.
        if (annexB is null || annexB.Length == 0)
            return;
        // The buffer is cloned so the caller may reuse its own. The timestamp is taken here, at
        // hand-over, so time spent waiting in the queue does not shift sample timing.
        _queue.Writer.TryWrite(((byte[])annexB.Clone(), isKey, NowTicks(), false));
    }

    /// <summary>Opus packet from the guarded export pump (audio off the video
    /// call stack, the existing containment principle).</summary>
    public void WriteAudio(byte[] opus, int offset, int count)
    {
        // Audio is dropped at the door when the recorder was built without an audio track.
        if (!_withAudio || opus is null || count <= 0)
            return;
        // Only the given slice is copied; the Key flag is not read for audio items.
        _queue.Writer.TryWrite((opus.AsSpan(offset, count).ToArray(), true, NowTicks(), true));
    }

    /// <summary>
    /// Converts the stopwatch to 90 kHz ticks; all queue timestamps come from this one clock.
    /// </summary>
    private long NowTicks() => (long)(_clock.Elapsed.TotalSeconds * Timescale);

    private async Task WriteLoopAsync()
    {
        try
        {
            if (_withAudio)
            {
                // Encoder creation runs on the writer task; a null result selects the Opus
                // passthrough track for the whole file.
                _aac = AacEncoders.TryCreate(_log);
                if (_aac is not null)
                    _opusDecoder = new OpusDecoder(AudioRate, AudioChannels);
            }

            // After the first audio exception every later audio item is skipped, while video items
            // keep flowing.
            bool audioBroken = false;
            // Runs until DisposeAsync completes the channel and the remaining items are read.
            await foreach (var item in _queue.Reader.ReadAllAsync())
            {
                if (!item.Audio)
                    AddAccessUnit(item.Data, item.Key, item.Ticks);
                else if (!audioBroken)
                    try { AddAudio(item.Data, item.Ticks); }
                    catch (Exception e)
                    {
                        // audio is optional: a bad packet/encoder never takes
                        // the video recording down
                        audioBroken = true;
                        _log($"[Record] Audio stopped ({e.Message}); video continues");
                    }
            }
            // The held last unit has no successor, so it joins the pending list and FlushFragment
            // estimates its duration with lastDuration.
            if (_held is { } last)
            {
                _pending.Add(last);
                _held = null;
                FlushFragment(-1, lastDuration: true);
            }
            else FlushFragment(-1, lastDuration: true);
            // drain the encoder's tail
            try
            {
                // _aacTime is -1 until an Opus packet has been decoded, so the encoder is flushed
                // only if it was ever fed.
                if (_aac is not null && _aacTime >= 0)
                {
                    _aac.Flush(_aacOut);
                    DrainAac();
                }
            }
            catch (Exception e) { _log($"[Record] Audio flush failed: {e.Message}"); }
            // Writes the audio samples left over after the encoder tail, then the buffered bytes
            // go to disk; closing happens in DisposeAsync.
            FlushAudio();
            _fs.Flush();
        }
        catch (Exception ex) { _log($"[Record] Writer failed: {ex.Message}"); }
    }

    private void AddAccessUnit(byte[] annexB, bool key, long ticks)
    {
        var nals = SplitAnnexB(annexB);
        bool paramsInUnit = false;
        foreach (var n in nals)
        {
            // NAL types 7/8 are H.264 SPS/PPS; 32/33/34 are HEVC VPS/SPS/PPS. The sets are
            // remembered even from units dropped below, so a key frame that follows them can start
            // the file.
            var type = NalType(n);
            if (_hevc && type == 32) { _vps = n; paramsInUnit = true; }
            if (_hevc ? type == 33 : type == 7) { _sps = n; paramsInUnit = true; }
            if (_hevc ? type == 34 : type == 8) { _pps = n; paramsInUnit = true; }
        }

        if (!_headerWritten)
        {
            // Until the header exists, every unit is discarded unless it is a key frame and all
            // required parameter sets are known.
            if (!key || _sps is null || _pps is null || _hevc && _vps is null)
                return; // wait for a keyframe that carries (or follows) the parameter sets
            WriteHeader();
            // The first written frame defines time zero and the first fragment's start.
            _firstTicks = ticks;
            _fragmentStart = 0;
            _log($"[Record] Started at a key frame ({(_hevc ? "HEVC" : "H.264")})");
        }

        using var ms = new MemoryStream(annexB.Length + 64);
        // The stored sets are prepended to key frames that lack them, so each key frame in the
        // file carries its own SPS/PPS (and VPS); the avc3/hev1 sample entries allow such in-band
        // sets.
        if (key && !paramsInUnit)
        {
            if (_hevc && _vps is not null) WriteNal(ms, _vps);
            WriteNal(ms, _sps!);
            WriteNal(ms, _pps!);
        }

        foreach (var n in nals)
        {
            var type = NalType(n);
            // Access unit delimiters (type 9 in H.264, 35 in HEVC) are left out of the sample.
            if (_hevc ? type == 35 : type == 9)
                continue; // AUD
            WriteNal(ms, n);
        }

        // Sample data is in length-prefixed form, and its tick is relative to the first key frame.
        var current = (ms.ToArray(), ticks - _firstTicks, key);
        if (_held is { } prev)
        {
            _pending.Add(prev);
            // Checked only when a new unit arrives, so the fragment is closed with the next
            // sample's tick known and the last duration is exact. The cut is time-based and does
            // not wait for a key frame.
            if (prev.Ticks - _fragmentStart >= FragmentTicks)
                FlushFragment(current.Item2);
        }
        _held = current;
    }

    // ---------------- audio track ----------------

    /// <param name="opus">one received packet, frame(s) inside</param>
    private void AddAudio(byte[] opus, long ticks)
    {
        // Packets from before the header or stamped before the first video frame are dropped, so
        // audio never starts ahead of video.
        if (!_headerWritten || ticks < _firstTicks)
            return; // track not up yet / precedes video: never re-anchor the track
        if (_aac is not null)
        {
            AddAudioAac(opus, ticks);
            return;
        }
        // Passthrough fallback (no AAC encoder):
        // Opus stored as-is in a dOps track.
        uint duration = OpusDuration(opus);
        // A packet whose duration can't be read is skipped without touching the timeline.
        if (duration == 0) // didn't parse (invalid frame/code 3)
            return;
        // index deltas (not absolute ticks) so a sub-gap jitter resets
        // neither timeline; >100 ms idle gap starts a fresh track segment
        // rather than padding an hour of silence
        long at = (ticks - _firstTicks) * AudioRate / Timescale;
        // The first packet, or one arriving more than 4800 samples (100 ms) past the expected
        // position, re-anchors the track at its arrival time. Otherwise packets are laid back to
        // back by their own durations, so arrival jitter is ignored.
        if (_audioNext < 0 || at - _audioNext > 4800)
        {
            FlushAudio();
            _audioNext = at;
        }
        // A new fragment's decode time is the position of its first sample.
        if (_audioPending.Count == 0)
            _audioFragBase = _audioNext; // fragment start == last flush == _audioNext
        _audioPending.Add((opus, duration));
        _audioNext += duration;
        // Audio fragments close once they span at least 48,000 samples (1 s).
        if (_audioNext - _audioFragBase >= AudioRate)
            FlushAudio();
    }

    private readonly List<(byte[] Data, uint Dur)> _audioPending = [];
    private long _audioNext = -1;
    /// <summary>
    /// Room for 5760 samples per channel, i.e. 120 ms at 48 kHz, interleaved stereo; n below counts
    /// samples per channel.
    /// </summary>
    private readonly short[] _pcm = new short[5760 * AudioChannels];
    private readonly List<byte[]> _aacOut = [];
    /// <summary>
    /// Sample position of the next AAC frame taken from the encoder; -1 until the first decoded
    /// packet.
    /// </summary>
    private long _aacTime = -1;

    private void AddAudioAac(byte[] opus, long ticks)
    {
        // decode up to 120 ms per packet
        int n;
        // A packet that fails to decode is skipped without moving any counter.
        try { n = _opusDecoder!.Decode(opus, 0, opus.Length, _pcm, 0, 5760, false); }
        catch { return; }
        if (n <= 0)
            return;
        long at = (ticks - _firstTicks) * AudioRate / Timescale;
        // The first decoded packet anchors both the expected input position and the output
        // timeline.
        if (_audioNext < 0)
            _audioNext = _aacTime = at;
        long gap = at - _audioNext;
        // Example: expected 96,000, arrival 105,600 gives a gap of 9,600 (200 ms). 9,600 silent
        // samples are pushed and _audioNext moves to 105,600 before this packet's samples.
        if (gap > 4800) // > 100 ms: silence-fill up to a cap, then a fresh
        {               // track segment (short honest hole; keeps A/V synced)
            const long MaxFill = 960 * 3000; // 60 s
            // Gaps up to 2,880,000 samples are filled with encoded silence; longer ones flush what
            // exists and restart the output timeline at the arrival position.
            if (gap <= MaxFill)
                _aac!.PushSilence((int)gap, _aacOut);
            else
            {
                DrainAac();
                FlushAudio();
                _aacTime = at;
            }
            _audioNext += Math.Min(gap, at - _audioNext);
        }
        // The gain is handed to the encoder together with the decoded PCM.
        _aac!.Push(_pcm, n, _audioGain, _aacOut);
        _audioNext += n;
        DrainAac();
    }

    private void DrainAac()
    {
        // Each encoder output frame becomes one sample of FrameSamples duration, and _aacTime
        // advances by the same amount.
        foreach (var f in _aacOut)
        {
            if (_audioPending.Count == 0)
                _audioFragBase = _aacTime;
            _audioPending.Add((f, (uint)_aac!.FrameSamples));
            _aacTime += _aac.FrameSamples;
            if (_aacTime - _audioFragBase >= AudioRate)
                FlushAudio();
        }
        // Cleared after draining, since the encoder appends to this shared list on every push.
        _aacOut.Clear();
    }

    private void FlushAudio()
    {
        if (_audioPending.Count == 0)
            return;
        // Audio goes to track 2 with a decode time in 48 kHz units. Every audio sample gets flags
        // 0x02000000, meaning it depends on no other sample.
        WriteFragment(2, _audioFragBase,
                      _audioPending.ConvertAll(s => (s.Data, s.Dur, 0x02000000u)));
        _audioPending.Clear();
    }

    /// <summary>Opus packet duration in 48 kHz samples (0 if not parseable)</summary>
    private static uint OpusDuration(byte[] p)
    {
        if (p.Length < 1)
            return 0;
        // The TOC byte's top five bits pick the configuration and its low two bits the frame-count
        // code (RFC 6716).
        int config = p[0] >> 3, c = p[0] & 3;
        // Per-frame samples at 48 kHz: configs below 12 use 10/20/40/60 ms, 12–15 use 10/20 ms,
        // and the rest 2.5/5/10/20 ms. Example: 0xFC gives config 31 and code 0, so 960 samples.
        int frame = config < 12 ? new[] { 480, 960, 1920, 2880 }[config & 3]
                  : config < 16 ? new[] { 480, 960 }[config & 1]
                  : new[] { 120, 240, 480, 960 }[config & 3];
        // Code 0 means one frame and codes 1–2 mean two; code 3 reads the count from the second
        // byte's low six bits, or yields 0 if that byte is missing.
        int frames = c == 0 ? 1 : c < 3 ? 2 : p.Length > 1 ? p[1] & 0x3F : 0;
        return (uint)(frame * frames);
    }

    private static void WriteNal(MemoryStream ms, byte[] nal)
    {
        Span<byte> len = stackalloc byte[4];
        // A four-byte big-endian length replaces the start code, matching the length size declared
        // in avcC and hvcC.
        BinaryPrimitives.WriteUInt32BigEndian(len, (uint)nal.Length);
        ms.Write(len);
        ms.Write(nal);
    }

    private int NalType(byte[] nal) => nal.Length == 0 ? -1
        : _hevc ? nal[0] >> 1 & 0x3F : nal[0] & 0x1F;

    private static List<byte[]> SplitAnnexB(byte[] b)
    {
        var result = new List<byte[]>();
        int start = 0, cur = -1;
        // Scans for 00 00 01; a four-byte start code's extra leading zero ends up as a trailing
        // zero of the previous NAL and is trimmed off there.
        while (start + 2 < b.Length)
        {
            if (b[start] == 0 && b[start + 1] == 0 && b[start + 2] == 1)
            {
                if (cur >= 0) Trim(result, b, cur, start);
                start += 3;
                cur = start; // NAL data begins after the 3-byte (or 4-byte) start code
            }
            else start++;
        }
        if (cur >= 0) Trim(result, b, cur, b.Length);
        else if (b.Length > 0) result.Add(b);
        return result;

        // drop trailing zero padding (four-byte start codes).
        static void Trim(List<byte[]> l, byte[] src, int s, int e)
        {
            // Trailing zero bytes are stripped, and a NAL that trims down to nothing is dropped.
            while (e > s && src[e - 1] == 0)
                e--;
            if (e > s) l.Add(src[s..e]);
        }
    }

    // ---------------- writer ----------------

    private void WriteHeader()
    {
        var (w, h) = _frameSize();
        // An unknown frame size falls back to 1920x1080 in both tkhd and the sample entry.
        if (w <= 0 || h <= 0)
            (w, h) = (1920, 1080);

        var ftyp = Box("ftyp", B =>
        {
            // Major brand isom, minor version 0x200, then the compatible brands.
            B.Ascii("isom"); B.U32(0x200);
            B.Ascii("isom"); B.Ascii("iso6"); B.Ascii("mp41");
            B.Ascii(_hevc ? "hev1" : "avc1");
        });

        var moov = Box("moov", B =>
        {
            B.Raw(FullBox("mvhd", 0, 0, M =>
            {
                // Movie duration stays zero because all samples live in fragments.
                M.U32(0); M.U32(0); M.U32(1000); M.U32(0); // creation/modification, timescale, duration
                M.U32(0x00010000); M.U16(0x0100); M.Zero(10); // rate, volume, reserved
                Matrix(M);
                M.Zero(24); // pre_defined
                // The next free track ID is 3 when the audio track (ID 2) exists.
                M.U32(_withAudio ? 3u : 2u); // next_track_ID
            }));
            B.Raw(Box("trak", T =>
            {
                // Flags 3 mark the track as enabled and in the movie.
                T.Raw(FullBox("tkhd", 0, 3, K =>
                {
                    K.U32(0); K.U32(0); K.U32(1); K.U32(0); K.U32(0); // times, id, resv, dur
                    K.Zero(8); K.U16(0); K.U16(0); K.U16(0); K.U16(0); // layer, alt, vol, resv
                    Matrix(K);
                    // tkhd width and height are 16.16 fixed point, hence the shift.
                    K.U32((uint)w << 16); K.U32((uint)h << 16); // 16.16 fixed
                }));
                T.Raw(Box("mdia", D =>
                {
                    D.Raw(FullBox("mdhd", 0, 0, H =>
                    {
                        H.U32(0); H.U32(0); H.U32((uint)Timescale); H.U32(0);
                        H.U16(0x55C4); H.U16(0); // 'und'
                    }));
                    D.Raw(FullBox("hdlr", 0, 0, H =>
                    {
                        H.U32(0); H.Ascii("vide"); H.Zero(12); H.Ascii("EvsarixIt Video"); H.U8(0);
                    }));
                    D.Raw(Box("minf", N =>
                    {
                        // vmhd requires flags 1.
                        N.Raw(FullBox("vmhd", 0, 1, V => V.Zero(8)));
                        N.Raw(Box("dinf", I => I.Raw(FullBox("dref", 0, 0, R =>
                            { R.U32(1); R.Raw(FullBox("url ", 0, 1, _ => { })); }))));
                        N.Raw(Box("stbl", S =>
                        {
                            S.Raw(FullBox("stsd", 0, 0, E => { E.U32(1); E.Raw(SampleEntry(w, h)); }));
                            // The sample tables are empty because samples are described per
                            // fragment.
                            S.Raw(FullBox("stts", 0, 0, E => E.U32(0)));
                            S.Raw(FullBox("stsc", 0, 0, E => E.U32(0)));
                            S.Raw(FullBox("stsz", 0, 0, E => { E.U32(0); E.U32(0); }));
                            S.Raw(FullBox("stco", 0, 0, E => E.U32(0)));
                        }));
                    }));
                }));
            }));
            // optional audio trak (track 2): AAC-LC, or Opus with a dOps config
            if (_withAudio)
                B.Raw(AudioTrack(_aac?.AudioSpecificConfig, _aac?.Bitrate ?? 0));
            B.Raw(Box("mvex", X =>
            {
                X.Raw(FullBox("trex", 0, 0, R =>
                {
                    // The trex for track 1 uses sample description 1 with zero default duration,
                    // size and flags.
                    R.U32(1); R.U32(1); R.U32(0); R.U32(0); R.U32(0);
                }));
                if (_withAudio)
                    X.Raw(FullBox("trex", 0, 0, R =>
                    {
                        R.U32(2); R.U32(1); R.U32(0); R.U32(0); R.U32(0);
                    }));
            }));
        });

        // ftyp has to come first and moov before any fragment, so _headerWritten is set only after
        // both are written.
        _fs.Write(ftyp);
        _fs.Write(moov);
        _headerWritten = true;
    }

    private static byte[] AudioTrack(byte[]? aacConfig = null, int aacBitrate = 0) => Box("trak", T =>
    {
        T.Raw(FullBox("tkhd", 0, 3, K =>
        {
            // Audio is track 2; alternate group 1 and volume 0x0100 (1.0) are set below.
            K.U32(0); K.U32(0); K.U32(2); K.U32(0); K.U32(0);
            K.Zero(8); K.U16(0); K.U16(1); K.U16(0x0100); K.U16(0);
            Matrix(K);
            K.U32(0); K.U32(0); // width/height: unused for sound
        }));
        T.Raw(Box("mdia", D =>
        {
            D.Raw(FullBox("mdhd", 0, 0, H =>
            {
                H.U32(0); H.U32(0); H.U32((uint)AudioRate); H.U32(0);
                H.U16(0x55C4); H.U16(0);
            }));
            D.Raw(FullBox("hdlr", 0, 0, H =>
            {
                H.U32(0); H.Ascii("soun"); H.Zero(12); H.Ascii("EvsarixIt Audio"); H.U8(0);
            }));
            D.Raw(Box("minf", N =>
            {
                N.Raw(FullBox("smhd", 0, 0, V => { V.U16(0); V.U16(0); }));
                N.Raw(Box("dinf", I => I.Raw(FullBox("dref", 0, 0, R =>
                    { R.U32(1); R.Raw(FullBox("url ", 0, 1, _ => { })); }))));
                N.Raw(Box("stbl", S =>
                {
                    S.Raw(FullBox("stsd", 0, 0, E => { E.U32(1); E.Raw(Box(aacConfig is not null ? "mp4a" : "Opus", A =>
                    {
                        // Sound sample entry: data reference index 1, channel count, 16-bit sample
                        // size, and the sample rate in 16.16.
                        A.Zero(6); A.U16(1); A.Zero(8); A.U16((ushort)AudioChannels);
                        A.U16(16); A.U16(0); A.U16(0); A.U32((uint)AudioRate << 16);
                        if (aacConfig is not null)
                            A.Raw(Esds(aacConfig, aacBitrate));
                        else
                            A.Raw(Box("dOps", O =>
                            {
                                // dOps: version 0, channel count, pre-skip, input rate, zero
                                // output gain, and channel mapping family 0.
                                O.U8(0); O.U8(AudioChannels); O.U16(OpusPreSkip);
                                O.U32((uint)AudioRate); O.U16(0); O.U8(0);
                            }));
                    })); }));
                    S.Raw(FullBox("stts", 0, 0, E => E.U32(0)));
                    S.Raw(FullBox("stsc", 0, 0, E => E.U32(0)));
                    S.Raw(FullBox("stsz", 0, 0, E => { E.U32(0); E.U32(0); }));
                    S.Raw(FullBox("stco", 0, 0, E => E.U32(0)));
                }));
            }));
        }));
    });

    private static byte[] Esds(byte[] asc, int bitrate) => FullBox("esds", 0, 0, E =>
    {
        var dsi = new BoxBuilder();
        // Descriptor lengths are single bytes, so each payload must stay below 128 bytes.
        dsi.U8(5); dsi.U8((byte)asc.Length); dsi.Raw(asc); // DecSpecificInfo: AudioSpecificConfig
        var decCfg = dsi.ToArray();
        var dc = new BoxBuilder();
        // The 13 fixed bytes are object type, stream type, buffer size (3), max bitrate and
        // average bitrate.
        dc.U8(4); dc.U8((byte)(13 + decCfg.Length)); // DecoderConfigDescriptor
        // 0x15 is stream type 5 (audio) shifted left by two, with the reserved bit set.
        dc.U8(64); dc.U8(0x15); dc.U8(0); dc.U16(0); // OTI 0x40 AAC, stream, buf size
        dc.U32((uint)bitrate); dc.U32((uint)bitrate);
        dc.Raw(decCfg);
        var decCfgFull = dc.ToArray();
        // ES_Descriptor length = ES_ID and flags (3) + decoder config + SLConfigDescriptor (3).
        E.U8(3); E.U8((byte)(3 + decCfgFull.Length + 3)); // ES_Descriptor
        E.U16(2); E.U8(0); E.Raw(decCfgFull);
        E.U8(6); E.U8(1); E.U8(2);                         // SLConfigDescriptor
    });

    /// <summary>
    /// avc3/hev1 allow parameter sets inside samples, which the key-frame injection relies on.
    /// </summary>
    private byte[] SampleEntry(int w, int h) => Box(_hevc ? "hev1" : "avc3", E =>
    {
        E.Zero(6); E.U16(1); // reserved + data_reference_index
        E.Zero(16);
        E.U16((ushort)w); E.U16((ushort)h);
        E.U32(0x00480000); E.U32(0x00480000); // 72 dpi
        // Frame count 1, an empty 32-byte compressor name, depth 24, and pre_defined -1 follow.
        E.U32(0); E.U16(1); E.Zero(32);
        E.U16(24); E.U16(0xFFFF);
        E.Raw(_hevc ? Box("hvcC", C => C.Raw(HvcC())) : Box("avcC", C => C.Raw(AvcC())));
    });

    private byte[] AvcC()
    {
        byte[] sps = _sps!, pps = _pps!;
        var b = new BoxBuilder();
        // Profile, compatibility and level are copied from the three SPS bytes after the NAL
        // header, with fixed defaults if the SPS is shorter.
        b.U8(1); b.U8(sps.Length > 1 ? sps[1] : (byte)0x64);
        b.U8(sps.Length > 2 ? sps[2] : (byte)0x00); b.U8(sps.Length > 3 ? sps[3] : (byte)0x28);
        // 0xFF declares four-byte NAL lengths and 0xE1 declares exactly one SPS.
        b.U8(0xFF); b.U8(0xE1);
        b.U16((ushort)sps.Length); b.Raw(sps);
        b.U8(1); b.U16((ushort)pps.Length); b.Raw(pps);
        return b.ToArray();
    }

    private byte[] HvcC()
    {
        var b = new BoxBuilder();
        var rbsp = Unescape(_sps!);
        // After the two-byte NAL header and one byte of SPS ids and flags, the next 12 RBSP bytes
        // are the general profile-tier-level copied into hvcC; a short SPS yields zeros.
        var ptl = rbsp.Length >= 15 ? rbsp[3..15] : new byte[12];
        b.U8(1);
        b.Raw(ptl[0..1]);  // general_profile_space/tier, profile_idc
        b.Raw(ptl[1..5]);  // profile_compatibility_flags
        b.Raw(ptl[5..11]); // constraint_indicator_flags
        b.Raw(ptl[11..12]); // level_idc
        b.U16(0xF000);
        // Parallelism type 0, chroma format 1, and 8-bit luma and chroma depth, each with its
        // reserved bits set.
        b.U8(0xFC); b.U8(0xFD); b.U8(0xF8); b.U8(0xF8);
        b.U16(0);
        // Constant frame rate 0, one temporal layer, temporal ID nested, and four-byte NAL
        // lengths.
        b.U8(0x0F);
        b.U8(3);
        // Exactly three arrays, one NAL each, in VPS, SPS, PPS order.
        foreach (var (type, data) in new[] { (32, _vps!), (33, _sps!), (34, _pps!) })
        {
            b.U8((byte)type); b.U16(1);
            b.U16((ushort)data.Length); b.Raw(data);
        }
        return b.ToArray();
    }

    /// <summary>RBSP (emulation prevention bytes removed) — just for hvcC's copy of profile-tier-level.</summary>
    private static byte[] Unescape(byte[] nal)
    {
        var r = new List<byte>(nal.Length);
        int run = 0;
        foreach (var x in nal)
        {
            // Drops a 0x03 that follows two zeros; 00 00 03 01 becomes 00 00 01.
            if (run >= 2 && x == 0x03) { run = 0; continue; }
            r.Add(x);
            run = x == 0 ? run + 1 : 0;
        }
        return r.ToArray();
    }

    private void FlushFragment(long nextTicks = -1, bool lastDuration = false)
    {
        if (_pending.Count == 0 || !_headerWritten)
            return;
        var dur = new uint[_pending.Count];
        for (int i = 0; i < _pending.Count; i++)
        {
            // Each duration is the gap to the next pending sample; the last one uses nextTicks,
            // and a non-increasing gap yields 0.
            long next = i + 1 < _pending.Count ? _pending[i + 1].Ticks : nextTicks;
            dur[i] = next > _pending[i].Ticks ? (uint)(next - _pending[i].Ticks) : 0;
        }
        if (lastDuration || dur[^1] == 0)
        {
            long span = _pending[^1].Ticks - _pending[0].Ticks;
            // Otherwise the last duration is the average spacing, or 3000 ticks for a lone sample.
            // Example: ticks 0, 3000 and 6000 with no next tick give 6000 / 2 = 3000.
            dur[^1] = _pending.Count > 1 ? (uint)Math.Max(1, span / (_pending.Count - 1)) : 3000;
        }

        var samples = new List<(byte[] Data, uint Dur, uint Flags)>(_pending.Count);
        for (int i = 0; i < _pending.Count; i++)
            samples.Add((_pending[i].Nal, dur[i],
                         _pending[i].Key ? 0x02000000u : 0x01010000u));
        WriteFragment(1, _pending[0].Ticks, samples);
        // The next fragment starts at the known next tick, or else where the last sample ends.
        _fragmentStart = nextTicks >= 0 ? nextTicks : _pending[^1].Ticks + dur[^1];
        _pending.Clear();
    }

    private static void Matrix(BoxBuilder b)
    {
        // Identity matrix: 16.16 entries, with the last column in 2.30.
        b.U32(0x00010000); b.U32(0); b.U32(0);
        b.U32(0); b.U32(0x00010000); b.U32(0);
        b.U32(0); b.U32(0); b.U32(0x40000000);
    }

    private static byte[] Box(string type, Action<BoxBuilder> body)
    {
        var b = new BoxBuilder();
        body(b);
        var data = b.ToArray();
        var h = new BoxBuilder();
        // The box size counts the eight-byte size and type header plus the payload.
        h.U32((uint)(data.Length + 8));
        h.Ascii(type);
        h.Raw(data);
        return h.ToArray();
    }

    private static byte[] FullBox(string type, byte version, uint flags, Action<BoxBuilder> body) =>
        Box(type, b => { b.U32((uint)version << 24 | flags & 0xFFFFFFu); body(b); });

    public async ValueTask DisposeAsync()
    {
        // Completing the channel ends the read loop after the queued items, which lets the writer
        // flush the last fragments.
        _queue.Writer.TryComplete();
        // Waits at most 10 s; the file is closed afterwards whether or not the writer has
        // finished, and every error is swallowed.
        try { await _writer.WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
        try { await _fs.DisposeAsync(); } catch { }
        // The encoder is disposed only after the writer's last flush had the chance to use it.
        try { _aac?.Dispose(); } catch { }
    }

    /// <summary>big-endian box payload writer</summary>
    private sealed class BoxBuilder
    {
        /// <summary>
        /// Every value is appended big-endian, as MP4 boxes require; ToArray returns the bytes
        /// written so far.
        /// </summary>
        private readonly MemoryStream _ms = new();

        public void U8(byte v) => _ms.WriteByte(v);

        public void U16(ushort v)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(b, v);
            _ms.Write(b);
        }

        public void U32(uint v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, v);
            _ms.Write(b);
        }

        public void U64(ulong v)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(b, v);
            _ms.Write(b);
        }

        public void Ascii(string s) => _ms.Write(Encoding.ASCII.GetBytes(s));

        public void Zero(int n)
        {
            for (int i = 0; i < n; i++)
                _ms.WriteByte(0);
        }

        public void Raw(byte[] b) => _ms.Write(b, 0, b.Length);

        public byte[] ToArray() => _ms.ToArray();
    }
}

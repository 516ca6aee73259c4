using System;
using System.Runtime.InteropServices;

namespace LorveLor;

/// <summary>
/// The "video-qoi" data channel: each message is one whole frame as a QOI image (header
/// included). Frames are decoded to BGRA and handed on as a pointer that is valid only during
/// the callback, so the receiver copies what it keeps.
/// </summary>
internal sealed class QoiStreamHandler
{
    private readonly Action<IntPtr, int, int> _onFrame;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private byte[] _bgra = [];
    private long _frames;
    private long _failures;

    public QoiStreamHandler(Action<IntPtr, int, int> onFrame, Action<string> log)
    {
        _onFrame = onFrame ?? throw new ArgumentNullException(nameof(onFrame));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void ProcessQoiFrame(byte[] data)
    {
        if (QoiCodec.ReadHeader(data) is not { } size)
        {
            LogFailure($"frame of {data.Length}B has no QOI header");
            return;
        }
        var (w, h) = size;
        // Messages may arrive on several threads; one buffer serves them in turn.
        lock (_gate)
        {
            try
            {
                int need = w * h * 4;
                if (_bgra.Length < need) _bgra = new byte[need];
                QoiCodec.Decode(data, w, h, _bgra);
            }
            catch (Exception ex)
            {
                LogFailure($"decode of {w}x{h} failed: {ex.Message}");
                return;
            }
            long n = ++_frames;
            if (n == 1 || n % 300 == 0)
                _log($"[QOI] frame #{n} {w}x{h} ({data.Length}B)");
            var pin = GCHandle.Alloc(_bgra, GCHandleType.Pinned);
            try { _onFrame(pin.AddrOfPinnedObject(), w, h); }
            finally { pin.Free(); }
        }
    }

    private void LogFailure(string message)
    {
        // The first few failures and then every hundredth, so a broken stream can't flood the log.
        long n = System.Threading.Interlocked.Increment(ref _failures);
        if (n <= 5 || n % 100 == 0)
            _log($"[QOI] {message} (failures={n})");
    }
}

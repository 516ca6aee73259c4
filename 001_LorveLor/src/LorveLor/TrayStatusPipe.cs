using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorveLor;

/// <summary>
/// Tells the EvsarixIt tray that launched this viewer (--traykey) how the connection is doing,
/// one JSON line a report over the named pipe "EvsarixTray.{key}". The tray may be absent or
/// gone: a report that can't be delivered is dropped and the next one tries again.
/// </summary>
internal static class TrayStatusPipe
{
    private static readonly object Gate = new();
    private static string? _pipeName;
    private static string? _pcName;
    // Only the latest status matters to the tray, so a report replaces one not yet sent.
    private static string? _pending;
    private static bool _sending;
    private static NamedPipeClientStream? _pipe;

    public static void Start(string? key, string? pcName)
    {
        // Without a key no tray launched us, and reports go nowhere.
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (Gate)
        {
            _pipeName = "EvsarixTray." + key;
            _pcName = pcName;
        }
        Kick();
    }

    public static void Report(string status)
    {
        lock (Gate) _pending = status;
        Kick();
    }

    private static void Kick()
    {
        lock (Gate)
        {
            if (_pipeName == null || _pending == null || _sending) return;
            _sending = true;
        }
        // Connecting can wait; the UI thread that reports must not.
        _ = Task.Run(SendPending);
    }

    private static void SendPending()
    {
        while (true)
        {
            string status, name;
            string? pc;
            lock (Gate)
            {
                if (_pending == null)
                {
                    _sending = false;
                    return;
                }
                status = _pending;
                _pending = null;
                name = _pipeName!;
                pc = _pcName;
            }
            try
            {
                if (_pipe == null)
                {
                    var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
                    try { pipe.Connect(500); }
                    catch { pipe.Dispose(); throw; }
                    _pipe = pipe;
                }
                var line = JsonSerializer.Serialize(new { pc, status }) + "\n";
                _pipe.Write(Encoding.UTF8.GetBytes(line));
                _pipe.Flush();
            }
            catch (Exception ex)
            {
                FileLog.Info($"[Tray] status '{status}' not delivered: {ex.Message}");
                try { _pipe?.Dispose(); } catch { }
                _pipe = null;
            }
        }
    }
}

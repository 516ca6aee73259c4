using System;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;

namespace LorveLor;

/// <summary>
/// The host's "debug-control" data channel: the host's debug console asks the viewer for its
/// state and is told when the input channel opens or closes. Messages are JSON with key "t":
/// {"t":"status"} asks, {"t":"status","input":bool} answers.
/// </summary>
internal static class DebugConsoleController
{
    private static readonly object Gate = new();
    private static RTCDataChannel? _channel;
    private static bool _inputOpen;

    public static void AttachToDataChannel(RTCDataChannel dc)
    {
        lock (Gate) _channel = dc;
        dc.onopen += () => SendStatus(dc);
        dc.onclose += () =>
        {
            // A newer channel may already have replaced this one.
            lock (Gate) if (ReferenceEquals(_channel, dc)) _channel = null;
        };
        dc.onmessage += (_, _, data) => OnMessage(dc, data);
        if (dc.readyState == RTCDataChannelState.open) SendStatus(dc);
        FileLog.Info($"[DebugConsole] attached (state={dc.readyState})");
    }

    public static void SetInputDataChannelOpen(bool open)
    {
        RTCDataChannel? dc;
        lock (Gate)
        {
            if (_inputOpen == open) return;
            _inputOpen = open;
            dc = _channel;
        }
        if (dc != null) SendStatus(dc);
    }

    private static void OnMessage(RTCDataChannel dc, byte[]? data)
    {
        if (data == null || data.Length == 0) return;
        string? t;
        try
        {
            using var doc = JsonDocument.Parse(data);
            t = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("t", out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (JsonException)
        {
            t = null;
        }
        if (t == "status") SendStatus(dc);
        else FileLog.Info($"[DebugConsole] unknown request: {Encoding.UTF8.GetString(data)}");
    }

    private static void SendStatus(RTCDataChannel dc)
    {
        if (dc.readyState != RTCDataChannelState.open) return;
        bool input;
        lock (Gate) input = _inputOpen;
        try { dc.send(JsonSerializer.Serialize(new { t = "status", input })); }
        catch (Exception ex) { FileLog.Info("[DebugConsole] send failed: " + ex.Message); }
    }
}

/*
 * Defines a small JSON wire format for chat, typing, voice-state, call and session-end datagrams,
 * and a session object that sends them through a caller-supplied transport delegate and routes
 * incoming ones. Every datagram is a JSON object whose "t" field picks its kind. Receive tries the
 * decoders in a fixed order: draw ops, then session end, then call, then the chat decoder, which
 * also reports typing and voice state. Chat messages from either side pass through Add, which uses
 * one lock to drop repeated ids and keep history at 500 entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Evsarix.Draw;

namespace Evsarix.Chat;

public sealed class ChatMessage
{
    /// <summary>
    /// A 32-character hex GUID by default. Add compares this value to filter duplicates, so a
    /// message that arrives twice with the same id is stored once.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Unix time in milliseconds, UTC. LocalTime turns it into a local DateTime and throws when the
    /// value is outside the range DateTimeOffset can hold.
    /// </summary>
    public long Ts { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public bool Mine { get; set; }
    public DateTime LocalTime => DateTimeOffset.FromUnixTimeMilliseconds(Ts).LocalDateTime;
}

public static class EvsarixChatProtocol
{
    public const string ChannelLabel = "chat";
    public const int MaxTextLength = 4000;
    public const int MaxNameLength = 60;

    public static byte[] Encode(ChatMessage m)
    {
        // Long text is cut here rather than refused, so anything Encode produces passes the length
        // check in Decode.
        var text = m.Text.Length > MaxTextLength ? m.Text[..MaxTextLength] : m.Text;
        var name = m.Name.Length > MaxNameLength ? m.Name[..MaxNameLength] : m.Name;
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["t"] = "msg", ["id"] = m.Id, ["text"] = text, ["name"] = name, ["ts"] = m.Ts
        });
    }

    /// <summary>
    /// The payloads never change, so they are written as fixed UTF-8 literals with no serializer.
    /// </summary>
    public static byte[] EncodeTyping() => Encoding.UTF8.GetBytes("{\"t\":\"typing\"}");
    public static byte[] EncodeVoiceState(bool on) => Encoding.UTF8.GetBytes(on ? "{\"t\":\"voice\",\"on\":true}" : "{\"t\":\"voice\",\"on\":false}");

    /// <summary>
    /// op and id are not checked on the way out, but DecodeCall rejects a datagram in which either
    /// one is empty.
    /// </summary>
    public static byte[] EncodeCall(string op, string id, string name) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["t"] = "call", ["op"] = op, ["id"] = id, ["name"] = name.Length > MaxNameLength ? name[..MaxNameLength] : name
        });

    public static byte[] EncodeSessionEnd(string reason) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["t"] = "session", ["op"] = "end", ["reason"] = reason.Length > 200 ? reason[..200] : reason
        });

    /// <summary>
    /// The results mean different things: null means this is not a session-end datagram, and an
    /// empty string means a session end with no reason. Input over 4096 bytes is refused before
    /// parsing.
    /// </summary>
    public static string? DecodeSessionEnd(byte[]? data)
    {
        if (data is null || data.Length == 0 || data.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var r = doc.RootElement;
            // Str returns null for a missing field and for a field that is not a string, so
            // {"t":1} fails this test.
            if (r.ValueKind != JsonValueKind.Object || Str(r, "t") != "session" || Str(r, "op") != "end") return null;
            return Str(r, "reason") ?? "";
        }
        catch { return null; }
    }

    /// <summary>Decodes call-request and cancel messages: (op, id, initiatorName).</summary>
    public static (string Op, string Id, string Name)? DecodeCall(byte[]? data)
    {
        if (data is null || data.Length == 0 || data.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || Str(r, "t") != "call") return null;
            var op = Str(r, "op");
            var id = Str(r, "id");
            if (string.IsNullOrEmpty(op) || string.IsNullOrEmpty(id)) return null;
            return (op, id, Str(r, "name") ?? "");
        }
        catch { return null; }
    }

    /// <summary>
    /// The voice state is thrown away here, so a voice datagram looks the same as an invalid one:
    /// null, with typing false.
    /// </summary>
    public static ChatMessage? Decode(byte[]? data, out bool typing) => Decode(data, out typing, out _);

    /// <summary>Decodes a chat datagram; null when typing/voice state/bogus.</summary>
    public static ChatMessage? Decode(byte[]? data, out bool typing, out bool? voiceOn)
    {
        typing = false;
        voiceOn = null;
        // Empty input and input over 64 KiB are refused before any JSON parsing.
        if (data is null || data.Length == 0 || data.Length > 65536) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out var tProp)) return null;
            var type = tProp.GetString();
            if (type == "typing")
            {
                typing = true;
                return null;
            }
            if (type == "voice")
            {
                // Only a JSON true counts as on. A missing or non-boolean "on" gives false, which
                // is still a voice-state result and not null.
                voiceOn = root.TryGetProperty("on", out var v) && v.ValueKind == JsonValueKind.True;
                return null;
            }
            if (type != "msg") return null;
            var text = Str(root, "text");
            // Text over the limit is rejected here, while an over-long name is only truncated on
            // the next lines.
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength) return null;
            var name = Str(root, "name") ?? "";
            if (name.Length > MaxNameLength) name = name[..MaxNameLength];
            return new ChatMessage
            {
                Id = Str(root, "id") ?? Guid.NewGuid().ToString("N"),
                Text = text,
                Name = name,
                // A time that no date can hold (LocalTime would throw) counts as missing.
                Ts = root.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var t)
                     && t >= DateTimeOffset.MinValue.ToUnixTimeMilliseconds() && t <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                    ? t : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Mine = false
            };
        }
        catch { return null; }
    }

    private static string? Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>
/// The conversation state: history plus a send function provided by the
/// transport. Messages are deduplicated by id, so one that arrives twice is
/// shown once.
/// </summary>
public sealed class ChatSession
{
    /// <summary>
    /// One lock protects both _history and _seen, so the duplicate test and the append happen as
    /// one step.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// Ids are never removed from this set, so a message that has been evicted from history still
    /// counts as seen.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    /// <summary>Raw send over the control channel; false when the link is down.</summary>
    public Func<byte[], bool>? Transport { get; set; }

    public event Action<ChatMessage>? MessageAdded;
    public event Action? PeerTyping;
    public event Action<bool>? PeerVoiceChanged;
    public event Action<string, string, string>? PeerCall;   // op, id, initiator name
    public event Action<string>? PeerEndedSession;           // reason
    public event Action<DrawOp>? PeerDraw;

    public ChatSession(string localName) => LocalName = localName;
    public string LocalName { get; set; }

    /// <summary>Sends one already-encoded message; false when the link is down.</summary>
    public bool SendRaw(byte[] data)
    {
        // Comparing with true turns a missing transport (a null result) into false.
        try { return Transport?.Invoke(data) == true; }
        catch { return false; }
    }

    /// <summary>Tells the peer the session is ending; false when the link is down.</summary>
    public bool SendSessionEnd(string reason)
    {
        try { return Transport?.Invoke(EvsarixChatProtocol.EncodeSessionEnd(reason ?? "")) == true; }
        catch { return false; }
    }

    public bool SendCall(string op, string callId)
    {
        try { return Transport?.Invoke(EvsarixChatProtocol.EncodeCall(op, callId, LocalName)) == true; }
        catch { return false; }
    }

    public void SendVoiceState(bool on)
    {
        try { Transport?.Invoke(EvsarixChatProtocol.EncodeVoiceState(on)); }
        catch { }
    }

    /// <summary>
    /// Returns a copy made under the lock, so callers can iterate it while messages keep arriving.
    /// </summary>
    public IReadOnlyList<ChatMessage> History { get { lock (_gate) return _history.ToArray(); } }
    public bool CanSend => Transport != null;

    public bool Send(string text)
    {
        text = (text ?? "").Trim();
        // Whitespace-only input is empty after Trim, so it is refused.
        if (text.Length == 0 || Transport == null) return false;
        if (text.Length > EvsarixChatProtocol.MaxTextLength) text = text[..EvsarixChatProtocol.MaxTextLength];
        var msg = new ChatMessage { Text = text, Name = LocalName, Mine = true };
        bool ok;
        try { ok = Transport(EvsarixChatProtocol.Encode(msg)); } catch { ok = false; }
        // A message joins local history only after the transport accepts it, and it is marked Mine
        // so it can be told apart from peer messages.
        if (!ok) return false;
        Add(msg);
        return true;
    }

    public void SendTyping()
    {
        try { Transport?.Invoke(EvsarixChatProtocol.EncodeTyping()); } catch { }
    }

    public void Receive(byte[]? data)
    {
        // Draw ops ride the same channel under their own tag.
        if (EvsarixDrawProtocol.Decode(data) is { } op) { PeerDraw?.Invoke(op); return; }
        // Then session end, which is terminal.
        if (EvsarixChatProtocol.DecodeSessionEnd(data) is { } reason) { PeerEndedSession?.Invoke(reason); return; }
        // Session-end and call datagrams have to be matched before the chat decoder, because that
        // decoder returns null for any "t" other than msg, typing or voice.
        if (EvsarixChatProtocol.DecodeCall(data) is { } call) { PeerCall?.Invoke(call.Op, call.Id, call.Name); return; }
        // For example, {"t":"voice","on":true} yields msg null, typing false and voiceOn true, so
        // only PeerVoiceChanged(true) is raised.
        var msg = EvsarixChatProtocol.Decode(data, out bool typing, out bool? voiceOn);
        if (typing) { PeerTyping?.Invoke(); return; }
        if (voiceOn is { } on) { PeerVoiceChanged?.Invoke(on); return; }
        if (msg == null) return;
        Add(msg);
    }

    private void Add(ChatMessage m)
    {
        lock (_gate)
        {
            // HashSet.Add returns false for an id it already holds, so a duplicate returns here
            // without raising MessageAdded.
            if (!_seen.Add(m.Id)) return;
            _history.Add(m);
            // This bounds history: adding the 501st message removes the oldest one.
            if (_history.Count > 500) _history.RemoveAt(0);
        }
        // The event is raised after the lock is released, so handlers run without holding _gate.
        MessageAdded?.Invoke(m);
    }
}

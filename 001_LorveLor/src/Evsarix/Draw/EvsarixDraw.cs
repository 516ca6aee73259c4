using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Evsarix.Draw;

/// <summary>One decoded draw message: a stroke step, undo/clear, or the hello/caps handshake.</summary>
public sealed class DrawOp
{
    public string Op { get; set; } = "";
    public string? Id { get; set; }
    /// <summary>caps: the host keeps the overlay out of its screen capture.</summary>
    public bool Excluded { get; set; }
    public string Tool { get; set; } = "pen";
    public string Color { get; set; } = "#E53935";
    public float Width { get; set; }
    public bool Fade { get; set; }
    public List<(float X, float Y)> Points { get; set; } = [];
}

/// <summary>A mark on the video; points are 0-1 over the video rect, width in source pixels.</summary>
public sealed class Stroke
{
    public string Id { get; set; } = "";
    public string Tool { get; set; } = "pen";
    public string Color { get; set; } = "#E53935";
    public float Width { get; set; }
    public bool Fade { get; set; }
    /// <summary>When the stroke was finished; a fading stroke starts its countdown here.</summary>
    public DateTime? EndedUtc { get; set; }
    public List<(float X, float Y)> Points { get; } = [];
}

/// <summary>
/// The strokes both ends draw. Local and remote ops go through the same Apply, so the two sides
/// hold the same picture.
/// </summary>
public sealed class DrawModel
{
    // A fading mark stays whole for a few seconds, then fades out over one second.
    private static readonly TimeSpan FadeHold = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(1);

    public List<Stroke> Strokes { get; } = [];

    /// <summary>True when the op changed the picture.</summary>
    public bool Apply(DrawOp op)
    {
        var s = op.Id is null ? null : Strokes.Find(x => x.Id == op.Id);
        switch (op.Op)
        {
            case "begin":
                if (s != null || op.Id is null) return false;
                var stroke = new Stroke { Id = op.Id, Tool = op.Tool, Color = op.Color, Width = op.Width, Fade = op.Fade };
                stroke.Points.AddRange(op.Points);
                Strokes.Add(stroke);
                return true;
            case "add":
                if (s == null || s.EndedUtc != null || op.Points.Count == 0) return false;
                // Arrows and boxes are an anchor plus the latest point.
                if (s.Tool is "arrow" or "rect") s.Points.RemoveRange(1, s.Points.Count - 1);
                s.Points.AddRange(s.Tool is "arrow" or "rect" ? op.Points.TakeLast(1) : op.Points);
                return true;
            case "end":
                if (s == null || s.EndedUtc != null) return false;
                s.EndedUtc = DateTime.UtcNow;
                return true;
            case "undo":
                if (Strokes.Count == 0) return false;
                Strokes.RemoveAt(Strokes.Count - 1);
                return true;
            case "clear":
                if (Strokes.Count == 0) return false;
                Strokes.Clear();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Drops faded-out strokes; true while any fade is under way or something was dropped.</summary>
    public bool Tick()
    {
        bool fading = Strokes.Any(s => Opacity(s) is > 0 and < 1);
        return Strokes.RemoveAll(s => Opacity(s) <= 0) > 0 || fading;
    }

    public static double Opacity(Stroke s)
    {
        if (!s.Fade || s.EndedUtc is not { } ended) return 1;
        var past = DateTime.UtcNow - ended - FadeHold;
        return past <= TimeSpan.Zero ? 1 : Math.Max(0, 1 - past / FadeOut);
    }
}

/// <summary>
/// Draw ops on the chat channel: JSON tagged t="draw", so chat's decoder passes them by.
/// </summary>
public static class EvsarixDrawProtocol
{
    private const int MaxBytes = 65536;

    public static byte[] Begin(string id, string tool, string color, float width, bool fade, float x, float y) =>
        Encode("begin", new() { ["id"] = id, ["tool"] = tool, ["color"] = color, ["w"] = width, ["fade"] = fade, ["x"] = R(x), ["y"] = R(y) });

    public static byte[] Add(string id, (float X, float Y)[] points) =>
        Encode("add", new() { ["id"] = id, ["p"] = points.SelectMany(p => new[] { R(p.X), R(p.Y) }).ToArray() });

    public static byte[] End(string? id) => Encode("end", new() { ["id"] = id });
    public static byte[] Undo() => Encode("undo", new());
    public static byte[] Clear() => Encode("clear", new());
    /// <summary>Asks the host whether it takes drawing; it answers with caps.</summary>
    public static byte[] Hello() => Encode("hello", new());

    public static DrawOp? Decode(byte[]? data)
    {
        if (data is null || data.Length == 0 || data.Length > MaxBytes) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || Str(r, "t") != "draw") return null;
            var op = new DrawOp { Op = Str(r, "op") ?? "", Id = Str(r, "id") };
            switch (op.Op)
            {
                case "begin":
                    if (op.Id is null) return null;
                    op.Tool = Str(r, "tool") ?? op.Tool;
                    op.Color = Str(r, "color") ?? op.Color;
                    op.Width = r.GetProperty("w").GetSingle();
                    op.Fade = r.TryGetProperty("fade", out var f) && f.ValueKind == JsonValueKind.True;
                    op.Points.Add((r.GetProperty("x").GetSingle(), r.GetProperty("y").GetSingle()));
                    return op;
                case "add":
                    if (op.Id is null) return null;
                    var p = r.GetProperty("p").EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    for (int i = 0; i + 1 < p.Length; i += 2) op.Points.Add((p[i], p[i + 1]));
                    return op;
                case "caps":
                    op.Excluded = r.TryGetProperty("excluded", out var ex) && ex.ValueKind == JsonValueKind.True;
                    return op;
                case "end" or "undo" or "clear" or "hello":
                    return op;
                default:
                    return null;
            }
        }
        // Missing or mistyped fields throw, and the message is dropped.
        catch { return null; }
    }

    // Four decimals are a tenth of a pixel on a 1000 px video, and keep the messages short.
    private static float R(float v) => MathF.Round(v, 4);

    private static byte[] Encode(string op, Dictionary<string, object?> fields)
    {
        var all = new Dictionary<string, object?> { ["t"] = "draw", ["op"] = op };
        foreach (var kv in fields) all[kv.Key] = kv.Value;
        return JsonSerializer.SerializeToUtf8Bytes(all);
    }

    private static string? Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

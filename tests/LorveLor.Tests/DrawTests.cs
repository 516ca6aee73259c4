using System.Text;
using Evsarix.Draw;

namespace LorveLor.Tests;

// Draw ops as DrawWindow makes them: encoded by EvsarixDrawProtocol, decoded, applied to DrawModel.
public class DrawTests
{
    /// <summary>
    /// Decodes the wire bytes first, so every op also goes through the protocol's JSON round trip.
    /// The `!` expects the decode to succeed. The bool is whether the model changed.
    /// </summary>
    private static bool Apply(DrawModel m, byte[] wire) => m.Apply(EvsarixDrawProtocol.Decode(wire)!);

    [Fact]
    public void Begin_add_end_builds_a_stroke()
    {
        var m = new DrawModel();
        // Begin carries the stroke's first point, here (0.1, 0.2). The fifth argument is the fade
        // flag.
        Assert.True(Apply(m, EvsarixDrawProtocol.Begin("s1", "hl", "#FDD835", 18, false, 0.1f, 0.2f)));
        Assert.True(Apply(m, EvsarixDrawProtocol.Add("s1", [(0.3f, 0.4f), (0.5f, 0.6f)])));
        Assert.True(Apply(m, EvsarixDrawProtocol.End("s1")));

        var s = Assert.Single(m.Strokes);
        Assert.Equal(("s1", "hl", "#FDD835", 18f), (s.Id, s.Tool, s.Color, s.Width));
        // The Begin point comes first, then the added points in the order they were sent.
        Assert.Equal([(0.1f, 0.2f), (0.3f, 0.4f), (0.5f, 0.6f)], s.Points);
        // Finished: later points and a second end change nothing.
        Assert.False(Apply(m, EvsarixDrawProtocol.Add("s1", [(0.9f, 0.9f)])));
        Assert.False(Apply(m, EvsarixDrawProtocol.End("s1")));
    }

    [Fact]
    public void Arrows_and_boxes_keep_the_anchor_and_the_latest_point()
    {
        var m = new DrawModel();
        Apply(m, EvsarixDrawProtocol.Begin("a", "arrow", "#1E88E5", 5, false, 0, 0));
        Apply(m, EvsarixDrawProtocol.Add("a", [(0.2f, 0.2f)]));
        Apply(m, EvsarixDrawProtocol.Add("a", [(0.7f, 0.8f)]));

        // The middle point (0.2, 0.2) is gone: an arrow keeps only its anchor and the newest
        // point.
        Assert.Equal([(0f, 0f), (0.7f, 0.8f)], m.Strokes[0].Points);
    }

    [Fact]
    public void Undo_takes_the_last_stroke_and_clear_takes_all()
    {
        var m = new DrawModel();
        // Undo with no strokes reports no change.
        Assert.False(Apply(m, EvsarixDrawProtocol.Undo()));
        Apply(m, EvsarixDrawProtocol.Begin("a", "pen", "#E53935", 4, false, 0, 0));
        Apply(m, EvsarixDrawProtocol.Begin("b", "pen", "#E53935", 4, false, 1, 1));

        Assert.True(Apply(m, EvsarixDrawProtocol.Undo()));
        Assert.Equal("a", Assert.Single(m.Strokes).Id);
        Assert.True(Apply(m, EvsarixDrawProtocol.Clear()));
        Assert.Empty(m.Strokes);
        // A second clear finds nothing to remove and reports no change.
        Assert.False(Apply(m, EvsarixDrawProtocol.Clear()));
    }

    [Fact]
    public void Fading_strokes_hold_then_fade_then_go()
    {
        var m = new DrawModel();
        Apply(m, EvsarixDrawProtocol.Begin("f", "pen", "#E53935", 4, true, 0, 0));
        Apply(m, EvsarixDrawProtocol.Begin("k", "pen", "#E53935", 4, false, 0, 0));
        Apply(m, EvsarixDrawProtocol.End("f"));
        Apply(m, EvsarixDrawProtocol.End("k"));
        var f = m.Strokes[0];

        // Just ended: still fully opaque.
        Assert.Equal(1, DrawModel.Opacity(f));
        f.EndedUtc = DateTime.UtcNow.AddSeconds(-3.5);
        // 3.5 s after the end it is partly faded.
        Assert.InRange(DrawModel.Opacity(f), 0.3, 0.7);
        Assert.True(m.Tick());
        f.EndedUtc = DateTime.UtcNow.AddSeconds(-10);
        // Ten seconds after the end the fading stroke is removed. The non-fading one stays.
        Assert.True(m.Tick());
        Assert.Equal("k", Assert.Single(m.Strokes).Id);
        // Nothing is fading any more, so a tick changes nothing.
        Assert.False(m.Tick());
    }

    [Fact]
    public void Decode_takes_caps_and_refuses_what_is_not_a_draw_op()
    {
        Assert.True(EvsarixDrawProtocol.Decode(Encoding.UTF8.GetBytes("{\"t\":\"draw\",\"op\":\"caps\",\"excluded\":true}"))!.Excluded);
        Assert.Equal("hello", EvsarixDrawProtocol.Decode(EvsarixDrawProtocol.Hello())!.Op);
        // Refused cases: the wrong "t", an unknown op, a begin without an id, an add whose points
        // aren't an array, and text that isn't JSON.
        foreach (var bad in new[] { "{\"t\":\"msg\",\"op\":\"clear\"}", "{\"t\":\"draw\",\"op\":\"zap\"}",
                                    "{\"t\":\"draw\",\"op\":\"begin\",\"tool\":\"pen\",\"w\":4,\"x\":0,\"y\":0}",
                                    "{\"t\":\"draw\",\"op\":\"add\",\"id\":\"a\",\"p\":\"x\"}", "not json" })
            Assert.Null(EvsarixDrawProtocol.Decode(Encoding.UTF8.GetBytes(bad)));
    }
}

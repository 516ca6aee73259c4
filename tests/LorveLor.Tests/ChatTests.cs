using System.Text;
using Evsarix.Chat;
using Evsarix.Draw;

namespace LorveLor.Tests;

// The "chat" channel: ChatSession on both ends, joined the way MainWindow joins it (Transport
// sends, Receive takes what arrives).
public class ChatTests
{
    private static (ChatSession Viewer, ChatSession Host) Pair()
    {
        var viewer = new ChatSession("Viewer");
        var host = new ChatSession("Host");
        // Delivery is synchronous, so the peer has the message by the time Send returns.
        viewer.Transport = d => { host.Receive(d); return true; };
        host.Transport = d => { viewer.Receive(d); return true; };
        return (viewer, host);
    }

    [Fact]
    public void A_message_sent_reaches_the_peer_once()
    {
        var (viewer, host) = Pair();
        ChatMessage? got = null;
        host.MessageAdded += m => got = m;

        // Text is trimmed before sending: "  hello  " arrives as "hello".
        Assert.True(viewer.Send("  hello  "));

        Assert.Equal(("hello", "Viewer", false), (got!.Text, got.Name, got.Mine));
        Assert.True(Assert.Single(viewer.History).Mine);
        // Re-encoding keeps the id, so the duplicate adds nothing to the history.
        host.Receive(EvsarixChatProtocol.Encode(got));   // a repeat of the same id
        Assert.Single(host.History);
    }

    [Fact]
    public void Sending_fails_without_a_link_and_keeps_no_history()
    {
        var s = new ChatSession("Viewer");
        Assert.False(s.Send("hi"));
        // A transport that throws counts as a failed send, not an exception.
        s.Transport = _ => throw new IOException();
        Assert.False(s.Send("hi"));
        s.Transport = _ => true;
        // Text that is only whitespace is never sent.
        Assert.False(s.Send("   "));
        Assert.Empty(s.History);
    }

    [Fact]
    public void Limits_cut_what_is_sent_and_refuse_what_is_too_long()
    {
        var (viewer, host) = Pair();
        viewer.LocalName = new string('n', 80);
        viewer.Send(new string('x', 5000));
        var m = Assert.Single(host.History);
        // The sender cuts text to 4000 characters and the name to 60: 5000 becomes 4000 and 80
        // becomes 60.
        Assert.Equal((4000, 60), (m.Text.Length, m.Name.Length));

        // What arrives is refused, not cut: 4001 characters is over the limit.
        var tooLong = Encoding.UTF8.GetBytes($"{{\"t\":\"msg\",\"id\":\"a\",\"text\":\"{new string('x', 4001)}\"}}");
        Assert.Null(EvsarixChatProtocol.Decode(tooLong, out _));
        // 65537 bytes is refused on size alone, whatever they hold.
        Assert.Null(EvsarixChatProtocol.Decode(new byte[65537], out _));
        Assert.Null(EvsarixChatProtocol.DecodeSessionEnd(Encoding.UTF8.GetBytes($"{{\"t\":\"session\",\"op\":\"end\",\"reason\":\"{new string('r', 4100)}\"}}")));

        // A time past any date is taken as now, so showing it doesn't throw.
        var farOff = EvsarixChatProtocol.Decode("{\"t\":\"msg\",\"text\":\"hi\",\"ts\":9000000000000000000}"u8.ToArray(), out _)!;
        Assert.InRange(farOff.LocalTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void Control_messages_raise_their_own_events_and_add_no_chat()
    {
        var (viewer, host) = Pair();
        var seen = new List<string>();
        host.PeerTyping += () => seen.Add("typing");
        host.PeerVoiceChanged += on => seen.Add("voice " + on);
        host.PeerCall += (op, id, name) => seen.Add($"call {op} {id} {name}");
        host.PeerEndedSession += r => seen.Add("end " + r);
        host.PeerDraw += op => seen.Add("draw " + op.Op);

        viewer.SendTyping();
        viewer.SendVoiceState(true);
        viewer.SendCall("request", "c1");
        // Draw operations travel raw on the chat channel and come out as PeerDraw.
        viewer.SendRaw(EvsarixDrawProtocol.Begin("s1", "pen", "#E53935", 4, false, 0.5f, 0.5f));
        viewer.SendSessionEnd("bye");

        // The call event carries the sender's name, "Viewer".
        Assert.Equal(["typing", "voice True", "call request c1 Viewer", "draw begin", "end bye"], seen);
        Assert.Empty(host.History);
    }
}

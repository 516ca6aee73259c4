using Evsarix.Chat;
using Evsarix.Voice;

namespace LorveLor.Tests;

// CallController on both ends of one chat link, joined as MainWindow joins them. The
// microphone can't open here (no WASAPI), which the controller reports and rides out, as it
// does on a PC without one.
public class CallTests
{
    /// <summary>
    /// One side of the call, recording the name each ring shows and each end message.
    /// </summary>
    private sealed class End
    {
        public readonly CallController Call;
        public readonly List<string> Rings = [], Ended = [];

        public End(ChatSession chat)
        {
            Call = new CallController(chat, new VoiceCapture());
            Call.IncomingCall += Rings.Add;
            Call.CallEnded += Ended.Add;
        }
    }

    private static (End Viewer, End Host) Pair()
    {
        var viewer = new ChatSession("Viewer");
        var host = new ChatSession("Host");
        // Delivery is synchronous, so both states can be checked right after each call.
        viewer.Transport = d => { host.Receive(d); return true; };
        host.Transport = d => { viewer.Receive(d); return true; };
        return (new End(viewer), new End(host));
    }

    [Fact]
    public void A_call_rings_is_answered_muted_and_hung_up()
    {
        var (v, h) = Pair();

        Assert.True(v.Call.StartCall());
        Assert.Equal((CallState.Calling, CallState.Ringing), (v.Call.State, h.Call.State));
        Assert.Equal(["Viewer"], h.Rings);

        // StartCall on the ringing side answers the call.
        Assert.True(h.Call.StartCall());   // answer
        Assert.Equal((CallState.InCall, CallState.InCall), (v.Call.State, h.Call.State));
        Assert.NotNull(v.Call.ConnectedAtUtc);
        v.Call.SetMuted(true);
        Assert.True(v.Call.Muted);

        v.Call.HangUp();
        Assert.Equal((CallState.Idle, CallState.Idle), (v.Call.State, h.Call.State));
        // Hanging up also clears mute.
        Assert.False(v.Call.Muted);
        Assert.Equal(["The other side hung up"], h.Ended);
        Assert.Equal(["Call ended"], v.Ended);
    }

    [Fact]
    public void A_cancelled_call_is_missed_and_a_declined_one_ends_the_callers()
    {
        var (v, h) = Pair();

        v.Call.StartCall();
        // Cancelling before an answer shows the host a missed call.
        v.Call.HangUp();
        Assert.Equal(CallState.Idle, h.Call.State);
        Assert.Equal(["Missed call from Viewer"], h.Ended);

        h.Call.StartCall();
        // HangUp on the ringing side declines the call, and the caller sees "Call declined".
        v.Call.HangUp();   // decline
        Assert.Equal(CallState.Idle, h.Call.State);
        Assert.Equal("Call declined", h.Ended[^1]);
    }

    [Fact]
    public void Without_a_link_a_call_doesnt_start()
    {
        // No Transport is set, so there is no link and StartCall refuses.
        var call = new CallController(new ChatSession("Viewer"), new VoiceCapture());

        Assert.False(call.StartCall());
        Assert.Equal(CallState.Idle, call.State);
    }
}

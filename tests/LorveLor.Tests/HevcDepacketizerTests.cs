using SIPSorcery.Net;

namespace LorveLor.Tests;

// HevcRtpDepacketizer: RTP payloads (RFC 7798) in, Annex-B NAL units out.
public class HevcDepacketizerTests
{
    private readonly List<byte[]> _nals = [];
    private int _losses;
    private readonly HevcRtpDepacketizer _d;

    public HevcDepacketizerTests() => _d = new(_nals.Add, onPacketLoss: () => _losses++, hasDecodedFrame: () => true);

    private void Rtp(ushort seq, params byte[] payload) =>
        _d.ProcessRtpPacket(new RTPPacket { Header = { SequenceNumber = seq }, Payload = payload });

    // FU indicator 0x62 0x01 (type 49), then the FU header: S/E bits and the IDR type 19.
    private void Fu(ushort seq, byte bits, params byte[] data) => Rtp(seq, [0x62, 0x01, (byte)(bits | 19), .. data]);

    [Fact]
    public void Single_nal_gets_a_start_code()
    {
        Rtp(7, 0x40, 0x01, 0xAA);

        Assert.Equal([0, 0, 0, 1, 0x40, 0x01, 0xAA], Assert.Single(_nals));
    }

    [Fact]
    public void Fragments_out_of_order_and_across_the_sequence_wrap_join_into_one_nal()
    {
        Fu(65535, 0x80, 1, 2);
        Fu(1, 0x40, 5);
        Fu(0, 0x00, 3, 4);

        // The rebuilt header carries type 19: (19 << 1) = 0x26.
        Assert.Equal([0, 0, 0, 1, 0x26, 0x01, 1, 2, 3, 4, 5], Assert.Single(_nals));
        Assert.Equal(0, _losses);
    }

    [Fact]
    public void Aggregation_packets_are_skipped_and_later_nals_still_come_out()
    {
        Rtp(1, 0x60, 0x01, 0x00, 0x03, 0x40, 0x01, 0xAA);   // type 48
        Rtp(2, 0x42, 0x01, 0xBB);

        Assert.Equal([0, 0, 0, 1, 0x42, 0x01, 0xBB], Assert.Single(_nals));
    }

    [Fact]
    public void A_gap_inside_a_fragment_drops_it_and_reports_loss()
    {
        Fu(1, 0x80, 1);
        // Further ahead than an open keyframe fragment's reorder window (2048), so the hole is
        // given up at once.
        Fu(3000, 0x40, 9);
        Rtp(3001, 0x42, 0x01, 0xBB);
        Rtp(2000, 0x42, 0x01, 0xCC);   // older than what was already passed: dropped

        Assert.Equal([0, 0, 0, 1, 0x42, 0x01, 0xBB], Assert.Single(_nals));
        Assert.True(_losses > 0);
    }

    [Fact]
    public void After_keyframe_recovery_continuations_wait_for_the_next_fragment_start()
    {
        Fu(1, 0x80, 1);
        _d.ResetForKeyframeRecovery();
        Fu(2, 0x40, 2);
        Fu(3, 0xC0, 7);

        Assert.Equal([0, 0, 0, 1, 0x26, 0x01, 7], Assert.Single(_nals));
    }
}

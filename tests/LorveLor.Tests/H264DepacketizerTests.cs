using SIPSorcery.Net;

namespace LorveLor.Tests;

// H264RtpDepacketizer: RTP payloads (RFC 6184) in, Annex-B NAL units out.
public class H264DepacketizerTests
{
    private readonly List<byte[]> _nals = [];
    private int _losses;
    private readonly H264RtpDepacketizer _d;

    public H264DepacketizerTests() => _d = new(_nals.Add, onPacketLoss: () => _losses++, hasDecodedFrame: () => true);

    private void Rtp(ushort seq, params byte[] payload) =>
        _d.ProcessRtpPacket(new RTPPacket { Header = { SequenceNumber = seq }, Payload = payload });

    // FU indicator 0x7C (NRI 3, type 28), then the FU header: S/E bits and the IDR type 5.
    private void FuA(ushort seq, byte bits, params byte[] data) => Rtp(seq, [0x7C, (byte)(bits | 5), .. data]);

    [Fact]
    public void An_aggregation_packet_splits_into_its_nals()
    {
        // STAP-A: SPS (0x67) and PPS (0x68), each behind a 16-bit size.
        Rtp(1, 0x78, 0x00, 0x02, 0x67, 0xAA, 0x00, 0x03, 0x68, 0xBB, 0xCC);
        Rtp(2, 0x41, 0xDD);

        Assert.Equal<byte[]>([[0, 0, 0, 1, 0x67, 0xAA], [0, 0, 0, 1, 0x68, 0xBB, 0xCC], [0, 0, 0, 1, 0x41, 0xDD]], _nals);
    }

    [Fact]
    public void Fragments_out_of_order_join_into_one_nal_with_the_rebuilt_header()
    {
        FuA(10, 0x80, 1, 2);
        FuA(12, 0x40, 5);
        FuA(11, 0x00, 3, 4);

        // NRI from the indicator, type 5 from the FU header: 0x60 | 5.
        Assert.Equal([0, 0, 0, 1, 0x65, 1, 2, 3, 4, 5], Assert.Single(_nals));
        Assert.Equal(0, _losses);
    }

    [Fact]
    public void A_lost_fragment_drops_the_nal_reports_loss_and_waits_for_the_next_start()
    {
        FuA(1, 0x80, 1);
        // Further ahead than an open keyframe fragment's reorder window (2048): the hole at 2 is
        // given up at once, and the end that follows it has no start to join.
        FuA(3000, 0x40, 9);
        FuA(3001, 0xC0, 7);

        Assert.Equal([0, 0, 0, 1, 0x65, 7], Assert.Single(_nals));
        Assert.True(_losses > 0);
    }
}

// Stand-in for SIPSorcery's RTPPacket and RTPHeader (SIPSorcery.Net): a plain holder for the
// header fields and payload that the depacketizers read.
namespace SIPSorcery.Net;

public class RTPHeader
{
    public int PaddingFlag;
    public int MarkerBit;
    public int PayloadType;
    public ushort SequenceNumber;
}

public class RTPPacket
{
    public RTPHeader Header = new();
    public byte[] Payload = [];
}

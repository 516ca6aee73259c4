// Stand-in for SIPSorcery's RTCDataChannel (SIPSorcery.Net): no SCTP transport behind it, so a
// channel never opens, and send() drops the data without throwing.
namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closed }
public enum DataChannelPayloadProtocols { WebRTC_Binary }

public class RTCDataChannel
{
    internal RTCDataChannel(string label, bool negotiated, ushort id)
    {
        this.label = label;
        this.negotiated = negotiated;
        this.id = id;
    }

    public string label { get; }
    public ushort? id { get; }
    public bool negotiated { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    // Nothing is ever queued for the wire.
    public ulong bufferedAmount => 0;

#pragma warning disable CS0067 // raised by the SCTP transport, which this stand-in lacks
    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;
#pragma warning restore CS0067
    public event Action? onclose;

    public void send(string message) { }
    public void send(byte[] data) { }
    public void send(byte[] data, int offset, int length) { }

    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
}

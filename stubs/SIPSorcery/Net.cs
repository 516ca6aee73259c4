// Stand-in for SIPSorcery's SIPSorcery.Net (WebRTC): no registry serves the package. It holds only the
// members LorveLor calls and does no networking: descriptions are negotiated locally, nothing is
// gathered or sent, so a peer never gets past "new" until it is closed.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { @new, connected, disconnected, failed, closed }
public enum RTCIceConnectionState { closed }
public enum RTCIceGatheringState { @new }
public enum RTCIceTransportPolicy { all, relay }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum MediaStreamStatusEnum { RecvOnly }
public enum SDPMediaTypesEnum { video }

public class RTCIceServer
{
    public string urls = "";
    // TURN servers carry credentials (RelayServerConfig sets them).
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers = new();
    public RTCIceTransportPolicy iceTransportPolicy;
    public IPAddress? X_BindAddress;
}

public class RTCIceCandidate
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;

    public override string ToString() => candidate;
}

public class RTCIceCandidateInit
{
    public string? candidate;
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public class RTCDataChannelInit
{
    public bool? negotiated;
    public bool? ordered;
}

public class MediaStreamTrack
{
    internal readonly List<VideoFormat> Formats;
    internal readonly MediaStreamStatusEnum Status;

    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status)
    {
        Formats = formats;
        Status = status;
    }
}

public class RTPSession
{
    internal readonly List<MediaStreamTrack> Tracks = new();

#pragma warning disable CS0067 // raised by a media transport, which this stand-in lacks
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
#pragma warning restore CS0067

    public IPEndPoint? RemoteEndPoint => null;

    public void addTrack(MediaStreamTrack track) => Tracks.Add(track);
}

public class RTCPeerConnection : RTPSession
{
    private static Task<string>? s_fingerprint;
    private static readonly object s_gate = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly string _iceUfrag = RandomToken(4);
    private readonly string _icePwd = RandomToken(22);

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        // Ignored in this stub; SIPSorcery uses the ICE servers, policy and bind address given
        // here.
        _ = configuration;
        X_PrewarmDtlsCertificate(false);
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCSessionDescriptionInit? localDescription { get; private set; }
    public RTCSessionDescriptionInit? remoteDescription { get; private set; }

    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
#pragma warning disable CS0067 // raised by ICE gathering and the SCTP transport, which this stand-in lacks
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCDataChannel>? ondatachannel;
#pragma warning restore CS0067

    /// <summary>Starts (or with wait, finishes) the DTLS certificate whose fingerprint the answer carries.</summary>
    public static void X_PrewarmDtlsCertificate(bool wait)
    {
        Task<string> t;
        lock (s_gate) t = s_fingerprint ??= Task.Run(CreateFingerprint);
        if (wait) t.Wait();
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        // This stub checks only the v=0 prefix; SIPSorcery parses the whole SDP and rejects a
        // malformed one.
        if (string.IsNullOrWhiteSpace(init.sdp) || !init.sdp.TrimStart().StartsWith("v=0", StringComparison.Ordinal))
            return SetDescriptionResultEnum.Error;
        remoteDescription = init;
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Answers the remote offer: each m-section keeps the payload types our tracks can take.</summary>
    public RTCSessionDescriptionInit createAnswer(object? options)
    {
        var offer = remoteDescription ?? throw new InvalidOperationException("No remote offer to answer.");
        X_PrewarmDtlsCertificate(true);
        var sb = new StringBuilder();
        sb.Append("v=0\r\no=- ").Append(Random.Shared.NextInt64(1, long.MaxValue)).Append(" 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        var sections = SplitSections(offer.sdp);
        var mids = sections.Select(s => Attr(s, "mid")).Where(m => m != null).ToList();
        if (mids.Count > 0) sb.Append("a=group:BUNDLE ").Append(string.Join(' ', mids)).Append("\r\n");
        foreach (var lines in sections)
        {
            var m = lines[0].Substring(2).Split(' ');
            bool video = m[0] == "video";
            var keep = video ? VideoPayloads(lines).ToList() : m.Skip(3).ToList();
            sb.Append("m=").Append(m[0]).Append(" 9 ").Append(m.Length > 2 ? m[2] : "UDP/TLS/RTP/SAVPF")
              .Append(keep.Count > 0 ? " " + string.Join(' ', keep) : " 0").Append("\r\nc=IN IP4 0.0.0.0\r\n");
            sb.Append("a=ice-ufrag:").Append(_iceUfrag).Append("\r\na=ice-pwd:").Append(_icePwd).Append("\r\n");
            sb.Append("a=fingerprint:sha-256 ").Append(s_fingerprint!.Result).Append("\r\na=setup:active\r\n");
            if (Attr(lines, "mid") is { } mid) sb.Append("a=mid:").Append(mid).Append("\r\n");
            foreach (var l in lines)
                if ((l.StartsWith("a=rtpmap:") || l.StartsWith("a=fmtp:")) && keep.Contains(l.Split(':', ' ')[1]))
                    sb.Append(l).Append("\r\n");
            if (Attr(lines, "sctp-port") is { } port) sb.Append("a=sctp-port:").Append(port).Append("\r\n");
            if (video) sb.Append("a=").Append(Tracks.Count > 0 ? Tracks[0].Status.ToString().ToLowerInvariant() : "inactive").Append("\r\n");
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sb.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        localDescription = init;
        return Task.CompletedTask;
    }

    // There is no ICE agent, so remote candidates have nowhere to go.
    public void addIceCandidate(RTCIceCandidateInit init) => _ = init;

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var dc = new RTCDataChannel(label, init?.negotiated ?? false, (ushort)_channels.Count);
        lock (_channels) _channels.Add(dc);
        return Task.FromResult(dc);
    }

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed) return;
        RTCDataChannel[] open;
        lock (_channels) open = _channels.ToArray();
        foreach (var dc in open) dc.close();
        connectionState = RTCPeerConnectionState.closed;
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    private IEnumerable<string> VideoPayloads(List<string> lines)
    {
        var wanted = Tracks.SelectMany(t => t.Formats).ToList();
        foreach (var l in lines.Where(l => l.StartsWith("a=rtpmap:")))
        {
            // a=rtpmap:96 H264/90000
            var parts = l.Substring(9).Split(' ', 2);
            var codec = parts.Length > 1 ? parts[1].Split('/') : [];
            if (codec.Length > 1 && wanted.Any(f => int.TryParse(parts[0], out var pt) && pt == f.FormatID
                    && f.Codec.ToString().Equals(codec[0], StringComparison.OrdinalIgnoreCase) && codec[1] == f.ClockRate.ToString()))
                yield return parts[0];
        }
    }

    private static List<List<string>> SplitSections(string sdp)
    {
        var sections = new List<List<string>>();
        foreach (var line in sdp.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
        {
            if (line.StartsWith("m=")) sections.Add(new List<string> { line });
            else if (sections.Count > 0) sections[^1].Add(line);
        }
        return sections;
    }

    private static string? Attr(List<string> lines, string name) =>
        lines.FirstOrDefault(l => l.StartsWith("a=" + name + ":"))?.Substring(name.Length + 3).Trim();

    private static string RandomToken(int len) =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(len)).ToLowerInvariant()[..len];

    private static string CreateFingerprint()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=WebRTC", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return string.Join(':', SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));
    }
}

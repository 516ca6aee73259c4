using System.Net.Http;
using System.Text.Json;
using SIPSorcery.Net;

namespace LorveLor;

/// <summary>
/// The STUN/TURN relay every WebRTC peer is built with. A relay the server hands over with the
/// offer or the requestConnection reply wins; otherwise the account's relay config is read from
/// the database (appConfig/relay) and re-read periodically, since TURN credentials expire. Until
/// either arrives, the relay named by EVSARIX_RELAY_HOST (host[:port]) is used for STUN only.
/// </summary>
internal static class RelayServerConfig
{
    private const string DefaultHost = "relay.quicksupport.example";
    // The relay listens on 443 so TURN over TCP passes firewalls that only allow HTTPS.
    private const int DefaultPort = 443;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object Gate = new();
    private static string? _username, _credential;
    private static Timer? _timer;

    public static string Host { get; private set; } = DefaultHost;
    public static int Port { get; private set; } = DefaultPort;
    /// <summary>Where the current relay came from: default, setting, server or database.</summary>
    public static string Source { get; private set; } = "default";
    /// <summary>Relay candidates over TCP only (networks that drop UDP); set by the relay config.</summary>
    public static bool ForceTurnTcpOnly { get; private set; }

    static RelayServerConfig()
    {
        var setting = Environment.GetEnvironmentVariable("EVSARIX_RELAY_HOST");
        if (string.IsNullOrWhiteSpace(setting)) return;
        var parts = setting.Trim().Split(':', 2);
        Host = parts[0];
        if (parts.Length == 2 && int.TryParse(parts[1], out var port)) Port = port;
        Source = "setting";
    }

    public static RTCIceServer BuildStunIceServer()
    {
        lock (Gate) return new RTCIceServer { urls = $"stun:{Host}:{Port}" };
    }

    /// <summary>One TURN server per transport, TCP only when forced; none without credentials.</summary>
    public static IEnumerable<RTCIceServer> BuildTurnIceServers()
    {
        lock (Gate)
        {
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_credential)) return [];
            var transports = ForceTurnTcpOnly ? new[] { "tcp" } : new[] { "udp", "tcp" };
            return transports.Select(t => new RTCIceServer
            {
                urls = $"turn:{Host}:{Port}?transport={t}", username = _username, credential = _credential
            }).ToList();
        }
    }

    /// <summary>Relay from the signalling server; a missing host keeps the current relay.</summary>
    public static void ApplyServerProvided(string? host, int? port, string? username, string? credential)
    {
        if (string.IsNullOrEmpty(host)) return;
        lock (Gate)
        {
            Host = host;
            Port = port ?? DefaultPort;
            _username = username;
            _credential = credential;
            Source = "server";
        }
        FileLog.Info($"[Relay] server-provided relay {host}:{Port}");
    }

    public static void StartPeriodicRefresh()
    {
        lock (Gate) _timer ??= new Timer(_ => _ = RefreshOnceAsync(), null, RefreshInterval, RefreshInterval);
    }

    /// <summary>Reads the relay config with the viewer's ID token; failures keep the current relay.</summary>
    public static async Task RefreshOnceAsync()
    {
        var auth = FirebaseAuthState.Current;
        if (auth is null) return;
        try
        {
            var json = await Http.GetStringAsync($"{FirebaseSecrets.DatabaseUrl}/appConfig/relay.json?auth={auth.Value.IdToken}");
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("host", out var h) || h.ValueKind != JsonValueKind.String) return;
            lock (Gate)
            {
                ForceTurnTcpOnly = r.TryGetProperty("tcpOnly", out var tcp) && tcp.ValueKind == JsonValueKind.True;
                // A relay the server handed over for this session stays in use.
                if (Source == "server") return;
                Host = h.GetString()!;
                Port = r.TryGetProperty("port", out var p) && p.TryGetInt32(out var pi) ? pi : DefaultPort;
                _username = r.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
                _credential = r.TryGetProperty("credential", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                Source = "database";
            }
        }
        catch (Exception ex) { FileLog.Info("[Relay] refresh failed: " + ex.Message); }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SIPSorcery.Net;
namespace LorveLor;

public partial class MainWindow : System.Windows.Window
{
    // --- Auto-reconnect (transport drops, NOT user-initiated disconnect) ---
    //
    // When the connection is lost and the user didn't disconnect and the
    // host didn't end the session, a new connection cycle is attempted
    // with 1.5 s → 3 s → 6 s → 8 s backoff (up to 5 attempts). After
    // that, falls back to the manual Reconnect button.
    private void ScheduleAutoReconnect()
    {
        if (_manualDisconnect || _sessionEndedByHost) return;
        if (_autoReconnectAttempts >= 5)
        {
            Log($"Auto-reconnect exhausted after {_autoReconnectAttempts} attempts — showing manual Reconnect.");
            ShowReconnectButton("Connection lost. Tap Reconnect.");
            return;
        }
        int attempt = ++_autoReconnectAttempts;
        int delayMs = Math.Min(1500 << (attempt - 1), 8000);
        StatusText.Text = $"Connection lost — reconnecting… ({attempt}/5)";
        Log($"Auto-reconnect {attempt}/5 scheduled in {delayMs}ms.");
        _autoReconnectCts?.Cancel();
        _autoReconnectCts = new CancellationTokenSource();
        _ = AutoReconnectAfterDelayAsync(attempt, delayMs, _autoReconnectCts.Token);
    }

    private async Task AutoReconnectAfterDelayAsync(int attempt, int delayMs, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delayMs, ct);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        if (ct.IsCancellationRequested || _manualDisconnect) return;
        // Guards against firing two parallel reconnect cycles.
        if (Interlocked.Exchange(ref _reconnectInProgress, 1) == 1) return;
        try
        {
            Log($"Auto-reconnect attempt {attempt} firing.");
            _manualDisconnect = false;
            Disconnect(true);
            await ConnectAsync();
        }
        catch (Exception ex)
        {
            Log($"Auto-reconnect attempt {attempt} error: {ex.Message}");
            ShowReconnectButton("Connection lost. Tap Reconnect.");
        }
        finally
        {
            Interlocked.Exchange(ref _reconnectInProgress, 0);
        }
    }

    // --- File-browser channel auto-reconnect ---
    //
    // Re-opens just the browse client with the same backoff as the
    // auto-reconnect above, while the file browser is visible.
    private void BrowseReconnectButton_Click(object sender, RoutedEventArgs e)
    {
        BrowseReconnectButton.Visibility = Visibility.Collapsed;
        _browseReconnectCts?.Cancel();
        _browseReconnectAttempts = 0;
        _browseReconnectScheduledFor = null;
        Log("[Browse] manual reconnect requested.");
        if (_firebase is null)
        {
            BrowseStatusText.Text = "Reconnect the screen first.";
            return;
        }
        if (_browse is not null)
        {
            var old = _browse;
            _browse = null;
            _ = old.DisposeAsync();
        }
        BrowseStatusText.Text = "Reconnecting file browser…";
        EnsureBrowseClient();
    }

    /// <summary>Schedule a re-open of the browse client that just closed.
    /// The object-identity checks make a second close callback for the same
    /// client a no-op.</summary>
    private void ScheduleBrowseReconnect(BrowseClient dead)
    {
        if (_manualDisconnect || _sessionEndedByHost) return;
        if (!ReferenceEquals(_browse, dead)) return;
        if (ReferenceEquals(_browseReconnectScheduledFor, dead)) return;
        if (BrowsePanel.Visibility != Visibility.Visible) return;
        if (_firebase is null) return;
        if (_browseReconnectAttempts >= 5)
        {
            Log($"[Browse] auto-reconnect exhausted after {_browseReconnectAttempts} attempts.");
            BrowseStatusText.Text = "File browser disconnected.";
            BrowseReconnectButton.Visibility = Visibility.Visible;
            return;
        }
        _browseReconnectScheduledFor = dead;
        int attempt = ++_browseReconnectAttempts;
        int delayMs = Math.Min(1500 << (attempt - 1), 8000);
        BrowseStatusText.Text = $"Reconnecting file browser… ({attempt}/5)";
        Log($"[Browse] auto-reconnect {attempt}/5 scheduled in {delayMs}ms.");
        _browseReconnectCts?.Cancel();
        _browseReconnectCts = new CancellationTokenSource();
        _ = BrowseReconnectAfterDelayAsync(dead, attempt, delayMs, _browseReconnectCts.Token);
    }

    private async Task BrowseReconnectAfterDelayAsync(BrowseClient dead, int attempt, int delayMs, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delayMs, ct);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        if (ct.IsCancellationRequested || _manualDisconnect) return;
        if (BrowsePanel.Visibility != Visibility.Visible || _firebase is null) return;
        if (ReferenceEquals(_browse, dead))
        {
            try { await dead.DisposeAsync(); } catch { }
            _browse = null;
        }
        Log($"[Browse] auto-reconnect attempt {attempt} firing.");
        EnsureBrowseClient();
    }

    /// <summary>The PC stopped sharing: stop any auto-reconnect and show
    /// the disconnected screen.</summary>
    private void HandleSenderStopped()
    {
        _autoReconnectCts?.Cancel();
        _autoReconnectAttempts = 0;
        Disconnect(true);
        ShowReconnectButton("Your PC stopped sharing.");
    }

    /// <summary>The host ended the session on purpose — show why and
    /// don't reconnect.</summary>
    private void HandlePeerEndedSession(string reason)
    {
        if (_sessionEndedByHost) return;
        _sessionEndedByHost = true;
        Log("Host ended the session: '" + reason + "' — not reconnecting.");
        _autoReconnectCts?.Cancel();
        _autoReconnectAttempts = 0;
        try { DisposeVoice(); } catch { }
        CloseDrawWindow();
        Disconnect(true);
        var status = string.IsNullOrWhiteSpace(reason) ? "The host ended the session." : reason;
        ShowReconnectButton(status);
        CenterReconnectButton.Visibility = Visibility.Collapsed;
        ReconnectButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "Session ended";
    }

    /// <summary>Show the disconnected screen with the given status and
    /// reset the monitor selection.</summary>
    private void ShowReconnectButton(string status)
    {
        // Update status text and show reconnect button
        StatusText.Text = status;
        _awaitingFirstFrame = false;
        TrayStatusPipe.Report("disconnected");
        ScreenDisconnectedText.Text = status;
        D3D11WindowHost.Visibility = Visibility.Collapsed;
        CenterReconnectButton.Visibility = Visibility.Visible;
        CenterReconnectButton.IsEnabled = true;
        ReconnectSpinner.Visibility = Visibility.Collapsed;
        ScreenDisconnectedOverlay.Visibility = Visibility.Visible;
        ReconnectButton.Visibility = Visibility.Collapsed;
        try { CloseMonitorWindows(); } catch { }
        _monitors = new List<MonitorEntry>();
        _desktopBounds = null;
        _combinedMode = false;
        _currentMonitorIndex = -1;
        _openSplitWhenCombined = false;
        MonitorButtonsPanel.Children.Clear();
        MonitorButtonsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Hide the reconnect button during connection attempts.</summary>
    private void HideReconnectButton()
    {
        ScreenDisconnectedOverlay.Visibility = Visibility.Collapsed;
        ReconnectSpinner.Visibility = Visibility.Collapsed;
        CenterReconnectButton.Visibility = Visibility.Visible;
        ReconnectButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>IPv6 ICE gathering is OFF by default — opt in with
    /// EVSARIX_ENABLE_IPV6_ICE=true.</summary>
    private static bool Ipv6IceEnabled
    {
        get
        {
            var val = Environment.GetEnvironmentVariable("EVSARIX_ENABLE_IPV6_ICE");
            return string.Equals(val, "true", StringComparison.OrdinalIgnoreCase) || val == "1";
        }
    }

    /// <summary>Return the first global unicast IPv6 address of an interface
    /// that is Up, not loopback and not virtual, or null if none. Filters out
    /// ULA / link-local / loopback addresses.</summary>
    private static IPAddress? GetPrimaryOutboundIPv6()
    {
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // Skip virtual / VPN interfaces (vEthernet, VMware, Hyper-V, etc.)
                var desc = iface.Description ?? "";
                if (desc.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("VMware", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("Loopback", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("Pseudo", StringComparison.OrdinalIgnoreCase)) continue;

                var addrs = iface.GetIPProperties().UnicastAddresses;
                foreach (var ua in addrs)
                {
                    var ip = ua.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetworkV6) continue;
                    if (ip.IsIPv6LinkLocal) continue;
                    if (IPAddress.IsLoopback(ip)) continue;
                    // Filter ULA (fc00::/7) and anything outside 2000::/3
                    var bytes = ip.GetAddressBytes();
                    if ((bytes[0] & 0xFE) == 0xFC) continue; // ULA
                    if ((bytes[0] & 0xE0) != 0x20) continue; // not 2000::/3
                    return ip;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Return the primary outbound IPv4 address (the LAN address this machine
    /// uses to reach the internet), or null if none. Uses the UDP-connect trick: no
    /// packet is actually sent, the socket just has the outgoing route resolved. This
    /// returns the right interface even with multiple NICs.</summary>
    private static IPAddress? GetPrimaryOutboundIPv4()
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(
                AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect("8.8.8.8", 65530);
            if (s.LocalEndPoint is IPEndPoint ep
                && ep.Address.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.Any.Equals(ep.Address))
                return ep.Address;
        }
        catch { }
        return null;
    }

    /// <summary>True if this host ICE candidate should be withheld from the host — it
    /// advertises a transport path that won't work and only stalls negotiation: no
    /// link-local IPv4 (169.254.x.x), no non-primary LAN IPv4 (VPN/virtual), no
    /// link-local/loopback/ULA IPv6. Uses the same UDP-connect trick as the
    /// adapter-IP logic above.</summary>
    private static bool ShouldDropLocalCandidate(string candidateLine)
    {
        var parts = candidateLine.Split(' ');
        if (parts.Length < 8) return false;

        // Only host candidates — relay (TURN) and reflexive ones stay usable.
        string typ = "";
        for (int i = 0; i < parts.Length - 1; i++)
            if (parts[i] == "typ") { typ = parts[i + 1]; break; }
        if (typ != "host") return false;

        if (!IPAddress.TryParse(parts[4], out var ip)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 169 && b[1] == 254) return true;            // link-local 169.254/16
            var primary = GetPrimaryOutboundIPv4();
            if (primary != null && !ip.Equals(primary)) return true; // not the primary LAN (VPN/other NIC)
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || IPAddress.IsLoopback(ip)) return true; // fe80::/10 or ::1
            var b = ip.GetAddressBytes();
            if ((b[0] & 0xFE) == 0xFC) return true;                 // ULA fc00::/7 — not globally useful
            if ((b[0] & 0xE0) != 0x20) return true;                 // not a global unicast
            return false;
        }
        return false;
    }

    /// <summary>Send the ss_subscribe to the PC the moment the viewer starts,
    /// when the account uid, refresh token and room code are already known,
    /// so the host can prepare its offer early. Skipped when connecting by id.
    /// Must run on the UI thread — reads _connectById, _firebaseUid and
    /// the other connection fields.</summary>
    private void StartEarlySubscribe()
    {
        if (_connectById || string.IsNullOrEmpty(_firebaseUid) ||
            string.IsNullOrEmpty(_firebaseRefreshToken) || string.IsNullOrEmpty(_firebaseRoomCode)) return;
        try
        {
            var fb = new FirebaseSignaling(_firebaseUid!, _firebaseRefreshToken!,
                _firebaseRoomCode!, _firebaseDeviceId);
            _earlyFirebase = fb;
            Log("[FB] Sending ss_subscribe at viewer start (senderId=desktop) — offer will wait on /to_mobile/" + _firebaseDeviceId);
            _earlySubscribeTask = Task.Run(async () =>
            {
                try
                {
                    var ok = await fb.SendToPcAsync(new
                    {
                        type = "ss_subscribe",
                        senderId = "desktop",
                        deviceName = Environment.MachineName,
                        viewerPlatform = "windows",
                    });
                    Log(ok ? "[FB] early ss_subscribe written to RTDB" : "[FB] early ss_subscribe REJECTED by RTDB — will resend normally");
                    return ok;
                }
                catch (Exception ex) { Log("[FB] early ss_subscribe failed (" + ex.Message + ") — will resend normally"); return false; }
            });
        }
        catch (Exception e)
        {
            Log("[FB] early subscribe setup failed: " + e.Message);
            _earlyFirebase = null;
            _earlySubscribeTask = null;
        }
    }

    /// <summary>True if the host's IP falls on the same subnet as any
    /// of our local interface IPv4 addresses. Used to decide whether the
    /// desktop is likely on the same LAN as this viewer. If we can't tell
    /// (non-IP literal host, not IPv4), returns true so the caller
    /// defaults to trying LAN first.</summary>
    private static bool HostOnLocalSubnet(string baseUrl)
    {
        try
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var u)) return true;
            if (!IPAddress.TryParse(u.Host, out var host)) return true;
            if (host.AddressFamily != AddressFamily.InterNetwork) return true;
            var hb = host.GetAddressBytes();
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (ua.IPv4Mask is null) continue;
                    var ab = ua.Address.GetAddressBytes();
                    var mb = ua.IPv4Mask.GetAddressBytes();
                    bool same = true;
                    for (int i = 0; i < 4 && same; i++)
                        same = (ab[i] & mb[i]) == (hb[i] & mb[i]);
                    if (same) return true;
                }
            }
            return false;
        }
        catch { return true; }
    }

    /// <summary>Probe the host's LAN endpoint and record the result in
    /// _lanFastPath.</summary>
    private async Task<bool> RunLanProbeAsync(bool routerIsolationEnabled)
    {
        var lanOk = await ProbeLanFastPathAsync(_cts!.Token);
        _lanFastPath = lanOk;
        Log($"[Relay] LAN fast path={lanOk} for {BaseUrl} (router isolation={routerIsolationEnabled})");
        return lanOk;
    }

    private async Task<bool> ProbeLanFastPathAsync(CancellationToken ct)
    {
        // Skip the probe entirely when the host URL isn't on one of our local
        // subnets — the LAN fast path can't be correct, and we save
        // the 2 s timeout penalty on internet-routed viewers.
        if (!HostOnLocalSubnet(BaseUrl))
        {
            Log("[Relay] LAN fast path probe skipped: " + BaseUrl + " is not on a local subnet");
            return false;
        }
        try
        {
            // 2 s budget: a host on the same subnet that doesn't answer the
            // probe almost certainly isn't reachable. A tighter budget keeps
            // the viewer responsive even if the PC has stalled inside an
            // HTTP request.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true, // PC's self-signed cert
            };
            var cert = EmbeddedCerts.TryLoadClientCertificate();
            if (cert is not null) handler.ClientCertificates.Add(cert);
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(2),
            };
            using var resp = await http.GetAsync(BaseUrl, timeoutCts.Token);
            // Any HTTP response below 500 — including 4xx — proves a routed
            // socket to the host exists. We ONLY care about layer-3
            // reachability, not whether the body validates.
            return resp.IsSuccessStatusCode ||
                   ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 500);
        }
        catch (Exception ex)
        {
            // Connection refused / host unreachable / TLS alert: treat as
            // "go straight to Firebase" without further retries.
            Log("[Relay] LAN fast path probe failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Send text back to the PC. Firebase mode appends it to
    /// the mobile→PC relay; otherwise it goes over the WebSocket.</summary>
    private Task SendSignalingAsync(string message)
    {
        if (_useFirebase)
        {
            if (_firebase is null) return Task.CompletedTask;
            try
            {
                using var msgDoc = JsonDocument.Parse(message);
                var d = new Dictionary<string, object?>();
                foreach (var p in msgDoc.RootElement.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind switch
                    {
                        JsonValueKind.String => p.Value.GetString(),
                        JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? l : p.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null => null,
                        _ => JsonSerializer.Deserialize<object>(p.Value.GetRawText())
                    };
                return _firebase.SendToPcAsync(d);
            }
            catch (Exception ex) { Log("Firebase send failed: " + ex.Message); }
            return Task.CompletedTask;
        }
        return SendWsMessage(message);
    }

    /// <summary>Key the host-trust pin is stored under: the connection ID in
    /// Connect-by-ID mode, else the room code when known, else the host address
    /// (Connect-by-IP mode).</summary>
    private string HostTrustKey =>
        _connectById ? "conn:" + _connId
        : string.IsNullOrEmpty(_firebaseRoomCode) ? "host:" + _host : "room:" + _firebaseRoomCode;

    /// <summary>Surface the host-trust outcome on the overlay: warn when the
    /// PC's identity has changed or couldn't be proven.</summary>
    private void ReportHostTrust(HostTrust.Outcome outcome)
    {
        Log($"[HostTrust] {HostTrustKey}: {outcome}");
        if (outcome is HostTrust.Outcome.Changed or HostTrust.Outcome.Unsigned)
        {
            bool changed = outcome == HostTrust.Outcome.Changed;
            string? action = changed ? "It's mine — trust it" : null;
            Action? onAction = changed
                ? () => { HostTrust.Forget(HostTrustKey); Log("[HostTrust] user accepted the new PC key"); }
                : null;
            ShowFileClipStatus(
                changed
                    ? "Warning: this PC's identity has changed since you last connected. If EvsarixIt or Windows wasn't reinstalled on it, disconnect now — it may not be your PC."
                    : "Warning: this PC couldn't prove its identity. If you didn't expect this, disconnect.",
                null, false, action, onAction);
        }
    }

    /// <summary>One-time advisory: if the PC runs a EvsarixIt build below this
    /// app's minimumHostVersion, point the user at the tray icon's Check for
    /// updates. Advisory only — an old host still connects.</summary>
    private async Task NoticeIfHostOutdatedAsync(FirebaseSignaling fb)
    {
        var (host, min) = await fb.ReadHostVersionInfoAsync();
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(min) || !VersionLess(host, min)) return;
        Log($"[Version] host {host} < minimum {min} — showing update notice");
        await Dispatcher.InvokeAsync(() =>
            ShowFileClipStatus(
                $"This PC runs an older EvsarixIt ({host}). Update it to {min} or newer for the latest security: on that PC, tray icon → Check for updates.",
                autoHideMs: 15000));
    }

    /// <summary>Dotted-number version comparison ("2.6.10" > "2.6.9"); missing
    /// or unparsable segments count as 0.</summary>
    private static bool VersionLess(string a, string b)
    {
        static int[] Parts(string v) => v.Split('.').Select(p =>
        {
            return int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out int x) ? x : 0;
        }).ToArray();
        var pa = Parts(a); var pb = Parts(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    /// <summary>Messages the PC sends on the auth channel: the device key
    /// request, the host-identity proof and the account-secret-key challenge,
    /// including the PC's bad-key lockout.</summary>
    private void HandleAuthDcMessage(byte[] data)
    {
        if (data == null || data.Length == 0) return;
        string? t; int left = -1, sec = 0; string? nonce = null, msg = null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            t = root.TryGetProperty("t", out var typeProp) ? typeProp.GetString() : null;
            if (root.TryGetProperty("left", out var leftProp) && leftProp.ValueKind == JsonValueKind.Number) left = leftProp.GetInt32();
            if (root.TryGetProperty("sec", out var secProp) && secProp.ValueKind == JsonValueKind.Number) sec = secProp.GetInt32();
            if (root.TryGetProperty("n", out var nProp) && nProp.ValueKind == JsonValueKind.String) nonce = nProp.GetString();
            if (root.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String) msg = msgProp.GetString();
        }
        catch { return; }

        switch (t)
        {
            case "dk_req":
                if (string.IsNullOrEmpty(nonce)) return;
                var pc = _pc;
                var dc = _authDc;
                var webRtcMessage = DeviceKey.WebRtcMessage(nonce, pc?.remoteDescription?.sdp?.ToString(), pc?.localDescription?.sdp?.ToString());
                _ = Task.Run(() =>
                {
                    var proof = DeviceKey.Proof(webRtcMessage);
                    if (proof is null || dc is null || dc.readyState != RTCDataChannelState.open) return;
                    try { dc.send(JsonSerializer.Serialize(new { t = "dk", pub = proof.Value.Public, sig = proof.Value.Signature })); }
                    catch (Exception ex) { Log("[DeviceKey] send proof failed: " + ex.Message); }
                });
                break;
            case "dk_ok":
                Log("[DeviceKey] accepted by the PC");
                break;
            case "hk":
                // The PC's host-identity proof. Verifying it needs the SDP of the
                // same call, so it uses the parked nonce together with the
                // current offer/answer.
                string? hkNonce = _hkNonce;
                _hkNonce = null;
                if (hkNonce is null) break;
                try
                {
                    using var hkDoc = JsonDocument.Parse(data);
                    var hkRoot = hkDoc.RootElement;
                    string kex = TryString(hkRoot, "kex") ?? "";
                    var hkMessage = HostTrust.WebRtcMessage(hkNonce, _pc?.remoteDescription?.sdp?.ToString(), _pc?.localDescription?.sdp?.ToString(), kex);
                    ReportHostTrust(HostTrust.Check(HostTrustKey, TryString(hkRoot, "pub"), kex, TryString(hkRoot, "sig"), hkMessage));
                }
                catch (Exception ex) { Log("[HostTrust] bad proof: " + ex.Message); }
                break;
            case "dk_fail":
                Log("[DeviceKey] refused by the PC: " + msg);
                StatusText.Text = msg ?? "This device isn't approved on the PC.";
                break;
            case "auth_req":
                if (!string.IsNullOrEmpty(_accountSecretKey))
                {
                    // Automatic: answer the host's pre-call gate with the stored
                    // key — keeps link-opens seamless when the account is protected.
                    StatusText.Text = "Verifying secret key…";
                    SendAuthKey(_accountSecretKey!);
                }
                else
                {
                    PromptAndSendKey("This PC is protected with a secret key. Enter it to continue:");
                }
                break;
            case "auth_fail":
                _accountSecretKey = null;
                PromptAndSendKey("Wrong secret key." + (left > 0 ? $" {left} attempt{(left == 1 ? "" : "s")} left." : "") + " Try again:");
                break;
            case "auth_ok":
                Log("[Auth] secret key accepted");
                StatusText.Text = "Secret key accepted. Waiting for the screen to start…";
                break;
            case "auth_lock":
                _accountSecretKey = null;
                Log($"[Auth] locked out for {sec}s");
                StatusText.Text = $"Too many wrong secret-key attempts. Try again in {sec} seconds.";
                break;
        }
    }

    /// <summary>Ask the user for the host PC's secret key, then send it.</summary>
    private void PromptAndSendKey(string message)
    {
        var key = PromptForSecretKey(message);
        if (string.IsNullOrEmpty(key))
        {
            StatusText.Text = "Connection cancelled — this PC requires a secret key.";
            return;
        }
        _accountSecretKey = key;
        StatusText.Text = "Verifying secret key…";
        SendAuthKey(key!);
    }

    private void SendAuthKey(string key)
    {
        var dc = _authDc;
        if (dc is null || dc.readyState != RTCDataChannelState.open)
        {
            Log("[Auth] auth DC not open; cannot send key");
            return;
        }
        try { dc.send(JsonSerializer.Serialize(new { t = "auth", key })); }
        catch (Exception ex) { Log("[Auth] send key failed: " + ex.Message); }
    }
}

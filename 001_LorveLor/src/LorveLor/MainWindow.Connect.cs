/*
 * Sets up the viewer's signaling channel to a remote PC by one of two routes: a cloud database
 * relay, reached either by account sign-in and a chosen room or by connection ID and passcode, or
 * a direct secure WebSocket. Each route first starts a LAN probe, or stores an already-finished
 * false task in _lanProbeTask when the probe is skipped. The relay route ends by sending
 * ss_subscribe unless an earlier subscribe already succeeded. The WebSocket route sends a host-key
 * request and ss_list_senders, then leaves reading to a background signaling loop.
 */
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LorveLor;

public partial class MainWindow : Window
{
    private async Task ConnectViaFirebaseAsync()
    {
        string titleConn = null;
        string hostIdToken = null;

        // Inputs are checked before any field or client changes, so an early return leaves the
        // previous session untouched.
        if (_connectById)
        {
            if (string.IsNullOrEmpty(_connId) || string.IsNullOrEmpty(_connPasscode))
            {
                StatusText.Text = "Enter a Connection ID and passcode.";
                Log("Connect-by-ID aborted: missing id/passcode.");
                return;
            }
        }
        else if (string.IsNullOrEmpty(_firebaseRoomCode) || string.IsNullOrEmpty(_firebaseUid) || string.IsNullOrEmpty(_firebaseRefreshToken))
        {
            StatusText.Text = "Please sign in and pick a PC to connect.";
            Log("Firebase connect aborted: missing credentials.");
            return;
        }

        StatusText.Text = "Connecting…";
        Log("Firebase mode: room=" + _firebaseRoomCode + " deviceId=" + _firebaseDeviceId);

        string isolation = Environment.GetEnvironmentVariable("EVSARIX_ROUTER_ISOLATION");
        // Only "1" or a case-insensitive "true" turns isolation on; an unset or other value leaves
        // it off.
        bool routerIsolation = isolation == "1" || string.Equals(isolation, "true", StringComparison.OrdinalIgnoreCase);
        _lanFastPath = false;
        // The probe runs only when neither flag is set, so RunLanProbeAsync is always called with
        // false here. Otherwise the field gets a completed task holding false.
        _lanProbeTask = _connectById | routerIsolation ? Task.FromResult(false) : RunLanProbeAsync(routerIsolation);

        if (_connectById)
        {
            // The handler is detached before disposal so the old client cannot deliver messages
            // into this session. A dispose failure is only logged and the connect carries on.
            if (_firebase != null)
            {
                _firebase.MessageReceived -= OnFirebaseMessage;
                try
                {
                    await _firebase.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log("[FB] old client dispose: " + ex.Message);
                }
                _firebase = null;
            }

            Log("[ConnectById] requesting connection " + _connId + "…");
            // A token is exchanged only when an account refresh token is stored; otherwise null is
            // passed to ConnectAsync.
            string accountIdToken = string.IsNullOrEmpty(_accountRefreshToken)
                ? null
                : await ConnectByIdClient.ExchangeRefreshTokenAsync(_accountRefreshToken);

            var (ok, result, error) = await ConnectByIdClient.ConnectAsync(_connId, _connPasscode, accountIdToken);
            // For "cbiCommercial:limit" the prefix is stripped and "limit" goes to the notice.
            // Because ok is false, the failure branch below then shows the same text.
            if (!ok && error != null && error.StartsWith("cbiCommercial:"))
            {
                error = error.Substring("cbiCommercial:".Length);
                ShowCbiCommercialUse(error);
            }
            if (!ok || result == null)
            {
                StatusText.Text = error ?? "Couldn’t connect.";
                Log("[ConnectById] failed: " + error);
                ShowReconnectButton(error ?? "Couldn’t connect. Please try again.");
                return;
            }

            var relay = result.Relay;
            // Relay settings are replaced only when the server supplies a non-empty host.
            if (relay != null && !string.IsNullOrEmpty(relay.Host))
            {
                RelayServerConfig.ApplyServerProvided(relay.Host, relay.Port, relay.Username, relay.Credential);
            }

            _firebaseDeviceId = result.ViewerUid;
            ApplyCbiTier(result.Cbi);
            _firebase = FirebaseSignaling.ForConnection(_connId, result.ViewerUid, result.IdToken, result.RefreshToken, result.Ticket);
            _firebase.MessageReceived += OnFirebaseMessage;
            await _firebase.StartAsync();

            Log("[ConnectById] signed in as " + result.ViewerUid + "; signaling on connections/" + _connId);
            _sessionStartUtc = DateTime.UtcNow;
            // Per-session counters are cleared at the start of the by-ID session, and the byte
            // counter is reset atomically.
            Interlocked.Exchange(ref _sessionRxBytes, 0L);
            _sessionRemoteIp = null;
            titleConn = _connId;
            hostIdToken = result.IdToken;
            // The connection ID and token are copied into locals first, so the background title
            // fetch uses this session's values. Nothing awaits the fetch.
            _ = Task.Run(() => RefreshHostTitleAsync(titleConn, hostIdToken));
        }
        else if (_firebase != null && _firebase.Matches(_firebaseUid, _firebaseRoomCode, _firebaseDeviceId))
        {
            Log("[FB] Reusing existing signaling connection (no new RTDB stream)");
        }
        else
        {
            if (_firebase != null)
            {
                _firebase.MessageReceived -= OnFirebaseMessage;
                try
                {
                    await _firebase.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log("[FB] old client dispose: " + ex.Message);
                }
                _firebase = null;
            }

            // An early client is taken at most once. It is kept only if it targets the same user,
            // room and device; otherwise a new client is built.
            FirebaseSignaling early = _earlyFirebase;
            _earlyFirebase = null;
            _firebase = early != null && early.Targets(_firebaseUid, _firebaseRoomCode, _firebaseDeviceId)
                ? early
                : new FirebaseSignaling(_firebaseUid, _firebaseRefreshToken, _firebaseRoomCode, _firebaseDeviceId);
            if (early != null && !ReferenceEquals(early, _firebase))
            {
                // An early client for another target is closed, and its subscribe doesn't count
                // for this one.
                _earlySubscribeTask = null;
                await early.DisposeAsync();
            }
            _firebase.MessageReceived += OnFirebaseMessage;
            await _firebase.StartAsync();
            NoticeIfHostOutdatedAsync(_firebase);
        }

        // The by-ID path has already set the start time, so this only fills it for the other
        // paths.
        if (_sessionStartUtc == default(DateTime))
        {
            _sessionStartUtc = DateTime.UtcNow;
        }
        RelayServerConfig.StartPeriodicRefresh();
        RelayServerConfig.RefreshOnceAsync();
        _isConnected = true;
        _senderId = "desktop";
        ResetQualityModeToAuto();

        // An early subscribe task is taken and cleared. If it faulted or returned false, a fresh
        // ss_subscribe is sent below.
        Task<bool> earlySubscribe = _earlySubscribeTask;
        _earlySubscribeTask = null;
        bool alreadySubscribed = false;
        if (earlySubscribe != null)
        {
            try
            {
                alreadySubscribed = await earlySubscribe;
            }
            catch
            {
                alreadySubscribed = false;
            }
        }

        if (alreadySubscribed)
        {
            Log("[FB] ss_subscribe already sent at viewer start — not sending another (the offer may already be waiting)");
        }
        else
        {
            Log("[FB] Sending ss_subscribe (senderId=" + _senderId + ") to /to_pc — awaiting offer on /to_mobile/" + _firebaseDeviceId);
            try
            {
                // A false result means the write was rejected. Either way the method goes on to
                // show "Requesting stream…".
                bool written = await _firebase.SendToPcAsync(new
                {
                    type = "ss_subscribe",
                    senderId = _senderId,
                    deviceName = Environment.MachineName,
                    platform = "windows"
                });
                Log(written ? "[FB] ss_subscribe written to RTDB" : "[FB] ss_subscribe REJECTED by RTDB — not delivered to host (see HTTP status above)");
            }
            catch (Exception ex)
            {
                Log("[FB] ss_subscribe POST failed: " + ex.Message);
            }
        }

        StatusText.Text = "Requesting stream…";
    }

    private async Task ConnectViaWebSocketAsync()
    {
        StatusText.Text = "Connecting…";
        Log("Connecting WSS to " + SignalingUrl);

        string isolation = Environment.GetEnvironmentVariable("EVSARIX_ROUTER_ISOLATION");
        bool routerIsolation = isolation == "1" || string.Equals(isolation, "true", StringComparison.OrdinalIgnoreCase);
        _lanFastPath = false;
        _lanProbeTask = _connectById | routerIsolation ? Task.FromResult(false) : RunLanProbeAsync(routerIsolation);

        // Each call builds a new socket instead of reusing the previous one.
        _ws = new ClientWebSocket();
        _ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        try
        {
            // A failure to load the certificate is only logged, and the connection is still
            // attempted.
            var clientCert = EmbeddedCerts.TryLoadClientCertificate();
            if (clientCert != null)
            {
                _ws.Options.ClientCertificates.Add(clientCert);
                Log("Client cert attached (embedded).");
            }
            else
            {
                Log("WARNING: embedded client cert not found; mTLS handshake will fail.");
            }
        }
        catch (Exception ex)
        {
            Log("Client cert load failed: " + ex.Message);
        }

        // If no token is acquired, the header is still set, to "Bearer " with nothing after it.
        _accessToken = await AcquireAccessTokenAsync(_cts.Token);
        Log("Access token acquired: " + (string.IsNullOrEmpty(_accessToken) ? "NONE" : "yes"));
        _ws.Options.SetRequestHeader("Authorization", "Bearer " + _accessToken);

        // The linked source fires after 8 seconds or on outer cancellation. The when filter turns
        // only the timeout into a WebSocketException naming host and port, so an outer cancel
        // still surfaces as OperationCanceledException.
        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
        {
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                await _ws.ConnectAsync(new Uri(SignalingUrl), timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!_cts.Token.IsCancellationRequested)
            {
                throw new WebSocketException($"No answer from {_host}:{_port} within 8s — the PC may be offline or on another network.");
            }
        }

        Log("WebSocket connected.");
        // The nonce is kept in a field so it outlives this call, after the hk_req carrying it is
        // sent.
        _hkLanNonce = HostTrust.NewNonce();
        SendWsMessage(JsonSerializer.Serialize(new { type = "hk_req", nonce = _hkLanNonce }));
        _isConnected = true;
        // These flags are cleared before the loop starts, so no gate or pending sender from a
        // previous session carries over.
        _subscribeSent = false;
        _wsSecretGatePending = false;
        _pendingSecretSenderId = null;
        StatusText.Text = "Requesting stream…";
        await SendSignalingAsync(JsonSerializer.Serialize(new { type = "ss_list_senders" }));
        // The loop starts only after the sender list is requested, runs on the shared cancellation
        // token, and is not awaited.
        _ = Task.Run(() => SignalingLoopAsync(_cts.Token));
    }
}

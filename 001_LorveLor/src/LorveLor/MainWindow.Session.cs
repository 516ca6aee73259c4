using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SIPSorcery.Net;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        // ---- session teardown ----

        /// <summary>
        /// Ends the current session: peer connection, channels, decoder, surfaces, browse client and
        /// signalling socket, so ConnectAsync can build a fresh one. manual=true is a deliberate end
        /// (button, host, window close) with no auto-reconnect; manual=false is a lost transport and
        /// hands over to ScheduleAutoReconnect's backoff.
        /// </summary>
        private void Disconnect(bool manual)
        {
            Log($"Disconnect (manual={manual})");
            ReportSessionUsage();
            try { _cts.Cancel(); } catch { }
            _isConnected = false;

            _ = StopRecordingAsync("disconnected");
            StopClipboardSync();
            ResetFileClipboard();
            _cbiTimer?.Stop();
            _cbiDeadlineUtc = null;

            // The fields are cleared before the close, so the close callbacks of the old channels
            // and connection see themselves replaced and do nothing.
            var pc = _pc;
            _pc = null;
            _inputDc = _audioDc = _chatDc = _clipboardDc = _qoiDc = _voiceDc = _authDc = null;
            if (pc != null)
            {
                try { pc.OnVideoFrameReceived -= OnVideoFrameReceived; } catch { }
                try { pc.close(); } catch (Exception ex) { Log("PC close failed: " + ex.Message); }
            }
            _lastAnsweredOfferUfrag = null;
            _hkNonce = _hkLanNonce = null;

            var ws = _ws;
            _ws = null;
            if (ws != null)
            {
                try { ws.Abort(); } catch { }
                ws.Dispose();
            }
            _subscribeSent = false;
            _wsSecretGatePending = false;
            _pendingSecretSenderId = null;

            _browseReconnectCts?.Cancel();
            var browse = _browse;
            _browse = null;
            _browseReconnectScheduledFor = null;
            if (browse != null) _ = browse.DisposeAsync();

            DisposeAudioPlayer();
            var voicePlayer = Interlocked.Exchange(ref _voicePlayer, null);
            voicePlayer?.Dispose();
            _call?.Reset();

            // Completing the channels ends the decode and render loops; HandleOffer makes new ones.
            _decodeChannel?.Writer.TryComplete();
            _renderChannel?.Writer.TryComplete();
            _decodeChannel = null;
            _renderChannel = null;
            Interlocked.Exchange(ref _decodeLoopStarted, 0);
            Interlocked.Exchange(ref _renderLoopStarted, 0);
            _h264Depacketizer = null;
            _hevcDepacketizer = null;
            ResetH264AccessUnitAssembler();
            _idrSeen = false;
            _senderIntraRefreshActive = false;
            _dcVidAssembling = false;
            _dcTileAssembling = false;
            lock (_compLock)
            {
                _sharpTiles.Clear();
                _compositeBuffer = null;
                _compW = _compH = 0;
            }
            // The startup counters gate keyframe recovery and the waiting status, so a new session
            // starts from zero.
            Interlocked.Exchange(ref _videoFramesReceived, 0);
            Interlocked.Exchange(ref _firstFrameReceivedMs, 0);
            Interlocked.Exchange(ref _lastFrameReceivedMs, 0);
            Interlocked.Exchange(ref _lastRtpPacketReceivedMs, 0);
            Interlocked.Exchange(ref _lastTileReceivedMs, 0);
            Interlocked.Exchange(ref _lastRenderedMs, 0);
            Interlocked.Exchange(ref _renderedFrameCount, 0);
            Interlocked.Exchange(ref _decodeSuccessCount, 0);
            Interlocked.Exchange(ref _decodeFailureCount, 0);
            Interlocked.Exchange(ref _lastKeyframeRequestMs, 0);
            Interlocked.Exchange(ref _packetLossCount, 0);

            // ConnectAsync builds the decoder, presenter and video window again, so the old ones
            // are released here rather than leaked.
            var decoder = _hwDecoder;
            _hwDecoder = null;
            _hwDecoderIsHevc = null;
            // The decode loop may be inside TryDecode on a pool thread right now; it has been
            // cancelled and its channel completed, so the native decoder is freed a moment later
            // instead of under its feet.
            if (decoder != null)
                _ = Task.Delay(1000).ContinueWith(_ => { try { decoder.Dispose(); } catch { } }, TaskScheduler.Default);
            DisposeD3D11Presenter();
            var videoWindow = _d3d11VideoWindow;
            _d3d11VideoWindow = null;
            if (videoWindow != null)
            {
                if (ReferenceEquals(D3D11WindowHost.Child, videoWindow)) D3D11WindowHost.Child = null;
                try { videoWindow.Dispose(); } catch { }
            }
            D3D11WindowHost.Visibility = Visibility.Collapsed;
            _layoutSourceW = _layoutSourceH = 0;

            if (!manual) ScheduleAutoReconnect();
        }

        // Connect-by-ID sessions are metered: the bytes, files and time go to the usage ledger once
        // per session, at its end.
        private void ReportSessionUsage()
        {
            if (!_connectById || string.IsNullOrEmpty(_connId) || _sessionStartUtc == default) return;
            string idToken = _firebase?.CurrentIdToken ?? "";
            string connId = _connId!;
            // The path the media took: the LAN, the TURN relay (TCP-only forces it; otherwise the
            // video came from the relay's address) or a direct peer-to-peer path.
            string route = _lanFastPath ? "lan"
                : RelayServerConfig.ForceTurnTcpOnly || string.Equals(_sessionRemoteIp, RelayServerConfig.Host, StringComparison.OrdinalIgnoreCase) ? "relay"
                : "direct";
            string hostName = _hostName ?? "";
            var browse = _browse;
            long bytes = Interlocked.Exchange(ref _sessionRxBytes, 0L) + (browse?.BytesReceived ?? 0);
            int filesDown = browse?.FilesDownloaded ?? 0, filesUp = browse?.FilesUploaded ?? 0;
            long fileBytes = browse?.FileBytes ?? 0;
            var folders = browse?.TransferFolders;
            long durationMs = (long)(DateTime.UtcNow - _sessionStartUtc).TotalMilliseconds;
            _sessionStartUtc = default;
            Task<string> report = Task.Run(() => ConnectByIdClient.ReportUsageAsync(
                idToken, bytes, connId, route, filesDown, filesUp, durationMs,
                fileBytes, folders, Environment.MachineName, hostName));
            _ = report.ContinueWith(t => Log("[ConnectById] usage report: " + (t.IsFaulted ? t.Exception?.GetBaseException().Message : t.Result)),
                TaskScheduler.Default);
            // A window that is closing takes the process down with it, and a report cut off there
            // never reaches the ledger, so that one case waits for it (ReportUsageAsync never
            // resumes on this thread, so the wait cannot deadlock).
            if (_manualDisconnect)
            {
                try { report.Wait(TimeSpan.FromSeconds(3)); } catch { }
            }
        }

        // The session runs over the local addresses of the routed adapters the machine had when it
        // connected. When one of them goes away (Wi-Fi switch, cable out) the ICE path over it is
        // dead, so the session is torn down and the auto-reconnect takes over.
        private void WatchCaptureAdapter()
        {
            var pc = _pc;
            var captured = RoutedLocalAddresses();
            Log($"[Network] session on {string.Join(", ", captured)}; watching for adapter changes");
            NetworkAddressChangedEventHandler? handler = null;
            handler = (_, _) =>
            {
                if (!ReferenceEquals(_pc, pc))
                {
                    NetworkChange.NetworkAddressChanged -= handler;
                    return;
                }
                var now = RoutedLocalAddresses();
                IPAddress? lost = captured.FirstOrDefault(a => !now.Contains(a));
                if (lost == null) return;
                NetworkChange.NetworkAddressChanged -= handler;
                Log($"[Network] local address {lost} is gone — reconnecting");
                Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(_pc, pc)) Disconnect(false);
                });
            };
            NetworkChange.NetworkAddressChanged += handler;
        }

        // Addresses of the adapters that are up and have a gateway, i.e. the ones traffic can leave on.
        private static HashSet<IPAddress> RoutedLocalAddresses()
        {
            var set = new HashSet<IPAddress>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    foreach (var ua in props.UnicastAddresses)
                        if (!ua.Address.IsIPv6LinkLocal) set.Add(ua.Address);
                }
            }
            catch (NetworkInformationException) { }
            return set;
        }

        private string FriendlyConnectionState(RTCPeerConnectionState s) => s switch
        {
            RTCPeerConnectionState.connected => "Connected",
            RTCPeerConnectionState.disconnected => "Connection interrupted — waiting for it to recover…",
            RTCPeerConnectionState.failed => "Connection failed.",
            RTCPeerConnectionState.closed => "Disconnected.",
            _ => "Connecting…",
        };

        // Every received data-channel byte counts toward the session's metered usage.
        private void AddRx(int bytes)
        {
            if (bytes > 0) Interlocked.Add(ref _sessionRxBytes, bytes);
        }

        // ---- signalling ----

        private async Task SendWsMessage(string msg)
        {
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                Log("WS send skipped (socket not open)");
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(msg);
            // ClientWebSocket allows one send at a time; candidates, the answer and proofs race.
            await _wsSendLock.WaitAsync();
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
            }
            catch (Exception ex)
            {
                Log("WS send failed: " + ex.Message);
            }
            finally
            {
                _wsSendLock.Release();
            }
        }

        // The bearer for the LAN host: the --token given, else one the host issues for --paircode.
        private async Task<string?> AcquireAccessTokenAsync(CancellationToken ct)
        {
            if (!string.IsNullOrEmpty(_presetToken)) return _presetToken;
            if (string.IsNullOrEmpty(_pairCode)) return null;
            try
            {
                using var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, _, _, _) => true, // PC's self-signed cert
                };
                var cert = EmbeddedCerts.TryLoadClientCertificate();
                if (cert is not null) handler.ClientCertificates.Add(cert);
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
                var body = JsonSerializer.Serialize(new
                {
                    code = _pairCode,
                    viewer = Environment.MachineName,
                    devicePub = DeviceKey.PublicKeyBase64(),
                });
                using var resp = await http.PostAsync(BaseUrl + "pair", new StringContent(body, Encoding.UTF8, "application/json"), ct);
                var text = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    Log($"[Pair] pair code refused: HTTP {(int)resp.StatusCode}");
                    return null;
                }
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                string? token = TryString(root, "token");
                // Pairing is the moment the PC's key becomes known by a code the user typed, so it
                // is pinned here; an existing pin is kept (HostTrust.Pin without replace).
                string? pub = TryString(root, "pub");
                if (!string.IsNullOrEmpty(pub)) HostTrust.Pin(HostTrustKey, pub, TryString(root, "kex") ?? "", false);
                Log("[Pair] pair code accepted" + (token == null ? " but no token came back" : ""));
                return token;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Log("[Pair] pairing failed: " + ex.Message);
                return null;
            }
        }

        // The LAN host's dk_req: sign the LAN proof with this device's key and send it back.
        private async Task SendDeviceKeyProofAsync(string msg)
        {
            var proof = DeviceKey.Proof(msg);
            if (proof is null)
            {
                Log("[DeviceKey] LAN: no device key available; proof not sent");
                return;
            }
            var (pub, sig) = proof.Value;
            await SendWsMessage(JsonSerializer.Serialize(new { type = "dk", pub, sig }));
        }

        // The LAN host's dk_fail, shown as the auth channel's dk_fail is.
        private void ShowDeviceKeyRefused(string why)
        {
            StatusText.Text = string.IsNullOrWhiteSpace(why) ? "This device isn't approved on the PC." : why;
        }

        // ss_subscribed carries the host's own description; its name labels this session (title
        // fallback, recordings, browse history).
        private void CaptureHostPlatform(JsonElement root)
        {
            string? platform = TryString(root, "platform") ?? TryString(root, "hostPlatform");
            string? name = TryString(root, "hostName") ?? TryString(root, "deviceName") ?? TryString(root, "pcName");
            if (!string.IsNullOrWhiteSpace(name)) _hostName = name;
            Log($"[Host] platform={platform ?? "(not given)"} name={name ?? "(not given)"}");
        }

        private async Task RefreshHostTitleAsync(string conn, string token)
        {
            string name = await ConnectByIdClient.FetchHostnameAsync(conn, token);
            if (string.IsNullOrWhiteSpace(name)) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // A newer connection may have started while the name was fetched.
                if (!string.Equals(_connId, conn, StringComparison.Ordinal)) return;
                _hostName = name;
                // The free-session countdown lives after its marker and is kept.
                string title = Title ?? "";
                int idx = title.IndexOf(FreeSessionTitleMarker, StringComparison.Ordinal);
                string countdown = idx >= 0 ? title.Substring(idx) : "";
                Title = $"Desktop Share — {name} (Connection {conn}){countdown}";
                Log("[ConnectById] host name: " + name);
            });
        }

        // A new sender starts from automatic quality: the host scales to the size this viewer
        // reports, and the loss-driven requests made to the previous sender are forgotten.
        private void ResetQualityModeToAuto()
        {
            _renderSizeReportEnabled = true;
            _lastReportedRenderW = 0;
            _lastReportedRenderH = 0;
            _lastRenderSizeReportMs = 0;
            Interlocked.Exchange(ref _packetLossCount, 0);
            Interlocked.Exchange(ref _intraRefreshLossCount, 0);
            Interlocked.Exchange(ref _lastIntraRefreshRequestMs, 0);
            _senderIntraRefreshActive = false;
            Log("[Quality] auto (render-size driven)");
        }

        // ---- Connect-by-ID tier ----

        // requestConnection's cbi snapshot: a locked (free, unattended) session gets the premium
        // features refused and a countdown to the end of its free time.
        private void ApplyCbiTier(ConnectByIdClient.CbiInfo? cbi)
        {
            _cbiLocked = cbi?.Locked == true;
            _cbiWarned1 = _cbiWarned5 = false;
            long remainingMs = cbi == null || cbi.AttendedFree ? 0
                : cbi.UnattendedRemainingMs > 0 ? cbi.UnattendedRemainingMs : cbi.RemainingMs;
            Log($"[ConnectById] tier: locked={_cbiLocked} attendedFree={cbi?.AttendedFree == true} remaining={remainingMs}ms");
            if (remainingMs <= 0)
            {
                _cbiDeadlineUtc = null;
                _cbiTimer?.Stop();
                UpdateCbiTitle(null);
                return;
            }
            _cbiDeadlineUtc = DateTime.UtcNow.AddMilliseconds(remainingMs);
            if (_cbiTimer == null)
            {
                _cbiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _cbiTimer.Tick += CbiTimer_Tick;
            }
            _cbiTimer.Start();
            CbiTimer_Tick(_cbiTimer, EventArgs.Empty);
        }

        // True (and the user told why) when this free session has the feature locked.
        private bool CbiBlocks(string feature)
        {
            if (!_cbiLocked) return false;
            Log($"[ConnectById] '{feature}' refused: locked on this free session");
            ShowFileClipStatus($"{feature} is locked on a free Unattended session. Premium unlocks it.",
                null, false, "Upgrade", () => OpenUrl(UpgradeUrl), 8000);
            return true;
        }

        // requestConnection refused the session as commercial use of the free plan.
        private void ShowCbiCommercialUse(string? error)
        {
            Log("[ConnectById] commercial use refused: " + error);
            ShowFileClipStatus(
                (string.IsNullOrWhiteSpace(error) ? "This looks like commercial use, which the free plan doesn't cover." : error)
                + " A business plan allows it.",
                null, false, "Upgrade", () => OpenUrl(UpgradeUrl));
        }

        // ---- helpers ----

        // A string property of a JSON object, or null when it is missing or not a string.
        private static string? TryString(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        // A number from a setting (environment or file): invariant culture, '%' allowed, 0 when
        // unreadable.
        private static double ParseSettingNumber(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0d;
            return double.TryParse(s.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                && !double.IsNaN(d) && !double.IsInfinity(d) ? d : 0d;
        }

        // The nearest element of type T at or above d; Run/Paragraph content steps up the logical
        // tree, which VisualTreeHelper would throw on.
        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T hit) return hit;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }
    }
}

/*
 * Reads signaling messages from the WebSocket in `_ws`, joins each one's frames into a single
 * UTF-8 JSON text, and dispatches on its "type" field. The handlers cover sender discovery and
 * subscription, the secret-key gate, the device-key proof, the host-key trust check, and the
 * WebRTC offer and ICE candidates for `_pc`. Handlers share fields such as `_senderId`,
 * `_subscribeSent`, `_accountSecretKey`, `_hkLanNonce` and `_pendingSecretSenderId`, and post UI
 * changes through `Dispatcher.InvokeAsync`. The file also declares Win32 structs, COM
 * drag-and-drop interfaces and a keyboard-hook delegate for interop.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SIPSorcery.Net;

namespace LorveLor {
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles one message per outer pass and stops on cancellation, on a Close message, or
        /// once the socket is no longer Open. Cancellation ends the loop silently; any other
        /// exception is logged and shown in the status text.
        /// </summary>
        private async Task SignalingLoopAsync(CancellationToken ct)
        {
            // The buffer keeps any size it grows to, so later large messages are read without
            // resizing again.
            var buffer = new byte[65536];
            try
            {
                while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
                {
                    var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // A message may come in several frames or outgrow the buffer (a long offer),
                    // so its parts are gathered, growing the buffer, until EndOfMessage.
                    int count = result.Count;
                    while (!result.EndOfMessage)
                    {
                        // The buffer doubles only when it is full. For example, once all 65536
                        // bytes are used it becomes 131072, and the next receive writes into the
                        // 65536 free bytes starting at offset 65536.
                        if (count == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), ct);
                        count += result.Count;
                    }

                    var json = Encoding.UTF8.GetString(buffer, 0, count);
                    // Malformed JSON throws here, and the outer catch then ends the loop.
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // Returns null when the field is missing or not a string, where `GetString`
                    // would throw on a wrong kind.
                    string? Str(string name) =>
                        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

                    // Messages without a type are skipped. A non-string type makes `GetString`
                    // throw into the outer catch.
                    if (!root.TryGetProperty("type", out var typeEl)) continue;
                    var type = typeEl.GetString();
                    Log("WS recv: " + type);

                    switch (type)
                    {
                        case "ss_sender_available":
                            if (root.TryGetProperty("senderId", out var senderIdEl))
                            {
                                await SubscribeToSenderOnce(senderIdEl.GetString());
                                SetWaitingStatus("PC found. Waiting for the screen to start…");
                            }
                            break;

                        case "secret_key_lock":
                        {
                            // The stored key is dropped so it is not sent again. The wait falls
                            // back to 120 seconds when "sec" is missing or not a number.
                            _accountSecretKey = null;
                            int sec = root.TryGetProperty("sec", out var secEl) && secEl.ValueKind == JsonValueKind.Number ? secEl.GetInt32() : 120;
                            Dispatcher.InvokeAsync(() => ShowReconnectButton($"Too many wrong secret-key attempts. Try again in {sec}s."));
                            break;
                        }

                        case "ss_subscribed":
                            CaptureHostPlatform(root);
                            SetWaitingStatus("Connected. Waiting for the screen to start…");
                            break;

                        case "ss_senders":
                            // Only the first listed sender is used.
                            if (root.TryGetProperty("senders", out var senders) && senders.GetArrayLength() > 0)
                            {
                                await SubscribeToSenderOnce(senders[0].GetString());
                                SetWaitingStatus("Connected. Waiting for the screen to start…");
                            }
                            else
                            {
                                Log("No senders available.");
                                // With no sender listed, both the chosen sender and the subscribe
                                // flag are cleared.
                                _senderId = null;
                                _subscribeSent = false;
                                Dispatcher.InvokeAsync(() => StatusText.Text = "No PC is sharing right now. Waiting…");
                            }
                            break;

                        case "ss_sender_stopped":
                            Dispatcher.InvokeAsync(HandleSenderStopped);
                            break;

                        case "ss_error":
                        {
                            // The fallback text applies only when "message" is absent; a JSON null
                            // still yields null.
                            var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "Unknown error";
                            Log("ss_error from server: " + message);
                            Dispatcher.InvokeAsync(() => ShowReconnectButton("Couldn’t connect. Tap Reconnect."));
                            Log("Signaling error message: " + message);
                            break;
                        }

                        case "ss_signal":
                            if (root.TryGetProperty("signal", out var signal))
                            {
                                // `GetProperty` throws when "type" is missing, which ends the loop
                                // through the outer catch.
                                var signalType = signal.GetProperty("type").GetString();
                                switch (signalType)
                                {
                                    case "offer":
                                        // The relay data is applied before the offer's SDP is
                                        // handled.
                                        ApplyServerRelayIfPresent(signal);
                                        await HandleOffer(signal.GetProperty("sdp").GetString());
                                        break;

                                    case "ice-candidate":
                                    {
                                        var candidate = signal.GetProperty("candidate").GetString();
                                        // An empty candidate string marks the end of candidates in
                                        // WebRTC and is not added.
                                        if (string.IsNullOrEmpty(candidate)) break;
                                        // A missing "sdpMid" defaults to "0" and a missing
                                        // "sdpMLineIndex" to 0. A present index such as 1 is cast
                                        // to ushort 1.
                                        var sdpMid = signal.TryGetProperty("sdpMid", out var midEl) ? midEl.GetString() : "0";
                                        var sdpMLineIndex = (ushort)(signal.TryGetProperty("sdpMLineIndex", out var idxEl) ? idxEl.GetInt32() : 0);
                                        // When no peer connection exists, the candidate is
                                        // dropped.
                                        _pc?.addIceCandidate(new RTCIceCandidateInit
                                        {
                                            candidate = candidate,
                                            sdpMid = sdpMid,
                                            sdpMLineIndex = sdpMLineIndex
                                        });
                                        break;
                                    }
                                }
                            }
                            break;

                        case "dk_req":
                            if (root.TryGetProperty("n", out var nonceEl) && nonceEl.ValueKind == JsonValueKind.String)
                            {
                                // The proof is built from the nonce here, then sent on the thread
                                // pool without awaiting, so receiving continues at once.
                                var dkMessage = DeviceKey.LanMessage(nonceEl.GetString());
                                Task.Run(() => SendDeviceKeyProofAsync(dkMessage));
                            }
                            break;

                        case "dk_ok":
                            Log("[DeviceKey] LAN: accepted by the PC");
                            break;

                        case "hk":
                        {
                            // The pending nonce is read and cleared together, so each nonce checks
                            // at most one "hk" message; with no pending nonce the message is
                            // ignored.
                            var lanNonce = _hkLanNonce;
                            _hkLanNonce = null;
                            if (lanNonce == null) break;
                            // An empty kex stands in when absent, so the same value goes both to
                            // `Check` and into the signed LAN message.
                            var kex = Str("kex") ?? "";
                            var outcome = HostTrust.Check(HostTrustKey, Str("pub"), kex, Str("sig"), HostTrust.LanMessage(lanNonce, kex));
                            Dispatcher.InvokeAsync(() => ReportHostTrust(outcome));
                            break;
                        }

                        case "dk_fail":
                        {
                            var dkFail = root.TryGetProperty("message", out var failEl) ? failEl.GetString() : null;
                            Log("[DeviceKey] LAN: refused by the PC: " + dkFail);
                            Dispatcher.InvokeAsync(() => ShowDeviceKeyRefused(dkFail));
                            break;
                        }

                        case "secret_key_required":
                            // The gate flag stays set until "secret_key_ok" clears it.
                            _wsSecretGatePending = true;
                            HandleWsSecretKeyRequired(false, -1);
                            break;

                        case "secret_key_fail":
                            _accountSecretKey = null;
                            // The remaining attempts are passed as -1 when "left" is missing or
                            // not a number.
                            HandleWsSecretKeyRequired(true, root.TryGetProperty("left", out var leftEl) && leftEl.ValueKind == JsonValueKind.Number ? leftEl.GetInt32() : -1);
                            break;

                        case "secret_key_ok":
                            _wsSecretGatePending = false;
                            Dispatcher.InvokeAsync(() => StatusText.Text = "Secret key accepted…");
                            // A sender held back by the secret gate is subscribed once the key is
                            // accepted; otherwise the sender list is requested again.
                            if (_pendingSecretSenderId != null)
                            {
                                var pendingId = _pendingSecretSenderId;
                                _pendingSecretSenderId = null;
                                await SubscribeToSenderOnce(pendingId);
                            }
                            else
                            {
                                await SendWsMessage(JsonSerializer.Serialize(new { type = "ss_list_senders" }));
                            }
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The full exception, stack included, goes to the log; only the short message is
                // logged a second time below.
                Log($"Signaling loop error: {ex}");
                Dispatcher.InvokeAsync(() => StatusText.Text = "Lost connection to the signaling service. Please try again.");
                Log("Signaling error: " + ex.Message);
            }
        }

        /// <summary>
        /// Field order and sizes follow the Win32 bitmap header, since structs are laid out
        /// sequentially for marshaling.
        /// </summary>
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        private enum ConflictChoice
        {
            /// <summary>
            /// `None` is 0, so `default(ConflictChoice)` means no choice was made.
            /// </summary>
            None = 0,
            Replace = 1,
            Skip = 2,
            Cancel = 3,
        }

        private struct ICONINFO
        {
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, matching this struct's
            /// layout.
            /// </summary>
            public bool fIcon;
            public uint xHotspot;
            public uint yHotspot;
            public nint hbmMask;
            public nint hbmColor;
        }

        /// <summary>
        /// `PreserveSig` makes each method return its HRESULT as an int instead of throwing. The
        /// method order must match the interface's vtable order.
        /// </summary>
        [ComImport]
        [Guid("00000121-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDropSource
        {
            [PreserveSig]
            int QueryContinueDrag(int fEscapePressed, uint grfKeyState);
            [PreserveSig]
            int GiveFeedback(uint dwEffect);
        }

        /// <summary>
        /// The points are passed by ref so COM receives a pointer to the structure.
        /// </summary>
        [ComImport]
        [Guid("4657278B-411B-11D2-839A-00C04FD918D0")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDropTargetHelper
        {
            [PreserveSig]
            int DragEnter(nint hwndTarget, System.Runtime.InteropServices.ComTypes.IDataObject pDataObject, ref POINT_DD ppt, int dwEffect);
            [PreserveSig]
            int DragLeave();
            [PreserveSig]
            int DragOver(ref POINT_DD ppt, int dwEffect);
            [PreserveSig]
            int Drop(System.Runtime.InteropServices.ComTypes.IDataObject pDataObject, ref POINT_DD ppt, int dwEffect);
            [PreserveSig]
            int Show(bool fShow);
        }

        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            /// <summary>
            /// `nint` keeps this field pointer-sized on both 32-bit and 64-bit processes.
            /// </summary>
            public nint dwExtraInfo;
        }

        /// <summary>
        /// Matches the low-level keyboard hook callback: a hook code, the message as wParam, and
        /// lParam pointing to a `KBDLLHOOKSTRUCT`.
        /// </summary>
        private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Five POINT fields in Win32 order, so a pointer from a window message can be marshaled
        /// into this struct.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct MONITORINFO
        {
            /// <summary>
            /// Win32 requires `cbSize` to be set to the struct's size before the monitor-info call
            /// fills the rest.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Same layout as POINT, declared as its own type for the drag-and-drop signatures.
        /// </summary>
        private struct POINT_DD
        {
            public int X;
            public int Y;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Same layout as RECT, declared as a separate type.
        /// </summary>
        private struct RECT_DD
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}

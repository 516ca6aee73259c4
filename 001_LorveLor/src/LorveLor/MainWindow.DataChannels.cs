/*
 * Handles the remote peer's WebRTC data channels and the window state tied to the connection.
 * OnRemoteDataChannel routes each channel by its label to input, clipboard, audio, QOI video,
 * tiled video, chat, voice or host-key handling, and moves UI work onto the window's dispatcher.
 * ApplyPeerConnectionState reacts only to the current connection: it updates the status text and
 * either resets auto-reconnect or tears the session down. ApplyD3D11HostLayout fits the native
 * video host into its parent and sizes the window once. RunDragOutAsync asks the host for a file
 * list and turns it into a local OLE drag of virtual files, then resets the drag state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SIPSorcery.Net;     // RTCPeerConnection, RTCDataChannel, etc.
using GarteNo;

namespace LorveLor
    {
    public partial class MainWindow : Window
        {
        /// <summary>
        /// Wires up a channel the remote peer opened, chosen by its label. Each known label stores
        /// the channel in its field where one exists and attaches open, close and message handlers.
        /// When the channel is already open on arrival, the same startup steps run at once. Unknown
        /// labels are only logged.
        /// </summary>
        private void OnRemoteDataChannel(RTCDataChannel dc)
            {
            Log($"DataChannel opened by remote: label='{dc.label}' state={dc.readyState}");
            switch (dc.label)
                {
                case "input":
                    _inputDc = dc;
                    // On open, the viewer sends fixed messages to the host through SendInput. It
                    // then starts the render-size report burst on the UI thread and calls
                    // SyncCapsLockToHost.
                    dc.onopen += () =>
                    {
                    Log("Input DC OPEN");
                    SendInput(new byte[] { 27, 1 });
                    Log("Sent viewer capability: explicit mouse button up/down");
                    SendInput(new byte[] { 22 });
                    Dispatcher.InvokeAsync(StartRenderSizeReportBurst);
                    SyncCapsLockToHost();
                    };
                    dc.onclose += () => Log("Input DC closed");
                    // Each message is counted through AddRx, with null counted as zero bytes. The
                    // input handler is then called directly on the callback thread, without the
                    // dispatcher hop the clipboard channel uses.
                    dc.onmessage += (_, _, data) =>
                    {
                    AddRx(data != null ? data.Length : 0);
                    HandleInputDcMessage(data);
                    };
                    // The handlers above only cover a later open. If the channel is already open
                    // when it arrives, the startup runs here instead, and this path also sends one
                    // more single-byte message.
                    if (dc.readyState != RTCDataChannelState.open)
                        {
                        break;
                        }
                    Log("Input DC already open; starting viewer capability + render-size report burst");
                    SendInput(new byte[] { 27, 1 });
                    Log("Sent viewer capability: explicit mouse button up/down");
                    SendInput(new byte[] { 22 });
                    SendInput(new byte[] { 48 });
                    Dispatcher.InvokeAsync(StartRenderSizeReportBurst);
                    SyncCapsLockToHost();
                    break;

                case "chat":
                    AttachChatChannel(dc);
                    break;

                case "voice":
                    AttachVoiceChannel(dc);
                    break;

                case "clipboard":
                    _clipboardDc = dc;
                    // Every clipboard start, stop and message handler in this case is marshalled
                    // to the dispatcher, so the clipboard calls made here run on the UI thread.
                    dc.onopen += () => Dispatcher.InvokeAsync(() =>
                    {
                    Log("Clipboard DC OPEN");
                    StartClipboardSync();
                    RequestHostClipboardCaps();
                    TryRecordLocalClipboardFiles();
                    });
                    dc.onclose += () => Dispatcher.InvokeAsync(() =>
                    {
                    Log("Clipboard DC closed");
                    StopClipboardSync();
                    // The field is cleared only if it still holds this channel. That way a late
                    // close from an older channel cannot null a newer one that replaced it. The
                    // QOI and auth cases use the same check.
                    if (ReferenceEquals(_clipboardDc, dc))
                        {
                        _clipboardDc = null;
                        }
                    });
                    dc.onmessage += (_, _, data) =>
                    {
                    AddRx(data?.Length ?? 0);
                    Dispatcher.InvokeAsync(() => HandleClipboardDcMessage(data));
                    };
                    if (dc.readyState != RTCDataChannelState.open)
                        {
                        break;
                        }
                    Dispatcher.InvokeAsync(() =>
                    {
                    Log("Clipboard DC already open");
                    StartClipboardSync();
                    RequestHostClipboardCaps();
                    TryRecordLocalClipboardFiles();
                    });
                    break;

                case "audio":
                    _audioDc = dc;
                    // The audio player is created on open and disposed on close, both through the
                    // dispatcher. Incoming audio data is submitted directly from the callback.
                    dc.onopen += () =>
                    {
                    Log("Audio DC OPEN");
                    Dispatcher.InvokeAsync(EnsureAudioPlayer);
                    };
                    dc.onclose += () =>
                    {
                    Log("Audio DC closed");
                    Dispatcher.InvokeAsync(() => DisposeAudioPlayer());
                    };
                    dc.onmessage += (_, _, data) =>
                    {
                    AddRx(data != null ? data.Length : 0);
                    SubmitRemoteAudio(data);
                    };
                    if (dc.readyState != RTCDataChannelState.open)
                        {
                        break;
                        }
                    Log("Audio DC already open");
                    Dispatcher.InvokeAsync(EnsureAudioPlayer);
                    break;

                case "video-qoi":
                    Log("QOI: Entering video-qoi datachannel case");
                    _qoiDc = dc;
                    // The QOI decoder is created once and reused by later video-qoi channels. If
                    // construction throws, the field stays null and the message handler below
                    // silently drops frames through the null-conditional call. Decoded frames are
                    // delivered with Dispatcher.Invoke, which blocks the decoding thread until
                    // OnQoiFrameDecoded has run on the UI thread.
                    if (_qoiHandler == null)
                        {
                        try
                            {
                            Log("QOI: Initializing QOI handler");
                            _qoiHandler = new QoiStreamHandler(
                                (framePtr, width, height) => Dispatcher.Invoke(() => OnQoiFrameDecoded(framePtr, width, height)),
                                msg => Dispatcher.Invoke(() => Log(msg)));
                            Log("QOI handler initialized");
                            }
                        catch (Exception ex)
                            {
                            Log("QOI: FAILED to init handler: " + ex.Message);
                            _qoiHandler = null;
                            }
                        }
                    else
                        {
                        Log("QOI: Handler already initialized");
                        }
                    dc.onopen += () => Log("QOI DC OPEN");
                    dc.onclose += () =>
                    {
                    Log("QOI DC closed");
                    if (ReferenceEquals(_qoiDc, dc))
                        {
                        _qoiDc = null;
                        }
                    };
                    dc.onmessage += (_, _, data) =>
                    {
                    AddRx(data != null ? data.Length : 0);
                    // Null and empty messages are counted but never passed to the decoder.
                    if (data != null && data.Length != 0)
                        {
                        _qoiHandler?.ProcessQoiFrame(data);
                        }
                    };
                    if (dc.readyState != RTCDataChannelState.open)
                        {
                        break;
                        }
                    Log("QOI DC already open");
                    break;

                case "video":
                    dc.onopen += () => Log("Video DC OPEN");
                    dc.onclose += () => Log("Video DC closed");
                    dc.onmessage += (_, _, data) =>
                    {
                    AddRx(data != null ? data.Length : 0);
                    // Messages are routed by their first byte: 'T' goes to tile chunks, 'U' to
                    // tile clears and 'V' to video chunks. Anything else, including null or empty
                    // data, falls through to the input handler. This channel is not stored in a
                    // field.
                    if (data != null && data.Length != 0 && data[0] == (byte)'T')
                        {
                        HandleTileChunk(data);
                        return;
                        }
                    if (data != null && data.Length != 0 && data[0] == (byte)'U')
                        {
                        HandleTileClear(data);
                        return;
                        }
                    if (data != null && data.Length != 0 && data[0] == (byte)'V')
                        {
                        HandleVideoDcChunk(data);
                        return;
                        }
                    HandleInputDcMessage(data);
                    };
                    break;

                case "auth":
                    _authDc = dc;
                    dc.onclose += () =>
                    {
                    if (ReferenceEquals(_authDc, dc))
                        {
                        _authDc = null;
                        }
                    };
                    dc.onmessage += (_, _, data) => Dispatcher.InvokeAsync(() => HandleAuthDcMessage(data));
                    Action sendHostKeyRequest = () =>
                    {
                    // A fresh nonce is generated and kept in _hkNonce each time the request is
                    // sent. Any exception from send is swallowed, so a failed request is neither
                    // retried nor logged here.
                    _hkNonce = HostTrust.NewNonce();
                    try
                        {
                        dc.send(JsonSerializer.Serialize(new { t = "hk_req", nonce = _hkNonce }));
                        }
                    catch
                        {
                        }
                    };
                    // The host-key request goes out immediately if the channel is already open,
                    // otherwise on its open event.
                    if (dc.readyState == RTCDataChannelState.open)
                        {
                        sendHostKeyRequest();
                        break;
                        }
                    dc.onopen += sendHostKeyRequest;
                    break;

                default:
                    Log("Unknown DataChannel '" + dc.label + "' ignored.");
                    break;
                }
            }

        private void ShowNegotiatingStatus()
            {
            StatusText.Text = "Negotiating…";
            }

        private void ShowStartFailedStatus()
            {
            StatusText.Text = "Couldn’t start the screen. Please try again.";
            }

        /// <summary>
        /// Events from a peer connection that is no longer _pc are ignored, so a stale connection
        /// cannot overwrite the status or trigger a teardown. Reaching connected resets the
        /// reconnect attempt counter and cancels any pending auto-reconnect.
        /// </summary>
        private void ApplyPeerConnectionState(RTCPeerConnection handlerPc, RTCPeerConnectionState state)
            {
            if (!ReferenceEquals(handlerPc, _pc))
                {
                return;
                }
            StatusText.Text = FriendlyConnectionState(state);
            if (state == RTCPeerConnectionState.connected)
                {
                HideReconnectButton();
                _autoReconnectAttempts = 0;
                _autoReconnectCts?.Cancel();
                _autoReconnectCts = null;
                }
            else if (state == RTCPeerConnectionState.failed)
                {
                // ICE gave up on this connection: tear it down and let the auto-reconnect backoff
                // bring the session back.
                Disconnect(false);
                }
            }

        /// <summary>
        /// Builds a combo item whose Content is the display text and whose Tag carries the value
        /// string.
        /// </summary>
        private static ComboBoxItem MakeComboItem(string content, string tag, Style itemStyle)
            {
            var item = new ComboBoxItem();
            item.Content = content;
            item.Tag = tag;
            item.Style = itemStyle;
            return item;
            }

        /// <summary>
        /// A monitor counts as current only by its Index matching _currentMonitorIndex; no other
        /// field is compared.
        /// </summary>
        private bool IsCurrentMonitor(MonitorEntry m)
            {
            return m.Index == _currentMonitorIndex;
            }

        /// <summary>
        /// Rewrites the status only while the current connection is connected. In any other state
        /// the existing text is left as is.
        /// </summary>
        private void RefreshConnectedStatus()
            {
            if (_pc != null && _pc.connectionState == RTCPeerConnectionState.connected)
                {
                StatusText.Text = FriendlyConnectionState(RTCPeerConnectionState.connected);
                }
            }

        /// <summary>
        /// Converts the video's device pixels to DIPs and adds room for the window chrome. For
        /// example, 1920x1080 at DPI scale 1.5 gives 1280+40 = 1320 wide by 720+100 = 820 high.
        /// </summary>
        private void AutoSizeWindowForVideo(int w, int h)
            {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;
            Width = w / scaleX + 40;
            Height = h / scaleY + 100;
            Log($"[Render] Auto-sized window to {Width:F0}x{Height:F0} for video {w}x{h} (DPI scale {scaleX:F2}x{scaleY:F2})");
            }

        private void ApplyD3D11HostLayout(int w, int h)
            {
            // The layout source only grows. It is set on the first frame, or when a decoded
            // frame's area exceeds it, so a 1280x720 frame after a 1920x1080 source keeps the
            // 1920x1080 layout. The report burst is queued at Background priority only when an
            // existing source is replaced.
            if (_layoutSourceW <= 0 || _layoutSourceH <= 0 || w * h > _layoutSourceW * _layoutSourceH)
                {
                bool hadSource = _layoutSourceW > 0;
                _layoutSourceW = w;
                _layoutSourceH = h;
                Log($"[D3D11VideoWindow] Stable layout source set to {_layoutSourceW}x{_layoutSourceH} from decoded frame {w}x{h}");
                if (hadSource)
                    {
                    Dispatcher.BeginInvoke(new Action(StartRenderSizeReportBurst), DispatcherPriority.Background);
                    }
                }

            var parent = D3D11WindowHost.Parent as FrameworkElement;
            double availW = parent?.ActualWidth ?? 0;
            double availH = parent?.ActualHeight ?? 0;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;
            // The source size is converted from device pixels to DIPs so it can be compared with
            // WPF layout sizes.
            double srcW = _layoutSourceW / scaleX;
            double srcH = _layoutSourceH / scaleY;

            // If the parent is missing or not yet measured, the host keeps its current size and
            // margin. Only the one-time window auto-size and the report still run.
            if (availW >= 1 && availH >= 1)
                {
                double scale = Math.Min(availW / srcW, availH / srcH);
                // Native size is kept when the fit scale is at least 0.98, unless scale-to-fit is
                // on and the video could grow. With a 1920x1080 DIP source and 1600x900 available,
                // the scale is 0.833 and the host becomes 1600x900. With 2000x1200 available and
                // scale-to-fit off, the scale is 1.04, so the host stays native with margins
                // 40,60.
                if (scale >= 0.98 && !(_scaleToFit && scale > 1))
                    {
                    D3D11WindowHost.Width = srcW;
                    D3D11WindowHost.Height = srcH;
                    }
                else
                    {
                    D3D11WindowHost.Width = Math.Max(1, Math.Round(srcW * scale));
                    D3D11WindowHost.Height = Math.Max(1, Math.Round(srcH * scale));
                    }
                double hostW = D3D11WindowHost.Width;
                double hostH = D3D11WindowHost.Height;
                // The host is centered manually with left and top margins. These are clamped at 0,
                // because a native-size host kept at a scale between 0.98 and 1 can be slightly
                // larger than the space available.
                double marginX = Math.Max(0, Math.Round((availW - hostW) / 2));
                double marginY = Math.Max(0, Math.Round((availH - hostH) / 2));
                D3D11WindowHost.HorizontalAlignment = HorizontalAlignment.Left;
                D3D11WindowHost.VerticalAlignment = VerticalAlignment.Top;
                D3D11WindowHost.Margin = new Thickness(marginX, marginY, 0, 0);
                Log($"[D3D11VideoWindow] layout: scaleToFit={_scaleToFit} win={ActualWidth:F0}x{ActualHeight:F0} videoHost={VideoHost.ActualWidth:F0}x{VideoHost.ActualHeight:F0} avail={availW:F0}x{availH:F0} host={hostW:F0}x{hostH:F0} margin={marginX:F0},{marginY:F0} state={WindowState} src={_layoutSourceW}x{_layoutSourceH}");
                }

            // The window is auto-sized only once, on the first layout, with 40 and 120 DIP
            // allowances around the source size. Later source changes do not resize the window.
            if (!_windowAutoSized)
                {
                _windowAutoSized = true;
                Width = srcW + 40;
                Height = srcH + 120;
                Log($"[D3D11VideoWindow] Auto-sized window to {Width:F0}x{Height:F0} for layout source {_layoutSourceW}x{_layoutSourceH} (decoded {w}x{h}, DPI scale {scaleX:F2}x{scaleY:F2})");
                }
            // A render-size report is scheduled after every layout pass, whether or not the size
            // changed.
            ScheduleRenderSizeReport();
            }

        /// <summary>
        /// Asks the host to begin a drag-out of the files it has selected and waits for its reply.
        /// The returned entries become a local virtual-file offer, which is dragged with OLE
        /// DoDragDrop while the local left button is still held. Status messages explain each way
        /// the drag can end without a drop.
        /// </summary>
        private async Task RunDragOutAsync(DragOutState st)
            {
            try
                {
                // When clipboard transfer is locked, the drag is refused through CbiBlocks and no
                // request is sent to the host; the finally still resets the press and the drag.
                if (_cbiLocked)
                    {
                    _ = Dispatcher.BeginInvoke((Func<bool>)(() => CbiBlocks("Dragging files off the PC")));
                    return;
                    }

                string line =
                    JsonSerializer.Serialize(new { type = "dragout_begin", id = st.Id });
                JsonElement? j;
                // If an early reply is already held in _dragOutEarly, it is used at once without
                // waiting. The begin request still goes out in the background, and its later reply
                // is only logged as a host cancel.
                if (_dragOutEarly.HasValue)
                    {
                    j = _dragOutEarly;
                    _ = AwaitDragOutReplyAsync(st.Id, line).ContinueWith(t =>
                    {
                    var reply = t.Result;
                    string msg = reply != null && reply.Value.TryGetProperty("error", out var e) ? "[DragOut] Host cancel: " + e.GetString() : "[DragOut] Host drag cancelled";
                    MainWindow.Log(msg);
                    }, TaskScheduler.Default);
                    }
                else
                    {
                    j = await AwaitDragOutReplyAsync(st.Id, line);
                    }
                // A null reply means the host did not answer in time, so nothing is dragged.
                if (j == null)
                    {
                    Log("[DragOut] The host didn't answer");
                    return;
                    }

                JsonElement je = j.Value;

                if (je.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                    {
                    Log($"[DragOut] Nothing to drag out: {err.GetString()}");
                    return;
                    }

                // A reply flagged as truncated is refused with a status pointing to the Files tab,
                // instead of dragging a partial list.
                if (je.TryGetProperty("truncated", out var trunc) && trunc.ValueKind == JsonValueKind.True)
                    {
                    ShowFileClipStatus("Over 1,000 files — use the Files tab to copy them", null, false, null, null, 6000);
                    return;
                    }

                var entries = ParseRemoteEntries(je);
                if (entries.Count == 0)
                    {
                    return;
                    }

                // Waiting for the host can take a while. If the user has already let go, or the
                // button is no longer down, starting a drag would have nothing to follow.
                if (st.LocalReleased || !IsLocalLeftButtonDown())
                    {
                    ShowFileClipStatus("Released before the files arrived — drag them out again", null, false, null, null, 5000);
                    return;
                    }

                (string stage, List<GarteNo.VirtualFileClipboard.Item> items, VirtualOffer offer) = BuildLocalVirtual(entries);
                EnsureLocalPullHook();
                // The offer is registered under its stage key before the drag starts, replacing
                // any earlier offer with the same stage.
                _localOffersByStage[stage] = offer;
                // The browse client is ensured only when a Firebase link exists, or when the LAN
                // fast path is on and an access token is present.
                if (_firebase != null || (_lanFastPath && !string.IsNullOrEmpty(_accessToken)))
                    {
                    EnsureBrowseClient();
                    }
                Log($"[DragOut] Dragging {offer.Count} file(s), {offer.Total} bytes out locally ({stage})");

                // _localDragOutRunning is true only for the duration of DoDragDrop, and the inner
                // finally resets it even if the drag throws.
                _localDragOutRunning = true;
                int effect;
                try
                    {
                    var ido = GarteNo.VirtualFileClipboard.CreateDataObject(stage, items);
                    GarteNo.DragImage.Apply(ido, ParseDragImage(je));
                    // The pointer may be standing still outside the window; OLE's drag loop finds
                    // the target under it only on a move.
                    NudgeCursor();
                    int hr = DoDragDrop(ido, new LocalDropSource(), DROPEFFECT_COPY, out effect);
                    Log($"[DragOut] Local drag ended hr=0x{hr:X8} effect={effect}");
                    }
                finally
                    {
                    _localDragOutRunning = false;
                    }
                // When nothing took the files, the offer is dropped only if it was never sent. An
                // offer a target has already started on stays registered.
                if (effect == DROPEFFECT_NONE)
                    {
                    if (offer.State == VirtualOffer.NotSent)
                        {
                        _localOffersByStage.Remove(stage);
                        }

                    ShowFileClipStatus("Nothing here took the files", null, false, null, null, 3000);
                    }
                }
            catch (Exception ex)
                {
                Log($"[DragOut] Failed: {ex.Message}");
                ShowFileClipStatus($"Couldn't drag the files out: {ex.Message}", null, false, null, null, 6000);
                }
            finally
                {
                // This finally runs on every exit, including the locked-transfer return and the
                // early returns. It clears the remote button state and the press, and it clears
                // _dragOut only if it still holds this drag, so a newer drag is left untouched.
                _remoteLeftDown = false;
                ResetDragOutPress();
                if (ReferenceEquals(_dragOut, st))
                    {
                    _dragOut = null;
                    }
                }
            }
        }
    }

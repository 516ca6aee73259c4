/*
 * Answers a WebRTC video offer and turns the incoming stream into encoded H.264 or H.265 pictures
 * written to a decode channel. HandleOffer builds the peer connection, the channels and the
 * depacketizer for the offered codec, then sends the answer over signaling. Video then comes by
 * one of two routes: whole frames through OnVideoFrameReceived, or, once connected and if the
 * offer asked for it, raw RTP packets through a reflection-hooked event into a depacketizer whose
 * per-NAL callback groups NALs into access units. Both routes share the _idrSeen gate, the frame
 * counters and _decodeChannel. OnRtpPacketLoss resets that shared state so decoding resumes at the
 * next IDR.
 */
using NAudio.Wave;
using SharpGen.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Wpf.Interop.DirectX;
using Vortice.Direct3D11;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using Image = System.Windows.Controls.Image;
using IPEndPoint = System.Net.IPEndPoint;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using JsonDocument = System.Text.Json.JsonDocument;
using JsonElement = System.Text.Json.JsonElement;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the whole answer sequence for one offer. It waits for startup work, keeps or tears
        /// down an existing connection, picks the codec and input route, rebuilds the hardware
        /// decoder if the codec changed, builds the peer connection, channels, handlers and track,
        /// then sets both descriptions and sends the answer. A failure while building the
        /// connection returns before any answer is sent.
        /// </summary>
        private async Task HandleOffer(string offerSdp)
        {
            Log($"HandleOffer: offer length={offerSdp.Length}");
            Log("Offer SDP FULL:\n" + offerSdp);
            // Waiting for both tasks means the decoder rebuild check and the ICE setup below run
            // after decoder init and the LAN probe finish, rather than racing them.
            var gate = _decoderReady;
            if (gate != null && !gate.Task.IsCompleted)
            {
                Log("[STARTUP] offer arrived before decoder init finished — waiting for it");
                await gate.Task;
            }
            var probe = _lanProbeTask;
            if (probe != null && !probe.IsCompleted)
            {
                Log("[Relay] offer arrived before the LAN probe finished — waiting for it");
                // A probe failure is swallowed; only its completion matters here.
                try { await probe; } catch { }
            }

            // The ice-ufrag is what tells a resent copy of an offer from a new one. An offer
            // without one yields null or empty and never matches.
            var offerUfrag = ExtractIceUfrag(offerSdp);
            // With a connection already present there are three outcomes: same ufrag as the last
            // answered offer keeps it; any offer while it is connected keeps it; otherwise it is
            // closed and the input and audio channels and the audio player are dropped before a
            // fresh one is built.
            if (_pc != null)
            {
                if (!string.IsNullOrEmpty(offerUfrag) &&
                    string.Equals(offerUfrag, _lastAnsweredOfferUfrag, StringComparison.Ordinal))
                {
                    Log($"Ignoring duplicate offer (same ice-ufrag={offerUfrag}); existing PC kept (state={_pc.connectionState})");
                    return;
                }
                var curState = _pc.connectionState;
                if (curState == RTCPeerConnectionState.connected)
                {
                    Log($"Ignoring duplicate offer; existing PC already connected (state={curState})");
                    return;
                }
                Log($"New offer arrived (ufrag={offerUfrag ?? "?"}, prev={_lastAnsweredOfferUfrag ?? "?"}) while PC state={curState}; tearing down stale PC and answering the latest offer.");
                try { _pc.close(); } catch { }
                _pc = null;
                _inputDc = null;
                _audioDc = null;
                DisposeAudioPlayer();
            }
            // Recorded before the new connection exists, so once it is built a resend of this same
            // offer stops at the ufrag check above.
            _lastAnsweredOfferUfrag = offerUfrag;
            Interlocked.Exchange(ref _decodeLoopStarted, 0);
            Interlocked.Exchange(ref _renderLoopStarted, 0);
            Dispatcher.InvokeAsync(ShowNegotiatingStatus);

            // Every occurrence of the SAVPF profile followed by a space is rewritten, and the
            // answer below is generated from this rewritten text.
            offerSdp = offerSdp.Replace("UDP/TLS/RTP/SAVPF ", "UDP/TLS/RTP/SAVP ");
            // HEVC is chosen if the text mentions H265/90000 anywhere, ignoring case; the VP8
            // check below can override it.
            _useHevc = offerSdp.Contains("H265/90000", StringComparison.OrdinalIgnoreCase);
            Log("Offer codec detection: " + (_useHevc ? "H.265/HEVC" : "H.264"));

            // Examples: an offer listing VP8 and H265 ends with _useHevc false and the custom
            // depacketizer off; an offer listing only H264 ends with _useHevc false and the
            // depacketizer on; one listing only H265 ends with both true.
            bool useOnVideoFrameReceivedPath = offerSdp.Contains("VP8/90000", StringComparison.OrdinalIgnoreCase);
            _useCustomH264Depacketizer = !useOnVideoFrameReceivedPath;
            if (useOnVideoFrameReceivedPath)
            {
                _useHevc = false;
                Log("Web host detected (VP8 in offer): custom depacketizer OFF, using OnVideoFrameReceived; H.264 forced.");
            }
            // A rebuild happens only when a decoder already exists and was built for the other
            // codec. If the rebuild throws, _hwDecoder and _hwDecoderIsHevc are both left null,
            // and since this check needs a non-null decoder, later offers do not retry it.
            if (_hwDecoder != null && (_hwDecoderIsHevc != _useHevc))
            {
                Log($"Rebuilding HW decoder for codec change (was hevc={_hwDecoderIsHevc}, now hevc={_useHevc}).");
                try { _hwDecoder.Dispose(); } catch { }
                _hwDecoder = null;
                _hwDecoderIsHevc = null;
                try
                {
                    _hwDecoder = new HwAcceleratedH264Decoder(_presenter, Log, _useHevc ? "hevc" : "h264");
                    _hwDecoderIsHevc = _useHevc;
                    ResetHwDecodeFallbackState();
                    Log($"HW {(_useHevc ? "HEVC" : "H.264")} decoder rebuilt: {_hwDecoder.DecoderName} (hwaccel={_hwDecoder.IsHardwareAccelerated}, sharedD3D11={_hwDecoder.IsSharedD3D11}).");

                    // A separate D3D11 video window is created only when the new decoder does not
                    // share the D3D11 device, software rendering is not forced, and no such window
                    // exists yet.
                    if (!_hwDecoder.IsSharedD3D11 && !_forceSoftwareRender && _d3d11VideoWindow == null)
                    {
                        TryInitD3D11VideoWindow();
                    }
                }
                catch (Exception ex)
                {
                    _hwDecoder = null;
                    Log($"HW {(_useHevc ? "HEVC" : "H.264")} decoder rebuild failed, falling back to software DecodeVideo: {ex.GetType().Name}: {ex.Message}");
                }
            }

            try
            {
                List<RTCIceServer> ice;
                // On the LAN fast path the ICE server list stays empty, so only host candidates
                // are gathered; otherwise the STUN server comes first, followed by the TURN
                // servers.
                if (!_lanFastPath)
                {
                    ice = new List<RTCIceServer>();
                    ice.Add(RelayServerConfig.BuildStunIceServer());
                    ice.AddRange(RelayServerConfig.BuildTurnIceServers());
                }
                else
                {
                    ice = new List<RTCIceServer>();
                }

                if (!_lanFastPath)
                {
                    Log("[Relay] ICE server list:");
                    foreach (var server in ice)
                    {
                        Log($"  - {server.urls}");
                    }
                }

                IPAddress ipv6Ip = Ipv6IceEnabled ? GetPrimaryOutboundIPv6() : null;
                // The relay-only transport policy applies only off the LAN fast path with
                // ForceTurnTcpOnly set. Binding to IPv6Any happens only when IPv6 ICE is enabled
                // and an outbound IPv6 address was found; otherwise the library's default binding
                // is kept.
                _pc = new RTCPeerConnection(new RTCConfiguration
                {
                    iceTransportPolicy = (!_lanFastPath && RelayServerConfig.ForceTurnTcpOnly) ? RTCIceTransportPolicy.relay : RTCIceTransportPolicy.all,
                    iceServers = ice,
                    X_BindAddress = ipv6Ip != null ? IPAddress.IPv6Any : null
                });
                Log($"[Relay] IPv6 ICE enabled={Ipv6IceEnabled} v6={ipv6Ip?.ToString() ?? "none"} bind={(ipv6Ip != null ? "::" : "default")}");
                Log(_lanFastPath
                    ? "[Relay] LAN fast path enabled; using host-only ICE candidates"
                    : $"[Relay] Using STUN+TURN host={RelayServerConfig.Host}:{RelayServerConfig.Port} source={RelayServerConfig.Source}");
                if (!_lanFastPath && RelayServerConfig.ForceTurnTcpOnly)
                {
                    Log("[Relay] TURN TCP-only: relay candidates are TCP; direct (host/srflx) still allowed and preferred, TCP relay is fallback");
                }
            }
            catch (Exception ex)
            {
                // Ending here sends no answer, and _pc stays null, so a resend of the same offer
                // gets a full new attempt.
                Log($"RTCPeerConnection ctor failed: {ex}");
                Dispatcher.InvokeAsync(ShowStartFailedStatus);
                Log("WebRTC init error: " + ex.Message);
                return;
            }

            // Both channels are recreated for each offer and have a single writer. The decode
            // channel has two readers: the decode loop, and packet-loss recovery, which drains it
            // on the receive thread. The render channel keeps at most 8 frames and drops the
            // oldest one when full, so display stays current rather than falling behind.
            _decodeChannel = System.Threading.Channels.Channel.CreateUnbounded<(byte[] Nal, bool IsIdr, long TimestampMs)>(
                new System.Threading.Channels.UnboundedChannelOptions { SingleWriter = true, SingleReader = false });
            _renderChannel = System.Threading.Channels.Channel.CreateBounded<(byte[] Bgra, int W, int H)>(
                new System.Threading.Channels.BoundedChannelOptions(8) { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });

            // Capturing this instance, rather than reading _pc when the event fires, keeps the
            // handler tied to this connection even after a later offer replaces _pc.
            var handlerPc = _pc;
            _pc.onconnectionstatechange += async state =>
            {
                Dispatcher.InvokeAsync(() => ApplyPeerConnectionState(handlerPc, state));
                Log($"Connection state: {state}");
                // The custom depacketizer is hooked only after the connection is up, and only when
                // this offer made one (not for a VP8 host). Until then, and for a VP8 host always,
                // frames arrive through OnVideoFrameReceived.
                if (state == RTCPeerConnectionState.connected)
                {
                    Log($"Viewer:Connection succeeded to {handlerPc?.RemoteEndPoint}");

                    StartRenderLoop();
                    if (_useCustomH264Depacketizer) TryHookCustomDepacketizer();
                    MaybeRequestIntraRefresh();
                    WatchCaptureAdapter();
                }
            };
            _pc.oniceconnectionstatechange += s => Log($"ICE connection state: {s}");
            _pc.onicegatheringstatechange += s => Log($"ICE gathering state: {s}");
            // Each accepted candidate is trickled to the sender in the same ss_signal envelope as
            // the answer, addressed by _senderId. A null candidate is not sent.
            _pc.onicecandidate += async candidate =>
            {
                if (candidate == null) { return; }
                // Link-local, secondary-NIC/VPN and non-global IPv6 host candidates only stall ICE.
                if (ShouldDropLocalCandidate(candidate.ToString())) { return; }
                try
                {
                    // sdpMLineIndex is cast to int before being serialized into the JSON payload.
                    var candidateData = new { candidate = candidate.ToString(), sdpMid = candidate.sdpMid, sdpMLineIndex = (int)candidate.sdpMLineIndex };
                    var candidateMsg = new { type = "ss_signal", receiverId = _senderId, data = new { type = "candidate", candidate = candidateData } };
                    await SendSignalingAsync(JsonSerializer.Serialize(candidateMsg));
                }
                catch (Exception ex)
                {
                    Log($"Failed to send candidate: {ex.Message}");
                }
            };

            // Payload type 96 at a 90 kHz clock. The RTP hook in TryHookCustomDepacketizer accepts
            // only payload type 96, so the two values must stay in step.
            var fmt = new VideoFormat(_useHevc ? VideoCodecsEnum.H265 : VideoCodecsEnum.H264, 96, 90000);
            // The track is receive-only: this side takes video and sends none.
            var track = new MediaStreamTrack(new List<VideoFormat> { fmt }, MediaStreamStatusEnum.RecvOnly);
            _pc.addTrack(track);

            // Only the depacketizer for the chosen codec exists, and the other is nulled, so the
            // RTP handler's null-conditional calls skip it. The last argument lets a depacketizer
            // ask whether any frame has decoded yet.
            if (_useCustomH264Depacketizer)
            {
                if (_useHevc)
                {
                    _hevcDepacketizer = new HevcRtpDepacketizer(OnVideoNalUnitReceived, Log, OnRtpPacketLoss, () => Interlocked.Read(ref _decodeSuccessCount) > 0);
                    _h264Depacketizer = null;
                }
                else
                {
                    _h264Depacketizer = new H264RtpDepacketizer(OnVideoNalUnitReceived, Log, OnRtpPacketLoss, () => Interlocked.Read(ref _decodeSuccessCount) > 0);
                    _hevcDepacketizer = null;
                }
            }
            else
            {
                _h264Depacketizer = null;
                _hevcDepacketizer = null;
            }
            // Subscribed in both modes. When the RTP hook later succeeds,
            // TryHookCustomDepacketizer unsubscribes it, so a frame is not fed through both
            // routes.
            _pc.OnVideoFrameReceived += OnVideoFrameReceived;
            Log(_useCustomH264Depacketizer
                ? "Video track added, using OnVideoFrameReceived fallback and will try custom depacketizer after connection"
                : "Video track added, using OnVideoFrameReceived default path");

            // Channels are told apart by label, ignoring case. Only the debug-control channel
            // skips the full router; the input channel is also stored in _inputDc and its open or
            // closed state is mirrored to the debug console.
            _pc.ondatachannel += dc =>
            {
                Log($"ondatachannel fired: label={dc.label} id={dc.id} state={dc.readyState} negotiated={dc.negotiated}");
                if (string.Equals(dc.label, "debug-control", StringComparison.OrdinalIgnoreCase))
                {
                    DebugConsoleController.AttachToDataChannel(dc);
                }
                else if (string.Equals(dc.label, "input", StringComparison.OrdinalIgnoreCase))
                {
                    _inputDc = dc;
                    DebugConsoleController.SetInputDataChannelOpen(dc.readyState == RTCDataChannelState.open);
                    Log($"[InputDC] Attached input data channel state={dc.readyState}");
                    dc.onopen += () =>
                    {
                        DebugConsoleController.SetInputDataChannelOpen(true);
                        Log("[InputDC] Input data channel opened");
                    };
                    dc.onclose += () =>
                    {
                        DebugConsoleController.SetInputDataChannelOpen(false);
                        Log("[InputDC] Input data channel closed");
                    };
                    dc.onmessage += (ch, proto, data) =>
                    {
                        Log($"[InputDC] Received {data?.Length ?? 0} bytes");
                    };
                    // The full router takes the channel's messages and the viewer's opening handshake.
                    OnRemoteDataChannel(dc);
                }
                else
                {
                    // Every other channel (audio, chat, voice, clipboard, video, video-qoi, auth)
                    // goes to the full router; its audio case also feeds the recorder.
                    OnRemoteDataChannel(dc);
                }
            };

            try
            {
                try
                {
                    // A failure to create this channel is only logged; the answer still proceeds.
                    var placeholderDc = await _pc.createDataChannel("placeholder", new RTCDataChannelInit { negotiated = false, ordered = true });
                    Log($"Placeholder DC created (state={placeholderDc?.readyState})");
                }
                catch (Exception ex)
                {
                    Log($"Placeholder DC creation failed: {ex.Message}");
                }

                var offerInit = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offerSdp };
                // The result is only logged; a failed remote description does not stop the answer
                // from being created and sent.
                var setRes = _pc.setRemoteDescription(offerInit);
                Log($"setRemoteDescription result: {setRes}");

                // The answer comes from the rewritten offer and becomes the local description
                // before it is sent in the same ss_signal envelope used for candidates.
                var answer = _pc.createAnswer(null);
                var answerSdp = answer.sdp;
                Log($"Answer SDP (length={answerSdp.Length}):\n{answerSdp}");
                _pc.setLocalDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answerSdp });

                var answerData = new { type = "answer", sdp = answerSdp };
                var message = new { type = "ss_signal", receiverId = _senderId, data = answerData };
                await SendSignalingAsync(JsonSerializer.Serialize(message));

                Log("Answer sent.");
                Dispatcher.InvokeAsync(() => StatusText.Text = "Answer sent. Waiting for connection...");
            }
            catch (Exception ex)
            {
                // By this point _pc is already assigned, so after a failure here a resend of the
                // same offer is ignored by the ufrag check rather than retried.
                Log($"HandleOffer error: {ex}");
                Dispatcher.InvokeAsync(ShowStartFailedStatus);
                Log($"WebRTC error: {ex.Message}");
            }
        }

        /// <summary>
        /// Called once per NAL by the custom depacketizer. The NAL is expected to carry its start
        /// code, as the type read further down assumes. The counters advance even for an empty NAL,
        /// which is then dropped.
        /// </summary>
        private void OnVideoNalUnitReceived(byte[] nalUnit)
        {
            var now = Environment.TickCount64;
            var frameCount = Interlocked.Increment(ref _videoFramesReceived);
            Interlocked.Exchange(ref _lastFrameReceivedMs, now);
            if (frameCount == 1)
            {
                Interlocked.Exchange(ref _firstFrameReceivedMs, now);
                Interlocked.Exchange(ref _lastReceiveLogMs, now);
                Log($"First NAL unit received (custom depacketizer) size={nalUnit?.Length ?? 0}B");
            }
            else
            {
                var lastLog = Interlocked.Read(ref _lastReceiveLogMs);
                // The compare-exchange lets only one caller log per 2-second window. Example: with
                // lastLog 10000 and now 12050, the first caller swaps in 12050 and logs; a
                // concurrent caller that read 10000 loses the swap and stays quiet.
                if (now - lastLog >= 2000 && Interlocked.CompareExchange(ref _lastReceiveLogMs, now, lastLog) == lastLog)
                {
                    Log($"NAL units received={frameCount} decoded={Interlocked.Read(ref _decodeSuccessCount)} decodeFail={Interlocked.Read(ref _decodeFailureCount)} rendered={Interlocked.Read(ref _renderedFrameCount)}");
                }
            }
            if (nalUnit == null || nalUnit.Length == 0)
            {
                return;
            }

            var gotIdr = ContainsVideoIdr(nalUnit);
            var gotParamSet = ContainsVideoParameterSet(nalUnit);
            // Until the first IDR, parameter sets pass through and are queued so the decoder has
            // them when the IDR arrives. Every other NAL is dropped, and each drop asks the sender
            // for a keyframe again.
            if (!_idrSeen && !gotIdr && !gotParamSet)
            {
                RequestKeyframeFromSender();
                return;
            }
            if (!_idrSeen)
            {
                if (gotIdr)
                {
                    _idrSeen = true;
                    Log("First IDR observed (custom depacketizer); decoder gate opened.");
                    try
                    {
                        var n = Math.Min(200, nalUnit.Length);
                        var hex = BitConverter.ToString(nalUnit, 0, n).Replace("-", " ");
                        Log($"[HexDump] First IDR from custom depacketizer (first {n}B): {hex}");
                    }
                    catch { }
                }
                else
                {
                    Log($"Parameter set received before IDR (custom depacketizer) size={nalUnit.Length}B");
                }
            }

            // Hex dumps are taken only for the 2nd, 10th and 30th NAL, and only when it is at
            // least 100 bytes long.
            if (frameCount is 2 or 10 or 30)
            {
                if (nalUnit.Length >= 100)
                {
                    try
                    {
                        var hex100 = BitConverter.ToString(nalUnit, 0, Math.Min(100, nalUnit.Length)).Replace("-", " ");
                        Log($"[HexDump] NAL {frameCount} from custom depacketizer (first 100B): {hex100}");
                    }
                    catch { }
                }
            }

            // This reads the header byte at offset 4, which assumes a 4-byte start code at the
            // front of each NAL; an H.265 type is the 6 bits after the forbidden bit. With a
            // 3-byte start code the type is misread; with a buffer of 4 bytes or fewer it reads as
            // -1 and the NAL is treated as neither VCL nor an access-unit starter.
            int nalType = nalUnit.Length <= 4 ? -1 : _useHevc ? (nalUnit[4] >> 1) & 0x3F : nalUnit[4] & 0x1F;
            if (!_useHevc)
            {
                // For H.264 the newest SPS and PPS are kept as private copies, so later changes to
                // the caller's buffer do not alter them.
                if (nalType == 7)      { _latestSpsNal = (byte[])nalUnit.Clone(); }
                else if (nalType == 8) { _latestPpsNal = (byte[])nalUnit.Clone(); }
            }
            QueueH264NalForDecode(nalUnit, nalType, gotIdr);
        }

        /// <summary>
        /// Groups NALs into whole pictures. A picture is released only when the first NAL of the
        /// next one arrives, so the newest picture waits for its successor. Example for H.264: SPS,
        /// PPS and an IDR slice accumulate with nothing written; the next slice whose first-slice
        /// bit is set writes SPS+PPS+IDR as one buffer marked IDR and starts a new unit with that
        /// slice.
        /// </summary>
        private void QueueH264NalForDecode(byte[] nalUnit, int nalType, bool isIdr)
        {
            // H.265 slices are types 0 to 31.
            bool isVcl = _useHevc ? nalType is >= 0 and < 32 : nalType is >= 1 and <= 5;
            bool startsAccessUnit;
            if (isVcl)
            {
                // For a VCL NAL this reads the first byte after the one-byte H.264 header at
                // offset 4, and its top bit is the leading bit of the slice header. That bit is
                // set only when first_mb_in_slice is 0, so a set bit marks the first slice of a
                // new picture, and later slices of the same picture join the open access unit.
                // H.265's header is two bytes, and the bit at offset 6 is
                // first_slice_segment_in_pic_flag.
                int at = _useHevc ? 6 : 5;
                startsAccessUnit = nalUnit.Length > at && (nalUnit[at] & 0x80) != 0;
            }
            else
            {
                // SEI (6), SPS (7), PPS (8) and access unit delimiter (9) can only come before the
                // VCL NALs of a picture, so each of them also closes any picture already gathered;
                // in H.265 so do VPS (32), SPS (33), PPS (34), AUD (35) and prefix SEI (39).
                startsAccessUnit = _useHevc ? nalType is 32 or 33 or 34 or 35 or 39 : nalType is 6 or 7 or 8 or 9;
            }

            // The finished unit is built under the lock and written outside it, so the channel
            // write never holds the gate.
            byte[] completedAccessUnit = null;
            var completedContainsIdr = false;

            lock (_h264AccessUnitGate)
            {
                // A flush needs at least one buffered VCL NAL. Leading SEI or parameter sets
                // therefore just accumulate and become the front of the next picture instead of
                // being written on their own.
                if (startsAccessUnit && _h264AccessUnitHasVcl && _h264AccessUnitNals.Count > 0)
                {
                    completedAccessUnit = CombineAnnexBNals(_h264AccessUnitNals.ToArray());
                    completedContainsIdr = _h264AccessUnitIsIdr;
                    _h264AccessUnitNals.Clear();
                    _h264AccessUnitHasVcl = false;
                    _h264AccessUnitIsIdr = false;
                }

                _h264AccessUnitNals.Add(nalUnit);
                if (isVcl)
                {
                    _h264AccessUnitHasVcl = true;
                    // Once any VCL NAL in the unit is an IDR, the whole unit stays marked as IDR
                    // until it is written.
                    _h264AccessUnitIsIdr |= isIdr;
                }
            }

            if (completedAccessUnit != null)
            {
                // Nothing is written before the first offer creates the channel. The timestamp
                // slot is filled with long.MinValue rather than a time taken from the stream.
                _decodeChannel?.Writer.TryWrite((completedAccessUnit, completedContainsIdr, long.MinValue));
            }
        }

        /// <summary>
        /// Drops any part-built picture, so the next NAL starts a fresh unit. It takes the same
        /// lock because the packet-loss path calls it on a different thread from the NAL callback.
        /// </summary>
        private void ResetH264AccessUnitAssembler()
        {
            lock (_h264AccessUnitGate)
            {
                _h264AccessUnitNals.Clear();
                _h264AccessUnitHasVcl = false;
                _h264AccessUnitIsIdr = false;
            }
        }

        /// <summary>
        /// Each loss counts toward PacketLossFallbackThreshold. When it is reached, a bitrate
        /// reduction is requested and the count drops back to 0, so another full threshold of
        /// losses is needed before the next request.
        /// </summary>
        private void OnRtpPacketLoss()
        {
            int lossCount = Interlocked.Increment(ref _packetLossCount);
            Interlocked.Exchange(ref _lastPacketLossTimeMs, Environment.TickCount64);

            if (lossCount >= PacketLossFallbackThreshold)
            {
                Log($"[PacketLoss] Threshold reached ({lossCount} losses). Requesting host to reduce bitrate or switch to TURN relay.");
                SendBitrateReductionRequest();
                Interlocked.Exchange(ref _packetLossCount, 0);
            }

            // Before anything has decoded, both depacketizers, the assembler and the decode queue
            // are reset and the IDR gate is closed, so only a fresh keyframe can start playback.
            var decoded = Interlocked.Read(ref _decodeSuccessCount);
            if (decoded == 0)
            {
                // Initial pre-playback watchdog: stream never started, recover to IDR quickly.
                _h264Depacketizer?.ResetForKeyframeRecovery();
                _hevcDepacketizer?.ResetForKeyframeRecovery();
                ResetH264AccessUnitAssembler();
                ResetDecodeQueueForKeyframeRecovery();
                _idrSeen = false;
                Log($"[PacketLoss] RTP packet loss detected before first decoded frame; dropping P-frames until next IDR (total losses={lossCount})");
            }
            else
            {
                // With intra-refresh active or TCP-only relay, only the part-built picture is
                // dropped and the method returns early, so no keyframe is requested and the
                // depacketizers, queue and gate stay as they are.
                if (_senderIntraRefreshActive || RelayServerConfig.ForceTurnTcpOnly)
                {
                    ResetH264AccessUnitAssembler();
                    Log($"[PacketLoss] RTP loss after playback ({(_senderIntraRefreshActive ? "intra-refresh" : "TCP reliable")}); riding through — keep decoding P-frames (total losses={lossCount})");
                    return;
                }
                // In the normal case after playback has begun, the depacketizers are not reset,
                // but queued pictures are discarded and the gate is closed until the next IDR.
                ResetH264AccessUnitAssembler();
                ResetDecodeQueueForKeyframeRecovery();
                _idrSeen = false;
                Log($"[PacketLoss] RTP packet loss detected after playback started; freezing predictive frames until next IDR (total losses={lossCount})");
                MaybeRequestIntraRefresh();
            }
            // Reached by both branches that close the gate; the early return above skips it.
            RequestKeyframeFromSender();
        }

        /// <summary>
        /// The decode channel allows several readers, so this drain takes entries alongside the
        /// decode loop and discards every one it gets. The hardware decoder is then flushed, and
        /// any exception from either step is swallowed.
        /// </summary>
        private void ResetDecodeQueueForKeyframeRecovery()
        {
            try
            {
                while (_decodeChannel?.Reader.TryRead(out _) == true) { }
                _hwDecoder?.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a public instance event by name at run time and attaches a delegate of that
        /// event's own handler type, built from the lambda's target and method. If the event's
        /// signature does not match the lambda, CreateDelegate throws, the catch logs it, and
        /// frames keep arriving through OnVideoFrameReceived.
        /// </summary>
        private void TryHookCustomDepacketizer()
        {
            try
            {
                var pcType = _pc?.GetType();
                if (pcType != null)
                {
                    var eventInfo = pcType.GetEvent("OnRtpPacketReceived", BindingFlags.Instance | BindingFlags.Public);
                    if (eventInfo != null)
                    {
                        Log("[Depacketizer] Found OnRtpPacketReceived event on RTCPeerConnection!");

                        Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> packetHandler = (remoteEP, mediaType, rtpPacket) =>
                        {
                            // Only video packets with payload type 96, the format set on the
                            // track, go on to a depacketizer.
                            if (mediaType != SDPMediaTypesEnum.video)
                            {
                                return;
                            }
                            if (rtpPacket.Header.PayloadType != 96)
                            {
                                return;
                            }
                            // Counts payload bytes only, not RTP headers; a missing payload counts
                            // as 0.
                            Interlocked.Add(ref _sessionRxBytes, rtpPacket.Payload?.Length ?? 0);
                            // The remote IP is taken from the first accepted packet that has an
                            // endpoint and is never updated after that.
                            if (_sessionRemoteIp == null && remoteEP != null)
                            {
                                _sessionRemoteIp = remoteEP.Address.ToString();
                            }
                            Interlocked.Exchange(ref _lastRtpPacketReceivedMs, Environment.TickCount64);

                            // The packet goes to the depacketizer for the current codec; if that
                            // one is null the packet is dropped.
                            if (_useHevc)
                            {
                                _hevcDepacketizer?.ProcessRtpPacket(rtpPacket);
                                return;
                            }

                            _h264Depacketizer?.ProcessRtpPacket(rtpPacket);
                        };

                        var eventHandler = Delegate.CreateDelegate(eventInfo.EventHandlerType, packetHandler.Target, packetHandler.Method);
                        eventInfo.AddEventHandler(_pc, eventHandler);

                        Log("[Depacketizer] ✓ Custom H.264 RTP depacketizer hooked to RTCPeerConnection.OnRtpPacketReceived!");
                        if (_pc != null)
                        {
                            // With the RTP hook in place, this handler is removed so each frame
                            // reaches the decoder by only one route.
                            _pc.OnVideoFrameReceived -= OnVideoFrameReceived;
                            Log("[Depacketizer] OnVideoFrameReceived unhooked (using custom depacketizer)");
                        }
                        return;
                    }

                    Log("[Depacketizer] OnRtpPacketReceived event not found on RTCPeerConnection");
                }

                Log("[Depacketizer] ✗ Could not hook custom depacketizer - will use OnVideoFrameReceived fallback");
            }
            catch (Exception ex)
            {
                Log("[Depacketizer] ✗ Exception while trying to hook custom depacketizer: " + ex.Message);
                Log("[Depacketizer] Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Receives whole encoded frames from the library. Unlike the NAL route, the gate here
        /// opens only on a frame that contains an IDR: a frame holding just parameter sets is
        /// dropped and triggers a keyframe request.
        /// </summary>
        private void OnVideoFrameReceived(IPEndPoint remoteEp, uint timestamp, byte[] encodedFrame, VideoFormat format)
        {
            var now = Environment.TickCount64;
            var frameCount = Interlocked.Increment(ref _videoFramesReceived);
            Interlocked.Exchange(ref _lastFrameReceivedMs, now);
            if (frameCount == 1)
            {
                Interlocked.Exchange(ref _firstFrameReceivedMs, now);
                Interlocked.Exchange(ref _lastReceiveLogMs, now);
                Log($"First video frame received from {remoteEp} codec={format.Codec} size={encodedFrame?.Length ?? 0}B");
            }
            else
            {
                var lastLog = Interlocked.Read(ref _lastReceiveLogMs);
                if (now - lastLog >= 2000 && Interlocked.CompareExchange(ref _lastReceiveLogMs, now, lastLog) == lastLog)
                {
                    Log($"Video frames received={frameCount} decoded={Interlocked.Read(ref _decodeSuccessCount)} decodeFail={Interlocked.Read(ref _decodeFailureCount)} rendered={Interlocked.Read(ref _renderedFrameCount)}");
                }
            }
            if (encodedFrame == null || encodedFrame.Length == 0)
            {
                return;
            }

            var originalLength = encodedFrame.Length;
            // Trailing bytes that look like RTP padding are trimmed; the size change is logged
            // only for the first 10 frames.
            encodedFrame = StripSuspectedRtpPadding(encodedFrame);
            if (frameCount <= 10 && encodedFrame.Length != originalLength)
            {
                Log($"[Padding] Frame {frameCount}: stripped {originalLength - encodedFrame.Length} trailing bytes ({originalLength} → {encodedFrame.Length})");
            }

            var gotIdr = ContainsVideoIdr(encodedFrame);
            if (!_idrSeen)
            {
                if (!gotIdr)
                {
                    RequestKeyframeFromSender();
                    return;
                }
                _idrSeen = true;
                Log("First IDR observed; decoder gate opened.");
                try
                {
                    var n = Math.Min(200, encodedFrame.Length);
                    var hex = BitConverter.ToString(encodedFrame, 0, n).Replace("-", " ");
                    Log($"[HexDump] First IDR (first {n}B): {hex}");
                }
                catch { }
            }

            if (frameCount is 2 or 10 or 30)
            {
                if (encodedFrame.Length >= 100)
                {
                    try
                    {
                        var hex100 = BitConverter.ToString(encodedFrame, 0, Math.Min(100, encodedFrame.Length)).Replace("-", " ");
                        Log($"[HexDump] Frame {frameCount} received (first 100B): {hex100}");
                    }
                    catch { }
                }
            }

            // Optional byte cleanup runs after IDR detection, so detection always sees the frame
            // before cleanup.
            if (_useEncodedFrameCleanup)
            {
                encodedFrame = StripRedundantEmulationBytes(encodedFrame);
            }
            // One channel entry per frame, flagged with this frame's IDR result, and with
            // long.MinValue in the timestamp slot.
            _decodeChannel?.Writer.TryWrite((encodedFrame, gotIdr, long.MinValue));
        }

        /// <summary>
        /// Dispatches on the current _useHevc, so results follow the codec chosen by the latest
        /// offer.
        /// </summary>
        private bool ContainsVideoIdr(byte[] buf)
        {
            return _useHevc ? ContainsHevcIdr(buf) : ContainsH264Idr(buf);
        }

        private bool ContainsVideoParameterSet(byte[] buf)
        {
            return _useHevc ? ContainsHevcParameterSet(buf) : ContainsH264ParameterSet(buf);
        }

        /// <summary>
        /// Scans for 3- or 4-byte start codes and tests each NAL header. Example: 00 00 00 01 26 01
        /// gives header byte 0x26, (0x26 &gt;&gt; 1) &amp; 0x3F = 19, so the buffer counts as IDR;
        /// type 20 also counts. Buffers under 5 bytes return false.
        /// </summary>
        private static bool ContainsHevcIdr(byte[] buf)
        {
            if (buf == null || buf.Length < 5)
            {
                return false;
            }
            int length = buf.Length;
            // A 4-byte start code fails the first test because its third byte is 0, and matches
            // the second. Start codes beginning in the last four bytes are not examined.
            for (int pos = 0; pos < length - 4; pos++)
            {
                int header;
                if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 1)
                {
                    header = pos + 3;
                }
                else if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 0 && buf[pos + 3] == 1)
                {
                    header = pos + 4;
                }
                else
                {
                    continue;
                }
                if (header >= length)
                {
                    break;
                }
                int type = (buf[header] >> 1) & 0x3F;
                if (type == 19 || type == 20)
                {
                    return true;
                }
                // Jumping to the header byte skips the start code just matched, so its trailing 00
                // 00 01 is not matched a second time.
                pos = header;
            }
            return false;
        }

        /// <summary>
        /// Same scan as the HEVC IDR check, matching VPS, SPS or PPS (types 32 to 34). Example: 00
        /// 00 01 40 01 gives (0x40 &gt;&gt; 1) &amp; 0x3F = 32.
        /// </summary>
        private static bool ContainsHevcParameterSet(byte[] buf)
        {
            if (buf == null || buf.Length < 5)
            {
                return false;
            }
            int length = buf.Length;
            for (int pos = 0; pos < length - 4; pos++)
            {
                int header;
                if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 1)
                {
                    header = pos + 3;
                }
                else if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 0 && buf[pos + 3] == 1)
                {
                    header = pos + 4;
                }
                else
                {
                    continue;
                }
                if (header >= length)
                {
                    break;
                }
                int type = (buf[header] >> 1) & 0x3F;
                if (type is 32 or 33 or 34)
                {
                    return true;
                }
                pos = header;
            }
            return false;
        }

        /// <summary>
        /// The H.264 type is the low 5 bits. Example: 00 00 00 01 65 gives 0x65 &amp; 0x1F = 5, an
        /// IDR slice.
        /// </summary>
        private static bool ContainsH264Idr(byte[] buf)
        {
            if (buf == null || buf.Length < 5)
            {
                return false;
            }
            int length = buf.Length;
            for (int pos = 0; pos < length - 4; pos++)
            {
                int header;
                if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 1)
                {
                    header = pos + 3;
                }
                else if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 0 && buf[pos + 3] == 1)
                {
                    header = pos + 4;
                }
                else
                {
                    continue;
                }
                if (header >= length)
                {
                    break;
                }
                if ((buf[header] & 0x1F) == 5)
                {
                    return true;
                }
                pos = header;
            }
            return false;
        }

        /// <summary>
        /// Returns the type of the NAL after the first start code found, or -1 when the buffer is
        /// under 5 bytes or has no start code in the scanned range.
        /// </summary>
        private static int GetFirstH264NalType(byte[] buf)
        {
            if (buf == null || buf.Length < 5)
            {
                return -1;
            }
            int length = buf.Length;
            for (int pos = 0; pos < length - 4; pos++)
            {
                int header;
                if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 1)
                {
                    header = pos + 3;
                }
                else if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 0 && buf[pos + 3] == 1)
                {
                    header = pos + 4;
                }
                else
                {
                    continue;
                }
                return header < length ? buf[header] & 0x1F : -1;
            }
            return -1;
        }

        /// <summary>
        /// Concatenates the inputs as they are, inserting no bytes, so each input must already
        /// carry its own start code. A null element throws.
        /// </summary>
        private static byte[] CombineAnnexBNals(params byte[][] nals)
        {
            int total = 0;
            foreach (var nal in nals)
            {
                total += nal.Length;
            }
            var combined = new byte[total];
            int offset = 0;
            foreach (var nal in nals)
            {
                System.Buffer.BlockCopy(nal, 0, combined, offset, nal.Length);
                offset += nal.Length;
            }
            return combined;
        }

        /// <summary>
        /// Matches SPS (7) or PPS (8). Example: 00 00 00 01 67 gives 0x67 &amp; 0x1F = 7.
        /// </summary>
        private static bool ContainsH264ParameterSet(byte[] buf)
        {
            if (buf == null || buf.Length < 5)
            {
                return false;
            }
            int length = buf.Length;
            for (int pos = 0; pos < length - 4; pos++)
            {
                int header;
                if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 1)
                {
                    header = pos + 3;
                }
                else if (buf[pos] == 0 && buf[pos + 1] == 0 && buf[pos + 2] == 0 && buf[pos + 3] == 1)
                {
                    header = pos + 4;
                }
                else
                {
                    continue;
                }
                if (header >= length)
                {
                    break;
                }
                int type = buf[header] & 0x1F;
                if (type == 7 || type == 8)
                {
                    return true;
                }
                pos = header;
            }
            return false;
        }

        /// <summary>
        /// A run of 4 or more trailing zeros is cut first. Then, if the last byte n is between 2
        /// and 16, is less than the remaining length, and the n-1 bytes before it are zero, n bytes
        /// are removed; a last byte of 1 has no zeros to tell padding from the end of a slice, so
        /// it stays. For example, …AB 00 00 03 loses 3 bytes and ends at AB. When nothing
        /// changes, or everything would be removed, the same array is returned.
        /// </summary>
        private static byte[] StripSuspectedRtpPadding(byte[] frame)
        {
            if (frame == null || frame.Length < 4)
            {
                return frame;
            }
            int length = frame.Length;
            // Counts zeros back from the end; an all-zero frame counts its full length.
            int trailingZeros = 0;
            for (int i = length - 1; i >= 0 && frame[i] == 0; i--)
            {
                trailingZeros++;
            }
            // Three or fewer trailing zeros are kept. The last byte is then 0, so the padding test
            // below cannot match. Example: ...AB 00 00 00 00 is cut to end at AB, and since 0xAB
            // is above 16, nothing more is removed.
            if (trailingZeros >= 4)
            {
                length -= trailingZeros;
            }
            if (length > 0)
            {
                int lastIndex = length - 1;
                int padCount = frame[lastIndex];
                // padCount < length keeps at least one byte. Example: a 5-byte frame ending in 05
                // is left alone.
                if (padCount > 1 && padCount <= 16 && padCount < length)
                {
                    bool allZero = true;
                    // Checks the padCount - 1 bytes just before the count byte.
                    for (int i = lastIndex - 1; i >= length - padCount; i--)
                    {
                        if (frame[i] != 0)
                        {
                            allZero = false;
                            break;
                        }
                    }
                    if (allZero)
                    {
                        length -= padCount;
                    }
                }
            }
            // A length of 0 means everything would go, so the untouched original is returned, as
            // it is when nothing changed.
            if (length > 0 && length != frame.Length)
            {
                var trimmed = new byte[length];
                Array.Copy(frame, 0, trimmed, 0, length);
                return trimmed;
            }
            return frame;
        }

        /// <summary>
        /// Removes one byte in each of two byte patterns and copies everything else unchanged. 00
        /// 00 03 03 x with x at most 3 becomes 00 00 03 x. A byte 88 or 89, then 80, then a byte
        /// from 01 to 1F, then a byte of at least 20 loses that third byte. Inputs under 5 bytes
        /// are returned as they are.
        /// </summary>
        private static byte[] StripRedundantEmulationBytes(byte[] data)
        {
            if (data == null || data.Length < 5)
            {
                return data;
            }
            var output = new List<byte>(data.Length);
            int pos = 0;
            while (pos < data.Length)
            {
                // Example: 00 00 03 03 01 becomes 00 00 03 01. All five input bytes are consumed,
                // so x is not rescanned as the start of a new match.
                if (pos + 4 < data.Length && data[pos] == 0 && data[pos + 1] == 0 && data[pos + 2] == 3 && data[pos + 3] == 3 && data[pos + 4] <= 3)
                {
                    output.Add(0);
                    output.Add(0);
                    output.Add(3);
                    output.Add(data[pos + 4]);
                    pos += 5;
                    continue;
                }
                // Example: 88 80 05 41 becomes 88 80 41. All four input bytes are consumed.
                if (pos + 3 < data.Length && (data[pos] == 0x88 || data[pos] == 0x89) &&
                    data[pos + 1] == 0x80 && data[pos + 2] != 0 && data[pos + 2] < 0x20 && data[pos + 3] >= 0x20)
                {
                    output.Add(data[pos]);
                    output.Add(data[pos + 1]);
                    output.Add(data[pos + 3]);
                    pos += 4;
                    continue;
                }
                output.Add(data[pos]);
                pos++;
            }
            // Each match removes exactly one byte, so an equal count means nothing matched and the
            // original array is returned.
            return output.Count != data.Length ? output.ToArray() : data;
        }
    }
}

/*
 * Takes encoded video access units from the decode channel, decodes each one, and sends decoded
 * frames to the GPU presenter or the render channel. The hardware decoder path either hands GPU
 * frames over directly or returns CPU buffers, and the software decoder is used when there is no
 * hardware decoder. Each decode outcome updates shared counters and timestamps such as
 * _decodeSuccessCount, _decodeFailureCount and _lastRenderedMs. The watchdog loop reads those
 * values every 2.5 seconds while the peer connection is connected. Based on them it requests a
 * keyframe, resets the depacketizers, or leaves an active tile session alone.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Concentus;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs until the decode channel's writer completes, the render channel disappears, or ct
        /// is cancelled; cancellation is swallowed so shutdown ends the task quietly.
        /// </summary>
        private async Task DecodeLoopAsync(CancellationToken ct)
        {
            // These per-window statistics are filled only by the hardware CPU-buffer path and are
            // logged and zeroed once a window reaches 2 seconds.
            var hwDecodePerfTimer = Stopwatch.StartNew();
            long hwDecodePerfInputFrames = 0;
            long hwDecodePerfOutputFrames = 0;
            long hwDecodePerfNoOutput = 0;
            long hwDecodePerfHardFailures = 0;
            double hwDecodePerfDecodeMs = 0;
            double hwDecodePerfRenderQueueMs = 0;
            try
            {
                // Each item carries the access unit bytes, whether it is a keyframe, and the
                // sender's capture time in milliseconds.
                await foreach ((byte[] data, bool keyframe, long captureMs) in _decodeChannel.Reader.ReadAllAsync(ct))
                {
                    RecordAccessUnit(data, keyframe);
                    LogProcessCpuIfDue();

                    // Theatre mode: optional pacer keyed off the encoder-side captureMs.
                    bool shouldProcess = true;
                    // long.MinValue marks a unit with no capture time, so it bypasses the gate; a
                    // skipped frame is still decoded below so later frames have their references,
                    // only its display is suppressed.
                    if (_theatreMode && captureMs != long.MinValue)
                    {
                        shouldProcess = await TheatreGateAsync(captureMs, ct);
                    }

                    if (_hwDecoder != null)
                    {
                        // Flush on keyframe before feeding to prevent cross-IDR blurring. Also drop
                        // any cached tiles when a new IDR lands, since their refinement state is no
                        // longer valid.
                        if (keyframe) _hwDecoder.Flush();
                        // The clear runs under _compLock so it cannot interleave with any other
                        // code holding that lock while touching _sharpTiles.
                        if (keyframe)
                        {
                            lock (_compLock) { _sharpTiles.Clear(); }
                        }

                        // Shared D3D11 decoder: hand decoded frames straight to the GPU presenter
                        // instead of reading them back to the CPU.
                        if (_hwDecoder.IsSharedD3D11 && _presenter != null)
                        {
                            // True with a zero handle means accepted but no frame yet; false is a
                            // hard failure handled below.
                            if (_hwDecoder.TryDecodeGpu(data, out IntPtr gpuHandle, out int gpuIndex, out int gpuWidth, out int gpuHeight))
                            {
                                // No output yet: the decoder needs more data before it produces a frame.
                                if (gpuHandle == IntPtr.Zero) continue;

                                // A successful GPU decode counts as success and resets the
                                // hard-fail streak even when the theatre gate drops the frame.
                                Interlocked.Increment(ref _decodeSuccessCount);
                                _hwDecodeProven = true;
                                _hwDecodeHardFailStreak = 0;
                                if (shouldProcess)
                                {
                                    HandleDecodedGpuFrame(gpuHandle, gpuIndex, gpuWidth, gpuHeight);
                                }
                                continue;   // GPU path handled (or intentionally dropped)
                            }

                            // GPU decode failed — escalate for decoder fallback
                            Interlocked.Increment(ref _decodeFailureCount);
                            // When the fallback step reports it handled the failure, no keyframe
                            // is requested; otherwise the sender is asked for one so the decoder
                            // can resync.
                            if (await MaybeAdvanceDecoderFallbackAsync())
                            {
                                continue;
                            }
                            RequestKeyframeForDecodeFailure();
                            continue;
                        }

                        // ── CPU path: decoded buffer → render channel ──
                        hwDecodePerfInputFrames++;
                        // Elapsed ticks become milliseconds via Frequency: with a 10,000,000 Hz
                        // clock, 50,000 ticks add 5.0 ms.
                        long decodeStart = Stopwatch.GetTimestamp();
                        bool hwSuccess = _hwDecoder.TryDecode(data, out byte[]? buffer, out int w, out int h);
                        hwDecodePerfDecodeMs += (Stopwatch.GetTimestamp() - decodeStart) * 1000.0 / Stopwatch.Frequency;
                        // False is a hard failure; true with a null buffer only means the decoder
                        // is holding input, which is counted as no-output and not as a failure.
                        if (!hwSuccess)
                        {
                            hwDecodePerfHardFailures++;
                            Interlocked.Increment(ref _decodeFailureCount);
                            if (await MaybeAdvanceDecoderFallbackAsync())
                            {
                                continue;
                            }
                            RequestKeyframeForDecodeFailure();
                            continue;
                        }
                        if (buffer == null)
                        {
                            hwDecodePerfNoOutput++;
                            continue;
                        }

                        hwDecodePerfOutputFrames++;
                        Interlocked.Increment(ref _decodeSuccessCount);
                        _hwDecodeProven = true;
                        _hwDecodeHardFailStreak = 0;

                        if (shouldProcess)
                        {
                            var renderChannel = _renderChannel;
                            // A missing render channel ends the whole decode loop, not just this
                            // frame.
                            if (renderChannel == null) break;

                            long queueStart = Stopwatch.GetTimestamp();
                            // If the channel is bounded and full this await waits, and that wait
                            // is what avgRenderQueue reports.
                            await renderChannel.Writer.WriteAsync((buffer, w, h), ct);
                            hwDecodePerfRenderQueueMs += (Stopwatch.GetTimestamp() - queueStart) * 1000.0 / Stopwatch.Frequency;
                        }

                        // Only frames that produced output reach this check, because failures and
                        // no-output frames continue earlier; a window can run past 2 seconds when
                        // nothing is decoded.
                        if (hwDecodePerfTimer.ElapsedMilliseconds >= 2000)
                        {
                            var elapsed = hwDecodePerfTimer.Elapsed.TotalSeconds;
                            // Decode time is averaged per input frame and queue time per output
                            // frame, and both fall back to 0 on an empty window. For example, 120
                            // inputs costing 240 ms give avgDecode=2.00ms, and over 2.0 s that is
                            // in=60.0/s.
                            var avgDecodeMs = hwDecodePerfInputFrames > 0 ? hwDecodePerfDecodeMs / hwDecodePerfInputFrames : 0;
                            var avgQueueMs = hwDecodePerfOutputFrames > 0 ? hwDecodePerfRenderQueueMs / hwDecodePerfOutputFrames : 0;
                            Log($"[ViewerPerf] decode in={hwDecodePerfInputFrames / elapsed:F1}/s out={hwDecodePerfOutputFrames / elapsed:F1}/s noOut={hwDecodePerfNoOutput} hardFail={hwDecodePerfHardFailures} avgDecode={avgDecodeMs:F2}ms avgRenderQueue={avgQueueMs:F2}ms");
                            hwDecodePerfTimer.Restart();
                            hwDecodePerfInputFrames = 0;
                            hwDecodePerfOutputFrames = 0;
                            hwDecodePerfNoOutput = 0;
                            hwDecodePerfHardFailures = 0;
                            hwDecodePerfDecodeMs = 0;
                            hwDecodePerfRenderQueueMs = 0;
                        }
                    }
                    else
                    {
                        // A null _decoder gives a null result, which is treated like a failed
                        // decode; output is always requested as BGR from H.264 input.
                        var decodeResult = _decoder?.DecodeVideo(data,
                            VideoPixelFormatsEnum.Bgr,
                            VideoCodecsEnum.H264);
                        if (decodeResult is not { } decoded)
                        {
                            Interlocked.Increment(ref _decodeFailureCount);
                            RequestKeyframeForDecodeFailure();
                            continue;
                        }

                        // However many samples one access unit yields, it counts as a single
                        // success, and zero samples count as a failure with a keyframe request.
                        int producedFrames = 0;
                        foreach (var sample in decoded)
                        {
                            producedFrames++;
                            // Decoded for the reference frames, but not shown when the theatre
                            // gate said to skip this frame.
                            if (!shouldProcess) continue;
                            // _lastRenderedMs is the timestamp the watchdog uses to decide whether
                            // rendering has stalled.
                            _frameCount++;
                            Interlocked.Increment(ref _renderedFrameCount);
                            Interlocked.Exchange(ref _lastRenderedMs, Environment.TickCount64);
                            // SIPSorcery reuses its internal sample buffer on the next decode.
                            // Copy before handing it to the render thread.
                            var sourceBuffer = sample.Sample;
                            var captured = new byte[sourceBuffer.Length];
                            Buffer.BlockCopy(sourceBuffer, 0, captured, 0, sourceBuffer.Length);
                            var renderChannel = _renderChannel;
                            // Rendering has been torn down, so the decode loop ends as on the
                            // hardware path.
                            if (renderChannel == null) return;
                            await renderChannel.Writer.WriteAsync((captured, (int)sample.Width, (int)sample.Height), ct);
                        }

                        if (producedFrames > 0)
                        {
                            Interlocked.Increment(ref _decodeSuccessCount);
                        }
                        else
                        {
                            Interlocked.Increment(ref _decodeFailureCount);
                            RequestKeyframeForDecodeFailure();
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Does nothing while the peer connection is not connected. Before the first video frame it
        /// keeps asking for a keyframe, and afterwards it acts only once rendering has stalled for
        /// more than 3 seconds.
        /// </summary>
        private async Task NoRenderWatchdogAsync(CancellationToken ct)
        {
            const string logPrefix = "No-render watchdog";
            Log($"{logPrefix} started.");
            // Swapped from 0 to 1 with Interlocked.Exchange so the "no video frame" message is
            // logged once per watchdog run, while the keyframe request below repeats on every
            // tick.
            int recoveryRequested = 0;
            var startedAt = Environment.TickCount64;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(2500, ct);
                    if (_pc?.connectionState != RTCPeerConnectionState.connected) continue;

                    long now = Environment.TickCount64;
                    long firstFrame = Interlocked.Read(ref _firstFrameReceivedMs);
                    long lastRendered = Interlocked.Read(ref _lastRenderedMs);
                    long videoFrames = Interlocked.Read(ref _videoFramesReceived);
                    if (firstFrame == 0)
                    {
                        // Startup time is measured from when the watchdog started, not from when
                        // the connection came up.
                        if (now - startedAt > 2500 && Interlocked.Exchange(ref recoveryRequested, 1) == 0)
                        {
                            Log($"Watchdog: connected for {now - startedAt}ms but no video frame received yet (DC input open={_inputDc?.readyState == RTCDataChannelState.open}). Requesting IDR with cooldown.");
                        }
                        if (now - startedAt > 2500) RequestKeyframeFromSender();
                        continue;
                    }

                    // With nothing rendered yet, the stall is counted from the first received
                    // frame: first frame at 10,000 ms, nothing rendered, now 14,000 ms gives 4,000
                    // ms, which is over the 3,000 ms limit.
                    long stalledFor = lastRendered == 0 ? now - firstFrame : now - lastRendered;
                    if (stalledFor <= 3000) continue;

                    long decodeSuccesses = Interlocked.Read(ref _decodeSuccessCount);
                    long lastFrameReceived = Interlocked.Read(ref _lastFrameReceivedMs);
                    // long.MaxValue stands for "never received", so it fails every sinceRtp
                    // threshold below and falls through to the idle branches.
                    long sinceReceive = lastFrameReceived == 0 ? long.MaxValue : now - lastFrameReceived;
                    long lastRtp = Interlocked.Read(ref _lastRtpPacketReceivedMs);
                    long sinceRtp = lastRtp == 0 ? long.MaxValue : now - lastRtp;
                    Log($"Watchdog: no rendered frame for {stalledFor}ms (received={videoFrames}, decodeOk={decodeSuccesses}, decodeFail={Interlocked.Read(ref _decodeFailureCount)}, sinceReceive={sinceReceive}ms, sinceRtp={sinceRtp}ms).");

                    if (decodeSuccesses == 0)
                    {
                        // We never successfully decoded a single video frame — receiver is
                        // still stuck on startup. Recover aggressively, but never clear the
                        // reassembly buffer while fragments from the important frame are still arriving.
                        long lastStartupRecoveryAt = Interlocked.Read(ref _lastStartupRecoveryMs);
                        // Startup recovery has three steps. Active RTP gets only an IDR request.
                        // Idle RTP gets a full reset at most once per 15 seconds. Anything in
                        // between just logs that recovery is cooling down.
                        if (sinceRtp <= 2500)
                        {
                            Log($"Watchdog: startup RTP is active but no decoded frame yet; requesting IDR without resetting in-flight fragments (sinceRtp={sinceRtp}ms).");
                            RequestKeyframeFromSender();
                        }
                        else if (now - lastStartupRecoveryAt > 15000)
                        {
                            Log($"Watchdog: startup RTP is idle with no decoded frame; resetting and requesting IDR with cooldown (sinceRtp={sinceRtp}ms).");
                            // The reset time is stored before the reset so the 15-second cooldown
                            // counts from this attempt.
                            Interlocked.Exchange(ref _lastStartupRecoveryMs, now);
                            // Only perform the destructive buffer clear when the whole startup
                            // path is idle.
                            _h264Depacketizer?.ResetForKeyframeRecovery();
                            _hevcDepacketizer?.ResetForKeyframeRecovery();
                            _idrSeen = false;
                            RequestKeyframeFromSender();
                        }
                        else
                        {
                            Log($"Watchdog: startup recovery cooling down; not resetting in-flight IDR (sinceRtp={sinceRtp}ms).");
                        }
                    }
                    else if (Interlocked.Read(ref _lastTileReceivedMs) != 0)
                    {
                        // Hybrid: tiles are actively being received. Static screen — no new IDR
                        // needed; the desktop just has nothing to animate.
                        Log("Watchdog: no rendered frame, but tile session is active (static screen is healthy); not requesting IDR.");
                    }
                    else
                    {
                        // Normal stall: we were decoding fine and suddenly stopped.
                        // Ask the sender politely (cooldown inside RequestKeyframe).
                        Log(sinceRtp <= 10000
                            ? "Watchdog: live playback stalled while RTP is active; requesting IDR with cooldown."
                            : $"Watchdog: live playback stalled, video RTP idle {sinceRtp}ms; requesting recovery IDR (slow cadence).");
                        // Both stall cases send the same request; the 10-second RTP threshold only
                        // changes the log message.
                        RequestKeyframeFromSender();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log("Watchdog error: " + ex.Message); }
            finally { Log($"{logPrefix} stopped."); }
        }
    }
}

using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SIPSorcery.Net;

namespace LorveLor;

public partial class MainWindow : Window
{
    // Sends a 1-byte 0x19 keyframe request on the input DataChannel. Throttled with a normal cooldown,
    // or a longer one when video RTP has been idle for over 10 s.
    private void RequestKeyframeFromSender()
    {
        var dc = _inputDc;
        if (dc?.readyState != RTCDataChannelState.open) return;
        long now = Environment.TickCount64;
        long lastRtp = Interlocked.Read(ref _lastRtpPacketReceivedMs);
        bool rtpIdle = lastRtp != 0 && now - lastRtp > 10000;
        long cooldown = rtpIdle ? KeyframeRequestIdleRecoveryMs : KeyframeRequestCooldownMs;
        long last = Interlocked.Read(ref _lastKeyframeRequestMs);
        if (now - last < cooldown) return;
        Interlocked.Exchange(ref _lastKeyframeRequestMs, now);
        try
        {
            dc.send(new byte[] { 0x19 }); // 0x19 = keyframe request
            // Nothing decoded yet — close the IDR gate again so we wait for the requested keyframe.
            if (Interlocked.Read(ref _decodeSuccessCount) == 0) _idrSeen = false;
            Log(rtpIdle
                ? $"Sent keyframe request (0x19) on input DC — video RTP idle {now - lastRtp}ms, nudging host to re-seed."
                : "Sent keyframe request (0x19) on input DC.");
        }
        catch (Exception ex) { Log("Failed to send keyframe request: " + ex.Message); }
    }

    private void RequestKeyframeForDecodeFailure()
    {
        // Sender is already refreshing — a keyframe request would only add load.
        if (_senderIntraRefreshActive) return;
        RequestKeyframeFromSender();
    }

    private void ResetHwDecodeFallbackState()
    {
        _hwDecodeProven = false;
        _hwDecodeHardFailStreak = 0;
        _hwFallbackStage = 0;
    }

    // After 8 consecutive hardware decode failures with no decoded frame, steps the decoder down:
    // stage 1 = QSV hardware, stage 2 = software. Returns true when the decoder was rebuilt.
    private async Task<bool> MaybeAdvanceDecoderFallbackAsync()
    {
        var dec = _hwDecoder;
        if (dec == null) return false;
        if (_hwDecodeProven) return false;
        if (_hwFallbackStage >= 2) return false;
        if (!dec.IsHardwareAccelerated && !dec.IsSharedD3D11) return false;

        if (++_hwDecodeHardFailStreak < 8) return false;

        int nextStage = ++_hwFallbackStage;
        _hwDecodeHardFailStreak = 0;
        bool isHevc = _hwDecoderIsHevc.GetValueOrDefault();
        string codec = isHevc ? "hevc" : "h264";
        bool forceSoftware = nextStage >= 2;
        string? hwDeviceType = nextStage == 1 ? "qsv" : null;
        string targetName = forceSoftware ? "software" : "QSV hardware";
        Log($"[HwDecoder] 8 consecutive {dec.DecoderName} failures with no decoded frame — advancing to {targetName} (stage {nextStage}).");

        try { dec.Dispose(); } catch { }
        _hwDecoder = null;

        try
        {
            var rebuilt = new HwAcceleratedH264Decoder(_presenter, Log, codec, forceSoftware, hwDeviceType);
            _hwDecoder = rebuilt;
            _hwDecoderIsHevc = isHevc;
            Log($"[HwDecoder] decoder rebuilt: {rebuilt.DecoderName} (hwaccel={rebuilt.IsHardwareAccelerated}, sharedD3D11={rebuilt.IsSharedD3D11}).");
            PrimeDecoderWithCachedParameterSets(rebuilt);
            if (_presenter == null && _d3d11VideoWindow == null && !_forceSoftwareRender)
            {
                await Dispatcher.InvokeAsync(() => { TryInitD3D11VideoWindow(); });
            }
        }
        catch (Exception ex)
        {
            _hwDecoder = null;
            Log($"[HwDecoder] fallback rebuild (stage {nextStage}) failed: {ex.GetType().Name}: {ex.Message}");
        }

        Interlocked.Exchange(ref _lastKeyframeRequestMs, 0);
        RequestKeyframeFromSender();
        return true;
    }

    // Feeds the last seen SPS+PPS into a freshly built H.264 decoder so the next IDR decodes straight away.
    private void PrimeDecoderWithCachedParameterSets(HwAcceleratedH264Decoder dec)
    {
        if (_useHevc) return;
        var sps = _latestSpsNal;
        var pps = _latestPpsNal;
        if (sps == null || pps == null) return;
        try
        {
            var annexB = CombineAnnexBNals(new[] { sps, pps });
            dec.TryDecode(annexB, out _, out _, out _);
            Log($"[HwDecoder] primed software decoder with cached SPS({sps.Length}B)+PPS({pps.Length}B).");
        }
        catch (Exception ex) { Log("[HwDecoder] parameter-set priming failed: " + ex.Message); }
    }

    // ── Intra-refresh (0x1D) ─────────────────────────────────────────────────────

    private void SendBitrateReductionRequest()
    {
        var dc = Interlocked.CompareExchange(ref _inputDc, null, null);
        if (dc?.readyState != RTCDataChannelState.open) return;
        try
        {
            dc.send(new byte[] { 0x1C }); // 0x1C = bitrate reduction request
            Log("Sent bitrate reduction request (0x1C) due to packet loss.");
        }
        catch (Exception ex) { Log("Failed to send bitrate reduction request: " + ex.Message); }
    }

    private void MaybeRequestIntraRefresh()
    {
        // Sender already in intra-refresh — riding through packet loss locally.
        if (_senderIntraRefreshActive) return;

        // Accumulate loss events in the current window; reset if the window has expired.
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _intraRefreshWindowStartMs) > 3000)
        {
            Interlocked.Exchange(ref _intraRefreshWindowStartMs, now);
            Interlocked.Exchange(ref _intraRefreshLossCount, 0);
        }
        if (Interlocked.Increment(ref _intraRefreshLossCount) < 3) return;

        // 3+ loss events in 3 s — request intra-refresh. Throttle to once per 5 s.
        long last = Interlocked.Read(ref _lastIntraRefreshRequestMs);
        if (now - last < 5000) return;
        Interlocked.Exchange(ref _lastIntraRefreshRequestMs, now);
        SendIntraRefreshRequest();
    }

    /// <summary>Sends a dedicated 1-byte 0x1D intra-refresh request on the input DataChannel.
    /// Called from MaybeRequestIntraRefresh once 3 loss events land inside a 3-second
    /// window AND the 5-second cooldown has elapsed.</summary>
    private void SendIntraRefreshRequest()
    {
        var dc = Interlocked.CompareExchange(ref _inputDc, null, null);
        if (dc?.readyState != RTCDataChannelState.open) return;
        try
        {
            dc.send(new byte[] { 0x1D }); // 0x1D = intra-refresh request
            // Latch sender intra-refresh active immediately; the sender's stream-info packet
            // will confirm/correct shortly.
            _senderIntraRefreshActive = true;
            Log("Sent intra-refresh request (0x1D) due to sustained packet loss; riding through loss locally pending sender confirmation.");
        }
        catch (Exception ex) { Log("Failed to send intra-refresh request: " + ex.Message); }
    }

    // Sends [0x18][w: u16][h: u16] with the size the video is actually shown at, rounded down to a
    // multiple of 16. Skipped when the change is under 4 px or the last report is less than 250 ms old.
    private void ReportRenderSizeToSender()
    {
        if (!_renderSizeReportEnabled) return;
        var dc = _inputDc;
        if (dc?.readyState != RTCDataChannelState.open) return;

        // Combined mode: report the full virtual desktop size.
        if (_combinedMode && _desktopBounds is { } bounds && bounds.Item3 >= 16 && bounds.Item4 >= 16)
        {
            int deskW = bounds.Item3 & ~15;
            int deskH = bounds.Item4 & ~15;
            if (deskW >= 16 && deskH >= 16 && deskW <= 65535 && deskH <= 65535
                && (Math.Abs(deskW - _lastReportedRenderW) >= 4 || Math.Abs(deskH - _lastReportedRenderH) >= 4))
            {
                long nowDesk = Environment.TickCount64;
                if (nowDesk - _lastRenderSizeReportMs >= 250)
                {
                    _lastRenderSizeReportMs = nowDesk;
                    _lastReportedRenderW = deskW;
                    _lastReportedRenderH = deskH;
                    try
                    {
                        var pkt = new byte[5];
                        pkt[0] = 0x18;
                        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(1), (ushort)deskW);
                        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(3), (ushort)deskH);
                        dc.send(pkt);
                        Log($"Reported render size to sender: {deskW}x{deskH} (combined full desktop)");
                    }
                    catch (Exception ex) { Log("Failed to report render size: " + ex.Message); }
                }
            }
            return;
        }

        FrameworkElement target = D3D11WindowHost.Visibility == Visibility.Visible
            ? D3D11WindowHost
            : GpuDisplayImage.Visibility == Visibility.Visible ? GpuDisplayImage : DisplayImage;
        FrameworkElement host = target.Parent as FrameworkElement ?? target;
        double availW = host.ActualWidth;
        double availH = host.ActualHeight;
        if (availW < 16 || availH < 16)
        {
            Log($"Skipping render-size report: {target.Name} size not ready ({availW:F0}x{availH:F0})");
            return;
        }

        int srcW = _layoutSourceW > 0 ? _layoutSourceW : _d3d11VideoWindow?.FrameWidth ?? _displayBitmap?.PixelWidth ?? 0;
        int srcH = _layoutSourceH > 0 ? _layoutSourceH : _d3d11VideoWindow?.FrameHeight ?? _displayBitmap?.PixelHeight ?? 0;
        if (srcW <= 0 || srcH <= 0)
        {
            Log("Skipping render-size report: no decoded source size yet");
            return;
        }

        int renderW, renderH;
        if (_isFullscreen)
        {
            renderW = srcW;
            renderH = srcH;
        }
        else
        {
            // Letterbox fit of the source aspect into the available area.
            double srcAspect = (double)srcW / srcH;
            double fitW = availW;
            double fitH = availH;
            if (availW / availH > srcAspect) fitW = availH * srcAspect;
            else fitH = availW / srcAspect;
            renderW = (int)Math.Round(fitW);
            renderH = (int)Math.Round(fitH);
        }
        renderW &= ~15;
        renderH &= ~15;
        if (renderW < 16 || renderH < 16) return;
        if (renderW > 65535 || renderH > 65535) return;
        if (Math.Abs(renderW - _lastReportedRenderW) < 4 && Math.Abs(renderH - _lastReportedRenderH) < 4) return;

        long now = Environment.TickCount64;
        if (now - _lastRenderSizeReportMs < 250) return;
        _lastRenderSizeReportMs = now;
        _lastReportedRenderW = renderW;
        _lastReportedRenderH = renderH;
        try
        {
            var pkt = new byte[5];
            pkt[0] = 0x18;
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(1), (ushort)renderW);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(3), (ushort)renderH);
            dc.send(pkt);
            Log($"Reported render size to sender: {renderW}x{renderH}");
        }
        catch (Exception ex) { Log("Failed to report render size: " + ex.Message); }
    }

    // Debounces render-size reports: the report fires 600 ms after the last request.
    private void ScheduleRenderSizeReport()
    {
        if (_renderSizeDebounceTimer == null)
        {
            _renderSizeDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _renderSizeDebounceTimer.Tick += (_, _) =>
            {
                _renderSizeDebounceTimer.Stop();
                ReportRenderSizeToSender();
            };
        }
        _renderSizeDebounceTimer.Stop();
        _renderSizeDebounceTimer.Start();
    }

    // ── DATACHANNEL VIDEO ────────────────────────────────────────────────────────
    // Assembles the host's chunked Annex-B frames and forwards them to _decodeChannel.
    // Chunk header: [type][frameId: u32][chunkIdx: u16][totalChunks: u16][flags]; chunk 0 may carry
    // an extra u64 capture timestamp when flag 0x02 is set.
    private void HandleVideoDcChunk(byte[] data)
    {
        if (data == null || data.Length < 10) return;
        uint frameId = (uint)((data[1] << 24) | (data[2] << 16) | (data[3] << 8) | data[4]);
        int chunkIdx = (data[5] << 8) | data[6];
        int totalChunks = (data[7] << 8) | data[8];
        byte flags = data[9];
        if (totalChunks <= 0 || chunkIdx < 0 || chunkIdx >= totalChunks) return;
        int off = 10;
        long capTsHere = 0L;
        if (chunkIdx == 0 && (flags & 0x02) != 0)
        {
            if (data.Length < 18) return; // chunk 0 must carry u64 after 10-byte header
            capTsHere = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(10, 8));
            off = 18;
        }
        if (chunkIdx == 0)
        {
            _dcVidFrameId = frameId;
            _dcVidTotal = totalChunks;
            _dcVidBufLen = 0;
            _dcVidAssembling = true;
            _dcVidCaptureTs = (flags & 0x02) != 0 ? capTsHere : long.MinValue;
            int cap = Math.Max(65536, totalChunks * 16384);
            if (_dcVidBuf == null || _dcVidBuf.Length < cap) _dcVidBuf = new byte[cap];
        }
        else if (!_dcVidAssembling || frameId != _dcVidFrameId) { _dcVidAssembling = false; return; }
        if (_dcVidBuf == null) return;
        int payload = data.Length - off;
        if (_dcVidBufLen + payload > _dcVidBuf.Length)
            Array.Resize(ref _dcVidBuf, _dcVidBufLen + payload + 65536);
        Buffer.BlockCopy(data, off, _dcVidBuf, _dcVidBufLen, payload);
        _dcVidBufLen += payload;
        if (chunkIdx != totalChunks - 1) return;
        _dcVidAssembling = false;
        var annexB = new byte[_dcVidBufLen];
        Buffer.BlockCopy(_dcVidBuf, 0, annexB, 0, _dcVidBufLen);
        _dcVidBufLen = 0;

        long now = Environment.TickCount64;
        long cnt = Interlocked.Increment(ref _videoFramesReceived);
        Interlocked.Exchange(ref _lastFrameReceivedMs, now);
        Interlocked.Exchange(ref _lastRtpPacketReceivedMs, now);
        if (cnt == 1)
        {
            Interlocked.Exchange(ref _firstFrameReceivedMs, now);
            Interlocked.Exchange(ref _lastReceiveLogMs, now);
            Log($"First video frame received over DataChannel size={annexB.Length}B chunks={totalChunks}");
        }
        bool hasIdr = ContainsVideoIdr(annexB);

        // IDR gate — same semantics as RTP path.
        if (!_idrSeen)
        {
            if (!hasIdr)
            {
                RequestKeyframeFromSender();
                return;
            }
            _idrSeen = true;
            Log("First IDR observed (DataChannel video); decoder gate opened.");
        }
        else if (!hasIdr || _senderIntraRefreshActive)
        {
            if (ShouldSimulateVideoLoss()) return;
        }

        _decodeChannel?.Writer.TryWrite((annexB, hasIdr, _dcVidCaptureTs));
    }

    // ── TILE-BASED PATH ──────────────────────────────────────────────────────
    // Receives QOI tile updates on the data channel, decodes QOI → BGRA,
    // composites into a persistent buffer, displays via DisplayFrame.
    // Unchanged regions retain their previous pixels — no bandwidth for those.
    private void HandleTileChunk(byte[] data)
    {
        if (data == null || data.Length < 10) return;
        uint frameId = (uint)((data[1] << 24) | (data[2] << 16) | (data[3] << 8) | data[4]);
        int chunkIdx = (data[5] << 8) | data[6];
        int totalChunks = (data[7] << 8) | data[8];
        if (totalChunks <= 0 || chunkIdx < 0 || chunkIdx >= totalChunks) return;
        int off = 10;
        if (chunkIdx == 0)
        {
            // [flags][x:u16][y:u16][w:u16][h:u16] after the 9-byte chunk header
            if (data.Length < 18) return;
            _dcTileFlags = data[9];
            _dcTileX = (data[10] << 8) | data[11];
            _dcTileY = (data[12] << 8) | data[13];
            _dcTileW = (data[14] << 8) | data[15];
            _dcTileH = (data[16] << 8) | data[17];
            off = 18;
            _dcTileId = frameId;
            _dcTileTotal = totalChunks;
            _dcTileBufLen = 0;
            _dcTileAssembling = true;
            int cap = Math.Max(65536, totalChunks * 16384);
            if (_dcTileBuf == null || _dcTileBuf.Length < cap) _dcTileBuf = new byte[cap];
        }
        else if (!_dcTileAssembling || frameId != _dcTileId)
        {
            _dcTileAssembling = false;
            return;
        }

        if (_dcTileBuf == null) return;
        int payload = data.Length - off;
        if (_dcTileBufLen + payload > _dcTileBuf.Length)
            Array.Resize(ref _dcTileBuf, _dcTileBufLen + payload + 65536);
        Buffer.BlockCopy(data, off, _dcTileBuf, _dcTileBufLen, payload);
        _dcTileBufLen += payload;

        if (chunkIdx != totalChunks - 1) return;
        _dcTileAssembling = false;

        int tw = _dcTileW, th = _dcTileH;
        int tx = _dcTileX, ty = _dcTileY;
        if (tw <= 0 || th <= 0) return;

        // A tile is a region of the composite; it cannot be larger than the composite itself.
        int compWNow, compHNow;
        lock (_compLock)
        {
            compWNow = _compositeBuffer != null ? _compW : 0;
            compHNow = _compositeBuffer != null ? _compH : 0;
        }
        if (compWNow <= 0 || compHNow <= 0) return;
        if (tw > compWNow || th > compHNow) return;
        if ((long)tw * th * 5 + 1024 > Array.MaxLength) return;

        // Decode QOI (raw or deflate-wrapped) → BGRA.
        int decompCap = tw * th * 4;
        if (_tileDecodeBgra == null || _tileDecodeBgra.Length < decompCap)
            _tileDecodeBgra = new byte[decompCap];
        try
        {
            ReadOnlySpan<byte> qoiData;
            if ((_dcTileFlags & 0x01) != 0)
            {
                int inflateCap = tw * th * 5 + 1024;
                if (_tileQoiInflated == null || _tileQoiInflated.Length < inflateCap)
                    _tileQoiInflated = new byte[inflateCap];
                int n;
                using (var ms = new MemoryStream(_dcTileBuf!, 0, _dcTileBufLen))
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    int total = 0;
                    int r;
                    while (total < _tileQoiInflated.Length
                           && (r = ds.Read(_tileQoiInflated, total, _tileQoiInflated.Length - total)) > 0)
                        total += r;
                    n = total;
                }
                qoiData = new ReadOnlySpan<byte>(_tileQoiInflated, 0, n);
            }
            else
            {
                qoiData = new ReadOnlySpan<byte>(_dcTileBuf, 0, _dcTileBufLen);
            }
            QoiCodec.Decode(qoiData, tw, th, _tileDecodeBgra);
        }
        catch (Exception ex) { Log($"[Tiles] decode failed: {ex.Message}"); return; }

        // Convert BGRA → RGB into the tile's own buffer.
        var tile = new SharpTile
        {
            X = tx,
            Y = ty,
            W = tw,
            H = th,
            Rgb = new byte[tw * th * 3],
        };
        for (int row = 0; row < th; row++)
        {
            int srcOff = row * tw * 4;
            int dstOff = row * tw * 3;
            for (int px = 0; px < tw; px++)
            {
                int sp = srcOff + px * 4;
                int dp = dstOff + px * 3;
                tile.Rgb[dp] = _tileDecodeBgra[sp + 2];
                tile.Rgb[dp + 1] = _tileDecodeBgra[sp + 1];
                tile.Rgb[dp + 2] = _tileDecodeBgra[sp];
            }
        }

        // Replace any sharp tiles this one overlaps, then paint it into the composite.
        bool compValid;
        lock (_compLock)
        {
            compValid = _compositeBuffer != null && _compW > 0 && _compH > 0;
            if (compValid)
            {
                _sharpTiles.RemoveAll(t => SharpTilesIntersect(t, tx, ty, tw, th));
                _sharpTiles.Add(tile);
                BlitSharpTileLocked(tile);
            }
        }

        if (!compValid) return;

        long now = Environment.TickCount64;
        Interlocked.Exchange(ref _lastFrameReceivedMs, now);
        Interlocked.Exchange(ref _lastTileReceivedMs, now);
        Dispatcher.InvokeAsync(() =>
        {
            // Re-display the composite buffer we just updated.
            byte[]? comp;
            int cw, ch;
            lock (_compLock) { comp = _compositeBuffer; cw = _compW; ch = _compH; }
            if (comp != null) DisplayFrame(comp, cw, ch, false);
        });
    }

    private void HandleTileClear(byte[] data)
    {
        // [0] type [1-2] x [3-4] y [5-6] w [7-8] h
        if (data == null || data.Length < 9) return;
        int x = (data[1] << 8) | data[2];
        int y = (data[3] << 8) | data[4];
        int w = (data[5] << 8) | data[6];
        int h = (data[7] << 8) | data[8];

        lock (_compLock)
        {
            // Drop every sharp tile that overlaps the cleared region.
            _sharpTiles.RemoveAll(t => SharpTilesIntersect(t, x, y, w, h));
        }
    }

    private static bool SharpTilesIntersect(SharpTile t, int x, int y, int w, int h)
    {
        return t.X < x + w && x < t.X + t.W && t.Y < y + h && y < t.Y + t.H;
    }

    // Copies the tile's RGB pixels into _compositeBuffer, clipping to the composite bounds.
    // Caller must hold _compLock.
    private void BlitSharpTileLocked(SharpTile t)
    {
        if (_compositeBuffer == null || _compW <= 0 || _compH <= 0) return;
        int bytesPerRow = _compW * 3;
        for (int row = 0; row < t.H; row++)
        {
            int dstY = t.Y + row;
            if (dstY < 0 || dstY >= _compH) continue;
            int srcOff = row * t.W * 3;
            int dstOff = dstY * bytesPerRow;
            for (int col = 0; col < t.W; col++)
            {
                int dstX = t.X + col;
                if (dstX < 0 || dstX >= _compW) continue;
                int sp = srcOff + col * 3;
                int dp = dstOff + dstX * 3;
                _compositeBuffer[dp] = t.Rgb[sp];
                _compositeBuffer[dp + 1] = t.Rgb[sp + 1];
                _compositeBuffer[dp + 2] = t.Rgb[sp + 2];
            }
        }
    }

    private void ReapplySharpTilesLocked()
    {
        // Re-blit every sharp tile on top of the composite. Caller must hold _compLock.
        for (int i = 0; i < _sharpTiles.Count; i++)
            BlitSharpTileLocked(_sharpTiles[i]);
    }

    // Dispatcher for host packets on the input DataChannel: [0xFF][type][...].
    // 1 = cursor position, 2 = cursor shape, 3 = stream info, 4 = monitors list.
    private void HandleInputDcMessage(byte[]? data)
    {
        if (data == null || data.Length < 2) return;
        if (data[0] != 0xFF) return;

        try
        {
            switch (data[1])
            {
                case 1: HandleCursorPosition(data); break;
                case 2: HandleCursorShape(data); break;
                case 3: HandleStreamInfo(data); break;
                case 4: HandleMonitorsList(data); break;
            }
        }
        catch (Exception ex) { Log("Cursor packet parse failed: " + ex.Message); }
    }

    // Stream status: [0xFF][3][flags]; bit 0 = sender in intra-refresh
    // (ride through packet loss, don't send IDR requests).
    private void HandleStreamInfo(byte[] data)
    {
        if (data.Length < 3) return;
        byte flags = data[2];
        bool senderIr = (flags & 0x01) != 0;
        if (_senderIntraRefreshActive != senderIr)
        {
            _senderIntraRefreshActive = senderIr;
            Log("[Stream] Sender intra-refresh " + (senderIr ? "ACTIVE — ride through packet loss" : "inactive — recover via IDR request"));
        }
    }
}

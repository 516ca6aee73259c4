using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using SIPSorcery.Net;

namespace LorveLor;

/// <summary>
/// PC file browser — phone side (port of BrowseClient.swift). Opens ONE dedicated
/// WebRTC peer to the PC with a reliable "browse" DataChannel for listing, plus
/// raw-byte transfers: downloads land in the DC's binary frames (written to disk as
/// they're produced, acked every 1 MiB for flow control — ~nothing buffered
/// here); uploads stream the file out in raw chunks between upload_start and
/// upload_end. On the LAN fast path everything goes over REST instead.
/// </summary>
internal sealed class BrowseClient : IAsyncDisposable
{
    private readonly FirebaseSignaling _fb;
    private readonly Action<string> _log;
    private readonly Func<bool> _lanFastPath;
    private RTCPeerConnection? _pc;
    private RTCDataChannel?    _dc;
    private RTCDataChannel?    _audioDc;   // browse-peer audio DC (browse_pcm) — macOS screens without a screen peer
    private bool _disposed;

    // Per-device secret-key challenge (supplied by MainWindow). Lets the browser
    // listen for the PC's auth_* envelopes and answer with the key,
    // reusing the same prompt/remember flow as the screen viewer.
    public Func<string?>?         GetSecretKey;
    public Action<string?>?       SetSecretKey;
    public Func<string, string?>? PromptSecretKey;

    // Keep-alive (see StartKeepAlive) — counts as DC traffic, resetting the
    // PC's 15 s idle-close.
    private System.Threading.Timer? _keepAliveTimer;
    private const int KeepAliveIntervalMs = 8000;

    // Flow-control ack interval for downloads.
    private const long AckIntervalBytes = 1048576L;

    // LAN REST fast path (see EnableLanMode).
    private HttpClient? _lanHttp;
    private string? _lanBaseUrl;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _lanTransfers = new();

    // Transfer statistics — matches the Android DataChannelClient byte/file
    // counters and folder list (also available when macOS no longer embeds
    // browsing in the screen-view peer).
    private long _bytesRx;                                  // total incoming payload bytes (pings included)
    private long _fileBytes;                                // bytes of completed file transfers (relay + LAN)
    private int  _filesDown, _filesUp;                      // completed files
    private readonly HashSet<string> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counters are updated from DataChannel and transfer threads, hence the atomic reads.
    /// </summary>
    public long BytesReceived => Interlocked.Read(ref _bytesRx);
    public long FileBytes     => Interlocked.Read(ref _fileBytes);
    public int  FilesDownloaded => Volatile.Read(ref _filesDown);
    public int  FilesUploaded   => Volatile.Read(ref _filesUp);
    /// <summary>
    /// Returns a snapshot copy taken under the lock.
    /// </summary>
    public List<string> TransferFolders { get { lock (_folders) return new List<string>(_folders); } }
    private void RecordTransfer(long bytes, string folder, bool isUpload)
    {
        // A file of unknown or zero size still counts as transferred but adds no bytes. Folders
        // are trimmed and deduplicated case-insensitively.
        if (bytes > 0) Interlocked.Add(ref _fileBytes, bytes);
        if (isUpload) Interlocked.Increment(ref _filesUp); else Interlocked.Increment(ref _filesDown);
        if (!string.IsNullOrWhiteSpace(folder)) lock (_folders) _folders.Add(folder.Trim());
    }

    public event Action<List<FileEntry>>? RootsReceived;
    public event Action<string, List<FileEntry>, bool /*pushed*/>? ListReceived;
    public event Action<string>? ListError;
    public event Action? Ready, Closed;
    public event Action<string>? Status;
    // TransferStarted(id, title, isUpload)
    public event Action<string, string, bool>? TransferStarted;
    public event Action<string, int>? TransferProgress;
    // (id, speedMbps, bytes remaining, <0 unknown) — feeds the old progress panel's speed/ETA
    public event Action<string, double, long>? TransferStats;
    public event Action<string, string>? TransferDetail;
    public event Action<string, bool, string>? TransferEnded;

    // Audio riding the browse peer (macOS, where no screen peer exists). AudioFrame
    // delivers (JSON + raw bytes) — the AudioPlayer mixes tagged browse_pcm JSON.
    public event Action? AudioOpen, AudioClosed;
    public event Action<byte[]>? AudioFrame;

    // --- Auto-refresh events ---
    public event Action? RemoteChanged;
    public event Action? LocalChanged;

    public bool IsOpen
    {
        get
        {
            // LAN mode has no channel to wait for, so the client always reports open and ready.
            if (LanMode) return true;
            return _dc is { readyState: RTCDataChannelState.open };
        }
    }

    /// <summary>
    /// Browse channel is open AND the PC answered browse_subscribe with browse_ready.
    /// Fresh screen-share handoffs must not fire subscribe/get_roots until this is
    /// true — otherwise Swift replies browse_busy and the Drive chip stays failed.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (LanMode) return true;
            return _browseReady && _dc is { readyState: RTCDataChannelState.open };
        }
    }

    // Serial transfer queue (one at a time to protect the PC)
    private readonly List<BatchTask> _dlQueue = new();
    private readonly object _dlLock = new();
    private readonly List<BatchTask> _ulQueue = new();
    private readonly object _ulLock = new();

    public BrowseClient(FirebaseSignaling fb, Action<string> log, Func<bool>? lanFastPath = null)
    {
        _fb = fb;
        _log = log;
        _lanFastPath = lanFastPath ?? (() => false);
    }

    // MARK: Lifecycle

    /// <summary>Ask the PC to open a browse peer (sent once the viewer connects).</summary>
    public Task StartAsync()
    {
        if (LanMode)
        {
            // LAN REST mode (macOS fast path): no relay subscribe, no WebRTC peer.
            // Browse + transfers go straight to the PC's embedded Kestrel; the
            // BrowseServer mirrors them to the phone's Browse window.
            _log($"[Browse] LAN REST mode — {_lanBaseUrl} (no WebRTC browse peer)");
            // Ready fires synchronously, before StartAsync returns.
            Ready?.Invoke();
            return Task.CompletedTask;
        }
        _log("[Browse] Sending browse_subscribe");
        return _fb.SendToPcAsync(new { type = "browse_subscribe" });
    }

    /// <summary>Apply a browse-peer signal from the PC (offer / answer / ice-candidate).</summary>
    public async Task HandleSignalAsync(JsonElement signal)
    {
        try
        {
            var type = signal.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "offer":
                    // An offer without an sdp field throws, and the catch below logs it.
                    await HandleOfferAsync(signal.GetProperty("sdp").GetString()!);
                    break;
                case "ice-candidate":
                    var cand = signal.TryGetProperty("candidate", out var c) ? c.GetString() : null;
                    if (!string.IsNullOrEmpty(cand) && _pc != null)
                    {
                        var mid = signal.TryGetProperty("sdpMid", out var m) ? m.GetString() : "0";
                        // Defaults are mid "0" and index 0 when the PC omits them.
                        var idx = (ushort)(signal.TryGetProperty("sdpMLineIndex", out var i) ? i.GetInt32() : 0);
                        _pc.addIceCandidate(new RTCIceCandidateInit { candidate = cand, sdpMid = mid, sdpMLineIndex = idx });
                    }
                    break;
            }
        }
        catch (Exception ex) { _log("[Browse] HandleSignal error: " + ex.Message); }
    }

    /// <summary>PC human-channel transfer coordinator closed the Browse peer while the phone still had a Drive/FileBrowser window.</summary>
    public void HandleDisconnected(string reason)
    {
        _log($"[Browse] browse_disconnected: {reason}");
        Closed?.Invoke();
    }

    private async Task HandleOfferAsync(string offerSdp)
    {
        bool lanFast = _lanFastPath();
        _log($"[Browse] Offer received; building answer peer (LAN fast path={lanFast})");
        var ice = new List<RTCIceServer>();
        if (!lanFast)
        {
            ice.Add(RelayServerConfig.BuildStunIceServer());
            ice.AddRange(RelayServerConfig.BuildTurnIceServers());
        }
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceTransportPolicy = RTCIceTransportPolicy.all,
            iceServers = ice
        });
        _pc = pc;

        pc.ondatachannel += (dc) =>
        {
            if (dc.label == "audio")
            {
                _audioDc = dc;
                dc.onopen    += () => { _log("[Browse] AUDIO DC OPEN (audio on browse peer)"); AudioOpen?.Invoke(); };
                dc.onclose   += () => { _log("[Browse] AUDIO DC closed"); AudioClosed?.Invoke(); };
                dc.onmessage += (_, _, data) =>
                {
                    // A null payload counts as 0 bytes.
                    Interlocked.Add(ref _bytesRx, data?.Length ?? 0);
                    AudioFrame?.Invoke(data!);
                };
                // The channel can already be open when ondatachannel fires, and handlers attached
                // after the open event would miss it, so AudioOpen is raised here.
                if (dc.readyState == RTCDataChannelState.open) AudioOpen?.Invoke();
                return;
            }
            if (dc.label != "browse")
            {
                _log($"[Browse] Ignoring DC '{dc.label}'");
                return;
            }
            _dc = dc;
            // A new browse channel is not ready until browse_ready arrives on it, even if an
            // earlier channel was.
            _browseReady = false;
            dc.onopen += () =>
            {
                _log("[Browse] DC OPEN");
                StartKeepAlive();
            };
            dc.onclose += () =>
            {
                _log("[Browse] DC closed");
                StopKeepAlive();
                Closed?.Invoke();
            };
            dc.onmessage += (_, proto, data) =>
            {
                Interlocked.Add(ref _bytesRx, data?.Length ?? 0);
                HandleDcMessage(proto, data);
            };
            // Same case for the browse channel: start the keep-alive here because onopen has
            // already passed.
            if (dc.readyState == RTCDataChannelState.open)
            {
                _log("[Browse] DC already open");
                StartKeepAlive();
            }
        };

        pc.onconnectionstatechange += (state) =>
        {
            _log($"[Browse] Peer state: {state}");
            // A disconnected state counts as closed too, so callers tear down without waiting for
            // failed.
            if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected or RTCPeerConnectionState.closed)
                Closed?.Invoke();
        };

        // Gather candidates and send each one immediately:
        // the PC must be able to answer ice-checks even if ICE only completes
        // with relayed candidates, and waiting for connection-complete lost the
        // whole race when TURN was the working path.
        var gatheredCandidates = new List<string>();
        var hostReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        pc.onicecandidate += (cand) =>
        {
            if (cand is null){ return; }
            var cType = ParseCandidateType(cand.candidate);
            // On the LAN fast path no STUN/TURN servers were configured, and anything that isn't a
            // host candidate is neither kept nor signalled.
            if (lanFast && cType != "host")
            {
                _log($"[Browse] LAN fast path — dropping non-host candidate ({cType})");
                return;
            }
            lock (gatheredCandidates) { gatheredCandidates.Add(cand.candidate); }
            // The first host candidate releases the wait before the answer is sent.
            if (cType == "host") hostReady.TrySetResult(true);
            var envelope = new { type = "ice-candidate",
                                 candidate = cand.candidate,
                                 sdpMid = cand.sdpMid ?? "0",
                                 sdpMLineIndex = (int)cand.sdpMLineIndex };
            _ = _fb.SendToPcAsync(new { type = "browse_signal", signal = envelope });
        };

        var setRes = pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = offerSdp
        });
        // No answer is sent when the offer is rejected.
        if (setRes != SetDescriptionResultEnum.OK)
        {
            _log($"[Browse] setRemoteDescription failed: {setRes}");
            Status?.Invoke("Couldn't start file browser (offer rejected).");
            return;
        }

        var answer = pc.createAnswer(null);
        _ = pc.setLocalDescription(answer);

        // Wait up to 1.5s for at least one host candidate before embedding + sending
        // the answer.  Host candidates arrive in <100ms (loopback/LAN interface
        // enumeration), so this doesn't add noticeable latency in practice.
        // Relay/TURN candidates usually trail behind them in SDP order, so the PC
        // gets the host paths first and can start signalling ASAP.
        using(var hostCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(1500)))
        {
            // The timeout completes the wait with false instead of cancelling it, so the await
            // below never throws on timeout and the answer is always sent.
            hostCts.Token.Register(() => hostReady.TrySetResult(false));  // unblock on timeout
            try { await hostReady.Task; } catch { /* timeout or cancel — send anyway */ }
        }

        // Embed gathered candidates as SDP attributes before sending.
        var answerSdp = EmbedCandidates(answer.sdp, gatheredCandidates);

        // Send answer with candidates already embedded.
        await _fb.SendToPcAsync(new { type = "browse_signal", signal = new { type = "answer", sdp = answerSdp } });
        // Trickled candidates may still be arriving, so the count is read under the lock.
        int candCount; lock (gatheredCandidates) { candCount = gatheredCandidates.Count; }
        _log($"[Browse] Answer sent ({candCount} candidate(s) embedded)");
    }

    /// <summary>
    /// Append RFC 5245 candidate lines to an SDP answer.
    /// Accepts bare candidate strings or "a=candidate:"-prefixed ones.
    /// </summary>
    private static string EmbedCandidates(string sdp, List<string> candidates)
    {
        // Locked because onicecandidate can still be adding to the list while the answer is built.
        lock (candidates)
        {
            if (candidates.Count == 0) return sdp;
            var sb = new System.Text.StringBuilder();
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                if (c.StartsWith("a=candidate:"))       sb.Append(c).Append("\r\n");
                else if (c.StartsWith("candidate:"))   sb.Append("a=").Append(c).Append("\r\n");
                else                                    sb.Append("a=candidate:").Append(c).Append("\r\n");
            }
            // The candidate lines are appended after the trimmed SDP, so they fall under its last
            // m= section.
            return (sdp.TrimEnd() + "\r\n" + sb);
        }
    }

    private static string ParseCandidateType(string candidateLine)
    {
        if (string.IsNullOrEmpty(candidateLine)) return "unknown";
        var parts = candidateLine.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            // Candidate lines carry "typ <type>", so the token after "typ" is host, srflx, relay
            // and so on. Lines without it give "unknown".
            if (parts[i] == "typ" && i + 1 < parts.Length) return parts[i + 1];
        }
        return "unknown";
    }

    /// <summary>
    /// Written on the DataChannel thread and read by UI callers through IsReady.
    /// </summary>
    private volatile bool _browseReady;

    /// <summary>
    /// TURN + WebRTC DTLS+SCTP cap the message size — large payloads
    /// blow “max message size” / SSL.  Tunable for tether-profile tests.
    /// </summary>
    private static int BrowseChunkSize()
    {
        var chunkEnv = System.Environment.GetEnvironmentVariable("EVSARIX_BROWSE_CHUNK_KB");
        // The value is in KiB and must be between 1 and 256. For example, "64" gives 65,536-byte
        // chunks. Anything else falls back to 16 KiB.
        if (int.TryParse(chunkEnv, out var kb) && kb >= 1 && kb <= 256)
            return kb * 1024;
        return 16 * 1024;
    }

    /// <summary>
    /// Tell the PC this browser peer is multi-window + stats-aware.
    /// </summary>
    private void AnnounceCaps()
    {
        SendJson(new { type = "browse_caps", live_activity = true });
    }

    private void StartKeepAlive()
    {
        // Dispose any earlier timer so a reopened channel doesn't run two pings.
        _keepAliveTimer?.Dispose();
        // An 8 s ping stays under the PC's 15 s idle-close even if one tick is late.
        _keepAliveTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                if (_dc is { readyState: RTCDataChannelState.open })
                    _dc.send(JsonSerializer.Serialize(new { type = "ping" }));
            }
            catch { /* timer teardown race */ }
        }, null, KeepAliveIntervalMs, KeepAliveIntervalMs);
    }

    private void StopKeepAlive()
    {
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;
    }

    // MARK: Requests

    public void RequestRoots()
    {
        if (LanMode) { LanRequestRoots(); return; }
        SendJson(new { type = "get_roots", requestId = NewId() });
    }

    public void ListDir(string path)
    {
        if (LanMode) { LanListDir(path); return; }
        SendJson(new { type = "list_dir", path, requestId = NewId() });
    }

    // MARK: Downloads (PC → phone) — many files on one channel

    public string? Download(IReadOnlyList<string> remotePaths, string saveDir,
                            bool overwrite, long totalBytes = 0)
    {
        // An empty selection starts nothing and raises no events.
        if (remotePaths.Count == 0) return null;
        if (LanMode) return LanDownload(remotePaths, saveDir, totalBytes);
        if (!IsOpen) { Status?.Invoke("Not connected."); return null; }
        var task = new BatchTask
        {
            Id = NewId(), IsUpload = false, Dir = saveDir,
            Total = remotePaths.Count, Overwrite = overwrite, TotalBytes = totalBytes
        };
        foreach (var p in remotePaths) task.Files.Enqueue(p);
        TransferStarted?.Invoke(task.Id, BatchTitle(remotePaths), false);
        TransferDetail?.Invoke(task.Id, $"0/{task.Total} files");
        lock (_dlLock) _dlQueue.Add(task);
        PumpDownloadTasks();
        return task.Id;
    }

    private void PumpDownloadTasks()
    {
        BatchTask? next;
        lock (_dlLock)
        {
            // Only one download batch runs at a time. Later batches wait in FIFO order.
            if (_activeDl != null || _dlQueue.Count == 0) return;
            next = _dlQueue[0];
            _dlQueue.RemoveAt(0);
            _activeDl = next;
        }
        StartNextDownloadFile(next);
    }

    private void StartNextDownloadFile(BatchTask task)
    {
        // Cancellation takes effect only at file boundaries. A file already in flight runs until
        // the PC ends it.
        if (task.Cancelled || task.Files.Count == 0) { FinishDownloadTask(task); return; }
        var remote = task.Files.Dequeue();
        task.CurFileId = NewId();
        task.CurFileName = Path.GetFileName(remote);
        task.CurRemoteFolder = Path.GetDirectoryName(remote) ?? "";
        task.CurSize = 0; task.CurReceived = 0; task.CurStream = null; task.CurSavePath = "";
        TransferDetail?.Invoke(task.Id,
            $"{task.DoneFiles}/{task.Total} • {task.CurFileName}");
        // Ask for the file; binary frames (written directly to disk) follow once
        // download_start arrives and we've opened the stream.
        SendJson(new { type = "download_file", path = remote, requestId = task.CurFileId });
    }

    private void OpenDownloadFile(JsonElement root)
    {
        var id = root.TryGetProperty("requestId", out var r) ? r.GetString() ?? "" : "";
        var task = _activeDl;
        // Each file gets a fresh requestId, so a download_start for a file that was already ended
        // or cancelled doesn't match CurFileId and is dropped.
        if (task == null || task.CurFileId != id) return;   // stale/canceled
        try
        {
            var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? task.CurFileName : task.CurFileName;
            // A missing or non-integer size becomes -1. Per-file percentages are then skipped, and
            // the file adds 0 to the completed byte counts.
            task.CurSize = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var sz) ? sz : -1;
            var leaf = Path.GetFileName(name);
            // Falls back to the requested file name when the PC sends an empty, "." or ".." name.
            if (string.IsNullOrEmpty(leaf) || leaf == "." || leaf == "..") leaf = task.CurFileName;
            Directory.CreateDirectory(task.Dir);
            var baseDir = Path.GetFullPath(task.Dir);
            var dest = Path.GetFullPath(Path.Combine(baseDir, leaf));
            // The file must land directly inside task.Dir. Any name whose full path resolves
            // anywhere else throws here, and the catch below ends the file as failed. For example,
            // Dir "C:\Dl" with leaf "a.txt" gives parent "C:\Dl" and passes.
            if (!string.Equals(Path.GetDirectoryName(dest), Path.TrimEndingDirectorySeparator(baseDir),
                               StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid file name: " + name);
            task.CurSavePath = dest;
            task.CurStream = new FileStream(dest, FileMode.Create, FileAccess.Write,
                                            FileShare.Read, 64 * 1024);
            task.CurReceived = 0;
            // First flow-control ack at 1 MiB.
            task.NextAckBytes = AckIntervalBytes;
        }
        catch (Exception ex)
        {
            _log("[Browse] OpenDownloadFile error: " + ex.Message);
            EndDownloadFile(id, false);
        }
    }

    /// <summary>
    /// Emit aggregate bits/s about 3×/s from cumulative byte counters (no extra acks).
    /// <paramref name="transferred"/> is total payload bytes moved in this batch/task.
    /// </summary>
    private void ReportStats(BatchTask task, long transferred)
    {
        long now = Environment.TickCount64;
        if (task.RateStartTickMs == 0) task.RateStartTickMs = now;
        // Emits at most about every 300 ms. RateLastTickMs starts at 0, so the first call always
        // emits, and it reports 0 because no time has elapsed yet.
        if (now - task.RateLastTickMs < 300) return;
        task.RateLastTickMs = now;
        long elapsedMs = now - task.RateStartTickMs;
        // For example, 5,000,000 bytes over 2000 ms gives 5e6 × 8 / 2 / 1e6 = 20 Mbps.
        double mbps = elapsedMs > 0
            ? transferred * 8.0 / (elapsedMs / 1000.0) / 1_000_000.0
            : 0;
        if (mbps < 0) mbps = 0;
        // Remaining is -1 when the caller gave no total size.
        long remaining = task.TotalBytes > 0 ? Math.Max(0, task.TotalBytes - transferred) : -1;
        TransferStats?.Invoke(task.Id, mbps, remaining);
    }

    private void HandleDownloadChunk(byte[] data)
    {
        var task = _activeDl;
        if (task?.CurStream == null) return;
        try
        {
            task.CurStream.Write(data, 0, data.Length);
            task.CurReceived += data.Length;
            // Ack every 1 MiB.
            if (task.CurReceived >= task.NextAckBytes)
            {
                // The next ack is measured from what has actually arrived, not from a fixed 1 MiB
                // grid. For example, a chunk that brings the total to 1,048,700 sets the next ack
                // at 2,097,276.
                task.NextAckBytes = task.CurReceived + AckIntervalBytes;
                SendJson(new { type = "download_ack", requestId = task.CurFileId, received = task.CurReceived });
            }
            if (task.CurSize > 0)
            {
                var filePct = (int)(task.CurReceived * 100 / task.CurSize);
                // Batch percent counts finished files as whole hundreds. For example, DoneFiles 2,
                // Total 4 and filePct 50 give (200 + 50) / 4 = 62. AggNextPercent makes each
                // percent fire at most once and never go backwards within a file.
                var aggPct = (int)((task.DoneFiles * 100L + filePct) / task.Total);
                if (aggPct >= task.AggNextPercent)
                {
                    task.AggNextPercent = aggPct + 1;
                    TransferProgress?.Invoke(task.Id, aggPct);
                }
            }
            ReportStats(task, task.CompletedBytes + task.CurReceived);
        }
        catch (Exception ex)
        {
            _log("[Browse] Download write error: " + ex.Message);
            // A write failure ends this file as failed, which deletes the partial file and moves
            // on to the next file.
            EndDownloadFile(task.CurFileId, false);       // bails out of the file (no stall)
        }
    }

    private void EndDownloadFile(string id, bool success)
    {
        var task = _activeDl;
        if (task == null || task.CurFileId != id) return;
        try { task.CurStream?.Flush(); } catch { }
        try { task.CurStream?.Dispose(); } catch { }
        task.CurStream = null;
        if (success)
        {
            task.DoneFiles++; task.CompletedBytes += Math.Max(0, task.CurSize);
            RecordTransfer(Math.Max(0, task.CurSize), task.CurRemoteFolder, false);
            LocalChanged?.Invoke();                      // phone → new file materialized in the local column
        }
        else
        {
            task.FailedFiles++;
            if (!string.IsNullOrEmpty(task.CurSavePath))
            { try { if (File.Exists(task.CurSavePath)) File.Delete(task.CurSavePath); } catch { } }
        }
        // A failed file doesn't count, so after it the bar drops back to the done-files fraction.
        // For example, 3 of 4 done gives 75.
        task.AggNextPercent = (int)(task.DoneFiles * 100L / task.Total);
        TransferProgress?.Invoke(task.Id, task.AggNextPercent);
        TransferDetail?.Invoke(task.Id,
            $"{task.DoneFiles}/{task.Total} files");
        // Chains straight into the next file. When the batch is cancelled or empty, this reaches
        // FinishDownloadTask, which pumps the next queued batch.
        StartNextDownloadFile(task);
    }

    private void FinishDownloadTask(BatchTask task)
    {
        // ok needs every file done and no stop. A batch with some successes and some failures
        // still reports "done" with ok false. "error" means nothing completed.
        bool ok = task.DoneFiles == task.Total && !task.Cancelled;
        var reason = task.Cancelled ? "stopped" : (task.DoneFiles == 0 ? "error" : "done");
        TransferProgress?.Invoke(task.Id, ok ? 100 : (int)(task.DoneFiles * 100L / Math.Max(1, task.Total)));
        TransferDetail?.Invoke(task.Id,
            $"{task.DoneFiles}/{task.Total} files" + (task.FailedFiles > 0 ? $" • {task.FailedFiles} failed" : ""));
        TransferEnded?.Invoke(task.Id, ok, reason);
        lock (_dlLock) if (_activeDl == task) _activeDl = null;
        PumpDownloadTasks();
    }

    private BatchTask? _activeDl, _activeUl;

    // MARK: Uploads (phone → PC) — many files on one channel

    public string? Upload(IReadOnlyList<string> localPaths, string remoteDir,
                          bool overwrite, long totalBytes = 0, bool createDir = false)
    {
        if (localPaths.Count == 0) return null;
        if (LanMode) return LanUpload(localPaths, remoteDir, totalBytes);   // macOS HTTP fast path
        if (!IsOpen) { Status?.Invoke("Not connected."); return null; }
        var task = new BatchTask
        {
            Id = NewId(), IsUpload = true, Dir = remoteDir,
            Total = localPaths.Count, Overwrite = overwrite,
            TotalBytes = totalBytes, CreateDir = createDir
        };
        foreach (var p in localPaths) task.Files.Enqueue(p);
        TransferStarted?.Invoke(task.Id, BatchTitle(localPaths), true);
        TransferDetail?.Invoke(task.Id, $"0/{task.Total} files");
        lock (_ulLock) _ulQueue.Add(task);
        PumpUploadTasks();
        return task.Id;
    }

    // MARK: Remote file operations (folders / rename / delete)

    /// <summary>Port of Android DataChannelClient.makeDir — create a folder under the
    /// PC drive. The macOS LAN fast path runs the same ops over the
    /// HTTP API instead of the DataChannel.</summary>
    public void MakeDir(string remotePath)
    {
        if (LanMode) { LanFileOp("mkdir", new { path = remotePath }, "Create folder"); return; }
        SendJson(new { type = "make_dir", path = remotePath, requestId = NewId() });
    }
    /// <summary>Port of Android DataChannelClient.deleteRemote.</summary>
    public void Delete(string remotePath)
    {
        if (LanMode) { LanFileOp("delete", new { path = remotePath }, "Delete"); return; }
        SendJson(new { type = "delete", path = remotePath, requestId = NewId() });
    }
    /// <summary>Port of Android DataChannelClient.renameRemote — newName is a bare
    /// leaf; the PC keeps the containing directory.</summary>
    public void Rename(string remotePath, string newName)
    {
        if (LanMode) { LanFileOp("rename", new { path = remotePath, newName }, "Rename"); return; }
        SendJson(new { type = "rename", path = remotePath, newName, requestId = NewId() });
    }

    private static string BatchTitle(IReadOnlyList<string> paths) =>
        paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} files";

    /// <summary>Cancel every queued (not yet started) upload and the in-flight one — on
    /// the PC reporting its send queue is full. The per-file loop also
    /// checks <see cref="IsOpen"/>, so the PC's 15 s keepalive idle-close cancels too.</summary>
    private void CancelAllUploads()
    {
        // The active batch is only flagged, and its loop sends cancel_upload and finishes it.
        // Queued batches never started, so they end here directly.
        var active = _activeUl;
        if (active != null) active.Cancelled = true;
        List<BatchTask> queued;
        lock (_ulLock) { queued = new List<BatchTask>(_ulQueue); _ulQueue.Clear(); }
        foreach (var task in queued) TransferEnded?.Invoke(task.Id, false, "stopped");
    }

    /// <summary>Stop a transfer; partial receive files are removed.</summary>
    public void StopTransfer(string id)
    {
        if (LanMode) { LanStopTransfer(id); return; }
        // Download in flight?
        var active = _activeDl;
        if (active != null && active.Id == id)
        {
            active.Cancelled = true;
            if (!string.IsNullOrEmpty(active.CurFileId))
                SendJson(new { type = "cancel_download", requestId = active.CurFileId });
            // The batch stays active until the PC ends the current file with download_end or
            // download_error. That reply reaches StartNextDownloadFile, which sees Cancelled and
            // finishes the batch.
            return;   // loop ends at the next boundary → FinishDownloadTask
        }
        lock (_dlLock)
        {
            int i = _dlQueue.FindIndex(t => t.Id == id);
            // A queued download never sent a request, so it is removed and ended without
            // contacting the PC.
            if (i >= 0) { _dlQueue.RemoveAt(i); TransferEnded?.Invoke(id, false, "stopped"); return; }
        }
        // Upload in flight? The per-file loop checks `Cancelled`, so flag it; the
        // loop tells the PC. Waiting uploads are dequeued directly.
        var activeUl = _activeUl;
        if (activeUl != null && activeUl.Id == id) { activeUl.Cancelled = true; return; }
        lock (_ulLock)
        {
            int i = _ulQueue.FindIndex(t => t.Id == id);
            if (i >= 0) { _ulQueue.RemoveAt(i); TransferEnded?.Invoke(id, false, "stopped"); }
        }
    }

    private async Task RunUploadTaskAsync(BatchTask task)
    {
        try
        {
            int chunkSize = BrowseChunkSize();
            var buffer = new byte[chunkSize];
            while (task.Files.Count > 0)
            {
                // Cancellation and channel loss are checked before each file. A stop mid-file
                // breaks the read loop below instead.
                if (task.Cancelled || !IsOpen) break;
                var local = task.Files.Dequeue();
                var fi = new FileInfo(local);
                task.CurFileId = NewId();
                task.CurFileName = fi.Name;
                // A missing local file counts as failed and is skipped without sending
                // upload_start.
                if (!fi.Exists) { task.FailedFiles++; continue; }

                SendJson(new { type = "upload_start", requestId = task.CurFileId,
                               name = fi.Name, size = fi.Length,
                               parentPath = task.Dir, overwrite = task.Overwrite,
                               createDirectory = task.CreateDir });
                TransferDetail?.Invoke(task.Id, $"{task.DoneFiles}/{task.Total} • {fi.Name}");

                long sent = 0;
                await using (var fs = new FileStream(local, FileMode.Open, FileAccess.Read,
                                                     FileShare.Read, chunkSize))
                {
                    int n;
                    while ((n = await fs.ReadAsync(buffer, 0, chunkSize)) > 0)
                    {
                        if (task.Cancelled || !IsOpen) break;
                        // A short final read is sliced so only n bytes go out. Full reads send the
                        // shared buffer itself.
                        var framed = n == chunkSize ? buffer : buffer[..n];
                        _dc!.send(framed);
                        sent += n;
                        ReportUploadProgress(task, fi.Length, sent);
                        // Back-pressure: while more than 4 MiB waits in the DC send buffer, poll
                        // every 8 ms instead of reading more of the file, so memory stays bounded
                        // on slow TURN paths.
                        while (IsOpen && !task.Cancelled && _dc!.bufferedAmount > 4UL * 1024 * 1024)
                        {
                            await Task.Delay(8);
                            ReportUploadProgress(task, fi.Length, sent);
                        }
                    }
                }
                // A stop mid-file tells the PC to drop the partial upload, and the rest of the
                // batch is abandoned.
                if (task.Cancelled) { SendJson(new { type = "cancel_upload", requestId = task.CurFileId }); break; }
                // Drain the backlog before upload_end, so the file only counts as done once its
                // bytes have left the channel. A close during the drain is caught just below and
                // counts as a failure.
                while (IsOpen && !task.Cancelled && _dc!.bufferedAmount > 0)
                { await Task.Delay(8); ReportUploadProgress(task, fi.Length, sent); }
                if (task.Cancelled) { SendJson(new { type = "cancel_upload", requestId = task.CurFileId }); break; }
                // A channel that closed mid-file leaves the remote copy cut short: it failed.
                if (!IsOpen) { task.FailedFiles++; break; }
                SendJson(new { type = "upload_end", requestId = task.CurFileId });
                task.DoneFiles++; task.CompletedBytes += fi.Length;
                RecordTransfer(fi.Length, task.Dir, true);
                task.AggNextPercent = (int)(task.DoneFiles * 100L / task.Total);
                TransferProgress?.Invoke(task.Id, task.AggNextPercent);
                TransferDetail?.Invoke(task.Id, $"{task.DoneFiles}/{task.Total} files");
            }
        }
        catch (Exception ex)
        {
            _log("[Browse] Upload error: " + ex.Message);
            task.FailedFiles++;
        }
        FinishUploadTask(task);
    }

    /// <summary>
    /// One file's upload progress, measured against what has actually CROSSED
    /// the wire (the file position minus the send backlog the DC still holds) rather than
    /// what we've produced. The old reading compressed the whole TURN-queued tail of a
    /// file into its last stretch of the bar — "fast until 90%, then very slow".
    /// </summary>
    private void ReportUploadProgress(BatchTask task, long fileLength, long sent)
    {
        if (fileLength <= 0) return;
        // Counts only bytes that have left the channel. For example, sent 10 MiB with 3 MiB still
        // buffered counts as 7 MiB, which is 35% of a 20 MiB file. The result is clamped at 0
        // because bufferedAmount can include queued JSON as well.
        long wire = Math.Max(0, sent - (long)(_dc?.bufferedAmount ?? 0));
        int pct = (int)Math.Min(100, wire * 100 / fileLength);
        int aggPct = (int)((task.DoneFiles * 100L + pct) / task.Total);
        if (aggPct >= task.AggNextPercent)
        {
            task.AggNextPercent = aggPct + 1;
            TransferProgress?.Invoke(task.Id, aggPct);
        }
        ReportStats(task, task.CompletedBytes + wire);
    }

    private void FinishUploadTask(BatchTask task)
    {
        // Upload ok also requires no failures. A missing local file, for example, can leave
        // DoneFiles short without any stop.
        bool ok = task.DoneFiles == task.Total && !task.Cancelled && task.FailedFiles == 0;
        var reason = task.Cancelled ? "stopped" : (task.DoneFiles == 0 ? "error" : "done");
        TransferProgress?.Invoke(task.Id, ok ? 100 : (int)(task.DoneFiles * 100L / Math.Max(1, task.Total)));
        TransferDetail?.Invoke(task.Id,
            $"{task.DoneFiles}/{task.Total} files" + (task.FailedFiles > 0 ? $" • {task.FailedFiles} failed" : ""));
        TransferEnded?.Invoke(task.Id, ok, reason);
        // Re-list the PC folder only when at least one file actually landed.
        if (task.DoneFiles > 0) RemoteChanged?.Invoke();     // → re-list so the new file shows up on the PC column
        lock (_ulLock) if (_activeUl == task) _activeUl = null;
        PumpUploadTasks();
    }

    private void PumpUploadTasks()
    {
        BatchTask? next;
        lock (_ulLock)
        {
            if (_activeUl != null || _ulQueue.Count == 0) return;
            next = _ulQueue[0];
            _ulQueue.RemoveAt(0);
            _activeUl = next;
        }
        // Fire-and-forget is fine here: RunUploadTaskAsync catches its own errors and always
        // reaches FinishUploadTask, which pumps the next batch.
        _ = RunUploadTaskAsync(next);
    }

    // MARK: DC message handling

    private void HandleDcMessage(DataChannelPayloadProtocols proto, byte[] data)
    {
        // Every binary frame is treated as bytes of the active download file. JSON control
        // messages arrive as text frames.
        if (proto == DataChannelPayloadProtocols.WebRTC_Binary)
        {
            HandleDownloadChunk(data);      // raw file bytes → straight to disk
            return;
        }
        try
        {
            var s = Encoding.UTF8.GetString(data);
            // Text that isn't a JSON object, such as a bare string, is ignored rather than parsed.
            if (!s.StartsWith("{")) return;
            using var doc = JsonDocument.Parse(s);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "browse_ready":
                    // Caps go out before Ready fires, so they reach the PC ahead of any request
                    // that a Ready handler sends.
                    AnnounceCaps();
                    _browseReady = true;
                    Status?.Invoke("Connected.");
                    Ready?.Invoke();
                    break;
                case "auth_req" or "auth_fail" or "auth_lock" or "auth_ok":
                    HandleBrowseAuth(type, root);
                    break;
                case "dk_req":
                    if (root.TryGetProperty("n", out var nce) && nce.ValueKind == JsonValueKind.String)
                    {
                        // The signed message combines the PC's nonce with this peer's remote and
                        // local SDP, read at the moment dk_req arrives.
                        var dkMsg = DeviceKey.WebRtcMessage(nce.GetString(),
                            _pc?.remoteDescription?.sdp?.ToString(),
                            _pc?.localDescription?.sdp?.ToString());
                        // The proof is CPU-heavy — compute it off the receive thread.
                        _ = Task.Run(() =>
                        {
                            var proof = DeviceKey.Proof(dkMsg);
                            if (proof != null) SendJson(new { type = "dk", nce = proof.Value.Public, proof = proof.Value.Signature });
                        });
                    }
                    break;
                case "dk_ok":
                    _log("[Browse] device key accepted");
                    break;
                case "dk_fail":
                    var dkFailMsg = root.TryGetProperty("message", out var dkFailM) ? dkFailM.GetString() : null;
                    _log("[Browse] device key refused: " + dkFailMsg);
                    Status?.Invoke(dkFailMsg ?? "This device isn't approved on the PC.");
                    break;
                case "roots_result":
                    RootsReceived?.Invoke(ParseEntries(root, isRoots: true));
                    break;
                case "list_dir_result":
                    var lpath = root.TryGetProperty("path", out var lp) ? lp.GetString() ?? "" : "";
                    var lpushed = root.TryGetProperty("pushed", out var lpu) && lpu.ValueKind == JsonValueKind.True;
                    ListReceived?.Invoke(lpath, ParseEntries(root, isRoots: false), lpushed);
                    break;
                case "list_dir_error":
                    ListError?.Invoke(root.TryGetProperty("message", out var le) ? le.GetString() ?? "Error" : "Error");
                    break;
                case "make_dir_result":
                    // A success field that isn't a boolean makes GetBoolean throw. The outer catch
                    // logs it, and no status is shown.
                    if (root.TryGetProperty("success", out var mds) && mds.GetBoolean())
                        RemoteChanged?.Invoke();
                    else Status?.Invoke("New folder failed: " + (root.TryGetProperty("message", out var mdm) ? mdm.GetString() : "error"));
                    break;
                case "delete_result":
                    if (root.TryGetProperty("success", out var dels) && dels.GetBoolean())
                        RemoteChanged?.Invoke();
                    else Status?.Invoke("Delete failed: " + (root.TryGetProperty("message", out var dem) ? dem.GetString() : "error"));
                    break;
                case "rename_result":
                    if (root.TryGetProperty("success", out var rns) && rns.GetBoolean())
                        RemoteChanged?.Invoke();
                    else Status?.Invoke("Rename failed: " + (root.TryGetProperty("message", out var rnm) ? rnm.GetString() : "error"));
                    break;
                case "download_start":
                    OpenDownloadFile(root);
                    break;
                case "download_end":
                    EndDownloadFile(root.TryGetProperty("requestId", out var de) ? de.GetString() ?? "" : "",
                                    root.TryGetProperty("success", out var ds2) && ds2.GetBoolean());
                    break;
                case "download_error":
                    EndDownloadFile(root.TryGetProperty("requestId", out var ft) ? ft.GetString() ?? "" : "", false);
                    break;
                case "upload_error":
                    _log("[Browse] upload_error: " + (root.TryGetProperty("message", out var ue) ? ue.GetString() : ""));
                    break;
                // PC send queue full — abandon the rest of this upload batch promptly
                // instead of riding out its own queue drain time.
                case "upload_cancelled":
                    _log("[Browse] Uploads cancelled on the PC");
                    CancelAllUploads();
                    break;
            }
        }
        catch (Exception ex) { _log("[Browse] DC message error: " + ex.Message); }
    }

    private static List<FileEntry> ParseEntries(JsonElement root, bool isRoots)
    {
        var list = new List<FileEntry>();
        var key = isRoots ? "roots" : "entries";
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
        {
            var name = e.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            var fp   = e.TryGetProperty("path", out var pp) ? pp.GetString() ?? "" : "";
            var type = e.TryGetProperty("type", out var tt) ? tt.GetString() : "file";
            bool isDrive  = type == "drive";
            bool isFolder = type == "folder" || type == "drive";
            long size = e.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var sv) ? sv : 0L;
            var ext = e.TryGetProperty("extension", out var xx) ? xx.GetString() ?? "" : "";
            var mod = default(DateTime);
            if (e.TryGetProperty("modified", out var mm) && mm.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(mm.GetString(), null,
                                  System.Globalization.DateTimeStyles.RoundtripKind, out var md))
                mod = md;
            list.Add(new FileEntry { Name = name, FullPath = fp, IsFolder = isFolder,
                                     IsDrive = isDrive, Extension = ext, SizeBytes = size,
                                     Modified = mod });
        }
        return list;
    }

    private void SendJson(object message)
    {
        if (_dc is not { readyState: RTCDataChannelState.open })
        { Status?.Invoke("Not connected."); return; }
        try { _dc.send(JsonSerializer.Serialize(message)); }
        catch (Exception ex) { _log("[Browse] send error: " + ex.Message); }
    }

    // MARK: - Per-device secret-key handshake (auth_* over the browse DC)

    private void HandleBrowseAuth(string type, JsonElement root)
    {
        switch (type)
        {
            case "auth_req":
                AuthenticateWithKey(forcePrompt: false,
                    message: "This PC is protected with a secret key. Enter it to continue:");
                break;
            case "auth_fail":
                // Forget the stored key so a wrong key isn't offered again. The prompt is forced
                // anyway.
                SetSecretKey?.Invoke(null);   // the stored key was wrong (PC key changed / stale)
                // Left is -1 when absent, and the count is then omitted. For example, left 1 reads
                // "1 attempt left."
                var authLeft = root.TryGetProperty("left", out var al) && al.ValueKind == JsonValueKind.Number ? al.GetInt32() : -1;
                AuthenticateWithKey(forcePrompt: true,
                    message: $"Wrong secret key.{(authLeft > 0 ? $" {authLeft} attempt{(authLeft == 1 ? "" : "s")} left." : "")} Try again:");
                break;
            case "auth_ok":
                _log("[Browse] secret key accepted");
                Status?.Invoke("Secret key accepted…");
                break;
            case "auth_lock":
                SetSecretKey?.Invoke(null);
                // Falls back to 120 s when the PC gives no lockout length.
                var lockSec = root.TryGetProperty("sec", out var ls) && ls.ValueKind == JsonValueKind.Number ? ls.GetInt32() : 120;
                Status?.Invoke($"Too many wrong secret-key attempts. Try again in {lockSec}s.");
                break;
        }
    }

    private void AuthenticateWithKey(bool forcePrompt, string message)
    {
        string? key = forcePrompt ? null : GetSecretKey?.Invoke();
        // On auth_req, a remembered key is sent without prompting.
        if (!string.IsNullOrEmpty(key)) { SendAuthKey(key); return; }
        string? entered = PromptSecretKey?.Invoke(message);
        // An empty or cancelled prompt sends nothing, and the PC keeps waiting for a key.
        if (string.IsNullOrEmpty(entered))
        {
            Status?.Invoke("Cancelled — this PC requires a secret key.");
            return;
        }
        SetSecretKey?.Invoke(entered);
        SendAuthKey(entered);
    }

    private void SendAuthKey(string key)
    {
        if (_dc is not { readyState: RTCDataChannelState.open })
        {
            _log("[Browse] auth DC not open; cannot send key");
            return;
        }
        try { _dc.send(JsonSerializer.Serialize(new { type = "auth", key })); }
        catch (Exception ex) { _log("[Browse] auth send failed: " + ex.Message); }
    }

    /// <summary>Premium-streaming yield: tell the host whether this
    /// viewer's stream is degraded, so its own uploads back off. No-op off the
    /// channel; old hosts ignore the envelope.</summary>
    public void SendLivePressure(bool busy)
    {
        if (_dc is not { readyState: RTCDataChannelState.open })
            return;
        try { _dc.send(JsonSerializer.Serialize(new { type = "live_pressure", busy })); }
        catch { /* non-critical advisory */ }
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    public async ValueTask DisposeAsync()
    {
        // Safe to call twice: the second call returns at once.
        if (_disposed) return;
        _disposed = true;
        StopKeepAlive();
        // LAN fast path: abort reads/writes and stop pumping transfers before closing
        // the sockets so Kestrel doesn't see a half-drained body.
        foreach (var kv in _lanTransfers)
            try { kv.Value.Cancel(); } catch { }
        _lanTransfers.Clear();
        // In LAN mode there is no peer, no transfer queue and no subscription, so teardown stops
        // after the HTTP client.
        if (_lanHttp != null)
        {
            try { _lanHttp.Dispose(); } catch { }
            _lanHttp = null;
            return;   // no BrowseClient WebRTC peers in LAN REST mode
        }
        // The active upload loop sees Cancelled at its next check and sends cancel_upload itself.
        lock (_ulLock) { _ulQueue.Clear(); if (_activeUl != null) _activeUl.Cancelled = true; }
        lock (_dlLock)
        {
            _dlQueue.Clear();
            if (_activeDl != null)
            {
                _activeDl.Cancelled = true;
                try { _activeDl.CurStream?.Dispose(); } catch { }
            }
        }
        try { _dc?.close(); } catch { }
        try { _pc?.close(); } catch { }
        // The unsubscribe goes out after the local peer is closed, and a failure to send it is
        // swallowed.
        try { await _fb.SendToPcAsync(new { type = "browse_unsubscribe" }); } catch { }
    }

    // MARK: - macOS LAN fast path: REST over mTLS, no DataChannel

    /// <summary>True when this client rides the macOS LAN REST fast path
    /// instead of a WebRTC browse peer.</summary>
    public bool LanMode => _lanHttp != null;

    /// <summary>Handshake complete (token accepted) — base URL, bearer token,
    /// client cert. Everything afterwards is plain HttpClient/REST.</summary>
    public void EnableLanMode(string baseUrl, string token,
                              System.Security.Cryptography.X509Certificates.X509Certificate2? clientCert)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        if (clientCert != null) handler.ClientCertificates.Add(clientCert);
        // Transfers can run for a long time, so the client has no overall timeout. Metadata calls
        // bound themselves with LanRequestTimeout instead.
        _lanHttp = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        if (!string.IsNullOrEmpty(token))
            _lanHttp.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The trailing slash is trimmed so "/files" joins without a doubled slash.
        _lanBaseUrl = baseUrl.TrimEnd('/');
    }

    // A hung REST call (PC asleep/suspended) must never wedge the Browse window —
    // every metadata op is bounded.
    private static readonly TimeSpan LanRequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Fire-and-forget: failures reach callers through ListError, not exceptions.
    /// </summary>
    private void LanRequestRoots() => _ = LanListAsync("/", isRoots: true);
    private void LanListDir(string path) => _ = LanListAsync(path, isRoots: false);
    private async Task LanListAsync(string path, bool isRoots)
    {
        try
        {
            _log($"[Browse] LAN list \"{path}\" → GET {_lanBaseUrl}/files");
            using var timeout = new CancellationTokenSource(LanRequestTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, _lanBaseUrl + "/files");
            // The folder path travels in a header, not the URL.
            req.Headers.Add("X-File-Path", path);
            using var resp = await _lanHttp!.SendAsync(req, timeout.Token);
            if (!resp.IsSuccessStatusCode)
            {
                _log($"[Browse] LAN list \"{path}\" HTTP {(int)resp.StatusCode}");
                ListError?.Invoke($"Cannot open this folder ({(int)resp.StatusCode}).");
                return;
            }
            var entries = ParseLanEntries(await resp.Content.ReadAsStringAsync(timeout.Token), path, isRoots);
            _log($"[Browse] LAN list \"{path}\" → {entries.Count} entries");
            if (isRoots) RootsReceived?.Invoke(entries);
            else ListReceived?.Invoke(path, entries, false);
        }
        catch (Exception ex) { _log("[Browse] LAN list error " + path + ": " + ex.Message); ListError?.Invoke(ex.Message); }
    }

    /// <summary>LAN entry JSON (name/is_directory/size/modified).
    /// Port of DataChannelClient LAN parsing.</summary>
    private static List<FileEntry> ParseLanEntries(string json, string parentPath, bool isRoots)
    {
        var list = new List<FileEntry>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var name = e.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            // Entries without a name are skipped.
            if (string.IsNullOrEmpty(name)) continue;
            bool isDir = e.TryGetProperty("is_directory", out var dir) && dir.ValueKind == JsonValueKind.True;
            long size = e.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number && sz.TryGetInt64(out var sv) ? sv : 0L;
            DateTime mod = default;
            if (e.TryGetProperty("modified", out var md) && md.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(md.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var mv))
                mod = mv;
            // Roots get a trailing separator; other entries join onto the parent path.
            var fullPath = !isRoots ? Path.Combine(parentPath, name)
                : name.EndsWith(Path.DirectorySeparatorChar) ? name
                : name + Path.DirectorySeparatorChar;
            list.Add(new FileEntry
            {
                Name = name, FullPath = fullPath,
                IsFolder = isRoots || isDir, IsDrive = isRoots,
                Extension = isRoots || isDir ? "" : Path.GetExtension(name),
                SizeBytes = size, Modified = mod
            });
        }
        return list;
    }

    /// <summary>POST /files/{op} JSON (mkdir/delete/rename).</summary>
    private void LanFileOp(string op, object body, string label) => _ = LanFileOpAsync(op, body, label);
    private async Task LanFileOpAsync(string op, object body, string label)
    {
        try
        {
            using var timeout = new CancellationTokenSource(LanRequestTimeout);
            using var content = new StringContent(
                JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            using var resp = await _lanHttp!.PostAsync(_lanBaseUrl + "/files/" + op, content, timeout.Token);
            if (resp.IsSuccessStatusCode)
            {
                RemoteChanged?.Invoke();
                return;
            }
            // The message is the JSON "error" field when present, otherwise the status code name.
            Status?.Invoke($"{label} failed: " + await LanErrorAsync(resp));
        }
        catch (Exception ex)
        {
            _log($"[Browse] LAN {op} error: {ex.Message}");
            Status?.Invoke($"{label} failed: " + ex.Message);
        }
    }

    private static async Task<string> LanErrorAsync(HttpResponseMessage resp)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString() ?? resp.StatusCode.ToString();
        }
        catch { }
        return resp.StatusCode.ToString();
    }

    private void LanStopTransfer(string id)
    {
        // Unknown or already finished ids are ignored.
        if (_lanTransfers.TryGetValue(id, out var cts))
            try { cts.Cancel(); } catch { }
    }

    private string? LanDownload(IReadOnlyList<string> remotePaths, string saveDir, long totalBytes)
    {
        var id = NewId();
        _ = LanTransferAsync(id, remotePaths, saveDir, totalBytes, false);
        return id;
    }

    private string? LanUpload(IReadOnlyList<string> localPaths, string remoteDir, long totalBytes)
    {
        var id = NewId();
        _ = LanTransferAsync(id, localPaths, remoteDir, totalBytes, true);
        return id;
    }

    private async Task LanTransferAsync(string id, IReadOnlyList<string> paths, string dir,
                                        long totalBytes, bool isUpload)
    {
        var cts = new CancellationTokenSource();
        // Registered so that StopTransfer and DisposeAsync can cancel the batch by id.
        _lanTransfers[id] = cts;
        var ct = cts.Token;
        TransferStarted?.Invoke(id, paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} files", isUpload);
        TransferDetail?.Invoke(id, $"0/{paths.Count} files");
        int done = 0, failed = 0; long movedBefore = 0; // bytes of fully completed files
        long startTicks = DateTime.UtcNow.Ticks;
        // Starting at -1000 lets the first EmitStats call pass the 300 ms gate.
        long lastEmit = -1000;
        var start = Stopwatch.StartNew();
        void EmitStats(long movedNow)
        {
            long now = start.ElapsedMilliseconds;
            if (now - lastEmit < 300) return;
            lastEmit = now;
            // The 1 ms floor avoids dividing by zero. For example, 50,000,000 bytes in 4 s gives
            // 100 Mbps.
            double seconds = Math.Max(0.001, (DateTime.UtcNow.Ticks - startTicks) / 1e7);
            TransferStats?.Invoke(id, movedNow * 8.0 / seconds / 1_000_000.0,
                                  totalBytes > 0 ? Math.Max(0, totalBytes - movedNow) : -1);
            if (totalBytes > 0)
                TransferProgress?.Invoke(id, (int)Math.Clamp(movedNow * 100 / totalBytes, 0, 100));
        }
        try
        {
            foreach (var p in paths)
            {
                if (ct.IsCancellationRequested) break;
                var name = Path.GetFileName(p);
                TransferDetail?.Invoke(id, $"{done}/{paths.Count} • {name}");
                try
                {
                    var moved = isUpload
                        ? await LanUploadOneAsync(p, dir, movedBefore, EmitStats, ct)
                        : await LanDownloadOneAsync(p, dir, movedBefore, EmitStats, ct);
                    movedBefore += moved; done++;
                    RecordTransfer(moved, isUpload ? dir : (Path.GetDirectoryName(p) ?? ""), isUpload);
                    if (isUpload) RemoteChanged?.Invoke(); else LocalChanged?.Invoke();
                }
                catch (OperationCanceledException) { return; /* user stop */ }
                catch (Exception ex) { failed++; _log($"[Browse] LAN {(isUpload ? "upload" : "download")} failed {name}: {ex.Message}"); }
                TransferProgress?.Invoke(id, (int)(done * 100L / paths.Count));
            }
        }
        finally
        {
            // Removed before reporting, so a late StopTransfer for this id finds nothing to
            // cancel.
            _lanTransfers.TryRemove(id, out _);
            cts.Dispose();
            bool cancelled = ct.IsCancellationRequested;
            bool ok = !cancelled && done == paths.Count;
            _log($"[Browse] LAN {(isUpload ? "upload" : "download")} batch {done}/{paths.Count} ok, {failed} failed, {movedBefore} bytes in {start.ElapsedMilliseconds}ms{(cancelled ? " (cancelled)" : "")}");
            TransferDetail?.Invoke(id,
                $"{done}/{paths.Count} files" + (failed > 0 ? $" • {failed} failed" : ""));
            TransferProgress?.Invoke(id, ok ? 100 : (int)(done * 100L / Math.Max(1, paths.Count)));
            TransferEnded?.Invoke(id, ok, cancelled ? "stopped"
                                        : (done == 0 ? "error" : "done"));
        }
    }

    /// <summary>GET /files/download?path= → stream straight to dir/name;
    /// <paramref name="report"/> hook for progress and stats.</summary>
    private async Task<long> LanDownloadOneAsync(string remotePath, string saveDir, long movedBefore, Action<long>? report, CancellationToken ct)
    {
        Directory.CreateDirectory(saveDir);
        var dest = Path.Combine(saveDir, Path.GetFileName(remotePath));
        var url = _lanBaseUrl + "/files/download?path=" + Uri.EscapeDataString(remotePath);
        // ResponseHeadersRead streams the body to disk instead of buffering the whole file in
        // memory.
        using var resp = await _lanHttp!.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) throw new IOException(await LanErrorAsync(resp));
        long written = 0;
        try
        {
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write,
                                                FileShare.Read, 1 << 20, useAsync: true);
            var buf = new byte[128 * 1024];
            int n;
            while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                written += n;
                report?.Invoke(movedBefore + written);
            }
        }
        catch { try { File.Delete(dest); } catch { } throw; }
        return written;
    }

    /// <summary>Adopted macOS fast path: POST /files/upload?path=
    /// streams the raw file straight to the destination.</summary>
    private async Task<long> LanUploadOneAsync(string localPath, string remoteDir, long movedBefore, Action<long>? report, CancellationToken ct)
    {
        var fi = new FileInfo(localPath);
        if (!fi.Exists) throw new FileNotFoundException("File not found", localPath);
        var dest = Path.Combine(remoteDir, fi.Name);
        var url = _lanBaseUrl + "/files/upload?path=" + Uri.EscapeDataString(dest);
        await using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read,
                                            FileShare.Read, 1 << 20, useAsync: true);
        using var content = new ProgressStreamContent(fs, sent => report?.Invoke(movedBefore + sent));
        using var resp = await _lanHttp!.PostAsync(url, content, ct);
        if (!resp.IsSuccessStatusCode) throw new IOException(await LanErrorAsync(resp));
        // Returns the file's length rather than a count of bytes actually sent.
        return fi.Length;
    }

    /// <summary>A file batch on the DataChannel — one file at a time, tracked
    /// per current file plus batch totals.</summary>
    private sealed class BatchTask
    {
        public string Id = "";
        public bool IsUpload;
        public string Dir = "";
        public int Total;
        public int DoneFiles;
        public int FailedFiles;
        public int AggNextPercent;
        public bool Overwrite;
        public bool CreateDir;
        /// <summary>
        /// Volatile because StopTransfer sets it from the UI thread while the transfer loop reads
        /// it.
        /// </summary>
        public volatile bool Cancelled;
        public readonly Queue<string> Files = new();
        public string CurFileId = "";
        public string CurFileName = "";
        public string CurSavePath = "";
        public string CurRemoteFolder = "";
        public long CurSize;
        public long CurReceived;
        public long NextAckBytes;
        public FileStream? CurStream;
        public long TotalBytes;
        public long CompletedBytes;
        public long RateStartTickMs;
        public long RateLastTickMs;
    }

    /// <summary>HttpContent pass-through reporting upload bytes handed to the
    /// socket — drives the Browse window's per-transfer progress + stats row.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly Action<long> _onProgress;
        public ProgressStreamContent(Stream stream, Action<long> onProgress)
        {
            _stream = stream;
            _onProgress = onProgress;
            Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        }
        protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext? context)
        {
            var buf = new byte[128 * 1024];
            long sent = 0; int n;
            while ((n = await _stream.ReadAsync(buf.AsMemory(0, buf.Length))) > 0)
            {
                await target.WriteAsync(buf.AsMemory(0, n));
                sent += n;
                // Reports the cumulative bytes written to the request stream.
                _onProgress(sent);
            }
        }
        /// <summary>
        /// A seekable stream gives a Content-Length. Otherwise HttpClient sends the body chunked.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _stream.CanSeek ? _stream.Length : 0; return _stream.CanSeek; }
    }
}

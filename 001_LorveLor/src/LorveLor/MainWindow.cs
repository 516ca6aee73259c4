/*
 * Manages the remote viewer's file-clipboard transfer tracking and status panel, fullscreen mode,
 * MP4 recording of the incoming stream, the scale-to-fit preference, simulated video loss,
 * theatre-mode A/V gating and the voice call data channel. A file-clipboard operation runs between
 * BeginFileClipOperation and EndFileClipOperation. Its transfer ids are registered in shared
 * dictionaries by AwaitFileClipTransfersAsync, and CancelFileClipOperation stops those ids and
 * cancels the shared token. Recording runs from StartRecording to StopRecordingAsync, with video
 * access units and remote audio fed in through RecordAccessUnit and SubmitRemoteAudio. Voice
 * messages lazily create a player on the UI thread, and the call controller and its UI wiring are
 * built once, on the first channel attach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Evsarix.Voice;
using NAudio.CoreAudioApi;
using SIPSorcery.Net;

namespace LorveLor;

public partial class MainWindow
{
    /// <summary>
    /// Registers every id with zero progress and a completion source, then waits until all report
    /// or the token is cancelled; returns true only if every transfer reported success. The lock on
    /// _fileClipTransferIds also guards the other dictionaries filled here, so a cancel cannot
    /// snapshot a half-registered batch.
    /// </summary>
    private async Task<bool> AwaitFileClipTransfersAsync(List<(string Id, long Size)> ids, long total, CancellationToken ct)
    {
        var waits = new List<Task<bool>>();
        lock (_fileClipTransferIds)
        {
            foreach (var (id, size) in ids)
            {
                _fileClipTransferIds.Add(id);
                _fileClipProgress[id] = (0, size);
                // Continuations run asynchronously, so whoever completes a transfer does not run
                // this method's remainder inline on its own thread.
                var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _fileClipTransfers[id] = completion;
                // A transfer may finish before it is registered; its recorded result is applied at
                // once so the wait cannot hang on it.
                if (_fileClipEndedEarly.TryRemove(id, out bool endedOk))
                    completion.TrySetResult(endedOk);
                waits.Add(completion.Task);
            }
        }

        try
        {
            Task<bool[]> all = Task.WhenAll(waits);
            // Cancellation is turned into a second task rather than passed to WhenAll, so WhenAny
            // just returns and the throw below reports it.
            var cancel = new TaskCompletionSource<bool>();
            using (ct.Register(() => cancel.TrySetResult(true)))
            {
                await Task.WhenAny(all, cancel.Task);
            }
            // If cancellation and completion race, cancellation wins and the caller sees
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            // Reaching here means all has completed, so Result does not block.
            return all.Result.All(ok => ok);
        }
        finally
        {
            // Per-transfer entries are dropped whether the wait succeeded, failed or was
            // cancelled; _fileClipTransferIds is left for EndFileClipOperation or the next
            // BeginFileClipOperation to clear.
            foreach (var (id, _) in ids)
            {
                _fileClipTransfers.TryRemove(id, out _);
                _fileClipProgress.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Averages progress weighted by file size, with a floor of 1 so empty files still count.
    /// Example: 300 bytes at 100% and 100 bytes at 0% give 300 / 400 = 75%.
    /// </summary>
    private void UpdateFileClipProgress()
    {
        long totalWeight = 0;
        double doneWeight = 0;
        foreach (var (percent, size) in _fileClipProgress.Values)
        {
            long weight = Math.Max(1L, size);
            totalWeight += weight;
            doneWeight += weight * percent / 100d;
        }
        if (totalWeight > 0 && FileClipProgress.Visibility == Visibility.Visible)
            FileClipProgress.Value = Math.Clamp(doneWeight * 100d / totalWeight, 0d, 100d);
    }

    /// <summary>
    /// Makes the new source the current operation, so CancelFileClipOperation and
    /// EndFileClipOperation act on it.
    /// </summary>
    private CancellationTokenSource BeginFileClipOperation()
    {
        var cts = new CancellationTokenSource();
        _fileClipCts = cts;
        lock (_fileClipTransferIds)
        {
            _fileClipTransferIds.Clear();
        }
        return cts;
    }

    private void EndFileClipOperation(CancellationTokenSource cts)
    {
        // Shared state is cleared only if this source is still current, so a late End from an
        // older operation cannot wipe a newer one; the source is disposed either way.
        if (_fileClipCts == cts)
        {
            _fileClipCts = null;
            _fileClipActiveOffer = null;
            lock (_fileClipTransferIds)
            {
                _fileClipTransferIds.Clear();
            }
        }
        cts.Dispose();
    }

    /// <summary>
    /// Acts only when the active offer's stage matches, compared case-insensitively; a null stage
    /// or no active offer does nothing.
    /// </summary>
    private void CancelOfferTransfer(string stage, string why)
    {
        VirtualOffer offer = _fileClipActiveOffer;
        if (stage == null || offer == null || !string.Equals(offer.Stage, stage, StringComparison.OrdinalIgnoreCase))
            return;
        Log("[FileClip] Transfer for " + stage + " stopped: " + why);
        CancelFileClipOperation();
    }

    private void CancelFileClipOperation()
    {
        // Ids are copied under the lock and stopped outside it, then the token is cancelled; an
        // exception from Cancel, such as a source already disposed by EndFileClipOperation, is
        // ignored.
        CancellationTokenSource cts = _fileClipCts;
        if (cts == null)
            return;
        string[] ids;
        lock (_fileClipTransferIds)
        {
            ids = _fileClipTransferIds.ToArray();
        }
        foreach (string id in ids)
            _browse?.StopTransfer(id);
        try
        {
            cts.Cancel();
        }
        catch
        {
        }
    }

    private void ResetFileClipboard()
    {
        _hostFileClipboard = false;
        _remoteClip = null;
        DropVirtualOffer();
        CancelFileClipOperation();
        // Pending stage requests are completed with a "disconnected" result before the
        // dictionaries are cleared, so nothing awaiting them is left hanging.
        foreach (var request in _stageRequests.Values)
            request.TrySetResult((null, "disconnected", 0));
        _offersByStage.Clear();
        _localOffersByStage.Clear();
        _stageRequests.Clear();
    }

    /// <summary>
    /// Example: Describe(2, 1600) gives "2 files (2 KB)".
    /// </summary>
    private static string Describe(int count, long bytes) =>
        $"{count} file{(count == 1 ? "" : "s")} ({FormatBytes(bytes)})";

    /// <summary>
    /// Uses binary units; KB has no decimals while MB and GB keep one, so 1600 gives "2 KB" and
    /// 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1073741824L) return $"{bytes / 1073741824d:0.0} GB";
        if (bytes >= 1048576L) return $"{bytes / 1048576d:0.0} MB";
        if (bytes >= 1024L) return $"{bytes / 1024d:0} KB";
        return $"{bytes} B";
    }

    private void ShowFileClipStatus(string text, double? progress = null, bool cancellable = false,
        string actionLabel = null, Action action = null, int autoHideMs = 0)
    {
        // Stopping the timer first keeps an earlier auto-hide from hiding this newer message; with
        // autoHideMs 0 the panel stays until closed.
        _fileClipHideTimer?.Stop();
        FileClipText.Text = text;
        FileClipProgress.Visibility = progress.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (progress.HasValue)
            FileClipProgress.Value = progress.Value;
        // A cancellable status always uses the Cancel action and ignores actionLabel and action;
        // with no action the button is hidden.
        _fileClipAction = cancellable ? CancelFileClipOperation : action;
        FileClipActionButton.Content = cancellable ? "Cancel" : actionLabel;
        FileClipActionButton.Visibility = _fileClipAction != null ? Visibility.Visible : Visibility.Collapsed;
        FileClipPanel.Visibility = Visibility.Visible;
        if (autoHideMs > 0)
        {
            _fileClipHideTimer ??= new DispatcherTimer();
            _fileClipHideTimer.Interval = TimeSpan.FromMilliseconds(autoHideMs);
            // Unsubscribing before subscribing keeps the handler attached once however often the
            // timer is reused.
            _fileClipHideTimer.Tick -= FileClipHideTimer_Tick;
            _fileClipHideTimer.Tick += FileClipHideTimer_Tick;
            _fileClipHideTimer.Start();
        }
    }

    private void FileClipHideTimer_Tick(object sender, EventArgs e)
    {
        // Stopping makes the auto-hide one-shot.
        _fileClipHideTimer?.Stop();
        FileClipPanel.Visibility = Visibility.Collapsed;
    }

    private void FileClipAction_Click(object sender, RoutedEventArgs e) => _fileClipAction?.Invoke();

    private void FileClipClose_Click(object sender, RoutedEventArgs e) => FileClipPanel.Visibility = Visibility.Collapsed;

    private void FullscreenButton_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    public void ToggleFullscreen()
    {
        if (_isFullscreen)
        {
            ExitFullscreen();
            return;
        }
        EnterFullscreen();
    }

    /// <summary>
    /// Saves the window state, style and resize mode so ExitFullscreen can restore them exactly.
    /// </summary>
    private void EnterFullscreen()
    {
        if (_isFullscreen)
            return;
        _savedWindowState = WindowState;
        _savedWindowStyle = WindowStyle;
        _savedResizeMode = ResizeMode;
        if (TopToolbar != null)
            TopToolbar.Visibility = Visibility.Collapsed;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Going through Normal first makes the maximised window cover the taskbar.
        WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;
        _isFullscreen = true;
        if (FullscreenButton != null)
            FullscreenButton.Content = "🗗  Exit (Esc)";
        UpdateChromeForFullscreen();
        RefitVideo();
        Log("[Fullscreen] entered");
    }

    private void ExitFullscreen()
    {
        if (!_isFullscreen)
            return;
        if (TopToolbar != null)
            TopToolbar.Visibility = Visibility.Visible;
        WindowStyle = _savedWindowStyle;
        ResizeMode = _savedResizeMode;
        WindowState = _savedWindowState;
        _isFullscreen = false;
        if (FullscreenButton != null)
            FullscreenButton.Content = "⛶  Fullscreen";
        UpdateChromeForFullscreen();
        RefitVideo();
        Log("[Fullscreen] exited");
    }

    /// <summary>
    /// The render surface is resized only once a layout source size is known; the render-size
    /// report is scheduled either way.
    /// </summary>
    private void RefitVideo()
    {
        if (_layoutSourceW > 0 && _layoutSourceH > 0)
            UpdateD3D11RenderSurfaceSize(_layoutSourceW, _layoutSourceH);
        ScheduleRenderSizeReport();
    }

    /// <summary>
    /// F11 always toggles; Escape is taken only while fullscreen, otherwise it falls through. Each
    /// consumed key is recorded so its key-up can be consumed too.
    /// </summary>
    private bool TryHandleViewerHotkeyDown(ushort vk)
    {
        const ushort VkF11 = 122;
        const ushort VkEscape = 27;
        if (vk == VkF11)
        {
            _consumedHotkeyVks.Add(vk);
            ToggleFullscreen();
            return true;
        }
        if (vk == VkEscape && _isFullscreen)
        {
            _consumedHotkeyVks.Add(vk);
            ExitFullscreen();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true, and forgets the key, only if its key-down was handled here.
    /// </summary>
    private bool TryHandleViewerHotkeyUp(ushort vk) => _consumedHotkeyVks.Remove(vk);

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        // CbiBlocks is consulted only when starting; stopping a running recording is always
        // allowed.
        if (_recorder == null && CbiBlocks("Recording"))
            return;
        if (_recorder == null)
        {
            StartRecording();
            return;
        }
        _ = StopRecordingAsync(null);
    }

    private void RecordAccessUnit(byte[] frame, bool isKey) => _recorder?.Write(frame, isKey);

    /// <summary>
    /// The player gets the whole buffer; the recorder gets only the bytes after the first 8, and
    /// only when there are any.
    /// </summary>
    private void SubmitRemoteAudio(byte[] wire)
    {
        if (wire == null)
            return;
        _audioPlayer?.Submit(wire);
        if (wire.Length > 8)
            _recorder?.WriteAudio(wire, 8, wire.Length - 8);
    }

    private void StartRecording()
    {
        try
        {
            // Characters other than letters, digits and hyphens become underscores; for example
            // "My PC.1" becomes "My_PC_1".
            string safeName = new string((_targetPcName ?? _hostName ?? "PC")
                .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
            string path = Path.Combine(RecordingFolder.Get(), $"EvsarixIt_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            // Only the D3D11 layout sets _layoutSourceW/H; with software rendering the frames
            // PresentOnBitmap shows are the composite, _compW x _compH.
            _recorder = new Mp4Recorder(path, _useHevc, () => _layoutSourceW > 0 ? (_layoutSourceW, _layoutSourceH) : (_compW, _compH), line => Log(line), true, AudioPlayer.PlaybackGain);
            _recordStartedAt = DateTime.UtcNow;
            // A keyframe is asked for at once because the recorder writes nothing until one
            // arrives.
            RequestKeyframeFromSender();
            _recordTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _recordTimer.Tick -= RecordTimer_Tick;
            _recordTimer.Tick += RecordTimer_Tick;
            _recordTimer.Start();
            UpdateRecordButton();
            Log("[Record] Recording to " + path);
        }
        catch (Exception ex)
        {
            // A failed start leaves no recorder, so the button stays in its idle state.
            _recorder = null;
            Log("[Record] Couldn't start: " + ex.Message);
            ShowFileClipStatus("Couldn't start recording: " + ex.Message, autoHideMs: 6000);
        }
    }

    private void RecordTimer_Tick(object sender, EventArgs e)
    {
        // The timer stops itself once recording has ended; while waiting for the first keyframe it
        // re-asks on every 500 ms tick after the first 2 seconds.
        Mp4Recorder rec = _recorder;
        if (rec == null)
        {
            _recordTimer?.Stop();
            return;
        }
        // Nothing is written until a keyframe arrives; keep asking for one.
        if (!rec.Started && (DateTime.UtcNow - _recordStartedAt).TotalSeconds >= 2)
            RequestKeyframeFromSender();
        UpdateRecordButton();
    }

    private void UpdateRecordButton()
    {
        Mp4Recorder rec = _recorder;
        if (rec == null)
        {
            RecordButton.Content = "⏺  Record";
            RecordButton.ClearValue(Control.ForegroundProperty);
            RecordButton.ToolTip = "Record the remote screen to an MP4 (saved to the recordings folder set in the EvsarixIt tray, Videos\\EvsarixIt by default)";
            return;
        }
        TimeSpan elapsed = rec.Elapsed;
        // Elapsed shows as minutes:seconds, for example 75 seconds as "1:15".
        RecordButton.Content = rec.Started ? $"⏹  {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}" : "⏹  Starting…";
        RecordButton.Foreground = new SolidColorBrush(Color.FromRgb(255, 92, 92));
        RecordButton.ToolTip = "Stop recording";
    }

    private async Task StopRecordingAsync(string why)
    {
        Mp4Recorder rec = _recorder;
        if (rec == null)
            return;
        // Clearing _recorder first stops RecordAccessUnit and SubmitRemoteAudio from writing into
        // it and makes a second stop call return early.
        _recorder = null;
        _recordTimer?.Stop();
        UpdateRecordButton();
        // Started and Elapsed are read before disposal so the summary reflects the recording as it
        // stood.
        bool started = rec.Started;
        TimeSpan elapsed = rec.Elapsed;
        await rec.DisposeAsync();
        if (!started)
        {
            try
            {
                // A recording that never received a keyframe holds no video, so the file is
                // deleted; a failed delete is ignored.
                File.Delete(rec.Path);
            }
            catch
            {
            }
            Log("[Record] Stopped before any video arrived — nothing saved");
            ShowFileClipStatus("Recording stopped — no video was received", autoHideMs: 5000);
            return;
        }
        Log($"[Record] Saved {rec.Path} ({elapsed.TotalSeconds:0}s, {new FileInfo(rec.Path).Length} bytes){(why != null ? " — " + why : "")}");
        string path = rec.Path;
        ShowFileClipStatus("Recording saved: " + Path.GetFileName(path) + (why != null ? " (" + why + ")" : ""),
            null, false, "Open folder", () =>
            {
                try
                {
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                }
                catch (Exception ex)
                {
                    Log("[Record] Open folder failed: " + ex.Message);
                }
                FileClipPanel.Visibility = Visibility.Collapsed;
            }, 15000);
    }

    /// <summary>
    /// Any missing file, read failure or parse failure means scale-to-fit is off.
    /// </summary>
    private static bool LoadScaleToFit()
    {
        try
        {
            if (File.Exists(ViewPrefsPath))
                return JsonSerializer.Deserialize<ViewPrefs>(File.ReadAllText(ViewPrefsPath))?.ScaleToFit ?? false;
        }
        catch
        {
        }
        return false;
    }

    private void SaveScaleToFit()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ViewPrefsPath));
            File.WriteAllText(ViewPrefsPath, JsonSerializer.Serialize(new ViewPrefs { ScaleToFit = _scaleToFit }));
        }
        catch (Exception ex)
        {
            Log("[View] Couldn't save view prefs: " + ex.Message);
        }
    }

    private void MenuScaleToFit_Click(object sender, RoutedEventArgs e)
    {
        ActionMenuPopup.IsOpen = false;
        _scaleToFit = !_scaleToFit;
        SaveScaleToFit();
        ApplyScaleToFit();
        RefitVideo();
        Log("[View] Scale to fit " + (_scaleToFit ? "on" : "off"));
    }

    private void ApplyScaleToFit()
    {
        // DownOnly shrinks video larger than the window but never enlarges it; Both also scales
        // small video up to fill the window.
        StretchDirection direction = _scaleToFit ? StretchDirection.Both : StretchDirection.DownOnly;
        DisplayImage.StretchDirection = direction;
        GpuDisplayImage.StretchDirection = direction;
        MenuScaleToFitItem.Content = _scaleToFit ? "⤡   Show actual size" : "⤢   Scale to fit window";
    }

    /// <summary>
    /// Drops nothing until simulation is enabled and an IDR has been seen. At 5%, a frame is
    /// dropped when the random draw times 100 is below 5. Only the first 20 drops and every 50th
    /// after are logged, and each drop is reported through OnRtpPacketLoss.
    /// </summary>
    private bool ShouldSimulateVideoLoss()
    {
        if (SimLossPercent <= 0d || !_idrSeen)
            return false;
        if (_simLossRng.NextDouble() * 100d >= SimLossPercent)
            return false;
        long drops = ++_simLossDrops;
        if (drops <= 20 || drops % 50 == 0)
            Log($"[SimLoss] dropped video AU #{drops} ({SimLossPercent:0.##}% simulated loss)");
        OnRtpPacketLoss();
        return true;
    }

    /// <summary>
    /// The environment variable wins; otherwise the file is looked for in the app folder and then
    /// in the common application data folder, and the first positive value is used. Any error
    /// yields 0, which disables simulation.
    /// </summary>
    private static double ReadSimLossPercent()
    {
        try
        {
            double percent = ParseSettingNumber(Environment.GetEnvironmentVariable("EVSARIX_SIM_LOSS"));
            if (percent > 0d)
                return percent;
            foreach (string dir in new[]
                     {
                         AppContext.BaseDirectory,
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsarixServer")
                     })
            {
                string file = Path.Combine(dir ?? "", "evsarix_sim_loss.txt");
                if (File.Exists(file))
                {
                    percent = ParseSettingNumber(File.ReadAllText(file));
                    if (percent > 0d)
                        return percent;
                }
            }
        }
        catch
        {
        }
        return 0d;
    }

    /// <summary>
    /// Returns true to show the frame and false to drop it; timestamps are compared in
    /// milliseconds, the unit passed to Task.Delay. It passes frames through when there is no
    /// player, no playout time, or the playout time has not changed for longer than
    /// TheatreClockStuckMs.
    /// </summary>
    private async Task<bool> TheatreGateAsync(long captureTs, CancellationToken ct)
    {
        AudioPlayer player = _audioPlayer;
        if (player == null)
            return true;
        long now = Environment.TickCount64;
        long playout = player.GetPlayoutTs();
        if (playout == long.MinValue)
            return true;
        // The last playout value and when it changed persist across calls, which is how a stalled
        // audio clock is detected.
        if (playout != _theatreLastPlayout)
        {
            _theatreLastPlayout = playout;
            _theatreLastPlayoutChangeMs = now;
        }
        else if (now - _theatreLastPlayoutChangeMs > TheatreClockStuckMs)
        {
            return true;
        }

        long waited = 0;
        while (waited < TheatreMaxWaitMs && !ct.IsCancellationRequested)
        {
            long current = player.GetPlayoutTs();
            if (current == long.MinValue)
                return true;
            // Example: frame 1000, playout 960 gives ahead 40, so it sleeps 15 ms and re-checks. A
            // frame 80 ms or more behind the audio is dropped; one beyond TheatreMaxAheadMs is
            // shown at once rather than held.
            long ahead = captureTs - current;
            if (ahead <= -80)
                return false;
            if (ahead <= 0)
                return true;
            if (ahead > TheatreMaxAheadMs)
                return true;
            int slice = (int)Math.Min(ahead, 15L);
            try
            {
                await Task.Delay(slice, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation shows the frame instead of dropping it.
                return true;
            }
            waited += slice;
        }
        // Once TheatreMaxWaitMs is spent, the frame is shown even if the audio has not caught up.
        return true;
    }

    private void TheatreButton_Click(object sender, RoutedEventArgs e)
    {
        _theatreMode = !_theatreMode;
        UpdateTheatreButton();
        Log("[Theatre] A/V sync " + (_theatreMode ? "ON (video synced to audio)" : "OFF (low-latency)"));
    }

    private void UpdateTheatreButton()
    {
        TheatreButton.Content = _theatreMode ? "🎬  Theatre: On" : "🎬  Theatre";
        TheatreButton.ToolTip = _theatreMode
            ? "Theatre mode is on: the picture waits for the sound so the two stay in sync. Click for the lowest delay."
            : "Theatre mode: keep the picture in sync with the sound (adds a little delay)";
    }

    /// <summary>
    /// The first voice attach also builds the chat session, mic capture and call controller; later
    /// attaches reuse them and only rewire the channel.
    /// </summary>
    private void AttachVoiceChannel(RTCDataChannel dc)
    {
        _voiceDc = dc;
        dc.onmessage += (_, _, data) =>
        {
            // Every message counts toward received bytes, but those of 8 bytes or fewer are
            // ignored.
            AddRx(data != null ? data.Length : 0);
            if (data == null || data.Length <= 8)
                return;
            _lastPeerVoiceTicks = DateTime.UtcNow.Ticks;
            AudioPlayer player = _voicePlayer;
            if (player == null)
            {
                // The player is built on the UI thread through a blocking Invoke, and the check
                // inside stops two messages from building two players.
                Dispatcher.Invoke(() =>
                {
                    if (_voicePlayer != null)
                        return;
                    _voicePlayer = new AudioPlayer(line => Log("[Voice] " + line), _speakerDeviceId) { Volume = _speakerVolume };
                    try
                    {
                        _voicePlayerDeviceId = EvsarixAudioDevices.Resolve(DataFlow.Render, _speakerDeviceId).ID;
                    }
                    catch
                    {
                        // If the speaker device cannot be resolved, no device id is recorded.
                        _voicePlayerDeviceId = null;
                    }
                    EvsarixAudioDevices.EnsureWatching();
                    // Unsubscribing first keeps the device-change handler attached only once.
                    EvsarixAudioDevices.Changed -= OnAudioDevicesChanged;
                    EvsarixAudioDevices.Changed += OnAudioDevicesChanged;
                });
                player = _voicePlayer;
            }
            player?.Submit(data);
            // Each received frame is also passed to the mic capture through ObserveFarEnd.
            _mic?.ObserveFarEnd(data);
        };
        dc.onclose += () =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Clears _voiceDc only if it is still this channel, so closing an old channel
                // cannot detach a newer one.
                if (_voiceDc == dc)
                    _voiceDc = null;
                _call?.Reset();
                Log("Voice DC closed");
            });
        };
        Log("Voice DC attached");
        Dispatcher.InvokeAsync(() =>
        {
            _chat ??= NewChatSession();
            if (_call == null)
            {
                var (micId, speakerId) = EvsarixAudioDevices.Load(AudioPrefsPath);
                _speakerDeviceId = speakerId;
                var (micVolume, speakerVolume) = EvsarixAudioDevices.LoadVolumes(AudioPrefsPath);
                _micVolume = micVolume;
                _speakerVolume = speakerVolume;
                _mic = new VoiceCapture { PreferredDeviceId = micId, Volume = _micVolume };
                _mic.FrameReady += SendVoiceFrame;
                _mic.Diagnostic += line => Log(line);
                _call = new CallController(_chat, _mic);
                // Controller events are marshalled to the dispatcher before touching the UI.
                _call.StateChanged += state => Dispatcher.InvokeAsync(() =>
                {
                    Log($"[Call] {state}");
                    UpdateCallUi();
                });
                _call.IncomingCall += name => Dispatcher.InvokeAsync(() => ShowIncomingCall(name));
                _call.CallEnded += reason => Dispatcher.InvokeAsync(() =>
                {
                    _callNote = reason;
                    _callNoteUntil = DateTime.UtcNow.AddSeconds(5);
                    Log("[Call] ended: " + reason);
                    UpdateCallUi();
                });
                _call.MicError += err => Dispatcher.InvokeAsync(() => MessageBox.Show(this,
                    err + "\n\nCheck Windows Settings → Privacy → Microphone → \"Let desktop apps access your microphone\". You can still hear the other person.",
                    "Microphone", MessageBoxButton.OK, MessageBoxImage.Warning));
            }
            VoiceButton.Visibility = Visibility.Visible;
            AudioDevicesButton.Visibility = Visibility.Visible;
            _voiceUiTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _voiceUiTimer.Tick -= VoiceUiTick;
            _voiceUiTimer.Tick += VoiceUiTick;
            _voiceUiTimer.Start();
            UpdateCallUi();
        });
    }

    private void VoiceUiTick(object sender, EventArgs e) => UpdateCallUi();

    private void VoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_call == null)
            return;
        // Idle starts a call; any other state, whether calling, ringing or in a call, hangs up.
        if (_call.State == CallState.Idle)
        {
            if (!_call.StartCall())
                MessageBox.Show(this, "Couldn't start the call: the connection to this PC isn't ready.", "Call",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            _call.HangUp();
        }
        UpdateCallUi();
    }

    private void MuteButton_Click(object sender, RoutedEventArgs e)
    {
        CallController call = _call;
        // Muting toggles only during an active call.
        if (call != null && call.State == CallState.InCall)
            _call.SetMuted(!_call.Muted);
        UpdateCallUi();
    }

    /// <summary>
    /// Sends mic frames raised by FrameReady; they are skipped while the channel is absent or not
    /// open, and send errors are ignored.
    /// </summary>
    private void SendVoiceFrame(byte[] frame)
    {
        RTCDataChannel dc = _voiceDc;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
            return;
        // Drop frames rather than let a congested channel build up latency.
        if (dc.bufferedAmount > 65536ul)
            return;
        try
        {
            dc.send(frame, 0, -1);
        }
        catch
        {
        }
    }

    private void UpdateCallUi()
    {
        if (VoiceButton == null || _call == null)
            return;
        // Closes the incoming-call window once the call leaves the ringing state.
        if (_call.State != CallState.Ringing && _incomingCallWindow != null)
        {
            _incomingCallWindow.Close();
            _incomingCallWindow = null;
        }
        // The peer counts as talking if a voice message arrived within the last second.
        bool peerTalking = DateTime.UtcNow.Ticks - _lastPeerVoiceTicks < TimeSpan.TicksPerSecond;
        string peerName = string.IsNullOrEmpty(_call.PeerName) ? "the person at this PC" : _call.PeerName;
        MuteButton.Visibility = _call.State == CallState.InCall ? Visibility.Visible : Visibility.Collapsed;
        switch (_call.State)
        {
            case CallState.Idle:
                VoiceButton.Content = "📞  Call";
                // An end-of-call reason is prefixed to the tooltip for 5 seconds after the call
                // ends.
                VoiceButton.ToolTip = (_callNote != null && DateTime.UtcNow < _callNoteUntil ? _callNote + ". " : "")
                                      + "Call the person at this PC to talk while you work. A headset avoids echo.";
                break;
            case CallState.Calling:
                VoiceButton.Content = "📞  Calling… (cancel)";
                VoiceButton.ToolTip = "Ringing " + peerName + ". Click to cancel.";
                break;
            case CallState.Ringing:
                VoiceButton.Content = "📞  Incoming call";
                VoiceButton.ToolTip = peerName + " is calling.";
                break;
            case CallState.InCall:
                TimeSpan duration = _call.ConnectedAtUtc is DateTime connectedAt ? DateTime.UtcNow - connectedAt : TimeSpan.Zero;
                // Duration is shown as zero-padded minutes:seconds, for example 65 seconds as
                // "01:05".
                VoiceButton.Content = $"📞  End call {(int)duration.TotalMinutes:00}:{duration.Seconds:00}{(peerTalking ? "  🔊" : "")}";
                VoiceButton.ToolTip = "On a call with " + peerName + ". Click to hang up.";
                MuteButton.Content = _call.Muted ? "🎤  Unmute" : "🔇  Mute";
                break;
        }
    }
}

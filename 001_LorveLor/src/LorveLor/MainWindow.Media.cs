using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Evsarix.Voice;
using NAudio.CoreAudioApi;
using SIPSorcery.Net;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        // ---- video pipeline ----

        /// <summary>
        /// Starts, once per connection, the loops that move video from the decode channel to the
        /// screen: the decode loop, the no-render watchdog and the render loop that drains the CPU
        /// frames the decoder queues. HandleOffer clears the started flags for each new offer.
        /// </summary>
        private void StartRenderLoop()
        {
            var ct = _cts.Token;
            var decodeChannel = _decodeChannel;
            if (decodeChannel != null && Interlocked.Exchange(ref _decodeLoopStarted, 1) == 0)
            {
                _ = Task.Run(() => DecodeLoopAsync(ct));
                _ = Task.Run(() => NoRenderWatchdogAsync(ct));
            }
            var renderChannel = _renderChannel;
            if (renderChannel != null && Interlocked.Exchange(ref _renderLoopStarted, 1) == 0)
            {
                _ = Task.Run(() => RenderLoopAsync(renderChannel, ct));
                Log("[Render] render loop started");
            }
        }

        private async Task RenderLoopAsync(Channel<(byte[] Bgra, int W, int H)> channel, CancellationToken ct)
        {
            var reader = channel.Reader;
            try
            {
                while (await reader.WaitToReadAsync(ct))
                {
                    // Only the newest waiting frame is shown, so a slow present never leaves the
                    // picture behind the stream.
                    (byte[] Bgra, int W, int H)? latest = null;
                    while (reader.TryRead(out var next)) latest = next;
                    if (latest is { } frame) DisplayFrame(frame.Bgra, frame.W, frame.H, true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log("[Render] render loop error: " + ex.Message); }
            finally { Log("[Render] render loop stopped"); }
        }

        /// <summary>
        /// Shows one packed RGB24 frame (w*h*3 bytes). A decoded frame (decoded=true) becomes the new
        /// composite, with the sharp QOI tiles laid back on top; the tile path passes the composite
        /// itself (decoded=false). The frame goes to the D3D11 video window when there is one, else
        /// the GPU presenter, else the WPF bitmap; extra monitor windows crop their part from it.
        /// Safe from any thread.
        /// </summary>
        private void DisplayFrame(byte[] rgb, int w, int h, bool decoded)
        {
            if (rgb == null || w <= 0 || h <= 0 || rgb.Length < w * h * 3) return;
            byte[] frame = rgb;
            if (decoded)
            {
                lock (_compLock)
                {
                    // The decoder reuses its output buffers, so the composite is a copy it can't
                    // overwrite.
                    if (_compositeBuffer == null || _compW != w || _compH != h)
                    {
                        _compositeBuffer = new byte[w * h * 3];
                        _compW = w;
                        _compH = h;
                        _sharpTiles.Clear();
                    }
                    Buffer.BlockCopy(rgb, 0, _compositeBuffer, 0, w * h * 3);
                    ReapplySharpTilesLocked();
                    frame = _compositeBuffer;
                }
            }
            if (_combinedMode)
            {
                _lastCombinedW = w;
                _lastCombinedH = h;
            }
            FeedMonitorWindows(frame, w, h);

            var videoWindow = _d3d11VideoWindow;
            if (videoWindow != null)
            {
                if (!videoWindow.PresentCpuFrame(frame, w, h)) return;
                _frameCount++;
                Interlocked.Increment(ref _renderedFrameCount);
                Interlocked.Exchange(ref _lastRenderedMs, Environment.TickCount64);
                NoteFramePresented(frame, w, h);
                UpdateD3D11RenderSurfaceSize(w, h);
                return;
            }
            if (_presenter != null && !_forceSoftwareRender)
            {
                HandleDecodedCpuFrame(frame, w, h);
                UpdateD3D11RenderSurfaceSize(w, h);
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                PresentOnBitmap(frame, w, h);
                return;
            }
            try
            {
                // Synchronous, so a render thread never queues frames faster than the UI draws them.
                Dispatcher.Invoke(() => PresentOnBitmap(frame, w, h), DispatcherPriority.Render);
            }
            catch (TaskCanceledException) { }
        }

        // The software path: a WriteableBitmap behind DisplayImage. UI thread only.
        private void PresentOnBitmap(byte[] frame, int w, int h)
        {
            if (_displayBitmap == null || _displayBitmap.PixelWidth != w || _displayBitmap.PixelHeight != h)
            {
                _displayBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Rgb24, null);
                DisplayImage.Source = _displayBitmap;
                Log($"[Render] software bitmap {w}x{h}");
                ScheduleRenderSizeReport();
            }
            _displayBitmap.WritePixels(new Int32Rect(0, 0, w, h), frame, w * 3, 0);
            if (!_gpuOverlayVisible && DisplayImage.Visibility != Visibility.Visible)
                DisplayImage.Visibility = Visibility.Visible;
            // Once per session, like the D3D11 layout: later frames never override the user's size.
            if (!_windowAutoSized && !_isFullscreen && WindowState == WindowState.Normal)
            {
                _windowAutoSized = true;
                AutoSizeWindowForVideo(w, h);
            }
            _frameCount++;
            Interlocked.Increment(ref _renderedFrameCount);
            Interlocked.Exchange(ref _lastRenderedMs, Environment.TickCount64);
            NoteFramePresented();
        }

        private void FeedMonitorWindows(byte[] frame, int w, int h)
        {
            if (_monitorWindows.Count == 0) return;
            MonitorWindow[] windows;
            try { windows = _monitorWindows.ToArray(); }
            catch (ArgumentException) { return; }   // the UI thread changed the list mid-copy; next frame
            foreach (var win in windows) win?.UpdateFrame(frame, w, h);
        }

        /// <summary>
        /// Keeps the D3D11 host laid out for a w x h source. Decoder threads call it for every frame
        /// and only a larger source (the one ApplyD3D11HostLayout adopts) costs a layout pass; a call
        /// on the UI thread (RefitVideo after fullscreen or scale changes) always lays out again.
        /// </summary>
        private void UpdateD3D11RenderSurfaceSize(int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            if (_combinedMode)
            {
                _lastCombinedW = w;
                _lastCombinedH = h;
            }
            if (!Dispatcher.CheckAccess())
            {
                int lw = _layoutSourceW, lh = _layoutSourceH;
                if (lw > 0 && lh > 0 && (long)w * h <= (long)lw * lh) return;
                Dispatcher.BeginInvoke(new Action(() => UpdateD3D11RenderSurfaceSize(w, h)));
                return;
            }
            try { ApplyD3D11HostLayout(w, h); }
            catch (Exception ex) { Log("[D3D11VideoWindow] layout failed: " + ex.Message); }
        }

        // A lossless full frame from the "video-qoi" channel (BGRA, w*h*4, valid for this call).
        private unsafe void OnQoiFrameDecoded(IntPtr frame, int w, int h)
        {
            if (frame == IntPtr.Zero || w <= 0 || h <= 0) return;
            long now = Environment.TickCount64;
            if (Interlocked.Increment(ref _videoFramesReceived) == 1)
            {
                Interlocked.Exchange(ref _firstFrameReceivedMs, now);
                Log($"First QOI frame {w}x{h}");
            }
            Interlocked.Exchange(ref _lastFrameReceivedMs, now);
            var rgb = new byte[w * h * 3];
            byte* src = (byte*)frame;
            fixed (byte* dst = rgb)
            {
                for (int i = 0, n = w * h; i < n; i++)
                {
                    dst[i * 3] = src[i * 4 + 2];
                    dst[i * 3 + 1] = src[i * 4 + 1];
                    dst[i * 3 + 2] = src[i * 4];
                }
            }
            DisplayFrame(rgb, w, h, true);
        }

        // Every 10 s: the viewer's CPU use over the interval, so a decode or render problem shows up
        // in the log next to the perf lines.
        private void LogProcessCpuIfDue()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastCpuLogMs);
            if (last != 0 && now - last < 10000) return;
            if (Interlocked.CompareExchange(ref _lastCpuLogMs, now, last) != last) return;
            try
            {
                using var proc = Process.GetCurrentProcess();
                TimeSpan cpu = proc.TotalProcessorTime;
                if (last != 0)
                {
                    double pct = (cpu - _lastCpuTime).TotalMilliseconds / ((now - last) * (double)Environment.ProcessorCount) * 100d;
                    Log($"[ViewerPerf] process CPU {pct:F1}% of {Environment.ProcessorCount} cores, working set {proc.WorkingSet64 / 1048576} MB, rendered={Interlocked.Read(ref _renderedFrameCount)}");
                }
                _lastCpuTime = cpu;
            }
            catch (Exception ex) { Log("[ViewerPerf] CPU sample failed: " + ex.Message); }
        }

        // ---- remote audio ----

        // UI thread. One player per audio channel, on the speaker chosen for calls (default when
        // none); its jitter-buffer pressure is passed on so the host's uploads can back off.
        private void EnsureAudioPlayer()
        {
            if (_audioPlayer != null) return;
            var player = new AudioPlayer(Log, _speakerDeviceId);
            player.PressureChanged = busy => _browse?.SendLivePressure(busy);
            _audioPlayer = player;
            Log("[Audio] player created");
        }

        private void DisposeAudioPlayer()
        {
            var player = Interlocked.Exchange(ref _audioPlayer, null);
            if (player == null) return;
            try { player.Dispose(); } catch (Exception ex) { Log("[Audio] dispose failed: " + ex.Message); }
            Log("[Audio] player disposed");
        }

        // ---- voice call ----

        // The call, the microphone and the voice player go; the next voice channel builds them again.
        private void DisposeVoice()
        {
            _voiceUiTimer?.Stop();
            if (_incomingCallWindow != null)
            {
                _incomingCallWindow.Close();
                _incomingCallWindow = null;
            }
            var call = _call;
            _call = null;
            if (call != null)
            {
                try
                {
                    if (call.State != CallState.Idle) call.HangUp();
                    call.Reset();
                }
                catch (Exception ex) { Log("[Call] teardown failed: " + ex.Message); }
            }
            var mic = _mic;
            _mic = null;
            if (mic != null)
            {
                mic.FrameReady -= SendVoiceFrame;
                mic.Dispose();
            }
            EvsarixAudioDevices.Changed -= OnAudioDevicesChanged;
            var voicePlayer = Interlocked.Exchange(ref _voicePlayer, null);
            voicePlayer?.Dispose();
            _voicePlayerDeviceId = null;
            VoiceButton.Visibility = Visibility.Collapsed;
            MuteButton.Visibility = Visibility.Collapsed;
            AudioDevicesButton.Visibility = Visibility.Collapsed;
            Log("[Call] voice disposed");
        }

        // Raised on a pool thread. When the speaker the voice player renders on is no longer the one
        // the saved choice resolves to, the player is dropped and the next voice packet opens it on
        // the new device.
        private void OnAudioDevicesChanged()
        {
            string? target;
            try { target = EvsarixAudioDevices.Resolve(DataFlow.Render, _speakerDeviceId).ID; }
            catch { target = null; }
            Dispatcher.InvokeAsync(() =>
            {
                if (_voicePlayer == null || (target != null && target == _voicePlayerDeviceId)) return;
                Log("[Voice] speaker devices changed — reopening the voice player");
                var old = Interlocked.Exchange(ref _voicePlayer, null);
                old?.Dispose();
                _voicePlayerDeviceId = null;
            });
        }

        private void ShowIncomingCall(string name)
        {
            if (_call == null) return;
            _incomingCallWindow?.Close();
            var prompt = new IncomingCallWindow(name,
                () =>
                {
                    // Answering is starting the call from the ringing state.
                    if (_call != null && !_call.StartCall())
                        MessageBox.Show(this, "Couldn't answer: the connection to this PC isn't ready.", "Call",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateCallUi();
                },
                () =>
                {
                    _call?.HangUp();
                    UpdateCallUi();
                })
            { Owner = this };
            _incomingCallWindow = prompt;
            prompt.Closed += (_, _) =>
            {
                if (ReferenceEquals(_incomingCallWindow, prompt)) _incomingCallWindow = null;
            };
            prompt.Show();
            Log("[Call] incoming call from " + name);
        }

        // The call's microphone and speaker and their volumes, saved for later calls too.
        private void AudioDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            var (savedMic, savedSpeaker) = EvsarixAudioDevices.Load(AudioPrefsPath);
            var panel = new StackPanel { Margin = new Thickness(18) };
            ComboBox Picker(string label, DataFlow flow, string? saved)
            {
                var devices = EvsarixAudioDevices.List(flow);
                var box = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
                // The empty tag is no choice: the Windows default.
                box.Items.Add(MakeComboItem("Windows default", "", null!));
                foreach (var d in devices)
                    box.Items.Add(MakeComboItem(d.IsDefault ? d.Name + " (default)" : d.Name, d.Id, null!));
                string selected = EvsarixAudioDevices.EffectiveSelection(devices, saved) ?? "";
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == selected) ?? box.Items[0];
                panel.Children.Add(new TextBlock { Text = label });
                panel.Children.Add(box);
                return box;
            }
            Slider Volume(string label, float value)
            {
                // A gain from 0 to 2 (1 = unity), as EvsarixAudioDevices keeps it.
                var slider = new Slider { Minimum = 0, Maximum = 2, Value = value, Margin = new Thickness(0, 4, 0, 10) };
                panel.Children.Add(new TextBlock { Text = label });
                panel.Children.Add(slider);
                return slider;
            }
            var micBox = Picker("Microphone", DataFlow.Capture, savedMic);
            var micSlider = Volume("Microphone volume", _micVolume);
            var speakerBox = Picker("Speaker", DataFlow.Render, savedSpeaker);
            var speakerSlider = Volume("Speaker volume", _speakerVolume);
            var save = new Button { Content = "Save", IsDefault = true, MinWidth = 92, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(save);
            var dlg = new Window
            {
                Title = "Audio devices", Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Content = panel,
            };
            save.Click += (_, _) => dlg.DialogResult = true;
            if (dlg.ShowDialog() != true) return;

            string? mic = (micBox.SelectedItem as ComboBoxItem)?.Tag as string;
            string? speaker = (speakerBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrEmpty(mic)) mic = null;
            if (string.IsNullOrEmpty(speaker)) speaker = null;
            _micVolume = (float)micSlider.Value;
            _speakerVolume = (float)speakerSlider.Value;
            EvsarixAudioDevices.Save(AudioPrefsPath, mic, speaker);
            EvsarixAudioDevices.SaveVolumes(AudioPrefsPath, _micVolume, _speakerVolume);
            _speakerDeviceId = speaker;
            if (_mic != null)
            {
                _mic.PreferredDeviceId = mic;
                _mic.Volume = _micVolume;
            }
            if (_voicePlayer != null) _voicePlayer.Volume = _speakerVolume;
            // A voice player left on another speaker is dropped; the next voice packet opens it on
            // the chosen one.
            OnAudioDevicesChanged();
        }
    }
}

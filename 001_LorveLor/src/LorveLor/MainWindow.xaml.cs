using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using SIPSorcery.Net;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        void CbiTimer_Tick(object? sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // With no deadline the timer stops and the countdown is removed from the title.
            if (_cbiDeadlineUtc == null) { _cbiTimer?.Stop(); UpdateCbiTitle(null); return; }
            TimeSpan left = _cbiDeadlineUtc.Value - now;
            if (left <= TimeSpan.Zero) { _cbiTimer?.Stop(); UpdateCbiTitle(null); return; }
            UpdateCbiTitle(left);
            // Warning toasts at 5 min and 1 min remaining (one-shot each).
            if (!_cbiWarned5 && left <= TimeSpan.FromMinutes(5))
            {
                _cbiWarned5 = true;
                ShowFileClipStatus(
                    $"Free Unattended access ends in {Math.Ceiling(left.TotalMinutes):F0} minutes. Premium removes the limit.",
                    actionLabel: "Upgrade", action: () => OpenUrl(UpgradeUrl));
            }
            if (!_cbiWarned1 && left <= TimeSpan.FromMinutes(1))
            {
                _cbiWarned1 = true;
                ShowFileClipStatus(
                    "Free Unattended access ends in 1 minute. Reconnect to continue, or upgrade for full Unattended access.",
                    actionLabel: "Upgrade", action: () => OpenUrl(UpgradeUrl), autoHideMs: 15000);
            }
        }

        void UpdateCbiTitle(TimeSpan? left)
        {
            string baseTitle = Title ?? "";
            // Everything from the marker on is stripped first, so repeated ticks replace the
            // countdown instead of stacking it.
            int idx = baseTitle.IndexOf(FreeSessionTitleMarker, StringComparison.Ordinal);
            if (idx >= 0) baseTitle = baseTitle.Substring(0, idx);
            // Minutes are rounded up, so 4 min 10 s shows as 5 min left and the title never reads
            // 0 while time remains.
            Title = left == null ? baseTitle : $"{baseTitle}{FreeSessionTitleMarker}: {Math.Ceiling(left.Value.TotalMinutes):F0} min left";
        }

        void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log($"[ConnectById] couldn't open {url}: {ex.Message}"); }
        }

        // ---- Chat DataChannel ----
        void AttachChatChannel(RTCDataChannel dc)
        {
            _chatDc = dc;
            if (_chat == null) _chat = NewChatSession();
            // The transport reads the current field at send time, so after a channel swap or close
            // it uses the new channel or reports false.
            _chat.Transport = data =>
            {
                var c = _chatDc;
                if (c == null || c.readyState != RTCDataChannelState.open) return false;
                c.send(data); return true;
            };
            dc.onmessage += (_, _, data) => { AddRx(data?.Length ?? 0); _chat?.Receive(data); };
            dc.onclose += () => Dispatcher.InvokeAsync(() =>
            {
                // Only clear the field if it is still this channel; a newer channel may already
                // have replaced it.
                if (ReferenceEquals(_chatDc, dc)) _chatDc = null;
                // The draw overlay belongs to the chat's lifetime, so it closes with the channel.
                CloseDrawWindow();
                Log("Chat DC closed");
            });
            // Draw annotations arrive through the same channel, so the hello goes out once it is open.
            if (dc.readyState == RTCDataChannelState.open) SendDrawHello();
            else dc.onopen += SendDrawHello;
            Log("Chat DC attached");
            Dispatcher.InvokeAsync(() => { ChatButton.Visibility = Visibility.Visible; UpdateChatButton(); });
        }

        Evsarix.Chat.ChatSession NewChatSession()
        {
            var session = new Evsarix.Chat.ChatSession(Environment.UserName);
            session.PeerDraw += op => Dispatcher.InvokeAsync(() => OnPeerDraw(op));
            session.PeerEndedSession += reason => Dispatcher.InvokeAsync(() => HandlePeerEndedSession(reason));
            session.MessageAdded += m =>
            {
                // Own messages never count as unread or pop the window open.
                if (m.Mine) return;
                Dispatcher.InvokeAsync(() =>
                {
                    // Already looking at it — nothing to count.
                    if (_chatWindow is { IsVisible: true, IsActive: true }) return;
                    _unreadChat++;
                    UpdateChatButton();
                    // An incoming message opens the window without activation so the viewer keeps
                    // focus.
                    if (_chatWindow == null || !_chatWindow.IsVisible) OpenChatWindow(false);
                });
            };
            return session;
        }

        void ChatButton_Click(object sender, RoutedEventArgs e) => OpenChatWindow(true);

        void OpenChatWindow(bool activate)
        {
            if (_chat == null) return;
            if (_chatWindow == null)
            {
                _chatWindow = new ChatWindow(_chat, Title) { Owner = this };
                // Tuck it down the right edge of the viewer.
                _chatWindow.Left = Left + Math.Max(0, ActualWidth - _chatWindow.Width - 24);
                _chatWindow.Top = Top + 80;
                // Activating the chat window by any means marks everything read.
                _chatWindow.Activated += (_, _) => { _unreadChat = 0; UpdateChatButton(); };
            }
            _chatWindow.ShowActivated = activate;
            _chatWindow.Show();
            if (activate) _chatWindow.Activate();
            if (activate) { _unreadChat = 0; UpdateChatButton(); }
        }

        void UpdateChatButton()
        {
            if (ChatButton == null) return;
            ChatButton.Content = _unreadChat > 0 ? $"💬  Chat ({_unreadChat})" : "💬  Chat";
        }

        void CloseChatWindow()
        {
            if (_chatWindow == null) return;
            // AllowClose must be set before Close, otherwise the window is expected to refuse a
            // real close.
            _chatWindow.AllowClose = true; _chatWindow.Close(); _chatWindow = null;
        }

        // ---- custom title bar (env-gated) ----
        // The custom chrome is opt-in behind VALRIDEX_CUSTOM_TITLEBAR=1, read at runtime.
        static bool CustomTitleBarEnabled =>
            string.Equals(Environment.GetEnvironmentVariable("VALRIDEX_CUSTOM_TITLEBAR"), "1", StringComparison.Ordinal);

        void ApplyCustomTitleBarIfEnabled()
        {
            if (!CustomTitleBarEnabled) return;
            try
            {
                _customTitleBar = true;
                WindowStyle = WindowStyle.None;
                _windowChrome = new WindowChrome
                {
                    CaptionHeight = 38,                         // the in-window caption STRIP is the top 38px only
                    ResizeBorderThickness = new Thickness(6),   // thin frame keeps edge resize
                    GlassFrameThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0),
                    UseAeroCaptionButtons = false               // we paint our own
                };
                WindowChrome.SetWindowChrome(this, _windowChrome);
                if (WindowButtons != null) WindowButtons.Visibility = Visibility.Visible;
                StateChanged += (_, _) => UpdateMaxGlyph();
                UpdateMaxGlyph();
                Log("[Chrome] custom title bar ENABLED (VALRIDEX_CUSTOM_TITLEBAR=1)");
            }
            catch (Exception ex) { Log($"[Chrome] custom title bar setup failed: {ex.Message}"); }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is only needed with the custom chrome; the standard frame already maximizes
            // to the work area.
            if (!_customTitleBar) return;
            // Hook WM_GETMINMAXINFO so a maximized window covers exactly the monitor's
            // work area instead of extending past the screen edges.
            try { (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ChromeWndProc); }
            catch (Exception ex) { Log($"[Chrome] WM hook failed: {ex.Message}"); }
        }

        void UpdateMaxGlyph()
        {
            if (MaxButton != null) MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }

        // Drops the custom chrome while fullscreen and re-maximizes so the layout picks up
        // the new bounds. No-op unless the custom chrome is enabled.
        void UpdateChromeForFullscreen()
        {
            if (!_customTitleBar) return;
            try
            {
                WindowChrome.SetWindowChrome(this, _isFullscreen ? null : _windowChrome);
                // Toggling Normal then Maximized forces WM_GETMINMAXINFO again so the maximized
                // bounds switch between work area and full monitor.
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
                UpdateMaxGlyph();
            }
            catch (Exception ex) { Log("[Chrome] fullscreen chrome update failed: " + ex.Message); }
        }

        void MinButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void MaxButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        IntPtr ChromeWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;
            if (msg == WM_GETMINMAXINFO) AdjustMaximizedBounds(hwnd, lParam);
            return IntPtr.Zero;
        }

        void AdjustMaximizedBounds(IntPtr hwnd, IntPtr lParam)
        {
            try
            {
                IntPtr hMon = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
                if (hMon == IntPtr.Zero) return;
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (!GetMonitorInfo(hMon, ref mi)) return;
                // Fullscreen maximizes over the whole monitor, taskbar included; otherwise the
                // work area.
                RECT bounds = _isFullscreen ? mi.rcMonitor : mi.rcWork;
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                // Max position is relative to the monitor's origin, not the virtual screen.
                mmi.ptMaxPosition.X = bounds.Left - mi.rcMonitor.Left;
                mmi.ptMaxPosition.Y = bounds.Top - mi.rcMonitor.Top;
                mmi.ptMaxSize.X = bounds.Right - bounds.Left;
                mmi.ptMaxSize.Y = bounds.Bottom - bounds.Top;
                mmi.ptMinTrackSize.X = 480;
                mmi.ptMinTrackSize.Y = 320;
                Marshal.StructureToPtr(mmi, lParam, true);
            }
            catch { /* leave the OS defaults on any failure */ }
        }

        // Shown while a (re)connect is in flight: a "Connecting to …" card with a spinner.
        // Cleared by the first frame presented after the connect.
        void ShowConnectingOverlay()
        {
            _awaitingFirstFrame = true;
            TrayStatusPipe.Report(_hadFirstFrame ? "reconnecting" : "connecting");
            string target = !string.IsNullOrWhiteSpace(_targetPcName) ? _targetPcName
                : (!string.IsNullOrWhiteSpace(_connId) ? "connection " + _connId : "PC");
            ScreenDisconnectedText.Text = "Connecting to " + target + "…";
            CenterReconnectButton.Visibility = Visibility.Collapsed;   // reconnect in flight — nothing to do yet
            ReconnectSpinner.Visibility = Visibility.Visible;
            D3D11WindowHost.Visibility = Visibility.Collapsed;        // hide any stale presenter surface
            ScreenDisconnectedOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>One frame reached the screen: if the connecting overlay is up, hide it.
        /// Runs at most once per connect; a cheap flag read, safe off the render path.</summary>
        void NoteFramePresented(byte[]? nativeFrame = null, int w = 0, int h = 0)
        {
            // Clearing the flag here makes this one-shot per connect; every later frame returns at
            // once and pays no copy.
            if (!_awaitingFirstFrame) return;
            _awaitingFirstFrame = false;
            // Copy the RGB pixels now: the caller may reuse its buffer before the
            // deferred present runs. Only a frame that clears the overlay pays the copy.
            byte[]? copy = null;
            if (nativeFrame != null && w > 0 && h > 0)
            {
                // Copy length is capped at w*h*3 bytes of RGB, and at the buffer length if the
                // buffer is shorter.
                int nbytes = Math.Min(nativeFrame.Length, w * h * 3);
                copy = new byte[nbytes];
                System.Buffer.BlockCopy(nativeFrame, 0, copy, 0, nbytes);
            }
            Dispatcher.InvokeAsync(() =>
            {
                // If ShowConnectingOverlay ran again before this posted work, the flag is set
                // again and this stale frame must not hide the new overlay.
                if (_awaitingFirstFrame) return;   // a new connect started in the meantime
                _hadFirstFrame = true;
                TrayStatusPipe.Report("connected");
                // The screen is up: a "waiting for the screen" text (secret key, subscribe) is stale.
                RefreshConnectedStatus();
                ScreenDisconnectedOverlay.Visibility = Visibility.Collapsed;
                ReconnectSpinner.Visibility = Visibility.Collapsed;
                CenterReconnectButton.Visibility = Visibility.Visible;  // shown with the overlay when it next comes up
                // Mount the video window, then draw the same frame into it.
                var vw = _d3d11VideoWindow;
                if (vw != null)
                {
                    D3D11WindowHost.Visibility = Visibility.Visible;
                    if (copy != null)
                    {
                        // The present is queued at Background priority so the overlay hide and
                        // host visibility take effect in layout first.
                        Dispatcher.InvokeAsync(() =>
                        {
                            try { vw.PresentCpuFrame(copy, w, h); } catch { }
                        }, DispatcherPriority.Background);
                    }
                }
                Log("[Connect] first frame on screen — connecting overlay hidden");
            });
        }

        // ---- GPU presenter ----
        // True while the one window is cropped to a captured monitor (the user is living
        // in the extra monitor windows); false on the single full-desktop view.
        public bool MultiWindowActive => _mainCrop != null;

        bool TryInitD3D11Presenter()
        {
            try { return TryInitD3D11PresenterCore(); }
            catch (Exception ex)
            {
                Log("D3D11 presenter init failed, will use CPU render path: " + ex.GetType().Name + ": " + ex.Message);
                _presenter?.Dispose();
                _presenter = null;
                return false;
            }
        }

        /// <summary>
        /// Not inlined so a missing DirectX interop assembly surfaces as an exception inside the
        /// caller's try, which falls back to CPU rendering.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool TryInitD3D11PresenterCore()
        {
            _presenter = new D3D11VideoPresenter(Log);
            GpuD3D11Image = new Microsoft.Wpf.Interop.DirectX.D3D11Image();
            GpuDisplayImage.Source = GpuD3D11Image;
            GpuD3D11Image.WindowOwner = new WindowInteropHelper(this).EnsureHandle();
            GpuD3D11Image.OnRender = OnD3D11ImageRender;
            _presenter.SurfaceResized += OnPresenterSurfaceResized;
            return true;
        }

        void OnPresenterSurfaceResized(int w, int h)
        {
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        _gpuLastW = w; _gpuLastH = h;
                        ApplyMainSurfaceSize();
                        if (!_gpuOverlayVisible) { GpuDisplayImage.Visibility = Visibility.Visible; _gpuOverlayVisible = true; }
                    }
                    catch (Exception ex) { Log($"D3D11Image.SetPixelSize({w}x{h}) failed: {ex.Message}"); }
                });
            }
            catch { }
        }

        // Hot path (decoder thread).
        void HandleDecodedGpuFrame(IntPtr nv12TextureNativePtr, int arraySlice, int w, int h)
        {
            if (_presenter == null) return;
            // When the decoder gives no range or matrix info, full range and BT.709 are assumed.
            if (!_presenter.TryPresent(nv12TextureNativePtr, arraySlice, w, h, _hwDecoder?.LastFrameFullRange ?? true, _hwDecoder?.LastFrameBt709 ?? true)) return;
            UpdateD3D11RenderSurfaceSize(w, h);   // tracks the source resolution without reallocating every frame
            _frameCount++;
            Interlocked.Increment(ref _renderedFrameCount);
            Interlocked.Exchange(ref _lastRenderedMs, Environment.TickCount64);
            NoteFramePresented();
            try { Dispatcher.BeginInvoke(() => { try { GpuD3D11Image.RequestRender(); } catch { } }); } catch { }
        }

        // ---- Multi-monitor ----

        // Multi-monitor: this window is cropped to the main remote monitor and each extra
        // remote monitor gets its own window, placed from the current monitor geometry.
        public bool OpenMonitorWindows()
        {
            if (!_combinedMode || _desktopBounds is not { } db || _monitors.Count == 0)
            {
                Log("[MultiWindow] unavailable (needs combined mode + monitor list)");
                return false;
            }
            // Closing first clears any earlier crop and extra windows, so calling this twice never
            // leaves duplicate monitor windows behind.
            CloseMonitorWindows();
            var (dminX, dminY, dw, dh) = db;
            var mainM = _monitors[0];
            // The crop is kept as fractions of the combined desktop, e.g. monitor at X=1920 on a
            // desktop from 0 to 3840 wide gives X=0.5, W=0.5, so it stays valid when the stream
            // resolution changes.
            _mainCrop = ((mainM.X - dminX) / (double)dw, (mainM.Y - dminY) / (double)dh,
                         mainM.Width / (double)dw, mainM.Height / (double)dh);
            // Fresh layout: the next sized frame re-fits the window to the cropped aspect.
            _layoutSourceW = 0; _layoutSourceH = 0; _windowAutoSized = false;
            ApplyMainSurfaceSize();
            try { GpuD3D11Image.RequestRender(); } catch { }   // repaint at the cropped size immediately
            // Each extra window owns one physical remote monitor; clicks route over the
            // DC by monitor index.
            for (int i = 1; i < _monitors.Count; i++)
            {
                var mm = _monitors[i];
                var win = new MonitorWindow(mm.Index, mm.Name,
                    (mm.X - dminX) / (double)dw, (mm.Y - dminY) / (double)dh,
                    mm.Width / (double)dw, mm.Height / (double)dh, Log, dw / (double)dh);
                // Clicks AND keys on a secondary window reach the remote exactly like
                // the main window's do.
                win.OnMouseInput = (idx, nx, ny, kind, data) => OnExtraMonitorMouse(idx, nx, ny, kind, data);
                win.KeyDown += Window_KeyDown;
                win.KeyUp += Window_KeyUp;
                win.TextInput += Window_TextInput;
                win.Owner = this;
                win.ShowInTaskbar = true;
                // Removal is posted rather than done inline so a window closed during
                // CloseMonitorWindows' loop doesn't change the list it is iterating.
                win.Closed += (_, _) => Dispatcher.BeginInvoke(new Action(() => _monitorWindows.Remove(win)));
                _monitorWindows.Add(win);
                win.Show();
            }
            Log($"[MultiWindow] main=monitor {_monitors[0].Index}, {_monitorWindows.Count} extra window(s)");
            return true;
        }

        public void CloseMonitorWindows()
        {
            // Iterating a copy because each Close can trigger the Closed handler that removes the
            // window from the list.
            foreach (var w in _monitorWindows.ToArray()) { try { w.Close(); } catch { } }
            _monitorWindows.Clear();
            // Back to the full-desktop view in this (possibly maximized) window.
            bool wasCropped = _mainCrop != null;
            _mainCrop = null;
            // The layout reset only happens when a crop was actually dropped, so an idle close
            // keeps the current auto-sized window.
            if (wasCropped) { _layoutSourceW = 0; _layoutSourceH = 0; _windowAutoSized = false; }
            ApplyMainSurfaceSize();
            try { GpuD3D11Image.RequestRender(); } catch { }
            // Drop any region destinations the presenter still holds.
            try { _presenter?.ClearRegionDests(); } catch { }
        }

        /// Map input on a secondary monitor window's normalized coords into remote
        /// desktop coordinates and inject over the SAME path as the main window.
        void OnExtraMonitorMouse(int monitorIndex, double nx, double ny, string kind, int data)
        {
            if (_desktopBounds == null || _lastCombinedW <= 0 || _lastCombinedH <= 0) return;
            var (dminX, dminY, dw, dh) = _desktopBounds.Value;
            var mm = _monitors.Find(m => m.Index == monitorIndex);
            if (mm == null || dw <= 0 || dh <= 0) return;
            double cropX = (mm.X - dminX) / (double)dw, cropY = (mm.Y - dminY) / (double)dh;
            double cropW = mm.Width / (double)dw, cropH = mm.Height / (double)dh;
            // Normalized window coords go through the monitor's crop to desktop pixels, e.g.
            // nx=0.5 on a monitor with cropX=0.5, cropW=0.5 and a 3840-wide stream gives x=2880.
            int desktopX = (int)Math.Round((cropX + nx * cropW) * _lastCombinedW);
            int desktopY = (int)Math.Round((cropY + ny * cropH) * _lastCombinedH);
            switch (kind)
            {
                case "move":
                    SendAbsoluteMousePosition(desktopX, desktopY, _lastCombinedW, _lastCombinedH);
                    break;
                case "down":
                    // A press sends the position first so the button goes down where the pointer
                    // is; a release relies on the last position sent.
                    SendAbsoluteMousePosition(desktopX, desktopY, _lastCombinedW, _lastCombinedH);
                    SendInput(new byte[] { 4, (byte)data, 0 });
                    break;
                case "up":
                    SendInput(new byte[] { 10, (byte)data, 0 });
                    break;
                case "wheel":
                    var wh = new byte[3];
                    wh[0] = 5; // Wheel
                    // The wheel delta is clamped to the Int16 range before the cast so large
                    // values saturate instead of wrapping sign.
                    BinaryPrimitives.WriteInt16BigEndian(wh.AsSpan(1), (short)Math.Clamp(data, -32768, 32767));
                    SendInput(wh);
                    break;
            }
        }

        /// <summary>
        /// Keeps the presenter surface at the shown region's pixel size: the cropped main
        /// monitor in multi-window mode, the whole desktop otherwise.
        /// </summary>
        void ApplyMainSurfaceSize()
        {
            try
            {
                if (GpuD3D11Image == null || _gpuLastW <= 0 || _gpuLastH <= 0) return;
                if (_mainCrop is { } mc)
                {
                    // Cropped size is rounded and kept at least 1x1, since a zero pixel size is
                    // not a valid surface.
                    int cw = Math.Max(1, (int)Math.Round(mc.W * _gpuLastW)), ch = Math.Max(1, (int)Math.Round(mc.H * _gpuLastH));
                    GpuD3D11Image.SetPixelSize(cw, ch); return;
                }
                GpuD3D11Image.SetPixelSize(_gpuLastW, _gpuLastH);
            }
            catch { }
        }

        void HandleDecodedCpuFrame(byte[] rgbData, int w, int h)
        {
            if (_presenter == null) return;
            if (!_presenter.TryPresentFromCpu(rgbData, w, h)) return;
            _frameCount++;
            Interlocked.Increment(ref _renderedFrameCount);
            Interlocked.Exchange(ref _lastRenderedMs, Environment.TickCount64);
            NoteFramePresented();
            // Request the render on the UI thread — D3D11Image does its work there.
            try { Dispatcher.BeginInvoke(() => { try { GpuD3D11Image.RequestRender(); } catch { } }); } catch { }
        }

        // Called by D3D11Image for every render pass, always from the UI thread.
        void OnD3D11ImageRender(IntPtr surfaceNativePtr, bool isNewSurface)
        {
            var p = _presenter;
            if (p == null || surfaceNativePtr == IntPtr.Zero) return;
            // Multi-window ON: draw only the main remote monitor; the extra monitors are
            // their own windows, each filled here with its slice of the same frame.
            if (_mainCrop is { } mc && _gpuLastW > 0 && _gpuLastH > 0)
            {
                int w = _gpuLastW, h = _gpuLastH;
                // The cropped region is rounded to whole source pixels and kept at least 1x1.
                int x0 = (int)Math.Round(mc.X * w), y0 = (int)Math.Round(mc.Y * h);
                int w2 = Math.Max(1, (int)Math.Round(mc.W * w)), h2 = Math.Max(1, (int)Math.Round(mc.H * h));
                p.CopyRegionToSurface(surfaceNativePtr, x0, y0, w2, h2);
                foreach (var win in _monitorWindows) win.RenderGpuFrame(p, w, h);
            }
            else
            {
                p.CopyToSurface(surfaceNativePtr);
            }
            // The GPU image is swapped in for the CPU image only once, on the first new surface.
            if (isNewSurface && !_gpuOverlayVisible)
            {
                GpuDisplayImage.Visibility = Visibility.Visible;
                DisplayImage.Visibility = Visibility.Collapsed;
                _gpuOverlayVisible = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    Log($"[D3D11] GpuDisplayImage post-layout size=" +
                        $"{GpuDisplayImage.ActualWidth}x{GpuDisplayImage.ActualHeight}, " +
                        $"VideoHost={VideoHost.ActualWidth}x{VideoHost.ActualHeight}");
                });
            }
        }

        void DisposeD3D11Presenter()
        {
            try { DetachD3D11ImageRender(); } catch { }
            try { CloseMonitorWindows(); } catch { }
            try { if (GpuDisplayImage != null) GpuDisplayImage.Visibility = Visibility.Collapsed; } catch { }
            _gpuOverlayVisible = false;
            _gpuLastW = 0; _gpuLastH = 0;
            if (_presenter != null)
            {
                try { _presenter.SurfaceResized -= OnPresenterSurfaceResized; } catch { }
                _presenter.Dispose();
                _presenter = null;
            }
        }

        /// <summary>
        /// Kept separate and not inlined so touching the interop type can't break the caller's
        /// method if the assembly fails to load.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DetachD3D11ImageRender()
        {
            if (GpuD3D11Image != null) GpuD3D11Image.OnRender = null;
        }

        // ---- File drop (drag & drop analog of Ctrl+V) ----
        // Files dropped from Explorer on the viewer are forwarded to the host, provided
        // the host reports file clipboard support, the clipboard channel is open and
        // the video view is showing.
        bool CanDropOnRemote(DragEventArgs e)
        {
            if (!_hostFileClipboard || _localDragOutRunning || VideoHost.Visibility != Visibility.Visible) return false;
            var dc = _clipboardDc;
            if (dc == null || dc.readyState != RTCDataChannelState.open) return false;
            return e.Data.GetDataPresent(DataFormats.FileDrop);
        }

        string? DragRefusalReason(DragEventArgs e)
        {
            if (_localDragOutRunning) return "our own drag-out";
            if (!_hostFileClipboard) return "host hasn't reported file support (caps)";
            if (VideoHost.Visibility != Visibility.Visible) return "Files tab is showing";
            var dc = _clipboardDc;
            if (dc == null || dc.readyState != RTCDataChannelState.open) return "clipboard channel not open";
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return "not a file drag";
            return null;
        }

        void Window_DragEnter(object sender, DragEventArgs e)
        {
            // A drag that was over the viewer a moment ago is still the same drag.
            if (Environment.TickCount64 - _lastDragOverTick < 500) { Window_DragOver(sender, e); return; }
            // Any of these flags still set on a fresh enter means an earlier drag ended without a
            // clean leave; it is noted in the log and cleared below.
            bool staleDragState = _dragRefusalLogged || _dropHelperInside || (_liveDrag != null && !_localDragOutRunning);
            _dragRefusalLogged = false;   // new drag, new trail
            if (_dropHelperInside) DragImageLeave();
            if (!_localDragOutRunning && _liveDrag != null) EndLiveDrag(false);
            if (!_localDragOutRunning)
            {
                int fileCount = (e.Data.GetData(DataFormats.FileDrop) as string[])?.Length ?? 0;
                Log($"[DragDrop] Drag entered the viewer: {fileCount} file(s){(staleDragState ? " (cleared state left by an earlier drag)" : "")}");
            }
            Window_DragOver(sender, e);
        }

        void Window_DragOver(object sender, DragEventArgs e)
        {
            if (!_dragRefusalLogged)
            {
                var refusal = DragRefusalReason(e);
                if (refusal is not null) { _dragRefusalLogged = true; Log("[DragDrop] Drag refused over the viewer: " + refusal); }
            }
            bool canDrop = CanDropOnRemote(e);
            // A file drag while access is locked still shows the copy cursor even though it can't
            // be forwarded.
            bool lockedFileDrag = !canDrop && _cbiLocked && VideoHost.Visibility == Visibility.Visible
                && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = canDrop || lockedFileDrag ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            _lastDragOverTick = Environment.TickCount64;
            DragImageOver(e);
            if (!canDrop) return;
            if (_liveDrag == null && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) StartLiveDrag(files);
            long now = Environment.TickCount64;
            // Pointer moves are throttled to one per 16 ms, about 60 per second, to avoid flooding
            // the channel during a hover.
            if (now - _lastDragHoverMoveTick >= 16) { _lastDragHoverMoveTick = now; MovePointerToDropPoint(e); }
        }

        void Window_DragLeave(object? sender, DragEventArgs? e)
        {
            // A Leave only ends the drag if no DragOver follows within 150 ms — moving
            // between child elements fires Leave before the next Over.
            long leftAt = Environment.TickCount64;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Any DragOver after the leave means the pointer is still over the viewer, so the
                // drag is kept.
                if (_lastDragOverTick > leftAt) return;
                _dragRefusalLogged = false;
                DragImageLeave();
                EndLiveDrag(false);
            };
            timer.Start();
        }

    }
}

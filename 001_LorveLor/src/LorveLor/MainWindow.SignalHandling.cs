/*
 * Builds the viewer's secret-key dialog and routes the server's signaling messages into status
 * text, WebRTC offers and ICE candidates, and the browse client. Every UI change goes through
 * Dispatcher.InvokeAsync so the window's controls are touched only on their own thread, whatever
 * thread delivered the message. Subscribing to a sender waits until any pending secret-key check
 * is done, then sends at most one subscribe per sender id. The FFmpeg probe picks a folder holding
 * the decode libraries before the hardware decoder is built; on any failure the decoder stays null
 * and the software decode path is used.
 */
#nullable disable
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FFmpeg.AutoGen;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;

namespace LorveLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a dark modal that only collects the sender PC's secret key, styled
    /// to match the EvsarixIt viewer. Returns null when the user cancels, or the
    /// typed key when the user confirms.
    /// </summary>
    private string? PromptForSecretKey(string message)
    {
        // The dialog is owned by the main window and centred on it, and its height follows its
        // content, so long messages make it taller rather than clipping.
        var dialog = new Window
        {
            Title = "EvsarixIt — Secret Key",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Background = EvsarixBg,
        };
        // If copying the main window's icon throws, the dialog simply shows without that icon.
        try { dialog.Icon = Icon; } catch { }

        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };

        // Icon badge.
        var badge = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            Background = new SolidColorBrush(Color.FromArgb(56, 0x7C, 0x5B, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 0x7C, 0x5B, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "🔐",
                FontSize = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        panel.Children.Add(badge);

        panel.Children.Add(new TextBlock
        {
            Text = "Secret Key Required",
            Foreground = EvsarixText,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        });

        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = EvsarixMuted,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
        });

        var keyBox = new PasswordBox
        {
            Padding = new Thickness(10, 8, 10, 8),
            Background = EvsarixPanel2,
            Foreground = EvsarixText,
            CaretBrush = EvsarixText,
            BorderBrush = EvsarixBorder,
            BorderThickness = new Thickness(1),
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 18),
        };
        panel.Children.Add(keyBox);

        // Only the Authenticate handler sets this flag, so closing with the title bar, Esc or
        // Cancel all count as a cancel.
        bool accepted = false;
        var cancel = MakeDialogButton("Cancel", primary: false);
        // IsCancel makes Esc close the dialog, and IsDefault on the other button makes Enter
        // accept it.
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 10, 0);
        cancel.Click += (_, _) => dialog.Close();

        var ok = MakeDialogButton("Authenticate", primary: true);
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            accepted = true;
            dialog.Close();
        };

        // Equal-width columns so Cancel and Authenticate render the same size.
        var buttonRow = new Grid();
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(cancel, 0);
        Grid.SetColumn(ok, 1);
        buttonRow.Children.Add(cancel);
        buttonRow.Children.Add(ok);
        panel.Children.Add(buttonRow);

        dialog.Content = panel;
        // Focus is set once the box is loaded, so the user can type the key right away.
        keyBox.Loaded += (_, _) => keyBox.Focus();
        // ShowDialog blocks until the dialog closes, so the result below is read only after the
        // user has decided.
        dialog.ShowDialog();

        // An accepted but empty password also returns null, so callers see it the same way as a
        // cancel.
        return accepted && keyBox.Password.Length > 0 ? keyBox.Password : null;
    }

    /// <summary>
    /// Builds a button whose whole look comes from a rounded Border set as its content: the primary
    /// style uses the accent fill with white semi-bold text, the other uses the second panel colour
    /// with normal text.
    /// </summary>
    private Button MakeDialogButton(string text, bool primary)
    {
        // Because of the bare template, the button's own Background, BorderThickness and Padding
        // are not drawn, and only the Border in Content is visible.
        return new Button
        {
            Content = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = primary ? EvsarixAccent : EvsarixPanel2,
                BorderBrush = primary ? EvsarixAccent : EvsarixBorder,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = primary ? System.Windows.Media.Brushes.White : EvsarixText,
                    FontSize = 14,
                    FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 9, 0, 9)
                }
            },
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = BuildBareButtonTemplate()
        };
    }

    /// <summary>
    /// A plain Button that hosts exactly one ContentPresenter (our custom
    /// rounded <see cref="Border"/>) and adds nothing of its own — no native
    /// chrome, padding or dashed focus rectangle. The button's <c>Content</c> is
    /// the rounded Border itself.
    /// </summary>
    private static ControlTemplate BuildBareButtonTemplate()
    {
        // Stretching the presenter makes the rounded Border fill the whole button, so both buttons
        // fill their equal star-width columns.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);

        return new ControlTemplate(typeof(Button))
        {
            VisualTree = presenter
        };
    }

    /// <summary>
    /// Handles one decoded signaling message, keyed by its type string; message types not listed
    /// here are only logged. Any exception thrown while reading the message, such as a missing
    /// "type" or "sdp" property in a signal, is caught and logged rather than passed to the caller.
    /// </summary>
    private void OnFirebaseMessage(string type, JsonElement msg)
    {
        try
        {
            // The inner signal type is read only for logging, so an ss_signal offer is logged as
            // "ss_signal/offer".
            string? sigType = null;
            if (type == "ss_signal" && msg.TryGetProperty("signal", out var sigEl) &&
                sigEl.ValueKind == JsonValueKind.Object && sigEl.TryGetProperty("type", out var sigTypeEl))
            {
                sigType = sigTypeEl.GetString();
            }
            Log(sigType == null ? $"FB recv: {type}" : $"FB recv: {type}/{sigType}");

            switch (type)
            {
                case "ss_subscribed":
                    // The host platform is recorded before the status changes, as soon as the
                    // subscription is confirmed.
                    CaptureHostPlatform(msg);
                    _ = Dispatcher.InvokeAsync(() =>
                        StatusText.Text = "Connected. Waiting for the screen to start…");
                    break;
                case "ss_error":
                    {
                        string message = msg.TryGetProperty("message", out var se) ? se.GetString() : "Unknown error";
                        // The server's own error text is shown only in connect-by-id mode and only
                        // when it is not blank; every other case gets the generic reconnect hint.
                        string shown = _connectById && !string.IsNullOrWhiteSpace(message)
                            ? message : "Couldn’t connect. Tap Reconnect.";
                        _ = Dispatcher.InvokeAsync(() => StatusText.Text = shown);
                        Log($"Firebase signaling error: {message}");
                        break;
                    }
                case "cbi_unattended":
                    {
                        string? umsg = msg.TryGetProperty("message", out var um) ? um.GetString() : null;
                        _ = Dispatcher.InvokeAsync(() =>
                            StatusText.Text = string.IsNullOrWhiteSpace(umsg)
                                ? "This PC isn't available right now. Tap Reconnect to try again."
                                : umsg);
                        break;
                    }
                case "cbi_locked":
                    {
                        string? lockMsg = msg.TryGetProperty("message", out var lk) ? lk.GetString() : null;
                        Log($"[ConnectById] host locked a premium feature: {lockMsg}");
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            // The message box and the status change run together in one dispatched
                            // call, so the status line is set only after the user closes the box.
                            MessageBox.Show(this,
                                string.IsNullOrWhiteSpace(lockMsg)
                                    ? "This computer has locked that feature on this Connect by ID session."
                                    : lockMsg,
                                "EvsarixIt — host locked a feature",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            StatusText.Text =
                                "Stopped: file browser, terminal, and uninstall are locked in Trust mode. Reconnect to adjust.";
                        });
                        break;
                    }
                case "ss_sender_stopped":
                    _ = Dispatcher.InvokeAsync(HandleSenderStopped);
                    break;
                case "ss_signal":
                    if (!msg.TryGetProperty("signal", out var sig)) break;
                    var signalType = sig.GetProperty("type").GetString();
                    switch (signalType)
                    {
                        case "offer":
                            // Relay settings carried with the offer are applied before the offer
                            // itself is handled.
                            ApplyServerRelayIfPresent(sig);
                            HandleOffer(sig.GetProperty("sdp").GetString()!);
                            break;
                        case "ice-candidate":
                            var cand = sig.GetProperty("candidate").GetString();
                            // A missing sdpMid defaults to "0" and a missing sdpMLineIndex to 0.
                            var mid = sig.TryGetProperty("sdpMid", out var m) ? m.GetString() : "0";
                            var idx = sig.TryGetProperty("sdpMLineIndex", out var i) ? (ushort)i.GetInt32() : (ushort)0;
                            // A candidate is dropped when no peer connection exists yet or the
                            // candidate text is empty.
                            if (_pc is not null && !string.IsNullOrEmpty(cand))
                                _pc.addIceCandidate(new RTCIceCandidateInit { candidate = cand, sdpMid = mid, sdpMLineIndex = idx });
                            break;
                    }
                    break;
                case "browse_signal":
                    // The sender asked for directory data or a file; hand the whole
                    // signal to the browse client without waiting for it.
                    if (_browse is not null && msg.TryGetProperty("signal", out var bsig) &&
                        bsig.ValueKind == JsonValueKind.Object)
                    {
                        // Clone gives an element that stays valid after the parsed document behind
                        // this message is gone, which matters because the browse task is not
                        // awaited and may run after this method returns.
                        _ = _browse.HandleSignalAsync(bsig.Clone());
                    }
                    break;
                case "browse_disconnected":
                    // Browsing is over; stop the session.
                    string brReason = msg.TryGetProperty("reason", out var brr) ? (brr.GetString() ?? "") : "";
                    _browse?.HandleDisconnected(brReason);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log($"OnFirebaseMessage error: {ex.Message}");
        }
    }

    /// <summary>
    /// Spread render-size reports over a few seconds: one report now, then one
    /// every 500 ms until eight reports have been made.
    /// </summary>
    private void StartRenderSizeReportBurst()
    {
        // Setting the count to 8 gives eight reports in all: one now, then one on each tick while
        // the decremented count is still above zero (7 down to 1), and the timer stops on the
        // eighth tick, about 4 seconds later.
        _renderSizeBurstReportsRemaining = 8;
        // The last-reported width, height and time are zeroed before every report in the burst,
        // both here and in the tick handler.
        _lastReportedRenderW = 0;
        _lastReportedRenderH = 0;
        _lastRenderSizeReportMs = 0;
        ReportRenderSizeToSender();

        // The timer and its Tick handler are created only once, so later bursts reuse them instead
        // of adding more handlers.
        if (_renderSizeBurstTimer is null)
        {
            _renderSizeBurstTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _renderSizeBurstTimer.Tick += (_, _) =>
            {
                if (--_renderSizeBurstReportsRemaining <= 0)
                {
                    _renderSizeBurstTimer!.Stop();
                    return;
                }
                _lastReportedRenderW = 0;
                _lastReportedRenderH = 0;
                _lastRenderSizeReportMs = 0;
                ReportRenderSizeToSender();
            };
        }
        // Stopping and restarting restarts the 500 ms interval, so a new burst called during a
        // running one begins its ticks from now.
        _renderSizeBurstTimer.Stop();
        _renderSizeBurstTimer.Start();
    }

    // ─────────────────────────────────────────────────────────────────
    //  HW Video Decoder Probe (FFmpeg + D3D11VA hardware decode)
    // ─────────────────────────────────────────────────────────────────

    // Not inlined so FFmpeg.AutoGen is only loaded once this method runs;
    // a missing optional DLL then ends up as a log line instead of a crash.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryInitHwDecoder()
    {
        try
        {
            // Log whether FFmpeg.AutoGen.dll is present in the app folder.
            string ffmpegPath = Path.Combine(AppContext.BaseDirectory, "FFmpeg.AutoGen.dll");
            Log($"HW decoder probe: FFmpeg.AutoGen.dll {(File.Exists(ffmpegPath) ? "FOUND" : "MISSING")} at {ffmpegPath}");

            // The presenter is set up first because the decoder is built with it.
            TryInitD3D11Presenter();
            // The codec string follows _useHevc, and _hwDecoderIsHevc records which codec this
            // decoder instance was built for.
            _hwDecoder = new HwAcceleratedH264Decoder(_presenter, Log, _useHevc ? "hevc" : "h264");
            _hwDecoderIsHevc = _useHevc;
            ResetHwDecodeFallbackState();
            Log($"HW {(_useHevc ? "HEVC" : "H.264")} decoder ready: {_hwDecoder.DecoderName} (hwaccel={_hwDecoder.IsHardwareAccelerated}, sharedD3D11={_hwDecoder.IsSharedD3D11}).");
            // Three outcomes: a decoder not bound to shared D3D11 gets a separate native video
            // window, the software-render override keeps the WPF bitmap path, and a shared-D3D11
            // decoder needs neither.
            if (!_hwDecoder.IsSharedD3D11 && !_forceSoftwareRender)
            {
                // The decoder delivers CPU frames; use the HwndHost D3D11 video window for them.
                Log("HW decoder did not bind to shared D3D11; creating HwndHost D3D11 video window for CPU frames.");
                TryInitD3D11VideoWindow();
            }
            else if (_forceSoftwareRender)
            {
                Log("Software render override active; using WPF WriteableBitmap instead of D3D11 video window.");
            }
        }
        catch (FileNotFoundException fnf)
        {
            // Each failure branch leaves _hwDecoder null, which is what sends later frames down
            // the software decode path.
            _hwDecoder = null;
            Log($"HW H.264 decoder unavailable: required assembly missing ({fnf.FileName ?? fnf.Message}). Falling back to software DecodeVideo.");
        }
        catch (TypeLoadException tle)
        {
            _hwDecoder = null;
            Log($"HW H.264 decoder unavailable: TypeLoadException ({tle.Message}). Falling back to software DecodeVideo.");
        }
        catch (Exception ex)
        {
            _hwDecoder = null;
            Log($"HW H.264 decoder unavailable, falling back to software DecodeVideo: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the native D3D11 video window, connects its mouse, keyboard and text events to the
    /// viewer's input handlers, and puts it in place of the WPF image elements.
    /// </summary>
    private void TryInitD3D11VideoWindow()
    {
        try
        {
            _d3d11VideoWindow = new D3D11VideoWindow(Log);
            _d3d11VideoWindow.NativeMouseMove += D3D11VideoWindow_MouseMove;
            _d3d11VideoWindow.NativeMouseButton += D3D11VideoWindow_MouseButton;
            _d3d11VideoWindow.NativeMouseWheel += D3D11VideoWindow_MouseWheel;
            _d3d11VideoWindow.NativeKeyDown += D3D11VideoWindow_KeyDown;
            // A key release goes to the viewer's hotkeys first and is sent on as a key-up only
            // when no hotkey claimed it.
            _d3d11VideoWindow.NativeKeyUp += vk =>
            {
                if (!TryHandleViewerHotkeyUp(vk))
                    SendD3D11KeyState(vk, false);
            };
            _d3d11VideoWindow.NativeTextInput += D3D11VideoWindow_TextInput;
            D3D11WindowHost.Child = _d3d11VideoWindow;
            // The host stays collapsed while the first frame is still awaited, so an empty window
            // is not shown.
            D3D11WindowHost.Visibility = _awaitingFirstFrame ? Visibility.Collapsed : Visibility.Visible;
            DisplayImage.Visibility = Visibility.Collapsed;
            GpuDisplayImage.Visibility = Visibility.Collapsed;

            Log("[D3D11VideoWindow] HwndHost video window created successfully");
        }
        catch (Exception ex)
        {
            Log($"[D3D11VideoWindow] Failed to create HwndHost window: {ex.Message}");
            // A window that was partly built before the failure is disposed and cleared, so the
            // WPF image path stays in use.
            _d3d11VideoWindow?.Dispose();
            _d3d11VideoWindow = null;
        }
    }

    /// <summary>
    /// Picks a folder holding the four required FFmpeg libraries, points native DLL loading and
    /// FFmpeg.AutoGen at it, and then initialises FFmpeg. It returns false with the exception
    /// message in error only when initialisation fails for a reason other than the tolerated
    /// avdevice/avformat/avfilter load error.
    /// </summary>
    private static bool TryInitFFmpeg(out string error)
    {
        error = "";
        string exeDir = AppContext.BaseDirectory;
        string cwd = Environment.CurrentDirectory;
        string[] required =
        {
            "avcodec-61.dll","avutil-59.dll","swresample-5.dll","swscale-8.dll"
        };
        // The working folder is tried before the exe folder, unless the two are the same path,
        // compared ignoring case and a trailing backslash, in which case only one is probed.
        string[] candidates = string.Equals(exeDir.TrimEnd('\\'), cwd.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            ? new[] { exeDir }
            : new[] { cwd, exeDir };

        string? chosen = null;
        foreach (string dir in candidates)
        {
            Log("FFmpeg probe dir: " + dir);
            var present = new System.Collections.Generic.List<string>();
            var missing = new System.Collections.Generic.List<string>();
            foreach (string d in required)
            {
                string full = System.IO.Path.Combine(dir, d);
                if (System.IO.File.Exists(full))
                {
                    var fi = new System.IO.FileInfo(full);
                    present.Add($"{d} ({fi.Length} bytes)");
                }
                else missing.Add(d);
            }
            Log("  present: [" + string.Join(", ", present) + "]");
            if (missing.Count > 0) Log("  missing: [" + string.Join(", ", missing) + "]");
            // The first folder with all four files wins, but later folders are still probed and
            // logged for diagnosis.
            if (missing.Count == 0 && chosen is null) chosen = dir;
        }
        // When no folder has the full set, the exe folder is used anyway, and the real failure
        // then shows up in Initialise.
        chosen ??= exeDir;
        Log("FFmpeg chosen dir: " + chosen);

        // Failures in either setting are ignored, so initialisation still goes ahead.
        try { _ = SetDllDirectory(chosen); } catch { }
        try { ffmpeg.RootPath = chosen; } catch { }

        // A DllNotFoundException for avdevice/avformat/avfilter is not fatal: the
        // decode path does not need those libraries. Any other Initialise failure
        // aborts the init.
        try
        {
            FFmpegInit.Initialise(FfmpegLogLevelEnum.AV_LOG_WARNING, chosen);
            Log("FFmpegInit.Initialise OK.");
            return true;
        }
        catch (DllNotFoundException ex) when (IsBenignAvDeviceFailure(ex))
        {
            Log($"FFmpegInit.Initialise: ignoring expected avdevice/avformat/avfilter load failure ({ex.Message.Split('\n')[0]}). Decode path is unaffected.");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Log($"FFmpegInit.Initialise failed: {ex}");
            Log($"Hint: process={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}; ensure FFmpeg DLLs match.");
            return false;
        }
    }

    /// <summary>
    /// Walks the exception and its inner exceptions, and returns true as soon as any message names
    /// avdevice, avformat or avfilter, compared ignoring case.
    /// </summary>
    private static bool IsBenignAvDeviceFailure(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            string m = cur.Message ?? "";
            if (m.Contains("avdevice", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("avformat", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("avfilter", StringComparison.OrdinalIgnoreCase))
                return true;
            if (cur.InnerException is null) break;
        }
        return false;
    }

    /// <summary>
    /// Refresh the status line unless a frame has already been rendered.
    /// </summary>
    private void SetWaitingStatus(string text)
    {
        // Interlocked.Read gives an atomic read of the 64-bit first-frame time; any non-zero value
        // means a frame has arrived, and the status is then left alone.
        if (Interlocked.Read(ref _firstFrameReceivedMs) != 0)
            return;
        _ = Dispatcher.InvokeAsync(() => StatusText.Text = text);
    }

    /// <summary>
    /// Sends ss_subscribe for one sender id, unless the id is blank, a secret-key check is still
    /// pending, or that same sender was already subscribed.
    /// </summary>
    private async Task SubscribeToSenderOnce(string senderId)
    {
        if (string.IsNullOrWhiteSpace(senderId))
            return;
        // Hold off until the account secret is verified.
        if (_wsSecretGatePending)
        {
            // Only the latest sender id is kept while waiting, so the subscribe can be sent once
            // the key is verified.
            _pendingSecretSenderId = senderId;
            Log("Deferring subscribe to " + senderId + " until the secret key is verified");
            return;
        }
        // The match is case-sensitive, so a different sender id starts a new subscription.
        if (_subscribeSent && string.Equals(_senderId, senderId, StringComparison.Ordinal))
        {
            Log("Subscribe skipped; already subscribed to sender: " + senderId);
            return;
        }

        _senderId = senderId;
        // The flag is set before the await, so a second call for the same sender made while the
        // send is still in progress is skipped.
        _subscribeSent = true;
        ResetQualityModeToAuto();
        Log("Subscribing to sender: " + _senderId);
        await SendWsMessage(JsonSerializer.Serialize(new
        {
            type = "ss_subscribe",
            senderId = _senderId,
            viewer = Environment.MachineName,
            platform = "windows"
        }));
    }

    /// <summary>
    /// The host PC is protected with a secret key and it needs it before
    /// it will relay a connect request. Auto-sends the remembered key
    /// on the first attempt.
    /// </summary>
    private void HandleWsSecretKeyRequired(bool isRetry, int attemptsLeft)
    {
        // The remembered key is sent without asking only on the first attempt; a retry means it
        // was rejected, so the user is prompted.
        if (!isRetry && !string.IsNullOrEmpty(_accountSecretKey))
        {
            _ = Dispatcher.InvokeAsync(() => StatusText.Text = "Verifying secret key…");
            _ = SendWsSecretKey(_accountSecretKey!);
            return;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            // For example, a retry with attemptsLeft 1 shows "Wrong secret key. 1 attempt left.
            // Try again:", and with 0 it leaves out the count.
            string message = isRetry
                ? $"Wrong secret key." +
                  (attemptsLeft > 0 ? $" {attemptsLeft} attempt{(attemptsLeft == 1 ? "" : "s")} left." : "") +
                  " Try again:"
                : "This PC is protected with a secret key. Enter it to continue:";
            string? key = PromptForSecretKey(message);
            // Both a cancel and an empty key end here, and nothing is sent to the server.
            if (string.IsNullOrEmpty(key))
            {
                // User cancelled.
                StatusText.Text = "Connection cancelled — this PC requires a secret key.";
                return;
            }

            // The typed key is kept so later first attempts can send it without asking.
            _accountSecretKey = key;
            StatusText.Text = "Verifying secret key…";
            _ = SendWsSecretKey(key);
        });
    }

    private Task SendWsSecretKey(string key)
    {
        return SendWsMessage(JsonSerializer.Serialize(new
        {
            type = "secret_key",
            key = key
        }));
    }

    /// <summary>
    /// Applies the relay (TURN) settings the server sends along with a signal, if any.
    /// </summary>
    private static void ApplyServerRelayIfPresent(JsonElement signal)
    {
        // A signal without a "relay" object leaves the relay settings unchanged.
        if (!signal.TryGetProperty("relay", out var relay) || relay.ValueKind != JsonValueKind.Object)
            return;

        // Each field is used only when its JSON kind matches; otherwise null is passed for that
        // field.
        string? host = relay.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String
            ? h.GetString()
            : null;
        int? port = relay.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt32()
            : null;
        string? username = relay.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String
            ? u.GetString()
            : null;
        string? credential = relay.TryGetProperty("credential", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString()
            : null;

        RelayServerConfig.ApplyServerProvided(host, port, username, credential);
    }

    /// <summary>
    /// Returns the value of the first a=ice-ufrag line in an SDP, trimmed: for
    /// "a=ice-ufrag:abcd\r\n" it returns "abcd". It returns null for a null or empty SDP or when
    /// the line is absent.
    /// </summary>
    private static string? ExtractIceUfrag(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp))
            return null;
        const string needle = "a=ice-ufrag:";
        var idx = sdp.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
            return null;
        var start = idx + needle.Length;
        var end = sdp.IndexOfAny(new[] { '\r', '\n' }, start);
        // If the ufrag is on the last line with no line ending, the value runs to the end of the
        // text.
        if (end < 0)
            end = sdp.Length;
        return sdp[start..end].Trim();
    }
}

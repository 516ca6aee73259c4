/*
 * Bridges files, pointer input and the clipboard between this viewer and a remote PC over the
 * clipboard data channel. Files dropped on the video picture are staged as a virtual offer under a
 * directory the host supplies. A drag_begin message then starts a drag on the host, and drag_end
 * later drops or cancels it. Pressing the left button on the remote asks the host to prepare a
 * drag-out, which is started once the pointer leaves the window with the button still held. The
 * shell's drag-image helper, the draw overlay, the eye-care toggle and incoming file-clipboard
 * messages are handled here too. The shared state is _liveDrag, _offersByStage, _dropHelperInside
 * and the per-press drag-out flags.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using GarteNo;
using SIPSorcery.Net;
using Evsarix.Chat;
using Evsarix.Draw;
using System.Threading;
using System.Windows.Interop;

namespace LorveLor;

public partial class MainWindow
{
    // Files dropped on the video image are handed to the remote PC's own drag and drop.
    private void Window_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        _dragRefusalLogged = false;
        // This runs before any early return, so the shell helper's drag image comes down whichever
        // branch follows.
        DragImageDrop(e);
        // With the lock on and the video host shown, file drops are refused. Any live drag is
        // cancelled so the host is not left mid-drag.
        if (_cbiLocked && VideoHost.Visibility == Visibility.Visible && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            EndLiveDrag(false);
            CbiBlocks("Dragging files onto the PC");
            return;
        }
        // A drop needs a non-empty FileDrop string array. Anything else cancels the live drag
        // without contacting the host further.
        if (!CanDropOnRemote(e) || e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            EndLiveDrag(false);
            return;
        }
        e.Effects = DragDropEffects.Copy;
        // The remote pointer must sit where the files were released so the host drops them there.
        // A release off the picture cancels instead.
        if (!MovePointerToDropPoint(e))
        {
            EndLiveDrag(false);
            ShowFileClipStatus("Drop the files on the remote screen", null, false, null, null, 4000);
            return;
        }
        Log($"[DragDrop] {files.Length} item(s) dropped on the remote screen");
        // When no live drag exists yet, one is started here so that EndLiveDrag(true) has a drag
        // to finish. FinishLiveDragAsync waits on its Begun task before sending drag_end.
        if (_liveDrag == null)
        {
            StartLiveDrag(files);
        }
        EndLiveDrag(true);
    }

    /// <summary>
    /// _liveDrag is set synchronously, before the async start runs, so a following EndLiveDrag
    /// finds it. Begun carries whether the start succeeded.
    /// </summary>
    private void StartLiveDrag(string[] files)
    {
        LiveDrag ld = new LiveDrag();
        _liveDrag = ld;
        ld.Begun = BeginLiveDragAsync(ld, files);
    }

    /// <summary>
    /// Returns true once drag_begin has been sent and its reply task stored in ld.Result. Returns
    /// false after showing a status when the selection holds no files or any step throws.
    /// </summary>
    private async Task<bool> BeginLiveDragAsync(LiveDrag ld, string[] tops)
    {
        try
        {
            if (DragImage.Log == null)
            {
                DragImage.Log = line => Log(line);
            }
            DragImage.Picture image = DragImage.FromSelection(tops, 96);
            // Walking the selection runs on the thread pool so that large folders do not block the
            // UI thread.
            var (batches, items, count, total) = await Task.Run(() => BuildOffer(tops));
            if (count == 0)
            {
                ShowFileClipStatus("Nothing to drop — the folders are empty", null, false, null, null, 4000);
                return false;
            }
            ld.Count = count;
            ld.Total = total;
            // The offer is registered under the stage directory the host returns, so later pulls
            // and cancels keyed by stage can find it.
            string stage = await RequestStageDirAsync(CancellationToken.None, "drop");
            ld.Stage = stage;
            _offersByStage[stage] = new VirtualOffer("drop:" + stage, stage, ToStageBatches(stage, batches), count, total);
            if (_firebase != null || (_lanFastPath && !string.IsNullOrEmpty(_accessToken)))
            {
                EnsureBrowseClient();
            }
            string json = JsonSerializer.Serialize(new { type = "drag_begin", id = ld.Id, stage, items, image });
            // 921600 is 900 × 1024 bytes. A larger drag_begin message is not sent; the IOException
            // falls into the catch below, which shows its message to the user.
            if (Encoding.UTF8.GetByteCount(json) > 921600)
            {
                throw new IOException("too many files — use the Files tab");
            }
            // This task is deliberately not awaited here. Both WatchEarlyFailureAsync and
            // FinishLiveDragAsync await this same task for the host's final effect.
            ld.Result = AwaitClipboardReplyAsync(ld.Id, json, CancellationToken.None, 900000);
            Log($"[DragDrop] Host drag started for {count} file(s) ({stage})");
            _ = WatchEarlyFailureAsync(ld);
            return true;
        }
        catch (Exception ex)
        {
            Log("[DragDrop] Starting the host drag failed: " + ex.Message);
            ShowFileClipStatus("Couldn't drag the files to the remote PC: " + ex.Message, null, false, null, null, 6000);
            return false;
        }
    }

    // The remote's drag ended without reaching a target while ours is still live. A couple of
    // restarts cover a raced mouse-up; after that the failure is shown instead.
    private async Task WatchEarlyFailureAsync(LiveDrag ld)
    {
        try
        {
            var (_, error, effect) = await ld.Result;
            // Nothing is done if another drag has replaced this one or the host reported a real
            // effect.
            if (_liveDrag != ld || effect != DROPEFFECT_NONE)
            {
                return;
            }
            Log($"[DragDrop] Host drag ended early ({error ?? "no reason"}); restart #{_liveDragRestarts + 1}");
            // NotSent is taken as an offer nothing has pulled yet, so it can be dropped; one
            // already being pulled stays registered.
            if (ld.Stage != null && _offersByStage.TryGetValue(ld.Stage, out var offer) && offer.State == VirtualOffer.NotSent)
            {
                _offersByStage.Remove(ld.Stage);
            }
            // The counter is post-incremented, so values 0, 1 and 2 pass: three early endings just
            // clear _liveDrag so a new drag can begin. The fourth shows the failure. EndLiveDrag
            // sets the counter back to 0.
            if (_liveDragRestarts++ < 3)
            {
                _liveDrag = null;
                return;
            }
            ShowFileClipStatus("Couldn't start the drag on the remote PC — try dragging again", null, false, null, null, 5000);
        }
        catch { }
    }

    /// <summary>
    /// _liveDrag is cleared before finishing, so a new drag can start while the old one's result is
    /// still awaited. The restart count is reset even when no drag is live.
    /// </summary>
    private void EndLiveDrag(bool drop)
    {
        _liveDragRestarts = 0;
        LiveDrag? ld = _liveDrag;
        if (ld == null)
        {
            return;
        }
        _liveDrag = null;
        _ = FinishLiveDragAsync(ld, drop);
    }

    private async Task FinishLiveDragAsync(LiveDrag ld, bool drop)
    {
        // If the start failed or never stored a reply task, the host has no drag to end, so no
        // drag_end is sent.
        if (!await ld.Begun || ld.Result == null)
        {
            return;
        }
        SendClipboardJson(new { type = "drag_end", id = ld.Id, drop });
        Log("[DragDrop] Host drag " + (drop ? "drop" : "cancel") + " sent");
        if (drop)
        {
            ShowFileClipStatus("Dropping " + Describe(ld.Count, ld.Total) + " on the remote PC…", null, false, null, null, 0);
        }
        try
        {
            var (_, error, effect) = await ld.Result;
            Log($"[DragDrop] Host drag result effect={effect} error={error ?? "none"}");
            VirtualOffer? offer = ld.Stage != null && _offersByStage.TryGetValue(ld.Stage, out var found) ? found : null;
            // No effect means no target on the host took the files. An offer still in NotSent was
            // never pulled, so it is unregistered. Only a real drop tells the user.
            if (effect == DROPEFFECT_NONE)
            {
                if (offer != null && offer.State == VirtualOffer.NotSent)
                {
                    _offersByStage.Remove(ld.Stage!);
                }
                if (drop)
                {
                    ShowFileClipStatus("The remote PC didn't take the files: " + (error ?? "nothing there accepts a drop"), null, false, null, null, 6000);
                }
                return;
            }
            // The success line is written only while the offer is still NotSent and the status
            // still reads "Dropping", so it replaces just the line set above.
            if (offer != null && offer.State == VirtualOffer.NotSent && FileClipText.Text.StartsWith("Dropping"))
            {
                ShowFileClipStatus("Dropped " + Describe(ld.Count, ld.Total) + " on the remote PC", null, false, null, null, 3000);
            }
        }
        catch (Exception ex)
        {
            Log("[DragDrop] Host drag result failed: " + ex.Message);
            if (drop)
            {
                ShowFileClipStatus("Couldn't drop the files: " + ex.Message, null, false, null, null, 6000);
            }
        }
    }

    // Puts the remote pointer where the files were released; false when that is off the picture.
    private bool MovePointerToDropPoint(DragEventArgs e)
    {
        // Two video paths exist. For the WPF image, the bounds include the right and bottom edges.
        // For the D3D11 child window, client coordinates are exclusive: in a 1280×720 client, x =
        // 1280 is rejected.
        if (GpuDisplayImage.Visibility == Visibility.Visible || DisplayImage.Visibility == Visibility.Visible)
        {
            Image image = ActiveVideoImage;
            Point p = e.GetPosition(image);
            if (p.X < 0 || p.Y < 0 || p.X > image.ActualWidth || p.Y > image.ActualHeight)
            {
                return false;
            }
            SendImagePointerMove(p);
            return true;
        }
        if (D3D11WindowHost.Visibility == Visibility.Visible)
        {
            D3D11VideoWindow? video = _d3d11VideoWindow;
            if (video != null && video.Handle != IntPtr.Zero)
            {
                // The point is rounded to whole screen pixels and converted into the video
                // window's client coordinates.
                Point w = PointToScreen(e.GetPosition(this));
                POINT_DD pt = new POINT_DD
                {
                    X = (int)Math.Round(w.X),
                    Y = (int)Math.Round(w.Y),
                };
                if (!ScreenToClient(video.Handle, ref pt) || !GetClientRect(video.Handle, out RECT_DD rc))
                {
                    return false;
                }
                if (pt.X < 0 || pt.Y < 0 || pt.X >= rc.Right || pt.Y >= rc.Bottom)
                {
                    return false;
                }
                // The client size is sent with the position so the point can be scaled to the
                // remote screen.
                SendD3D11AbsoluteMousePosition(pt.X, pt.Y, rc.Right, rc.Bottom);
                return true;
            }
        }
        return false;
    }

    // Another program's drag over our window: let the shell's drag-drop helper draw its image.
    private void DragImageOver(DragEventArgs e)
    {
        try
        {
            // The helper is created once from its CLSID and then reused for every later drag.
            _dropHelper ??= (IDropTargetHelper)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_DragDropHelper)!)!;
            POINT_DD p = DragScreenPoint(e);
            int effect = (int)e.Effects;
            // The first event after entering sends DragEnter with the COM data object; later
            // events send DragOver. A data object that is not a COM IDataObject gets no image.
            if (!_dropHelperInside)
            {
                if (e.Data is not System.Runtime.InteropServices.ComTypes.IDataObject data)
                {
                    return;
                }
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                _dropHelper.DragEnter(hwnd, data, ref p, effect);
                _dropHelperInside = true;
            }
            else
            {
                _dropHelper.DragOver(ref p, effect);
            }
        }
        catch { }
    }

    // Left or dropped: tell the target to take its image back down.
    private void DragImageLeave()
    {
        // _dropHelperInside pairs each DragEnter with exactly one DragLeave or Drop. A second
        // leave is ignored.
        if (!_dropHelperInside)
        {
            return;
        }
        _dropHelperInside = false;
        try
        {
            _dropHelper?.DragLeave();
        }
        catch { }
    }

    private void DragImageDrop(DragEventArgs e)
    {
        if (!_dropHelperInside)
        {
            return;
        }
        _dropHelperInside = false;
        try
        {
            if (e.Data is not System.Runtime.InteropServices.ComTypes.IDataObject data)
            {
                _dropHelper?.DragLeave();
                return;
            }
            POINT_DD p = DragScreenPoint(e);
            // The helper is always told the drop was a copy, whatever effect the event carried.
            _dropHelper?.Drop(data, ref p, (int)DragDropEffects.Copy);
        }
        catch { }
    }

    // The drag position in screen coordinates, as the shell's helper wants it.
    private POINT_DD DragScreenPoint(DragEventArgs e)
    {
        Point w = PointToScreen(e.GetPosition(this));
        return new POINT_DD
        {
            X = (int)Math.Round(w.X),
            Y = (int)Math.Round(w.Y),
        };
    }

    // -------------------------------------------------------------------------------------------
    // Drag a remote file out of this window onto a local drop target.
    //
    // While the left button is held on the remote, the host is asked once per press to get its
    // drag ready; when the pointer leaves the viewer window with the button still held, the
    // host's drag is taken over as a local drag.

    private bool OnDragOutPointerMove(bool outsideWindow)
    {
        // A drag-out already running counts as handled, and no new one is prepared or started.
        if (_dragOut != null)
        {
            return true;
        }
        // On the first move inside the window while the button is held, dragout_prepare is sent
        // once with a fresh token. HandleDragOutReady accepts only a reply carrying this token.
        if (!outsideWindow && _remoteLeftDown && !_dragOutPreparedThisPress && _hostFileClipboard
            && _clipboardDc?.readyState == RTCDataChannelState.open)
        {
            _dragOutPreparedThisPress = true;
            _dragOutToken = Guid.NewGuid().ToString("N");
            _dragOutEarly = null;
            SendClipboardRaw(JsonSerializer.Serialize(new { type = "dragout_prepare", token = _dragOutToken }));
        }
        // Starting needs all five conditions: pointer outside, button held, no attempt yet this
        // press, host file clipboard on, and the channel open.
        if (!outsideWindow || !_remoteLeftDown || _dragOutTriedThisPress || !_hostFileClipboard
            || _clipboardDc?.readyState != RTCDataChannelState.open)
        {
            return false;
        }
        DragOutState st = new DragOutState();
        _dragOut = st;
        // This flag limits each press to a single drag-out attempt, even if that attempt fails.
        _dragOutTriedThisPress = true;
        // _dragOutEarly has a value when dragout_ready arrived before the pointer left the window.
        Log(_dragOutEarly.HasValue
            ? "[DragOut] Pointer left the remote screen — files already known, dragging out now"
            : "[DragOut] Pointer left the remote screen with the button held — asking the host for its drag");
        _ = RunDragOutAsync(st);
        return true;
    }

    /// <summary>
    /// Each new press clears the token, the early reply and both per-press flags.
    /// </summary>
    private void OnDragOutLeftDown()
    {
        _remoteLeftDown = true;
        ResetDragOutPress();
    }

    private void ResetDragOutPress()
    {
        _dragOutTriedThisPress = false;
        _dragOutPreparedThisPress = false;
        _dragOutToken = null;
        _dragOutEarly = null;
    }

    /// <summary>
    /// Returns whether a drag-out was running. The release is recorded on its state rather than
    /// ending it here.
    /// </summary>
    private bool OnDragOutLeftUp()
    {
        _remoteLeftDown = false;
        ResetDragOutPress();
        DragOutState? st = _dragOut;
        if (st == null)
        {
            return false;
        }
        st.LocalReleased = true;
        return true;
    }

    /// <summary>
    /// Moves the pointer one pixel right and straight back. The cursor ends where it started, but
    /// the system sees movement.
    /// </summary>
    private static void NudgeCursor()
    {
        if (GetCursorPos(out POINT_DD p))
        {
            SetCursorPos(p.X + 1, p.Y);
            SetCursorPos(p.X, p.Y);
        }
    }

    /// <summary>
    /// The waiter is registered before sending so that a fast reply is not missed. The result is
    /// null when the send fails or no reply arrives within 10 seconds.
    /// </summary>
    private async Task<JsonElement?> AwaitDragOutReplyAsync(string id, string json)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that calls
        // TrySetResult in HandleDragOutResult.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dragOutReplies[id] = tcs;
        try
        {
            if (!SendClipboardRaw(json))
            {
                return null;
            }
            if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
            {
                return null;
            }
            // The task has already completed at this point, so reading Result does not block.
            return tcs.Task.Result;
        }
        finally
        {
            // The entry is removed whatever the outcome, so a late reply finds no waiter.
            _dragOutReplies.TryRemove(id, out _);
        }
    }

    private void HandleDragOutReady(JsonElement root)
    {
        string? token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
        // A stale token, or a reply after the button came up, is ignored.
        if (token == null || token != _dragOutToken || !_remoteLeftDown)
        {
            return;
        }
        // The element is cloned so it stays readable after the JsonDocument it came from is
        // disposed.
        _dragOutEarly = root.Clone();
        int count = root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array ? files.GetArrayLength() : 0;
        Log($"[DragOut] Host's Explorer is dragging {count} file(s) — ready to drag them out");
    }

    private void HandleDragOutResult(JsonElement root)
    {
        string? id = root.TryGetProperty("id", out var i) ? i.GetString() : null;
        Log("[DragOut] Host answered (" + id + ")");
        // TryRemove lets each reply complete at most one waiter. Unknown or repeated ids are only
        // logged.
        if (id != null && _dragOutReplies.TryRemove(id, out var tcs))
        {
            tcs.TrySetResult(root.Clone());
        }
    }

    /// <summary>
    /// Returns false when no channel is open or the send throws. The message goes out as UTF-8
    /// bytes.
    /// </summary>
    private bool SendClipboardRaw(string json)
    {
        RTCDataChannel? dc = _clipboardDc;
        if (dc == null || dc.readyState != RTCDataChannelState.open)
        {
            return false;
        }
        try
        {
            dc.send(Encoding.UTF8.GetBytes(json));
            return true;
        }
        catch (Exception ex)
        {
            Log("[DragOut] Clipboard DC send failed: " + ex.Message);
            return false;
        }
    }

    private bool IsOutsideViewerWindow(int screenX, int screenY)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // If the handle or rectangle cannot be read, the point counts as inside the window. Right
        // and bottom edges count as outside.
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT_DD rc))
        {
            return false;
        }
        return screenX < rc.Left || screenY < rc.Top || screenX >= rc.Right || screenY >= rc.Bottom;
    }

    private (int X, int Y) VideoClientToScreen(int x, int y)
    {
        // Without a D3D11 video window, the coordinates come back unchanged.
        POINT_DD p = new POINT_DD { X = x, Y = y };
        D3D11VideoWindow? video = _d3d11VideoWindow;
        if (video != null && video.Handle != IntPtr.Zero)
        {
            ClientToScreen(video.Handle, ref p);
        }
        return (p.X, p.Y);
    }

    /// <summary>
    /// Missing or non-integer W, H or Cy read as 0. The picture is rejected unless W and H are both
    /// between 1 and 256 and Data is present.
    /// </summary>
    private static DragImage.Picture? ParseDragImage(JsonElement root)
    {
        if (!root.TryGetProperty("image", out var img) || img.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        int w = img.TryGetProperty("W", out var we) && we.TryGetInt32(out int wv) ? wv : 0;
        int h = img.TryGetProperty("H", out var he) && he.TryGetInt32(out int hv) ? hv : 0;
        string? data = img.TryGetProperty("Data", out var de) ? de.GetString() : null;
        int cy = img.TryGetProperty("Cy", out var ce) && ce.TryGetInt32(out int cv) ? cv : 0;
        if (w <= 0 || h <= 0 || w > 256 || h > 256 || data == null)
        {
            return null;
        }
        return new DragImage.Picture(w, h, data, cy);
    }

    private static bool IsLocalLeftButtonDown()
    {
        // The high bit of GetAsyncKeyState is set while the key is down at the moment of the call,
        // independent of window messages.
        return (GetAsyncKeyState(0x01) & 0x8000) != 0;
    }

    // -------------------------------------------------------------------------------------------
    // Drawing on the remote screen.

    private void SendDrawHello()
    {
        _chat?.SendRaw(EvsarixDrawProtocol.Hello());
    }

    private void OnPeerDraw(DrawOp op)
    {
        // caps records whether the overlay is hidden from capture. The button is shown on the
        // first caps; later caps only update the flag. Other ops are ignored here.
        switch (op.Op)
        {
            case "caps":
                _drawExcluded = op.Excluded;
                if (_drawWindow != null)
                {
                    _drawWindow.HostExcluded = op.Excluded;
                }
                if (DrawButton.Visibility == Visibility.Visible)
                {
                    return;
                }
                DrawButton.Visibility = Visibility.Visible;
                Log($"[Draw] host supports drawing (overlay hidden from capture: {op.Excluded})");
                return;
            case "clear":
                // The clear is logged even when no draw window is open.
                _drawWindow?.ApplyRemote(op);
                Log("[Draw] the person at the PC cleared the drawing");
                return;
        }
    }

    private void DrawButton_Click(object sender, RoutedEventArgs e)
    {
        if (_chat == null)
        {
            return;
        }
        // The draw window is created on the first click and kept. Its send delegate returns false
        // when chat is gone.
        if (_drawWindow == null)
        {
            _drawWindow = new DrawWindow(this, GetDrawVideoArea, data => _chat?.SendRaw(data) ?? false)
            {
                HostExcluded = _drawExcluded,
            };
            _drawWindow.DrawModeExited += UpdateDrawButton;
        }
        _drawWindow.SetDrawMode(!_drawWindow.DrawMode);
        UpdateDrawButton();
    }

    private void UpdateDrawButton()
    {
        bool drawing = _drawWindow?.DrawMode ?? false;
        DrawButton.Content = drawing ? "✏  Drawing…" : "✏  Draw";
        DrawButton.ToolTip = drawing
            ? "Stop drawing (Esc). Marks stay on their screen until cleared."
            : "Draw on their screen to show what to do";
    }

    // The element showing the remote picture and the remote picture's size, if one is shown.
    private (FrameworkElement Element, int Width, int Height)? GetDrawVideoArea()
    {
        // For D3D11, the frame size must be known; otherwise the WPF image path below is tried.
        if (D3D11WindowHost.Visibility == Visibility.Visible)
        {
            D3D11VideoWindow? video = _d3d11VideoWindow;
            if (video != null && video.FrameWidth > 0 && video.FrameHeight > 0)
            {
                return (D3D11WindowHost, video.FrameWidth, video.FrameHeight);
            }
        }
        Image image = ActiveVideoImage;
        // Fallback order: cursor source size, then bitmap pixels, then layout size. For example,
        // with _cursorRemoteSrcW at 0 and no bitmap, _layoutSourceW is used.
        int w = _cursorRemoteSrcW > 0 ? _cursorRemoteSrcW : _displayBitmap?.PixelWidth ?? _layoutSourceW;
        int h = _cursorRemoteSrcH > 0 ? _cursorRemoteSrcH : _displayBitmap?.PixelHeight ?? _layoutSourceH;
        if (w <= 0 || h <= 0 || image.Visibility != Visibility.Visible)
        {
            return null;
        }
        return (image, w, h);
    }

    private void CloseDrawWindow()
    {
        // Close errors are ignored, and the reference is cleared either way. The button stays
        // hidden until a later caps message shows it.
        try
        {
            _drawWindow?.Close();
        }
        catch { }
        _drawWindow = null;
        if (DrawButton != null)
        {
            DrawButton.Visibility = Visibility.Collapsed;
            UpdateDrawButton();
        }
    }

    // -------------------------------------------------------------------------------------------
    // Eye care: a softer, lower-contrast picture.

    private void EyeCareButton_Click(object sender, RoutedEventArgs e)
    {
        // The setting lives in ViewerColor, so the button label only reflects it.
        ViewerColor.SetEyeCare(!ViewerColor.EyeCare);
        Log("[Viewer] Eye care " + (ViewerColor.EyeCare ? "ON" : "OFF"));
        UpdateEyeCareButton();
    }

    private void EyeCareButton_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateEyeCareButton();
    }

    private void UpdateEyeCareButton()
    {
        // Does nothing when the button is not there.
        if (EyeCareButton == null)
        {
            return;
        }
        bool on = ViewerColor.EyeCare;
        EyeCareButton.Content = on ? "👁  Eye care: On" : "👁  Eye care";
        EyeCareButton.ToolTip = on
            ? "Eye care is on: softer, lower-contrast picture. Click for true colours."
            : "Eye care: a softer, lower-contrast picture that's easier on the eyes";
    }

    // -------------------------------------------------------------------------------------------
    // File clipboard messages from the host.

    private static string LocalStageRoot => Path.Combine(Path.GetTempPath(), "EvsarixIt", "Clipboard");

    /// <summary>
    /// Returns true for every type it recognises; false lets the caller try other handlers.
    /// </summary>
    private bool TryHandleFileClipboardMessage(string type, JsonElement root)
    {
        switch (type)
        {
            case "clipboard_caps":
                // Only a JSON true enables file clipboard support; a missing or other value
                // disables it.
                _hostFileClipboard = root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.True;
                Log($"[FileClip] Host caps: files={_hostFileClipboard}");
                if (_hostFileClipboard)
                {
                    TryRecordLocalClipboardFiles();
                }
                return true;
            case "clipboard_virtual_pull":
                HandleVirtualPull(root.TryGetProperty("stage", out var pullStage) ? pullStage.GetString() : null);
                return true;
            case "clipboard_virtual_cancel":
                CancelOfferTransfer(root.TryGetProperty("stage", out var cancelStage) ? cancelStage.GetString() : null, "cancelled on the remote PC");
                return true;
            // These three replies share one completion path: the waiter is keyed by id and
            // receives dir, error and effect. Effect defaults to 0 when missing. Unknown ids are
            // dropped.
            case "clipboard_stage":
            case "clipboard_virtual_ready":
            case "drop_virtual_done":
                string? id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (id != null && _stageRequests.TryRemove(id, out var request))
                {
                    request.TrySetResult((
                        root.TryGetProperty("dir", out var dir) ? dir.GetString() : null,
                        root.TryGetProperty("error", out var err) ? err.GetString() : null,
                        root.TryGetProperty("effect", out var eff) && eff.TryGetInt32(out int effect) ? effect : 0));
                }
                return true;
            case "clipboard_files":
                HandleRemoteFilesAnnounce(root);
                return true;
            case "dragout_result":
                HandleDragOutResult(root);
                return true;
            case "dragout_ready":
                HandleDragOutReady(root);
                return true;
            default:
                return false;
        }
    }

    // The remote PC copied files: offer them on the local clipboard, fetched only when pasted.
    private void HandleRemoteFilesAnnounce(JsonElement root)
    {
        // The previous offer is cleared first, so a truncated or empty announce leaves nothing
        // stale on the clipboard.
        DropVirtualOffer();
        _remoteClip = null;
        if (root.TryGetProperty("truncated", out var truncated) && truncated.ValueKind == JsonValueKind.True)
        {
            ShowFileClipStatus("Remote PC copied over 1,000 files — use the Files tab to copy them", null, false, null, null, 8000);
            return;
        }
        List<(string Path, string Rel, long Size)> entries = ParseRemoteEntries(root);
        if (entries.Count == 0)
        {
            return;
        }
        try
        {
            var (stage, items, offer) = BuildLocalVirtual(entries);
            EnsureLocalPullHook();
            SetLocalVirtualClipboard(stage, items);
            // The offer is kept both as the current remote copy and by stage, so local pulls keyed
            // by stage find it.
            _remoteClip = offer;
            _localOffersByStage[stage] = offer;
            Log($"[FileClip] Remote copied {offer.Count} file(s), {offer.Total} bytes — on the local clipboard ({stage})");
            if (_firebase != null || (_lanFastPath && !string.IsNullOrEmpty(_accessToken)))
            {
                EnsureBrowseClient();
            }
        }
        catch (Exception ex)
        {
            Log("[FileClip] Offering the remote copy locally failed: " + ex.Message);
        }
    }

    /// <summary>
    /// An entry is kept only if its path is non-empty, its rel passes IsSafeRelative and is at most
    /// 259 characters. Forward slashes become backslashes, so "a/b.txt" becomes "a\b.txt". A
    /// missing size reads as 0.
    /// </summary>
    private static List<(string Path, string Rel, long Size)> ParseRemoteEntries(JsonElement root)
    {
        var list = new List<(string Path, string Rel, long Size)>();
        if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement f in files.EnumerateArray())
            {
                string? path = f.TryGetProperty("path", out var p) ? p.GetString() : null;
                string? rel = f.TryGetProperty("rel", out var r) ? r.GetString() : null;
                long size = f.TryGetProperty("size", out var s) && s.TryGetInt64(out long sv) ? sv : 0L;
                if (!string.IsNullOrEmpty(path) && IsSafeRelative(rel) && rel!.Length <= 259)
                {
                    list.Add((path, rel.Replace('/', '\\'), size));
                }
            }
        }
        return list;
    }
}

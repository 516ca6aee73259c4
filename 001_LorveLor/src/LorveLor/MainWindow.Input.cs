using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SIPSorcery.Net;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace LorveLor
{
    // Viewer → host on the "input" channel. Besides the documented messages this file
    // sends: [1, x:u16, y:u16, w:u16, h:u16] absolute pointer position in a w x h frame, [2, vk:u16]
    // key down, [3, vk:u16] key up, [6, UTF-8 text] typed text, [7, on] Caps Lock state. Host →
    // viewer: [0xFF,1, x:u16, y:u16, srcW:u16, srcH:u16] cursor position in a srcW x srcH frame;
    // [0xFF,2, visible, hotX:u16, hotY:u16, w:u16, h:u16, BGRA w*h*4] cursor shape; [0xFF,4,
    // current:i8 (-1 = all monitors combined), count, then per monitor index, x:i16, y:i16, w:u16,
    // h:u16, nameLen, UTF-8 name] monitor list. All numbers are big-endian, as in the 0x18 report.
    public partial class MainWindow : Window
    {
        private void SendInput(byte[] data)
        {
            var dc = _inputDc;
            if (data == null || dc == null || dc.readyState != RTCDataChannelState.open) return;
            try { dc.send(data); }
            catch (Exception ex) { Log("[InputDC] send failed: " + ex.Message); }
        }

        private void SendAbsoluteMousePosition(int x, int y, int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            var pkt = new byte[9];
            pkt[0] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(1), (ushort)Math.Clamp(x, 0, 65535));
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(3), (ushort)Math.Clamp(y, 0, 65535));
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(5), (ushort)Math.Clamp(w, 0, 65535));
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(7), (ushort)Math.Clamp(h, 0, 65535));
            SendInput(pkt);
        }

        // The video window's client area is the picture (the host is sized to its aspect), but a
        // captured drag reports points past its edges; those are pinned to the edge.
        private void SendD3D11AbsoluteMousePosition(int x, int y, int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            SendAbsoluteMousePosition(Math.Clamp(x, 0, w - 1), Math.Clamp(y, 0, h - 1), w, h);
        }

        // p is in the shown image's coordinates: letterboxing is taken off, and with the main
        // window cropped to one monitor the point is mapped back into the whole frame.
        private void SendImagePointerMove(Point p)
        {
            Image image = ActiveVideoImage;
            double boxW = image.ActualWidth, boxH = image.ActualHeight;
            if (boxW < 1 || boxH < 1) return;
            bool gpu = ReferenceEquals(image, GpuDisplayImage);
            int frameW = gpu ? _gpuLastW : _displayBitmap?.PixelWidth ?? 0;
            int frameH = gpu ? _gpuLastH : _displayBitmap?.PixelHeight ?? 0;
            if (frameW <= 0 || frameH <= 0) return;
            var crop = gpu && _mainCrop is { } mc ? mc : (X: 0d, Y: 0d, W: 1d, H: 1d);
            double shownW = frameW * crop.W, shownH = frameH * crop.H;
            double fit = Math.Min(boxW / shownW, boxH / shownH);
            double left = (boxW - shownW * fit) / 2, top = (boxH - shownH * fit) / 2;
            double nx = Math.Clamp((p.X - left) / (shownW * fit), 0d, 1d);
            double ny = Math.Clamp((p.Y - top) / (shownH * fit), 0d, 1d);
            int x = (int)Math.Round((crop.X + nx * crop.W) * (frameW - 1));
            int y = (int)Math.Round((crop.Y + ny * crop.H) * (frameH - 1));
            SendAbsoluteMousePosition(x, y, frameW, frameH);
        }

        // The WPF picture (GPU presenter or software bitmap) gets the pointer here; the D3D11 video
        // window reports its own. Buttons as the monitor windows send them: 0 left, 1 right.
        private void VideoImage_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(ActiveVideoImage);
            bool outside = false;
            if (_remoteLeftDown)
            {
                Point s = ActiveVideoImage.PointToScreen(p);
                outside = IsOutsideViewerWindow((int)s.X, (int)s.Y);
            }
            // As on the video window: a drag-out in progress (or starting now) owns the pointer.
            if (OnDragOutPointerMove(outside)) return;
            SendImagePointerMove(p);
        }

        private void VideoImage_MouseButton(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton is not (MouseButton.Left or MouseButton.Right)) return;
            bool down = e.ButtonState == MouseButtonState.Pressed;
            if (down) SendImagePointerMove(e.GetPosition(ActiveVideoImage));
            if (e.ChangedButton == MouseButton.Left && down) OnDragOutLeftDown();
            else if (e.ChangedButton == MouseButton.Left) OnDragOutLeftUp();
            SendInput(new byte[] { (byte)(down ? 4 : 10), (byte)(e.ChangedButton == MouseButton.Right ? 1 : 0), 0 });
            // Captured so the release still comes here when it happens off the picture.
            if (down) ((UIElement)sender).CaptureMouse();
            else ((UIElement)sender).ReleaseMouseCapture();
        }

        private void VideoImage_MouseWheel(object sender, MouseWheelEventArgs e) => D3D11VideoWindow_MouseWheel(e.Delta);

        private void SendD3D11KeyState(ushort vk, bool down)
        {
            var pkt = new byte[3];
            pkt[0] = (byte)(down ? 2 : 3);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(1), vk);
            SendInput(pkt);
        }

        private void SendTextInput(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            var pkt = new byte[utf8.Length + 1];
            pkt[0] = 6;
            utf8.CopyTo(pkt, 1);
            SendInput(pkt);
        }

        // The host's Caps Lock starts out as the viewer's keyboard light shows it; later presses
        // travel as key events (vk 20). Toggle state is read on the UI thread, hence the dispatch.
        private void SyncCapsLockToHost()
        {
            Dispatcher.InvokeAsync(() =>
            {
                bool on = Keyboard.IsKeyToggled(Key.CapsLock);
                SendInput(new byte[] { 7, (byte)(on ? 1 : 0) });
                Log("[InputDC] Caps Lock synced: " + (on ? "on" : "off"));
            });
        }

        /// <summary>
        /// Keys that travel as key events rather than as text: navigation, editing, function and
        /// modifier keys, and any key pressed while Ctrl, Alt or Windows is held. The rest arrive as
        /// characters through text input, so sending them as keys too would type them twice. The
        /// same split the video window makes when it marks keys handled.
        /// </summary>
        private static bool IsKeyEventVirtualKey(ushort vk)
        {
            if (D3D11VideoWindow.IsForwardedControlVirtualKey(vk)) return true;
            const int VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;
            foreach (int mod in new[] { VkControl, VkMenu, VkLWin, VkRWin })
                if ((GetAsyncKeyState(mod) & 0x8000) != 0) return true;
            return false;
        }

        // ---- the D3D11 video window's native input ----

        private void D3D11VideoWindow_MouseMove(int x, int y, int cw, int ch)
        {
            bool outside = false;
            if (_remoteLeftDown)
            {
                var (sx, sy) = VideoClientToScreen(x, y);
                outside = IsOutsideViewerWindow(sx, sy);
            }
            // A drag-out in progress (or starting now) owns the pointer; the remote gets no moves.
            if (OnDragOutPointerMove(outside)) return;
            SendD3D11AbsoluteMousePosition(x, y, cw, ch);
        }

        // btn: 0 left down, 1 right down or double-click, 2 left up, 3 right up, 4 left
        // double-click. A press sends the position first so the button goes down where the pointer
        // is; a release relies on the last position sent.
        private void D3D11VideoWindow_MouseButton(int btn, int x, int y, int cw, int ch)
        {
            switch (btn)
            {
                case 0:
                    SendD3D11AbsoluteMousePosition(x, y, cw, ch);
                    OnDragOutLeftDown();
                    SendInput(new byte[] { 4, 0, 0 });
                    break;
                case 4:
                    // The window swallows the left-up after a double-click, so the second click
                    // goes out whole; it starts no drag-out.
                    SendD3D11AbsoluteMousePosition(x, y, cw, ch);
                    SendInput(new byte[] { 4, 0, 0 });
                    SendInput(new byte[] { 10, 0, 0 });
                    break;
                case 1:
                    SendD3D11AbsoluteMousePosition(x, y, cw, ch);
                    SendInput(new byte[] { 4, 1, 0 });
                    break;
                case 2:
                    OnDragOutLeftUp();
                    SendInput(new byte[] { 10, 0, 0 });
                    break;
                case 3:
                    SendInput(new byte[] { 10, 1, 0 });
                    break;
            }
        }

        private void D3D11VideoWindow_MouseWheel(int delta)
        {
            var pkt = new byte[3];
            pkt[0] = 5;
            BinaryPrimitives.WriteInt16BigEndian(pkt.AsSpan(1), (short)Math.Clamp(delta, -32768, 32767));
            SendInput(pkt);
        }

        private void D3D11VideoWindow_KeyDown(ushort vk)
        {
            if (TryHandleViewerHotkeyDown(vk)) return;
            if (IsKeyEventVirtualKey(vk)) SendD3D11KeyState(vk, true);
        }

        private void D3D11VideoWindow_TextInput(string text) => SendTextInput(text);

        // ---- WPF keyboard: the main window (image path) and the extra monitor windows ----

        // Keys typed into the viewer's own fields stay there, and keys aimed at the video window
        // are already handled by its native handlers (WPF sees them too, before the child window).
        private bool KeysStayLocal(object sender)
        {
            if (!ReferenceEquals(sender, this)) return false;
            if (Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox) return true;
            var vw = _d3d11VideoWindow;
            return vw != null && vw.Handle != IntPtr.Zero && GetFocus() == vw.Handle;
        }

        // The main window forwards only while the remote screen (not the Files tab) is showing.
        private bool ForwardsWindowKeys(object sender) =>
            !ReferenceEquals(sender, this) || VideoHost.Visibility == Visibility.Visible;

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeysStayLocal(sender)) return;
            ushort vk = (ushort)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            if (vk == 0) return;
            if (TryHandleViewerHotkeyDown(vk)) { e.Handled = true; return; }
            if (!ForwardsWindowKeys(sender) || !IsKeyEventVirtualKey(vk)) return;
            SendD3D11KeyState(vk, true);
            e.Handled = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (KeysStayLocal(sender)) return;
            ushort vk = (ushort)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            if (vk == 0) return;
            if (TryHandleViewerHotkeyUp(vk)) { e.Handled = true; return; }
            if (!ForwardsWindowKeys(sender)) return;
            SendD3D11KeyState(vk, false);
            e.Handled = IsKeyEventVirtualKey(vk);
        }

        private void Window_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (KeysStayLocal(sender) || !ForwardsWindowKeys(sender)) return;
            // Control characters (backspace, tab, enter…) already went out as key events.
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
            SendTextInput(e.Text);
            e.Handled = true;
        }

        // ---- host → viewer on "input" ----

        private void HandleCursorPosition(byte[] data)
        {
            if (data.Length < 10) return;
            int srcW = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(6));
            int srcH = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(8));
            // The frame the cursor coordinates refer to is the remote picture's true size, which the
            // draw overlay maps its strokes onto.
            if (srcW > 0 && srcH > 0)
            {
                _cursorRemoteSrcW = srcW;
                _cursorRemoteSrcH = srcH;
            }
        }

        // The remote cursor's picture becomes the local pointer over the video window, so the user
        // sees the I-beam, resize arrows and so on of the remote PC.
        private void HandleCursorShape(byte[] data)
        {
            if (data.Length < 11) return;
            bool visible = data[2] != 0;
            int hotX = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3));
            int hotY = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5));
            int w = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(7));
            int h = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(9));
            IntPtr cursor = IntPtr.Zero;
            if (visible && w > 0 && h > 0 && data.Length >= 11 + w * h * 4)
                cursor = CreateCursorFromBgra(data, 11, w, h, hotX, hotY);
            Dispatcher.InvokeAsync(() =>
            {
                IntPtr old = _remoteCursor;
                _remoteCursor = cursor;
                _d3d11VideoWindow?.SetRemoteCursor(cursor, visible && cursor != IntPtr.Zero);
                // Destroyed only after the window points at its replacement.
                if (old != IntPtr.Zero) DestroyCursor(old);
            });
        }

        private static unsafe IntPtr CreateCursorFromBgra(byte[] data, int offset, int w, int h, int hotX, int hotY)
        {
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = w,
                biHeight = -h, // top-down rows, as sent
                biPlanes = 1,
                biBitCount = 32,
            };
            IntPtr color = CreateDIBSection(IntPtr.Zero, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (color == IntPtr.Zero) return IntPtr.Zero;
            Marshal.Copy(data, offset, bits, w * h * 4);
            // An all-zero AND mask: the colour bitmap's alpha decides what shows.
            var maskBits = new byte[((w + 15) / 16) * 2 * h];
            IntPtr mask;
            fixed (byte* m = maskBits) mask = CreateBitmap(w, h, 1, 1, (IntPtr)m);
            var info = new ICONINFO { fIcon = false, xHotspot = (uint)hotX, yHotspot = (uint)hotY, hbmMask = mask, hbmColor = color };
            IntPtr cursor = CreateIconIndirect(ref info);
            // The cursor holds its own copies of both bitmaps.
            DeleteObject(color);
            if (mask != IntPtr.Zero) DeleteObject(mask);
            return cursor;
        }

        private void HandleMonitorsList(byte[] data)
        {
            if (data.Length < 4) return;
            int current = (sbyte)data[2];
            int count = data[3];
            var list = new List<MonitorEntry>(count);
            int pos = 4;
            for (int i = 0; i < count; i++)
            {
                if (pos + 10 > data.Length) return;
                int index = data[pos];
                int x = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(pos + 1));
                int y = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(pos + 3));
                int mw = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + 5));
                int mh = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + 7));
                int nameLen = data[pos + 9];
                pos += 10;
                if (pos + nameLen > data.Length) return;
                string name = Encoding.UTF8.GetString(data, pos, nameLen);
                pos += nameLen;
                if (mw > 0 && mh > 0) list.Add(new MonitorEntry { Index = index, Name = name, X = x, Y = y, Width = mw, Height = mh });
            }
            Dispatcher.InvokeAsync(() => ApplyMonitorList(list, current));
        }

        private void ApplyMonitorList(List<MonitorEntry> list, int current)
        {
            _monitors = list;
            _currentMonitorIndex = current;
            _combinedMode = current < 0;
            if (list.Count > 0)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                foreach (var m in list)
                {
                    minX = Math.Min(minX, m.X);
                    minY = Math.Min(minY, m.Y);
                    maxX = Math.Max(maxX, m.X + m.Width);
                    maxY = Math.Max(maxY, m.Y + m.Height);
                }
                _desktopBounds = (minX, minY, maxX - minX, maxY - minY);
            }
            else
            {
                _desktopBounds = null;
            }
            Log($"[Monitors] {list.Count} monitor(s), current={(current < 0 ? "all (combined)" : current.ToString())}");

            // Separate windows only make sense over a combined picture of several monitors; they
            // are reopened on the new geometry when they were on.
            bool canSplit = _combinedMode && list.Count > 1;
            if (!canSplit) CloseMonitorWindows();
            else if (_openSplitWhenCombined) OpenMonitorWindows();
            BuildMonitorButtons(canSplit);
            ScheduleRenderSizeReport();
        }

        private void BuildMonitorButtons(bool canSplit)
        {
            MonitorButtonsPanel.Children.Clear();
            MonitorButtonsPanel.Visibility = canSplit ? Visibility.Visible : Visibility.Collapsed;
            if (!canSplit) return;
            var button = new Button
            {
                Content = MultiWindowActive ? "▣  One window" : $"🗗  {_monitors.Count} windows",
                ToolTip = MultiWindowActive
                    ? "Show the whole remote desktop in this window again"
                    : "Show each remote monitor in its own window",
                Style = TryFindResource("ExplorerButton") as Style,
            };
            button.Click += (_, _) =>
            {
                if (MultiWindowActive)
                {
                    _openSplitWhenCombined = false;
                    CloseMonitorWindows();
                }
                else
                {
                    _openSplitWhenCombined = OpenMonitorWindows();
                }
                BuildMonitorButtons(_combinedMode && _monitors.Count > 1);
            };
            MonitorButtonsPanel.Children.Add(button);
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, IntPtr lpBits);
        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref ICONINFO piconinfo);
        [DllImport("user32.dll")]
        private static extern bool DestroyCursor(IntPtr hCursor);
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
    }
}

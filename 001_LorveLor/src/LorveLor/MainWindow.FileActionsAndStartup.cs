/*
 * Handles the file browser's create, delete and rename actions, the prompts they use, the video
 * screenshot, command-line startup and the connect and reconnect flow for the main window. Local
 * folders are changed directly through System.IO and the local grid is reloaded, while remote
 * actions are handed to _browse. Every prompt goes through ShowThemedDialog, which returns the
 * clicked button index, or -1 when no button was clicked, plus the trimmed input text.
 * ParseStartupArgs fills the connection fields that ConnectAsync later reads, and ConnectAsync
 * starts signaling at the same time as hardware decoder setup. ReconnectButton_Click tears the
 * session down and then calls ConnectAsync again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using FFmpeg.AutoGen;
using NAudio.CoreAudioApi;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;
using SIPSorceryMedia.Abstractions;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfKey = System.Windows.Input.Key;
using WpfColor = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.Panel;
using WpfButton = System.Windows.Controls.Button;
using WpfWindow = System.Windows.Window;


using D3D11 = Vortice.Direct3D11;
using DXGI = Vortice.DXGI;

using Concentus;

namespace LorveLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Asks once for a whole batch of name conflicts and turns the clicked button into a
        /// ConflictChoice. Null or empty names are dropped first, so an input with no real names
        /// returns None without showing a dialog.
        /// </summary>
        private ConflictChoice ResolveConflicts(IEnumerable<string> conflictNames)
        {
            var names = conflictNames.Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (names.Count == 0) return ConflictChoice.None;

            // Only the first 12 names are listed. For 15 names the message shows 12 bullets and
            // then "…and 3 more", while the heading still counts all 15.
            var list = string.Join("\n", names.Take(12).Select(n => "  • " + n));
            var extra = names.Count > 12 ? $"\n  …and {names.Count - 12} more" : "";
            var message = $"{names.Count} item(s) already exist in the destination:\n{list}{extra}\n\nReplace the existing file(s)?";

            // Button indexes follow the array order: 0 is Replace and 1 is Skip. The dialog
            // returns -1 for Escape or any close without a click, so that case falls through to
            // Cancel.
            var result = ShowThemedDialog("File already exists", message, new[] { "Replace", "Skip", "Cancel" }, 0).Item1;
            return result switch
            {
                0 => ConflictChoice.Replace,
                1 => ConflictChoice.Skip,
                _ => ConflictChoice.Cancel
            };
        }

        /// <summary>
        /// Creates a subfolder in the current local folder and then reloads the listing so the new
        /// folder appears. The name is joined to _localPath as typed. Directory.CreateDirectory
        /// does nothing and raises no error if the folder already exists.
        /// </summary>
        private void LocalNewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_localPath)) { BrowseStatusText.Text = "Open a drive/folder first."; return; }
            var name = PromptForName("New folder", "Folder name:", "New folder");
            // PromptForName returns null on Cancel, so a cancelled prompt and a blank name both
            // end here without a message.
            if (string.IsNullOrWhiteSpace(name)) return;
            try { Directory.CreateDirectory(Path.Combine(_localPath, name)); LoadLocal(_localPath, false); }
            catch (Exception ex) { BrowseStatusText.Text = "New folder failed: " + ex.Message; }
        }

        /// <summary>
        /// Asks for a folder name and passes the combined path to _browse.MakeDir. This handler
        /// does not reload the remote grid itself.
        /// </summary>
        private void RemoteNewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) { BrowseStatusText.Text = "Remote not connected."; return; }
            if (string.IsNullOrEmpty(_remotePath)) { BrowseStatusText.Text = "Open a remote folder first."; return; }
            var name = PromptForName("New folder", "Folder name:", "New folder");
            if (string.IsNullOrWhiteSpace(name)) return;
            _browse.MakeDir(Path.Combine(_remotePath, name));
        }

        /// <summary>
        /// Deletes the selected local files and folders after one confirmation. Drive entries and
        /// entries without a path are filtered out, so selecting only drives shows the "Select
        /// item(s)" message.
        /// </summary>
        private void LocalDelete_Click(object sender, RoutedEventArgs e)
        {
            var items = LocalGrid.SelectedItems.OfType<FileEntry>().Where(en => !en.IsDrive && !string.IsNullOrEmpty(en.FullPath)).ToList();
            if (items.Count == 0) { BrowseStatusText.Text = "Select item(s) to delete."; return; }
            if (!ConfirmDelete(items.Select(i => i.Name).ToList())) return;
            int failures = 0;
            foreach (var en in items)
            {
                // Folders are deleted recursively. Each failure is counted and the loop moves on
                // to the next item, so one locked file does not stop the rest of the batch.
                try { if (en.IsFolder) Directory.Delete(en.FullPath, true); else File.Delete(en.FullPath); }
                catch { failures++; }
            }
            BrowseStatusText.Text = failures == 0 ? "Deleted." : $"Deleted with {failures} error(s).";
            // The listing is reloaded even after partial failures, so the grid shows what actually
            // remains on disk.
            if (!string.IsNullOrEmpty(_localPath)) LoadLocal(_localPath, false);
        }

        /// <summary>
        /// Applies the same filtering and confirmation as the local delete, then calls
        /// _browse.Delete once per remote path. Errors are not counted here and the grid is not
        /// reloaded here.
        /// </summary>
        private void RemoteDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) { BrowseStatusText.Text = "Remote not connected."; return; }
            var items = RemoteGrid.SelectedItems.OfType<FileEntry>().Where(en => !en.IsDrive && !string.IsNullOrEmpty(en.FullPath)).ToList();
            if (items.Count == 0) { BrowseStatusText.Text = "Select item(s) to delete."; return; }
            if (!ConfirmDelete(items.Select(i => i.Name).ToList())) return;
            foreach (var en in items) _browse.Delete(en.FullPath);
        }

        /// <summary>
        /// Renames only the first eligible selected entry, even when several are selected. The bare
        /// new name is passed to _browse.Rename, not a full path.
        /// </summary>
        private void RemoteRename_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) { BrowseStatusText.Text = "Remote not connected."; return; }
            var item = RemoteGrid.SelectedItems.OfType<FileEntry>().FirstOrDefault(en => !en.IsDrive && !string.IsNullOrEmpty(en.FullPath));
            if (item == null) { BrowseStatusText.Text = "Select a file or folder to rename."; return; }
            var (button, newName) = ShowThemedDialog("Rename", $"Rename “{item.Name}” to:", new[] { "Rename", "Cancel" }, 0, withInput: true, inputDefault: item.Name);
            if (button != 0) return;
            var trimmed = newName?.Trim();
            // The comparison is ordinal, so a change of letter case alone still counts as a
            // rename. A blank name or an identical name does nothing.
            if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, item.Name, StringComparison.Ordinal)) return;
            _browse.Rename(item.FullPath, trimmed);
        }

        /// <summary>
        /// Replaces a grid's selection with the given items. When the selection already holds
        /// exactly these items, it returns early so the selection is not cleared and refilled.
        /// Equal counts plus containment of every item means the same set, as long as the list has
        /// no duplicates.
        /// </summary>
        private static void ApplyGridSelection(DataGrid grid, List<object> items)
        {
            if (grid.SelectedItems.Count == items.Count && items.All(grid.SelectedItems.Contains)) return;
            grid.SelectedItems.Clear();
            foreach (var it in items) grid.SelectedItems.Add(it);
        }

        /// <summary>
        /// Tests whether a folder can be written to by creating a uniquely named empty file in it
        /// and deleting it again. A missing folder, an empty path or any exception during the probe
        /// gives false.
        /// </summary>
        private static bool IsDirectoryWritable(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                // The GUID in "N" format makes the probe file name unique per call, so two checks
                // at once never touch the same file.
                var p = Path.Combine(dir, ".evsarix_wtest_" + Guid.NewGuid().ToString("N"));
                using (var fs = File.Create(p)) { }
                File.Delete(p);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows a delete confirmation and returns true only when Delete (index 0) was clicked. An
        /// empty list returns false without showing a dialog.
        /// </summary>
        private bool ConfirmDelete(IReadOnlyList<string> names)
        {
            if (names.Count == 0) return false;
            // One item is named inline. Several items list at most 12 names followed by "…and
            // more", and the heading still gives the full count.
            var message = names.Count == 1
                ? $"Delete “{names[0]}”?\n\nThis can't be undone."
                : $"Delete these {names.Count} item(s)?\n{string.Join("\n", names.Take(12).Select(n => "  • " + n))}{(names.Count > 12 ? "\n  …and more" : "")}\n\nThis can't be undone.";
            return ShowThemedDialog("Delete", message, new[] { "Delete", "Cancel" }, 0).Item1 == 0;
        }

        /// <summary>
        /// Shows a text prompt with Create and Cancel buttons. It returns the trimmed input only
        /// when Create was clicked and null otherwise, so callers still have to reject empty or
        /// whitespace names.
        /// </summary>
        private string? PromptForName(string title, string prompt, string defaultText)
        {
            var (button, value) = ShowThemedDialog(title, prompt, new[] { "Create", "Cancel" }, 0, withInput: true, inputDefault: defaultText);
            return button == 0 ? value : null;
        }

        /// <summary>
        /// Turns a color string into a Brush through WPF's BrushConverter, creating a new converter
        /// on every call.
        /// </summary>
        private static Brush Hex(string s) => (Brush)new BrushConverter().ConvertFromString(s);

        /// <summary>
        /// Builds and shows a borderless modal dialog in code and blocks until it closes.
        /// resultButton starts at -1 and only a button click changes it, so Escape, or closing the
        /// window any other way, returns -1. InputText is null when there is no input box, and
        /// otherwise the box's text trimmed.
        /// </summary>
        private (int ButtonIndex, string? InputText) ShowThemedDialog(string title, string message, IReadOnlyList<string> buttons, int primaryIndex, bool withInput = false, string inputDefault = "")
        {
            int resultButton = -1;
            TextBox? input = null;
            // The window has no chrome and is transparent, so the rounded card below is the only
            // visible surface. SizeToContent sets the height from the content while the width
            // stays fixed.
            var dlg = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.Height,
                Width = 410,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            var header = new Border {
                Background = Hex("#7C5BFF"), CornerRadius = new CornerRadius(12, 12, 0, 0), Padding = new Thickness(16, 11, 16, 11),
                Child = new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold }
            };
            // Without a title bar, dragging the coloured header is the only way to move the
            // dialog. DragMove is called only while the left button is held down.
            header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) dlg.DragMove(); };
            var body = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            body.Children.Add(new TextBlock { Text = message, Foreground = Hex("#2B2B33"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            if (withInput)
            {
                input = new TextBox { Text = inputDefault, FontSize = 13, Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 12, 0, 0), BorderBrush = Hex("#C7BBFF"), BorderThickness = new Thickness(1) };
                body.Children.Add(input);
            }
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            for (int i = 0; i < buttons.Count; i++)
            {
                // The for loop variable is shared across iterations, so each click handler
                // captures its own copy. Otherwise every button would report buttons.Count.
                int idx = i;
                // The primary button gets the primary style and IsDefault, so pressing Enter
                // clicks it.
                var b = new WpfButton { Content = buttons[i], MinWidth = 92, Height = 30, Margin = new Thickness(8, 0, 0, 0),
                    Style = (Style)FindResource(i == primaryIndex ? "EvsarixPrimaryButton" : "ExplorerButton"), IsDefault = i == primaryIndex };
                // Setting DialogResult closes the modal window and lets ShowDialog return. The
                // value true has no meaning here, because callers read resultButton instead.
                b.Click += (_, _) => { resultButton = idx; dlg.DialogResult = true; };
                btns.Children.Add(b);
            }
            body.Children.Add(btns);
            var panel = new StackPanel();
            panel.Children.Add(header);
            panel.Children.Add(body);
            // The card's 12-unit margin leaves room inside the transparent window for the drop
            // shadow to show.
            var card = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(12), BorderBrush = Hex("#E0DBFF"), BorderThickness = new Thickness(1),
                Margin = new Thickness(12), Child = panel,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 18, ShadowDepth = 2, Opacity = 0.28 }
            };
            dlg.Content = card;
            // Escape resets the result to -1 and closes the dialog, so callers treat it the same
            // as dismissing without a choice.
            dlg.KeyDown += (_, e) => { if (e.Key == WpfKey.Escape) { resultButton = -1; dlg.DialogResult = true; } };
            if (withInput)
                dlg.Loaded += (_, _) => { input!.SelectAll(); input!.Focus(); };
            dlg.ShowDialog();
            return (resultButton, input?.Text?.Trim());
        }

        /// <summary>
        /// Closes the action menu, flips _remoteCursorBakeEnabled, and sends a single byte whose
        /// value depends on the new state (30 when enabled, 31 when disabled). The menu label is
        /// then set to offer the opposite action.
        /// </summary>
        private void MenuCursorBake_Click(object sender, RoutedEventArgs e)
        {
            ActionMenuPopup.IsOpen = false;
            _remoteCursorBakeEnabled = !_remoteCursorBakeEnabled;
            SendInput(new byte[] { (byte)(_remoteCursorBakeEnabled ? 30 : 31) });
            MenuCursorBakeItem.Content = _remoteCursorBakeEnabled ? "🖱   Disable baked cursor" : "🖱   Enable baked cursor";
            Log("[Menu] Cursor baking " + (_remoteCursorBakeEnabled ? "enabled" : "disabled"));
        }

        private void MenuScreenshot_Click(object sender, RoutedEventArgs e)
        {
            ActionMenuPopup.IsOpen = false;
            // The screenshot copies the screen itself, so it waits until the closed menu is no
            // longer drawn over the video.
            Dispatcher.BeginInvoke(new Action(TrySaveScreenshot), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Shows a standard Yes/No warning box owned by this window. Only Yes returns true; No or
        /// closing the box returns false.
        /// </summary>
        private bool ConfirmAction(string message, string title)
        {
            return System.Windows.MessageBox.Show(
                this,
                message,
                title,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
        }
        /// <summary>
        /// Finds the on-screen rectangle, in physical pixels, of the video surface that is
        /// currently visible. It checks the D3D11 host first, then GpuDisplayImage, then
        /// DisplayImage. It returns false when none of them is visible or the visible one has not
        /// been laid out to at least 1×1.
        /// </summary>
        private bool TryGetVideoContentScreenRect(out System.Windows.Point topLeftPx, out int wPx, out int hPx)
        {
            topLeftPx = default;
            wPx = hPx = 0;

            FrameworkElement? target = D3D11WindowHost.Visibility == Visibility.Visible ? D3D11WindowHost
                : (GpuDisplayImage.Visibility == Visibility.Visible ? GpuDisplayImage
                : (DisplayImage.Visibility == Visibility.Visible ? DisplayImage : null));
            if (target == null || target.ActualWidth < 1 || target.ActualHeight < 1) return false;

            double boxW = target.ActualWidth, boxH = target.ActualHeight;
            double contentW = boxW, contentH = boxH;
            double contentLogLeft = 0, contentLogTop = 0;

            // The Image (WPF fallback) path letterboxes its aspect-fit frame centred in its box -> grab the
            // exact content rect via the layer's source pixel size. The HW path (D3D11WindowHost) already
            // fills its box exactly, so the box IS the content rect there.
            if (target != D3D11WindowHost)
            {
                // The layout source size is preferred. When it is not known yet, the pixel size of
                // the Image's BitmapSource is used instead.
                int srcW = _layoutSourceW, srcH = _layoutSourceH;
                if (srcW <= 0 || srcH <= 0)
                {
                    if (target is System.Windows.Controls.Image simg && simg.Source is System.Windows.Media.Imaging.BitmapSource bs)
                    { srcW = bs.PixelWidth; srcH = bs.PixelHeight; }
                }
                if (srcW > 0 && srcH > 0)
                {
                    // Aspect-fit example: a box of 800×600 with a 1920×1080 source gives fit =
                    // min(0.4167, 0.5556) = 0.4167. The content is then 800×450, centred with a
                    // 75-unit band above and below.
                    double fit = Math.Min(boxW / srcW, boxH / srcH);
                    contentW = srcW * fit; contentH = srcH * fit;
                    contentLogLeft = (boxW - contentW) / 2.0; contentLogTop = (boxH - contentH) / 2.0;
                }
            }

            // Sizes are in device-independent units and are scaled by the element's DPI. At 150%
            // the 800×450 content becomes 1200×675 pixels. PointToScreen already returns device
            // pixels for the corner.
            var dpi = VisualTreeHelper.GetDpi(target);
            topLeftPx = target.PointToScreen(new System.Windows.Point(contentLogLeft, contentLogTop));
            wPx = (int)Math.Round(contentW * dpi.DpiScaleX);
            hPx = (int)Math.Round(contentH * dpi.DpiScaleY);
            return wPx > 0 && hPx > 0;
        }

        /// <summary>
        /// Copies the visible video rectangle straight from the screen with GDI and saves it as a
        /// PNG in a subfolder of the user's Pictures folder. Because it reads the screen, any
        /// window or overlay covering the video is captured too. All errors are logged and not
        /// rethrown.
        /// </summary>
        private void TrySaveScreenshot()
        {
            var hdcScreen = IntPtr.Zero;
            var hdcMem = IntPtr.Zero;
            var hbmp = IntPtr.Zero;
            var oldObj = IntPtr.Zero;

            try
            {
                if (!TryGetVideoContentScreenRect(out var videoTopLeft, out var width, out var height))
                {
                    Log("[Menu] Screenshot skipped: no frame");
                    return;
                }

                // A device context for the whole screen is the copy source. The memory DC and
                // compatible bitmap give BitBlt an off-screen target of exactly width by height
                // pixels.
                hdcScreen = GetDC(IntPtr.Zero);
                hdcMem = CreateCompatibleDC(hdcScreen);
                hbmp = CreateCompatibleBitmap(hdcScreen, width, height);
                // The bitmap that was previously selected into the memory DC is kept in oldObj so
                // it can be put back before hbmp is deleted in the finally block.
                oldObj = SelectObject(hdcMem, hbmp);

                BitBlt(hdcMem, 0, 0, width, height,
                       hdcScreen, (int)videoTopLeft.X, (int)videoTopLeft.Y, SRCCOPY);

                // The GDI bitmap is turned into a WPF BitmapSource so that WPF's PNG encoder can
                // write it.
                BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    hbmp,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                var folder = Path.Combine(picturesPath, "EvsarixIt");
                Directory.CreateDirectory(folder);
                // The file name goes down to the second, so a second screenshot taken in the same
                // second gets the same path, and File.Create overwrites the first file.
                var filename = $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                var fullPath = Path.Combine(folder, filename);

                using (var fs = File.Create(fullPath))
                {
                    encoder.Save(fs);
                }

                Log($"[Menu] Screenshot saved: {fullPath}");
                StatusText.Text = $"Screenshot saved: {fullPath}";
            }
            catch (Exception ex)
            {
                Log($"[Menu] Screenshot failed: {ex.Message}");
            }
            finally
            {
                // Cleanup runs in reverse order of acquisition and only for handles that were
                // actually obtained. The old object is selected back first, so hbmp is no longer
                // selected in any DC when it is deleted.
                if (oldObj != IntPtr.Zero)
                {
                    SelectObject(hdcMem, oldObj);
                }
                if (hbmp != IntPtr.Zero)
                {
                    DeleteObject(hbmp);
                }
                if (hdcMem != IntPtr.Zero)
                {
                    DeleteDC(hdcMem);
                }
                if (hdcScreen != IntPtr.Zero)
                {
                    ReleaseDC(IntPtr.Zero, hdcScreen);
                }
            }
        }


        /// <summary>
        /// Reads the process command line into the connection fields, applies the software-render
        /// override, starts the early steps of the chosen connection mode, and sets the window
        /// title and tray pipe. Any exception is logged and startup continues with whatever fields
        /// were already set.
        /// </summary>
        private void ParseStartupArgs()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                Log("---- Receiver started ----");
                // The logged copy drops the executable path, and the value after --token or
                // --paircode is replaced by "***". For example, "--token abc --port 9" is logged
                // as "--token *** --port 9".
                var logArgs = args.Skip(1).ToArray();
                for (int j = 1; j < logArgs.Length; j++)
                {
                    var prev = logArgs[j - 1];
                    if (prev.Equals("--token", StringComparison.OrdinalIgnoreCase) || prev.Equals("--paircode", StringComparison.OrdinalIgnoreCase))
                        logArgs[j] = "***";
                }
                Log("Args: " + string.Join(" ", logArgs));
                Log($"Process arch: {RuntimeInformation.ProcessArchitecture}, OS arch: {RuntimeInformation.OSArchitecture}");
                Log($"BaseDirectory: {AppContext.BaseDirectory}");

                // Option names are matched without regard to case, and unknown arguments are
                // ignored. An option that takes a value consumes the next argument through ++i.
                // When that value is missing at the end of the line, the option is skipped.
                for (int i = 1; i < args.Length; i++)
                {
                    switch (args[i].ToLowerInvariant())
                    {
                        case "--host":
                            if (i + 1 < args.Length) _host = args[++i];
                            break;
                        case "--port":
                            // The value is consumed even when it is not a number. "--port x"
                            // leaves _port unchanged and moves past "x".
                            if (i + 1 < args.Length && int.TryParse(args[++i], out var p)) _port = p;
                            break;
                        case "--pcname":
                            if (i + 1 < args.Length) _targetPcName = args[++i];
                            break;
                        case "--firebase":
                            _useFirebase = true;
                            break;
                        case "--roomcode":
                            if (i + 1 < args.Length) _firebaseRoomCode = args[++i];
                            break;
                        case "--deviceid":
                            if (i + 1 < args.Length) _firebaseDeviceId = args[++i];
                            break;
                        case "--traykey":
                            if (i + 1 < args.Length) _trayKey = args[++i];
                            break;
                        case "--connectid":
                            // --connectid also turns on _useFirebase, so the Firebase setup below
                            // runs even without --firebase.
                            if (i + 1 < args.Length) { _connId = args[++i]; _connectById = true; _useFirebase = true; }
                            break;
                        case "--paircode":
                            if (i + 1 < args.Length) _pairCode = args[++i];
                            break;
                        case "--token":
                            if (i + 1 < args.Length) _presetToken = args[++i];
                            break;
                        case "--customdepacketizer":
                            _useCustomH264Depacketizer = true;
                            break;
                        case "--framecleanup":
                            _useEncodedFrameCleanup = true;
                            break;
                        case "--softwarerender":
                            _forceSoftwareRender = true;
                            break;
                    }
                }

                // Software rendering can also be forced by the EVSARIX_RENDERER environment variable
                // or a evsarix_renderer.txt file (exe directory or CommonAppData).
                _forceSoftwareRender |= ResolveSoftwareRenderOverride();

                // Firebase credentials come from environment variables, not from arguments. When a
                // refresh token is present, an ID token fetch is started early, before
                // subscribing.
                if (_useFirebase)
                {
                    _firebaseUid = Environment.GetEnvironmentVariable("EVSARIX_FB_UID");
                    _firebaseRefreshToken = Environment.GetEnvironmentVariable("EVSARIX_FB_REFRESH_TOKEN");
                    if (!string.IsNullOrEmpty(_firebaseRefreshToken))
                        FirebaseSignaling.PrefetchIdToken(_firebaseRefreshToken);
                    StartEarlySubscribe();
                }
                if (_connectById)
                {
                    _connPasscode = Environment.GetEnvironmentVariable("EVSARIX_CONN_PASSCODE");
                    _accountRefreshToken = Environment.GetEnvironmentVariable("EVSARIX_ACCOUNT_REFRESH_TOKEN");
                }
                if (_connectById && !string.IsNullOrEmpty(_connId)) Title = "Desktop Share — Connection " + _connId;
                else if (!string.IsNullOrEmpty(_targetPcName)) Title = $"Desktop Share — {_targetPcName}";

                // The tray pipe is started here whether or not --traykey was given, so _trayKey
                // may be null.
                TrayStatusPipe.Start(_trayKey, _targetPcName);

                Log($"Target: host={_host} port={_port} pcname={_targetPcName ?? "(none)"} firebase={_useFirebase} room={_firebaseRoomCode ?? "(none)"} mediaMode=SIPSorcery customDepacketizer={_useCustomH264Depacketizer} frameCleanup={_useEncodedFrameCleanup} softwareRender={_forceSoftwareRender}");

                // The key chosen for the viewer colour prefers the connection id, then the room
                // code, then the PC name. ?? only skips null, so an empty string still wins.
                ViewerColor.SetCurrentPc(_connId ?? _firebaseRoomCode ?? _targetPcName);
            }
            catch (Exception ex)
            {
                Log($"ParseStartupArgs error: {ex}");
            }
        }

        /// <summary>
        /// Returns true when the EVSARIX_RENDERER variable or an evsarix_renderer.txt file holds
        /// one of the accepted values, compared without case after trimming. The variable is
        /// checked first, then the exe directory, then the CommonAppData folder, and the first
        /// match wins. Each source's exceptions are ignored so that a broken source never stops
        /// startup.
        /// </summary>
        private static bool ResolveSoftwareRenderOverride()
        {
            bool IsTruthy(string value) =>
                value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("software", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("wpf", StringComparison.OrdinalIgnoreCase);

            try
            {
                var env = Environment.GetEnvironmentVariable("EVSARIX_RENDERER");
                if (!string.IsNullOrWhiteSpace(env) && IsTruthy(env.Trim()))
                {
                    return true;
                }
            }
            catch
            {
            }

            var rendererFileCandidates = new[]
            {
                AppContext.BaseDirectory,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsarixServer")
            };

            foreach (var dir in rendererFileCandidates)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(dir))
                    {
                        continue;
                    }

                    var file = Path.Combine(dir, "evsarix_renderer.txt");
                    if (File.Exists(file) &&
                        IsTruthy(File.ReadAllText(file).Trim()))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }


        /// <summary>
        /// Starts one connection attempt, and returns at once if already connected. If FFmpeg fails
        /// to start, it shows the reconnect button and stops. Otherwise it starts signaling over
        /// Firebase or WebSocket, runs hardware decoder setup on this thread while signaling
        /// proceeds, then awaits the connection. Any exception ends in the reconnect UI.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (_isConnected) return;
            HideReconnectButton();
            ShowConnectingOverlay();
            _manualDisconnect = false;

            // Start DTLS certificate generation now, in parallel with FFmpeg init and signaling.
            RTCPeerConnection.X_PrewarmDtlsCertificate(false);
            try
            {
                // A new CancellationTokenSource is created for each attempt.
                _cts = new CancellationTokenSource();

                if (!TryInitFFmpeg(out var ffmpegInitError))
                {
                    // The connecting overlay gives way to the disconnected screen with its reconnect
                    // button, so the user can try again.
                    ShowReconnectButton("Couldn’t start the video engine. See " + LogPath);
                    Log("FFmpeg init failed: " + ffmpegInitError);
                    return;
                }

                // The decoder reference is cleared here because only the hardware decoder from
                // TryInitHwDecoder is used.
                _decoder = null;
                Log($"Using HwAcceleratedH264Decoder only (no FFmpegVideoEncoder fallback).");
                Log($"[STARTUP] MainWindow.Loaded: BUILD={DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC, starting decoder init...");
                // Yield one pump so the UI can render before the decoder init below.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // Signals decoder readiness; completed in the finally below on every exit path.
                _decoderReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The connect task starts before decoder setup, so signaling overlaps it.
                // _decoderReady is created just before this, so a connect path that waits on it
                // sees this attempt's instance.
                var connectTask = _useFirebase ? ConnectViaFirebaseAsync() : ConnectViaWebSocketAsync();
                try
                {
                    // A failed decoder setup is logged and shown in the status bar but does not
                    // abort the connection, and _hwDecoder may stay null.
                    TryInitHwDecoder();
                    Log($"[STARTUP] Decoder init complete. _hwDecoder={(_hwDecoder != null ? "ACTIVE" : "null")}");
                }
                catch (Exception ex)
                {
                    Log($"[STARTUP] ERROR: Decoder init failed with exception: {ex}");
                    StatusText.Text = $"Decoder initialization failed: {ex.Message}. Check {LogPath}";
                }
                finally
                {
                    _decoderReady.TrySetResult();
                }
                // Connection errors surface at this await and go to the outer catch, which shows
                // the reconnect button.
                await connectTask;
            }
            catch (Exception ex)
            {
                Log($"FATAL: ConnectAsync error: {ex}");
                StatusText.Text = $"Connection failed: {ex.Message}. Check {LogPath}";
                ShowReconnectButton("Connection failed. Please try again.");
            }
        }

        /// <summary>
        /// Handles the reconnect button by cancelling any automatic retry, tearing down the current
        /// session with Disconnect(true), and running ConnectAsync again. The button is disabled
        /// until that attempt finishes. async void means only ConnectAsync's own catch handles
        /// errors from the attempt.
        /// </summary>
        private async void ReconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a reconnect is already in flight is dropped.
            if (Interlocked.Exchange(ref _reconnectInProgress, 1) == 1)
                return;
            try
            {
                ReconnectButton.IsEnabled = false;
                StatusText.Text = "Reconnecting…";
                // Hide the centered reconnect cue while the new attempt runs.
                CenterReconnectButton.Visibility = Visibility.Collapsed;
                ReconnectSpinner.Visibility = Visibility.Visible;
                ScreenDisconnectedText.Text = "Reconnecting…";
                ScreenDisconnectedOverlay.Visibility = Visibility.Visible;
                Log("Manual reconnect requested.");

                // Cancel any in-flight auto-reconnect BEFORE Disconnect so it does not race us.
                _autoReconnectCts?.Cancel();
                // The auto-reconnect counter is reset so that later automatic retries start again
                // from zero.
                _autoReconnectAttempts = 0;

                _manualDisconnect = false;
                // Disconnect must run before ConnectAsync, because ConnectAsync returns at once
                // while _isConnected is still set.
                Disconnect(true);

                await ConnectAsync();
            }
            finally
            {
                // The guard flag is cleared in finally, so a failed attempt still allows the next
                // click.
                Interlocked.Exchange(ref _reconnectInProgress, 0);
                ReconnectButton.IsEnabled = true;
            }
        }
    }
}

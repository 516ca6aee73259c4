using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LorveLor
{
    public partial class MainWindow : Window
    {
        // ── Focus helper ────────────────────────────────────────
        /// <summary>
        /// Give a grid keyboard focus, establishing a current cell if none exists.
        /// Without focus inside a grid, Home/End/Arrow keys fall through to the
        /// parent Grid/Window instead of navigating the grid's cells.
        /// </summary>
        private static void FocusGrid(System.Windows.Controls.DataGrid grid)
        {
            try
            {
                if (grid.Items.Count == 0) return;
                if (grid.SelectedIndex < 0) grid.SelectedIndex = 0;
                // A grid with rows but no columns throws here, and the catch leaves focus
                // unchanged.
                grid.CurrentCell = new DataGridCellInfo(grid.Items[grid.SelectedIndex], grid.Columns[0]);
                grid.Focus();
                System.Windows.Input.Keyboard.Focus(grid);
            }
            catch { }
        }

        // ── Local pane ──────────────────────────────────────────
        /// <summary>
        /// First folder in this machine's history that still exists — lets the
        /// "This PC" pseudo-path show the pane without losing the real location
        /// (removable drive unplugged, etc. falls through to the drives list).
        /// </summary>
        private string? FirstExistingLocalFolder(string? preferred)
        {
            try
            {
                // The preferred folder wins only if it still exists. History entries equal to the
                // drives label are skipped because they are not real folders.
                if (!string.IsNullOrWhiteSpace(preferred) && Directory.Exists(preferred)) return preferred;
                foreach (var p in _localHistory)
                    if (!string.IsNullOrWhiteSpace(p)
                        && !string.Equals(p, ThisPcLabel, StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(p))
                        return p;
            }
            catch { }
            // Null means no usable folder is left, and callers fall back to the drives view.
            return null;
        }

        /// <param name="merge">
        /// True: refresh an already-open folder in place (used by the file
        /// watcher), merging into the live collection instead of replacing
        /// it. Initial navigation stays false (fresh grid).
        /// </param>
        private void LoadLocal(string path, bool merge = false)
        {
            try
            {
                // An empty path is the drives view. _localPath is stored as "" so Up is disabled
                // and Back can return here.
                if (string.IsNullOrEmpty(path))
                {
                    // Drives view (mapped network drives included).
                    LocalGrid.ItemsSource = DriveInfo.GetDrives().Where(d => d.IsReady)
                        .Select(d => new FileEntry { Name = d.Name, FullPath = d.RootDirectory.FullName, IsFolder = true, IsDrive = true })
                        .ToList();
                    _localPath = "";
                    SetAddress(LocalPathBox, _localHistory, ThisPcLabel);
                    WatchLocal(null);   // no single folder to watch in the ThisPC view
                    SaveBrowserState();
                    return;
                }
                var entries = new List<FileEntry>();
                foreach (var d in Directory.GetDirectories(path))
                    try { var di = new DirectoryInfo(d);
                          // A folder is skipped only when it is both Hidden and System. A folder
                          // that is merely hidden still appears.
                          if ((di.Attributes & (FileAttributes.Hidden | FileAttributes.System))
                              == (FileAttributes.Hidden | FileAttributes.System)) continue; // skip Recycle-bin/system-protected folders (no upload/delete)
                          entries.Add(new FileEntry { Name = di.Name, FullPath = di.FullName, IsFolder = true, Modified = di.LastWriteTimeUtc }); }
                    catch { }
                foreach (var f in Directory.GetFiles(path))
                    try { var fi = new FileInfo(f);
                          if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System))
                              == (FileAttributes.Hidden | FileAttributes.System)) continue; // skip hidden+system files too
                          entries.Add(new FileEntry { Name = fi.Name, FullPath = fi.FullName, IsFolder = false, SizeBytes = fi.Length, Modified = fi.LastWriteTimeUtc, Extension = fi.Extension }); }
                    catch { }
                // Folders always come before files, and each group is sorted by name without
                // regard to case.
                var sorted = entries.OrderBy(e => e.IsFolder ? 0 : 1).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

                // In-place merge happens only when refreshing the folder already shown and the
                // grid holds the observable collection built below. Any other call replaces the
                // list and re-points the address box and watcher.
                if (merge
                    && string.Equals(path, _localPath, StringComparison.OrdinalIgnoreCase)
                    && LocalGrid.ItemsSource is System.Collections.ObjectModel.ObservableCollection<FileEntry>)
                {
                    MergeIntoGrid(LocalGrid, sorted);
                    // The merge path returns before SaveBrowserState, because the folder itself
                    // has not changed.
                    return;
                }
                else
                {
                    // Selection is captured by FullPath before the new collection replaces the old
                    // one, so the same files stay selected across a full reload.
                    var selBefore = CaptureSelection(LocalGrid);
                    LocalGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileEntry>(sorted);
                    _localPath = path;
                    SetAddress(LocalPathBox, _localHistory, path);
                    WatchLocal(path);
                    ReapplySelection(LocalGrid, selBefore);
                }
                SaveBrowserState();
            }
            catch (Exception ex) { BrowseStatusText.Text = "Local: " + ex.Message; }
        }

        private void NavigateLocal(string? path)
        {
            // The current path, possibly "" for drives, is pushed before loading, so Back returns
            // to the drives view too. Any new navigation clears Forward.
            _localBack.Push(_localPath); _localFwd.Clear();
            LoadLocal(path);
            UpdateLocalNav();
        }

        // ── Arrow-key navigation & multi-select (local + remote grids) ──
        private void FileGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGrid grid) return;
            var count = grid.Items.Count;
            if (count == 0) return;
            var mods = System.Windows.Input.Keyboard.Modifiers;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            bool ctrl = (mods & ModifierKeys.Control) != 0;

            // Enter without modifiers → open the selected folder. Pair with
            // ↑/↓ for a full keyboard flow: arrow to the folder, Enter to enter it.
            if (!shift && !ctrl && e.Key == System.Windows.Input.Key.Enter)
            {
                if (grid.SelectedItem is FileEntry enter && enter.IsFolder && !string.IsNullOrEmpty(enter.FullPath))
                {
                    if (grid == LocalGrid) NavigateLocal(enter.FullPath);
                    else if (_browse != null) RemoteNavigate(enter.FullPath);
                }
                e.Handled = true; return;
            }

            // Backspace without modifiers → go to the parent folder, mirroring the
            // Up button. Lets a keyboard user climb the tree from any row instead
            // of having to Tab back to the toolbar.
            if (!shift && !ctrl && e.Key == System.Windows.Input.Key.Back)
            {
                if (grid == LocalGrid) LocalUp_Click(this, new System.Windows.RoutedEventArgs());
                else                   RemoteUp_Click (this, new System.Windows.RoutedEventArgs());
                e.Handled = true; return;
            }

            // Ctrl+A ⇒ select every row in this grid, so a right-click →
            // Download/Upload can act on everything at once.
            if (ctrl && !shift && e.Key == System.Windows.Input.Key.A)
            {
                grid.SelectAll();
                // Recording the full range lets a following Ctrl+Shift+Up shrink the selection
                // from the bottom end.
                _gridRange[grid] = (0, count - 1);
                e.Handled = true; return;
            }

            // Ctrl+Shift+Up/Down ⇒ move the moving end of the selection by one row,
            // keeping the anchor fixed, so keyboard-only users can extend a range
            // without pointer input.
            if (ctrl && shift && (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Up))
            {
                (int lo, int hi) = _gridRange.TryGetValue(grid, out var r) && grid.SelectedItems.Count > 1
                    ? r : (Math.Max(0, grid.SelectedIndex), Math.Max(0, grid.SelectedIndex));
                // Only the moving end changes. With range (2,4), Down gives 5 and selects rows
                // 2..5. From (2,2), Up gives 1 and selects 1..2, because SelectGridRange orders
                // the ends.
                int movedTo = e.Key == System.Windows.Input.Key.Down ? hi + 1 : hi - 1;
                // Hitting either edge swallows the key without changing the selection.
                if (movedTo < 0 || movedTo >= count) { e.Handled = true; return; }
                SelectGridRange(grid, lo, movedTo);
                _gridRange[grid] = (lo, movedTo);
                grid.ScrollIntoView(grid.Items[movedTo]);
                e.Handled = true; return;
            }

            // Arrow ⇒ REPLACE selection with the next/prev row and make it the
            // anchor. Plain arrow = "move selection" (native file-manager
            // semantics); for EXTEND-by-one-row, use Ctrl+Shift+Up/Down above.
            if (!ctrl && !shift && (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Up))
            {
                int cur = grid.SelectedIndex;
                // With nothing selected, Down starts at the first row and Up at the last.
                int next = e.Key == System.Windows.Input.Key.Down ? (cur < 0 ? 0 : cur + 1) : (cur < 0 ? count - 1 : cur - 1);
                if (next < 0 || next >= count) { e.Handled = true; return; }
                grid.SelectedIndex = next;
                grid.ScrollIntoView(grid.Items[next]);
                _gridRange.Remove(grid);   // fresh single — next shift-range starts from here
                e.Handled = true; return;
            }
            // Any other key without Ctrl breaks an in-flight range so a future
            // shift-range doesn't grow from a stale anchor.
            if (!ctrl) _gridRange.Remove(grid);
        }

        private static void SelectGridRange(System.Windows.Controls.DataGrid grid, int a, int b)
        {
            // The ends may arrive in either order, so they are normalised before the inclusive
            // loop.
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            grid.SelectedItems.Clear();
            for (int i = lo; i <= hi; i++) grid.SelectedItems.Add(grid.Items[i]);
        }

        // Type-ahead: on a plain letter key, jump the active pane's selection to
        // the next entry starting with that letter (cycling past the current one
        // on a repeated press), auto-scrolling it into view.
        private void FileGrid_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGrid grid) return;
            if (string.IsNullOrEmpty(e.Text)) return;
            if (char.IsControl(e.Text[0])) return;             // Backspace/Space/etc. aren't typeable chars
            if (grid.Items.Count == 0) return;

            var now = DateTime.UtcNow;
            // The prefix restarts when typing moves to the other grid or when the pause since the
            // last key exceeds TypeAheadWindow.
            if (grid != _typeAheadGrid || (now - _typeAheadLastUtc) > TypeAheadWindow)
                _typeAheadPrefix = "";
            _typeAheadGrid = grid;
            _typeAheadLastUtc = now;

            // Pressing the same single letter again is treated as a cycle, not as a two-letter
            // prefix. Typing "b" twice moves to the next entry starting with "b".
            bool repeat = _typeAheadPrefix.Length == 1
                && _typeAheadPrefix.Equals(e.Text, StringComparison.CurrentCultureIgnoreCase);
            if (!repeat) _typeAheadPrefix += e.Text;

            int cur = grid.SelectedIndex;
            // A growing prefix searches from the current row, so that row stays selected while it
            // still matches. A repeat starts one row past it.
            int start = repeat ? cur + 1 : (cur < 0 ? 0 : cur);
            int idx = FindByPrefix(grid, _typeAheadPrefix, start);

            // No match past the current row: fall back to a single-letter search
            // from the top, in case the full multi-letter prefix no longer matched.
            if (idx < 0 && !repeat && _typeAheadPrefix.Length > 1)
            {
                _typeAheadPrefix = e.Text;
                idx = FindByPrefix(grid, _typeAheadPrefix, 0);
            }

            if (idx >= 0)
            {
                grid.SelectedIndex = idx;
                grid.ScrollIntoView(grid.Items[idx]);
                _gridRange.Remove(grid);
            }
            // The key is always consumed, even without a match, so letters never reach the grid's
            // own text search or cell editing.
            e.Handled = true;
        }

        /// <summary>
        /// Walk the grid from <paramref name="startAt"/> (wrapping) and return the
        /// first FileEntry whose name starts with <paramref name="prefix"/>
        /// (case-insensitive), or -1 if none. The inter-press window is
        /// enforced by the caller.
        /// </summary>
        private static int FindByPrefix(System.Windows.Controls.DataGrid grid, string prefix, int startAt)
        {
            int count = grid.Items.Count;
            if (count == 0 || prefix.Length == 0) return -1;
            for (int step = 0; step < count; step++)
            {
                // The double modulo keeps the index in range even if startAt is past the end or
                // negative: with count 4 and startAt 6, step 1 gives 7 % 4 = 3, so the search
                // wraps to the top and visits every row exactly once.
                int i = ((startAt + step) % count + count) % count;
                if (grid.Items[i] is FileEntry fe
                    && fe.Name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
                    return i;
            }
            return -1;
        }

        private void LocalGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var f = GetClickedEntry(e);
            if (f != null && f.IsFolder) NavigateLocal(f.FullPath);
        }
        private void LocalUp_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_localPath)) return;
            // A drive root has no parent, so the null result lands on the drives view.
            NavigateLocal(Directory.GetParent(_localPath)?.FullName);   // null → drives
        }
        private void LocalBack_Click(object sender, RoutedEventArgs e)
        {
            if (_localBack.Count == 0) return;
            // Back and Forward move the current path onto the opposite stack and load without
            // going through NavigateLocal, so history is not truncated.
            _localFwd.Push(_localPath);
            LoadLocal(_localBack.Pop());
            UpdateLocalNav();
        }
        private void LocalForward_Click(object sender, RoutedEventArgs e)
        {
            if (_localFwd.Count == 0) return;
            _localBack.Push(_localPath);
            LoadLocal(_localFwd.Pop());
            UpdateLocalNav();
        }
        private void UpdateLocalNav()
        {
            LocalBackButton.IsEnabled    = _localBack.Count > 0;
            LocalForwardButton.IsEnabled = _localFwd.Count > 0;
            LocalUpButton.IsEnabled      = !string.IsNullOrEmpty(_localPath);
        }

        // ── Remote pane ──
        private void IssueRemote(string? target)
        {
            if (_browse == null) return;
            if (string.IsNullOrEmpty(target)) _browse.RequestRoots();
            else _browse.ListDir(target);
        }

        private void RemoteNavigate(string? target)
        {
            if (_browse == null) return;
            // The remote path is pushed before the request is sent. _remotePath itself is assumed
            // to change only when the listing comes back.
            _remoteBack.Push(_remotePath); _remoteFwd.Clear();
            IssueRemote(target);
            UpdateRemoteNav();
        }

        private void RemoteGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_browse == null) return;
            var f = GetClickedEntry(e);
            if (f != null && f.IsFolder && !string.IsNullOrEmpty(f.FullPath)) RemoteNavigate(f.FullPath);
        }

        // Like Explorer: clicking ANywhere on a row selects it (plus modifiers for
        // multi), instead of only when you land exactly on the cell text.
        // Plain click = select only that row; Ctrl-click = toggle; Shift-click = add to selection.
        private void GridRow_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicks pass through untouched so the grid's double-click handler can open the
            // folder.
            if (e.ClickCount != 1) return;   // let double-click open the folder
            if (sender is not System.Windows.Controls.DataGridRow row) return;
            var mods = System.Windows.Input.Keyboard.Modifiers;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            bool ctrl  = (mods & ModifierKeys.Control) != 0;
            // Shift+click is left to the grid's default range selection.
            if (shift) return;
            if (ctrl)
            {
                row.IsSelected = !row.IsSelected;          // toggle without clearing the rest
                e.Handled = true;
                return;
            }
            // Plain click ⇒ highlight ONLY this row (matches Explorer): clear, then select this one.
            if (ItemsControl.ItemsControlFromItemContainer(row) is System.Windows.Controls.DataGrid dg)
                dg.SelectedItems.Clear();
            row.IsSelected = true;
            // Marking the event handled stops the cell from starting its own mouse selection after
            // the row is set.
            e.Handled = true;   // we've handled the selection on the row — don't let
                                // cells also get a mouse-event as a text selection
        }

        // Explorer behaviour: right-clicking a row makes it (and only it) the selection,
        // so the context-menu Download/Upload acts on what you right-clicked — unless the
        // row is already selected (so a right-click on a multi-selection keeps it).
        private void GridRow_PreviewMouseRightDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A right-click on an already selected row leaves a multi-selection intact for the
            // context menu.
            if (sender is not System.Windows.Controls.DataGridRow row || row.IsSelected) return;
            if (ItemsControl.ItemsControlFromItemContainer(row) is System.Windows.Controls.DataGrid dg)
                dg.SelectedItems.Clear();
            row.IsSelected = true;
        }

        private static FileEntry? GetClickedEntry(RoutedEventArgs e)
        {
            DependencyObject? dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not System.Windows.Controls.DataGridRow) dep = VisualTreeHelper.GetParent(dep);
            return (dep as System.Windows.Controls.DataGridRow)?.Item as FileEntry;
        }

        /// <summary>
        /// In-place reconcile of the file list by FullPath instead of replacing
        /// the ItemsSource: a brand-new collection would drop the context-menu
        /// anchor + multi-selection on every refresh.
        /// </summary>
        private static void MergeIntoGrid(System.Windows.Controls.DataGrid grid, List<FileEntry> fresh)
        {
            // If the grid is not showing an ObservableCollection, there is nothing to reconcile in
            // place, so the list is replaced and the selection is restored by path.
            if (grid.ItemsSource is not System.Collections.ObjectModel.ObservableCollection<FileEntry> live)
            {
                var sel0 = CaptureSelection(grid);
                grid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileEntry>(fresh);
                ReapplySelection(grid, sel0);
                return;
            }

            // Keyed case-insensitively to match Windows paths. Entries with an empty FullPath are
            // never matched, so live rows without a path are removed in the first pass.
            var byPath = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fresh)
                if (!string.IsNullOrEmpty(f.FullPath)) byPath[f.FullPath] = f;

            // Update-or-remove pass over the live collection (preserves row identity).
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var cur = live[i];
                // Existing rows are updated in place, not swapped for the fresh object, so
                // selection and context-menu anchors that point at them stay valid.
                if (byPath.TryGetValue(cur.FullPath, out var f)) cur.UpdateFrom(f);
                else live.RemoveAt(i);
            }

            // Add+reposition pass — new entries slot in at their sorted index.
            var have = new HashSet<string>(live.Select(e => e.FullPath), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fresh.Count; i++)
            {
                // HashSet.Add returns false for paths already in the live list, so only new
                // entries are inserted. A path repeated in fresh is also inserted at most once.
                if (!have.Add(fresh[i].FullPath)) continue;
                // Clamping to live.Count handles a live list that is still shorter than fresh
                // because later rows are not inserted yet. With fresh index 5 and 3 live rows, the
                // entry is appended at index 3 instead of throwing.
                live.Insert(Math.Min(i, live.Count), fresh[i]);
            }
        }

        private static HashSet<string> CaptureSelection(System.Windows.Controls.DataGrid grid)
            => grid.SelectedItems.OfType<FileEntry>().Select(f => f.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        private static void ReapplySelection(System.Windows.Controls.DataGrid grid, HashSet<string> paths)
        {
            if (paths.Count == 0) return;
            grid.SelectedItems.Clear();
            foreach (var f in (grid.ItemsSource?.OfType<FileEntry>() ?? Enumerable.Empty<FileEntry>()).Where(e => !string.IsNullOrEmpty(e.FullPath) && paths.Contains(e.FullPath)))
                grid.SelectedItems.Add(f);
        }

        // ── Local folder watcher: keep the open folder live ────────
        private void WatchLocal(string? path)
        {
            try
            {
                // Re-watching the same folder keeps the existing watcher. A null watcher forces a
                // retry, since the path is recorded even when watching failed.
                if (string.Equals(_localWatchedPath, path, StringComparison.OrdinalIgnoreCase) && _localWatcher != null) return;
                // Raising is disabled before disposal so no further events queue a refresh for the
                // old folder.
                if (_localWatcher != null) { _localWatcher.EnableRaisingEvents = false; _localWatcher.Dispose(); _localWatcher = null; }
                _localWatchedPath = path;
                // A null path (drives view) or a vanished folder leaves nothing watched. Refreshes
                // then come only from navigation.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                var w = new FileSystemWatcher(path)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                };
                // Poke a debounce on any filesystem event. Fires on
                // whatever background thread raised FSW — must re-enter WPF's
                // UI thread via Dispatcher.InvokeAsync before touching
                // DispatcherTimer or _localPath.
                FileSystemEventHandler h = (_, _) => Dispatcher.InvokeAsync(DebounceLocalRefresh);
                w.Created += h; w.Deleted += h; w.Changed += h;
                w.Renamed += (_, _) => Dispatcher.InvokeAsync(DebounceLocalRefresh);
                w.Error   += (_, _) => Dispatcher.InvokeAsync(DebounceLocalRefresh);   // lost-events → a refresh recovers state
                w.EnableRaisingEvents = true;
                _localWatcher = w;
            }
            catch { /* unwatchable (permissions / gone) — fall back to manual refresh */ }
        }

        private void DebounceLocalRefresh()
        {
            if (_localWatchDebounce == null)
            {
                _localWatchDebounce = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250)   // coalesce a multi-file copy into one reload
                };
                _localWatchDebounce.Tick += (_, _) =>
                {
                    // The timer is one-shot per burst. It is restarted only by the next filesystem
                    // event.
                    _localWatchDebounce!.Stop();
                    // Events that arrive while the browser is hidden, or while the drives view is
                    // shown, do not reload anything.
                    if (BrowsePanel.Visibility == Visibility.Visible && !string.IsNullOrEmpty(_localPath))
                        LoadLocal(_localPath, merge: true);   // refresh the open folder in place
                };
            }
            // Stop then Start restarts the interval on every event, so a burst of changes produces
            // one reload after the burst goes quiet.
            _localWatchDebounce.Stop();
            _localWatchDebounce.Start();
        }

        private void RemoteUp_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) return;
            if (string.IsNullOrEmpty(_remotePath)) return;   // already at roots
            // For a root such as C:\, GetDirectoryName returns null, so Up leads to the roots
            // list.
            var parentPath = Path.GetDirectoryName(_remotePath);
            RemoteNavigate(string.IsNullOrEmpty(parentPath) ? "" : parentPath);
        }
        private void RemoteBack_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null || _remoteBack.Count == 0) return;
            _remoteFwd.Push(_remotePath);
            IssueRemote(_remoteBack.Pop());
            UpdateRemoteNav();
        }
        private void RemoteForward_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null || _remoteFwd.Count == 0) return;
            _remoteBack.Push(_remotePath);
            IssueRemote(_remoteFwd.Pop());
            UpdateRemoteNav();
        }
        private void UpdateRemoteNav()
        {
            // Every remote navigation control is disabled while there is no browse session,
            // whatever the history stacks hold.
            RemoteBackButton.IsEnabled    = _browse != null && _remoteBack.Count > 0;
            RemoteForwardButton.IsEnabled = _browse != null && _remoteFwd.Count > 0;
            RemoteUpButton.IsEnabled      = _browse != null && !string.IsNullOrEmpty(_remotePath);
        }

        // ── Transfers ─────────────────────────────────────────
        private void BrowseDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) { BrowseStatusText.Text = "Remote not connected."; return; }
            var selected = RemoteGrid.SelectedItems.OfType<FileEntry>()
                .Where(f => !f.IsFolder && !string.IsNullOrEmpty(f.FullPath)).ToList();
            var files = selected.Select(f => f.FullPath).ToList();
            if (files.Count == 0) { BrowseStatusText.Text = "Select one or more remote files to download."; return; }
            // Download into the LOCAL pane's current folder (or Downloads if none).
            string saveDir = !string.IsNullOrEmpty(_localPath) && Directory.Exists(_localPath)
                ? _localPath!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Windows protects drive roots (C:\) and Program Files even from an elevated
            // app — catch it here with a Downloads offer rather than a thrown error.
            if (!IsDirectoryWritable(saveDir))
            {
                var (idx, _) = ShowThemedDialog("No write access",
                    $"You don’t have permission to save files to:\n\n{saveDir}\n\nWindows protects this folder (a drive root like C:\\, or Program Files). Save to your Downloads folder instead?",
                    new[] { "Save to Downloads", "Cancel" }, 0, false);
                // Any choice except the first button, including closing the dialog, cancels the
                // download.
                if (idx != 0) { BrowseStatusText.Text = "Download cancelled — open a folder you can write to."; return; }
                var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                try { Directory.CreateDirectory(downloads); } catch { }
                Log($"[Browse] save dir '{saveDir}' not writable → user chose Downloads");
                saveDir = downloads;
            }
            // Files that already exist in that folder ask once: Overwrite / Skip / Cancel.
            var conflicts = files.Where(p => File.Exists(Path.Combine(saveDir, Path.GetFileName(p)))).ToList();
            var choice = ResolveConflicts(conflicts.Select(Path.GetFileName));
            if (choice == ConflictChoice.Cancel) return;
            // Skip removes every clashing path, so the transfer only ever writes files that did
            // not exist.
            if (choice == ConflictChoice.Skip) files = files.Except(conflicts).ToList();
            if (files.Count == 0) { BrowseStatusText.Text = "Nothing to download (all skipped)."; return; }
            // Known total from the selected entries' sizes. Clamp non-negative only
            // — a true 0-byte file must count as 0, not be hidden as "unknown".
            long totalBytes = selected.Where(en => files.Contains(en.FullPath))
                                      .Sum(en => Math.Max(0L, en.SizeBytes));
            // Overwrite is always true, because any Skip choice was already applied by filtering
            // the list above.
            _browse.Download(files, saveDir, overwrite: true, totalBytes: totalBytes);
        }

        private void BrowseUpload_Click(object sender, RoutedEventArgs e)
        {
            if (_browse == null) { BrowseStatusText.Text = "Remote not connected."; return; }
            var sources = LocalGrid.SelectedItems.OfType<FileEntry>()
                .Where(f => !f.IsFolder && !string.IsNullOrEmpty(f.FullPath))
                .Select(f => f.FullPath).ToList();
            if (sources.Count == 0) { BrowseStatusText.Text = "Select one or more local files to upload."; return; }
            // An empty remote path is the roots list, which has no folder to upload into.
            if (string.IsNullOrEmpty(_remotePath)) { BrowseStatusText.Text = "Open a remote folder first, then upload into it."; return; }
            // Collect clashes (same file name already in the remote folder shown) and ask once — default
            // Overwrite (Explorer's "Replace the file in the destination"), Skip, or Cancel.
            var remoteNames = ((RemoteGrid.ItemsSource as IEnumerable<FileEntry>)
                ?? Enumerable.Empty<FileEntry>())
                .Where(en => !en.IsFolder).Select(en => en.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var conflicts = sources.Where(p => remoteNames.Contains(Path.GetFileName(p))).ToList();
            var choice = ResolveConflicts(conflicts.Select(Path.GetFileName));
            if (choice == ConflictChoice.Cancel) return;
            if (choice == ConflictChoice.Skip) sources = sources.Except(conflicts).ToList();
            if (sources.Count == 0) { BrowseStatusText.Text = "Nothing to upload (all skipped)."; return; }
            // Exact total from the known source sizes; unreadable files count as 0.
            long totalBytes = sources.Sum(p => { try { return new FileInfo(p).Length; } catch { return 0L; } });
            _browse.Upload(sources, _remotePath, overwrite: true, totalBytes: totalBytes);
        }
    }
}

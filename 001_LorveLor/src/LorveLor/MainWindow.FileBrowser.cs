/*
 * Runs a two-pane file browser: the local pane reads the disk directly, while the remote pane is
 * driven by one BrowseClient whose events are moved onto the UI thread through the Dispatcher.
 * OpenFileBrowser restores the saved local state, then creates or reuses the client. The client's
 * events fill the remote grid, the address-box histories and the upload/download transfer rows.
 * Per-PC folder history and the last local path go to a JSON file, loaded lazily once and
 * rewritten after navigations; on the first roots reply, saved remote folders are tried in turn
 * until one lists. A plain click in a grid's first column toggles that row in the selection.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorveLor;

public partial class MainWindow
{
    private void OpenFileBrowser()
    {
        // Binds the transfer lists and path-box histories; later calls return at once.
        InitTransferLists();

        // The back and forward stacks restart empty each time the browser opens.
        _localBack.Clear();
        _localFwd.Clear();
        // Besides returning the last local path, this call replaces the local history and the
        // per-PC remote maps from disk.
        var savedLocal = LoadBrowserState();
        LoadLocal(FirstExistingLocalFolder(savedLocal), false);
        BuildLocalQuickLinks();
        UpdateLocalNav();

        // Remote browsing needs either the Firebase client or the LAN REST route (LAN fast path
        // plus a bearer token). With neither, the remote pane is blanked and no client is created.
        var hasRest = _lanFastPath && !string.IsNullOrEmpty(_accessToken);
        if (_firebase is null && !hasRest)
        {
            RemotePathBox.Text = "(unavailable)";
            BrowseStatusText.Text = "Remote file browsing needs a LAN connection or internet (cloud) mode.";
            RemoteGrid.ItemsSource = null;
            RemoteQuickList.ItemsSource = null;
            UpdateRemoteNav();
            return;
        }

        // Read before EnsureBrowseClient, so "(connecting…)" appears only when no open client
        // existed. An already-open client is instead asked for roots, and that reply overwrites
        // the path box.
        var wasOpen = _browse is { IsOpen: true };
        _remoteBack.Clear();
        _remoteFwd.Clear();
        EnsureBrowseClient();
        if (!wasOpen)
        {
            RemotePathBox.Text = "(connecting…)";
            BrowseStatusText.Text = "Connecting to remote PC…";
        }

        UpdateRemoteNav();
    }

    private void EnsureBrowseClient()
    {
        // An existing client is never re-created here, whether open or closed. Only an open one is
        // asked to resend its roots.
        if (_browse is not null)
        {

            if (_browse.IsOpen)
                _browse.RequestRoots();
            return;
        }

        // Clipboard pastes and drags start transfers before the Files tab may ever have opened;
        // their rows need the lists bound (and the "No downloads." texts hooked) first.
        InitTransferLists();
        // _firebase may be null here when only the LAN route is available.
        var client = new BrowseClient(_firebase, Log, () => false);
        _browse = client;
        // Cleared so that this client's first RootsReceived starts the saved-folder restore
        // exactly once.
        _remoteRestoreDone = false;

        // LAN REST mode is tried only with both the fast path and a token. If setup throws, the
        // error is logged and the client keeps its default mode, which the log names as WebRTC.
        if (_lanFastPath && !string.IsNullOrEmpty(_accessToken))
        {
            try
            {
                client.EnableLanMode(BaseUrl, _accessToken,
                    Connections.EmbeddedCerts.TryLoadClientCertificate());
                Log($"[Browse] LAN REST mode enabled for {BaseUrl}");
            }
            catch (Exception ex)
            {
                Log($"[Browse] LAN REST setup failed ({ex.Message}) — falling back to WebRTC browse");
            }
        }
        else
        {
            Log($"[Browse] Using WebRTC browse over relay " +
                $"(lanReachable={_lanFastPath}, bearer={(string.IsNullOrEmpty(_accessToken) ? "none" : "yes")})");
        }

        HookFileClipboardTransfers(client);

        // The secret key lives on the window, and the client reads and writes it through these
        // delegates. The prompt uses Dispatcher.Invoke, so the calling thread waits until the
        // dialog returns.
        client.GetSecretKey = () => _accountSecretKey;
        client.SetSecretKey = k => _accountSecretKey = k;
        client.PromptSecretKey = msg => Dispatcher.Invoke(() => PromptForSecretKey(msg));
        client.AudioOpen += () => Dispatcher.InvokeAsync(EnsureAudioPlayer);
        client.AudioFrame += SubmitRemoteAudio;
        client.AudioClosed += () => Dispatcher.InvokeAsync(() => DisposeAudioPlayer());
        // A successful connect resets the reconnect counters, hides the reconnect UI, then
        // requests roots.
        client.Ready += () => Dispatcher.InvokeAsync(() =>
        {
            BrowseStatusText.Text = "Connected.";
            _browseReconnectAttempts = 0;
            _browseReconnectScheduledFor = null;
            BrowseReconnectButton.Visibility = Visibility.Collapsed;
            RemoteDisconnectedOverlay.Visibility = Visibility.Collapsed;
            client.RequestRoots();
        });
        // An empty _remotePath means the roots view. The PC's history is loaded before SetAddress,
        // so ThisPcLabel is pushed into the right list. BeginRemoteRestore later skips that label.
        client.RootsReceived += entries => Dispatcher.InvokeAsync(() =>
        {
            _remotePath = "";
            LoadRemoteHistoryForPc();
            SetAddress(RemotePathBox, _remoteHistory, ThisPcLabel);
            RemoteGrid.ItemsSource = entries;
            BuildRemoteQuickLinks(entries);
            UpdateRemoteNav();
            if (!_remoteRestoreDone)
            {
                _remoteRestoreDone = true;
                BeginRemoteRestore();
            }
        });
        // A pushed list is an unrequested update. It is merged only when its path matches the
        // current folder (ignoring case), and leaves the address, history and selection alone.
        client.ListReceived += (path, entries, pushed) => Dispatcher.InvokeAsync(() =>
        {
            if (pushed)
            {
                if (!string.Equals(path, _remotePath, StringComparison.OrdinalIgnoreCase)) return;
                MergeIntoGrid(RemoteGrid, entries);
                return;
            }
            // Any requested list that succeeds ends a restore and drops the remaining queued
            // folders.
            _remoteAddressPending = false;
            if (_remoteRestoring) { _remoteRestoring = false; _remoteRestoreQueue.Clear(); }
            _remotePath = path;
            SetAddress(RemotePathBox, _remoteHistory, path);
            SaveBrowserState();
            // Replacing ItemsSource would lose the selection, so it is captured first and
            // reapplied to the new collection.
            var selected = CaptureSelection(RemoteGrid);
            RemoteGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileEntry>(entries);
            ReapplySelection(RemoteGrid, selected);
            UpdateRemoteNav();
        });
        client.ListError += m => Dispatcher.InvokeAsync(() =>
        {
            // During a restore, a failed folder silently moves on to the next saved one. The error
            // text is shown only outside a restore.
            if (_remoteRestoring) { TryNextRemoteRestore(); return; }
            BrowseStatusText.Text = "Remote: " + m;
            // Set only for typed or picked addresses. The box flashes and reverts to the current
            // path, or to ThisPcLabel at the roots.
            if (_remoteAddressPending)
            {
                _remoteAddressPending = false;
                BlinkRed(RemotePathBox);
                RemotePathBox.Text = string.IsNullOrEmpty(_remotePath) ? ThisPcLabel : _remotePath;
            }
        });
        client.Status += s => Dispatcher.InvokeAsync(() => BrowseStatusText.Text = s);
        client.Closed += () => Dispatcher.InvokeAsync(() =>
        {
            // Closed events from a client that has since been replaced are ignored.
            if (!ReferenceEquals(_browse, client)) return;
            // The status text and reconnect button change only while the panel is visible. The
            // overlay and the reconnect schedule apply either way.
            if (BrowsePanel.Visibility == Visibility.Visible)
            {
                BrowseStatusText.Text = "Remote browse disconnected.";
                BrowseReconnectButton.Visibility = Visibility.Visible;
            }
            RemoteDisconnectedOverlay.Visibility = Visibility.Visible;
            ScheduleBrowseReconnect(client);
        });

        // Rows are keyed by transfer id in _transfers and inserted at index 0, so the newest is
        // listed first.
        client.TransferStarted += (id, name, up) => Dispatcher.InvokeAsync(() =>
        {
            var item = new TransferItem { Id = id, Name = name, IsUpload = up };
            _transfers[id] = item;
            (up ? _uploadItems : _downloadItems).Insert(0, item);
        });
        // Progress and stats are dropped once a row is terminal, so a late update cannot overwrite
        // its final state. Detail text is still accepted.
        client.TransferProgress += (id, pct) => Dispatcher.InvokeAsync(() =>
        {
            if (_transfers.TryGetValue(id, out var item) && !item.IsTerminal) item.Percent = pct;
        });
        client.TransferStats += (id, mbps, remaining) => Dispatcher.InvokeAsync(() =>
        {
            if (_transfers.TryGetValue(id, out var item) && !item.IsTerminal) item.SetStats(mbps, remaining);
        });
        client.TransferDetail += (id, detail) => Dispatcher.InvokeAsync(() =>
        {
            if (_transfers.TryGetValue(id, out var item)) item.Detail = detail;
        });
        client.TransferEnded += (id, success, reason) => Dispatcher.InvokeAsync(() =>
        {
            // Once a row is terminal, it keeps its first final state, and later end events are
            // ignored. On failure, the reason string itself becomes the state.
            if (!_transfers.TryGetValue(id, out var item) || item.IsTerminal) return;
            item.State = success ? "done" : reason;
            if (success) item.Percent = 100;
        });
        // Reloads the current local folder; in the This PC view (empty path) it does nothing.
        client.LocalChanged += () => Dispatcher.InvokeAsync(() =>
        {
            if (!string.IsNullOrEmpty(_localPath)) LoadLocal(_localPath, false);
        });
        // Re-lists the current remote folder, or the roots when none is open.
        client.RemoteChanged += () => Dispatcher.InvokeAsync(() =>
        {
            if (string.IsNullOrEmpty(_remotePath))
                _browse?.RequestRoots();
            else
                _browse?.ListDir(_remotePath);
        });

        // Called only after every handler is attached, so no early event goes unhandled. The call
        // is not awaited.
        client.StartAsync();
    }

    private void InitTransferLists()
    {
        // A bound DownloadItemsList marks the work as done, which keeps the CollectionChanged
        // handlers from being added twice.
        if (DownloadItemsList.ItemsSource is not null) return;
        DownloadItemsList.ItemsSource = _downloadItems;
        UploadItemsList.ItemsSource = _uploadItems;
        RemotePathBox.ItemsSource = _remoteHistory;
        LocalPathBox.ItemsSource = _localHistory;
        // The "No downloads."/"No uploads." texts are recomputed only when their collection
        // changes.
        _downloadItems.CollectionChanged += (_, _) =>
            DownloadEmptyText.Visibility = _downloadItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _uploadItems.CollectionChanged += (_, _) =>
            UploadEmptyText.Visibility = _uploadItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TransferStop_Click(object sender, RoutedEventArgs e)
    {
        // The same button stops an active transfer or dismisses a finished row.
        if (sender is not System.Windows.Controls.Button { DataContext: TransferItem item }) return;
        // Removing from both lists is harmless, since Remove on the list that lacks the item
        // changes nothing.
        if (item.IsTerminal)
        {
            _transfers.Remove(item.Id);
            _downloadItems.Remove(item);
            _uploadItems.Remove(item);
            return;
        }
        // The row is marked stopped locally before the client is told, so the UI changes without
        // waiting for a reply.
        item.State = "stopped";
        _browse?.StopTransfer(item.Id);
    }

    /// <summary>
    /// On Enter, an empty entry or ThisPcLabel goes to the roots, which cannot be a bad address.
    /// Any other text sets _remoteAddressPending, so a ListError flashes the box and restores the
    /// previous path. Enter is marked handled even when no client exists.
    /// </summary>
    private void RemotePathBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        if (_browse is null) return;
        var typed = (RemotePathBox.Text ?? "").Trim();
        if (typed.Length == 0 || typed.Equals(ThisPcLabel, StringComparison.OrdinalIgnoreCase))
        {
            _remoteAddressPending = false;
            RemoteNavigate("");
        }
        else
        {
            _remoteAddressPending = true;
            RemoteNavigate(typed);
        }
    }

    /// <summary>
    /// Local paths are checked at once with Directory.Exists. A missing folder flashes the box and
    /// restores the current path, or ThisPcLabel when at the roots.
    /// </summary>
    private void LocalPathBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        var typed = (LocalPathBox.Text ?? "").Trim();
        if (typed.Length == 0 || typed.Equals(ThisPcLabel, StringComparison.OrdinalIgnoreCase))
            NavigateLocal(null);
        else if (Directory.Exists(typed))
            NavigateLocal(typed);
        else
        {
            BlinkRed(LocalPathBox);
            LocalPathBox.Text = string.IsNullOrEmpty(_localPath) ? ThisPcLabel : _localPath;
        }
    }

    /// <summary>
    /// Clearing SelectedItem raises SelectionChanged again; _suppressPathSel makes that nested call
    /// return. It also leaves nothing selected, so the same history entry can be picked again
    /// later.
    /// </summary>
    private void RemotePathBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressPathSel || _browse is null) return;
        if (RemotePathBox.SelectedItem is string path && !string.IsNullOrEmpty(path))
        {
            _suppressPathSel = true;
            RemotePathBox.SelectedItem = null;
            _suppressPathSel = false;
            if (path.Equals(ThisPcLabel, StringComparison.OrdinalIgnoreCase))
            {
                _remoteAddressPending = false;
                RemoteNavigate("");
            }
            else
            {
                _remoteAddressPending = true;
                RemoteNavigate(path);
            }
        }
    }

    private void LocalPathBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressPathSel) return;
        if (LocalPathBox.SelectedItem is string path && !string.IsNullOrEmpty(path))
        {
            _suppressPathSel = true;
            LocalPathBox.SelectedItem = null;
            _suppressPathSel = false;
            if (path.Equals(ThisPcLabel, StringComparison.OrdinalIgnoreCase))
                NavigateLocal(null);
            else if (Directory.Exists(path))
                NavigateLocal(path);
            else
            {
                BlinkRed(LocalPathBox);
                LocalPathBox.Text = string.IsNullOrEmpty(_localPath) ? ThisPcLabel : _localPath;
            }
        }
    }

    /// <summary>
    /// Moves text to the front of the history, removing case-insensitive duplicates, and keeps at
    /// most 15 entries. Example: [C:\A, C:\B] with "c:\b" gives [c:\b, C:\A]. Empty text leaves the
    /// history untouched but still sets the box. The suppress flag keeps these box changes from
    /// starting a navigation.
    /// </summary>
    private void SetAddress(System.Windows.Controls.ComboBox box, System.Collections.ObjectModel.ObservableCollection<string> hist, string text)
    {
        _suppressPathSel = true;

        if (!string.IsNullOrEmpty(text))
        {
            for (var i = hist.Count - 1; i >= 0; i--)
                if (string.Equals(hist[i], text, StringComparison.OrdinalIgnoreCase)) hist.RemoveAt(i);
            hist.Insert(0, text);
            while (hist.Count > 15) hist.RemoveAt(hist.Count - 1);
        }

        box.SelectedItem = null;
        box.Text = text;
        _suppressPathSel = false;
    }

    /// <summary>
    /// The history key prefers a connection id, then the room code, then the host name, then the
    /// target PC name, and finally _host.
    /// </summary>
    private string RemotePcKey
    {
        get
        {
            var conn = _connId ?? _firebaseRoomCode;
            if (!string.IsNullOrWhiteSpace(conn)) return conn;
            var name = _hostName ?? _targetPcName;
            return string.IsNullOrWhiteSpace(name) ? _host : name;
        }
    }

    /// <summary>
    /// LoadBrowserState sets the loaded flag itself, even when the file is missing or unreadable,
    /// so loading is attempted only once.
    /// </summary>
    private void EnsureBrowserStateLoaded()
    {
        if (!_browserStateLoaded) LoadBrowserState();
    }

    /// <summary>
    /// Queues saved folders in history order, most recent first, skipping blanks and ThisPcLabel.
    /// Example: [This PC, D:\Work, C:\Temp] tries D:\Work first, then C:\Temp only if D:\Work
    /// fails.
    /// </summary>
    private void BeginRemoteRestore()
    {
        _remoteRestoreQueue.Clear();
        foreach (var p in _remoteHistory)
            if (!string.IsNullOrWhiteSpace(p) && !string.Equals(p, ThisPcLabel, StringComparison.OrdinalIgnoreCase))
                _remoteRestoreQueue.Enqueue(p);
        _remoteRestoring = _remoteRestoreQueue.Count > 0;
        if (_remoteRestoring) TryNextRemoteRestore();
    }

    /// <summary>
    /// When the queue runs out, the restore ends and the pane stays on the roots.
    /// </summary>
    private void TryNextRemoteRestore()
    {
        if (_remoteRestoreQueue.Count == 0) { _remoteRestoring = false; return; }
        IssueRemote(_remoteRestoreQueue.Dequeue());
    }

    /// <summary>
    /// Folds older history into the current key in two steps. First, a list saved under the PC name
    /// itself is merged without duplicates or a cap. Second, other keys recorded for the same name
    /// are treated as stale connections. Example: key conn2 named Desk, with conn1 also mapped to
    /// Desk and holding [X, Y]: conn2 gets X and Y, and conn1 is dropped.
    /// </summary>
    private void LoadRemoteHistoryForPc()
    {
        try
        {
            EnsureBrowserStateLoaded();
            var key = RemotePcKey;
            // Prefers _targetPcName, the reverse of RemotePcKey's name order.
            var nameKey = (_targetPcName ?? _hostName)?.Trim();

            if (!string.IsNullOrEmpty(nameKey)
                && !string.Equals(nameKey, key, StringComparison.OrdinalIgnoreCase)
                && _remoteHistoryByPc.TryGetValue(nameKey, out var legacy))
            {
                var existing = _remoteHistoryByPc.TryGetValue(key, out var cur) ? cur : new List<string>();
                foreach (var p in legacy)
                    if (!existing.Contains(p, StringComparer.OrdinalIgnoreCase)) existing.Add(p);
                _remoteHistoryByPc[key] = existing;
                _remoteHistoryByPc.Remove(nameKey);
            }

            if (!string.IsNullOrEmpty(nameKey))
            {
                _pcNameByKey[key] = nameKey;
                foreach (var staleConn in _pcNameByKey
                    .Where(kv => !string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(kv.Value, nameKey, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key).ToList())
                {
                    if (_remoteHistoryByPc.TryGetValue(staleConn, out var stale))
                    {
                        var cur = _remoteHistoryByPc.TryGetValue(key, out var c2) ? c2 : new List<string>();
                        foreach (var p in stale)
                            if (cur.Count < 20 && !cur.Contains(p, StringComparer.OrdinalIgnoreCase)) cur.Add(p);
                        _remoteHistoryByPc[key] = cur;
                        _remoteHistoryByPc.Remove(staleConn);
                        Log($"[Browse] Folder history for {nameKey}: merged {stale.Count} folder(s) saved under another connection");
                    }
                    _pcNameByKey.Remove(staleConn);
                }
            }

            // The visible history is rebuilt from this PC's stored list, skipping blanks, then
            // saved. Any exception is swallowed, leaving whatever was merged so far.
            _remoteHistory.Clear();
            if (_remoteHistoryByPc.TryGetValue(RemotePcKey, out var list))
                foreach (var p in list)
                    if (!string.IsNullOrWhiteSpace(p)) _remoteHistory.Add(p);
            SaveBrowserState();
        }
        catch { }
    }

    private static string BrowserStatePath => Path.Combine(PrefsDir, "browser-state.json");

    private void SaveBrowserState()
    {
        try
        {
            EnsureBrowserStateLoaded();
            var key = RemotePcKey;
            // An empty visible history never overwrites a stored list. The maps go into the state
            // object as they are, so the file mirrors memory.
            if (!string.IsNullOrWhiteSpace(key) && _remoteHistory.Count > 0)
                _remoteHistoryByPc[key] = _remoteHistory.ToList();
            var state = new BrowserState
            {
                LastLocalPath = _localPath,
                LocalHistory = _localHistory.ToList(),
                RemoteHistoryByPc = _remoteHistoryByPc,
                PcNameByKey = _pcNameByKey,
            };
            var path = BrowserStatePath;
            // The folder is created before writing. Any failure to write is swallowed silently.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch { }
    }

    /// <summary>
    /// Returns the last local path, or null when the file is missing, unparsable or deserializes to
    /// null. In those cases the in-memory history is left as it was.
    /// </summary>
    private string? LoadBrowserState()
    {
        _browserStateLoaded = true;
        try
        {
            var path = BrowserStatePath;
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<BrowserState>(File.ReadAllText(path));
            if (state is null) return null;
            _localHistory.Clear();
            if (state.LocalHistory is not null)
                foreach (var p in state.LocalHistory)
                    if (!string.IsNullOrWhiteSpace(p)) _localHistory.Add(p);

            // Entries with blank keys, null lists or blank names are dropped on load.
            _remoteHistoryByPc.Clear();
            if (state.RemoteHistoryByPc is not null)
                foreach (var kv in state.RemoteHistoryByPc)
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null)
                        _remoteHistoryByPc[kv.Key] = kv.Value;

            _pcNameByKey.Clear();
            if (state.PcNameByKey is not null)
                foreach (var kv in state.PcNameByKey)
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                        _pcNameByKey[kv.Key] = kv.Value;

            return state.LastLocalPath;
        }
        catch { return null; }
    }


    private void BlinkRed(System.Windows.Controls.Control box)
    {
        var brush = new SolidColorBrush(Colors.White);
        box.Background = brush;
        // Each 300 ms pass goes to white and back, repeated twice, so the box flashes twice over
        // about 1.2 seconds.
        var anim = new ColorAnimation
        {
            From = (Color)ColorConverter.ConvertFromString("#FF6B6B"),
            To = Colors.White,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2),
        };
        // Clearing the local value afterwards restores whatever background the style supplies.
        anim.Completed += (_, _) => box.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    private void BrowseClose_Click(object sender, RoutedEventArgs e)
    {
        ScreenTab.IsChecked = true;
    }

    /// <summary>
    /// Adds a link only for folders that exist. The This PC link has an empty path, which
    /// LocalQuickLink_Click maps to null.
    /// </summary>
    private void BuildLocalQuickLinks()
    {
        var links = new List<QuickLink>();
        void add(string name, Environment.SpecialFolder folder, string glyph, string brush)
        {
            var p = Environment.GetFolderPath(folder);
            if (Directory.Exists(p)) links.Add(new QuickLink { Name = name, Path = p, Glyph = glyph, Brush = brush });
        }
        add("Desktop",     Environment.SpecialFolder.DesktopDirectory, "\uE8B7", "#E8B339");
        add("Documents",   Environment.SpecialFolder.MyDocuments,      "\uE8A5", "#0067C0");
        try
        {
            // Downloads is built from the user-profile path, inside its own try, so a failure only
            // omits that link.
            var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(dl)) links.Add(new QuickLink { Name = "Downloads", Path = dl, Glyph = "\uE896", Brush = "#0067C0" });
        }
        catch { }
        add("Pictures",    Environment.SpecialFolder.MyPictures,       "\uE91B", "#2C9C8F");
        add("Videos",      Environment.SpecialFolder.MyVideos,         "\uE714", "#7E57C2");
        add("Music",       Environment.SpecialFolder.MyMusic,          "\uE8D6", "#2E9E6B");

        links.Add(new QuickLink { Name = ThisPcLabel, Path = "", Glyph = "\uE772", Brush = "#6E6E6E" });
        // Lists only ready drives, one try per drive, with the trailing backslash trimmed from the
        // name (C:\ becomes C:).
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.IsReady)
                    links.Add(new QuickLink
                    {
                        Name = d.Name.TrimEnd('\\'), Path = d.RootDirectory.FullName,
                        Glyph = "\uEDA2", Brush = "#6E6E6E",
                    });
            }
            catch { }
        }
        LocalQuickList.ItemsSource = links;
    }

    /// <summary>
    /// Always starts with This PC (empty path), followed by one link per remote root; drives and
    /// folders get different glyphs and brushes.
    /// </summary>
    private void BuildRemoteQuickLinks(List<FileEntry> roots)
    {
        var links = new List<QuickLink>
        {
            new() { Name = ThisPcLabel, Path = "", Glyph = "\uE772", Brush = "#6E6E6E" },
        };
        foreach (var r in roots)
            links.Add(new QuickLink
            {
                Name = r.Name, Path = r.FullPath,
                Glyph = r.IsDrive ? "\uEDA2" : "\uE8B7",
                Brush = r.IsDrive ? "#6E6E6E" : "#0067C0",
            });
        RemoteQuickList.ItemsSource = links;
    }

    /// <summary>
    /// Local navigation uses null for This PC. The remote side passes the empty path unchanged,
    /// since "" is its roots marker.
    /// </summary>
    private void LocalQuickLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { DataContext: QuickLink l })
            NavigateLocal(string.IsNullOrEmpty(l.Path) ? null : l.Path);
    }

    private void RemoteQuickLink_Click(object sender, RoutedEventArgs e)
    {
        if (_browse is null) return;
        if (sender is System.Windows.Controls.Button { DataContext: QuickLink l })
            RemoteNavigate(l.Path);
    }

    /// <summary>
    /// The toggle runs in the preview phase, before the grid's own click handling. Focus is
    /// deferred to Input priority.
    /// </summary>
    private void FileGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid grid) return;
        TryToggleCheckColumn(grid, e);
        Dispatcher.InvokeAsync(() => FocusGrid(grid), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Every press resets the pending toggle. Only a click with no modifier keys, in column 0, on a
    /// selectable FileEntry, toggles that row. Example: with {A, B} selected, clicking B's check
    /// cell gives {A}, and clicking C's gives {A, B, C}.
    /// </summary>
    private void TryToggleCheckColumn(System.Windows.Controls.DataGrid grid, System.Windows.Input.MouseButtonEventArgs e)
    {
        _checkKeep = null;
        _checkGrid = null;
        if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
        var cell = FindAncestor<System.Windows.Controls.DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell is null || grid.Columns.Count == 0 || cell.Column != grid.Columns[0]) return;
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(cell);
        if (row?.Item is not FileEntry entry || !entry.IsSelectable) return;

        var keep = grid.SelectedItems.Cast<object>().ToList();
        if (!keep.Remove(row.Item)) keep.Add(row.Item);
        _checkKeep = keep;
        _checkGrid = grid;
        ApplyGridSelection(grid, keep);
    }

    /// <summary>
    /// The grid's own click can replace the selection with just the clicked row, so the kept set is
    /// reapplied afterwards at Input priority.
    /// </summary>
    private void FileGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_checkKeep is null || !ReferenceEquals(sender, _checkGrid)) return;
        var grid = _checkGrid;
        var keep = _checkKeep;
        Dispatcher.BeginInvoke(new Action(() => ApplyGridSelection(grid, keep)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// On mouse-up, the kept set is applied one last time. The pending state is cleared only if a
    /// newer press hasn't replaced it in the meantime.
    /// </summary>
    private void FileGrid_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_checkKeep is null || !ReferenceEquals(sender, _checkGrid)) return;
        var grid = _checkGrid;
        var keep = _checkKeep;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyGridSelection(grid, keep);
            if (ReferenceEquals(_checkKeep, keep)) { _checkKeep = null; _checkGrid = null; }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}

using SIPSorcery.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LorveLor;

public partial class MainWindow
{
    // ── virtual file clipboard ────────────────────────────────────────────

    private static (string stage, List<GarteNo.VirtualFileClipboard.Item> items, VirtualOffer offer) BuildLocalVirtual(
        List<(string path, string rel, long size)> entries)
    {
        string stage = NewLocalStageDir();
        // Grouped by the parent of e.rel without regard to case, so each folder is fetched as a
        // single batch.
        var groups = entries.GroupBy(e => Path.GetDirectoryName(e.rel) ?? "",
                                     StringComparer.OrdinalIgnoreCase).ToList();
        // Adds every ancestor of each entry's folder. For "x\y\f.txt" that adds "x\y" and then
        // "x".
        var dirSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
            for (var dr = Path.GetDirectoryName(e.rel); !string.IsNullOrEmpty(dr); dr = Path.GetDirectoryName(dr))
                dirSet.Add(dr);

        // Directory items come before files, shallowest first, so each folder exists before
        // anything inside it.
        var items = dirSet.OrderBy(d => d.Count(c => c == '\\'))
                          .Select(d => new GarteNo.VirtualFileClipboard.Item(d, 0, true))
                          .Concat(groups.SelectMany(g => g).Select(e => new GarteNo.VirtualFileClipboard.Item(e.rel, e.size, false)))
                          .ToList();

        // Each batch becomes one Download call in DownloadRemoteClipAsync, and the folder gets
        // created first.
        var batches = groups.Select(g => (
            folder: g.Key.Length == 0 ? stage : Path.Combine(stage, g.Key),
            paths: g.Select(e => e.path).ToList(),
            total: g.Sum(e => e.size))).ToList();

        var offer = new VirtualOffer(
            key: string.Join("|", entries.Select(e => e.path)),
            stage: stage,
            batches: batches,
            count: entries.Count,
            total: entries.Sum(e => e.size));
        return (stage, items, offer);
    }

    private void RequestHostClipboardCaps()
    {
        if (!SendClipboardJson(new { type = "clipboard_hello" }))
            Log("[FileClip] Couldn't ask the host for its capabilities (clipboard channel not open)");
    }

    // The name rides along with every fetch request; never let a peer steer
    // the open outside the local staging folder.
    private static bool IsSafeRelative(string rel) =>
        !string.IsNullOrWhiteSpace(rel) && !Path.IsPathRooted(rel) && !rel.Contains(':') &&
        rel.Split('\\', '/').All(c => c != ".." && c.Length > 0);

    // A local file copy, not a transfer yet: offer it to the host once.
    // Returns false when the clipboard holds no files, so the text path runs
    // only then.
    private bool TryRecordLocalClipboardFiles()
    {
        var list = TryGetLocalFileDropList();
        if (list is null) return false;
        string[] tops = list.Cast<string>().Where(p => !string.IsNullOrEmpty(p)).ToArray();
        if (tops.Length == 0) return false;
        // A local file copy replaces any remote clip, and it clears the last text so text sync
        // starts fresh.
        _remoteClip = null;
        _lastClipboardText = "";

        string key = string.Join("|", tops);
        // The same set of paths is offered only once, whether it is already offered or still being
        // offered.
        if (_virtualOffer?.Key == key || _offeringKey == key) return true; // same copy re-announced

        if (!_hostFileClipboard)
        {
            // Don't strip a file copy the host couldn't take — the user would be
            // left expecting a paste that never goes.
            Log("[FileClip] Local files copied; host can't take file pastes (older version / not connected)");
            return true;
        }
        _offeringKey = key;
        OfferLocalFilesToHostAsync(tops, key);
        return true;
    }

    // Our own clipboard no longer holds the files — forget them so a copy
    // elsewhere doesn't hand this PC a paste of what it just put there.
    private void ForgetLocalClipboardFiles()
    {
        DropVirtualOffer();
        _remoteClip = null;
    }

    // Nothing left to paste: the local files aren't on the clipboard any more.
    // Stops serving an offer whose files were never fetched; leaves one that's
    // already uploading.
    private void DropVirtualOffer()
    {
        // Clearing the key first makes the _offeringKey checks in OfferLocalFilesToHostAsync fail,
        // so that offer is never stored in _virtualOffer.
        _offeringKey = null;   // a stale upload finishing after can't re-establish the offer
        var offer = _virtualOffer;
        // An offer that is Uploading or Sent stays in _offersByStage. A host pull that is already
        // running can then still find it.
        if (offer != null && offer.State == VirtualOffer.NotSent)
            _offersByStage.Remove(offer.Stage);
        _virtualOffer = null;
    }

    private static System.Collections.Specialized.StringCollection TryGetLocalFileDropList()
    {
        try { return System.Windows.Clipboard.ContainsFileDropList() ? System.Windows.Clipboard.GetFileDropList() : null; }
        catch { return null; } // clipboard busy — the next poll gets it
    }

    // Enumerates + sums off the UI pump, then offers the files on the host's
    // clipboard.
    private async Task OfferLocalFilesToHostAsync(string[] tops, string key)
    {
        try
        {
            var (batches, items, count, total) = await Task.Run(() => BuildOffer(tops));
            // The enumeration may have taken seconds. If the key changed meanwhile, this copy is
            // stale and must not ask the host for a stage.
            if (_offeringKey != key) return;           // copied something else since — that copy offers itself
            if (count == 0)
            {
                Log("[FileClip] Copied folders are empty — nothing to offer");
                return;
            }
            string stage = await RequestStageDirAsync(CancellationToken.None);
            var batchId = Guid.NewGuid().ToString("N");
            var payload = JsonSerializer.Serialize(new { type = "clipboard_virtual_files", id = batchId, stage, items });
            // Checks the UTF-8 byte size of the whole JSON message, not the character count.
            // 921,600 bytes is 900 × 1024.
            if (Encoding.UTF8.GetByteCount(payload) > 921_600)
                throw new IOException("too many files — use the Files tab");

            var offer = new VirtualOffer(key, stage, ToStageBatches(stage, batches), count, total);

            // Register before the host sees the file tree, or an instant paste beats us.
            _offersByStage[stage] = offer;
            var reply = await AwaitClipboardReplyAsync(batchId, payload, CancellationToken.None, 10000);
            if (!string.IsNullOrEmpty(reply.Error))
            {
                // The host refused, so the stage will never be pulled. Remove it so the entry
                // isn't kept.
                _offersByStage.Remove(stage);
                throw new IOException(reply.Error);
            }
            // The reply wait can last up to 10 s. The stage stays in _offersByStage, so the host
            // can still pull it, but it is no longer the current offer.
            if (_offeringKey != key) return;           // copied something else meanwhile; its own offer supersedes this one
            _virtualOffer = offer;
            Log($"[FileClip] Offered {count} file(s), {total} bytes on the host clipboard ({stage})");

            // We'll have to serve the pull either way, so get connecting now.
            if (_firebase != null || (_lanFastPath && !string.IsNullOrEmpty(_accessToken)))
                EnsureBrowseClient();
        }
        catch (Exception ex)
        {
            Log("[FileClip] Offering local files failed: " + ex.Message);
            if (_offeringKey == key)
                ShowFileClipStatus("Couldn't offer the copied files to the remote PC: " + ex.Message, autoHideMs: 6000);
        }
        finally
        {
            // Only the call that still owns the key frees it. Otherwise a finished older offer
            // would clear the slot of a newer copy that is still being offered.
            if (_offeringKey == key)
                _offeringKey = null; // latest failure frees the slot; a superseded copy must not free a newer offer's
        }
    }

    // Each batch lands in the stage folder plus its relative folder ("" for a
    // copied file).
    private static List<(string folder, List<string> paths, long total)> ToStageBatches(
        string stage, List<(string folder, List<string> paths, long total)> batches) =>
        batches.Select(b => (b.folder.Length == 0 ? stage : Path.Combine(stage, b.folder), b.paths, b.total)).ToList();

    // Runs off the UI pump: walking big trees can take seconds.
    private static (List<(string folder, List<string> paths, long total)> batches,
                    List<object> items, int count, long total) BuildOffer(string[] tops)
    {
        var files = new List<(string full, string rel, long size)>();
        var dirRels = new List<string>();
        foreach (var top in tops)
        {
            if (File.Exists(top))
                files.Add((top, "", new FileInfo(top).Length));
            else if (Directory.Exists(top))
            {
                // Relative paths start at the copied folder's parent, so the folder's own name is
                // kept. Copying C:\a\b gives "b", "b\c" and so on.
                string baseDir = Path.GetDirectoryName(top.TrimEnd('\\')) ?? "";
                dirRels.Add(Path.GetFileName(top.TrimEnd('\\')));
                foreach (var d in Directory.EnumerateDirectories(top, "*", SearchOption.AllDirectories))
                    dirRels.Add(Path.GetRelativePath(baseDir, d));
                foreach (var f in Directory.EnumerateFiles(top, "*", SearchOption.AllDirectories))
                    files.Add((f, Path.GetDirectoryName(Path.GetRelativePath(baseDir, f)) ?? "", new FileInfo(f).Length));
            }
            // Checked after each top-level entry, so one huge folder still gets walked in full
            // before this throws. Directories count toward the limit as well as files.
            if (files.Count + dirRels.Count > 5000)
                throw new IOException("over 5,000 files — use the Files tab");
        }
        var batches = files.GroupBy(p => p.rel, StringComparer.OrdinalIgnoreCase)
                           .Select(g => (folder: g.Key, paths: g.Select(x => x.full).ToList(), total: g.Sum(x => x.size)))
                           .ToList();
        // Directories are ordered shallowest first by counting '\\', so a parent folder is listed
        // before its children.
        var items = dirRels.OrderBy(d => d.Count(c => c == '\\')).Select(d => (object)new { rel = d, size = 0L, dir = true })
            .Concat(files.GroupBy(p => p.rel, StringComparer.OrdinalIgnoreCase).SelectMany(g => g)
                         .Select(p => (object)new { rel = Path.Combine(p.rel, Path.GetFileName(p.full)), size = p.size, dir = false }))
            .ToList();
        // Compared with 259 because the relative name alone has to leave room in a 260-character
        // path.
        if (files.Any(p => Path.Combine(p.rel, Path.GetFileName(p.full)).Length > 259)) // MAX_PATH
            throw new IOException("a file path is too long (over 260 characters)");
        return (batches, items, files.Count, files.Sum(p => p.size));
    }

    // The host pastes: send the offered files into its stage folder once.
    private void HandleVirtualPull(string stage)
    {
        if (stage == null || !_offersByStage.TryGetValue(stage, out var offer))
        {
            Log("[FileClip] Paste pull for a stage we no longer offer (" + stage + ")");
            return;
        }
        if (offer.State != VirtualOffer.NotSent) return;
        offer.State = VirtualOffer.Uploading;
        _ = UploadVirtualOfferAsync(offer);
    }

    private async Task UploadVirtualOfferAsync(VirtualOffer offer)
    {
        // Waits out a transfer in progress rather than erroring over it.
        for (int wait = 0; _fileClipCts != null && wait < 480; wait++) await Task.Delay(250);
        var cts = BeginFileClipOperation();
        _fileClipActiveOffer = offer;
        try
        {
            ShowFileClipStatus("Sending " + Describe(offer.Count, offer.Total) + " to the remote PC…", 0, true, autoHideMs: 0);
            if (!await EnsureBrowseReadyAsync(cts.Token))
                throw new IOException("the file transfer channel isn't connected");

            var transfers = new List<(string id, long total)>();
            foreach (var (folder, paths, total) in offer.Batches)
            {
                var id = _browse.Upload(paths, folder, true, total, true);
                if (id == null) throw new IOException("the file transfer channel isn't connected");
                transfers.Add((id, total));
            }
            if (!await AwaitFileClipTransfersAsync(transfers, offer.Total, cts.Token))
                throw new IOException("the upload didn't finish");

            offer.State = VirtualOffer.Sent;
            Log($"[FileClip] Uploaded {offer.Count} file(s) for a paste on the remote ({offer.Stage})");
            ShowFileClipStatus("Sent " + Describe(offer.Count, offer.Total) + " to the remote PC",
                autoHideMs: 3000);
        }
        catch (Exception ex)
        {
            // Put back to NotSent so a later pull for the same stage can try again.
            // HandleVirtualPull ignores any other state.
            offer.State = VirtualOffer.NotSent;
            // Tell the host to drop what landed, or the paste reads a truncated file.
            SendClipboardJson(new { type = "clipboard_virtual_abort", stage = offer.Stage });
            bool cancelled = ex is OperationCanceledException;
            if (!cancelled) Log("[FileClip] Paste upload failed: " + ex.Message);
            ShowFileClipStatus(
                cancelled ? "Transfer cancelled"
                          : "Couldn't send the files: " + ex.Message,
                autoHideMs: cancelled ? 3000 : 7000);
        }
        finally
        {
            EndFileClipOperation(cts);
        }
    }

    private async Task<string> RequestStageDirAsync(CancellationToken ct, string purpose = "clipboard")
    {
        var id = Guid.NewGuid().ToString("N");
        var reply = await AwaitClipboardReplyAsync(id, JsonSerializer.Serialize(new { type = "clipboard_stage_request", id, purpose }), ct);
        if (!string.IsNullOrEmpty(reply.Error)) throw new IOException(reply.Error);
        if (string.IsNullOrEmpty(reply.Result)) throw new IOException("the remote PC gave no staging folder");
        return reply.Result;
    }

    private async Task<(string Result, string Error, int Effect)> AwaitClipboardReplyAsync(string id, string json, CancellationToken ct, int timeoutMs = 10000)
    {
        // Continuations run asynchronously, so whichever thread completes the reply doesn't go on
        // to run this method's remainder.
        var tcs = new TaskCompletionSource<(string, string, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _stageRequests[id] = tcs;
        try
        {
            var dc = _clipboardDc;
            if (dc == null || dc.readyState != RTCDataChannelState.open)
                throw new IOException("the clipboard channel isn't connected");
            dc.send(Encoding.UTF8.GetBytes(json));
            // The delay takes ct, so a cancel ends the wait at once. The throw on the next line
            // then turns it into OperationCanceledException.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, ct));
            ct.ThrowIfCancellationRequested();
            if (done != tcs.Task)
                throw new IOException("the remote PC didn't answer");
            return tcs.Task.Result;
        }
        finally { _stageRequests.TryRemove(id, out _); }
    }

    // ── local capture ────────────────────────────────────────────────────

    private void SetLocalVirtualClipboard(string stage, IReadOnlyList<GarteNo.VirtualFileClipboard.Item> items)
    {
        try
        {
            // Set before StopClipboardSync and cleared in finally. Sync restarts only when the
            // channel is still open.
            _suppressClipboardUpdate = true;
            StopClipboardSync();   // the pulls below would echo straight back as an upstream update
            GarteNo.VirtualFileClipboard.SetOnClipboard(stage, items);
            // Cleared so the next text poll doesn't treat old text as already sent.
            _lastClipboardText = "";
        }
        finally
        {
            _suppressClipboardUpdate = false;
            if (_clipboardDc is { readyState: RTCDataChannelState.open }) StartClipboardSync();
        }
    }

    // Hooks are set once, before the first local paste.
    private void EnsureLocalPullHook()
    {
        if (_localPullHooked) return;
        // Set before the handlers are attached, so a second call can't add duplicate
        // subscriptions.
        _localPullHooked = true;
        GarteNo.VirtualFileClipboard.Log = line => Log(line);
        if (GarteNo.DragImage.Log == null) GarteNo.DragImage.Log = line => Log(line);
        GarteNo.VirtualFileClipboard.ContentsRequested += stage =>
            Dispatcher.InvokeAsync(() => HandleLocalVirtualPull(stage));
        // A paste that never happened still has to stop the transfer: the hook
        // gave up waiting, or left with nothing.
        GarteNo.VirtualFileClipboard.OperationEnded += (stage, hr, effect) =>
        {
            // A failed HRESULT or a zero drop effect both mean nothing was pasted, so the transfer
            // for that stage is stopped.
            if (hr != 0 || effect == DROPEFFECT_NONE)
                Dispatcher.InvokeAsync(() => CancelOfferTransfer(stage,
                    $"cancelled here (hr=0x{hr:X8})"));
        };
    }

    // Re-checked on the pump: an uncopy while it waits shouldn't still pull,
    // and a repeat call must not start a second one.
    private void HandleLocalVirtualPull(string stage)
    {
        if (!_localOffersByStage.TryGetValue(stage, out var clip) || clip.State != VirtualOffer.NotSent) return;
        clip.State = VirtualOffer.Uploading;
        _ = DownloadRemoteClipAsync(clip);
    }

    private async Task DownloadRemoteClipAsync(VirtualOffer clip)
    {
        // A paste waits out a transfer in progress rather than erroring over it.
        for (int wait = 0; _fileClipCts != null && wait < 480; wait++) await Task.Delay(250);
        var cts = BeginFileClipOperation();
        _fileClipActiveOffer = clip;
        try
        {
            ShowFileClipStatus("Copying " + Describe(clip.Count, clip.Total) + " from the remote PC…", 0, true, autoHideMs: 0);
            if (!await EnsureBrowseReadyAsync(cts.Token))
                throw new IOException("the file transfer channel isn't connected");

            var transfers = new List<(string id, long total)>();
            foreach (var (folder, paths, total) in clip.Batches)
            {
                // The download target has to exist before the transfer begins.
                Directory.CreateDirectory(folder);
                // A null id means the transfer never started. Stop there rather than wait on a
                // transfer that isn't there.
                var id = _browse.Download(paths, folder, overwrite: true, total);
                if (id == null) throw new IOException("the file transfer channel isn't connected");
                transfers.Add((id, total));
            }
            if (!await AwaitFileClipTransfersAsync(transfers, clip.Total, cts.Token))
                throw new IOException("the download didn't finish");

            clip.State = VirtualOffer.Sent;
            Log($"[FileClip] Downloaded {clip.Count} file(s) for a paste here ({clip.Stage})");
            ShowFileClipStatus("Copied " + Describe(clip.Count, clip.Total) + " from the remote PC",
                autoHideMs: 3000);
        }
        catch (Exception ex)
        {
            // Reset so a later paste of the same stage can start a new download.
            // HandleLocalVirtualPull only acts on NotSent.
            clip.State = VirtualOffer.NotSent;
            // Discard what landed, or OLE reads a truncated file as the paste.
            GarteNo.VirtualFileClipboard.Abort(clip.Stage);
            bool cancelled = ex is OperationCanceledException;
            if (!cancelled) Log("[FileClip] Remote copy failed: " + ex.Message);
            ShowFileClipStatus(
                cancelled ? "Copy cancelled"
                          : "Couldn't copy the files: " + ex.Message,
                autoHideMs: cancelled ? 3000 : 7000);
        }
        finally
        {
            EndFileClipOperation(cts);
        }
    }

    // A fresh folder per local offer; ones older than a day are cleared first.
    private static string NewLocalStageDir()
    {
        string root = LocalStageRoot;
        Directory.CreateDirectory(root);
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                try
                {
                    // Age is measured from the folder's creation time, and only folders older than
                    // a day are deleted.
                    if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) > TimeSpan.FromDays(1))
                        Directory.Delete(dir, true);
                }
                catch { } // still in use — the next cleanup gets it
            }
        }
        catch { }
        // The local timestamp sorts the folders by time. The six hex characters from a GUID keep
        // two stages made in the same second apart.
        string stage = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(stage);
        return stage;
    }

    private bool SendClipboardJson(object payload)
    {
        var dc = _clipboardDc;
        if (dc == null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            dc.send(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)));
            return true;
        }
        catch (Exception ex)
        {
            Log("[FileClip] Clipboard DC send failed: " + ex.Message);
            return false;
        }
    }

    // Either transport opens the file channel — Firebase signaling or the LAN
    // fast path.
    private async Task<bool> EnsureBrowseReadyAsync(CancellationToken ct)
    {
        if (_firebase == null && !(_lanFastPath && !string.IsNullOrEmpty(_accessToken)))
            return false;
        EnsureBrowseClient();
        // Waits at most 30 s, checking every 200 ms. Returns false on timeout, and throws when ct
        // is cancelled.
        var deadline = Environment.TickCount64 + 30000;
        while (_browse is not { IsReady: true })
        {
            if (Environment.TickCount64 > deadline) return false;
            await Task.Delay(200, ct);
        }
        return true;
    }

    private void HookFileClipboardTransfers(BrowseClient bc)
    {
        bc.TransferEnded += (id, ok, _) =>
        {
            if (_fileClipTransfers.TryGetValue(id, out var tcs)) tcs.TrySetResult(ok);
            else _fileClipEndedEarly[id] = ok;       // finished before we started awaiting
        };
        bc.TransferProgress += (id, pct) =>
        {
            // Only transfers registered for progress are tracked. Updates for other ids are
            // dropped.
            if (!_fileClipProgress.TryGetValue(id, out var p)) return;
            _fileClipProgress[id] = (pct, p.Total);
            Dispatcher.InvokeAsync(UpdateFileClipProgress);
        };
        bc.Closed += () =>
        {
            // When the channel closes, every pending transfer resolves as failed instead of
            // waiting forever.
            foreach (var tcs in _fileClipTransfers.Values) tcs.TrySetResult(false);
        };
    }
}

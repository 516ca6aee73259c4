using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace LorveLor
{
    // Clipboard sync over the "clipboard" channel. Text travels both ways as
    // {type:"clipboard_text", text}; files go through TryRecordLocalClipboardFiles and the virtual
    // file offers.
    public partial class MainWindow : Window
    {
        // The local clipboard is polled on the UI thread (OLE clipboard calls need the STA); a
        // busy clipboard is simply read on the next tick.
        private void StartClipboardSync()
        {
            if (_clipboardTimer == null)
            {
                _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _clipboardTimer.Tick += (_, _) => PollLocalClipboard();
            }
            _clipboardTimer.Start();
        }

        private void StopClipboardSync() => _clipboardTimer?.Stop();

        private void PollLocalClipboard()
        {
            // Our own writes to the clipboard must not echo back to the host.
            if (_suppressClipboardUpdate) return;
            if (_clipboardDc is not { readyState: SIPSorcery.Net.RTCDataChannelState.open }) return;
            // A file copy is offered as files; only without one does the text path run.
            if (TryRecordLocalClipboardFiles()) return;
            // The files this viewer offered are no longer on its clipboard.
            if (_virtualOffer != null || _offeringKey != null) ForgetLocalClipboardFiles();

            string text;
            try
            {
                if (!System.Windows.Clipboard.ContainsText()) return;
                text = System.Windows.Clipboard.GetText();
            }
            catch { return; } // clipboard busy — the next poll gets it
            if (string.IsNullOrEmpty(text) || text == _lastClipboardText) return;
            if (SendClipboardJson(new { type = "clipboard_text", text }))
            {
                _lastClipboardText = text;
                Log($"[Clipboard] sent {text.Length} chars to the host");
            }
        }

        // UI thread: one JSON message from the host's clipboard channel.
        private void HandleClipboardDcMessage(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                string? type = TryString(root, "type");
                if (type == null) return;
                if (TryHandleFileClipboardMessage(type, root)) return;
                if (type != "clipboard_text")
                {
                    Log("[Clipboard] unhandled message: " + type);
                    return;
                }
                string? text = TryString(root, "text");
                if (string.IsNullOrEmpty(text) || text == _lastClipboardText) return;
                // Recorded first, so the next poll sees it as already in sync and doesn't send it back.
                _lastClipboardText = text;
                _suppressClipboardUpdate = true;
                try
                {
                    System.Windows.Clipboard.SetText(text);
                    Log($"[Clipboard] received {text.Length} chars from the host");
                }
                catch (Exception ex)
                {
                    Log("[Clipboard] couldn't set the local clipboard: " + ex.Message);
                }
                finally
                {
                    _suppressClipboardUpdate = false;
                }
            }
            catch (JsonException ex)
            {
                Log("[Clipboard] bad message: " + ex.Message);
            }
        }
    }
}

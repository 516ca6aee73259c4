/*
 * Shows one ChatSession as a chat window of message bubbles and sends what the user types back
 * through it. The constructor builds the whole layout in code, replays the session's History, and
 * then subscribes to MessageAdded and PeerTyping. Those handlers queue their work onto the
 * window's Dispatcher before touching any control. Outgoing typing signals are throttled by a
 * TickCount64 timestamp, and a three-second timer clears the peer's "typing…" line. Closing only
 * hides the window until AllowClose is set, and only a real close unsubscribes from the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Evsarix.Chat;

namespace LorveLor;

// ------------------------------------------------------------------------
// Chat window — a chat with the remote PC this app is connected to.
// Closing just hides it unless AllowClose is set.
// ------------------------------------------------------------------------
internal sealed class ChatWindow : System.Windows.Window
{
    // brushes
    private static readonly Brush Bg       = new SolidColorBrush(Color.FromRgb(11, 18, 34));
    private static readonly Brush Panel2   = new SolidColorBrush(Color.FromRgb(17, 26, 46));
    private static readonly Brush Border   = new SolidColorBrush(Color.FromRgb(30, 41, 59));
    private static readonly Brush Text     = new SolidColorBrush(Color.FromRgb(226, 232, 240));
    private static readonly Brush Muted    = new SolidColorBrush(Color.FromRgb(139, 155, 180));
    private static readonly Brush Accent   = new SolidColorBrush(Color.FromRgb(124, 91, 255));
    private static readonly Brush MineBubble  = new SolidColorBrush(Color.FromRgb(40, 30, 80));
    private static readonly Brush TheirBubble = new SolidColorBrush(Color.FromRgb(22, 34, 58));

    private readonly ChatSession _chat;
    private readonly StackPanel _messages = new();
    private readonly ScrollViewer _scroll;
    private readonly System.Windows.Controls.TextBox _input = new();
    private readonly TextBlock _typing = new();
    /// <summary>
    /// The Tick handler stops this timer, so it fires once: the label clears 3 s after the last
    /// typing signal from the peer.
    /// </summary>
    private readonly DispatcherTimer _typingClear = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// TickCount64 time of the last typing signal sent; it is 0 until the first one goes out.
    /// </summary>
    private long _lastTypingSent;
    public bool AllowClose { get; set; }

    public ChatWindow(ChatSession chat, string peerName)
    {
        _chat = chat;
        Title = "Chat — " + peerName;
        Width = 360; Height = 480;
        MinWidth = 280; MinHeight = 300;
        Background = Bg;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = true;

        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _messages, Margin = new Thickness(10, 10, 10, 0) };

        _typing.Foreground = Muted;
        _typing.FontStyle = FontStyles.Italic;
        _typing.FontSize = 11;
        _typing.Margin = new Thickness(12, 2, 12, 2);

        _input.AcceptsReturn = true;
        _input.TextWrapping = TextWrapping.Wrap;
        _input.MaxLength = 4000;
        _input.MinHeight = 40;
        _input.MaxHeight = 110;
        _input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _input.Background = Panel2;
        _input.Foreground = Text;
        _input.BorderBrush = Border;
        _input.CaretBrush = Text;
        _input.Padding = new Thickness(6, 4, 6, 4);
        _input.FontSize = 13;
        _input.PreviewKeyDown += (_, e) =>
        {
            // Enter without Shift sends. Marking it handled keeps the newline out of the box.
            // Shift+Enter falls through, and AcceptsReturn turns it into a line break.
            if (e.Key == System.Windows.Input.Key.Enter &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                SendCurrent();
            }
        };
        // throttled "typing…" to the other side
        _input.TextChanged += (_, _) =>
        {
            // TickCount64, because the int TickCount turns negative after about 25 days of uptime
            // and its difference from the starting 0 would then hold typing back. At most one
            // typing signal goes out per 2.5 s, and none when the box has just been emptied.
            var t = Environment.TickCount64;
            if (_input.Text.Length > 0 && t - _lastTypingSent > 2500)
            {
                _lastTypingSent = t;
                _chat.SendTyping();
            }
        };

        var send = new System.Windows.Controls.Button { Content = "Send", Width = 64, Margin = new Thickness(8, 0, 0, 0),
            Background = Accent, Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold };
        send.Click += (_, _) => SendCurrent();

        var inputRow = new DockPanel { Margin = new Thickness(10, 0, 10, 10), LastChildFill = true };
        // Docked children are laid out in the order they are added. The input row therefore takes
        // the bottom edge and the typing line sits just above it. The scroll viewer, added last,
        // fills the rest because LastChildFill defaults to true.
        DockPanel.SetDock(send, Dock.Right);
        inputRow.Children.Add(send);
        inputRow.Children.Add(_input);

        var root = new DockPanel();
        DockPanel.SetDock(inputRow, Dock.Bottom);
        DockPanel.SetDock(_typing, Dock.Bottom);
        root.Children.Add(inputRow);
        root.Children.Add(_typing);
        root.Children.Add(_scroll);
        Content = root;

        // Earlier messages are added directly here, and later ones arrive through the handlers
        // subscribed below.
        foreach (var m in _chat.History) Append(m);
        _chat.MessageAdded += OnMessage;
        _chat.PeerTyping += OnTyping;
        _typingClear.Tick += (_, _) => { _typing.Text = ""; _typingClear.Stop(); };
        Activated += (_, _) => _input.Focus();
    }

    private void SendCurrent()
    {
        var t = _input.Text;
        // Empty or whitespace-only text is not sent and stays in the box.
        if (string.IsNullOrWhiteSpace(t)) return;
        // A failed Send keeps the text so the user can try again. The note explaining the failure
        // goes into the message list, not a dialog.
        if (_chat.Send(t))
            _input.Clear();
        else
            AppendSystem("Not sent — the connection to this PC isn't ready.");
    }

    /// <summary>
    /// Whichever thread raises the event, the update is queued with InvokeAsync so controls are
    /// only touched on the window's thread.
    /// </summary>
    private void OnMessage(ChatMessage m) =>
        Dispatcher.InvokeAsync(() =>
        {
            Append(m);
            // An incoming message ends the peer's typing, but the user's own messages leave the
            // label alone.
            if (!m.Mine) _typing.Text = "";
        });

    private void OnTyping() =>
        Dispatcher.InvokeAsync(() =>
        {
            _typing.Text = "typing…";
            // Stopping before starting restarts the 3 s countdown. Signals arriving every 2.5 s
            // from the other side's throttle keep the label showing without a gap.
            _typingClear.Stop();
            _typingClear.Start();
        });

    private void Append(ChatMessage m)
    {
        // The header names the sender: "You" for own messages, the peer's name otherwise, or
        // "Them" when that name is null or empty. The local time follows in 24-hour HH:mm form.
        var meta = new TextBlock
        {
            Text = (m.Mine ? "You" : string.IsNullOrEmpty(m.Name) ? "Them" : m.Name) + " · " + m.LocalTime.ToString("HH:mm"),
            Foreground = Muted, FontSize = 11, Margin = new Thickness(2, 0, 2, 2),
        };
        var bubble = new Border
        {
            Background = m.Mine ? MineBubble : TheirBubble,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 7),
            MaxWidth = 260,
            Child = new TextBlock { Text = m.Text, Foreground = Text, FontSize = 13, TextWrapping = TextWrapping.Wrap },
        };
        // Own messages line up on the right and the peer's on the left, each bubble at most 260
        // wide.
        var row = new StackPanel
        {
            HorizontalAlignment = m.Mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
        };
        row.Children.Add(meta);
        row.Children.Add(bubble);
        _messages.Children.Add(row);
        // Each new message scrolls the view to the bottom.
        _scroll.ScrollToEnd();
    }

    private void AppendSystem(string text)
    {
        _messages.Children.Add(new TextBlock
        {
            Text = text, Foreground = Muted, FontStyle = FontStyles.Italic, FontSize = 11,
            Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
        });
        _scroll.ScrollToEnd();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling and hiding keeps the handlers attached and the message list intact, so the
        // same window can be shown again later.
        if (!AllowClose) { e.Cancel = true; Hide(); return; }
        // A real close unsubscribes so the session stops raising events into a closed window.
        _chat.MessageAdded -= OnMessage;
        _chat.PeerTyping -= OnTyping;
        base.OnClosing(e);
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Evsarix.Draw;

namespace LorveLor;

/// <summary>
/// The draw layer above the video surface — a native WPF window overlaying exactly the video
/// rectangle, kept in sync by a tick (player moves, resizes, fullscreens → re-anchor; video size
/// or contain-padding changes → re-fit). Coordinates are stored 0-1 over the VIDEO rect, so marks
/// land on the same spot on the host whatever size either window is right now.
/// </summary>
internal sealed class DrawWindow : Window
{
    /// <summary>The video area the host exposes: the surface element plus its current pixel size.</summary>
    public delegate (System.Windows.FrameworkElement area, int w, int h)? VideoAreaProvider();

    private readonly DrawModel _model = new();
    private readonly Canvas _canvas = new() { IsHitTestVisible = false };
    private readonly VideoAreaProvider _area;
    private readonly Func<byte[], bool> _send;
    private readonly Border _palette;
    private readonly DispatcherTimer _timer;

    private Rect _img;            // video rect in overlay-window (WPF device-independent) px
    private int _srcH = 1080;
    private bool _dirty = true;
    private bool _drawMode;
    private bool _fade;           // "disappear after a few seconds" toggle (palette)
    private string _tool = "pen";
    private string _color = "#E53935";
    private static System.Windows.Style? _paletteStyle;

    /// <summary>
    /// The host window sets this from the capture-applied signal. When false, a finished local
    /// stroke is dropped from the overlay shortly after it has been sent.
    /// </summary>
    public bool HostExcluded { get; set; } = true;
    private string? _strokeId;
    private readonly List<(float X, float Y)> _pending = [];
    private DateTime _lastFlush;

    // --- click-through (child → host): the overlay is a child of the host window; clicks on the
    // intercept bar / toggle belong to the host and must NOT be swallowed while strokes exist and
    // draw mode is off. Windows click-through is per-window, so flip WS_EX_TRANSPARENT with it. ---
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
    [DllImport("user32.dll", SetLastError = true)] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public DrawWindow(Window owner, VideoAreaProvider area, Func<byte[], bool> send)
    {
        _area = area;
        _send = send;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = System.Windows.Media.Brushes.Transparent;
        _palette = BuildPalette();
        var root = new System.Windows.Controls.Grid();
        root.Children.Add(_canvas);
        root.Children.Add(_palette);
        Content = root;

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) SetDrawMode(false);
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo();
        };
        SourceInitialized += (_, _) => SetClickThrough(!_drawMode);

        // Render priority at about 30 fps keeps re-anchoring and fading in step with the host's
        // layout.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Frame();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>Fired when draw mode ends (Esc / close) so the host can sync its turn-off button.</summary>
    public event Action? DrawModeExited;

    public bool DrawMode => _drawMode;

    public void SetDrawMode(bool on)
    {
        if (_drawMode == on) return;
        _drawMode = on;
        // Leaving draw mode mid-drag finishes the stroke so no stroke stays open on either side.
        if (!on) FinishStroke();
        _palette.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Draw mode: a near-transparent fill so the whole overlay (not just marks) takes input,
        // with the pen cursor. Off: marks only — and with WS_EX_TRANSPARENT the window as
        // a whole is click-through while strokes exist, since it's a child of the host app window
        // (otherwise it would sit above the intercept bar / toggle and swallow their clicks).
        Background = on
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x01, 0, 0, 0))
            : System.Windows.Media.Brushes.Transparent;
        Cursor = on ? System.Windows.Input.Cursors.Pen : null;
        SetClickThrough(!on);
        // Draw mode needs keyboard focus so Esc and Ctrl+Z reach the KeyDown handler.
        if (on) { Activate(); Focus(); }
        else DrawModeExited?.Invoke();
        _dirty = true;
    }

    /// <summary>Apply a remote op (a viewer's stroke or a wipe).</summary>
    public void ApplyRemote(DrawOp op)
    {
        if (_model.Apply(op)) _dirty = true;
    }

    public bool HasStrokes => _model.Strokes.Count > 0;

    private void Frame()
    {
        Track();
        // The model's Tick reports whether fading changed anything, so a redraw happens only on
        // change.
        if (_model.Tick()) _dirty = true;
        if (!_dirty) return;
        _dirty = false;
        Render();
        // No hide/show churn — the window stays alive while ANY mark exists (even faded out).
        bool want = _drawMode || _model.Strokes.Count > 0;
        if (want && !IsVisible) { Show(); if (_drawMode) { Activate(); Focus(); } }
        else if (!want && IsVisible) Hide();
    }

    /// <summary>Re-anchor to the video surface and re-fit the drawing area to the video rect.</summary>
    private void Track()
    {
        var v = _area();
        if (v is null || v.Value.area.ActualWidth < 1 ||
            PresentationSource.FromVisual(v.Value.area) is not { } src)
        {
            // With no usable video area the overlay hides, unless draw mode is on; Frame shows it
            // again once a render is due.
            if (IsVisible && !_drawMode) Hide();
            return;
        }
        var el = v.Value.area;
        // TransformFromDevice keeps Left/Top usable if the host window is on a non-100% DPI monitor.
        Matrix m = src.CompositionTarget.TransformFromDevice;
        Point p0 = m.Transform(el.PointToScreen(new Point(0, 0)));
        Point p1 = m.Transform(el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight)));
        Rect host = new(p0, p1);
        // A half-pixel tolerance stops rounding noise from rewriting Left/Top/Width/Height, and
        // forcing a re-render, on every 33 ms tick.
        if (Math.Abs(Left - host.Left) > 0.5 || Math.Abs(Top - host.Top) > 0.5 ||
            Math.Abs(Width - host.Width) > 0.5 || Math.Abs(Height - host.Height) > 0.5)
        {
            Left = host.Left; Top = host.Top; Width = host.Width; Height = host.Height;
            _dirty = true;
        }

        // Contain fit: the video keeps its aspect ratio inside the host element. Example: a
        // 1920x1080 source in a 1000x800 host gives scale = min(0.5208, 0.7407) = 0.5208, an image
        // of 1000x562.5, and (800 - 562.5) / 2 = 118.75 px bars above and below.
        double scale = Math.Min(host.Width / v.Value.w, host.Height / v.Value.h);
        var img = new Rect((host.Width - v.Value.w * scale) / 2,
            (host.Height - v.Value.h * scale) / 2, v.Value.w * scale, v.Value.h * scale);
        if (img != _img) { _img = img; _dirty = true; }
        _srcH = v.Value.h;
    }

    private void Render()
    {
        _canvas.Children.Clear();
        if (_img.Width < 1) return;
        // Stroke widths are in source-video pixels, so they scale with displayed height. Example:
        // width 4 on a 1080-line source shown 540 px tall draws 2 px. Max(1, ...) guards against a
        // zero source height.
        double scaleH = _img.Height / Math.Max(1, _srcH); // source-px stroke width → overlay px

        foreach (var s in _model.Strokes)
        {
            double op = DrawModel.Opacity(s);
            if (op <= 0 || s.Points.Count == 0) continue;
            var col = (System.Windows.Media.Color)ColorConverter.ConvertFromString(s.Color);
            // Highlighter alpha is 110 and every other tool 235, both multiplied by the fade
            // opacity 0..1. Example: a highlighter at opacity 0.5 gets alpha 55.
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)((s.Tool == "hl" ? 110 : 235) * op), col.R, col.G, col.B));
            // The 1.5 px floor keeps thin strokes visible when the video is shown very small.
            double w = Math.Max(1.5, s.Width * scaleH);

            switch (s.Tool)
            {
                case "arrow":
                    // Arrow and box need two points; with only the anchor, nothing is drawn yet.
                    if (s.Points.Count < 2) continue;
                    _canvas.Children.Add(Arrow(FromNorm(s.Points[0]), FromNorm(s.Points[1]), brush, w));
                    break;
                case "rect":
                {
                    if (s.Points.Count < 2) continue;
                    var a = FromNorm(s.Points[0]); var b = FromNorm(s.Points[1]);
                    var r = new Rect(a, b);
                    var rect = new Rectangle
                    {
                        Width = r.Width, Height = r.Height,
                        Stroke = brush, StrokeThickness = w, RadiusX = 2, RadiusY = 2,
                    };
                    Canvas.SetLeft(rect, r.X); Canvas.SetTop(rect, r.Y);
                    _canvas.Children.Add(rect);
                    break;
                }
                default:
                    var pl = new Polyline { Stroke = brush, StrokeThickness = w,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round };
                    foreach (var p in s.Points) pl.Points.Add(FromNorm(p));
                    // Drawing a single point twice lets the round caps draw a dot.
                    if (s.Points.Count == 1) pl.Points.Add(FromNorm(s.Points[0])); // a tap draws a dot
                    _canvas.Children.Add(pl);
                    break;
            }
        }
    }

    private bool ToNorm(Point p, out (float X, float Y) n)
    {
        n = default;
        // A degenerate video rect would divide by zero, so no point is produced at all.
        if (_img.Width < 1 || _img.Height < 1) return false;
        // The point is clamped to 0..1, so a drag that leaves the video rect records an edge point
        // instead of being dropped.
        n = ((float)Math.Max(0, Math.Min(1, (p.X - _img.X) / _img.Width)),
             (float)Math.Max(0, Math.Min(1, (p.Y - _img.Y) / _img.Height)));
        return true;
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the palette run its buttons and must not start a stroke.
        if (!_drawMode || _palette.IsMouseOver) return;
        var p = e.GetPosition(this);
        // A stroke may only start inside the video rect; later moves are clamped rather than
        // rejected.
        if (!_img.Contains(p) || !ToNorm(p, out var n)) return;

        // A 10-hex-character id per stroke; every later Add/End for this stroke refers to it.
        _strokeId = Guid.NewGuid().ToString("N")[..10];
        var payload = EvsarixDrawProtocol.Begin(_strokeId, _tool, _color, StrokeWidth, _fade, n.X, n.Y);
        _send(payload);
        // The decoded local copy goes through the same model path as remote ops, so what is drawn
        // here matches what was sent.
        _model.Apply(EvsarixDrawProtocol.Decode(payload)!); // show locally at once
        _pending.Clear();
        _lastFlush = DateTime.UtcNow;
        // Capture keeps move and up events coming when the pointer leaves the window mid-stroke,
        // so the stroke always ends.
        CaptureMouse();
        _dirty = true;
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_strokeId is null || !ToNorm(e.GetPosition(this), out var n)) return;
        // arrow/rect keep only the anchor + latest point, so upload just that;
        // pen/highlighter send every sample.
        if (_tool is "arrow" or "rect") { _pending.Clear(); _pending.Add(n); }
        else _pending.Add(n);
        // Batches are sent at most about every 30 ms, or sooner once 16 samples queue up, limiting
        // message rate while keeping the view live.
        if ((DateTime.UtcNow - _lastFlush).TotalMilliseconds >= 30 || _pending.Count >= 16) Flush();
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_strokeId is null) return;
        if (ToNorm(e.GetPosition(this), out var n))
        {
            if (_tool is "arrow" or "rect") { _pending.Clear(); _pending.Add(n); } else _pending.Add(n);
        }
        FinishStroke();
        e.Handled = true;
    }

    private void Flush()
    {
        if (_strokeId is null || _pending.Count == 0) return;
        var payload = EvsarixDrawProtocol.Add(_strokeId, _pending.ToArray());
        _send(payload);
        _model.Apply(EvsarixDrawProtocol.Decode(payload)!);
        _pending.Clear();
        _lastFlush = DateTime.UtcNow;
        _dirty = true;
    }

    private void FinishStroke()
    {
        if (_strokeId is null) return;
        // Pending samples are flushed before End so the receiver gets every point ahead of the end
        // marker.
        Flush();
        var id = _strokeId;
        // The id is cleared before sending so re-entrant calls (Esc, undo, clear, mode change)
        // finish the stroke only once.
        _strokeId = null;
        _send(EvsarixDrawProtocol.End(id));
        _model.Apply(new DrawOp { Op = "end", Id = id });
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Not capture-excluded: drop the JUST-finished mark after a beat — the viewer already got
        // it via the End above. Only this stroke, not a global wipe. When capture IS working this
        // never runs — drawing persists until the viewer asks to clear.
        if (!HostExcluded)
        {
            // A one-shot timer removes only this stroke id after 900 ms, leaving earlier and
            // remote marks alone.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                _model.Strokes.RemoveAll(s => s.Id == id);
                _dirty = true;
            };
            t.Start();
        }
        _dirty = true;
    }

    private void Undo()
    {
        // Any stroke in progress is finished first so undo/clear never act on a half-sent stroke.
        FinishStroke();
        _send(EvsarixDrawProtocol.Undo());
        // The same op is applied locally as well as sent, so both sides take out the same stroke.
        if (_model.Apply(new DrawOp { Op = "undo" })) _dirty = true;
    }

    private void Clear()
    {
        FinishStroke();
        _send(EvsarixDrawProtocol.Clear());
        if (_model.Apply(new DrawOp { Op = "clear" })) _dirty = true;
    }

    private float StrokeWidth => _tool switch { "hl" => 18f, "arrow" => 5f, "rect" => 4f, _ => 4f };

    // --- palette ---
    private Border BuildPalette()
    {
        Button Act(string label, string tip, Action act)
        {
            var b = new Button { Content = label, ToolTip = tip, Style = PaletteStyle(), MinWidth = 34 };
            b.Click += (_, _) => act();
            return b;
        }
        UIElement Sep() => new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(70, 255, 255, 255)) };
        var tools = new List<System.Windows.Controls.Primitives.ToggleButton>();
        var colors = new List<System.Windows.Controls.Primitives.ToggleButton>();
        System.Windows.Controls.Primitives.ToggleButton Tool(string label, string tool, string tip)
        {
            var b = new System.Windows.Controls.Primitives.ToggleButton { Content = label, ToolTip = tip,
                IsChecked = tool == _tool, Style = PaletteStyle(), MinWidth = 34 };
            b.Click += (_, _) => { _tool = tool; foreach (var o in tools) o.IsChecked = o == b; };
            tools.Add(b);
            return b;
        }
        System.Windows.Controls.Primitives.ToggleButton Color(string hex, string tip)
        {
            var c = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
            var b = new System.Windows.Controls.Primitives.ToggleButton { ToolTip = tip,
                IsChecked = hex == _color, Style = PaletteStyle(), MinWidth = 26 };
            b.Content = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(c) };
            b.Click += (_, _) => { _color = hex; foreach (var o in colors) o.IsChecked = o == b; };
            colors.Add(b);
            return b;
        }

        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Margin = new Thickness(6, 4, 6, 4);
        row.Children.Add(Tool("✏", "pen", "Pen"));
        row.Children.Add(Tool("🖍", "hl", "Highlighter"));
        row.Children.Add(Tool("➚", "arrow", "Arrow"));
        row.Children.Add(Tool("▭", "rect", "Box"));
        row.Children.Add(Sep());
        row.Children.Add(Color("#E53935", "Red"));
        row.Children.Add(Color("#FDD835", "Yellow"));
        row.Children.Add(Color("#43A047", "Green"));
        row.Children.Add(Color("#1E88E5", "Blue"));
        row.Children.Add(Sep());
        var fade = new System.Windows.Controls.Primitives.ToggleButton { Content = "⏱ Fade",
            ToolTip = "New marks disappear after a few seconds", Style = PaletteStyle() };
        fade.Click += (_, _) => _fade = fade.IsChecked == true;
        row.Children.Add(fade);
        row.Children.Add(Act("↶", "Undo (Ctrl+Z)", Undo));
        row.Children.Add(Act("🗑", "Clear all", Clear));
        row.Children.Add(Sep());
        row.Children.Add(Act("Done", "Stop drawing (Esc) — your marks stay until cleared", () => SetDrawMode(false)));

        return new Border
        {
            Child = row,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 0x20, 0x21, 0x24)),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
    }

    /// <summary>
    /// Flat, theme-matched palette buttons. WPF's default Button template is the desktop's raised
    /// light-gray 3D chrome — glaring on the dark bar — so restyle the BUTTON TEMPLATE itself
    /// (Background/Foreground setters alone can't kill the bevel) to a flat content-sized pill.
    /// </summary>
    private static System.Windows.Style PaletteStyle()
    {
        // One shared style is built on first use and reused by every palette button.
        if (_paletteStyle is not null) return _paletteStyle;

        // The target is ButtonBase so one style covers both the action Buttons and the
        // ToggleButtons.
        var style = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.ButtonBase));
        style.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 30.0));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));

        var tpl = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ButtonBase));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        bd.AppendChild(content);
        tpl.VisualTree = bd;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 255, 255)), "bd"));
        // The checked trigger marks the selected tool, colour or fade; on plain Buttons it never
        // fires.
        var on = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(System.Windows.Media.Color.FromArgb(110, 0x42, 0x85, 0xF4)), "bd"));
        tpl.Triggers.Add(hover);
        tpl.Triggers.Add(on);

        style.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        _paletteStyle = style;
        return style;
    }

    // --- click-through (child → host) ---
    private void SetClickThrough(bool on)
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no native handle yet; the SourceInitialized handler in
        // the constructor reapplies the current state once it exists.
        if (h == IntPtr.Zero) return;
        int ex = GetWindowLong(h, GWL_EXSTYLE);
        // WS_EX_TOOLWINDOW is always set, keeping the overlay out of Alt+Tab; WS_EX_NOACTIVATE is
        // added only while click-through is on, so a pass-through overlay never steals activation
        // from the host.
        ex |= WS_EX_TOOLWINDOW | NoActivateIf(on);
        // WS_EX_TRANSPARENT is what makes Windows route clicks to whatever lies beneath; the
        // near-transparent background alone only changes WPF hit-testing inside this window.
        ex = on ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT;
        // Leaving draw mode sets the flag again, so this clear only matters when draw mode turns
        // on.
        if (!on) ex &= ~WS_EX_NOACTIVATE; // marks are hit-testable — may take pointer focus
        SetWindowLong(h, GWL_EXSTYLE, ex);
    }
    private static int NoActivateIf(bool on) => on ? WS_EX_NOACTIVATE : 0;
    private Point FromNorm((float X, float Y) p) => new(_img.X + p.X * _img.Width, _img.Y + p.Y * _img.Height);

    private static System.Windows.UIElement Arrow(Point a, Point b, System.Windows.Media.Brush brush, double w)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(a, isFilled: false, isClosed: false);
            ctx.LineTo(b, true, false);
            // Arrow head: two strokes at the tip.
            var dir = a - b; // reversed, so head lines point outward from the tip
            // Below one pixel of length the direction cannot be normalized, so only the shaft is
            // drawn.
            if (dir.Length > 1)
            {
                dir.Normalize();
                // The head size grows with stroke width but is never under 12 px, so thin arrows
                // still show a clear head.
                double len = Math.Max(12, w * 4);
                var perp = new Vector(-dir.Y, dir.X);
                ctx.BeginFigure(b + dir * len + perp * (len * 0.5), false, false);
                ctx.LineTo(b, true, false);
                ctx.LineTo(b + dir * len - perp * (len * 0.5), true, false);
            }
        }
        return new Path { Data = geo, Stroke = brush, StrokeThickness = w,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round };
    }
}

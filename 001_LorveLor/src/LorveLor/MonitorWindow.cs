using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Wpf.Interop.DirectX;

namespace LorveLor;

// One window per remote monitor. Every window crops its own slice back out of the shared
// full frame of the remote virtual desktop.
internal sealed class MonitorWindow : Window
{
    /// <summary>
    /// All four values are fractions from 0 to 1 of the full frame, so one window works at any
    /// stream resolution.
    /// </summary>
    private readonly double _fx, _fy, _fw, _fh; // fractions of the remote virtual desktop
    private readonly Action<string>? _log;
    private readonly Image _image;
    private WriteableBitmap? _bmp;
    private D3D11Image? _gpuImage; // the surface the presenter copies this window's slice into

    public int MonitorIndex { get; }
    public Action<int, double, double, string, int>? OnMouseInput; // index, nx, ny, kind, buttonOrDelta

    /// <param name="desktopAspect">Width over height of the whole remote desktop, which turns the
    /// crop's fractions into the monitor's own shape.</param>
    public MonitorWindow(int monitorIndex, string name, double fx, double fy, double fw, double fh, Action<string>? log, double desktopAspect)
    {
        MonitorIndex = monitorIndex;
        _fx = fx; _fy = fy; _fw = fw; _fh = fh;
        _log = log;

        Title = string.IsNullOrWhiteSpace(name) ? $"Monitor {monitorIndex + 1}" : $"{name} (Monitor {monitorIndex + 1})";

        Background = Brushes.Black;
        Focusable = true;
        Activated += (_, _) => { try { Focus(); } catch { } };

        // Window shape follows the crop's aspect ratio in pixels; 16:9 when the crop has none.
        double ratio = _fh > 0 ? _fw * desktopAspect / _fh : 16.0 / 9.0;
        // This guards against a negative width, which would otherwise give a negative height.
        if (ratio <= 0) ratio = 16.0 / 9.0;
        const double baseW = 960.0;
        Width = baseW;
        // Example: one of two 1920x1080 monitors side by side (half of a 3840x1080 desktop) gives a
        // 960 by 540 window; very wide crops stop at 180 pixels tall.
        Height = Math.Max(180, baseW / ratio);

        _image = new Image { Stretch = Stretch.Uniform };
        // Centre the image inside the window.
        var host = new Viewbox { Stretch = Stretch.Uniform, Child = _image, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Content = host;

        MouseMove += (_, e) => RaiseMouse(e, "move");
        // Capturing the mouse keeps move and up events coming to this window while a drag leaves
        // its edge.
        MouseLeftButtonDown += (_, e) => { try { Focus(); CaptureMouse(); } catch { } RaiseMouse(e, "down", 0); };
        MouseLeftButtonUp += (_, e) => { RaiseMouse(e, "up", 0); try { ReleaseMouseCapture(); } catch { } };
        MouseRightButtonDown += (_, e) => RaiseMouse(e, "down", 1);
        MouseRightButtonUp += (_, e) => RaiseMouse(e, "up", 1);
        // Wheel events carry no position; the coordinates are fixed at zero and the delta goes in
        // the button slot.
        MouseWheel += (_, e) => OnMouseInput?.Invoke(MonitorIndex, 0, 0, "wheel", e.Delta);

        _log?.Invoke($"[MonitorWindow {MonitorIndex}] ready, crop frac=({_fx:0.00},{_fy:0.00},{_fw:0.00},{_fh:0.00})");
    }

    public void UpdateFrame(byte[] fullFrame, int fullW, int fullH)
    {
        if (fullFrame == null || fullW <= 0 || fullH <= 0) return;
        // Frames must be tightly packed 3-byte RGB with no row padding.
        if (fullFrame.Length < fullW * fullH * 3) return;

        int x = (int)Math.Round(_fx * fullW);
        int y = (int)Math.Round(_fy * fullH);
        int cw = Math.Max(1, (int)Math.Round(_fw * fullW));
        int ch = Math.Max(1, (int)Math.Round(_fh * fullH));
        // Rounding can push the crop past the right or bottom edge; it is clipped back onto the
        // frame.
        if (x + cw > fullW) cw = fullW - x;
        if (y + ch > fullH) ch = fullH - y;
        if (x < 0 || y < 0 || cw <= 0 || ch <= 0) return;

        int need = cw * ch * 3;
        // Each frame gets its own buffer: the pixels are written to the bitmap later on the UI
        // thread, and a shared one could by then hold the next frame's crop.
        var cropBuf = new byte[need];
        int fullStride = fullW * 3;
        int rowBytes = cw * 3;
        for (int r = 0; r < ch; r++)
            Buffer.BlockCopy(fullFrame, (y + r) * fullStride + x * 3, cropBuf, r * rowBytes, rowBytes);

        if (_image.Dispatcher.CheckAccess())
            WriteBitmap(cropBuf, cw, ch);
        else
            _ = _image.Dispatcher.BeginInvoke(new Action(() => WriteBitmap(cropBuf, cw, ch)));
    }

    // GPU path: no CPU frame exists, so the presenter copies this window's slice of its shared
    // fullW x fullH frame straight into the window's own surface.
    public void RenderGpuFrame(D3D11VideoPresenter presenter, int fullW, int fullH)
    {
        int x = (int)Math.Round(_fx * fullW), y = (int)Math.Round(_fy * fullH);
        int cw = Math.Max(1, (int)Math.Round(_fw * fullW)), ch = Math.Max(1, (int)Math.Round(_fh * fullH));
        if (_gpuImage == null)
        {
            _gpuImage = new D3D11Image { WindowOwner = new WindowInteropHelper(this).EnsureHandle() };
            _image.Source = _gpuImage;
        }
        _gpuImage.OnRender = (surface, _) => presenter.CopyRegionToSurface(surface, x, y, cw, ch);
        _gpuImage.SetPixelSize(cw, ch);
        _gpuImage.RequestRender();
    }

    private void RaiseMouse(MouseEventArgs e, string kind, int button = 0)
    {
        if (_image.ActualWidth <= 0 || _image.ActualHeight <= 0) return;
        Point pos = e.GetPosition(_image);
        // Positions over letterbox bars fall outside the image and are clamped to its edge.
        double nx = Math.Clamp(pos.X / _image.ActualWidth, 0.0, 1.0);
        double ny = Math.Clamp(pos.Y / _image.ActualHeight, 0.0, 1.0);
        OnMouseInput?.Invoke(MonitorIndex, nx, ny, kind, button);
    }

    private void WriteBitmap(byte[] buf, int w, int h)
    {
        try
        {
            if (buf == null || buf.Length < w * h * 3) return;
            if (_bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h)
            {
                // The bitmap is rebuilt only when the crop size changes, so steady streams reuse
                // it.
                _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Rgb24, null);
                _image.Source = _bmp;
            }
            _bmp.WritePixels(new Int32Rect(0, 0, w, h), buf, w * 3, 0);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[MonitorWindow {MonitorIndex}] write failed: {ex.Message}");
        }
    }
}

/*
 * Hosts a native child window inside WPF, draws CPU-supplied RGB frames into it through a D3D11
 * swap chain, and turns the window's mouse, keyboard and cursor messages into events.
 * BuildWindowCore registers the window class once, creates the child window and then runs D3D11
 * setup; DestroyWindowCore and Dispose release the D3D11 objects. PresentCpuFrame converts each
 * frame into a staging texture, resizes the back buffer to the frame size, copies the frame
 * through a GPU texture into the back buffer, and presents it. Presenting and D3D11 disposal share
 * one lock, _gate, and WndProc refreshes ClientWidth and ClientHeight before raising pointer
 * events.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace LorveLor;

/// <summary>
/// Hardware-accelerated D3D11 video rendering via HwndHost.
/// Embeds a child window in WPF that renders video frames via D3D11 surface,
/// avoiding WM_PAINT latency.
/// </summary>
public sealed partial class D3D11VideoWindow : HwndHost, IDisposable
{
    // Native window
    private const string WindowClassName = "D3D11VideoWindow";
    /// <summary>
    /// Static readonly so the delegate lives as long as the process. RegisterClassEx keeps only a
    /// raw function pointer to it, and a collected delegate would leave that pointer dangling. The
    /// class procedure is DefWindowProc, while message handling for this control runs through the
    /// WndProc override.
    /// </summary>
    private static readonly NativeWndProc _wndProcDelegate = DefWindowProc;
    /// <summary>
    /// Set only after RegisterClassEx succeeds, so later instances skip registration. A failed
    /// registration leaves it false, and the next BuildWindowCore tries again.
    /// </summary>
    private static bool _classRegistered;
    private nint _hwnd;

    // D3D11
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain? _swapChain;
    private ID3D11RenderTargetView? _renderTargetView;
    private ID3D11Texture2D? _stagingTexture;       // CPU-writable staging
    private ID3D11Texture2D? _defaultTexture;        // GPU-side default texture for CopyResource
    /// <summary>
    /// Size the staging and default textures were created at, compared with each frame to decide
    /// whether to rebuild them. Both stay zero until the first frame.
    /// </summary>
    private int _stagingWidth;
    private int _stagingHeight;
    /// <summary>
    /// Size last passed to ResizeBuffers. It starts at zero, so the first frame with a positive
    /// size always resizes the swap chain.
    /// </summary>
    private int _backBufferWidth;
    private int _backBufferHeight;
    private readonly Action<string>? _log;
    private bool _disposed;
    private int _frameCount;
    /// <summary>
    /// Serializes the body of PresentCpuFrame with DisposeD3D11, so textures and the swap chain are
    /// not released while a frame is being written or copied.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// When false, WM_SETCURSOR falls through to default handling even if a remote cursor handle is
    /// set.
    /// </summary>
    private bool _remoteCursorVisible = true;
    /// <summary>
    /// True from the key down of any key that IsNonShiftShortcutModifierVirtualKey accepts until
    /// that key's key up or loss of focus. While it is true, every key message is marked handled.
    /// </summary>
    private bool _nonShiftShortcutModifierDown;

    // Native window messages
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_TABSTOP = 0x00010000;
    /// <summary>
    /// CS_DBLCLKS makes Windows send the DBLCLK messages; without it the double-click branches in
    /// WndProc never run.
    /// </summary>
    private const int CS_DBLCLKS = 0x0008;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_RBUTTONDBLCLK = 0x0206;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_CHAR = 0x0102;
    private const int WM_SETFOCUS = 0x0007;
    private const int WM_KILLFOCUS = 0x0008;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int WM_SETCURSOR = 0x0020;
    private const int HTCLIENT = 0x0001;
    private const int IDC_ARROW = 32512;
    private const int BLACK_BRUSH = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public int style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszClassName;
        public nint hIconSm;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx([In] ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        int dwExStyle, string lpClassName, string lpWindowName,
        int dwStyle, int x, int y, int nWidth, int nHeight,
        nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint SetCapture(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint hCursor);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT pt);

    [DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int fnObject);

    private delegate nint NativeWndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Arguments are x and y in client pixels, then client width and height, all refreshed just
    /// before the event is raised.
    /// </summary>
    public event Action<int, int, int, int>? NativeMouseMove;
    /// <summary>
    /// Arguments are a button code, x, y, client width and client height. The codes are 0 for left
    /// down, 1 for right down or right double-click, 2 for left up, 3 for right up and 4 for left
    /// double-click.
    /// </summary>
    public event Action<int, int, int, int, int>? NativeMouseButton;
    /// <summary>
    /// Signed wheel delta taken from the high word of wParam.
    /// </summary>
    public event Action<int>? NativeMouseWheel;
    public event Action<ushort>? NativeKeyDown;
    public event Action<ushort>? NativeKeyUp;
    public event Action<string>? NativeTextInput;
    /// <summary>
    /// Size of the last frame passed to PresentCpuFrame, set even if that frame then fails.
    /// </summary>
    public int FrameWidth { get; private set; }
    public int FrameHeight { get; private set; }
    /// <summary>
    /// Read by GetClientRect on pointer messages, and zero until the first such message.
    /// </summary>
    public int ClientWidth { get; private set; }
    public int ClientHeight { get; private set; }

    public D3D11VideoWindow(Action<string>? log = null)
    {
        _log = log;
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        try
        {
            EnsureWindowClassRegistered();

            _hwnd = CreateWindowEx(
                0,
                WindowClassName,
                "D3D11 Video",
                WS_CHILD | WS_VISIBLE | WS_TABSTOP,
                0, 0, 800, 600,
                hwndParent.Handle,
                nint.Zero,
                nint.Zero,
                nint.Zero);

            // CreateWindowEx returns zero on failure. The last Win32 error is read straight away
            // because later calls may overwrite it.
            if (_hwnd == nint.Zero)
            {
                var err = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Failed to create D3D11 video window, Win32 error: {err}");
            }

            Emit($"[D3D11VideoWindow] Native window created: hwnd=0x{_hwnd:X}");

            // Runs only after the handle check, so D3D11 setup sees a live _hwnd. An exception
            // from it is logged and rethrown by the catch below.
            InitializeD3D11();

            return new HandleRef(this, _hwnd);
        }
        catch (Exception ex)
        {
            Emit($"[D3D11VideoWindow] BuildWindowCore failed: {ex.Message}");
            throw;
        }
    }

    protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_MOUSEMOVE:
                {
                    // Moving the pointer over the video gives it keyboard focus, so key messages
                    // arrive here without a click.
                    SetFocus(hwnd);
                    UpdateClientSize(hwnd);
                    NativeMouseMove?.Invoke(GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                    // Left unhandled so base processing still sees the move.
                    handled = false;
                break;
                }

            case WM_LBUTTONDOWN:
                SetFocus(hwnd);
                // Capture keeps move and up messages arriving when the pointer leaves the window
                // mid-drag. Coordinates can then be negative or larger than the client size, and
                // GetX and GetY keep them by sign-extending.
                SetCapture(hwnd);
                UpdateClientSize(hwnd);
                NativeMouseButton?.Invoke(0, GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                handled = true;
                break;

            case WM_LBUTTONDBLCLK:
                SetFocus(hwnd);
                SetCapture(hwnd);
                UpdateClientSize(hwnd);
                // A double-click arrives as down, up, double-click, up. Only the second up is
                // skipped, so subscribers see 0, 2, 4 with no trailing 2.
                _suppressNextLeftUp = true;
                NativeMouseButton?.Invoke(4, GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                handled = true;
                break;

            case WM_RBUTTONDOWN:
            // A right double-click is reported as a plain right down (code 1).
            case WM_RBUTTONDBLCLK:
                SetFocus(hwnd);
                SetCapture(hwnd);
                UpdateClientSize(hwnd);
                NativeMouseButton?.Invoke(1, GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                handled = true;
                break;

            case WM_LBUTTONUP:
                UpdateClientSize(hwnd);
                if (_suppressNextLeftUp)
                {
                    _suppressNextLeftUp = false;
                }
                else
                {
                    NativeMouseButton?.Invoke(2, GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                }
                // Released on every left up, including a suppressed one, so capture taken on the
                // double-click is dropped.
                ReleaseCapture();
                handled = true;
                break;

            case WM_RBUTTONUP:
                UpdateClientSize(hwnd);
                NativeMouseButton?.Invoke(3, GetX(lParam), GetY(lParam), ClientWidth, ClientHeight);
                ReleaseCapture();
                handled = true;
                break;

            case WM_MOUSEWHEEL:
                SetFocus(hwnd);
                // The high word of wParam holds the signed delta: 0xFF88 in that word becomes
                // -120, and 0x0078 becomes 120.
                var delta = (short)(((long)wParam >> 16) & 0xFFFF);
                NativeMouseWheel?.Invoke(delta);
                handled = false;
                break;

            case WM_SETFOCUS:
                Emit("[D3D11VideoWindow] Native window focused");
                handled = false;
                break;

            case WM_KILLFOCUS:
                // A modifier released while focus is elsewhere sends its key up to another window,
                // so the flag is cleared here to keep it from sticking.
                _nonShiftShortcutModifierDown = false;
                handled = false;
                break;

            case WM_KEYDOWN:
            case WM_SYSKEYDOWN:
                {
                    // The cast keeps the low 16 bits of wParam, which hold the virtual-key code.
                    var virtualKey = (ushort)wParam.ToInt64();
                    if (IsNonShiftShortcutModifierVirtualKey(virtualKey))
                    {
                        _nonShiftShortcutModifierDown = true;
                    }

                    NativeKeyDown?.Invoke(virtualKey);
                    // Marking the message handled keeps WPF from acting on forwarded control keys
                    // and on any key pressed while a non-Shift modifier is held. For example, with
                    // the flag set even a letter's key down is swallowed.
                    handled = IsForwardedControlVirtualKey(virtualKey) || _nonShiftShortcutModifierDown;
                    break;
                }
            case WM_KEYUP:
            case WM_SYSKEYUP:
                {
                    var virtualKey = (ushort)wParam.ToInt64();
                    NativeKeyUp?.Invoke(virtualKey);
                    // Handled is worked out before the flag is cleared below. That way the
                    // modifier's own key up, and any key released while the modifier is still
                    // down, are swallowed too.
                    handled = IsForwardedControlVirtualKey(virtualKey) || _nonShiftShortcutModifierDown ||
                              IsNonShiftShortcutModifierVirtualKey(virtualKey);
                    if (IsNonShiftShortcutModifierVirtualKey(virtualKey))
                    {
                        _nonShiftShortcutModifierDown = false;
                    }
                    break;
                }
            case WM_CHAR:
                {
                    var ch = (char)wParam.ToInt64();
                    // Control characters are dropped; each printable character raises
                    // NativeTextInput once per WM_CHAR.
                    if (!char.IsControl(ch))
                    {
                        NativeTextInput?.Invoke(ch.ToString());
                    }

                    handled = false;
                    break;
                }

            case WM_SETCURSOR:
                // LOWORD(lParam) is the hit-test code. Only set the cursor
                // over the video, and only when the remote did not report
                // it hidden.
                if ((int)((long)lParam & 0xFFFF) == HTCLIENT && _remoteCursor != nint.Zero && _remoteCursorVisible)
                {
                    SetCursor(_remoteCursor);
                    handled = true;
                    // Returning nonzero with handled set tells Windows the cursor has been set, so
                    // the class cursor does not replace it.
                    return 1;
                }
                handled = false;
                break;
        }

        // Every case except the remote-cursor one ends here, including the handled ones.
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    /// <summary>
    /// Set by a left double-click and cleared by the next left up, which is then not reported.
    /// </summary>
    private bool _suppressNextLeftUp = false;

    /// <summary>
    /// Cursor handle applied on WM_SETCURSOR over the client area; zero means default handling.
    /// </summary>
    private nint _remoteCursor;

    /// <summary>Point the video surface at the remote host's cursor
    /// handle, so WM_SETCURSOR is answered with the remote cursor. Passing a
    /// zero handle (or <paramref name="visible"/> = false) lets WPF's own
    /// cursor run again.</summary>
    public void SetRemoteCursor(nint hcursor, bool visible)
    {
        _remoteCursor = hcursor;
        _remoteCursorVisible = visible;
        // The cursor is applied at once only when the pointer is over this window. Otherwise it
        // takes effect on the next WM_SETCURSOR.
        if (hcursor != nint.Zero && visible && IsCursorOverWindow())
        {
            SetCursor(hcursor);
        }
    }

    private bool IsCursorOverWindow()
    {
        if (_hwnd == nint.Zero)
        {
            return false;
        }

        // WindowFromPoint returns the window directly under the point, so an overlapping or child
        // window at that spot makes this false.
        return GetCursorPos(out var cursor) && WindowFromPoint(cursor) == _hwnd;
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The D3D11 objects are released before the window they render to is destroyed.
        DisposeD3D11();

        if (_hwnd != nint.Zero)
        {
            DestroyWindow(_hwnd);
            _hwnd = nint.Zero;
        }
    }

    private void RecreateRenderTargetView()
    {
        // The old view references the back buffer, so it is released before a new buffer reference
        // is taken.
        _renderTargetView?.Dispose();
        _renderTargetView = null;

        // The local buffer reference is released when the method ends, while the new view holds
        // its own reference.
        using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _renderTargetView = _device!.CreateRenderTargetView(backBuffer);
    }

    /// <summary>
    /// Present an RGB frame as BGRA. D3D11 surface rendering -- no WM_PAINT latency.
    /// </summary>
    public bool PresentCpuFrame(byte[] rgbData, int width, int height)
    {
        // Returns false when D3D11 is not set up or has been released, so the caller can drop the
        // frame.
        if (_disposed || _device == null || _context == null || _swapChain == null)
        {
            Emit($"[D3D11VideoWindow] PresentCpuFrame skipped: disposed={_disposed}, device={_device != null}, context={_context != null}, swapChain={_swapChain != null}");
            return false;
        }

        lock (_gate)
        {
            try
            {
                FrameWidth = width;
                FrameHeight = height;
                _frameCount++;

                // Create or resize staging + default textures
                if (_stagingTexture == null || _stagingWidth != width || _stagingHeight != height)
                {
                    // Both textures are rebuilt together because CopyResource requires source and
                    // destination of identical size.
                    _stagingTexture?.Dispose();
                    _defaultTexture?.Dispose();

                    var stagingDesc = new Texture2DDescription
                    {
                        Width = (uint)width,
                        Height = (uint)height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CPUAccessFlags = CpuAccessFlags.Write,
                        MiscFlags = ResourceOptionFlags.None,
                    };
                    // Staging usage with CPU write access is what Map with MapMode.Write requires.
                    _stagingTexture = _device.CreateTexture2D(stagingDesc);

                    var defaultDesc = new Texture2DDescription
                    {
                        Width = (uint)width,
                        Height = (uint)height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource,
                        CPUAccessFlags = CpuAccessFlags.None,
                        MiscFlags = ResourceOptionFlags.None,
                    };
                    // This default-usage texture sits between staging and back buffer. It is
                    // created at the frame size because both CopyResource calls below need
                    // matching sizes.
                    _defaultTexture = _device.CreateTexture2D(defaultDesc);

                    _stagingWidth = width;
                    _stagingHeight = height;
                }

                // Write RGB → BGRA into staging texture (CPU fast write)
                var map = _context.Map(_stagingTexture!, 0, MapMode.Write);
                try
                {
                    unsafe
                    {
                        var dst = (byte*)map.DataPointer;
                        // RowPitch is the byte length of a mapped row and may exceed width*4, so
                        // each destination row starts at y*RowPitch rather than y*width*4.
                        int dstPitch = (int)map.RowPitch;

                        fixed (byte* src = rgbData)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                // The source is tightly packed RGB, three bytes per pixel with no
                                // row padding. For width 100, source row 2 starts at byte 600,
                                // while destination row 2 starts at 2*RowPitch.
                                byte* srcRow = src + y * width * 3;
                                byte* dstRow = dst + y * dstPitch;

                                for (int x = 0; x < width; x++)
                                {
                                    var r = srcRow[x * 3 + 0];
                                    var g = srcRow[x * 3 + 1];
                                    var b = srcRow[x * 3 + 2];

                                    // Channels are written in B, G, R order and alpha is forced
                                    // opaque to match B8G8R8A8_UNorm.
                                    dstRow[x * 4 + 0] = b;
                                    dstRow[x * 4 + 1] = g;
                                    dstRow[x * 4 + 2] = r;
                                    dstRow[x * 4 + 3] = 0xFF;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Unmap runs even if the conversion throws, so the staging texture is not left
                    // mapped.
                    _context.Unmap(_stagingTexture!, 0);
                }

                // The back buffer is sized to the frame rather than the window, because
                // CopyResource into it needs the same dimensions.
                EnsureBackBufferSize(width, height);

                // Logs only the first three frames.
                if (_frameCount <= 3)
                {
                    Emit($"[D3D11VideoWindow] present#{_frameCount} frame={width}x{height} backbuf={_backBufferWidth}x{_backBufferHeight} client={ClientWidth}x{ClientHeight}");
                }

                // CopyResource: staging → default → backbuffer (GPU-side, fast)
                using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
                // Copy CPU→GPU staging via GPU default texture
                _context.CopyResource(_defaultTexture!, _stagingTexture!);
                // Copy GPU→GPU to backbuffer → instant surface update
                _context.CopyResource(backBuffer, _defaultTexture!);
                // Sync interval 1 waits for one vertical blank before the frame is shown.
                var hr = _swapChain.Present(1, 0);

                if (hr.Failure)
                {
                    Emit($"[D3D11VideoWindow] Present failed: HRESULT=0x{hr.Code:X8}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Emit($"[D3D11VideoWindow] PresentCpuFrame failed: {ex.Message}");
                // Exceptions, including a failed ResizeBuffers, are logged and turned into false.
                return false;
            }
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Emit($"[D3D11VideoWindow] OnRenderSizeChanged: {sizeInfo.PreviousSize.Width}x{sizeInfo.PreviousSize.Height} -> {sizeInfo.NewSize.Width}x{sizeInfo.NewSize.Height}");
    }

    private void EnsureBackBufferSize(int width, int height)
    {
        // A zero or negative size returns at once and leaves the current buffer size unchanged.
        if (_swapChain == null || width <= 0 || height <= 0) return;
        if (_backBufferWidth == width && _backBufferHeight == height) return;

        // DXGI's ResizeBuffers fails while references to the back buffer are outstanding, so the
        // render target view is released first.
        _renderTargetView?.Dispose();
        _renderTargetView = null;

        // Use Format.Unknown to preserve the existing back buffer format
        _swapChain.ResizeBuffers(0, (uint)width, (uint)height, Format.Unknown, SwapChainFlags.None)
            .CheckError();

        // The new size is recorded only after ResizeBuffers succeeds, because CheckError throws on
        // failure.
        _backBufferWidth = width;
        _backBufferHeight = height;
        RecreateRenderTargetView();
        Emit($"[D3D11VideoWindow] Back buffer resized to frame size {width}x{height}");
    }

    private void DisposeD3D11()
    {
        // The lock makes a frame already inside PresentCpuFrame finish before its resources go
        // away. Textures and the view are released before the swap chain, context and device, and
        // nulling each field makes a repeat call do nothing.
        lock (_gate)
        {
            _stagingTexture?.Dispose();
            _stagingTexture = null;
            _defaultTexture?.Dispose();
            _defaultTexture = null;
            _renderTargetView?.Dispose();
            _renderTargetView = null;
            _swapChain?.Dispose();
            _swapChain = null;
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
        }
    }

    public void Dispose()
    {
        // Sets _disposed before releasing anything, so later PresentCpuFrame calls return false
        // and repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        DisposeD3D11();
        base.Dispose();
    }

    private void Emit(string msg)
    {
        // A throwing logger is ignored, so logging cannot break rendering or message handling.
        try { _log?.Invoke(msg); } catch { }
    }

    private void UpdateClientSize(nint hwnd)
    {
        if (GetClientRect(hwnd, out var rect))
        {
            // Clamped at zero so a malformed rectangle cannot produce a negative size.
            ClientWidth = Math.Max(0, rect.Right - rect.Left);
            ClientHeight = Math.Max(0, rect.Bottom - rect.Top);
        }
    }

    private static void EnsureWindowClassRegistered()
    {
        if (_classRegistered) return;

        var wndClass = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            style = CS_DBLCLKS,
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate),
            cbClsExtra = 0,
            cbWndExtra = 0,
            hInstance = GetModuleHandle(null),
            hIcon = nint.Zero,
            hCursor = LoadCursor(nint.Zero, IDC_ARROW),
            hbrBackground = GetStockObject(BLACK_BRUSH),
            lpszMenuName = null,
            lpszClassName = WindowClassName,
            hIconSm = nint.Zero,
        };

        var registered = RegisterClassEx(ref wndClass);
        // A zero atom means failure, and _classRegistered stays false.
        if (registered == 0)
        {
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"Failed to register window class, Win32 error: {err}");
        }

        _classRegistered = true;
    }

    /// <summary>
    /// The low word of lParam is cast to short, so values above 0x7FFF become negative. For
    /// example, 0xFFFF gives -1, which is what a captured pointer just left of the window produces.
    /// </summary>
    private static int GetX(nint lParam) => (short)(lParam.ToInt64() & 0xFFFF);
    private static int GetY(nint lParam) => (short)((lParam.ToInt64() >> 16) & 0xFFFF);

    /// <summary>
    /// Fixed set of virtual-key codes whose messages WndProc marks handled. It is internal, so it
    /// is reachable from the rest of the assembly.
    /// </summary>
    internal static bool IsForwardedControlVirtualKey(ushort vk)
    {
        return vk is
            8 or 9 or 13 or 16 or 17 or 18 or 20 or 27 or
            33 or 34 or 35 or 36 or 37 or 38 or 39 or 40 or 45 or 46 or
            91 or 92 or (>= 112 and <= 123) or (>= 160 and <= 165);
    }

    /// <summary>
    /// Codes that set _nonShiftShortcutModifierDown. Every code here is also in
    /// IsForwardedControlVirtualKey.
    /// </summary>
    private static bool IsNonShiftShortcutModifierVirtualKey(ushort vk)
    {
        return vk is 17 or 18 or 91 or 92 or 162 or 163 or 164 or 165;
    }
}

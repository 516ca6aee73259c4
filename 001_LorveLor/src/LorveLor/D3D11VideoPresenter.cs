using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LorveLor;

/// <summary>
/// D3D11 video processor chain that turns decoded frames into a shared BGRA texture.
///
/// This class owns a D3D11 device + a video processor and exposes
/// <see cref="TryPresent"/> which takes an NV12 D3D11 texture pointer and
/// produces a BGRA texture via the colour-managed video processor.
///
/// <see cref="TryPresentFromCpu"/> uploads CPU RGB frames into the same BGRA texture,
/// and <see cref="CopyToSurface"/> / <see cref="CopyRegionToSurface"/> copy the
/// result onto shared destination surfaces.
///
/// Shared texture: this presenter allocates an ordinary (non-keyed-mutex)
/// D3D11 BGRA texture with the SHARED flag.
///
/// Per-frame sequence (GPU path):
///   1. VideoProcessorBlt(NV12 input view → BGRA output view)   GPU only, no CPU
///   2. Context.Flush()
/// </summary>
public sealed partial class D3D11VideoPresenter : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoProcessor? _videoProcessor;
    private ID3D11VideoProcessorEnumerator? _vpEnumerator;
    private int _vpWidth;
    private int _vpHeight;

    private ID3D11Texture2D? _bgraTexture;
    private ID3D11VideoProcessorOutputView? _outputView;
    private int _bgraWidth;
    private int _bgraHeight;

    // CPU intermediate texture - the staging upload is copied here, then GPU-to-GPU to the shared texture.
    private ID3D11Texture2D? _cpuIntermediateTexture;
    private int _cpuIntermediateWidth;
    private int _cpuIntermediateHeight;

    // CPU staging upload texture — provides proper source surface for CopySubresourceRegion
    private ID3D11Texture2D? _uploadTexture;
    private int _uploadWidth;
    private int _uploadHeight;

    private bool _disposed;
    private int _gpuPresentDiagCount;
    private readonly System.Action<string>? _log;

    /// <summary>Raised when the shared BGRA surface changes size.</summary>
    public event Action<int, int>? SurfaceResized;
    private readonly object _gate = new();

    // Per-monitor-window destination textures, keyed by the texture's native pointer.
    // Pooling these avoids OpenSharedResource on every region-present.
    private readonly Dictionary<nint, ID3D11Texture2D> _regionDests = new();

    // Stream-colour state, so the processor only re-issues the D3D calls when the
    // stream's range/matrix actually changes. The cache is invalidated when the
    // processor is recreated (new processor = clean colour state).
    private (bool fullRange, bool bt709, bool eyeCare)? _streamColor;
    private bool? _streamAlphaSupported;

    /// <summary>Raw ID3D11Device*.</summary>
    public nint DeviceNativePointer => _device is null ? IntPtr.Zero : _device.NativePointer;

    /// <summary>Raw ID3D11ImmediateContext*.</summary>
    public nint DeviceContextNativePointer => _context is null ? IntPtr.Zero : _context.NativePointer;

    /// <summary>The D3D11 device owned by this presenter.</summary>
    public ID3D11Device Device => _device ?? throw new ObjectDisposedException(nameof(D3D11VideoPresenter));

    /// <summary>Raw ID3D11Texture2D* for the allocated shared BGRA surface (0 until first frame).</summary>
    public nint SharedBgraTextureNativePointer => _bgraTexture is null ? IntPtr.Zero : _bgraTexture.NativePointer;

    /// <summary>Current shared-surface dimensions (0 until first frame).</summary>
    public int CurrentWidth => _bgraWidth;
    public int CurrentHeight => _bgraHeight;

    public D3D11VideoPresenter(Action<string>? log = null)
    {
        _log = log;
        try
        {
            CreateDevice();
            Emit($"[D3D11] presenter ready, device=0x{_device!.NativePointer:X}");
        }
        catch (Exception ex)
        {
            Emit($"[D3D11] presenter init FAILED: {ex.GetType().Name}: {ex.Message}");
            // Releases whatever CreateDevice managed to create before it failed.
            DisposeInternal();
            throw;
        }
    }

    public bool TryPresent(nint nv12TextureNativePtr, int arraySlice, int width, int height,
        bool fullRange = true, bool bt709 = true)
    {
        if (_disposed) return false;
        if (nv12TextureNativePtr == IntPtr.Zero || width <= 0 || height <= 0) return false;

        lock (_gate)
        {
            try
            {
                EnsureProcessor(width, height);
                ApplyStreamColor(fullRange, bt709);
                EnsureBgraTexture(width, height);

                if (_videoDevice is null || _videoContext is null || _videoProcessor is null || _vpEnumerator is null || _outputView is null)
                {
                    // The counter limits diagnostics to the first few frames; it keeps counting
                    // afterwards.
                    if (_gpuPresentDiagCount++ < 3)
                        Emit($"[D3D11] TryPresent abort: videoDevice={_videoDevice != null} videoContext={_videoContext != null} vp={_videoProcessor != null} vpEnum={_vpEnumerator != null} outView={_outputView != null}");
                    return false;
                }

                if (_gpuPresentDiagCount++ < 3)
                    Emit($"[D3D11] TryPresent OK path: tex={nv12TextureNativePtr:X} slice={arraySlice} {width}x{height} — about to VideoProcessorBlt");

                // Wrap a non-owning view of the NV12 texture. AddRef the underlying COM
                // object because we don't want Vortice releasing on our wrapper dispose
                // — FFmpeg owns the actual lifetime.
                Marshal.AddRef(nv12TextureNativePtr);
                using var nv12Texture = new ID3D11Texture2D(nv12TextureNativePtr);
                var inputDesc = new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView
                    {
                        MipSlice = 0,
                        ArraySlice = (uint)arraySlice,
                    },
                };

                using var inputView = _videoDevice.CreateVideoProcessorInputView(nv12Texture, _vpEnumerator, inputDesc);

                var stream = new VideoProcessorStream
                {
                    Enable = true,
                    OutputIndex = 0,
                    InputFrameOrField = 0,
                    PastFrames = 0,
                    FutureFrames = 0,
                    InputSurface = inputView,
                };

                _videoContext.VideoProcessorBlt(_videoProcessor, _outputView, 0, new[] { stream }).CheckError();
                // Flush submits the blt so another device reading the shared texture sees the
                // frame without waiting for this context's next batch.
                _context!.Flush();

                if (_gpuPresentDiagCount <= 3)
                    Emit($"[D3D11] TryPresent: VideoProcessorBlt succeeded (frame {_gpuPresentDiagCount})");
                return true;
            }
            catch (Exception ex)
            {
                Emit($"[D3D11] TryPresent failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Configures the video processor's stream/output colour space to match the
    /// stream (full/limited range + colour matrix), and — for eye care — either
    /// blends the stream over a grey background (when per-stream alpha is supported)
    /// or switches the output to the limited 16-235 range.
    /// </summary>
    private void ApplyStreamColor(bool fullRange, bool bt709)
    {
        if (_videoProcessor is null || _videoContext is null) return;

        bool eyeCare = ViewerColor.EyeCare;
        // Skips the D3D calls when range, matrix and eye-care match the last applied state; the
        // eye-care flag is read on every present, so toggling it takes effect on the next frame.
        if (_streamColor is { } last && last.fullRange == fullRange && last.bt709 == bt709 && last.eyeCare == eyeCare) return;

        try
        {
            bool alphaInsert = eyeCare && SupportsStreamAlpha();
            // Stream alpha 178/255 when the eye-care blend is active.
            _videoContext.VideoProcessorSetStreamAlpha(_videoProcessor, 0, alphaInsert, alphaInsert ? 0.69803923f : 1f);

            var background = new VideoColor { Rgba = new VideoColorRgba { A = 1.0f } };
            var outputRange = 0; // full 0-255 OUTPUT
            if (eyeCare)
            {
                // With the stream at 178/255 over a background of 2/7 grey, black maps to about 73
                // and white to about 251 on the 0-255 scale; without the blend the background is
                // black.
                float level = alphaInsert ? 0.2857143f : 0f;
                background.Rgba = new VideoColorRgba { R = level, G = level, B = level, A = 1.0f };
                // Without the alpha blend, eye care falls back to a limited 16-235 OUTPUT.
                outputRange = alphaInsert ? 0 : 1;
            }

            _videoContext.VideoProcessorSetOutputBackgroundColor(_videoProcessor, false, background);
            _videoContext.VideoProcessorSetOutputColorSpace(_videoProcessor, new VideoProcessorColorSpace
            {
                Usage = 0, RGB_Range = (uint)outputRange, YCbCr_Matrix = 1, YCbCr_xvYCC = 0, Nominal_Range = 2,
            });
            _videoContext.VideoProcessorSetStreamColorSpace(_videoProcessor, 0, new VideoProcessorColorSpace
            {
                Usage = 0, RGB_Range = 0, YCbCr_Matrix = bt709 ? 1u : 0u, YCbCr_xvYCC = 0, Nominal_Range = fullRange ? 2u : 1u,
            });
            // Only recorded after all calls succeed, so a failed configuration is retried on the
            // next frame.
            _streamColor = (fullRange, bt709, eyeCare);
            Emit($"[D3D11] stream colour set: {(fullRange ? "full" : "studio")}-range {(bt709 ? "BT.709" : "BT.601")}{(eyeCare ? (alphaInsert ? ", eye care (22-200 blend)" : ", eye care (16-235 output)") : "")}");
        }
        catch (Exception ex)
        {
            Emit($"[D3D11] stream colour config warning: {ex.Message}");
        }
    }

    /// <summary>True when the video processor supports per-stream alpha
    /// (D3D11_VIDEO_PROCESSOR_FEATURE_CAPS_ALPHA_STREAM). The result is cached.</summary>
    private bool SupportsStreamAlpha()
    {
        if (_streamAlphaSupported is { } cached) return cached;
        bool supported = false;
        try
        {
            supported = (_vpEnumerator!.VideoProcessorCaps.FeatureCaps & VideoProcessorFeatureCaps.AlphaStream) != 0;
        }
        catch { }
        _streamAlphaSupported = supported;
        Emit($"[D3D11] video processor stream alpha: {(supported ? "supported" : "NOT supported")}");
        return supported;
    }

    private void EnsureProcessor(int width, int height)
    {
        // The processor is tied to the input size, so a size change rebuilds both it and its
        // enumerator.
        if (_videoProcessor is not null && _vpEnumerator is not null && _vpWidth == width && _vpHeight == height) return;

        _videoProcessor?.Dispose();
        _videoProcessor = null;
        // The output view was made against the old enumerator; EnsureBgraTexture makes a new one.
        _outputView?.Dispose();
        _outputView = null;
        _vpEnumerator?.Dispose();
        _vpEnumerator = null;

        var contentDesc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = (uint)width,
            InputHeight = (uint)height,
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = (uint)width,
            OutputHeight = (uint)height,
            Usage = VideoUsage.PlaybackNormal,
        };

        _vpEnumerator = _videoDevice!.CreateVideoProcessorEnumerator(contentDesc);
        _videoProcessor = _videoDevice.CreateVideoProcessor(_vpEnumerator, 0);
        // Must be cleared because ApplyStreamColor's cache describes the previous processor;
        // without this a new processor would keep these BT.709 defaults.
        _streamColor = null; // new processor = clean colour state; force re-apply
        // Input/output both declared BT.709 so D3D11's converter applies the
        // correct YUV-to-RGB matrix.
        try
        {
            var bt709 = new VideoProcessorColorSpace
            {
                Usage = 0,
                RGB_Range = 0,
                YCbCr_Matrix = 1, // 1 = BT.709, 0 = BT.601
                YCbCr_xvYCC = 0,
                Nominal_Range = 2 // 2 = full 0-255, 1 = limited 16-235
            };
            _videoContext!.VideoProcessorSetStreamColorSpace(_videoProcessor, 0, bt709);
            _videoContext!.VideoProcessorSetOutputColorSpace(_videoProcessor, bt709);
        }
        catch (Exception ex)
        {
            Emit($"[D3D11] VideoProcessor color-space config warning: {ex.Message}");
        }
        try
        {
            var range = _vpEnumerator.GetVideoProcessorFilterRange(VideoProcessorFilter.EdgeEnhancement);
            // A zero multiplier means the filter is not supported, so edge enhancement is only
            // enabled when the driver offers it.
            if (range.Multiplier != 0)
            {
                _videoContext!.VideoProcessorSetStreamFilter(_videoProcessor, 0, VideoProcessorFilter.EdgeEnhancement, true, range.Maximum);
            }
            _videoContext!.VideoProcessorSetStreamFilter(_videoProcessor, 0, VideoProcessorFilter.NoiseReduction, false, 0);
        }
        catch (Exception ex)
        {
            Emit($"[D3D11] VideoProcessor filter config warning: {ex.Message}");
        }

        _vpWidth = width;
        _vpHeight = height;
    }

    private void EnsureBgraTexture(int width, int height)
    {
        // Reallocating on a size change gives a new native pointer, so consumers holding
        // SharedBgraTextureNativePointer must re-read it after SurfaceResized. A texture that a CPU
        // frame sized before any processor existed, or whose view went with a rebuilt processor,
        // is remade with a view once there is an enumerator.
        if (_bgraTexture is not null && _bgraWidth == width && _bgraHeight == height &&
            (_outputView is not null || _vpEnumerator is null)) return;

        _outputView?.Dispose();
        _outputView = null;
        _bgraTexture?.Dispose();
        _bgraTexture = null;

        var texDesc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            // 8-bit BGRA output of the video processor.
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.Shared,
        };
        _bgraTexture = _device!.CreateTexture2D(ref texDesc);
        _bgraWidth = width;
        _bgraHeight = height;

        var outputDesc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };

        // The output view depends on the current enumerator, so EnsureProcessor must run before
        // this in TryPresent; the CPU path may come before any processor and gets no view.
        if (_vpEnumerator is not null)
            _outputView = _videoDevice!.CreateVideoProcessorOutputView(_bgraTexture, _vpEnumerator, outputDesc);
        Emit($"[D3D11] (re)allocated shared BGRA texture {width}x{height}");

        // Raised under _gate; a handler that throws is ignored so presentation continues.
        try { SurfaceResized?.Invoke(width, height); } catch { }
    }

    private void EnsureUploadTexture(int width, int height)
    {
        if (_uploadTexture is not null && _uploadWidth == width && _uploadHeight == height) return;

        _uploadTexture?.Dispose();
        _uploadTexture = null;

        var uploadDesc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            // Match the main BGRA texture's format. Staging textures
            // must share format with their copy targets for CopyResource /
            // CopySubresourceRegion.
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None,
        };
        _uploadTexture = _device!.CreateTexture2D(ref uploadDesc);
        _uploadWidth = width;
        _uploadHeight = height;
        Emit($"[D3D11] (re)allocated staging upload texture {width}x{height}");
    }

    private void EnsureCpuIntermediateTexture(int width, int height)
    {
        if (_cpuIntermediateTexture is not null && _cpuIntermediateWidth == width && _cpuIntermediateHeight == height) return;

        _cpuIntermediateTexture?.Dispose();
        _cpuIntermediateTexture = null;

        // A regular default-usage texture filled from the staging upload.
        // No shared handle. CopySubresourceRegion within the SAME device
        // to the shared texture.
        var intermediateDesc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            // Matches the main BGRA texture so the upload →
            // intermediate → shared copy chain carries the pixels unchanged.
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        };
        _cpuIntermediateTexture = _device!.CreateTexture2D(ref intermediateDesc);
        _cpuIntermediateWidth = width;
        _cpuIntermediateHeight = height;
        Emit($"[D3D11] (re)allocated CPU intermediate texture {width}x{height}");
    }

    /// <summary>
    /// CPU fallback: convert RGB (24-bit) to BGRA (32-bit, opaque alpha) and
    /// upload + present via D3D11.
    ///
    /// Pipeline: CPU upload → CopySubresourceRegion to intermediate → CopySubresourceRegion to shared,
    /// all on the same device.
    /// </summary>
    public unsafe bool TryPresentFromCpu(byte[] rgbData, int width, int height)
    {
        if (_disposed) return false;
        if (rgbData is null || width <= 0 || height <= 0) return false;

        // Three bytes per pixel; e.g. 1920x1080 needs 6,220,800 bytes. Larger arrays are accepted
        // and the extra bytes are ignored.
        int expectedSize = width * height * 3;
        if (rgbData.Length < expectedSize) return false;

        lock (_gate)
        {
            try
            {
                // The shared texture is sized to the CPU frame here as well, so the GPU and CPU
                // paths share one surface.
                EnsureBgraTexture(width, height);
                EnsureCpuIntermediateTexture(width, height);
                EnsureUploadTexture(width, height);

                if (_bgraTexture is null || _cpuIntermediateTexture is null || _uploadTexture is null || _context is null)
                {
                    Emit($"[D3D11] TryPresentFromCpu: null check failed - bgra={_bgraTexture != null} intermediate={_cpuIntermediateTexture != null} upload={_uploadTexture != null} ctx={_context != null}");
                    return false;
                }

                // Convert RGB to BGRA, alpha = opaque
                var bgraData = new byte[width * height * 4];
                fixed (byte* rgbPtr = rgbData)
                fixed (byte* bgraPtr = bgraData)
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Source rows are tightly packed at width*3 bytes; the Length check above
                        // guarantees every row read stays inside rgbData.
                        byte* srcRow = rgbPtr + y * width * 3;
                        byte* dstRow = bgraPtr + y * width * 4;

                        for (int x = 0; x < width; x++)
                        {
                            byte r = srcRow[x * 3];
                            byte g = srcRow[x * 3 + 1];
                            byte b = srcRow[x * 3 + 2];

                            dstRow[x * 4] = b;         // B
                            dstRow[x * 4 + 1] = g;     // G
                            dstRow[x * 4 + 2] = r;     // R
                            dstRow[x * 4 + 3] = 255;   // A - opaque
                        }
                    }
                }

                Emit($"[D3D11] About to Map staging texture {width}x{height}");
                // Map the staging texture and upload
                var mapped = _context.Map(_uploadTexture, 0, MapMode.Write);
                Emit($"[D3D11] Map succeeded, rowPitch={mapped.RowPitch}");
                try
                {
                    byte* dstBase = (byte*)mapped.DataPointer;
                    int dstRowPitch = (int)mapped.RowPitch;

                    fixed (byte* bgraPtr = bgraData)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            // The source buffer is tightly packed, so rows advance by exactly
                            // width*4 bytes.
                            byte* srcRow = bgraPtr + y * width * 4;
                            // Destination rows advance by the driver's RowPitch, not width*4,
                            // because a mapped staging texture may pad each row.
                            byte* dstRow = dstBase + y * dstRowPitch;
                            // MemoryCopy's third argument is the destination capacity: dstRowPitch
                            // is at least width*4, so a padded pitch (e.g. 1920 wide gives 7680
                            // bytes, maybe rounded up to 7936) still takes exactly width*4 bytes
                            // per row and leaves the padding untouched.
                            System.Buffer.MemoryCopy(srcRow, dstRow, dstRowPitch, width * 4);
                        }
                    }
                }
                finally
                {
                    _context.Unmap(_uploadTexture, 0);
                    Emit($"[D3D11] Unmap succeeded");
                }

                // Copy from staging to intermediate, then intermediate to shared - all on same device, but async
                Emit($"[D3D11] About to copy staging→intermediate");
                _context.CopySubresourceRegion(
                    _cpuIntermediateTexture, 0,
                    0, 0, 0,
                    _uploadTexture, 0,
                    null);
                Emit($"[D3D11] About to copy intermediate→shared");
                _context.CopySubresourceRegion(
                    _bgraTexture, 0,
                    0, 0, 0,
                    _cpuIntermediateTexture, 0,
                    null);
                Emit($"[D3D11] All copies succeeded");
                // Flush submits both copies; without it the shared texture could be read before
                // they run.
                _context.Flush();

                return true;
            }
            catch (Exception ex)
            {
                Emit($"[D3D11] TryPresentFromCpu failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Copy the shared BGRA texture onto the host's shared destination surface. The
    /// destination is opened on this device through its shared handle; if it has no
    /// shared handle, the texture is copied to directly.
    /// </summary>
    public bool CopyToSurface(nint destinationTextureNativePtr)
    {
        if (_disposed || destinationTextureNativePtr == IntPtr.Zero) return false;

        lock (_gate)
        {
            try
            {
                if (_bgraTexture is null || _context is null) return false;

                // Open the destination ONCE and cache it. Re-open only when the
                // destination texture itself changes.
                if (destinationTextureNativePtr != _wpfDestPtr || _wpfDest is null)
                {
                    _wpfDest?.Dispose();
                    _wpfDest = null;
                    _wpfDestPtr = destinationTextureNativePtr;
                    // Balances the Release done when the temporary wrapper below is disposed; the
                    // cached texture comes from OpenSharedResource and holds its own reference.
                    Marshal.AddRef(destinationTextureNativePtr); // Vortice takes ownership on wrap
                    using (var dest = new ID3D11Texture2D(destinationTextureNativePtr))
                    using (var res = dest.QueryInterface<IDXGIResource>())
                    {
                        var sharedHandle = res.SharedHandle;
                        if (sharedHandle != IntPtr.Zero)
                        {
                            _wpfDest = _device!.OpenSharedResource<ID3D11Texture2D>(sharedHandle);
                        }
                        Emit($"[D3D11] CopyToSurface: opened WPF shared surface handle={sharedHandle:X} ourDest={_wpfDest != null}");
                    }
                }

                if (_wpfDest is not null)
                {
                    // CopyResource requires identical size and format, so the destination must
                    // match the current shared surface dimensions.
                    _context.CopyResource(_wpfDest, _bgraTexture);
                }
                else
                {
                    // Fallback for a destination with no shared handle: it is wrapped per call and
                    // copied to directly, so it must belong to this device.
                    Marshal.AddRef(destinationTextureNativePtr);
                    using var dest = new ID3D11Texture2D(destinationTextureNativePtr);
                    _context.CopyResource(dest, _bgraTexture);
                }
                _context.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Emit($"[D3D11] CopyToSurface failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Copy a sub-rectangle of the shared BGRA texture onto a monitor-window surface.
    /// The destination is opened through its shared handle once and cached per native pointer.
    /// </summary>
    public bool CopyRegionToSurface(nint destinationTextureNativePtr, int srcX, int srcY, int srcW, int srcH)
    {
        if (_disposed || destinationTextureNativePtr == IntPtr.Zero) return false;

        lock (_gate)
        {
            try
            {
                if (_bgraTexture is null || _context is null) return false;

                if (!_regionDests.TryGetValue(destinationTextureNativePtr, out var regionDest) || regionDest is null)
                {
                    Marshal.AddRef(destinationTextureNativePtr); // Vortice takes ownership on wrap
                    using (var dest = new ID3D11Texture2D(destinationTextureNativePtr))
                    using (var res = dest.QueryInterface<IDXGIResource>())
                    {
                        var sharedHandle = res.SharedHandle;
                        // Unlike CopyToSurface, a destination without a shared handle is refused
                        // and nothing is cached for it.
                        if (sharedHandle == IntPtr.Zero) return false;
                        regionDest = _device!.OpenSharedResource<ID3D11Texture2D>(sharedHandle);
                        _regionDests[destinationTextureNativePtr] = regionDest;
                        Emit($"[D3D11] CopyRegionToSurface: opened monitor-window surface handle={sharedHandle:X}");
                    }
                }

                // Clamp the requested region to the shared surface.
                int left = Math.Max(0, srcX);
                int top = Math.Max(0, srcY);
                int regionWidth = Math.Min(srcW, _bgraWidth - left);
                int regionHeight = Math.Min(srcH, _bgraHeight - top);
                // Also covers a zero or negative requested size, and an origin at or beyond the
                // surface edge.
                if (regionWidth <= 0 || regionHeight <= 0) return false;

                // The box is copied to the destination's top-left corner, so the destination must
                // be at least regionWidth by regionHeight.
                var box = new Box(left, top, 0, left + regionWidth, top + regionHeight, 1);
                _context.CopySubresourceRegion(
                    regionDest, 0,
                    0, 0, 0,
                    _bgraTexture, 0,
                    box);
                _context.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Emit($"[D3D11] CopyRegionToSurface failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>Releases all cached monitor-window destination textures.</summary>
    public void ClearRegionDests()
    {
        lock (_gate)
        {
            // A failing Dispose on one texture does not stop the rest from being released.
            foreach (var rt in _regionDests.Values) { try { rt.Dispose(); } catch { } }
            _regionDests.Clear();
        }
    }

    private void Emit(string msg)
    {
        // Logging failures are swallowed so a broken logger cannot break presentation or disposal.
        try { _log?.Invoke(msg); } catch { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Checked under the lock so a present running in parallel finishes before resources
            // are released.
            if (_disposed) return;
            _disposed = true;
            DisposeInternal();
        }
    }

    private void DisposeInternal()
    {
        // Released in dependency order: views and textures before the processor, and the video
        // interfaces before the context and device that created them.
        foreach (var rt in _regionDests.Values) { try { rt.Dispose(); } catch { } }
        _regionDests.Clear();
        _wpfDest?.Dispose();
        _wpfDest = null;
        _cpuIntermediateTexture?.Dispose();
        _cpuIntermediateTexture = null;
        _uploadTexture?.Dispose();
        _uploadTexture = null;
        _outputView?.Dispose();
        _outputView = null;
        _bgraTexture?.Dispose();
        _bgraTexture = null;
        _videoProcessor?.Dispose();
        _videoProcessor = null;
        _vpEnumerator?.Dispose();
        _vpEnumerator = null;
        _videoContext?.Dispose();
        _videoContext = null;
        _videoDevice?.Dispose();
        _videoDevice = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
    }

    // WPF-destination cache: opened lazily on first CopyToSurface; re-opened only when
    // the destination texture changes.
    private ID3D11Texture2D? _wpfDest;
    private nint _wpfDestPtr;
}

// Stand-in for Microsoft.Wpf.Interop.DirectX.D3D11Image, a C++/CLI renderer for .NET Framework
// only. It keeps the members LorveLor calls; with no Direct3D 9 interop behind it there is no
// shared surface, so RequestRender has nothing to hand to OnRender and the image stays empty.
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.Wpf.Interop.DirectX;

public class D3D11Image : D3DImage
{
    /// <summary>The window whose device the shared surface would be created for.</summary>
    public IntPtr WindowOwner { get; set; }

    /// <summary>Called with the surface to draw into and whether it is new since the last call.</summary>
    public Action<IntPtr, bool>? OnRender { get; set; }

    // The size would be that of the shared surface, which this stand-in never creates.
    public void SetPixelSize(int pixelWidth, int pixelHeight)
    {
    }

    public void RequestRender()
    {
    }

    protected override Freezable CreateInstanceCore() => new D3D11Image();
}

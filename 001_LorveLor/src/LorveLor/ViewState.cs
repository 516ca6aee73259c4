namespace LorveLor;

/// <summary>View options kept between runs (ViewPrefsPath, JSON).</summary>
public sealed class ViewPrefs
{
    public bool ScaleToFit { get; set; }
}

/// <summary>One remote monitor, in remote virtual-desktop pixels.</summary>
public sealed class MonitorEntry
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>
/// A lossless tile over the video picture, kept so it can be laid again on every composite
/// until something newer covers it.
/// </summary>
public sealed class SharpTile
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    /// <summary>W×H pixels, 3 bytes each, rows top-down.</summary>
    public byte[] Rgb { get; set; } = [];
}

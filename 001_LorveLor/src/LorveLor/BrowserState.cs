using System.Collections.Generic;

namespace LorveLor;

/// <summary>The file browser's remembered folders (browser-state.json).</summary>
public sealed class BrowserState
{
    public string? LastLocalPath { get; set; }
    public List<string> LocalHistory { get; set; } = new();
    /// <summary>Remote folder history per remote PC key.</summary>
    public Dictionary<string, List<string>> RemoteHistoryByPc { get; set; } = new();
    public Dictionary<string, string> PcNameByKey { get; set; } = new();
}

/// <summary>A shortcut in a file pane's side list.</summary>
public sealed class QuickLink
{
    public string Name { get; set; } = "";
    /// <summary>The folder; empty for "This PC", the drive list.</summary>
    public string Path { get; set; } = "";
    /// <summary>A Segoe MDL2 Assets character.</summary>
    public string Glyph { get; set; } = "";
    /// <summary>The glyph's colour as "#RRGGBB"; a binding converts it to a brush.</summary>
    public string Brush { get; set; } = "";
}

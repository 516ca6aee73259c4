using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorveLor;

/// <summary>
/// Files offered for a paste or a drop, served from their stage folder when the other side
/// pulls them. Each batch is one transfer into one folder.
/// </summary>
public sealed class VirtualOffer
{
    public const int NotSent = 0;
    public const int Uploading = 1;
    public const int Sent = 2;

    public VirtualOffer(string key, string stage, List<(string folder, List<string> paths, long total)> batches, int count, long total)
    {
        Key = key;
        Stage = stage;
        Batches = batches;
        Count = count;
        Total = total;
    }

    /// <summary>What was copied (the joined paths), so the same copy is offered once.</summary>
    public string Key { get; }
    public string Stage { get; }
    public List<(string folder, List<string> paths, long total)> Batches { get; }
    public int Count { get; }
    public long Total { get; }
    /// <summary>NotSent, Uploading or Sent.</summary>
    public int State { get; set; } = NotSent;
}

/// <summary>Files being dragged from here onto the remote screen.</summary>
public sealed class LiveDrag
{
    /// <summary>Names the drag in drag_begin / drag_end and in the host's reply.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>The host's stage folder, once it has given one.</summary>
    public string? Stage { get; set; }
    public int Count { get; set; }
    public long Total { get; set; }
    /// <summary>True once the host's drag is under way; false when starting it failed.</summary>
    public Task<bool> Begun { get; set; } = Task.FromResult(false);
    /// <summary>The host's answer when its drag ends; null until drag_begin was sent.</summary>
    public Task<(string Result, string Error, int Effect)>? Result { get; set; }
}

/// <summary>A drag of the remote's files out of the window.</summary>
public sealed class DragOutState
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>The local button went up before the host's file list came.</summary>
    public bool LocalReleased { get; set; }
}

using System;
using System.IO;

namespace LorveLor;

/// <summary>Where recordings go: Videos\EvsarixIt.</summary>
internal static class RecordingFolder
{
    /// <summary>The folder, created if it isn't there.</summary>
    public static string Get()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "EvsarixIt");
        Directory.CreateDirectory(folder);
        return folder;
    }
}

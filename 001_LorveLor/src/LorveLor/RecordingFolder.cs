using System;
using System.IO;

namespace LorveLor;

/// <summary>Where recordings go: Videos\EvsarixIt.</summary>
internal static class RecordingFolder
{
    /// <summary>The folder, created if it isn't there.</summary>
    public static string Get()
    {
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // A profile without a Videos folder (some redirected or service profiles) records into
        // the user's profile instead.
        if (string.IsNullOrEmpty(videos))
            videos = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folder = Path.Combine(videos, "EvsarixIt");
        Directory.CreateDirectory(folder);
        return folder;
    }
}

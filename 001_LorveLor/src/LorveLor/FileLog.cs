using System.IO;

namespace LorveLor;

/// <summary>
/// Log lines from classes that have no window to log through. They go to the same file as the
/// app's own log (App.Log), which is where error messages point the user.
/// </summary>
internal static class FileLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "EvsarixServer", "juppreceiver.log");

    private static readonly object Gate = new();

    public static void Info(string message)
    {
        try
        {
            // Callers log from catch blocks and background threads, so logging must never throw.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
            }
        }
        catch { }
    }
}

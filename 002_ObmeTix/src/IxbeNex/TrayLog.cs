namespace IxbeNex;

/// <summary>The app's log: one timestamped line a call, appended to a file in the data folder.</summary>
internal static class TrayLog
{
    // Crash handlers and background threads log too, so appends are serialised.
    private static readonly object Gate = new();

    public static void Info(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(ObmeTix.AppPaths.DataDir, "ObmeTix.log"), line);
        }
        catch { /* it is called from the crash handlers: a failed write must not throw again */ }
    }
}

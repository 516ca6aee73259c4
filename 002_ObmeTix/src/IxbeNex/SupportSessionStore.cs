using System.Text.Json;

namespace IxbeNex;

/// <summary>
/// The Connected support session kept on disk, so that Resume is still offered after the app
/// restarts.
/// </summary>
internal static class SupportSessionStore
{
    public sealed record Saved(string Code, string? User, string? Pc);

    private static string FilePath => Path.Combine(ObmeTix.AppPaths.DataDir, "support-session.json");

    public static Saved? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            return string.IsNullOrEmpty(s?.Code) ? null : s;
        }
        catch { return null; }   // a damaged file reads as nothing saved, never as a crash in SetPhase
    }

    public static void Save(Saved saved)
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(saved)); }
        catch (Exception ex) { TrayLog.Info("[support] couldn't save the session: " + ex.Message); }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); }
        catch { /* already gone */ }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorveLor;

/// <summary>
/// Keeps session tickets and ID-token grants across launches, so a reconnect skips the ticket
/// service and the token round-trip. The file is DPAPI-protected for the current Windows user, as
/// the tray app keeps its sign-in; entries are keyed by a hash, never by the refresh token itself.
/// </summary>
internal static class FirebaseTokenCache
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvsarixViewer", "token_cache.dat");

    // FirebaseSignaling refreshes 300 s before expiry; a cached grant with less left than this is
    // not worth handing out.
    private const int MinTokenSecondsLeft = 360;

    private static readonly object Gate = new();
    private static Store? _store;

    public static (string Ticket, DateTimeOffset Exp)? TryGetTicket(string uid, string room, string dev)
    {
        lock (Gate)
        {
            // FirebaseSignaling stops using a ticket 2 minutes before it expires.
            if (Load().Tickets.TryGetValue(Key(uid, room, dev), out var t) &&
                DateTimeOffset.FromUnixTimeSeconds(t.Exp) > DateTimeOffset.UtcNow.AddMinutes(2))
                return (t.Ticket, DateTimeOffset.FromUnixTimeSeconds(t.Exp));
            return null;
        }
    }

    public static void PutTicket(string uid, string room, string dev, string ticket, DateTimeOffset exp)
    {
        lock (Gate)
        {
            Load().Tickets[Key(uid, room, dev)] = new TicketEntry { Ticket = ticket, Exp = exp.ToUnixTimeSeconds() };
            Save();
        }
    }

    /// <summary>
    /// The token grant saved for this refresh token, with expires_in cut to the seconds it still
    /// has, so the caller's expiry is right; null when there is none or it is about to lapse.
    /// </summary>
    public static string? TryGetTokenJson(string refresh)
    {
        lock (Gate)
        {
            if (!Load().Tokens.TryGetValue(Key(refresh), out var t)) return null;
            try
            {
                var node = JsonNode.Parse(t.Json)!.AsObject();
                long left = long.Parse(node["expires_in"]!.GetValue<string>())
                            - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t.SavedAt);
                if (left < MinTokenSecondsLeft) return null;
                node["expires_in"] = left.ToString();
                return node.ToJsonString();
            }
            catch (Exception ex)
            {
                FileLog.Info("[TokenCache] unreadable token entry: " + ex.Message);
                return null;
            }
        }
    }

    public static void PutTokenJson(string refresh, string json)
    {
        lock (Gate)
        {
            Load().Tokens[Key(refresh)] = new TokenEntry { Json = json, SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            Save();
        }
    }

    private static string Key(params string[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", parts))));

    private static Store Load()
    {
        if (_store != null) return _store;
        try
        {
            if (File.Exists(StorePath))
                return _store = JsonSerializer.Deserialize<Store>(ProtectedData.Unprotect(
                    File.ReadAllBytes(StorePath), null, DataProtectionScope.CurrentUser)) ?? new();
        }
        // Another user's or machine's file can't be decrypted: start empty and overwrite it.
        catch (Exception ex) { FileLog.Info("[TokenCache] load failed: " + ex.Message); }
        return _store = new();
    }

    private static void Save()
    {
        var store = Load();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expired tickets and day-old grants are dropped, so the file doesn't grow without bound.
        foreach (var k in store.Tickets.Where(e => e.Value.Exp <= now).Select(e => e.Key).ToList()) store.Tickets.Remove(k);
        foreach (var k in store.Tokens.Where(e => now - e.Value.SavedAt > 86400).Select(e => e.Key).ToList()) store.Tokens.Remove(k);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllBytes(StorePath, ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(store), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { FileLog.Info("[TokenCache] save failed: " + ex.Message); }
    }

    private sealed class Store
    {
        public Dictionary<string, TicketEntry> Tickets { get; set; } = new();
        public Dictionary<string, TokenEntry> Tokens { get; set; } = new();
    }

    private sealed class TicketEntry
    {
        public string Ticket { get; set; } = "";
        public long Exp { get; set; }
    }

    private sealed class TokenEntry
    {
        public string Json { get; set; } = "";
        public long SavedAt { get; set; }
    }
}

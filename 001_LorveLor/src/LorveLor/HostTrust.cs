/*
 * Keeps a first-contact trust store that maps a host identifier to its public key and key-exchange
 * value, persisted as JSON under local application data. The first call to Load reads the file
 * once and caches it in _entries; every later read and write goes through that cache while holding
 * Gate. Check verifies an ECDSA signature over a message from WebRtcMessage or LanMessage, then
 * pins an unknown host or compares the key with the pinned one. Pin records a pairing explicitly,
 * and Forget removes an entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorveLor;

/// <summary>
/// TOFU trust store for host device keys. Signatures are checked against messages
/// that bind the key to a nonce and to the session (WebRTC fingerprints or LAN hello).
/// </summary>
internal static class HostTrust
{
    /// <summary>
    /// Unsigned has the same underlying value as BadSignature, so the two compare equal and Check
    /// only returns that value.
    /// </summary>
    public enum Outcome { Verified, PinnedNow, Changed, BadSignature, Unsigned = BadSignature }

    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvsarixViewer", "host_keys.json");

    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first Load; after that the file is not reread.
    /// </summary>
    private static Dictionary<string, Entry>? _entries;

    /// <summary>
    /// Core verify-then-trust policy. pcKey identifies the host.
    /// Unknown pcKey ⇒ pin silently (TOFU); known ⇒ require the same pub.
    /// </summary>
    public static Outcome Check(string pcKey, string pub, string kex, string sig, string message)
    {
        // Verification happens before the store is consulted, so a failed or missing signature
        // never pins or updates an entry.
        if (string.IsNullOrEmpty(pub) || !Verify(pub, sig, message))
            return Outcome.BadSignature;

        lock (Gate)
        {
            var all = Load();
            if (all.TryGetValue(pcKey, out var known))
            {
                // A different key leaves the stored entry unchanged.
                if (known.Pub != pub) return Outcome.Changed;
                // For a matching key, a non-empty key-exchange value that differs replaces the
                // stored one and is written out.
                if (!string.IsNullOrEmpty(kex) && known.Kex != kex) { known.Kex = kex; Save(all); }
                return Outcome.Verified;
            }
            all[pcKey] = new Entry { Pub = pub, Kex = kex ?? "", How = "first-contact", AtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            Save(all);
            return Outcome.PinnedNow;
        }
    }

    public static void Pin(string pcKey, string pub, string kex, bool replace)
    {
        if (string.IsNullOrEmpty(pub)) return;
        lock (Gate)
        {
            var all = Load();
            // With replace false, an existing pin is kept as it is.
            if (!replace && all.ContainsKey(pcKey)) return;
            all[pcKey] = new Entry { Pub = pub, Kex = kex ?? "", How = "pair", AtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            Save(all);
        }
    }

    public static void Forget(string pcKey)
    {
        lock (Gate) { var all = Load(); if (all.Remove(pcKey)) Save(all); }
    }

    /// <summary>Binds key+nonce to this exact WebRTC session's cert fingerprints.</summary>
    public static string WebRtcMessage(string nonce, string hostSdp, string viewerSdp, string kex)
        => "jhk1|" + nonce + "|" + DeviceKey.Fingerprint(hostSdp) + "|" + DeviceKey.Fingerprint(viewerSdp) + "|" + kex;

    /// <summary>Binds key+nonce to the LAN hello exchange.</summary>
    public static string LanMessage(string nonce, string kex) => "jhk1|" + nonce + "|lan|" + kex;

    /// <summary>
    /// 18 random bytes encode to 24 Base64 characters, with no padding.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));

    /// <summary>
    /// Expects a Base64 SubjectPublicKeyInfo key and a Base64 DER signature over the UTF-8 message
    /// with SHA-256; any decode, import or verification exception yields false.
    /// </summary>
    private static bool Verify(string pubB64, string sigB64, string message)
    {
        if (string.IsNullOrEmpty(sigB64)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pubB64), out _);
            return ec.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(sigB64),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing or unreadable file, or JSON null, gives an empty dictionary that is cached for all
    /// later calls.
    /// </summary>
    private static Dictionary<string, Entry> Load()
    {
        if (_entries != null) return _entries;
        try
        {
            if (File.Exists(StorePath))
            {
                return _entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StorePath)) ?? new();
            }
        }
        catch (Exception ex) { FileLog.Info("[HostTrust] load failed: " + ex.Message); }
        return _entries = new();
    }

    /// <summary>
    /// Failures are only logged; the change stays in the cached dictionary for the rest of the
    /// process.
    /// </summary>
    private static void Save(Dictionary<string, Entry> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex) { FileLog.Info("[HostTrust] save failed: " + ex.Message); }
    }

    private sealed class Entry
    {
        public string Pub { get; set; } = "";
        public string Kex { get; set; } = "";
        public string How { get; set; } = "";
        public long AtMs { get; set; }
    }
}

using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace LorveLor;

/// <summary>
/// Long-term device identity: an ECDSA P-256 key in Microsoft's Platform
/// Crypto Provider (TPM 2.0, non-exportable) when present, else Windows'
/// software key store. Only the public half leaves the device; proofs sign
/// the messages built below.
/// </summary>
internal static class DeviceKey
{
    /// <summary>
    /// This name identifies the persisted key. Changing it creates a new device identity on the
    /// next run.
    /// </summary>
    private const string KeyName = "ValriDex.DeviceKey.v1";
    private static readonly object Gate = new object();
    private static ECDsaCng? _key;

    private static ECDsaCng? Key()
    {
        lock (Gate)
        {
            if (_key != null) return _key;
            // The TPM-backed provider is tried first and software storage second. The first
            // provider that opens or creates the key is cached for the life of the process.
            foreach (var provider in new[] { new CngProvider("Microsoft Platform Crypto Provider"), CngProvider.MicrosoftSoftwareKeyStorageProvider })
            {
                try
                {
                    var existing = CngKey.Exists(KeyName, provider);
                    var key = existing
                        ? CngKey.Open(KeyName, provider)
                        : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName,
                            new CngKeyCreationParameters
                            {
                                Provider = provider,
                                ExportPolicy = CngExportPolicies.None,
                                KeyCreationOptions = CngKeyCreationOptions.None,
                            });
                    _key = new ECDsaCng(key);
                    FileLog.Info("[DeviceKey] using " + provider.Provider);
                    return _key;
                }
                catch (Exception ex)
                {
                    FileLog.Info("[DeviceKey] " + provider.Provider + " unavailable: " + ex.Message);
                }
            }
            // Null is not cached, so each later call tries both providers again.
            return null;
        }
    }

    public static string? PublicKeyBase64()
    {
        try
        {
            var key = Key();
            return key == null ? null : Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }
        catch (Exception ex)
        {
            FileLog.Info("[DeviceKey] public key export failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Sign the message and return public key + signature together,
    /// or null when either is unavailable.</summary>
    public static (string Public, string Signature)? Proof(string message)
    {
        try
        {
            var key = Key();
            // Fetched separately, although it goes through the same cached key.
            var pub = PublicKeyBase64();
            if (key == null || pub == null) return null;
            byte[] sig;
            // Signing is serialized under the same lock used for lazy key creation.
            lock (Gate)
            {
                sig = key.SignData(Encoding.UTF8.GetBytes(message),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            return (pub, Convert.ToBase64String(sig));
        }
        catch (Exception ex)
        {
            FileLog.Info("[DeviceKey] signing failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>"sha-256 AA:BB:..." from an SDP's fingerprint line, or "" when
    /// the SDP has none.</summary>
    public static string Fingerprint(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return "";
        var m = FpLine.Match(sdp);
        // The hash name is lowercased and the hex uppercased, so both ends build the same string
        // from differently cased SDPs. For example "SHA-256 ab:cd" becomes "sha-256 AB:CD". Only
        // the first fingerprint line is used.
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() + " " + m.Groups[2].Value.ToUpperInvariant() : "";
    }

    private static readonly Regex FpLine = new Regex(@"a=fingerprint:(\S+)\s+([0-9A-Fa-f:]+)", RegexOptions.Compiled);

    /// <summary>
    /// The nonce and both DTLS fingerprints are signed, which ties the proof to this one session. A
    /// missing fingerprint becomes an empty field, giving "jdk1|n||".
    /// </summary>
    public static string WebRtcMessage(string nonce, string hostSdp, string viewerSdp) =>
        $"jdk1|{nonce}|{Fingerprint(hostSdp)}|{Fingerprint(viewerSdp)}";

    /// <summary>Proof message for the LAN channel.</summary>
    public static string LanMessage(string nonce) =>
        "jdk1|" + nonce + "|lan";
}

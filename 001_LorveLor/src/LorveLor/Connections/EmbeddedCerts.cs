// The window calls it both as Connections.EmbeddedCerts and as plain EmbeddedCerts.
global using EmbeddedCerts = LorveLor.Connections.EmbeddedCerts;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace LorveLor.Connections;

/// <summary>
/// The viewer's client certificate for mutual TLS with a host on the LAN (websocket, LAN probe
/// and LAN REST). It ships inside the assembly as lan-client.pfx, without a password.
/// </summary>
internal static class EmbeddedCerts
{
    private const string ResourceName = "LorveLor.Connections.lan-client.pfx";

    // Loaded once: each load would otherwise put another copy of the private key in the user's
    // key store.
    private static readonly Lazy<X509Certificate2?> Client = new(Load);

    /// <summary>The certificate with its private key, or null when it can't be loaded.</summary>
    public static X509Certificate2? TryLoadClientCertificate() => Client.Value;

    private static X509Certificate2? Load()
    {
        try
        {
            using var stream = typeof(EmbeddedCerts).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                FileLog.Info("[Certs] " + ResourceName + " is not in the assembly");
                return null;
            }
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // Schannel can't use an ephemeral key for client authentication, so the key goes to
            // the user's key set rather than staying in memory.
            return X509CertificateLoader.LoadPkcs12(ms.ToArray(), null, X509KeyStorageFlags.UserKeySet);
        }
        catch (Exception ex)
        {
            FileLog.Info("[Certs] Client certificate load failed: " + ex.Message);
            return null;
        }
    }
}

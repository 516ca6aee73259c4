using System.Security.Cryptography;
using System.Text;

namespace LorveLor.Tests;

// The "auth" channel's proofs: HostTrust checks the host's signature and pins its key;
// DeviceKey builds the messages a proof signs (its CNG/TPM key is Windows-only).
public class TrustTests
{
    private const string Offer = "v=0\r\na=fingerprint:SHA-256 ab:cd:ef\r\n";
    private const string Answer = "v=0\r\na=fingerprint:sha-256 01:02:03\r\n";

    private static (string Pub, Func<string, string> Sign) NewHostKey()
    {
        // A P-256 key. Its public half is base64 SubjectPublicKeyInfo, and signatures are DER
        // sequences over the UTF-8 message hashed with SHA-256.
        var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(k.ExportSubjectPublicKeyInfo()),
                m => Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(m), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    /// <summary>
    /// A new PC id per test, so pins left by other tests in the shared data folder never match.
    /// </summary>
    private static string Pc() => "room:" + Guid.NewGuid().ToString("N");

    [Fact]
    public void First_proof_pins_the_key_and_later_ones_verify()
    {
        var pc = Pc();
        var (pub, sign) = NewHostKey();
        var msg = HostTrust.WebRtcMessage(HostTrust.NewNonce(), Offer, Answer, "kex1");

        // The first valid proof for an unknown PC pins its key.
        Assert.Equal(HostTrust.Outcome.PinnedNow, HostTrust.Check(pc, pub, "kex1", sign(msg), msg));
        var lan = HostTrust.LanMessage(HostTrust.NewNonce(), "kex2");
        // A LAN-style message verifies against the same pinned key.
        Assert.Equal(HostTrust.Outcome.Verified, HostTrust.Check(pc, pub, "kex2", sign(lan), lan));
    }

    [Fact]
    public void Another_key_for_a_pinned_pc_is_changed_until_forgotten_or_re_paired()
    {
        var pc = Pc();
        var (pub1, sign1) = NewHostKey();
        var (pub2, sign2) = NewHostKey();
        var msg = HostTrust.LanMessage("n1", "");
        HostTrust.Check(pc, pub1, "", sign1(msg), msg);

        Assert.Equal(HostTrust.Outcome.Changed, HostTrust.Check(pc, pub2, "", sign2(msg), msg));
        // Without replace, the existing pin stays.
        HostTrust.Pin(pc, pub2, "", replace: false);
        Assert.Equal(HostTrust.Outcome.Changed, HostTrust.Check(pc, pub2, "", sign2(msg), msg));
        HostTrust.Pin(pc, pub2, "", replace: true);
        Assert.Equal(HostTrust.Outcome.Verified, HostTrust.Check(pc, pub2, "", sign2(msg), msg));
        HostTrust.Forget(pc);
        // Once the PC is forgotten, any key, even the first one, pins afresh.
        Assert.Equal(HostTrust.Outcome.PinnedNow, HostTrust.Check(pc, pub1, "", sign1(msg), msg));
    }

    [Fact]
    public void A_bad_or_missing_signature_is_unsigned_and_pins_nothing()
    {
        var pc = Pc();
        var (pub, sign) = NewHostKey();
        var msg = HostTrust.WebRtcMessage("n1", Offer, Answer, "");
        // Signed for another session's fingerprints.
        var other = HostTrust.WebRtcMessage("n1", Offer, "a=fingerprint:sha-256 FF", "");

        // The signature is over another message.
        Assert.Equal(HostTrust.Outcome.Unsigned, HostTrust.Check(pc, pub, "", sign(other), msg));
        Assert.Equal(HostTrust.Outcome.Unsigned, HostTrust.Check(pc, pub, "", "", msg));
        // An empty public key.
        Assert.Equal(HostTrust.Outcome.Unsigned, HostTrust.Check(pc, "", "", sign(msg), msg));
        // The failed checks pinned nothing, so the valid proof is still the first.
        Assert.Equal(HostTrust.Outcome.PinnedNow, HostTrust.Check(pc, pub, "", sign(msg), msg));
    }

    [Fact]
    public void Device_key_messages_bind_the_nonce_to_both_fingerprints()
    {
        // The offer's fingerprint comes first, then the answer's, each as lower-case algorithm and
        // upper-case hex.
        Assert.Equal("jdk1|n1|sha-256 AB:CD:EF|sha-256 01:02:03", DeviceKey.WebRtcMessage("n1", Offer, Answer));
        // A missing fingerprint or a null answer leaves that field empty.
        Assert.Equal("jdk1|n1||", DeviceKey.WebRtcMessage("n1", "v=0", null!));
        Assert.Equal("jdk1|n1|lan", DeviceKey.LanMessage("n1"));
    }
}

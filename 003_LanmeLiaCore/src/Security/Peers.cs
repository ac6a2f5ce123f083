/*
 * Gives each machine a persistent P-256 identity and covers two ways to share it: pairing with
 * another machine, and moving it to new hardware. NodeIdentity loads or creates the signing and
 * Diffie-Hellman keys, stores them through Secret protection, and derives the node id from the
 * signing public key. Pairing turns a short transcribed code plus the initiator's nonce into a
 * PBKDF2 key, then HMAC-proves possession over canonical strings of the peers' public keys.
 * RecoveryKit encrypts the private keys under a passphrase and, on import, checks them against the
 * header's node id before handing them to WriteStored, whose file LoadOrCreate reads next.
 */
using System.Security.Cryptography;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

/// <summary>This machine's long-lived identity: P-256 signing + Diffie-Hellman keypairs, persisted in protected form.</summary>
public sealed class NodeIdentity : IDisposable
{
    public ECDsa SignKey { get; }
    public ECDiffieHellman DhKey { get; }
    public string NodeId { get; }
    public string SignPub { get; }
    public string DhPub { get; }

    private NodeIdentity(ECDsa sign, ECDiffieHellman dh)
    {
        SignKey = sign; DhKey = dh;
        // These base64 SubjectPublicKeyInfo strings are what peers exchange and what IdFromSignPub
        // hashes, so the id always follows from the signing key.
        SignPub = Convert.ToBase64String(sign.ExportSubjectPublicKeyInfo());
        DhPub = Convert.ToBase64String(dh.ExportSubjectPublicKeyInfo());
        NodeId = IdFromSignPub(SignPub);
    }

    /// <summary>
    /// Keeps the first 16 characters of the Sha256Hex digest of the decoded key bytes.
    /// RecoveryKit.Parse accepts only node ids of exactly this length. Malformed base64 throws
    /// FormatException.
    /// </summary>
    public static string IdFromSignPub(string signPubB64)
        => Util.Sha256Hex(Convert.FromBase64String(signPubB64))[..16];

    /// <summary>
    /// An existing file always wins and nothing here catches exceptions, so a file that cannot be
    /// loaded or imported throws to the caller instead of being replaced by a new identity.
    /// </summary>
    public static NodeIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            var s = JsonStore.Load<Stored>(path);
            // The curve comes from the imported PKCS#8 data, so the default Create() is fine here.
            var sk = ECDsa.Create(); sk.ImportPkcs8PrivateKey(Secret.UnprotectBytes(Convert.FromBase64String(s.SignKey)), out _);
            var dk = ECDiffieHellman.Create(); dk.ImportPkcs8PrivateKey(Secret.UnprotectBytes(Convert.FromBase64String(s.DhKey)), out _);
            return new NodeIdentity(sk, dk);
        }
        // The new keys are written to disk before the identity is returned, so the next call loads
        // these same keys.
        var signKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var dhKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        JsonStore.Save(path, new Stored
        {
            SignKey = Convert.ToBase64String(Secret.ProtectBytes(signKey.ExportPkcs8PrivateKey())),
            DhKey = Convert.ToBase64String(Secret.ProtectBytes(dhKey.ExportPkcs8PrivateKey())),
            CreatedAt = DateTime.Now,
        });
        AppLog.Info(L.T("Generated a new key pair for this machine", "Đã tạo cặp khoá riêng cho máy này"), "security");
        return new NodeIdentity(signKey, dhKey);
    }

    /// <summary>Stage a restored identity (backup imported onto a fresh machine). Replaces any existing key.</summary>
    public static void WriteStored(string path, byte[] signPkcs8, byte[] dhPkcs8)
        => JsonStore.Save(path, new Stored { SignKey = Convert.ToBase64String(Secret.ProtectBytes(signPkcs8)), DhKey = Convert.ToBase64String(Secret.ProtectBytes(dhPkcs8)), CreatedAt = DateTime.Now });

    /// <summary>
    /// Carries only public material, so the result is safe to send to a peer.
    /// </summary>
    public PeerInfo ToPeer(string name) =>
        new() { NodeId = NodeId, Name = name, SignPub = SignPub, DhPub = DhPub };

    public byte[] Sign(byte[] data) => SignKey.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// Any failure, such as bad base64, a non-EC key or a wrong signature, yields false rather than
    /// an exception.
    /// </summary>
    public static bool Verify(string signPubB64, byte[] data, byte[] signature)
    {
        try
        {
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(signPubB64), out _);
            return pub.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    public void Dispose() { SignKey.Dispose(); DhKey.Dispose(); }

    /// <summary>
    /// Both strings hold base64 of the Secret-protected PKCS#8 private keys.
    /// </summary>
    private class Stored
    {
        public string SignKey { get; set; } = "";
        public string DhKey { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }
}

/// <summary>
/// One-shot pairing using a short human-transcribed code (SAS). The code drives PBKDF2 (600k) to a key that HMAC-proves
/// both parties hold the same secret; the proof exchange also carries each side's long-lived identity keys. The code is
/// never used to authenticate anything afterwards — only the long-lived keys are.
/// </summary>
public static class Pairing
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // 31 symbols, no ambiguous I/L/O/0/1
    public const int KdfIterations = 600_000;
    public const int MaxWrongAttempts = 5;

    /// <summary>
    /// Each of the 8 symbols is drawn uniformly from 31, giving 31^8 = 852,891,037,441 possible
    /// codes.
    /// </summary>
    public static string NewCode()
    {
        var sb = new System.Text.StringBuilder(8);
        for (int i = 0; i < 8; i++) sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// "ABCD2345" becomes "ABCD-2345"; codes of any other length come back unchanged.
    /// </summary>
    public static string Format(string code) => code.Length == 8 ? code[..4] + "-" + code[4..] : code;

    /// <summary>
    /// Uppercases the input and drops anything that is not a letter or digit, so "abcd-2345 "
    /// normalises to "ABCD2345". Null becomes "".
    /// </summary>
    public static string Normalize(string input)
        => new((input ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// 16 random bytes encode to 24 base64 characters, inside NonceOk's 16–64 range.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    private static string Canon(PeerInfo p) => $"{p.NodeId}|{p.SignPub}|{p.DhPub}";

    /// <summary>
    /// Checks length only; a null nonce fails the pattern.
    /// </summary>
    public static bool NonceOk(string nonce) => nonce is { Length: >= 16 and <= 64 };

    /// <summary>
    /// Salting with the initiator nonce gives every pairing session its own key even if a code
    /// repeats. Normalising first means the dashed and plain forms derive the same 32 bytes.
    /// </summary>
    public static byte[] DeriveKey(string code, string initiatorNonce)
        => Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(Normalize(code)),
            System.Text.Encoding.UTF8.GetBytes("LanmeLia pairing v2|" + initiatorNonce),
            KdfIterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The "req" and "res" prefixes keep a request proof from ever matching a response proof
    /// computed with the same key.
    /// </summary>
    public static string RequestProof(byte[] key, string role, PeerInfo initiator, string nonce)
        => Hmac(key, $"req|{role}|{Canon(initiator)}|{nonce}");

    public static string ResponseProof(byte[] key, PeerInfo responder, string responderNonce, PeerInfo initiator, string initiatorNonce)
        => Hmac(key, $"res|{Canon(responder)}|{responderNonce}|{Canon(initiator)}|{initiatorNonce}");

    /// <summary>
    /// Compares in constant time. Invalid base64, or digests of different lengths, give false.
    /// </summary>
    public static bool ProofEquals(string a, string b)
    {
        try { return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(a), Convert.FromBase64String(b)); }
        catch { return false; }
    }

    /// <summary>Short confirmation code the two people can compare. Both sides compute it from the pair's identities
    /// and the agreed key, independent of which side is which.</summary>
    public static string ConfirmCode(byte[] key, PeerInfo a, PeerInfo b)
    {
        var ca = Canon(a); var cb = Canon(b);
        // Sorting the two canonical strings ordinally makes both sides build the same input
        // whichever peer is a and which is b.
        var s = string.CompareOrdinal(ca, cb) < 0 ? ca + "|" + cb : cb + "|" + ca;
        // Takes the first 4 digest bytes big-endian, modulo one million. For example, v = 42
        // formats as "000042", which is returned as "000 042".
        var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(
            HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes("sas|" + s))) % 1_000_000u;
        var t = v.ToString("000000");
        return t[..3] + " " + t[3..];
    }

    private static string Hmac(byte[] key, string message) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes(message)));

    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
}

/// <summary>
/// Recovery kit: ONE password-encrypted file holding this machine's keypairs, with the center name and a store note in
/// its header. A brand new machine imports the kit and takes over the same identity. The passphrase derives the key via
/// 600 000-iteration PBKDF2 — deliberately slow against offline guessing; AES-GCM protects the keys.
/// </summary>
public static class RecoveryKit
{
    private const int Iterations = 600_000;
    public const string Extension = ".sbkit";

    /// <summary>
    /// CenterName, Store and CreatedAt are plain header text. Salt, Nonce, Tag and Data are base64
    /// inputs to decryption, and Iterations records the PBKDF2 count used.
    /// </summary>
    public class KitFile
    {
        public string Format { get; set; } = "LanmeLia recovery kit";
        public int V { get; set; } = 1;
        public string NodeId { get; set; } = "";
        public string CenterName { get; set; } = "";
        public string Store { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Data { get; set; } = "";
        public int Iterations { get; set; }
    }

    /// <summary>AAD binds the header: editing node-id/iterations in the file breaks authentication.</summary>
    private static byte[] Aad(KitFile k) => System.Text.Encoding.UTF8.GetBytes($"SBKIT1|{k.NodeId}|{k.Iterations}");

    /// <summary>
    /// Fresh 32-byte salt and 12-byte nonce per call, so exporting the same identity twice with one
    /// passphrase yields different files. The 32-byte key selects AES-256.
    /// </summary>
    public static string Export(NodeIdentity me, string centerName, string storeNote, string passphrase)
    {
        var k = new KitFile { NodeId = me.NodeId, CenterName = centerName, CreatedAt = DateTime.UtcNow, Store = storeNote, Iterations = Iterations };
        var salt = RandomNumberGenerator.GetBytes(32); var nonce = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256, 32);
        var plain = System.Text.Encoding.UTF8.GetBytes(JsonStore.Serialize(new Keys
        {
            Sign = Convert.ToBase64String(me.SignKey.ExportPkcs8PrivateKey()),
            Dh = Convert.ToBase64String(me.DhKey.ExportPkcs8PrivateKey()),
        }));
        var cipher = new byte[plain.Length]; var tag = new byte[16];
        // Aad(k) reads only NodeId and Iterations, which are already set, so computing it before
        // Salt and the other fields are filled is correct.
        using (var aes = new System.Security.Cryptography.AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag, Aad(k));
        // Wipes the buffer holding the unencrypted key JSON once it is no longer needed.
        CryptographicOperations.ZeroMemory(plain);
        k.Salt = Convert.ToBase64String(salt); k.Nonce = Convert.ToBase64String(nonce);
        k.Tag = Convert.ToBase64String(tag); k.Data = Convert.ToBase64String(cipher);
        return JsonStore.Serialize(k);
    }

    /// <summary>
    /// Returns null for unreadable JSON, any version other than 1, or a node id that is not 16
    /// characters long.
    /// </summary>
    public static KitFile? Parse(string text)
    {
        try { var k = JsonStore.Deserialize<KitFile>(text); return k != null && k.V == 1 && k.NodeId?.Length == 16 ? k : null; }
        catch { return null; }
    }

    /// <summary>Decrypt the kit and stage the identity under the node id written in it.</summary>
    public static (bool ok, string detail) Import(string text, string passphrase, string identityPath)
    {
        var k = Parse(text);
        if (k == null) return (false, L.T("This is not a LanmeLia recovery kit file.", "Đây không phải file bộ khôi phục khoá của LanmeLia."));
        // Only cryptographic and format errors map to the wrong-password message; other
        // exceptions, such as I/O errors while writing the identity file, propagate.
        try
        {
            // The count is clamped to 100,000–5,000,000, so a stored 0 runs 100,000 rounds.
            // Because Iterations is part of the AAD, any edited value then fails authentication
            // anyway.
            var key = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(passphrase), Convert.FromBase64String(k.Salt),
                Math.Clamp(k.Iterations, 100_000, 5_000_000), HashAlgorithmName.SHA256, 32);
            var cipher = Convert.FromBase64String(k.Data); var plain = new byte[cipher.Length];
            // A wrong passphrase or an altered ciphertext, tag, nonce or AAD makes Decrypt throw a
            // CryptographicException, which the filter below catches.
            using (var aes = new System.Security.Cryptography.AesGcm(key, 16)) aes.Decrypt(Convert.FromBase64String(k.Nonce), cipher, Convert.FromBase64String(k.Tag), plain, Aad(k));
            var sk = JsonStore.Deserialize<Keys>(System.Text.Encoding.UTF8.GetString(plain))
                ?? throw new System.Security.Cryptography.CryptographicException();
            // Recomputes the node id from the decrypted signing key, so keys that do not belong to
            // the id in the header are refused before anything is written.
            using var check = ECDsa.Create(); check.ImportPkcs8PrivateKey(Convert.FromBase64String(sk.Sign), out _);
            if (NodeIdentity.IdFromSignPub(Convert.ToBase64String(check.ExportSubjectPublicKeyInfo())) != k.NodeId)
                return (false, L.T("The kit does not match the machine ID written in it.", "Bộ khôi phục không khớp với mã máy ghi trong đó."));
            // The existing identity file is overwritten only after every check has passed. On
            // success the detail string is the restored node id.
            NodeIdentity.WriteStored(identityPath, Convert.FromBase64String(sk.Sign), Convert.FromBase64String(sk.Dh));
            return (true, k.NodeId);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
        { return (false, L.T("Wrong password, or the file was altered.", "Sai mật khẩu, hoặc file đã bị sửa.")); }
    }

    /// <summary>
    /// Base64 PKCS#8 keys without Secret protection; they exist only inside the AES-GCM ciphertext.
    /// </summary>
    private class Keys
    {
        public string Sign { get; set; } = "";
        public string Dh { get; set; } = "";
    }
}

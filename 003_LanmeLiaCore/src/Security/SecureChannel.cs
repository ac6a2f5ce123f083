using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Models;

namespace LanmeLia.Core.Security;

/// <summary>
/// Seals the body of every wire request and response, so the bytes carried on the network
/// path are ciphertext — inspectable traffic does not turn into file names, globs and
/// copy results. Both sides derive the same AES-256-GCM key from an ECDH exchange between
/// this node's key-agreement key and the peer's published one.
/// </summary>
public sealed class SecureChannel
{
    /// <summary>
    /// The peer's DhPub is part of the key, so a re-paired peer with a new key gets a new channel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SecureChannel> Cache = new();
    private readonly byte[] _key;
    private SecureChannel(byte[] key) => _key = key;

    /// <summary>The session channel with <paramref name="peer"/>, memoised until the peer re-pairs.</summary>
    public static SecureChannel For(NodeIdentity me, PeerInfo peer) => Cache.GetOrAdd(
        me.NodeId + "|" + peer.NodeId + "|" + peer.DhPub,
        key =>
        {
            using var other = ECDiffieHellman.Create();
            other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peer.DhPub), out _);
            // Sorted node ids in the key derivation keep both directions of a conversation in one channel.
            string a = string.CompareOrdinal(me.NodeId, peer.NodeId) < 0 ? me.NodeId : peer.NodeId;
            string b = string.CompareOrdinal(me.NodeId, peer.NodeId) < 0 ? peer.NodeId : me.NodeId;
            // Hashes prefix, shared secret and suffix with SHA-256, giving the 32-byte AES-256
            // key.
            return new SecureChannel(me.DhKey.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256,
                Encoding.ASCII.GetBytes("LanmeLia channel v2|"), Encoding.ASCII.GetBytes("|" + a + "|" + b)));
        });

    // AAD binds a body to its request or response line: the response is rejected if a MitM
    // serves a blob captured from a different route or status code.
    public static string RequestAad(string method, string pathAndQuery, long time, string nonce)
        => $"req|{method.ToUpperInvariant()}|{pathAndQuery}|{time}|{nonce}";
    public static string ResponseAad(string method, string pathAndQuery, long time, string nonce, int status)
        => $"res|{method.ToUpperInvariant()}|{pathAndQuery}|{time}|{nonce}|{status}";

    /// <summary>Encrypts <paramref name="plain"/> as <c>nonce || tag || ciphertext</c>.</summary>
    public byte[] Seal(byte[] plain, string aad)
    {
        // Layout: nonce at 0 to 11, tag at 12 to 27, ciphertext from 28. A 100-byte plaintext
        // becomes 128 bytes.
        byte[] blob = new byte[12 + plain.Length + 16];
        // A fresh random nonce on every seal, since GCM must not reuse a nonce under one key.
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var gcm = new AesGcm(_key, 16);
        gcm.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16), Encoding.UTF8.GetBytes(aad));
        return blob;
    }

    /// <summary>Decrypts and fails on a body that was not sealed for this peer and this request.</summary>
    public byte[] Open(byte[] blob, string aad)
    {
        // An empty plaintext seals to exactly 28 bytes, so anything shorter cannot be valid.
        if (blob.Length < 12 + 16) throw new CryptographicException("truncated");
        byte[] plain = new byte[blob.Length - 28];
        using var gcm = new AesGcm(_key, 16);
        // Throws CryptographicException on a wrong key, altered bytes or a different AAD, so no
        // plaintext is returned.
        gcm.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }
}

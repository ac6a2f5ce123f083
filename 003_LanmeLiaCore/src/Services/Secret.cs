using System.Security.Cryptography;
using System.Text;

namespace LanmeLia.Core.Services;

/// <summary>
/// Protects local secrets (MariaDB password, Telegram token). On Windows: DPAPI (scoped to the current
/// user). On Linux/macOS: AES-256-GCM with a key stored next to the data folder (chmod 600 under Unix).
/// Also hashes PINs with versioned PBKDF2 parameters.
/// </summary>
public static class Secret
{
    /// <summary>
    /// Used as DPAPI entropy and as AES-GCM associated data; changing it makes every stored blob
    /// unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LanmeLia.v1");
    private static byte[]? _machineKey;
    const int PinIterations = 600_000; // OWASP 2023 guidance for PBKDF2-HMAC-SHA256

    public static string Protect(string? plain)
    {
        // Empty in, empty out. Unprotect also returns "" on any failure, so empty cannot be told
        // apart from undecryptable.
        if (string.IsNullOrEmpty(plain)) return "";
        return Convert.ToBase64String(ProtectBytes(Encoding.UTF8.GetBytes(plain)));
    }

    public static string Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return "";
        try
        {
            var bytes = Convert.FromBase64String(protectedBase64);
            return Encoding.UTF8.GetString(UnprotectBytes(bytes));
        }
        catch { return ""; }
    }

    public static byte[] ProtectBytes(byte[] data)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        // AES-256-GCM with a per-machine key file (app data dir / machine.key)
        var key = MachineKey();
        // A fresh 12-byte nonce per call; GCM must never reuse one under the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, cipher, tag, Entropy);
        // Layout nonce(12) | tag(16) | ciphertext, e.g. a 10-byte secret gives a 38-byte blob.
        return nonce.Concat(tag).Concat(cipher).ToArray();
    }

    public static byte[] UnprotectBytes(byte[] blob)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
        var key = MachineKey();
        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(12, 16);
        // Ciphertext starts at 12 + 16 = 28; shorter blobs throw, which Unprotect turns into "".
        var cipher = blob.AsSpan(28);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(nonce, cipher, tag, plain, Entropy);
        return plain;
    }

    static byte[] MachineKey()
    {
        // Read once and cached for the process.
        if (_machineKey is not null) return _machineKey;
        var path = DataPaths.File("machine.key");
        if (!File.Exists(path))
        {
            // Created only if absent; losing this file makes earlier blobs unrecoverable.
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return _machineKey = File.ReadAllBytes(path);
    }

    /// <summary>New hashes use v2 parameters ("v2.{iterations}.{salt_b64}.{hash_b64}"); legacy 2-part hashes still verify.</summary>
    public static string HashPin(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var dk = Rfc2898DeriveBytes.Pbkdf2(pin, salt, PinIterations, HashAlgorithmName.SHA256, 32);
        return $"v2.{PinIterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(dk)}";
    }

    /// <summary>True when the stored hash uses an older (weaker) parameter set and should be rehashed on next login.</summary>
    public static bool PinNeedsRehash(string? stored) => !(stored ?? "").StartsWith($"v2.{PinIterations}.");

    public static bool VerifyPin(string pin, string? stored)
    {
        var parts = (stored ?? "").Split('.');
        try
        {
            // Legacy two-part hashes carry no count and assume 100,000 iterations.
            int iter = 100_000; string saltB64, hashB64;
            if (parts.Length == 4 && parts[0] == "v2") { iter = int.Parse(parts[1]); saltB64 = parts[2]; hashB64 = parts[3]; }
            else if (parts.Length == 2) { saltB64 = parts[0]; hashB64 = parts[1]; }
            else return false;
            // Bounds stop a stored count from forcing a huge derivation or an out-of-range value.
            if (iter is < 10_000 or > 10_000_000) return false;
            var salt = Convert.FromBase64String(saltB64);
            var expect = Convert.FromBase64String(hashB64);
            var dk = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iter, HashAlgorithmName.SHA256, 32);
            // Constant-time compare; a length mismatch returns false.
            return CryptographicOperations.FixedTimeEquals(dk, expect);
        }
        catch { return false; }
    }
}

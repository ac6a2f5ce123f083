using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// Client-side cryptography for LanmeLia Files. From the 32-byte master secret we derive an
/// encryption key and a separate mac key (HKDF). Every vault object is sealed with
/// AES-256-GCM under a per-blob random nonce, with an object-specific AAD.
/// When the compressed result is smaller, the payload is deflated first, so encrypted vault
/// payloads preserve compression savings. Chunk ids are HMAC-based and deterministic for dedup.
///
/// Wire layout: 3-byte magic "SB1" | 1-byte flags (1 = the payload is
/// deflate-compressed) | 12-byte nonce | 16-byte GCM tag | ciphertext.
/// </summary>
public sealed class RepoCrypto
{
    /// <summary>PBKDF2 iteration count.</summary>
    public const int DefaultIterations = 300000;
    static readonly byte[] Magic = { (byte)'S', (byte)'B', (byte)'1' };

    /// <summary>The 32-byte master secret.</summary>
    public byte[] Master { get; }
    readonly byte[] _enc, _mac;

    public RepoCrypto(byte[] master)
    {
        if (master.Length != 32)
        {
            throw new ArgumentException("master key must be 32 bytes");
        }
        // This stores the caller's array itself, not a copy.
        Master = master;
        // Both keys use HKDF with no salt, and they differ only by the info label. Changing either
        // label makes existing blobs unopenable and changes every chunk id.
        _enc = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, null,
            System.Text.Encoding.UTF8.GetBytes("lanmelia-files-enc"));
        _mac = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, null,
            System.Text.Encoding.UTF8.GetBytes("lanmelia-files-mac"));
    }

    /// <summary>PBKDF2-SHA256 over the password with the given salt and iteration count.</summary>
    public static byte[] DeriveMaster(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt,
            iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>Chunk id for dedup: HMAC-SHA256(mac key, plain) in lower-case hex.</summary>
    public string ChunkId(ReadOnlySpan<byte> plain)
    {
        Span<byte> h = stackalloc byte[32];
        HMACSHA256.HashData(_mac, plain, h);
        // Produces 64 lower-case hex characters. The same plaintext under the same master always
        // yields the same id.
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    /// <summary>
    /// Seal a vault object. Random nonce per call. The payload may be deflate-
    /// compressed before encryption when that is smaller, so the flags byte records
    /// whether Open must inflate after decrypting.
    /// Layout: magic(3) flags(1) nonce(12) tag(16) ct.
    /// </summary>
    public byte[] Seal(ReadOnlySpan<byte> plain, string aad, bool tryCompress = true)
    {
        byte flags = 0;
        byte[] body = plain.ToArray();
        // Payloads of 512 bytes or less are never compressed, so small blobs skip the deflate
        // cost.
        if (tryCompress && plain.Length > 512)
        {
            byte[] comp = Deflate(plain);
            // Compression is kept only if it saves at least 5% (integer division). For 1000 bytes
            // the deflated size must be under 1000 - 50 = 950.
            if (comp.Length < plain.Length - plain.Length / 20)
            {
                body = comp;
                flags = 1;
            }
        }
        // The 32-byte header is magic(3) + flags(1) + nonce(12) + tag(16). GCM ciphertext is the
        // same length as the body.
        byte[] blob = new byte[32 + body.Length];
        Magic.CopyTo(blob, 0);
        blob[3] = flags;
        Span<byte> nonce = blob.AsSpan(4, 12);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(_enc, 16);
        // The AAD binds the blob to its context, so Open must be passed the identical string or
        // decryption fails.
        gcm.Encrypt(nonce, body, blob.AsSpan(32), blob.AsSpan(16, 16), System.Text.Encoding.UTF8.GetBytes(aad));
        return blob;
    }

    /// <summary>Open a sealed vault object, inflating when the flags byte marks it compressed.</summary>
    public byte[] Open(byte[] blob, string aad)
    {
        // Anything shorter than the header or without the magic is rejected before decryption. A
        // wrong key, wrong AAD or altered byte makes Decrypt throw.
        if (blob.Length < 32 || blob[0] != Magic[0] || blob[1] != Magic[1] || blob[2] != Magic[2])
        {
            throw new CryptographicException("not a LanmeLia blob");
        }
        byte flags = blob[3];
        byte[] body = new byte[blob.Length - 32];
        using var gcm = new AesGcm(_enc, 16);
        gcm.Decrypt(blob.AsSpan(4, 12), blob.AsSpan(32), blob.AsSpan(16, 16), body,
            System.Text.Encoding.UTF8.GetBytes(aad));
        // Only flags == 1 means inflate. Any other value returns the decrypted bytes unchanged.
        return flags == 1 ? Inflate(body) : body;
    }

    static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var ms = new MemoryStream(data.Length / 2 + 64);
        // The DeflateStream must be disposed before ToArray so its final block is flushed.
        // leaveOpen keeps the MemoryStream usable.
        using (var ds = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        {
            ds.Write(data);
        }
        return ms.ToArray();
    }

    static byte[] Inflate(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var ds = new DeflateStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream(data.Length * 2);
        ds.CopyTo(outMs);
        return outMs.ToArray();
    }
}

/// <summary>HTTP client for the backup hub: agent auth and Files account queries.</summary>
public static class CloudAccount
{
    public const string DefaultUrl = "https://service.example";

    /// <summary>
    /// A null or blank URL falls back to DefaultUrl. Trailing slashes are trimmed so appended paths
    /// get exactly one slash.
    /// </summary>
    static string Base(string url) => string.IsNullOrWhiteSpace(url) ? DefaultUrl : url.TrimEnd('/');

    public class LoginResult
    {
        public bool Ok { get; set; }
        public string Token { get; set; } = "";
        public string Email { get; set; } = "";
        public string Message { get; set; } = "";
        public FilesAccountInfo Info { get; set; }
    }

    /// <summary>JSON POST /v1/device/login (agent contract).</summary>
    public static async Task<LoginResult> LoginAsync(string baseUrl, string email, string password,
        string machine, string name, CancellationToken ct)
    {
        try
        {
            using var res = await ObjectStores.Client.PostAsJsonAsync(Base(baseUrl) + "/v1/device/login",
                new { email, password, machine, name, appType = "agent", version = "1.4.0", locale = L.Lang },
                JsonStore.Options, ct);
            // The body is parsed whatever the status code. An empty or null body yields a failed
            // result carrying the HTTP status.
            var r = JsonStore.Deserialize<LoginResult>(await res.Content.ReadAsStringAsync(ct))
                    ?? new LoginResult { Message = $"HTTP {(int)res.StatusCode}" };
            return r;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is not caught here and still propagates to the caller.
            return new LoginResult { Message = L.F("Cannot reach {0}: {1}", "Không kết nối được {0}: {1}", Base(baseUrl), e.Message) };
        }
    }

    /// <summary>Best-effort POST /v1/device/logout. Never raises.</summary>
    public static async Task LogoutAsync(string baseUrl, string token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Base(baseUrl) + "/v1/device/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response is disposed unread and its status is ignored.
            using var _ = await ObjectStores.Client.SendAsync(req, ct);
        }
        catch { }
    }

    /// <summary>
    /// GET /v1/files/info, or POST /v1/files/activate to also activate the account. Returns null on
    /// transport failure; 401 yields a clear message so the caller can force re-login.
    /// </summary>
    public static async Task<FilesAccountInfo> InfoAsync(string baseUrl, string token, bool activate,
        CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(activate ? HttpMethod.Post : HttpMethod.Get,
                Base(baseUrl) + (activate ? "/v1/files/activate" : "/v1/files/info"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("Accept-Language", L.Lang);
            using var res = await ObjectStores.Client.SendAsync(req, ct);
            // A body that deserializes to null returns null, except on a 401, which still yields a signed-out result.
            var info = JsonStore.Deserialize<FilesAccountInfo>(await res.Content.ReadAsStringAsync(ct));
            if (info == null)
            {
                if (res.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                {
                    return null;
                }
                info = new FilesAccountInfo();
            }
            // A 401 overrides whatever the body claimed, but keeps any server message.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                info.Ok = false;
                info.Entitled = false;
                if (string.IsNullOrEmpty(info.Message))
                {
                    info.Message = L.T("Signed out — sign in again.", "Đã đăng xuất — hãy đăng nhập lại.");
                }
            }
            return info;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }
}

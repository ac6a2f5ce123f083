using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

/// <summary>
/// Streaming envelope crypto for files of any size (no whole-file in memory).
///
/// Format:
///   magic "SBE1" (4)
///   headerLen i32 LE (length of the header blob)
///   header blob (JSON):
///     epk : base64 SubjectPublicKeyInfo of the ephemeral P-256 public key
///     salt: base64 (32 bytes)
///     chunkSize   : int (1 MB when encrypting)
///     plainLength : original plaintext length (for the last-chunk check)
///   body: sequence of chunks {
///     len   i32 LE (ciphertext length)
///     ct    len bytes
///     tag   16B
///   }
///   nonce 12B: first 4B zero, last 8B = BE uint64 chunk index
///   AAD   9B: BE uint64 chunk index || last flag (1 = last chunk)
///
/// Key: ECDH(self-ephemeral P-256, recipient nodeDH) → SHA-256 hash KDF (salt, info) → 32B AES-GCM key.
/// </summary>
public static class EnvelopeCrypto
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("SBE1");
    static readonly byte[] Info = Encoding.ASCII.GetBytes("LanmeLia v1 content key");
    const int Chunk = 1 << 20; // 1 MB

    class Header
    {
        public string Epk { get; set; } = "";
        public string Salt { get; set; } = "";
        public int ChunkSize { get; set; }
        public long PlainLength { get; set; }
    }

    public static async Task EncryptFileAsync(string src, string dst, string recipientDhPubB64, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The curve is taken from the imported SubjectPublicKeyInfo, not from Create's default.
        using var recipKey = ECDiffieHellman.Create();
        recipKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientDhPubB64), out _);

        var salt = RandomNumberGenerator.GetBytes(32);
        // The key is SHA-256(salt || shared secret || Info), 32 bytes. The decrypt side must pass
        // the same salt and Info in the same positions.
        var key = eph.DeriveKeyFromHash(recipKey.PublicKey, HashAlgorithmName.SHA256, salt, Info);

        long length = new FileInfo(src).Length;
        var hdr = new Header
        {
            Epk = Convert.ToBase64String(eph.ExportSubjectPublicKeyInfo()),
            Salt = Convert.ToBase64String(salt),
            ChunkSize = Chunk,
            PlainLength = length
        };
        byte[] hdrBytes = Encoding.UTF8.GetBytes(JsonStore.Serialize(hdr));

        using var src0 = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: Chunk, useAsync: true);
        using var dst0 = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: Chunk, useAsync: true);
        await dst0.WriteAsync(Magic, ct);
        await dst0.WriteAsync(Int32(hdrBytes.Length), ct);
        await dst0.WriteAsync(hdrBytes, ct);

        // 16-byte tags are required, matching the fixed tag field in each chunk.
        using var aes = new AesGcm(key, 16);
        var buf = new byte[Chunk];
        var outBuf = new byte[Chunk];
        var tag = new byte[16];
        long total = 0, idx = 0;
        while (true)
        {
            int n = await ReadFullAsync(src0, buf, ct);
            total += n;
            // The last chunk is decided by byte count against the length taken at the start, not
            // by end of file. 2.5 MB gives chunks 0–2 with only chunk 2 flagged last. Exactly 2 MB
            // gives two full chunks and no trailing empty one. An empty file gives a single
            // zero-length chunk flagged last.
            bool last = total >= length;
            // A short read means the source ended before the length taken at the start.
            if (!last && n < buf.Length) throw new IOException(L.T("The source file shrank while encrypting", "File nguồn bị thu nhỏ trong khi mã hoá"));
            var nonce = Nonce(idx);
            // GCM ciphertext is the same length as the plaintext, so outBuf needs no extra room.
            aes.Encrypt(nonce, buf.AsSpan(0, n), outBuf.AsSpan(0, n), tag, Aad(idx, last));
            await dst0.WriteAsync(Int32(n), ct);
            await dst0.WriteAsync(outBuf.AsMemory(0, n), ct);
            await dst0.WriteAsync(tag, ct);
            idx++;
            // An empty source reports 1 instead of dividing by zero.
            progress?.Report(length == 0 ? 1 : (double)total / length);
            if (last) break;
        }
        CryptographicOperations.ZeroMemory(key);
    }

    public static async Task DecryptFileAsync(string src, string dst, NodeIdentity me, CancellationToken ct = default)
    {
        using var in0 = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: Chunk, useAsync: true);
        var magic4 = new byte[4];
        // ReadFullAsync returns a short count instead of throwing, so a file under 4 bytes reports
        // a format error rather than truncation.
        if (await ReadFullAsync(in0, magic4, ct) != 4 || !Magic.SequenceEqual(magic4)) throw new InvalidDataException(L.T("The file is not in LanmeLia encrypted format", "File không phải định dạng LanmeLia đã mã hoá"));
        var hdrLen4 = new byte[4];
        await ReadExactAsync(in0, hdrLen4, ct);
        int hdrLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdrLen4);
        // This caps the header allocation at 64 KB before the length is trusted.
        if (hdrLen <= 0 || hdrLen > 65536) throw new InvalidDataException(L.T("Corrupted header", "Header hỏng"));
        var hdrBytes = new byte[hdrLen];
        await ReadExactAsync(in0, hdrBytes, ct);
        var hdr = JsonStore.Deserialize<Header>(Encoding.UTF8.GetString(hdrBytes));
        // The chunk size comes from the header and sizes both buffers, so this cap bounds the
        // allocation. A header value up to 64 MB decrypts.
        if (hdr == null || hdr.ChunkSize <= 0 || hdr.ChunkSize > 64 * 1024 * 1024 || hdr.PlainLength < 0)
            throw new InvalidDataException(L.T("Corrupted header", "Header hỏng"));

        using var eph = ECDiffieHellman.Create();
        eph.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hdr.Epk), out _);
        byte[] key = me.DhKey.DeriveKeyFromHash(eph.PublicKey, HashAlgorithmName.SHA256, Convert.FromBase64String(hdr.Salt), Info);

        using var out0 = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: Chunk, useAsync: true);
        using var aes = new AesGcm(key, 16);
        var cbuf = new byte[hdr.ChunkSize];
        var pbuf = new byte[hdr.ChunkSize];
        var tag = new byte[16];
        long total = 0, idx = 0;
        while (true)
        {
            // The header-length buffer is reused for each chunk's 4-byte length prefix.
            await ReadExactAsync(in0, hdrLen4, ct);
            int n = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdrLen4);
            if (n < 0 || n > hdr.ChunkSize) throw new InvalidDataException(L.T("Corrupted data block", "Khối dữ liệu hỏng"));
            await ReadExactAsync(in0, cbuf.AsMemory(0, n), ct);
            await ReadExactAsync(in0, tag, ct);
            total += n;
            // This recomputes the last flag from the header's PlainLength, so Decrypt fails the
            // tag check if chunks were dropped, reordered or the stream was cut. The loop stops at
            // the flagged chunk, so any bytes after it are never read.
            bool last = total >= hdr.PlainLength;
            // A tag mismatch throws here, and chunks that passed before it have already been
            // written to dst.
            aes.Decrypt(Nonce(idx), cbuf.AsSpan(0, n), tag, pbuf.AsSpan(0, n), Aad(idx, last));
            await out0.WriteAsync(pbuf.AsMemory(0, n), ct);
            idx++;
            if (last) break;
        }
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>
    /// Quickly checks whether a file is an encrypted SBE1 envelope addressed to the given node:
    /// verifies only the 4-byte magic, the header (ECDH epk → key), then decrypts ONLY the first
    /// chunk (tag + AAD) and discards it. Used while scanning: old backups are not envelopes or
    /// were wrapped for another node → we avoid rewriting them.
    /// </summary>
    public static async Task<bool> IsEnvelopeForAsync(string src, NodeIdentity me, CancellationToken ct)
    {
        // Any failure, such as bad base64, a key derived for another node, a tag mismatch or
        // truncation, yields false. Only cancellation escapes.
        try
        {
            using var in0 = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 16, useAsync: true);
            var magic4 = new byte[4];
            if (await ReadFullAsync(in0, magic4, ct) != 4 || !Magic.SequenceEqual(magic4)) return false;
            var hdrLen4 = new byte[4];
            await ReadExactAsync(in0, hdrLen4, ct);
            int hdrLen = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdrLen4);
            if (hdrLen <= 0 || hdrLen > 65536) return false;
            var hdrBytes = new byte[hdrLen];
            await ReadExactAsync(in0, hdrBytes, ct);
            var hdr = JsonStore.Deserialize<Header>(Encoding.UTF8.GetString(hdrBytes));
            if (hdr == null || hdr.ChunkSize <= 0 || hdr.ChunkSize > 64 * 1024 * 1024 || hdr.PlainLength < 0) return false;

            using var eph = ECDiffieHellman.Create();
            eph.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hdr.Epk), out _);
            byte[] key = me.DhKey.DeriveKeyFromHash(eph.PublicKey, HashAlgorithmName.SHA256, Convert.FromBase64String(hdr.Salt), Info);

            await ReadExactAsync(in0, hdrLen4, ct); // first chunk length
            int n = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(hdrLen4);
            if (n < 0 || n > hdr.ChunkSize) return false;
            var cbuf = new byte[n];
            await ReadExactAsync(in0, cbuf, ct);
            var tag = new byte[16];
            await ReadExactAsync(in0, tag, ct);
            var pbuf = new byte[n];
            using var aes = new AesGcm(key, 16);
            // This mirrors the encrypt rule for chunk 0, so a file no larger than one chunk is
            // checked with the last flag set.
            bool last = n >= hdr.PlainLength;
            aes.Decrypt(Nonce(0), cbuf, tag, pbuf, Aad(0, last));
            CryptographicOperations.ZeroMemory(key);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    static byte[] Int32(int v) { var b = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }

    // 12B nonce: 4 zero bytes + BE chunk index (the key is unique per file, the index unique per chunk).
    static byte[] Nonce(long index)
    {
        var n = new byte[12];
        // The index sits big-endian in bytes 4–11 and bytes 0–3 stay zero from the new array, so
        // chunk 1 gets a nonce ending in 01.
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(n.AsSpan(4), index);
        return n;
    }
    static byte[] Aad(long index, bool final)
    {
        var a = new byte[9];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(a, index);
        a[8] = (byte)(final ? 1 : 0);
        return a;
    }

    static async Task<int> ReadFullAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(total), ct);
            if (r == 0) break;
            total += r;
        }
        return total;
    }
    static async Task ReadExactAsync(Stream s, Memory<byte> buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int r = await s.ReadAsync(buf[total..], ct);
            if (r == 0) throw new EndOfStreamException(L.T("The encrypted file is truncated", "File mã hoá bị cắt cụt"));
            total += r;
        }
    }
    static Task ReadExactAsync(Stream s, byte[] buf, CancellationToken ct) => ReadExactAsync(s, buf.AsMemory(), ct);
}

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// A file set repo. Objects it writes (chunk and shard names are content hashes):
///   sets/&lt;id&gt;/config                          header (name, salt, check value)
///   sets/&lt;id&gt;/chunks/&lt;h2&gt;/&lt;chunkId&gt;           encrypted chunk, content-addressed
///   sets/&lt;id&gt;/catalog/&lt;utc&gt;-&lt;rev&gt;.idx          encrypted, gzipped catalog index anchors (latest wins; old ones pruned)
///   sets/&lt;id&gt;/catshard/&lt;hash&gt;                 encrypted, gzipped catalog shards
///   setlist/&lt;id&gt;.json                          plaintext set name, for the restore picker (no paths inside)
/// </summary>
public sealed class FileRepo
{
    public const int DefaultChunkSize = 4 * 1024 * 1024;
    private const string CheckText = "lanmelia-files-ok";
    private const int KeepCatalogs = 5;

    private const int ShardTarget = 4096;
    private const int MaxShards = 4096;
    private List<string>? _shards;   // shard hashes this catalog references

    private readonly HashSet<string> _known = new(StringComparer.Ordinal);   // shard hashes already present

    public IObjectStore Store { get; }
    public RepoHeader Header { get; }
    public RepoCrypto Crypto { get; }
    public string Root { get; }

    private FileRepo(IObjectStore store, RepoHeader header, RepoCrypto crypto)
    {
        Store = store;
        Header = header;
        Crypto = crypto;
        Root = $"sets/{header.SetId}/";
    }

    /// <summary>
    /// Eight random bytes give a 16-character lowercase hex id.
    /// </summary>
    public static string NewSetId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static async Task<RepoHeader?> ReadHeaderAsync(IObjectStore store, string setId, CancellationToken ct)
    {
        var raw = await store.GetAsync($"sets/{setId}/config", ct);
        return raw is null ? null : JsonStore.Deserialize<RepoHeader>(Encoding.UTF8.GetString(raw));
    }

    public static async Task<FileRepo> CreateAsync(IObjectStore store, string setId, string name, string sourceAgent, string sourcePath, string password, CancellationToken ct)
    {
        // An existing config is never replaced, because a new salt would make the set's existing
        // data undecryptable.
        if (await ReadHeaderAsync(store, setId, ct) is not null) throw new InvalidOperationException(L.T("A set with this id already exists in the store.", "Trong kho đã có bộ thư mục với mã này."));
        var salt = RandomNumberGenerator.GetBytes(16);
        var header = new RepoHeader { SetId = setId, Name = name, SourceAgent = sourceAgent, SourcePath = sourcePath, Salt = Convert.ToBase64String(salt) };
        var crypto = new RepoCrypto(RepoCrypto.DeriveMaster(password, salt, header.Iterations));
        // The sealed check value lets opening reject a wrong password before any data is read.
        header.Check = Convert.ToBase64String(crypto.Seal(Encoding.UTF8.GetBytes(CheckText), "check"));
        await store.PutAsync($"sets/{setId}/config", Encoding.UTF8.GetBytes(JsonStore.Serialize(header)), ct);
        await store.PutAsync($"setlist/{setId}.json",
            Encoding.UTF8.GetBytes(JsonStore.Serialize(new SetListing { SetId = setId, Name = name, SourceAgent = sourceAgent, CreatedAt = header.CreatedAt })), ct);
        return new FileRepo(store, header, crypto);
    }

    public static async Task<FileRepo> OpenAsync(IObjectStore store, string setId, byte[] master, CancellationToken ct)
    {
        var header = await ReadHeaderAsync(store, setId, ct) ?? throw new FileNotFoundException(L.F("Set {0} was not found in the store.", "Không thấy bộ thư mục {0} trong kho.", setId));
        var crypto = new RepoCrypto(master);
        Verify(header, crypto);
        return new FileRepo(store, header, crypto);
    }

    public static async Task<FileRepo> OpenWithPasswordAsync(IObjectStore store, string setId, string password, CancellationToken ct)
    {
        var header = await ReadHeaderAsync(store, setId, ct) ?? throw new FileNotFoundException(L.F("Set {0} was not found in the store.", "Không thấy bộ thư mục {0} trong kho.", setId));
        var crypto = new RepoCrypto(RepoCrypto.DeriveMaster(password, Convert.FromBase64String(header.Salt), header.Iterations));
        Verify(header, crypto);
        return new FileRepo(store, header, crypto);
    }

    private static void Verify(RepoHeader header, RepoCrypto crypto)
    {
        try
        {
            // A check text that decrypts to the wrong value and one that fails to decrypt are both
            // reported as a wrong password.
            if (Encoding.UTF8.GetString(crypto.Open(Convert.FromBase64String(header.Check), "check")) != CheckText)
                throw new CryptographicException();
        }
        catch (CryptographicException) { throw new UnauthorizedAccessException(L.T("Wrong vault password for this set.", "Sai mật khẩu két của bộ thư mục này.")); }
    }

    /// <summary>All sets in a store, for the set picker. Unreadable entries are skipped.</summary>
    public static async Task<List<SetListing>> ListSetsAsync(IObjectStore store, CancellationToken ct)
    {
        var list = new List<SetListing>();
        await foreach (var o in store.ListAsync("setlist/", ct))
        {
            var raw = await store.GetAsync(o.Key, ct);
            if (raw is null) continue;
            try { var l = JsonStore.Deserialize<SetListing>(Encoding.UTF8.GetString(raw)); if (l is not null) list.Add(l); }
            catch { /* a damaged entry just doesn't show */ }
        }
        return list.OrderBy(s => s.Name).ToList();
    }

    // ---------- chunks ----------

    public string ChunkKey(string id) => $"{Root}chunks/{id[..2]}/{id}";

    public Task PutChunkAsync(string id, ReadOnlyMemory<byte> plain, CancellationToken ct)
    {
        // The chunk id is passed to Seal and again to Open, so a blob moved under another chunk's
        // key fails to open.
        var blob = Crypto.Seal(plain.Span, id, true);
        return Store.PutAsync(ChunkKey(id), blob, ct);
    }

    public async Task<byte[]> GetChunkAsync(string id, CancellationToken ct)
    {
        var blob = await Store.GetAsync(ChunkKey(id), ct)
            ?? throw new FileNotFoundException(L.F("Missing data block {0} in the store.", "Thiếu khối dữ liệu {0} trong kho.", id[..12]));
        var plain = Crypto.Open(blob, id);
        // Decryption alone does not prove the block is the one asked for, so the id is recomputed
        // from the plaintext and compared.
        if (Crypto.ChunkId(plain) != id)
            throw new CryptographicException(L.T("Data block failed the integrity check.", "Khối dữ liệu không qua được kiểm tra toàn vẹn."));
        return plain;
    }

    /// <summary>All chunk ids currently in the repo → size in bytes.</summary>
    public async Task<Dictionary<string, long>> ListChunksAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        var prefix = $"{Root}chunks/";
        await foreach (var o in Store.ListAsync(prefix, ct))
        {
            var id = o.Key[(o.Key.LastIndexOf('/') + 1)..];
            // Only 64-character names count as chunk ids; any other object under chunks/ is
            // ignored.
            if (id.Length == 64) map[id] = o.Size;
        }
        return map;
    }

    // ---------- catalog ----------

    // Format 2: the catalog is a small index anchor plus shards of file entries.
    // Each shard is gzipped and encrypted under AAD "catshard:<setid>" and named by
    // the SHA-256 of its plaintext JSON; the anchor is gzipped and encrypted under
    // AAD "catalog:<setid>".

    private string ShardKey(string hash) => $"{Root}catshard/{hash}";
    private string ShardAad => "catshard:" + Header.SetId;
    private string CatalogAad => "catalog:" + Header.SetId;

    /// <summary>Shard count = power of two keeping ~4096 entries per shard (capped at 4096),
    /// so a day that touched 5 files rewrites at most 5 shards, not all of them.</summary>
    private static int ShardCount(int files)
    {
        int n = 1;
        while (n < MaxShards && (long)n * ShardTarget < files) n <<= 1;
        return n;
    }

    /// <summary>Gzip a raw span into a new byte array.</summary>
    private static byte[] Gzip(ReadOnlySpan<byte> raw)
    {
        using var ms = new MemoryStream(raw.Length / 3 + 64);
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true)) gz.Write(raw);
        return ms.ToArray();
    }

    /// <summary>Gunzip a blob into a new byte array.</summary>
    private static byte[] Gunzip(byte[] raw)
    {
        using var dec = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var output = new MemoryStream(raw.Length * 4);
        dec.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>Load the catalog: the newest index anchor plus the shards it
    /// lists (read in parallel). Legacy format-1 catalogs still load. If the
    /// newest anchor is damaged, older ones are tried before failing.</summary>
    public async Task<Catalog> LoadCatalogAsync(CancellationToken ct)
    {
        var keys = new List<string>();
        await foreach (var o in Store.ListAsync(Root + "catalog/", ct)) keys.Add(o.Key);
        foreach (var key in keys.OrderByDescending(x => x[(x.LastIndexOf('/') + 1)..], StringComparer.Ordinal))
        {
            try
            {
                var blob = await Store.GetAsync(key, ct);
                if (blob is null) continue;
                var raw = Gunzip(Crypto.Open(blob, CatalogAad));
                if (key.EndsWith(".idx", StringComparison.Ordinal))
                {
                    var idx = JsonSerializer.Deserialize<CatalogIndex>(raw, JsonStore.Options);
                    if (idx is not null) return await LoadShardsAsync(idx, ct);
                    continue;
                }
                // Legacy single-file catalog (format 1).
                var cat1 = JsonSerializer.Deserialize<Catalog>(raw, JsonStore.Options);
                // Clearing _shards makes the next save rewrite all shards, because a legacy
                // catalog has no previous shard list to reuse.
                if (cat1 is not null) { _shards = null; return cat1; }
            }
            catch (Exception ex) when (ex is not System.OperationCanceledException and not LanmeLia.Core.Net.StoreUnreachableException)
            {
                // Damaged anchor — fall through to an older one, or to "no catalog".
                LanmeLia.Core.Services.AppLog.Warn(L.F("Catalog {0} unreadable ({1}) — trying an older one", "Không đọc được catalog {0} ({1}) — thử bản cũ hơn", key, ex.Message), "files");
            }
        }
        // If anchors exist but none could be read, this throws instead of returning an empty
        // catalog, so a later save is never built on top of an empty catalog.
        if (keys.Count > 0)
            throw new InvalidDataException(L.T("The catalog in the store cannot be read (damaged, or a wrong vault key). Nothing was changed.",
                "Không đọc được danh mục trong kho (hỏng, hoặc sai khoá két). Chưa thay đổi gì."));
        _shards = null;
        return new Catalog { SetId = Header.SetId };
    }

    private async Task<Catalog> LoadShardsAsync(CatalogIndex idx, CancellationToken ct)
    {
        var cat = new Catalog { Format = 2, SetId = idx.SetId, Revision = idx.Revision, UpdatedAt = idx.UpdatedAt };
        cat.Files.EnsureCapacity((int)Math.Min(idx.FileCount, int.MaxValue / 2));
        var gate = new object();
        // Zero-length hashes mark empty shards and are skipped; Distinct avoids fetching the same
        // shard twice.
        await Parallel.ForEachAsync(idx.Shards.Where(h => h.Length > 0).Distinct(), new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (hash, tok) =>
        {
            var blob = await Store.GetAsync(ShardKey(hash), tok) ?? throw new FileNotFoundException(L.F("Catalog part {0} is missing in the store.", "Thiếu mảnh danh mục {0} trong kho.", hash[..12]));
            var raw = Gunzip(Crypto.Open(blob, ShardAad));
            // Saved shard hashes are lowercase while Convert.ToHexString returns uppercase, so the
            // comparison must ignore case or every shard would fail the integrity check.
            if (!Convert.ToHexString(SHA256.HashData(raw)).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException(L.T("Catalog part failed the integrity check.", "Mảnh danh mục không qua được kiểm tra toàn vẹn."));
            var dict = JsonSerializer.Deserialize<Dictionary<string, CatEntry>>(raw, JsonStore.Options) ?? new();
            // Shards are merged from several tasks at once, and cat.Files is a plain dictionary,
            // so every write goes through the gate.
            lock (gate) foreach (var kv in dict) cat.Files[kv.Key] = kv.Value;
        });
        _shards = idx.Shards.ToList();
        lock (_known) foreach (var h in idx.Shards) if (h.Length > 0) _known.Add(h);
        return cat;
    }

    /// <summary>Write the catalog as a set of content-addressed shards plus a small
    /// index anchor. Entries are partitioned by path hash into shards; on a dirty-only
    /// save only the shards named in `cat.Touched` (the paths the writer changed)
    /// are re-serialized — every other shard's hash is carried over from the
    /// previous index and its blob is left alone.</summary>
    public async Task SaveCatalogAsync(Catalog cat, CancellationToken ct, object? sync = null, bool dirtyOnly = false)
    {
        string[] hashes = Array.Empty<string>();
        byte[]?[] blobs = Array.Empty<byte[]?>();
        CatalogIndex idx = new();
        HashSet<uint>? touched = null;
        // Take the write-set under the sync gate (atomically with the serialize);
        // it is handed back in the catch below if the upload fails.
        if (sync is not null) lock (sync) Prepare(cat);
        else Prepare(cat);
        void Prepare(Catalog cat)
        {
            cat.Revision++;
            cat.UpdatedAt = DateTime.UtcNow;
            cat.Format = 2;

            int n = ShardCount(cat.Files.Count);
            var prev = _shards;

            // The write-set is detached here so edits made during the upload start a fresh Touched
            // set; the catch below merges this one back on failure.
            touched = cat.Touched;
            cat.Touched = null;
            // A shard is re-serialized only when the marker says it changed — OR
            // when the shard COUNT itself no longer matches (the file count
            // crossed a power of two): a path can then live in a DIFFERENT shard,
            // where the marker does not say to rewrite it.
            bool anyChurn = dirtyOnly && prev is not null && prev.Count == n;
            var need = new bool[n];
            if (anyChurn) { if (touched is not null) foreach (var sIdx in touched) need[(int)sIdx & (n - 1)] = true; }
            else Array.Fill(need, true);

            // Partition entries only for the shards that will be re-serialized.
            var buckets = new List<KeyValuePair<string, CatEntry>>[n];
            foreach (var kv in cat.Files)
            {
                int i = (int)Catalog.PathHash(kv.Key) & (n - 1);
                if (need[i]) (buckets[i] ??= new()).Add(kv);
            }

            hashes = new string[n];
            blobs = new byte[n][];
            var hs = hashes; var bs = blobs;

            // Shards are built in parallel; serializing straight into one pre-sized
            // buffer and hashing that buffer in place keeps peak memory near the input size.
            Parallel.For(0, n, i =>
            {
                // prev is non-null with exactly n entries here, because need is only partly false
                // when anyChurn held; index i therefore names the same shard in the previous
                // index.
                if (!need[i]) { hs[i] = prev![i]; return; }   // unchanged shard keeps its hash + blob
                var list = buckets[i];
                // An empty shard keeps an empty-string hash so positions still line up with shard
                // indexes; loading, trimming and _known all skip zero-length hashes.
                if (list is null || list.Count == 0) { hs[i] = ""; return; }   // empty shard, never stored
                list.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));     // deterministic → stable hash
                using var ms = new MemoryStream(list.Count * 220);
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = Compact.Encoder }))
                {
                    w.WriteStartObject();
                    foreach (var kv in list) { w.WritePropertyName(kv.Key); JsonSerializer.Serialize(w, kv.Value, Compact); }
                    w.WriteEndObject();
                }
                // GetBuffer can be longer than the written data, so only the first Length bytes
                // are hashed and compressed.
                ReadOnlySpan<byte> rawSpan = ms.GetBuffer().AsSpan(0, (int)ms.Length);
                var hash = Convert.ToHexString(SHA256.HashData(rawSpan)).ToLowerInvariant();
                hs[i] = hash;
                // A shard whose hash is already known is not uploaded and its blob slot stays
                // null, so identical content is stored once.
                bool exists; lock (_known) exists = _known.Contains(hash);
                // Shard blob = gzipped catalog-entry JSON, sealed under the shard AAD;
                // the content hash is taken over the raw JSON.
                if (!exists) bs[i] = Crypto.Seal(Gzip(rawSpan), ShardAad);
            });
            // Shards keeps one entry per shard index, including empty-string entries, so the next
            // dirty-only save can reuse hashes by position.
            idx = new CatalogIndex { SetId = Header.SetId, Revision = cat.Revision, UpdatedAt = cat.UpdatedAt, FileCount = cat.Files.Count, Shards = hashes.ToList() };
        }
        async Task UnionBackTouched()
        {
            if (sync is not null) lock (sync) Restore();
            else Restore();
            void Restore()
            {
                // If a new write-set was started meanwhile, union this save's marks
                // back into it rather than displacing it.
                if (cat.Touched is null) cat.Touched = touched;
                else cat.Touched.UnionWith(touched!);
            }
        }
        try
        {

            // Every shard that isn't here yet is uploaded in parallel.
            await Parallel.ForEachAsync(Enumerable.Range(0, blobs.Length).Where(i => blobs[i] is not null).ToList(), new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (i, tok) =>
            {
                await Store.PutAsync(ShardKey(hashes[i]), blobs[i]!, tok);
                lock (_known) _known.Add(hashes[i]);
                blobs[i] = null;            // free each blob as soon as it's stored
            });
            // The timestamp is fixed-width and the revision is zero-padded to 8 digits, so ordinal
            // descending name order puts the newest anchor first.
            var idxKey = $"{Root}catalog/{idx.UpdatedAt:yyyyMMddHHmmssfff}-{idx.Revision:D8}.idx";
            var idxJson = JsonSerializer.SerializeToUtf8Bytes(idx, Compact);
            await Store.PutAsync(idxKey, Crypto.Seal(Gzip(idxJson), CatalogAad), ct);
            // _shards changes only after the anchor is stored, so a failed save leaves the
            // previous shard list in place for the next dirty-only save.
            _shards = hashes.ToList();
        }
        catch
        {
            // The upload failed part-way: hand this save's write-set back for the retry.
            if (touched is not null) await UnionBackTouched();
            throw;
        }
        // Keep history bounded.
        try { await TrimCatalogsAsync(collectShards: idx.Revision % 16 == 0, ct: ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warn(L.F("Catalog cleanup skipped ({0})", "Bỏ qua dọn danh mục cũ ({0})", ex.Message), "files");
        }
    }

    /// <summary>Drop all but the newest few catalog anchors, and — when
    /// collectShards is set — any shard none of those remaining anchors (or the
    /// loaded catalog) reference. Callers only ask for shard collection
    /// occasionally rather than on every save.</summary>
    public async Task TrimCatalogsAsync(bool collectShards, CancellationToken ct)
    {
        var keys = new List<string>();
        await foreach (var o in Store.ListAsync(Root + "catalog/", ct)) keys.Add(o.Key);
        var ordered = keys.OrderByDescending(x => x[(x.LastIndexOf('/') + 1)..], StringComparer.Ordinal).ToList();
        // Every anchor after the newest five is deleted.
        foreach (var old in ordered.Skip(KeepCatalogs)) await Store.DeleteAsync(old, ct);
        if (!collectShards) return;

        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in ordered.Take(KeepCatalogs).Where(k => k.EndsWith(".idx", StringComparison.Ordinal)))
        {
            var blob = await Store.GetAsync(key, ct);
            if (blob is null) continue;
            try
            {
                var idx = JsonSerializer.Deserialize<CatalogIndex>(Gunzip(Crypto.Open(blob, CatalogAad)), JsonStore.Options);
                // If any retained anchor cannot be read, shard collection stops without deleting
                // anything, since the live set would be incomplete and could let a referenced
                // shard be removed.
                if (idx is null) return;
                foreach (var h in idx.Shards) if (h.Length > 0) live.Add(h);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException) { return; }
        }
        // Our own loaded shard set is always live, even if a recent save's
        // shards all fall off the retention window above.
        if (_shards is not null) foreach (var h in _shards) if (h.Length > 0) live.Add(h);

        // Every listed shard that no live anchor references is deleted.
        var dead = new List<string>();
        await foreach (var o in Store.ListAsync(Root + "catshard/", ct))
        {
            var h = o.Key[(o.Key.LastIndexOf('/') + 1)..];
            if (!live.Contains(h)) dead.Add(o.Key);
        }
        foreach (var deadKey in dead)
        {
            await Store.DeleteAsync(deadKey, ct);
            // Forgetting a deleted hash makes a later save upload that shard again if the same
            // content comes back.
            lock (_known) _known.Remove(deadKey[(deadKey.LastIndexOf('/') + 1)..]);
        }
    }

    /// <summary>Catalog JSON is an internal artifact — compact, no DOM round-trip.</summary>
    private static readonly JsonSerializerOptions Compact = new(JsonStore.Options) { WriteIndented = false };

    // ---------- safety helpers ----------

    /// <summary>Reject object names that would let a crafted catalog write outside the target folder.</summary>
    public static bool SafeRelative(string rel)
    {
        // Backslashes and colons are rejected outright, and empty segments catch "a//b" and a
        // trailing slash.
        if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains('\\') || rel.Contains(':')) return false;
        return rel.Split('/').All(p => p.Length > 0 && p != "." && p != "..");
    }

    /// <summary>"report.v2.pdf" for n=2 — used so a restore never overwrites existing data.</summary>
    public static string VersionedName(string fileName, int n)
    {
        // For example, "archive.tar.gz" with n = 3 becomes "archive.tar.v3.gz", and "README"
        // becomes "README.v3".
        var ext = Path.GetExtension(fileName);
        var staticRent = fileName.AsSpan(0, fileName.Length - ext.Length);
        return $"{staticRent[..]}.v{n}{ext}";
    }
}

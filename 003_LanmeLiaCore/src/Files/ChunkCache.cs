using System.Text;
using System.Buffers;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LanmeLia.Core.Files;

/// Which chunks the store already holds, with their stored sizes, for the
/// resume and reuse paths. The set is kept both in memory and on disk: every
/// id that lands is appended to the file, and removals mark it for a full
/// rewrite on the next Save. Without the file the store is listed once.
public sealed class ChunkCache : IDisposable
{
    /// <summary>
    /// Ordinal comparison, so ids match only byte for byte.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _ids = new(StringComparer.Ordinal);
    private readonly string _path;
    private readonly object _io = new();
    private System.IO.StreamWriter? _append;
    private bool _rewrite;      // next save replaces the file (first load, removals)
    /// <summary>
    /// Sum of the sizes of the ids held. Every add, remove and reset keeps it in step.
    /// </summary>
    private long _stored;       // compressed bytes in the store

    public ChunkCache(string path) => _path = path;

    /// "id size\n" per line, kept in step with the in-memory dictionary so a
    /// restart never has to re-walk the store. The stream is opened lazily on
    /// the first Add and stays open while nothing has been removed: Save then
    /// only flushes it instead of rewriting the whole set.
    private System.IO.StreamWriter OpenAppend()
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // ReadWrite on one handle: the first append checks the tail to decide
        // whether a newline must be restored first
        var fs = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (fs.Length > 0)
        {
            fs.Position = fs.Length - 1;
            // A line torn by a crash gets its newline restored, so it fails the parse on its own
            // instead of swallowing the next id.
            if (fs.ReadByte() != (byte)'\n') fs.WriteByte((byte)'\n');
        }
        // Back to the end, past any newline just written.
        fs.Position = fs.Length;
        // two StreamWriters on one handle would each buffer from the same
        // position and clobber each other: there is always exactly one
        return new System.IO.StreamWriter(fs, new UTF8Encoding(false), 1 << 16);
    }

    /// One durable listing of the configured store, then every later Add lands
    /// here too: the index outlives the process instead of costing a list
    /// round trip on every start.
    public async Task EnsureAsync(FileRepo repo, CancellationToken ct)
    {
        if (Loaded) return;
        // A valid line is a 64-character id, a space at index 64, and the size from index 65 on. A
        // duplicate id keeps its first size and is counted once.
        if (File.Exists(_path))
        {
            // a line cut short by a crash fails the parse and is skipped; at
            // worst that chunk is stored again
            foreach (var line in File.ReadLines(_path))
                if (line.Length > 65 && line[64] == ' '
                    && long.TryParse(line.AsSpan(65), out var sz)
                    && _ids.TryAdd(line.Substring(0, 64), sz))
                    Interlocked.Add(ref _stored, sz);
        }
        else
        {
            foreach (var kv in await repo.ListChunksAsync(ct))   // one listing, then it drives the file
                if (_ids.TryAdd(kv.Key, kv.Value))
                    Interlocked.Add(ref _stored, kv.Value);
            lock (_io) _rewrite = true;   // the file took this as one whole image
        }
        Loaded = true;
        // After a load from the file nothing is pending and this does nothing. After a listing it
        // writes the whole set.
        Save();
    }

    /// Replaces what the index knows with an authoritative map from the store
    /// and rewrites the file.
    public void Reset(Dictionary<string, long> fromStore)
    {
        // _stored is recomputed from the new map, not adjusted.
        _ids.Clear();
        long stored = 0;
        foreach (var kv in fromStore) { _ids[kv.Key] = kv.Value; stored += kv.Value; }
        Interlocked.Exchange(ref _stored, stored);
        Loaded = true;
        lock (_io) _rewrite = true;
        Save();
    }

    public bool Loaded { get; private set; }
    public bool Contains(string id) => _ids.ContainsKey(id);
    public int Count => _ids.Count;
    public long StoredBytes => Interlocked.Read(ref _stored);

    public void Add(string id, long size)
    {
        // A known id is ignored: its size stays as first recorded and no line is written.
        if (!_ids.TryAdd(id, size)) return;
        Interlocked.Add(ref _stored, size);
        lock (_io)
        {
            if (_rewrite) return;   // the next save writes everything anyway
            try
            {
                _append ??= OpenAppend();
                _append.Write(id);
                _append.Write(' ');
                _append.Write(size);
                _append.Write('\n');
            }
            catch (IOException) { _rewrite = true; }  // recreate on the next save
        }
    }

    public void Remove(string id)
    {
        // Removing an unknown id changes nothing and forces no rewrite.
        if (_ids.TryRemove(id, out var sz))
        {
            Interlocked.Add(ref _stored, -sz);
            lock (_io) _rewrite = true;   // the file would still list it
        }
    }

    public void Flush()
    {
        lock (_io)
        {
            // A failed flush may have lost lines, so the next save rewrites the whole file.
            try { _append?.Flush(); } catch (IOException) { _rewrite = true; }
        }
    }

    public void Save()
    {
        lock (_io)
        {
            if (!_rewrite)
            {
                try { _append?.Flush(); } catch (IOException) { }
                return;
            }
            // The append handle is closed before the file is replaced. A later Add reopens it at
            // the end of the new file.
            try { _append?.Dispose(); } catch (IOException) { }
            _append = null;
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false), 1 << 20))
            {
                // Adds may run during this loop. An id caught here is appended again once the lock
                // frees, and the loader's TryAdd drops the duplicate.
                foreach (var kv in _ids)
                {
                    w.Write(kv.Key);
                    w.Write(' ');
                    w.Write(kv.Value);
                    w.Write('\n');
                }
            }
            File.Move(tmp, _path, overwrite: true);   // atomic: a crash never truncates the set
            _rewrite = false;
        }
    }

    public void Dispose()
    {
        lock (_io)
        {
            // IO errors are swallowed so disposal never throws. A failure before the move leaves
            // the previous file in place.
            try { Save(); } catch (IOException) { }
            try { _append?.Dispose(); } catch (IOException) { }
            _append = null;
        }
    }
}

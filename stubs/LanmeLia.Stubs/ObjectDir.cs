// Not a stand-in of its own: the flat key → file store on disk that the vault and the account's
// file store stand-ins keep their objects in. One file per object, named by the escaped key, plus
// an optional note per key (the vault's retain-until date) in a sibling folder.
namespace LanmeLia.Stubs;

public sealed class ObjectDir
{
    private readonly string _objects, _notes;
    private readonly long _quota;
    private readonly object _gate = new();

    public ObjectDir(string dir, long quota)
    {
        _objects = Path.Combine(dir, "o");
        _notes = Path.Combine(dir, "n");
        _quota = quota;
        Directory.CreateDirectory(_objects);
        Directory.CreateDirectory(_notes);
    }

    /// <summary>Keys are '/'-separated segments, none empty or a dot segment, short enough to be a file name.</summary>
    public static bool ValidKey(string? key) =>
        !string.IsNullOrEmpty(key) && Uri.EscapeDataString(key).Length <= 240
        && key.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    private string ObjPath(string key) => Path.Combine(_objects, Uri.EscapeDataString(key));
    private string NotePath(string key) => Path.Combine(_notes, Uri.EscapeDataString(key));

    public long UsedBytes
    {
        get { lock (_gate) return new DirectoryInfo(_objects).EnumerateFiles().Sum(f => f.Length); }
    }

    public byte[]? Read(string key) => File.Exists(ObjPath(key)) ? File.ReadAllBytes(ObjPath(key)) : null;

    public long? Size(string key) => File.Exists(ObjPath(key)) ? new FileInfo(ObjPath(key)).Length : null;

    public string? Note(string key) => File.Exists(NotePath(key)) ? File.ReadAllText(NotePath(key)) : null;

    /// <summary>False when the write would take the store past its quota; the old object then stays.</summary>
    public bool Write(string key, byte[] data, string? note = null)
    {
        lock (_gate)
        {
            var old = Size(key) ?? 0;
            if (UsedBytes - old + data.Length > _quota) return false;
            var tmp = Path.Combine(Path.GetDirectoryName(_objects)!, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, ObjPath(key), true);
            if (note != null) File.WriteAllText(NotePath(key), note);
            return true;
        }
    }

    public bool Delete(string key)
    {
        lock (_gate)
        {
            if (!File.Exists(ObjPath(key))) return false;
            File.Delete(ObjPath(key));
            File.Delete(NotePath(key));
            return true;
        }
    }

    /// <summary>One page of keys under the prefix in ordinal order, after the cursor; the next cursor is "" on the last page.</summary>
    public (List<(string Key, long Size)> Objects, string Cursor) List(string prefix, string cursor, int page)
    {
        List<(string Key, long Size)> all;
        lock (_gate)
            all = new DirectoryInfo(_objects).EnumerateFiles()
                .Select(f => (Key: Uri.UnescapeDataString(f.Name), Size: f.Length))
                .Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(o.Key, cursor) > 0)
                .OrderBy(o => o.Key, StringComparer.Ordinal)
                .Take(page + 1).ToList();
        var more = all.Count > page;
        if (more) all.RemoveAt(page);
        return (all, more ? all[^1].Key : "");
    }
}

// Not a stand-in of its own: the folder tree on disk behind the Google Drive and OneDrive
// stand-ins. Items (id, name, parent, folder or file) are kept in index.json, file contents in
// blobs/{id}; an upload in progress is appended to a file under uploads/ until it is whole.
using System.Text.Json;

namespace LanmeLia.Stubs;

public sealed class TreeItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Parent { get; set; } = "";
    public bool Folder { get; set; }
    public string Mime { get; set; } = "";
    public long Size { get; set; }
    public DateTime Modified { get; set; }
    /// <summary>Creation order.</summary>
    public long Seq { get; set; }
}

/// <summary>A chunked upload: where its bytes go, how many are expected, and what happens when they are all in.</summary>
public sealed class Upload
{
    public string Path = "";
    public long Total, Done;
    public Func<Upload, IResult> Finish = _ => Results.Ok();
}

public sealed class ItemTree
{
    public const string Root = "root";
    private readonly string _dir;
    private readonly Dictionary<string, TreeItem> _items;
    private readonly Dictionary<string, Upload> _uploads = new();
    public readonly object Gate = new();

    public ItemTree(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(Path.Combine(dir, "blobs"));
        Directory.CreateDirectory(Path.Combine(dir, "uploads"));
        var index = Path.Combine(dir, "index.json");
        _items = File.Exists(index) ? JsonSerializer.Deserialize<Dictionary<string, TreeItem>>(File.ReadAllText(index)) ?? new() : new();
        _items.TryAdd(Root, new TreeItem { Id = Root, Name = "", Folder = true, Modified = DateTime.UtcNow });
    }

    private void Save() => File.WriteAllText(Path.Combine(_dir, "index.json"), JsonSerializer.Serialize(_items));

    public TreeItem? Get(string id) { lock (Gate) return _items.GetValueOrDefault(id); }

    /// <summary>Children in the order they were made, so "the first of a name" is stable.</summary>
    public List<TreeItem> Children(string parent)
    {
        lock (Gate) return _items.Values.Where(i => i.Parent == parent && i.Id != Root).OrderBy(i => i.Seq).ToList();
    }

    public TreeItem? Child(string parent, string name) => Children(parent).FirstOrDefault(i => i.Name == name);

    public TreeItem Add(string parent, string name, bool folder, string mime = "")
    {
        lock (Gate)
        {
            var it = new TreeItem { Id = Guid.NewGuid().ToString("N"), Name = name, Parent = parent, Folder = folder, Mime = mime, Modified = DateTime.UtcNow, Seq = _items.Values.Max(i => i.Seq) + 1 };
            _items[it.Id] = it;
            Save();
            return it;
        }
    }

    /// <summary>Changes an item's fields under the lock and writes the index.</summary>
    public void Update(TreeItem it, Action<TreeItem> change) { lock (Gate) { change(it); Save(); } }

    public string BlobPath(string id) => Path.Combine(_dir, "blobs", id);

    /// <summary>Makes a finished upload (or a whole body) the item's content.</summary>
    public void SetContent(TreeItem it, string fromFile)
    {
        lock (Gate)
        {
            File.Move(fromFile, BlobPath(it.Id), true);
            it.Size = new FileInfo(BlobPath(it.Id)).Length;
            Save();
        }
    }

    public string TempFile(byte[] data)
    {
        var p = Path.Combine(_dir, "uploads", Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>Removes the item and, for a folder, everything under it.</summary>
    public void Delete(string id)
    {
        lock (Gate)
        {
            foreach (var kid in _items.Values.Where(i => i.Parent == id && i.Id != Root).ToList()) Delete(kid.Id);
            _items.Remove(id);
            File.Delete(BlobPath(id));
            Save();
        }
    }

    public string Open(long total, Func<Upload, IResult> finish)
    {
        var id = Guid.NewGuid().ToString("N");
        var up = new Upload { Path = Path.Combine(_dir, "uploads", id), Total = total, Finish = finish };
        File.WriteAllBytes(up.Path, []);
        lock (Gate) _uploads[id] = up;
        return id;
    }

    /// <summary>
    /// Appends one "Content-Range: bytes from-to/total" piece. Gives null while more is due, the
    /// Finish result once the last byte is in, or a refusal when the piece is not the next one.
    /// </summary>
    public async Task<(IResult? Result, Upload? Up)> PieceAsync(string id, HttpRequest r)
    {
        Upload? up;
        lock (Gate) up = _uploads.GetValueOrDefault(id);
        if (up == null) return (Results.NotFound(), null);
        var range = r.Headers.ContentRange.ToString();
        var m = System.Text.RegularExpressions.Regex.Match(range, @"^bytes (\d+)-(\d+)/(\d+)$");
        // A session opened without a size (Graph's) takes it from its first piece.
        if (m.Success && up.Total < 0 && up.Done == 0) up.Total = long.Parse(m.Groups[3].Value);
        if (!m.Success || long.Parse(m.Groups[1].Value) != up.Done || long.Parse(m.Groups[3].Value) != up.Total)
            return (Results.StatusCode(416), up);
        var data = await StubServer.BodyAsync(r);
        if (data.Length != long.Parse(m.Groups[2].Value) - up.Done + 1) return (Results.StatusCode(400), up);
        await using (var f = new FileStream(up.Path, FileMode.Append)) await f.WriteAsync(data);
        up.Done += data.Length;
        if (up.Done < up.Total) return (null, up);
        lock (Gate) _uploads.Remove(id);
        return (up.Finish(up), up);
    }
}

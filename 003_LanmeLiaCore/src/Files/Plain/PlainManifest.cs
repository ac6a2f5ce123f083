namespace LanmeLia.Core.Files.Plain;

// Sổ cái của bản sao: mỗi tệp một dòng "size\tticks\tdelticks\trel". Cùng tinh thần so
// size+mtime của rsync. GỢI Ý, không sự thật: rỗng/mất thì coi là lần đầu — chỉ việc ghi lại.
public sealed class PlainManifest : IDisposable
{
    readonly string _path;
    StreamWriter? _append;
    int _appended;
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Rec> _files =
        new(StringComparer.Ordinal);
    readonly object _io = new();

    public PlainManifest(string path) => _path = path;
    public bool Existed { get; private set; }
    public int Count => _files.Count;
    public IEnumerable<KeyValuePair<string, Rec>> All => _files; // không bọc thêm dict copy

    public bool TryGet(string rel, out Rec rec) => _files.TryGetValue(rel, out rec!);

    public void Load()      // đọc sổ cũ (nếu có); dòng hỏng thì bỏ qua
    {
        Existed = File.Exists(_path);
        if (!Existed) return;
        foreach (var line in File.ReadLines(_path))
        {
            // With a limit of 4, anything after the third tab stays in rel. Short or non-numeric
            // lines are dropped.
            var p = line.Split('\t', 4);
            if (p.Length == 4 && long.TryParse(p[0], out var s) && long.TryParse(p[1], out var t)
                && long.TryParse(p[2], out var d))
                _files[p[3]] = new Rec { Size = s, MTicks = t, DelTicks = d };
        }
    }

    // Đẩy xong tệp nào ghi ngay tệp đó (size\tticks\tdelticks\trel một dòng):
    // tắt giữa chừng vẫn còn sổ của những tệp đã xong.
    public void Set(string rel, long size, long mTicks, long delTicks = 0)
    {
        // A tab or line break would corrupt the line format. Such a rel is neither stored nor
        // written.
        if (rel.Contains('\n') || rel.Contains('\r') || rel.Contains('\t')) return;
        var r = _files.GetOrAdd(rel, _ => new Rec());
        r.Size = size; r.MTicks = mTicks; r.DelTicks = delTicks; r.Seen = true;
        lock (_io)
        {
            _append ??= Open();
            _append.Write(size); _append.Write('\t'); _append.Write(mTicks); _append.Write('\t');
            _append.Write(delTicks); _append.Write('\t'); _append.Write(rel); _append.Write('\n');
            // A flush happens every 256 appends. After 300 Sets, 44 lines stay buffered until
            // Flush, Compact or Dispose.
            if ((++_appended & 255) == 0) _append.Flush();
        }
    }

    StreamWriter Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var fs = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (fs.Length > 0)
        {
            fs.Position = fs.Length - 1;
            // If a torn last line lacks its newline, one is added so the next record does not glue
            // onto it.
            if (fs.ReadByte() != (byte)'\n') fs.WriteByte((byte)'\n');
        }
        fs.Position = fs.Length;
        return new StreamWriter(fs, new System.Text.UTF8Encoding(false), 1 << 16);
    }
    public void Flush() { lock (_io) _append?.Flush(); }

    // Sổ nối thêm phình dần qua các lượt: viết lại gọn từ bộ nhớ rồi thay nguyên tử.
    public void Compact()
    {
        lock (_io)
        {
            // The appender is closed before the file is replaced. The next Set reopens it.
            _append?.Dispose(); _append = null;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            using (var w = new StreamWriter(tmp, false, new System.Text.UTF8Encoding(false), 1 << 20))
            {
                foreach (var kv in _files)
                { w.Write(kv.Value.Size); w.Write('\t'); w.Write(kv.Value.MTicks); w.Write('\t');
                  w.Write(kv.Value.DelTicks); w.Write('\t'); w.Write(kv.Key); w.Write('\n'); }
            }
            // The overwrite swaps in the compacted ledger in one step, so a reader sees either the
            // old file or the new one.
            File.Move(tmp, _path, true);
        }
    }

    public void Dispose()
    {
        lock (_io)
        {
            try { _append?.Dispose(); }
            catch (IOException) { }
            _append = null;    // Dispose có thể bị gọi lặp — đừng để lần sau Set ghi vào tệp đã đóng
        }
    }
    public sealed class Rec { public long Size, MTicks, DelTicks; public bool Seen; }
}

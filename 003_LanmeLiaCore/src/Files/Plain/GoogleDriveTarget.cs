using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

/// <summary>
/// Google Drive under <c>My Drive/LanmeLia</c>. Drive lets you put two items with the same name in one
/// folder, so a path maps to the file with that name and the app never makes duplicates. Listing is paged.
/// </summary>
public sealed class GoogleDriveTarget : CloudTarget
{
    /// <summary>The top folder in My Drive.</summary>
    public const string TopFolder = "LanmeLia";

    private const string FolderMime = "application/vnd.google-apps.folder";

    /// <summary>At most this much goes up in one request.</summary>
    private const int SmallFile = 4 * 1024 * 1024;

    /// <summary>One piece of a big file. Must be a multiple of 256 KiB.</summary>
    private const int Chunk = 8 * 1024 * 1024;

    /// <summary>
    /// A budget for what gets memorized, not a count of folders: a huge tree spends many listing pages a folder,
    /// so counting folders first would let it grow without bound. Dropping the set just means the next folder
    /// looks its contents up once more.
    /// </summary>
    private const int MaxKids = 300_000;

    /// <summary>
    /// This is the total number of children across all memorized listings, checked against MaxKids.
    /// </summary>
    private int _kidCount;

    /// <summary>The app's folder path under My Drive.</summary>
    private readonly string _root;

    /// <summary>Folder ids by path.</summary>
    private readonly FolderCache _folders = new();

    /// <summary>
    /// The children of each folder by name, looked up at most once per folder and shared. The value is a
    /// <see cref="Lazy{T}"/> holding the attempt: the first caller starts it and concurrent callers await the same one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ConcurrentDictionary<string, Kid>>>> _kids = new(StringComparer.Ordinal);

    /// <summary>Folders this app has just created, so known to be empty and not listed again.</summary>
    private readonly ConcurrentDictionary<string, byte> _fresh = new(StringComparer.Ordinal);

    /// <summary>Where the backups sit in My Drive.</summary>
    public override string Label => "Google Drive › " + _root;

    public GoogleDriveTarget(OAuthSession auth, string folder) : base(auth, folder) => _root = Join(TopFolder, Folder);

    private string Api => Apps.GoogleApiBase;

    /// <summary>The id of a path's folder, created on the way. The empty path is My Drive's root.</summary>
    private Task<string> FolderIdAsync(string path, CancellationToken ct) =>
        path.Length == 0 ? Task.FromResult("root") : _folders.GetAsync(path, async p =>
        {
            // The parents are resolved first, recursively, so a missing chain is created from the
            // top down.
            var parent = await FolderIdAsync(DirOf(p), ct);
            var name = NameOf(p);
            var kids = await KidsAsync(parent, ct);
            // Reusing an existing folder of this name is what keeps folders from being duplicated.
            if (kids.TryGetValue(name, out var ex))
            {
                // A file with this name is in the way; Drive would keep both.
                if (!ex.IsFolder) throw new InvalidDataException(L.F("A file named \"{0}\" is in the way of a folder", "Có một tệp tên \"{0}\" nằm đúng chỗ của thư mục", p));
                return ex.Id;
            }
            using var resp = await CallAsync(HttpMethod.Post, Api + "/drive/v3/files?fields=id", JsonBody(new Dictionary<string, object?>
            {
                ["name"] = name,
                ["mimeType"] = FolderMime,
                ["parents"] = new[] { parent },
            }), ct, true, null, null);
            var id = Str(resp.Root, "id");
            if (id.Length == 0) throw new StoreHttpException(resp.Status, L.F("{0} did not return the new folder", "{0} không trả về thư mục vừa tạo", Provider));
            // Marking the folder as new lets KidsAsync and ListAsync skip listing it.
            _fresh[id] = 1; // just created, so known to be empty
            _fresh.TryRemove(parent, out _); // the parent now holds this folder
            kids[name] = new Kid(id, true);
            return id;
        });

    /// <summary>One page of a folder's children that are not in the trash.</summary>
    private string ListUrl(string folderId, string pageToken) =>
        $"{Api}/drive/v3/files?q={Uri.EscapeDataString("'" + folderId + "' in parents and trashed=false")}&spaces=drive&pageSize=1000&fields={Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,modifiedTime)")}"
        + (pageToken.Length > 0 ? "&pageToken=" + Uri.EscapeDataString(pageToken) : "");

    /// <remarks>
    /// The lookup is shared, so concurrent callers land on the same attempt. A failed attempt is dropped so the
    /// next caller tries again instead of getting the failure forever.
    /// </remarks>
    private async Task<ConcurrentDictionary<string, Kid>> KidsAsync(string folderId, CancellationToken ct)
    {
        var lazy = _kids.GetOrAdd(folderId, _ => new Lazy<Task<ConcurrentDictionary<string, Kid>>>(async () =>
        {
            var map = new ConcurrentDictionary<string, Kid>(StringComparer.Ordinal);
            if (_fresh.ContainsKey(folderId)) return map; // just made empty; nothing there
            var token = "";
            do
            {
                using var resp = await CallAsync(HttpMethod.Get, ListUrl(folderId, token), null, ct, true, null, null);
                // When Drive holds several items of one name, TryAdd keeps the first one listed,
                // so that item is the one the path maps to.
                if (resp.Root.ValueKind == JsonValueKind.Object && resp.Root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                    foreach (var it in files.EnumerateArray())
                        map.TryAdd(Str(it, "name"), new Kid(Str(it, "id"), Str(it, "mimeType") == FolderMime));
                token = Str(resp.Root, "nextPageToken");
            }
            while (token.Length > 0);
            // Past the budget everything memorized is dropped and looked up again when needed.
            if (Interlocked.Add(ref _kidCount, map.Count) > MaxKids)
            {
                // Clearing drops every memorized listing, including ones other callers may still
                // be filling. Those callers keep their own maps, and later lookups list each
                // folder again. Three folders of 100,000 children reach 300,000 without clearing,
                // and one more child clears everything.
                _kids.Clear();
                // Folders created by this app are forgotten too, so each is listed once more,
                // which costs one request and finds them empty.
                _fresh.Clear();
                Interlocked.Exchange(ref _kidCount, 0);
            }
            return map;
        }));
        // The removal compares the value as well as the key, so it only drops this failed attempt,
        // never a newer one another caller has already put in its place.
        try { return await lazy.Value; }
        catch { _kids.TryRemove(new KeyValuePair<string, Lazy<Task<ConcurrentDictionary<string, Kid>>>>(folderId, lazy)); throw; }
    }

    /// <summary>Asking Drive whose this is. A failure just leaves the place name on its own.</summary>
    public override async Task<string> AccountAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await CallAsync(HttpMethod.Get, Api + "/drive/v3/about?fields=" + Uri.EscapeDataString("user(emailAddress,displayName)"), null, ct, true, null, null);
            // Without a user object the result is empty, the same as a failed request.
            if (resp.Root.ValueKind != JsonValueKind.Object || !resp.Root.TryGetProperty("user", out var u)) return "";
            var mail = Str(u, "emailAddress");
            return mail.Length > 0 ? mail : Str(u, "displayName");
        }
        catch (Exception e) when (e is StoreHttpException or StoreUnreachableException or HttpRequestException) { return ""; }
    }

    /// <summary>
    /// Resolving the root also creates it when it is missing.
    /// </summary>
    public override async Task CheckAsync(CancellationToken ct) => await FolderIdAsync(_root, ct);

    /// <summary>Walks the folder breadth-first.</summary>
    public override async IAsyncEnumerable<PlainRemote> ListAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var queue = new Queue<(string Id, string Path)>();
        // This creates the top folder if it is missing. A folder created this way is empty, so the
        // loop lists nothing.
        queue.Enqueue((await FolderIdAsync(_root, ct), ""));
        while (queue.Count > 0)
        {
            var top = queue.Dequeue();
            // A folder just created is empty.
            if (_fresh.ContainsKey(top.Id)) continue;
            var token = "";
            do
            {
                using var resp = await CallAsync(HttpMethod.Get, ListUrl(top.Id, token), null, ct, true, null, null);
                if (resp.Root.ValueKind == JsonValueKind.Object
                    && resp.Root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                    foreach (var f in files.EnumerateArray())
                {
                    var name = Str(f, "name");
                    var sub = Join(top.Path, name);
                    if (Str(f, "mimeType") == FolderMime)
                    {
                        // This is skipped only at the top level; a folder of that name deeper down
                        // is listed like any other.
                        if (top.Path.Length == 0 && name == "_lanmelia_old") continue; // the archive holds old files that the comparison must not bring back
                        // Seeding the id lets a later FolderIdAsync for this path skip its own
                        // lookup.
                        _folders.Seed(Join(_root, sub), Str(f, "id"));
                        queue.Enqueue((Str(f, "id"), sub));
                    }
                    else
                        yield return new PlainRemote(sub, Num(f, "size"), Time(Str(f, "modifiedTime")));
                }
                token = Str(resp.Root, "nextPageToken");
            }
            while (token.Length > 0);
        }
    }

    /// <remarks>
    /// When an archive day is given, an existing file is first moved into that day's archive unless the archive
    /// already holds one of that name. Small files go up in one multipart request, bigger ones in a resumable
    /// upload session.
    /// </remarks>
    public override async Task PutAsync(string rel, string localPath, DateTime mtimeUtc, string? archiveDay, Action<int> onBytes, CancellationToken ct)
    {
        if (!FileRepo.SafeRelative(rel)) throw new InvalidDataException(L.F("Unsafe path: {0}", "Đường dẫn không an toàn: {0}", rel));
        var name = NameOf(rel);
        var dirId = await FolderIdAsync(Join(_root, DirOf(rel)), ct);
        var kids = await KidsAsync(dirId, ct);
        kids.TryGetValue(name, out var have);
        if (have != null && have.IsFolder) throw new InvalidDataException(L.F("A folder named \"{0}\" is in the way of this file", "Có một thư mục tên \"{0}\" nằm đúng chỗ của tệp này", rel));

        if (have != null && archiveDay != null)
        {
            // The archive mirrors the file's folder path under that day.
            var archId = await FolderIdAsync(Join(_root, ArchivePath(archiveDay, DirOf(rel))), ct);
            var archKids = await KidsAsync(archId, ct);
            // When the archive already holds this name, the current file stays where it is, and
            // the upload below overwrites it in place.
            if (!archKids.ContainsKey(name))
            {
                using var move = await CallAsync(new HttpMethod("PATCH"), $"{Api}/drive/v3/files/{Uri.EscapeDataString(have.Id)}?addParents={Uri.EscapeDataString(archId)}&removeParents={Uri.EscapeDataString(dirId)}&fields=id", JsonBody(new Dictionary<string, object?>()), ct, true, new[] { 404 }, null);
                kids.TryRemove(name, out _);
                // A 404 means the file was already gone, so it is not recorded in the archive. It
                // is still removed from the folder's children either way.
                if (move.Status != HttpStatusCode.NotFound) archKids[name] = have;
                // Clearing this makes the upload create a new file, instead of patching the one
                // that now sits in the archive.
                have = null;
            }
        }

        await using var src = OpenSource(localPath);
        var size = src.Length;
        // The local time is stored as Drive's modifiedTime, which is what ListAsync reads back as
        // the remote time.
        var meta = new Dictionary<string, object?> { ["modifiedTime"] = Iso(mtimeUtc) };
        // Name and parents are sent only on create. A PATCH leaves the existing file's name and
        // folder as they are.
        if (have == null) { meta["name"] = name; meta["parents"] = new[] { dirId }; }
        var method = have == null ? HttpMethod.Post : new HttpMethod("PATCH");
        var target = Api + "/upload/drive/v3/files" + (have == null ? "" : "/" + Uri.EscapeDataString(have.Id));
        string id;
        if (size <= SmallFile)
        {
            var data = new byte[size];
            var got = 0;
            while (got < size)
            {
                var n = await src.ReadAsync(data.AsMemory(got), ct);
                // A read of zero bytes before the expected size means the file shrank after its
                // length was taken.
                if (n == 0) throw new InvalidDataException(L.T("the file changed while it was being copied", "tệp bị thay đổi trong lúc đang copy"));
                got += n;
            }
            // A random boundary is unlikely to occur inside the file's bytes, which would
            // otherwise cut the body short.
            var boundary = "sb" + Guid.NewGuid().ToString("N");
            var head = System.Text.Encoding.UTF8.GetBytes($"--{boundary}\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n{JsonSerializer.Serialize(meta)}\r\n--{boundary}\r\nContent-Type: application/octet-stream\r\n\r\n");
            var tail = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
            var body = new byte[head.Length + data.Length + tail.Length];
            head.CopyTo(body, 0);
            data.CopyTo(body, head.Length);
            tail.CopyTo(body, head.Length + data.Length);
            using var one = await CallAsync(method, target + "?uploadType=multipart&fields=id",
                w => new ThrottledContent(body, NetLimits.Up, w) { Headers = { ContentType = MediaTypeHeaderValue.Parse("multipart/related; boundary=" + boundary) } }, ct, true, null, null);
            id = Str(one.Root, "id");
            // The cast is safe because this branch only runs for at most 4 MiB, which is 4,194,304
            // bytes. One byte more goes through the resumable upload.
            onBytes((int)size);
        }
        else
        {
            using var start = await CallAsync(method, target + "?uploadType=resumable&fields=id", JsonBody(meta), ct, true, null,
                req =>
                {
                    req.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "application/octet-stream");
                    req.Headers.TryAddWithoutValidation("X-Upload-Content-Length", size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                });
            if (start.Location.Length == 0) throw new StoreHttpException(start.Status, L.F("{0} did not open an upload session", "{0} không mở phiên tải lên", Provider));
            // Drive answers 308 for each piece that is not the last. Each piece is 8 MiB, which is
            // 32 × 256 KiB.
            using var done = await UploadChunksAsync(start.Location, src, size, Chunk, 308, onBytes, ct);
            id = Str(done.Root, "id");
        }
        // When the response has no id, an update keeps the old id. A new file without a returned
        // id is not recorded.
        if (id.Length == 0) id = have?.Id ?? "";
        // Recording the file means a later put of the same name patches it, rather than creating a
        // second file of that name.
        if (id.Length > 0) kids[name] = new Kid(id, false);
        // The folder now holds this file, so it is no longer known to be empty.
        _fresh.TryRemove(dirId, out _);
    }

    /// <summary>
    /// Deletes the archive's day folders older than the given time, each as a whole. Anything in the archive
    /// that is not a folder is left alone.
    /// </summary>
    public override async Task<int> PurgeArchiveAsync(DateTime olderThan, CancellationToken ct)
    {
        var topId = await FolderIdAsync(_root, ct);
        var top = await KidsAsync(topId, ct);
        // No archive folder, nothing to purge.
        if (!top.TryGetValue("_lanmelia_old", out var s) || !s.IsFolder) return 0;
        var removed = 0;
        var days = await KidsAsync(s.Id, ct);
        // The loop works on a snapshot, because entries are removed while it runs.
        foreach (var d in days.ToArray())
        {
            ct.ThrowIfCancellationRequested();
            if (!d.Value.IsFolder) continue;
            // Age is judged from the day folder's name, not from Drive's timestamps.
            if (!OlderDay(d.Key, olderThan)) continue;
            // A 404 is accepted, so a folder that was already deleted does not stop the purge.
            using (await CallAsync(HttpMethod.Delete, Api + "/drive/v3/files/" + Uri.EscapeDataString(d.Value.Id), null, ct, true, new[] { 404 }, null)) { }
            days.TryRemove(d.Key, out _); // gone, or never there: either way not in the way any more
            removed++;
        }
        return removed;
    }

    private sealed record Kid(string Id, bool IsFolder);
}

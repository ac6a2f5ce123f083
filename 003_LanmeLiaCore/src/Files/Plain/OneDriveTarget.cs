using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

/// <summary>
/// OneDrive: the app folder under /me/drive/special/approot. A remote path is addressed
/// straight as item:/path: rather than walked child by child, and a folder's id is cached
/// once a pass knows the tree, so the long tail of small files makes no lookup of its own.
/// Replaced files are moved into dated folders.
/// </summary>
public sealed class OneDriveTarget : CloudTarget
{
    /// <summary>
    /// Each chunk is 25 units of 327,680 bytes, which is 8,192,000 bytes.
    /// </summary>
    private const int Chunk = 8192000;   // a whole number of 320 KiB units, as Graph requires

    private readonly FolderCache _folders = new();
    /// <summary>
    /// Paths of folders this pass created itself, used as a set. A child of one of them cannot
    /// exist yet, so it needs no probe.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _fresh = new(StringComparer.Ordinal);

    public OneDriveTarget(OAuthSession auth, string folder) : base(auth, folder) { }

    public override string Label => $"OneDrive › {(Folder.Length > 0 ? Folder : L.T("app folder", "thư mục ứng dụng"))}";

    private string Graph => Apps.GraphBase;
    private string AppRoot => Graph + "/me/drive/special/approot";

    /// <summary>
    /// Escapes each segment but keeps the slashes, so "a b/c#d" becomes "a%20b/c%23d".
    /// </summary>
    private static string Enc(string path)
        => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// An empty path is the app folder itself. Otherwise the item is addressed by path, for example
    /// "approot:/docs/a.txt:".
    /// </summary>
    private string Item(string path)
        => path.Length == 0 ? AppRoot : $"{AppRoot}:/{Enc(path)}:";

    /// <summary>
    /// The root takes a plain slash before the segment, and a path item takes it after the closing
    /// colon.
    /// </summary>
    private string Sub(string path, string what)
        => path.Length == 0 ? $"{AppRoot}/{what}" : $"{AppRoot}:/{Enc(path)}:/{what}";

    /// <summary>
    /// The id of a folder at a remote path, made if absent and kept for the rest of the pass.
    /// When the pass has just made the parent, the folder cannot exist yet and the probe
    /// is skipped.
    /// </summary>
    private Task<string> FolderIdAsync(string path, CancellationToken ct)
        => _folders.GetAsync(path, async p =>
        {
            // Resolving the parent first creates ancestors top-down and records a fresh parent
            // before the check below.
            string parent = p.Length == 0 ? "" : await FolderIdAsync(DirOf(p), ct);

            // The root is always probed. A child is probed only when its parent was not just made.
            if (p.Length == 0 || !_fresh.ContainsKey(DirOf(p)))
            {
                using Resp probe = await CallAsync(HttpMethod.Get, Item(p) + "?$select=id,folder", null, ct,
                                                   accept: [404]);
                // Only a 404 goes on to creation.
                if (probe.Status != HttpStatusCode.NotFound)
                {
                    // The app folder needs no folder check.
                    if (p.Length > 0 && !probe.Root.TryGetProperty("folder", out _))
                        throw new InvalidDataException(L.F("A file named \"{0}\" is in the way of a folder",
                                                           "Có một tệp tên \"{0}\" nằm đúng chỗ của thư mục", p));
                    return Str(probe.Root, "id");
                }
                // The app folder has no parent to create it under, so a missing root ends here.
                if (p.Length == 0)
                    throw new StoreHttpException(HttpStatusCode.NotFound,
                        L.T("OneDrive did not open the app folder", "OneDrive không mở được thư mục của ứng dụng"));
            }

            using Resp created = await CallAsync(HttpMethod.Post,
                Graph + "/me/drive/items/" + Uri.EscapeDataString(parent) + "/children",
                JsonBody(new Dictionary<string, object?>
                {
                    ["name"] = NameOf(p),
                    ["folder"] = new Dictionary<string, object?>(),   // Graph expects the literal empty object {}
                    ["@microsoft.graph.conflictBehavior"] = "fail"
                }),
                ct, accept: [409]);

            if (created.Status == HttpStatusCode.Conflict)
            {
                // Made between the probe and the answer; take the one that exists.
                using Resp got = await CallAsync(HttpMethod.Get, Item(p) + "?$select=id", null, ct);
                return Str(got.Root, "id");
            }

            // Only folders this call made are recorded. One taken after a conflict still gets its
            // children probed.
            _fresh[p] = 1;
            return Str(created.Root, "id");
        });

    /// <summary>
    /// Creates the target folder if it is absent.
    /// </summary>
    public override async Task CheckAsync(CancellationToken ct)
        => await FolderIdAsync(Folder, ct);

    /// <summary>
    /// Returns "" when the call fails or the drive names no owner. Other exceptions, cancellation
    /// among them, still propagate.
    /// </summary>
    public override async Task<string> AccountAsync(CancellationToken ct)
    {
        try
        {
            using Resp resp = await CallAsync(HttpMethod.Get, Graph + "/me/drive?$select=owner", null, ct);
            if (resp.Root.ValueKind == JsonValueKind.Object
                && resp.Root.TryGetProperty("owner", out JsonElement owner)
                && owner.TryGetProperty("user", out JsonElement user))
            {
                string mail = Str(user, "email");
                // Falls back to the display name when there is no email.
                return mail.Length > 0 ? mail : Str(user, "displayName");
            }
        }
        catch (Exception ex) when (ex is StoreHttpException or StoreUnreachableException or HttpRequestException) { }
        return "";
    }

    /// <summary>
    /// $top only sizes a page, and callers still follow nextLink.
    /// </summary>
    private string ChildrenUrl(string id)
        => Graph + "/me/drive/items/" + Uri.EscapeDataString(id)
           + "/children?$top=999&$select=id,name,size,folder,fileSystemInfo";

    public override async IAsyncEnumerable<PlainRemote> ListAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Breadth-first walk of (item id, path relative to Folder).
        Queue<(string Id, string Rel)> queue = new();
        // This may create Folder, which is what makes the fresh check below hold.
        queue.Enqueue((await FolderIdAsync(Folder, ct), ""));

        // A folder this pass has just made is empty.
        if (_fresh.ContainsKey(Folder)) yield break;

        while (queue.Count > 0)
        {
            (string id, string rel) = queue.Dequeue();
            string url = ChildrenUrl(id);

            // Paging stops when a page gives an empty nextLink.
            while (url.Length > 0)
            {
                using Resp resp = await CallAsync(HttpMethod.Get, url, null, ct);
                if (resp.Root.ValueKind == JsonValueKind.Object
                    && resp.Root.TryGetProperty("value", out JsonElement value)
                    && value.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in value.EnumerateArray())
                    {
                        string name = Str(item, "name");
                        string childRel = Join(rel, name);

                        if (item.TryGetProperty("folder", out _))
                        {
                            // The archive's folders are named by day and holding them there is
                            // the point of it; the day is passed to PutAsync, not looked up in
                            // this tree. Offering them here would hand one back to Download and
                            // Verify as though it were an entry rather than the archive.
                            if (rel.Length == 0 && name == "_lanmelia_old") continue;
                            // The key is the full path that PutAsync asks for, so its folder
                            // lookup hits the cache.
                            _folders.Seed(Join(Folder, childRel), Str(item, "id"));
                            queue.Enqueue((Str(item, "id"), childRel));
                            continue;
                        }

                        // A file with no fileSystemInfo is reported with DateTime.MinValue.
                        DateTime m = item.TryGetProperty("fileSystemInfo", out JsonElement info)
                            ? Time(Str(info, "lastModifiedDateTime")) : DateTime.MinValue;
                        yield return new PlainRemote(childRel, Num(item, "size"), m);
                    }
                }
                url = Str(resp.Root, "@odata.nextLink");
            }
        }
    }

    public override async Task PutAsync(string rel, string localPath, DateTime mtimeUtc, string? archiveDay,
                                        Action<int>? onBytes, CancellationToken ct)
    {
        if (!FileRepo.SafeRelative(rel))
            throw new InvalidDataException(L.F("Unsafe path: {0}", "Đường dẫn không an toàn: {0}", rel));
        string full = Join(Folder, rel);
        // The parent must exist before either the move or the upload.
        await FolderIdAsync(Join(Folder, DirOf(rel)), ct);
        // The folder is no longer known to be empty, so ListAsync lists it again.
        _fresh.TryRemove(Folder, out _);

        // A 404 or 409 from the move does not stop the upload, which then replaces whatever is
        // still in place.
        if (archiveDay is not null)
        {
            // A move, not a recopy: the file keeps its id and costs no upload.
            string dest = await FolderIdAsync(Join(Folder, ArchivePath(archiveDay, DirOf(rel))), ct);
            using Resp moved = await CallAsync(new HttpMethod("PATCH"), Item(full),
                JsonBody(new Dictionary<string, object?>
                {
                    ["parentReference"] = new Dictionary<string, object?> { ["id"] = dest }
                }), ct, accept: [404, 409]);
        }

        // Opened after the move, so a file that cannot be read fails after archiving.
        await using FileStream src = OpenSource(localPath);
        long size = src.Length;
        var info = new Dictionary<string, object?> { ["lastModifiedDateTime"] = Iso(mtimeUtc) };

        // An empty file has no upload session: a plain PUT carries it, and its time is set after.
        if (size == 0)
        {
            using (await CallAsync(HttpMethod.Put, Sub(full, "content"),
                _ => new ByteArrayContent(Array.Empty<byte>()) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") }, },
                ct))
            {
                using Resp set = await CallAsync(new HttpMethod("PATCH"), Item(full),
                    JsonBody(new Dictionary<string, object?> { ["fileSystemInfo"] = info }), ct);
            }
            return;
        }

        // conflictBehavior rides along with the session, so the file appears under its own
        // name when it completes and never in an uploading state someone could be handed.
        using Resp start = await CallAsync(HttpMethod.Post, Sub(full, "createUploadSession"),
            JsonBody(new Dictionary<string, object?>
            {
                ["item"] = new Dictionary<string, object?>
                {
                    ["@microsoft.graph.conflictBehavior"] = "replace",
                    ["fileSystemInfo"] = info
                }
            }), ct);

        // Without an upload URL no chunk can be sent.
        string upload = Str(start.Root, "uploadUrl");
        if (upload.Length == 0) throw new StoreHttpException(start.Status,
            L.F("{0} did not open an upload session", "{0} không mở phiên tải lên", Provider));

        using Resp done = await UploadChunksAsync(upload, src, size, Chunk, 202, onBytes, ct);
    }

    public override async Task<int> PurgeArchiveAsync(DateTime olderThan, CancellationToken ct)
    {
        using Resp arch = await CallAsync(HttpMethod.Get,
            Item(Join(Folder, "_lanmelia_old")) + "?$select=id", null, ct,
            accept: [404]);
        if (arch.Status == HttpStatusCode.NotFound) return 0;

        int removed = 0;
        // Every page is read before anything is deleted.
        List<string> old = [];
        string url = ChildrenUrl(Str(arch.Root, "id"));
        while (url.Length > 0)
        {
            using Resp page = await CallAsync(HttpMethod.Get, url, null, ct);
            if (page.Root.ValueKind == JsonValueKind.Object
                && page.Root.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
                foreach (JsonElement item in value.EnumerateArray())
                    if (item.TryGetProperty("folder", out _) && OlderDay(Str(item, "name"), olderThan))
                        old.Add(Str(item, "id"));
            url = Str(page.Root, "@odata.nextLink");
        }
        foreach (string oldId in old)
        {
            // Folders already deleted stay deleted if the pass is cancelled here.
            ct.ThrowIfCancellationRequested();
            using Resp gone = await CallAsync(HttpMethod.Delete, Graph + "/me/drive/items/" + Uri.EscapeDataString(oldId),
                null, ct, accept: [404]);
            // A folder already gone (404) still counts as removed.
            removed++;
        }
        return removed;
    }
}

using System.Globalization;
using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>Browse, restore and cleanup of encrypted sets, and "Sync to this PC".</summary>
public partial class FileService
{
    public async Task<Catalog> LoadCatalogAsync(string id, CancellationToken ct = default)
    {
        var cat = await (await OpenRepoAsync(id, ct)).LoadCatalogAsync(ct);
        Job(id).Stats = CatalogStats.Of(cat);
        return cat;
    }

    /// <summary>Writes the chosen versions into target; runs under the key "restore", one at a time.</summary>
    public async Task<(int Restored, int Skipped)> RestoreAsync(string id, List<(string Rel, CatVersion Version, bool IsLatest)> items,
                                                                string target, CancellationToken ct = default)
    {
        var p = new FileProgress { Changed = _rt.Notify };
        if (!_running.TryAdd("restore", p)) throw new InvalidOperationException(L.T("A restore is already running.", "Đang có một lượt khôi phục."));
        _labels["restore"] = L.T("Restoring files", "Đang khôi phục tệp");
        _rt.Notify();
        try
        {
            var repo = await OpenRepoAsync(id, ct);
            var r = await FileJobs.RestoreAsync(repo, items.Select(i => (i.Rel, i.Version, i.IsLatest)), target, p, ct, Options());
            AppLog.Ok(L.F("Restored {0} files into {1} ({2} already there)", "Đã khôi phục {0} tệp vào {1} ({2} tệp đã có)", r.Restored, target, r.Skipped), "files");
            return r;
        }
        finally
        {
            _running.TryRemove("restore", out _);
            _rt.Notify();
        }
    }

    /// <summary>
    /// Removes old versions and long-gone Old files of an encrypted set (or previews it). By "agent"
    /// only while not paired; the Center's signed command comes in with by "center". The result is
    /// kept as the set's LastPrune.
    /// </summary>
    public async Task<PruneResult> PruneAsync(PruneRequest req, string by, CancellationToken ct = default)
    {
        if (by != "center" && !CanPruneLocally)
            throw new InvalidOperationException(L.T("This Agent is connected to a Center — cleanup can only be started from the Center.",
                "Agent đang nối với Center — chỉ Center mới được dọn dẹp."));
        var set = Config.FileSets.FirstOrDefault(s => s.Id == req.SetId)
                  ?? throw new KeyNotFoundException(L.T("This folder is not configured on this Agent.", "Agent này không có bộ thư mục này."));
        var p = new FileProgress { Changed = _rt.Notify };
        if (!_running.TryAdd(set.Id, p)) throw new InvalidOperationException(L.T("This set is busy; try again when the run has finished.", "Bộ thư mục đang chạy; hãy thử lại khi xong."));
        _labels[set.Id] = L.F("Cleaning up {0}", "Đang dọn dẹp {0}", set.Name);
        _rt.Notify();
        try
        {
            var repo = await OpenRepoAsync(set.Id, ct);
            using var cache = new ChunkCache(ChunkCachePath(set.Id));
            var r = await FileJobs.PruneAsync(repo, cache, req, by, p, ct, Options());
            Job(set.Id).LastPrune = r;
            if (!r.DryRun) Job(set.Id).Stats = CatalogStats.Of(await repo.LoadCatalogAsync(ct));
            SaveState();
            AppLog.Info(L.F("Cleanup of \"{0}\" ({1}): {2}", "Dọn dẹp \"{0}\" ({1}): {2}", set.Name, by, r.Message), "files");
            return r;
        }
        finally
        {
            _running.TryRemove(set.Id, out _);
            _rt.Notify();
        }
    }

    // ---------------- Sync to this PC ----------------

    /// <summary>The sets kept in a store, for the "Find folders" list.</summary>
    public Task<List<SetListing>> ListRemoteSetsAsync(StoreConfig s, CancellationToken ct = default) =>
        FileRepo.ListSetsAsync(Store(s), ct);

    /// <summary>Follows a set: opens it with its vault password, keeps the key protected here and
    /// saves the subscription. Returns the problem, or null.</summary>
    public async Task<string?> AddSubscriptionAsync(FileSubscription sub, string password)
    {
        sub.SetId = sub.SetId.Trim();
        sub.TargetPath = sub.TargetPath.Trim();
        if (sub.TargetPath.Length == 0) return L.T("Choose the local folder.", "Hãy chọn thư mục trên máy này.");
        if (Config.FileSubscriptions.Any(s => s.SetId == sub.SetId && s.Store.Label == sub.Store.Label))
            return L.T("This folder is already followed here.", "Thư mục này đã được theo dõi trên máy này.");
        FileRepo repo;
        try
        {
            repo = await FileRepo.OpenWithPasswordAsync(Store(sub.Store), sub.SetId, password, CancellationToken.None);
            Directory.CreateDirectory(sub.TargetPath);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return e.Message; }
        sub.Id = FileRepo.NewSetId();
        if (sub.SetName.Length == 0) sub.SetName = repo.Header.Name;
        sub.IntervalMinutes = Math.Max(5, sub.IntervalMinutes);
        lock (_gate) State.Keys[sub.Id] = Secret.Protect(Convert.ToBase64String(repo.Crypto.Master));
        SaveState();
        Config.FileSubscriptions.Add(sub);
        _rt.SaveConfig();
        AppLog.Ok(L.F("Now following \"{0}\" into {1}", "Đang theo dõi \"{0}\" về {1}", sub.SetName, sub.TargetPath), "files");
        _wake.Release();
        return null;
    }

    /// <summary>Stops following; the files already here stay.</summary>
    public void RemoveSubscription(string id)
    {
        var sub = Config.FileSubscriptions.FirstOrDefault(s => s.Id == id);
        if (sub is null) return;
        Config.FileSubscriptions.Remove(sub);
        _rt.SaveConfig();
        Forget(id);
        AppLog.Info(L.F("Stopped following \"{0}\" (files in {1} kept)", "Đã ngừng theo dõi \"{0}\" (tệp trong {1} vẫn giữ)", sub.SetName, sub.TargetPath), "files");
    }

    /// <summary>
    /// One sync pass: new and changed files come down; a file edited here since it was brought
    /// down is kept as name.conflict-&lt;time&gt; before the new version is written; what became Old
    /// is deleted here only with MirrorDeletes and only while untouched. The manifest holds size
    /// and time of what this Agent wrote, which is how an edit here is told apart.
    /// </summary>
    private async Task<RunResult> SyncDownAsync(FileSubscription sub, FileProgress p, CancellationToken ct)
    {
        if (await EntitlementProblemAsync(ct) is { } why) throw new InvalidOperationException(why);
        var repo = await OpenRepoAsync(sub.Id, ct);
        p.Set(L.T("Reading catalog", "Đọc danh mục"));
        var cat = await repo.LoadCatalogAsync(ct);
        var root = Path.GetFullPath(sub.TargetPath);
        Directory.CreateDirectory(root);
        using var manifest = new PlainManifest(ManifestPath(sub.Id));
        manifest.Load();
        var res = new RunResult();
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var todo = new List<(string Rel, CatVersion V, string Dest, bool Known)>();
        int conflicts = 0;
        foreach (var (rel, e) in cat.Files)
        {
            if (e.Latest is not { } v || !FileRepo.SafeRelative(rel)) continue;
            var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!SafeSql.IsInside(root, dest)) continue;
            var fi = new FileInfo(dest);
            var known = manifest.TryGet(rel, out var rec) && rec.DelTicks == 0;
            var untouched = known && fi.Exists && fi.Length == rec.Size && fi.LastWriteTimeUtc.Ticks == rec.MTicks;
            if (e.IsOld)
            {
                if (sub.MirrorDeletes && untouched)
                {
                    File.Delete(dest);
                    manifest.Set(rel, rec.Size, rec.MTicks, DateTime.UtcNow.Ticks);
                    res.Deleted++;
                }
                continue;
            }
            // Already brought down this version: an edit or delete made here since then stands.
            if (known && rec.Size == v.Size && rec.MTicks == v.M.Ticks) continue;
            if (fi.Exists && fi.Length == v.Size && fi.LastWriteTimeUtc == v.M) { manifest.Set(rel, v.Size, v.M.Ticks); continue; }
            if (fi.Exists && !untouched)
            {
                File.Move(dest, Path.Combine(fi.DirectoryName!, Path.GetFileNameWithoutExtension(dest) + ".conflict-" + stamp + Path.GetExtension(dest)));
                conflicts++;
            }
            todo.Add((rel, v, dest, known));
        }
        p.FilesTotal = todo.Count;
        p.BytesTotal = todo.Sum(t => t.V.Size);
        p.Set(todo.Count == 0 ? L.T("No changes", "Không có thay đổi") : L.F("Downloading {0} files", "Đang tải về {0} tệp", todo.Count));
        var opt = Options();
        int failed = 0, added = 0, changed = 0;
        await Parallel.ForEachAsync(todo, new ParallelOptions { MaxDegreeOfParallelism = opt.Threads, CancellationToken = ct }, async (t, tok) =>
        {
            try
            {
                await FileJobs.WriteFileAsync(repo, t.V, t.Dest, p, tok, null, opt.Slots);
                manifest.Set(t.Rel, t.V.Size, t.V.M.Ticks);
                if (t.Known) Interlocked.Increment(ref changed); else Interlocked.Increment(ref added);
                p.FileDone();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Interlocked.Increment(ref failed);
                AppLog.Warn(L.F("Skipped file {0}", "Bỏ qua tệp {0}", t.Rel + ": " + e.Message), "files");
            }
        });
        manifest.Compact();
        res.New = added; res.Changed = changed; res.Errors = failed;
        res.Stats = CatalogStats.Of(cat);
        if (failed == 0) Job(sub.Id).InSyncWith = cat.UpdatedAt == default ? null : cat.UpdatedAt.ToLocalTime();
        res.Message = L.F("{0} new · {1} changed · {2} removed here", "{0} mới · {1} đổi · {2} đã xoá trên máy này", res.New, res.Changed, res.Deleted)
                    + (conflicts > 0 ? L.F(" · {0} edited here kept as conflict copies", " · {0} tệp sửa ở đây được giữ thành bản conflict", conflicts) : "")
                    + (failed > 0 ? L.F(" · {0} skipped", " · bỏ qua {0}", failed) : "");
        return res;
    }
}

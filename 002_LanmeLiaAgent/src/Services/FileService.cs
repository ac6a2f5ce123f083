using System.Collections.Concurrent;
using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>What the last run of one folder set or followed set did.</summary>
public class FileJobState
{
    public DateTime? LastRunAt { get; set; }
    public bool LastOk { get; set; }
    public string LastMessage { get; set; } = "";
    public int LastNew { get; set; }
    public int LastChanged { get; set; }
    public int LastDeleted { get; set; }
    public CatalogStats Stats { get; set; } = new();
    /// <summary>Encrypted sets: the bytes their data blocks take in the store.</summary>
    public long StoredBytes { get; set; }
    public PruneResult? LastPrune { get; set; }
    /// <summary>Followed sets: the catalog time the local folder last matched.</summary>
    public DateTime? InSyncWith { get; set; }
}

/// <summary>The file-copy state kept beside the config: the account as last seen, each job's last
/// run, and the vault keys of the encrypted sets (protected with <see cref="Secret"/>).</summary>
public class FileServiceState
{
    public FilesAccountInfo? Account { get; set; }
    public DateTime? AccountAt { get; set; }
    public Dictionary<string, FileJobState> Jobs { get; set; } = new();
    /// <summary>Set or subscription id → Secret.Protect(base64 of the repo's master key).</summary>
    public Dictionary<string, string> Keys { get; set; } = new();
}

/// <summary>
/// The file-copy worker: runs each enabled folder set every IntervalMinutes (encrypted sets through
/// FileRepo/FileJobs, plain copies through PlainJobs), brings followed sets down to this PC, takes
/// the Center's files-run / signed files-prune commands, and keeps the account sign-in.
/// </summary>
public partial class FileService : BackgroundService
{
    public static string StatePath => DataPaths.File("agent.files.json");

    private readonly AgentRuntime _rt;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, FileProgress> _running = new();
    private readonly ConcurrentDictionary<string, string> _labels = new();
    private readonly ConcurrentQueue<string> _runNow = new();
    private readonly SemaphoreSlim _wake = new(0);

    public FileServiceState State { get; }

    public FileService(AgentRuntime rt)
    {
        _rt = rt;
        State = JsonStore.Load<FileServiceState>(StatePath);
        rt.Files = this;
    }

    private AgentConfig Config => _rt.Config;

    /// <summary>Keys (set id, subscription id or "restore") of the jobs running now.</summary>
    public IReadOnlyCollection<string> RunningJobs => _running.Keys.ToList();

    public bool IsRunning(string key) => _running.ContainsKey(key);
    public FileProgress? ProgressOf(string key) => _running.TryGetValue(key, out var p) ? p : null;
    public string LabelOf(string key) => _labels.TryGetValue(key, out var l) ? l : key;

    /// <summary>The last-run record of a set or subscription; made on first use, never null.</summary>
    public FileJobState Job(string id)
    {
        lock (_gate)
        {
            if (!State.Jobs.TryGetValue(id, out var j)) State.Jobs[id] = j = new FileJobState();
            return j;
        }
    }

    private void SaveState() { lock (_gate) JsonStore.Save(StatePath, State); }

    /// <summary>Null while paused; a set that never ran is due now.</summary>
    public DateTime? NextRun(FileSetConfig set) =>
        !set.Enabled ? null : Job(set.Id).LastRunAt is { } t ? t.AddMinutes(Math.Max(5, set.IntervalMinutes)) : DateTime.Now;

    private DateTime NextSync(FileSubscription sub) =>
        Job(sub.Id).LastRunAt is { } t ? t.AddMinutes(Math.Max(5, sub.IntervalMinutes)) : DateTime.Now;

    /// <summary>Queues a run of a set or a followed set; it starts when a slot is free.</summary>
    public void RunNow(string id)
    {
        if (!_runNow.Contains(id)) _runNow.Enqueue(id);
        _wake.Release();
    }

    /// <summary>Only the Center's signed command cleans up while this Agent is paired.</summary>
    public bool CanPruneLocally => Config.Center is null;

    public void UpdateSet(FileSetConfig set)
    {
        var i = Config.FileSets.FindIndex(s => s.Id == set.Id);
        if (i < 0) return;
        Config.FileSets[i] = set;
        _rt.SaveConfig();
        AppLog.Info(L.F("Folder set \"{0}\" saved", "Đã lưu bộ thư mục \"{0}\"", set.Name), "files");
        _wake.Release();
    }

    /// <summary>Stops copying the set; what is already stored stays where it is.</summary>
    public void RemoveSet(string id)
    {
        var set = Config.FileSets.FirstOrDefault(s => s.Id == id);
        if (set is null) return;
        Config.FileSets.Remove(set);
        _rt.SaveConfig();
        Forget(id);
        AppLog.Info(L.F("Folder set \"{0}\" removed (stored data kept)", "Đã gỡ bộ thư mục \"{0}\" (dữ liệu đã lưu vẫn giữ)", set.Name), "files");
    }

    private void Forget(string id)
    {
        lock (_gate) { State.Jobs.Remove(id); State.Keys.Remove(id); }
        SaveState();
        foreach (var f in new[] { ChunkCachePath(id), ManifestPath(id) }) FileJobs.DeleteQuietly(f);
    }

    private static string ChunkCachePath(string id) => Path.Combine(DataPaths.Dir("files"), id + ".chunks");
    private static string ManifestPath(string id) => Path.Combine(DataPaths.Dir("files"), id + ".manifest");

    /// <summary>
    /// Adds new folder sets. Plain copies need the usage register or a signed-in account; encrypted
    /// ones (vault, S3) an entitled account, and the vault password their repository is made with.
    /// Returns the problem, or null when every set was added.
    /// </summary>
    public async Task<string?> AddSetsAsync(IEnumerable<FileSetConfig> sets, string? password, CancellationToken ct = default)
    {
        var list = sets.ToList();
        if (list.Count == 0) return L.T("Choose at least one folder.", "Chọn ít nhất một thư mục.");
        if (list.Any(s => !Directory.Exists(s.SourcePath)))
            return L.F("Folder not found: {0}", "Không thấy thư mục: {0}", list.First(s => !Directory.Exists(s.SourcePath)).SourcePath);
        if (list.Any(s => s.Store.IsPlain) && !Config.FreeCopyAllowed)
            return L.T("Register your e-mail or sign in to your LanmeLia account first.", "Hãy đăng ký e-mail hoặc đăng nhập tài khoản LanmeLia trước.");
        if (list.Any(s => !s.Store.IsPlain))
        {
            if (await EntitlementProblemAsync(ct) is { } why) return why;
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                return L.T("The vault password must have at least 8 characters.", "Mật khẩu két phải có ít nhất 8 ký tự.");
        }
        foreach (var set in list)
        {
            set.Id = FileRepo.NewSetId();
            set.IntervalMinutes = Math.Max(5, set.IntervalMinutes);
            try
            {
                if (set.Store.IsPlain) await Target(set.Store).CheckAsync(ct);
                else
                {
                    var repo = await FileRepo.CreateAsync(Store(set.Store), set.Id, set.Name, Config.Name, set.SourcePath, password!, ct);
                    lock (_gate) State.Keys[set.Id] = Secret.Protect(Convert.ToBase64String(repo.Crypto.Master));
                    SaveState();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return L.F("\"{0}\" was not added: {1}", "Chưa thêm được \"{0}\": {1}", set.Name, e.Message);
            }
            Config.FileSets.Add(set);
            _rt.SaveConfig();
            AppLog.Ok(L.F("Folder set \"{0}\" added: {1} → {2}", "Đã thêm bộ thư mục \"{0}\": {1} → {2}", set.Name, set.SourcePath, set.Store.Label), "files");
        }
        _wake.Release();
        return null;
    }

    /// <summary>Why encrypted sets and followed sets cannot run now, or null.</summary>
    public string? BlockedReason()
    {
        if (!Config.CloudSignedIn) return L.T("Sign in to your LanmeLia account to use encrypted copies.", "Hãy đăng nhập tài khoản LanmeLia để dùng bản sao mã hoá.");
        if (State.Account is { Entitled: false } a)
            return a.Reason.Length > 0 ? a.Reason : L.T("This Agent has no file-copy seat on your LanmeLia account.", "Agent này chưa có suất copy file trong tài khoản LanmeLia.");
        return null;
    }

    /// <summary>Checks the account again when the last answer is over an hour old, then gives
    /// <see cref="BlockedReason"/>; null = entitled.</summary>
    private async Task<string?> EntitlementProblemAsync(CancellationToken ct)
    {
        if (Config.CloudSignedIn && (State.Account is null || State.AccountAt is null || DateTime.Now - State.AccountAt > TimeSpan.FromHours(1) || !State.Account.Entitled))
            await RefreshAccountAsync(discover: true);
        return BlockedReason() ?? (State.Account is null ? L.T("The LanmeLia account cannot be reached right now.", "Hiện không kết nối được tài khoản LanmeLia.") : null);
    }

    // ---------------- stores ----------------

    private string CloudToken => Secret.Unprotect(Config.CloudTokenProtected);

    private IObjectStore Store(StoreConfig s) => ObjectStores.Create(s, Config.CloudUrl, CloudToken);

    /// <summary>The plain target of a store; a drive that turns its refresh token over gets the new
    /// one saved on every set that shares the account.</summary>
    private IPlainTarget Target(StoreConfig s)
    {
        if (s.Kind == StoreKind.Folder) return new FolderTarget(s.Path);
        var session = new OAuthSession(s.Kind, Secret.Unprotect(s.SecretProtected), fresh =>
        {
            var old = s.SecretProtected;
            var sealedNew = Secret.Protect(fresh);
            foreach (var x in Config.FileSets.Select(f => f.Store).Append(s).Where(x => x.SecretProtected == old)) x.SecretProtected = sealedNew;
            _rt.SaveConfig();
        });
        return s.Kind == StoreKind.GoogleDrive ? new GoogleDriveTarget(session, s.Path) : new OneDriveTarget(session, s.Path);
    }

    private byte[] Key(string id)
    {
        string? k;
        lock (_gate) State.Keys.TryGetValue(id, out k);
        var b64 = Secret.Unprotect(k);
        if (b64.Length == 0) throw new InvalidOperationException(L.T("The vault key of this set is missing on this Agent.", "Agent này không còn khoá két của bộ thư mục."));
        return Convert.FromBase64String(b64);
    }

    /// <summary>The repository of a set or of a followed set.</summary>
    private async Task<FileRepo> OpenRepoAsync(string id, CancellationToken ct)
    {
        if (Config.FileSets.FirstOrDefault(s => s.Id == id) is { } set)
        {
            if (set.Store.IsPlain) throw new InvalidOperationException(L.T("A plain copy has no catalog.", "Bản sao nguyên tệp không có danh mục."));
            return await FileRepo.OpenAsync(Store(set.Store), set.Id, Key(id), ct);
        }
        if (Config.FileSubscriptions.FirstOrDefault(s => s.Id == id) is { } sub)
            return await FileRepo.OpenAsync(Store(sub.Store), sub.SetId, Key(id), ct);
        throw new KeyNotFoundException(L.T("This folder is not configured on this Agent.", "Agent này không có bộ thư mục này."));
    }

    private TransferOptions Options()
    {
        var n = Config.EffectiveFileThreads;
        return new TransferOptions { Threads = n, Slots = new SemaphoreSlim(n), MaxOutage = TimeSpan.FromMinutes(Math.Max(1, Config.NetMaxOutageMinutes)) };
    }

    // ---------------- the loop ----------------

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var jobs = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                TakeCommands(ct);
                jobs.RemoveAll(t => t.IsCompleted);
                var due = new List<string>();
                while (_runNow.TryDequeue(out var id)) due.Add(id);
                // A set that never ran is due "now", so the clock is read after its next-run time.
                due.AddRange(Config.FileSets.Where(s => s.Enabled && NextRun(s) <= DateTime.Now).Select(s => s.Id));
                due.AddRange(Config.FileSubscriptions.Where(s => NextSync(s) <= DateTime.Now).Select(s => s.Id));
                var now = DateTime.Now;
                foreach (var id in due.Distinct())
                {
                    if (IsRunning(id)) continue;
                    // Runs past the parallel limit wait for the next turn; queued ones go back in line.
                    if (_running.Keys.Count(k => k != "restore") >= Math.Clamp(Config.FileParallelJobs, 1, 16))
                    {
                        if (!_runNow.Contains(id) && NextRunOf(id) > now) _runNow.Enqueue(id);
                        continue;
                    }
                    if (Start(id, ct) is { } t) jobs.Add(t);
                }
            }
            catch (Exception e) { AppLog.Error(L.F("File copy scheduler: {0}", "Lịch copy file: {0}", e.Message), "files"); }
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
        }
        try { await Task.WhenAll(jobs); } catch { }
    }

    private DateTime NextRunOf(string id) =>
        Config.FileSets.FirstOrDefault(s => s.Id == id) is { } s ? NextRun(s) ?? DateTime.MaxValue
        : Config.FileSubscriptions.FirstOrDefault(x => x.Id == id) is { } sub ? NextSync(sub) : DateTime.MaxValue;

    /// <summary>The Center's commands: files-run:&lt;id&gt; and the signed files-prune:…</summary>
    private void TakeCommands(CancellationToken ct)
    {
        while (_rt.FileCommandQueue.TryDequeue(out var c))
        {
            if (c.StartsWith(FileCommands.RunPrefix, StringComparison.Ordinal))
            {
                var id = c[FileCommands.RunPrefix.Length..];
                if (Config.FileSets.Any(s => s.Id == id) || Config.FileSubscriptions.Any(s => s.Id == id)) RunNow(id);
            }
            else if (c.StartsWith(FileCommands.PrunePrefix, StringComparison.Ordinal))
            {
                if (Config.Center is not { Confirmed: true } link || !FileCommands.TryParsePrune(c, link.Peer.SignPub, out var req))
                {
                    AppLog.Warn(L.T("Refused a cleanup command that is not signed by the paired Center", "Từ chối lệnh dọn dẹp không có chữ ký của Center đã ghép"), "files");
                    continue;
                }
                _ = Task.Run(async () =>
                {
                    try { await PruneAsync(req, "center", ct); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        AppLog.Warn(L.F("Cleanup from the Center failed: {0}", "Dọn dẹp theo lệnh Center lỗi: {0}", e.Message), "files");
                        // The Center reads its answer from the set's LastPrune, so a failure goes back that way too.
                        if (Config.FileSets.Any(s => s.Id == req.SetId))
                        {
                            Job(req.SetId).LastPrune = new PruneResult { DryRun = req.DryRun, By = "center", Message = e.Message };
                            SaveState();
                            _rt.Notify();
                        }
                    }
                }, ct);
            }
        }
    }

    private Task? Start(string id, CancellationToken ct)
    {
        if (Config.FileSets.FirstOrDefault(s => s.Id == id) is { } set)
            return RunJobAsync(id, L.F("Copying {0}", "Đang copy {0}", set.Name), (p, tok) => BackupAsync(set, p, tok), ct);
        if (Config.FileSubscriptions.FirstOrDefault(s => s.Id == id) is { } sub)
            return RunJobAsync(id, L.F("Syncing {0}", "Đang đồng bộ {0}", sub.SetName), (p, tok) => SyncDownAsync(sub, p, tok), ct);
        return null;
    }

    /// <summary>Runs one job under its key with live progress and records how it ended.</summary>
    private async Task RunJobAsync(string key, string label, Func<FileProgress, CancellationToken, Task<RunResult>> run, CancellationToken ct)
    {
        var p = new FileProgress { Changed = _rt.Notify };
        if (!_running.TryAdd(key, p)) return;
        _labels[key] = label;
        _rt.Notify();
        var job = Job(key);
        try
        {
            var r = await Task.Run(() => run(p, ct), ct);
            job.LastOk = r.Errors == 0;
            job.LastMessage = r.Message;
            job.LastNew = r.New; job.LastChanged = r.Changed; job.LastDeleted = r.Deleted;
            job.Stats = r.Stats;
            _rt.Usage?.RecordRun(r.New + r.Changed, r.UploadedBytes);
            AppLog.Ok(label + " · " + r.Message, "files");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception e)
        {
            job.LastOk = false;
            job.LastMessage = e.Message;
            _rt.Usage?.RecordError("files", e);
            AppLog.Error(label + " · " + e.Message, "files");
        }
        finally
        {
            job.LastRunAt = DateTime.Now;
            SaveState();
            _running.TryRemove(key, out _);
            _rt.Notify();
        }
    }

    private async Task<RunResult> BackupAsync(FileSetConfig set, FileProgress p, CancellationToken ct)
    {
        if (set.Store.IsPlain)
        {
            using var manifest = new PlainManifest(ManifestPath(set.Id));
            manifest.Load();
            return await PlainJobs.BackupAsync(Target(set.Store), set, manifest, p, ct, Options());
        }
        if (await EntitlementProblemAsync(ct) is { } why) throw new InvalidOperationException(why);
        var repo = await OpenRepoAsync(set.Id, ct);
        RunResult r;
        using (var cache = new ChunkCache(ChunkCachePath(set.Id)))
        {
            r = await FileJobs.BackupAsync(repo, set, cache, p, ct, Options());
            Job(set.Id).StoredBytes = cache.StoredBytes;
        }
        // The versions-to-keep setting is applied after each run, where cleanup may run here.
        if (set.KeepVersions > 0 && CanPruneLocally && r.Errors == 0)
        {
            using var cache = new ChunkCache(ChunkCachePath(set.Id));
            Job(set.Id).LastPrune = await FileJobs.PruneAsync(repo, cache, new PruneRequest { SetId = set.Id, KeepVersions = set.KeepVersions }, "agent", p, ct, Options());
        }
        return r;
    }

    // ---------------- status for the Center ----------------

    public void FillStatus(AgentStatus s)
    {
        s.FileSets = Config.FileSets.Select(f =>
        {
            var j = Job(f.Id);
            var p = ProgressOf(f.Id);
            return new FileSetSummary
            {
                Id = f.Id, Name = f.Name, Enabled = f.Enabled, IntervalMinutes = f.IntervalMinutes, NextRunAt = NextRun(f),
                SourcePath = f.SourcePath, StoreLabel = f.Store.Label,
                Running = p is not null, Stage = p?.Stage ?? "", Percent = p?.Percent ?? 0,
                FilesScanned = p?.FilesScanned ?? 0, FilesTotal = p?.FilesTotal ?? 0,
                BytesUploaded = p?.BytesDone ?? 0, BytesToUpload = p?.BytesTotal ?? 0, BytesPerSecond = p?.BytesPerSecond ?? 0,
                LastRunAt = j.LastRunAt, LastOk = j.LastOk, LastMessage = j.LastMessage,
                LastNew = j.LastNew, LastChanged = j.LastChanged, LastDeleted = j.LastDeleted,
                LiveFiles = j.Stats.LiveFiles, LiveBytes = j.Stats.LiveBytes, OldFiles = j.Stats.OldFiles, OldBytes = j.Stats.OldBytes,
                OldVersions = j.Stats.OldVersions, OldVersionBytes = j.Stats.OldVersionBytes,
                StoredBytes = j.StoredBytes, LastPrune = j.LastPrune,
            };
        }).ToList();
        s.FileSyncs = Config.FileSubscriptions.Select(f =>
        {
            var j = Job(f.Id);
            var p = ProgressOf(f.Id);
            return new FileSyncSummary
            {
                SetName = f.SetName, TargetPath = f.TargetPath, Running = p is not null, Percent = p?.Percent ?? 0, Stage = p?.Stage ?? "",
                LastOk = j.LastOk, LastRunAt = j.LastRunAt, LastMessage = j.LastMessage, InSyncWith = j.InSyncWith,
            };
        }).ToList();
        s.FilesEntitled = State.Account?.Entitled ?? false;
        s.FilesQuotaBytes = State.Account?.QuotaBytes ?? 0;
        s.FilesUsedBytes = State.Account?.UsedBytes ?? 0;
        s.FilesAccount = Config.CloudEmail;
    }
}

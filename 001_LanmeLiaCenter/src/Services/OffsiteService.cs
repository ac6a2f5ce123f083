namespace LanmeLia.Center.Services;

using System.Diagnostics;
using System.Linq;
using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

/// <summary>Copies every stored backup to an object store and keeps track of what has been copied.</summary>
public partial class OffsiteService : BackgroundService
{
    private readonly CenterRuntime _rt;
    private readonly LicenseService _license;
    private readonly SemaphoreSlim _busy = new(1, 1);
    private DateTime _pauseUntil = DateTime.MinValue;
    private DateTime _lastPrune = DateTime.MinValue;
    private DateTime _lastCheck = DateTime.MinValue;

    public OffsiteService(CenterRuntime rt, LicenseService license) { _rt = rt; _license = license; }

    private OffsiteConfig Cfg => _rt.Config.Offsite;
    /// <summary>
    /// With Kind "saint" the configured prefix is ignored.
    /// </summary>
    private string Root => VaultLayout.Root(Cfg.Kind == "saint" ? "" : Cfg.Prefix, _rt.Identity.NodeId);

    /// <summary>What this center is doing to the store right now, shown in the panel.</summary>
    public string Activity { get; private set; } = "";

    /// <summary>The LanmeLia server — where LanmeLia Storage is kept.</summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("LANMELIA_LICENSE_SERVER")?.Length > 0
            ? Environment.GetEnvironmentVariable("LANMELIA_LICENSE_SERVER")!
            : "https://license-server.example";

    /// <summary>
    /// A new store is made on every call. The cloud store reads the token and signature each time
    /// the delegate runs, so a renewed licence is used without reopening.
    /// </summary>
    public IObjectStore Open(OffsiteConfig c) => c.Kind == "saint"
        ? new VaultCloudStore(ServerUrl, () => (_rt.Config.License.Token, _rt.Config.License.Sig))
        : new S3Store(c.Endpoint, c.Region, c.Bucket, c.AccessKey, Secret.Unprotect(c.SecretProtected));

    // An immutable copy has to reach a point of no return: the S3 object version is sealed against
    // deletion, while the cloud gets a date the server itself refuses to end early.
    private static Task PutAsync(IObjectStore store, OffsiteConfig c, string key, byte[] data, DateTime until, CancellationToken ct)
    {
        // The cloud store is always locked. S3 is locked only when the last check found
        // object-lock.
        if (store is VaultCloudStore cloud) return cloud.PutLockedAsync(key, data, until, ct);
        if (c.LockState == "object-lock" && store is S3Store s3) return s3.PutLockedAsync(key, data, until, ct);
        return store.PutAsync(key, data, ct);                            // not immutable: an ordinary copy
    }

    public int PendingCount => _rt.Agents.Sum(a => a.History.Count(NeedsUpload));
    public long PendingBytes => _rt.Agents.Sum(a => a.History.Where(NeedsUpload).Sum(h => h.Bytes));
    public int StoredCount => _rt.Agents.Sum(a => a.History.Count(h => h.OffsiteOk));
    public long StoredBytes => _rt.Agents.Sum(a => a.History.Where(h => h.OffsiteOk).Sum(h => h.Bytes));

    /// <summary>
    /// Pruned records and records whose local file is gone are never uploaded.
    /// </summary>
    private static bool NeedsUpload(JobRecord h) =>
        h.Ok && !h.OffsiteAt.HasValue && !h.OffsitePruned && h.StoredPath != null && File.Exists(h.StoredPath);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Give the rest of the Center a few seconds to finish starting before hammering the store.
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // When disabled, licence-expired or paused, the loop still wakes every 20 seconds so
            // Kick or a config change takes effect quickly.
            if (Cfg.Enabled && !_license.Expired && DateTime.Now >= _pauseUntil)
            {
                // Only cancellation of this service's own token ends the loop. Any other
                // cancellation is handled as an ordinary failure.
                try { await RunOnceAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    // Log a state change, not every retry: a dead store would otherwise fill the log.
                    if (Cfg.LastError != e.Message) AppLog.Warn(L.F("Off-site copy: {0} — will retry", "Bản sao kho ngoài: {0} — sẽ thử lại", e.Message), "offsite");
                    Cfg.LastError = e.Message;
                    // A full vault does not drain on its own and a refused purchase will not start succeeding:
                    // hammering them every couple of minutes only fills the log. Wait until someone has moved
                    // something or bought space, and let an operator retry at any time with the button.
                    _pauseUntil = DateTime.Now.AddMinutes(e is QuotaExceededException or NotEntitledException ? 30 : 2);
                    _rt.SaveConfig();
                }
                finally { Activity = ""; }

                // The late check runs after both success and failure, since a failing store is
                // exactly when copies fall behind.
                try { await LateAlertAsync(); }
                catch (Exception e) { AppLog.Warn(e.Message, "offsite"); }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tell the operator, once a day, when the oldest backup that is still waiting to be copied is too old.
    /// It reads the age of what is actually waiting, not what happened most recently.</summary>
    private async Task LateAlertAsync()
    {
        // Min over nullable dates gives null when nothing is waiting.
        var oldest = _rt.Agents.SelectMany(a => a.History.Where(NeedsUpload)).Select(h => (DateTime?)h.Time).Min();
        // The reminder stamp is cleared only when nothing is waiting at all. A backlog younger
        // than 6 hours keeps it, so the daily spacing survives a short catch-up.
        if (oldest == null || (DateTime.Now - oldest.Value).TotalHours < 6) { if (oldest == null && Cfg.LateAlertAt != null) { Cfg.LateAlertAt = null; _rt.SaveConfig(); } return; }
        if (Cfg.LateAlertAt is { } t && (DateTime.Now - t).TotalHours < 24) return;     // one reminder a day while it stays late
        // The stamp is saved before sending, so the 24 hours count from this attempt.
        Cfg.LateAlertAt = DateTime.Now; _rt.SaveConfig();
        await _rt.AlertAsync(L.F("The off-site immutable copy is behind: {0} backup(s) since {1} are not copied yet. Last error: {2}",
            "Bản sao bất biến ở kho ngoài đang chậm: {0} bản từ {1} chưa được chép. Lỗi gần nhất: {2}",
            PendingCount, Fmt.Dt(oldest.Value), Cfg.LastError));
    }

    /// <summary>Try now instead of waiting for the next pass.</summary>
    public void Kick() => _pauseUntil = DateTime.MinValue;

    internal async Task RunOnceAsync(CancellationToken ct)
    {
        // A fetch or rebuild in progress holds _busy, and this pass waits for it.
        await _busy.WaitAsync(ct);
        try
        {
            var c = Cfg;
            // Check the lock whenever the result is uncertain, and at least once a day whatever it says:
            // removing the lock from the store silently is exactly what this is meant to notice.
            if (c.LockState == "" || (DateTime.Now - _lastCheck).TotalHours >= 24)
            {
                // This is stamped before the check, so a failed check is not repeated for 24 hours
                // unless LockState is still empty.
                _lastCheck = DateTime.Now;
                var before = c.LockState;
                var (ok, msg) = await CheckAsync(c, ct);
                if (!ok) throw new IOException(msg);
                // Only a move from a locked state to "deletable" raises the alert. A first check
                // that finds "deletable" from an empty state stays quiet.
                if (before is "object-lock" or "refuses-delete" && c.LockState == "deletable")
                {
                    AppLog.Warn(L.T("Off-site store: objects can be deleted again — the lock was removed on the store side", "Kho ngoài: lại xoá được đối tượng — khoá đã bị gỡ ở phía kho"), "offsite");
                    await _rt.AlertAsync(L.T("WARNING: the off-site store no longer refuses deletes — its lock was removed. Check who changed the bucket settings.",
                        "CẢNH BÁO: kho ngoài không còn từ chối xoá — khoá đã bị gỡ. Hãy kiểm tra ai đã đổi cài đặt bucket."));
                }
                _rt.SaveConfig();
            }
            var store = Open(c);

            foreach (var agent in _rt.Agents)
            {
                // The settings snapshot goes first whenever the plan has changed since the last one was stored.
                if (agent.Confirmed && agent.OffsiteSnapshotVersion != agent.Plan.Version)
                    await PushSnapshotAsync(store, c, agent, ct);

                // Oldest first, so a full backup is on the store before the files that depend on it.
                foreach (var job in agent.History.Where(NeedsUpload).OrderBy(h => h.JobId).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    await PushJobAsync(store, c, agent, job, ct);
                }
            }

            // The error is cleared only after the whole pass has uploaded without throwing.
            if (c.LastError.Length > 0) { c.LastError = ""; _rt.SaveConfig(); }

            // Pruning runs at most every 6 hours, after the uploads. It is stamped first, so a
            // failing prune is not retried sooner.
            if ((DateTime.Now - _lastPrune).TotalHours >= 6) { _lastPrune = DateTime.Now; await PruneAsync(store, c, ct); }
        }
        finally { _busy.Release(); }
    }

    private async Task PushJobAsync(IObjectStore store, OffsiteConfig c, AgentRecord a, JobRecord job, CancellationToken ct)
    {
        var path = job.StoredPath!;
        var size = new FileInfo(path).Length;

        // The file in storage may have been modified since it was written there (ransomware or a disk fault);
        // copying the modified bytes off-site would spread the damage. Check before copying.
        if (!string.IsNullOrEmpty(job.Sha256))
        {
            Activity = L.F("Checking #{0} before copying", "Kiểm tra #{0} trước khi chép", job.JobId);
            // Only a recorded checksum is verified. A job with none is copied unchecked.
            var now = await Util.Sha256FileAsync(path, ct);
            if (!now.Equals(job.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Setting the pruned mark takes the job out of NeedsUpload for good, so the
                // mismatch is reported once, not on every pass.
                job.OffsitePruned = true; // never copy a damaged file off-site
                job.Flag = L.T("the stored file changed after it was received", "file trong kho đã bị thay đổi sau khi nhận");
                _rt.SaveAgent(a);
                AppLog.Error(L.F("{0} #{1}: the stored backup no longer matches its checksum — not copied off-site", "{0} #{1}: file backup trong kho không còn khớp mã kiểm — không chép ra kho ngoài", a.Name, job.JobId), "offsite");
                await _rt.AlertAsync(L.F("WARNING: backup #{0} of {1} was modified on the Center's disk after it was received. Files in the storage folder may be getting encrypted or the disk is failing — check the Center machine now.",
                    "CẢNH BÁO: bản #{0} của {1} đã bị thay đổi trên đĩa của Center sau khi nhận. File trong thư mục kho có thể đang bị mã hoá, hoặc ổ đĩa đang hỏng — kiểm tra máy Center ngay.", job.JobId, a.Name));
                return;
            }
        }

        // The lock is never shorter than one day. LockDays 0 gives now + 1 day, and LockDays 30
        // gives now + 30 days, both in UTC.
        var until = DateTime.UtcNow.AddDays(Math.Max(1, c.LockDays));
        var jobBase = VaultLayout.JobBase(Root, a.Id, job);
        // Parts already in the store from an earlier attempt are skipped, so an interrupted copy only sends
        // what is missing. An immutable object cannot be replaced, so "missing" is checked per object.
        var parts = VaultLayout.PartCount(size);
        // Read a buffer's worth at a time until it is full or the file ends. A single Read returning fewer bytes
        // than asked is not the end of the file, and would leave a part shorter than it should be.
        var buf = new byte[16 * 1024 * 1024];
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        for (var i = 0; i < parts; i++)
        {
            ct.ThrowIfCancellationRequested();
            int read; int n = 0;
            while (n < buf.Length && (read = await fs.ReadAsync(buf.AsMemory(n, buf.Length - n), ct)) > 0) n += read;
            var key = VaultLayout.Part(jobBase, i);
            Activity = L.F("{0} #{1} · part {2}/{3}", "{0} #{1} · phần {2}/{3}", a.Name, job.JobId, i + 1, parts);
            _rt.Notify();  // the panel reads these fields on its own clock; nothing is refreshed without being told
            // The file is read before the existence check, so a skipped part still moves the
            // stream forward and the next part starts at the right offset.
            if (await store.ExistsAsync(key, ct)) continue;
            // A full buffer is passed as it is and a short final part is copied to its exact
            // length. buf is overwritten by the next read, so the put is awaited before the loop
            // continues.
            await PutAsync(store, c, key, n == buf.Length ? buf : buf.AsSpan(0, n).ToArray(), until, ct);
        }

        // The index is what lets a Center that lost its data find the backup again. It is uploaded last, after
        // every part it describes. The status the agent sent is kept; the local path and the off-site
        // marks are dropped.
        var dto = JsonStore.Deserialize<JobRecord>(JsonStore.Serialize(job));
        dto.StoredPath = null;
        dto.OffsiteAt = null;
        dto.OffsiteLockUntil = null;
        var idx = new VaultIndex { AgentId = a.Id, AgentName = a.Name, Job = dto, Size = size, Sha256 = job.Sha256 ?? "", Parts = parts, LockUntil = until };
        var idxKey = VaultLayout.Index(jobBase);
        // An index left by an earlier attempt is kept, since an immutable object cannot be
        // replaced.
        if (!await store.ExistsAsync(idxKey, ct))
            await PutAsync(store, c, idxKey, SignedBlob.Pack(_rt.Identity, System.Text.Encoding.UTF8.GetBytes(JsonStore.Serialize(idx))), until, ct);

        // The off-site marks are set only after every part and the index are stored. An
        // interrupted copy still passes NeedsUpload and is resumed on the next pass.
        job.OffsiteAt = DateTime.Now;
        job.OffsiteParts = parts;
        // until is UTC, but the record keeps local time. It is null when the store is not
        // immutable.
        job.OffsiteLockUntil = c.Immutable ? until.ToLocalTime() : null;
        c.LastOkAt = DateTime.Now;
        _rt.SaveAgent(a);
        _rt.SaveConfig();
        AppLog.Ok(c.Immutable
            ? L.F("{0} #{1}: copied off-site ({2}), locked until {3}", "{0} #{1}: đã chép ra kho ngoài ({2}), khoá tới {3}", a.Name, job.JobId, Util.FormatBytes(size), Fmt.D(job.OffsiteLockUntil))
            : L.F("{0} #{1}: copied off-site ({2}) — the store still allows deletes", "{0} #{1}: đã chép ra kho ngoài ({2}) — kho vẫn cho xoá", a.Name, job.JobId, Util.FormatBytes(size)), "offsite");
    }

    // ---------------------------------------------------------------- config snapshot

    /// <summary>The agent's settings for restore: no history, no commands, encrypted for the Center.</summary>
    public byte[] BuildSnapshot(AgentRecord a)
    {
        // Same deep copy as in PushJobAsync: the fields cleared below belong to the copy only.
        var copy = JsonStore.Deserialize<AgentRecord>(JsonStore.Serialize(a));
        copy.History = [];
        copy.RestoreHistory = [];
        copy.PendingCommands = [];
        copy.PreparedChains = new(); copy.PreparedDir = null; copy.PrepareStatus = ""; copy.PreparedDataTime = null;
        // What the agent said it was: its last version, OS and name. This is how a Center that has lost every
        // agent learns what actually ran there — the name the operator typed is not the name the machine used.
        copy.Status = new AgentStatus { Name = a.Status.Name, DbVersion = a.Status.DbVersion, Os = a.Status.Os, AgentVersion = a.Status.AgentVersion };

        var tmp = Path.Combine(_rt.IncomingDir(), "snap_" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(tmp, JsonStore.Serialize(copy));
            // BuildSnapshot is synchronous and blocks until encryption ends. PushSnapshotAsync
            // runs it on the thread pool.
            Task.Run(() => EnvelopeCrypto.EncryptFileAsync(tmp, tmp + ".e", _rt.Identity.DhPub)).GetAwaiter().GetResult();
            return SignedBlob.Pack(_rt.Identity, File.ReadAllBytes(tmp + ".e"));
        }
        finally
        {
            try { File.Delete(tmp); File.Delete(tmp + ".e"); } catch { }
        }
    }

    public AgentRecord? OpenSnapshot(byte[] packed)
    {
        // A blob whose signature does not open returns null before any file is written.
        var env = SignedBlob.Open(_rt.Identity.SignPub, packed);
        if (env == null) return null;

        var tmp = Path.Combine(_rt.IncomingDir(), "snap_" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(tmp + ".e", env);
            Task.Run(() => EnvelopeCrypto.DecryptFileAsync(tmp + ".e", tmp, _rt.Identity)).GetAwaiter().GetResult();
            // Any failure to decrypt or parse returns null, and callers skip that snapshot.
            return JsonStore.Deserialize<AgentRecord>(File.ReadAllText(tmp));
        }
        catch { return null; }
        finally
        {
            try { File.Delete(tmp); File.Delete(tmp + ".e"); } catch { }
        }
    }

    private async Task PushSnapshotAsync(IObjectStore store, OffsiteConfig c, AgentRecord a, CancellationToken ct)
    {
        var packed = await Task.Run(() => BuildSnapshot(a), ct);
        var until = DateTime.UtcNow.AddDays(Math.Max(1, c.LockDays));
        // The key carries the UTC time, so every push is a new object and none is ever
        // overwritten.
        await PutAsync(store, c, VaultLayout.Snapshot(Root, a.Id, DateTime.UtcNow), packed, until, ct);
        // The version is recorded only after the put succeeds, so a failed push is retried on the
        // next pass.
        a.OffsiteSnapshotVersion = a.Plan.Version;
        _rt.SaveAgent(a);
    }

    // ---------------------------------------------------------------- restoring from the off-site store

    /// <summary>Download one backup from the off-site store when this Center no longer has it locally.
    /// Returns whether it is now on the Center, and a message.</summary>
    public async Task<(bool ok, string message)> FetchAsync(string agentId, int jobId, CancellationToken ct = default)
    {
        var a = _rt.GetAgent(agentId);
        var job = a?.History.FirstOrDefault(h => h.JobId == jobId);
        if (a == null || job == null || !job.OffsiteOk)
            return (false, L.T("This backup has no off-site copy", "Bản này không có bản sao ở kho ngoài"));
        if (job.StoredPath != null && File.Exists(job.StoredPath)) return (true, L.T("Already on the Center", "Đã có trên Center"));

        // The lock is taken after the early returns, so those paths never hold it.
        await _busy.WaitAsync(ct);
        // Every download lands in a temporary file first, so a failed fetch cannot leave a partially filled
        // file where the rest of the chain expects one.
        var tmp = Path.Combine(_rt.IncomingDir(), $"fetch_{a.Id}_{job.JobId:00000}.part");
        try
        {
            var store = Open(Cfg);
            var jobBase = VaultLayout.JobBase(Root, a.Id, job);
            var oldest = await OldestVersionsAsync(store, jobBase, ct);
            await using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                // At least one part is read even when OffsiteParts is 0.
                for (var i = 0; i < Math.Max(1, job.OffsiteParts); i++)
                {
                    Activity = L.F("Fetching {0} #{1} · part {2}/{3}", "Lấy về {0} #{1} · phần {2}/{3}", a.Name, job.JobId, i + 1, job.OffsiteParts);
                    _rt.Notify();
                    // A missing part aborts the fetch, and the temporary file is deleted in
                    // finally.
                    var got = await GetAsync(store, oldest, VaultLayout.Part(jobBase, i), ct) ?? throw new IOException(L.F("part {0} is missing in the off-site store", "thiếu phần {0} ở kho ngoài", i + 1));
                    await stream.WriteAsync(got, ct);
                }
            }

            // A copy off the store is not more trustworthy than one received: nothing may be put back under the
            // chain's name if it does not match its checksum and is not encrypted for this Center.
            var hash = await Util.Sha256FileAsync(tmp, ct);
            // The checksum is compared only when one was recorded. The envelope check below always
            // runs.
            if (!string.IsNullOrEmpty(job.Sha256) && !hash.Equals(job.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException(L.T("the off-site copy does not match the checksum recorded when the backup was received", "bản ở kho ngoài không khớp mã kiểm ghi lúc nhận backup"));
            if (!await EnvelopeCrypto.IsEnvelopeForAsync(tmp, _rt.Identity, ct)) throw new IOException(L.T("the off-site copy was not encrypted for this Center's key", "bản ở kho ngoài không được mã hoá cho khoá của Center này"));

            var dest = Path.Combine(_rt.AgentDir(a.Id), Path.GetFileName(jobBase));
            // An existing file at the destination is replaced.
            File.Move(tmp, dest, true);
            job.StoredPath = dest;
            job.Message = job.Message.Replace(L.T(" · deleted by retention policy", " · đã xoá theo chính sách lưu trữ"), "") + L.T(" · fetched back from the off-site store", " · lấy lại từ kho ngoài");
            _rt.SaveAgent(a);
            AppLog.Ok(L.F("{0} #{1}: fetched back from the off-site store", "{0} #{1}: đã lấy lại từ kho ngoài", a.Name, job.JobId), "offsite");
            return (true, "OK");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Error(L.F("{0} #{1}: could not fetch from the off-site store", "{0} #{1}: không lấy được từ kho ngoài", a.Name, job.JobId), e, "offsite");
            return (false, e.Message);
        }
        finally
        {
            // After a successful move the temporary file is already gone. File.Delete does not
            // throw for a missing file.
            try { File.Delete(tmp); } catch { }
            Activity = "";
            _busy.Release();
            _rt.Notify();
        }
    }

    /// <summary>For each chain, fetch the latest full and every backup after it that this Center only has at its
    /// offsite store. Returns how many backups were brought back, and the first error if any.</summary>
    public async Task<(int fetched, string error)> FetchLatestAsync(string agentId, CancellationToken ct = default)
    {
        var a = _rt.GetAgent(agentId);
        if (a == null) return (0, "");
        var fetched = 0;
        // The chain being rebuilt needs its full and every differential after it, local or not.
        foreach (var chain in a.History.Where(h => h.Ok && h.OffsiteOk).GroupBy(h => h.Chain).ToList())
        {
            // This is the last full in history order. RebuildAsync keeps history sorted by JobId.
            var full = chain.LastOrDefault(h => h.Kind == BackupKind.Full);
            if (full == null) continue;
            // ">=" includes the full itself.
            foreach (var h in chain.Where(h => h.JobId >= full.JobId).OrderBy(h => h.JobId).ToList())
            {
                if (h.StoredPath != null && File.Exists(h.StoredPath)) continue;
                // FetchAsync takes _busy for each job. This method must not hold it itself,
                // because SemaphoreSlim is not reentrant and it would wait on itself. An upload
                // pass can run between two fetches.
                var (ok, msg) = await FetchAsync(agentId, h.JobId, ct);
                // It stops at the first failure and reports how many were fetched before it.
                if (!ok) return (fetched, msg);
                fetched++;
            }
        }
        return (fetched, "");
    }

    // ---------------------------------------------------------------- rebuilding after losing the data

    /// <summary>Rebuild this Center's knowledge of its agents from what is in the off-site store — the same thing
    /// it could see if the disk had been replaced. Files are not copied; they can be fetched back afterwards.</summary>
    public async Task<(int agents, int backups, string error)> RebuildAsync(CancellationToken ct = default)
    {
        await _busy.WaitAsync(ct);
        try
        {
            Activity = L.T("Reading the off-site store…", "Đang đọc kho ngoài…");
            _rt.Notify();
            var store = Open(Cfg);
            var prefix = Root + "a/";
            // What restore will read is the oldest copy of each object, not whatever the latest write put there:
            // a replay of an agent that lost its database reuses the same set keys with new contents, and indexing
            // from those alone makes the rebuilt Center look at versions nothing on the store can be opened as.
            var oldest = await OldestVersionsAsync(store, prefix, ct);
            // The set joins every key that has a live version with the current listing, so an
            // object hidden by a delete marker still appears.
            var keys = new HashSet<string>(oldest.Keys, StringComparer.Ordinal);
            await foreach (var f in store.ListAsync(prefix, ct)) keys.Add(f.Key);

            int agents = 0, backups = 0;
            // Grouping is by the first path segment after the prefix: prefix + "abc/…" groups
            // under "abc".
            foreach (var group in keys.Where(k => k.Length > prefix.Length).GroupBy(k => k[prefix.Length..].Split('/')[0]))
            {
                var id = group.Key;
                var a = _rt.GetAgent(id);

                // An agent unknown to this Center: take the newest settings snapshot that opens and belongs to it,
                // and start from that.
                if (a == null)
                {
                    // Descending key order is taken as newest snapshot first.
                    foreach (var cfgKey in group.Where(k => k.EndsWith(".cfg")).OrderByDescending(k => k))
                    {
                        var data = await GetAsync(store, oldest, cfgKey, ct);
                        if (data == null) continue;
                        var opened = OpenSnapshot(data);
                        if (opened != null && opened.Id == id) { a = opened; break; }
                    }
                    if (a == null) continue;
                    // Matching the plan version stops the snapshot from being pushed again at
                    // once.
                    a.LastSeen = null; a.OffsiteSnapshotVersion = a.Plan.Version; // back online once it talks again
                    agents++;
                }

                // Oldest first, so a differential is recorded after the full it continues from.
                foreach (var idxKey in group.Where(k => k.EndsWith(".idx")).OrderBy(k => k))
                {
                    var data = await GetAsync(store, oldest, idxKey, ct);
                    var blob = data == null ? null : SignedBlob.Open(_rt.Identity.SignPub, data);
                    var idx = blob == null ? null : JsonStore.Deserialize<VaultIndex>(System.Text.Encoding.UTF8.GetString(blob));
                    // Indexes that do not open with this Center's key, or that name another agent,
                    // are skipped.
                    if (idx == null || idx.AgentId != id) continue;

                    // A backup already known stays as it is: its local copy is never overwritten by the index.
                    var existing = a.History.FirstOrDefault(h => h.JobId == idx.Job.JobId);
                    if (existing == null)
                    {
                        existing = idx.Job;
                        existing.StoredPath = null;                     // no longer on this Center's disk
                        a.History.Add(existing);
                        backups++;
                    }
                    // A second rebuild must not change the dates (they are shown as fact), and a backup that had no
                    // off-site mark yet loses its pruned mark too.
                    if (existing.OffsiteAt == null)
                    {
                        existing.OffsiteAt = DateTime.Now;
                        existing.OffsiteParts = idx.Parts;
                        existing.OffsiteLockUntil = Cfg.Immutable ? idx.LockUntil.ToLocalTime() : null;
                        existing.OffsitePruned = false;
                    }
                }
                a.History = a.History.OrderBy(h => h.JobId).ToList();
                // Each agent is saved as soon as it is done, so agents finished before a later
                // error stay rebuilt.
                _rt.SaveAgent(a);
            }
            Audit.Write("rebuild", $"{agents} agent(s), {backups} backup(s) · {Cfg.Label}");
            return (agents, backups, "");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (0, 0, e.Message);
        }
        finally { Activity = ""; _busy.Release(); _rt.Notify(); }
    }

    /// <summary>For each object in a versioned bucket, the version that was there first — the one its lock was
    /// taken on when it was written. Empty for a store that is not versioned, where "latest" and "as written"
    /// are the same thing.</summary>
    private static async Task<Dictionary<string, string>> OldestVersionsAsync(IObjectStore store, string prefix, CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (store is not S3Store s3) return map;
        // Delete markers are left out, and the earliest Modified version wins.
        foreach (var group in (await s3.ListVersionsAsync(prefix, ct)).Where(v => !v.DeleteMarker).GroupBy(v => v.Key))
            map[group.Key] = group.OrderBy(v => v.Modified).First().VersionId;
        return map;
    }

    /// <summary>
    /// It falls back to the latest object when no version is known for the key.
    /// </summary>
    private static Task<byte[]?> GetAsync(IObjectStore store, Dictionary<string, string> oldest, string key, CancellationToken ct)
        => store is S3Store s3 && oldest.TryGetValue(key, out var vid) ? s3.GetVersionAsync(key, vid, ct) : store.GetAsync(key, ct);
}

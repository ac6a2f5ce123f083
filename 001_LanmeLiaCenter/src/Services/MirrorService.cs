/*
 * Keeps standby copies of backups across two Centers. On the main side it answers pairing requests
 * with a one-time code, lists confirmed agents with their config snapshots and stored jobs, and
 * serves each backup file. On the standby side it pairs with a main Center, then a background loop
 * pulls that list every five minutes. It downloads missing files in chunks, checks their SHA-256,
 * and prunes expired copies. Once this machine holds the main Center's node identity, TakeOver
 * moves the copies into the live agent store. Pairing and sync results are persisted through the
 * shared CenterRuntime config.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Hosting;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

public class MirrorService : BackgroundService
{
    private readonly CenterRuntime _rt;
    private readonly LicenseService _license;
    private readonly OffsiteService _offsite;
    private readonly PrepareService _prepare;
    /// <summary>
    /// Used for index and chunk downloads with a three-minute timeout; PairWithCenterAsync builds
    /// its own client with a shorter timeout.
    /// </summary>
    private readonly SignedClient _client;
    /// <summary>
    /// Counts failed pairing proofs against the current Code; NewCode resets it.
    /// </summary>
    private int _wrong;

    // Ảnh chụp (base64) của mỗi agent được nhớ theo phiên bản kế hoạch, chỉ dựng lại khi kế hoạch đổi.
    private readonly ConcurrentDictionary<string, (long Version, string Snapshot)> _snapshots = new();
    /// <summary>
    /// Human-readable progress text for the UI; SyncAsync sets it and ExecuteAsync clears it after
    /// each source.
    /// </summary>
    public string Activity { get; private set; } = "";
    /// <summary>
    /// Time of the next sync round; DateTime.MinValue means a round is due on the next 15-second
    /// tick.
    /// </summary>
    private DateTime _next = DateTime.MinValue;
    /// <summary>
    /// Shared by all sources, so at most one stale-sync alert goes out per 24 hours in total, not
    /// one per source.
    /// </summary>
    private DateTime _lastAlert = DateTime.MinValue;
    // File lấy về nhưng sai checksum được nhớ lại, không tải lại trong 6 giờ.
    private readonly ConcurrentDictionary<string, DateTime> _bad = new();
    /// <summary>
    /// Problem texts already alerted on; an identical text is not alerted again, and entries are
    /// never removed here.
    /// </summary>
    private readonly HashSet<string> _reported = new();
    // HandlePair có thể chạy đồng thời trên nhiều luồng; _wrong/Code được kiểm và đổi trong cùng một khoá.
    private readonly object _pairGate = new();

    public MirrorService(CenterRuntime rt, LicenseService license, OffsiteService offsite, PrepareService prepare)
    {
        _rt = rt; _license = license; _offsite = offsite; _prepare = prepare;
        _client = new SignedClient(rt.Identity, TimeSpan.FromMinutes(3));
    }

    // ── Center này đứng ra là kho dự phòng của máy khác ───────────────
    public string? Code { get; private set; }
    public DateTime CodeExpires { get; private set; }
    public bool CodeValid => Code != null && DateTime.Now < CodeExpires;

    /// <summary>
    /// Issues a fresh pairing code valid for Pairing.CodeLifetime and clears the wrong-attempt
    /// counter so the new code starts with a full allowance.
    /// </summary>
    public string NewCode()
    {
        _wrong = 0;
        Code = Pairing.NewCode();
        CodeExpires = DateTime.Now + Pairing.CodeLifetime;
        _rt.Notify();
        return Code;
    }

    /// <summary>
    /// Only confirmed peers are returned, so a machine that paired but was never confirmed through
    /// Confirm gets null.
    /// </summary>
    public PeerInfo? PeerOf(string? id) =>
        _rt.Config.MirrorPeers.FirstOrDefault(m => m.Confirmed && m.Peer.NodeId == id)?.Peer;

    /// <summary>
    /// Validates shape before taking the lock: role must be "mirror", protocol at least 2, node ID
    /// 16 chars, both public keys 60–400 chars, nonce accepted and proof at most 100 chars. Only
    /// then is the code-derived key checked.
    /// </summary>
    public PairResponse HandlePair(PairRequest req, string remote)
    {
        if (req.Role != "mirror")
            return new PairResponse { Ok = false, Message = L.T("Wrong role", "Sai vai trò") };
        if (req.Protocol < 2)
            return new PairResponse { Ok = false, Message = L.T("The standby Center runs an older version", "Center dự phòng đang chạy bản cũ") };
        if (req.Peer.NodeId.Length != 16 || req.Peer.SignPub.Length is < 60 or > 400 || req.Peer.DhPub.Length is < 60 or > 400
            || !Pairing.NonceOk(req.Nonce) || req.Proof.Length > 100)
            return new PairResponse { Ok = false, Message = L.T("Malformed pairing request", "Yêu cầu ghép cặp sai định dạng") };

        byte[] key;
        lock (_pairGate)
        {
        if (!CodeValid)
            return new PairResponse { Ok = false, Message = L.T("The code has expired — create a new one on the main Center", "Mã đã hết hạn — tạo mã mới trên Center chính") };
        key = Pairing.DeriveKey(Code!, req.Nonce);
        // The proof binds the role, the peer's keys and its nonce to the code-derived key, so a
        // request built without the code fails here.
        if (!Pairing.ProofEquals(Pairing.RequestProof(key, req.Role, req.Peer, req.Nonce), req.Proof))
        {
            // Sai 5 lần thì mã bị huỷ.
            if (++_wrong >= 5) Code = null;
            AppLog.WarnLimited("mirror-pair:" + remote, L.F("Standby pairing attempt with a wrong code from {0}", "Ghép Center dự phòng sai mã từ {0}", remote), "mirror", 5);
            return new PairResponse { Ok = false, Message = L.T("Wrong pairing code", "Sai mã ghép cặp") };
        }
        // Rejects a peer whose claimed node ID is not the one derived from its signing key, even
        // when the code was right.
        if (NodeIdentity.IdFromSignPub(req.Peer.SignPub) != req.Peer.NodeId)
            return new PairResponse { Ok = false, Message = L.T("Machine ID does not match its key", "Mã máy không khớp khoá") };
        Code = null;   // một mã chỉ ghép được MỘT máy
        }   // hết khoá — phần dưới không đụng tới _wrong/Code

        req.Peer.Name = AppLog.Clean(req.Peer.Name, 64);
        var me = _rt.Identity.ToPeer(_rt.Config.Name);
        var nonce = Pairing.NewNonce();
        var confirm = Pairing.ConfirmCode(key, me, req.Peer);
        // Any earlier entry for the same node is replaced, so re-pairing one machine leaves a
        // single, unconfirmed record.
        _rt.Config.MirrorPeers.RemoveAll(m => m.Peer.NodeId == req.Peer.NodeId);
        // The new peer stays unconfirmed until Confirm is called, so PeerOf ignores it until then.
        _rt.Config.MirrorPeers.Add(new MirrorPeer { Peer = req.Peer, PairedAt = DateTime.Now, ConfirmCode = confirm, Confirmed = false });
        _rt.SaveConfig();
        Audit.Write("mirror-paired", $"{req.Peer.Name} ({remote}) · {confirm}");
        // The response proof covers this machine's peer info, a new nonce and both request fields.
        // PairWithCenterAsync recomputes it on the standby and derives the same confirm code,
        // ConfirmCode(key, main, standby), for the two sides to compare.
        return new PairResponse { Ok = true, Peer = me, Nonce = nonce, ConfirmCode = confirm,
            Proof = Pairing.ResponseProof(key, me, nonce, req.Peer, req.Nonce) };
    }

    /// <summary>
    /// Unknown or already-confirmed node IDs are ignored, so repeated calls save and audit only
    /// once.
    /// </summary>
    public void Confirm(string nodeId)
    {
        var m = _rt.Config.MirrorPeers.FirstOrDefault(x => x.Peer.NodeId == nodeId);
        if (m == null || m.Confirmed) return;
        m.Confirmed = true;
        _rt.SaveConfig();
        Audit.Write("mirror-confirmed", m.Peer.Name);
    }

    // ── Mặt phát: Center chính KÉO bản dự phòng từ đây ────────────────
    public MirrorIndex BuildIndex(string? mirrorId)
    {
        // Calling this doubles as a heartbeat: the requesting mirror's LastSeen is refreshed.
        var mirror = _rt.Config.MirrorPeers.FirstOrDefault(x => x.Peer.NodeId == mirrorId);
        if (mirror != null) mirror.LastSeen = DateTime.Now;
        var idx = new MirrorIndex { CenterName = _rt.Config.Name };
        foreach (var a in _rt.Agents.Where(x => x.Confirmed))
        {
            // The cached Base64 snapshot is reused while the agent's plan version is unchanged; a
            // new version rebuilds and overwrites the cache entry.
            var snap = _snapshots.TryGetValue(a.Id, out var hit) && hit.Version == a.Plan.Version
                ? hit.Snapshot : null;
            if (snap == null)
            {
                snap = Convert.ToBase64String(_offsite.BuildSnapshot(a));
                _snapshots[a.Id] = (a.Plan.Version, snap);
            }
            var ma = new MirrorAgent { Id = a.Id, Name = a.Name, Snapshot = snap };
            // Only successful jobs whose file still exists on disk are advertised, matching what
            // FileOf will later serve.
            foreach (var h in a.History.Where(h => h.Ok && h.StoredPath != null && File.Exists(h.StoredPath)))
            {
                // A serialize/deserialize round trip copies the record, so changing StoredPath
                // below leaves the agent's own history untouched; the mirror only ever sees a bare
                // file name.
                var j = JsonStore.Deserialize<JobRecord>(JsonStore.Serialize(h))!;
                j.StoredPath = Path.GetFileName(h.StoredPath);
                // Thông tin lưu ngoại tuyến chỉ thuộc về Center chính.
                j.OffsiteAt = null; j.OffsiteLockUntil = null;
                ma.Jobs.Add(j);
            }
            idx.Agents.Add(ma);
        }
        return idx;
    }

    /// <summary>File .sbe của một bản sao lưu, hoặc null nếu không còn.</summary>
    public string? FileOf(string agentId, int jobId)
    {
        // Looks up only successful jobs; a missing agent, job or file yields null.
        var path = _rt.GetAgent(agentId)?.History.FirstOrDefault(h => h.JobId == jobId && h.Ok)?.StoredPath;
        return path != null && File.Exists(path) ? path : null;
    }

    // ── Mặt nhận ──────────────────────────────────────────────────────
    /// <summary>Bản dự phòng nằm trong thư mục riêng _mirror của kho, không trộn với file backup của các agent trên máy này.</summary>
    public string SourceDir(MirrorSource s)
    {
        // One folder per main Center, keyed by its sanitized node ID; it is created on every call,
        // so callers can use it directly.
        var dir = Path.Combine(_rt.Config.StoragePath, "_mirror", Util.SafeFileName(s.Peer.NodeId));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Runs on the standby. It normalizes the URL, proves knowledge of the code, and verifies the
    /// main Center's response proof and identity. Only then does it store the source. On success it
    /// returns the confirm code instead of a message.
    /// </summary>
    public async Task<(bool Ok, string Message)> PairWithCenterAsync(string url, string code, int keepDays, CancellationToken ct)
    {
        url = url.Trim();
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "http://" + url;
        if (!url[(url.IndexOf("://") + 3)..].Contains(':')) url += ":8721";
        var me = _rt.Identity.ToPeer(_rt.Config.Name);
        var nonce = Pairing.NewNonce();
        // Key derivation runs on a thread-pool thread via Task.Run rather than on the caller's
        // thread.
        var key = await Task.Run(() => Pairing.DeriveKey(Pairing.Normalize(code), nonce), ct);
        var req = new PairRequest { Role = "mirror", Peer = me, Nonce = nonce, Proof = Pairing.RequestProof(key, "mirror", me, nonce) };
        try
        {
            var client = new SignedClient(_rt.Identity, TimeSpan.FromSeconds(20));
            var res = await client.PostPlainAsync<PairResponse>(url, "/api/v1/mirror/pair", req, ct);
            if (res is not { Ok: true }) return (false, res?.Message ?? L.T("The main Center did not respond", "Center chính không phản hồi"));
            if (!Pairing.ProofEquals(Pairing.ResponseProof(key, res.Peer, res.Nonce, me, nonce), res.Proof))
                return (false, L.T("The main Center returned an invalid proof — possible impersonation, cancelled", "Center chính trả lời sai bằng chứng — có thể bị giả mạo, đã huỷ"));
            if (NodeIdentity.IdFromSignPub(res.Peer.SignPub) != res.Peer.NodeId)
                return (false, L.T("Machine ID does not match its key", "Mã máy không khớp khoá"));
            // Refuses pairing with itself, which ExecuteAsync would skip anyway.
            if (res.Peer.NodeId == _rt.Identity.NodeId)
                return (false, L.T("That is this machine itself", "Đó chính là máy này"));
            var confirm = Pairing.ConfirmCode(key, res.Peer, me);
            _rt.Config.MirrorSources.RemoveAll(s => s.Peer.NodeId == res.Peer.NodeId);
            _rt.Config.MirrorSources.Add(new MirrorSource
            { Url = url, Peer = res.Peer, ConfirmCode = confirm, PairedAt = DateTime.Now, KeepDays = Math.Clamp(keepDays, 1, 3650) });
            _rt.SaveConfig();
            Audit.Write("mirror-source-added", $"{res.Peer.Name} ({url}) · {confirm}");
            return (true, confirm);
        }
        catch (Exception ex)
        {
            return (false, L.F("Cannot reach the main Center: {0}", "Không gọi được Center chính: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Only the config entry is removed; files already downloaded under SourceDir are left on disk.
    /// </summary>
    public void RemoveSource(string nodeId)
    {
        if (_rt.Config.MirrorSources.RemoveAll(s => s.Peer.NodeId == nodeId) > 0)
        {
            _rt.SaveConfig(); Audit.Write("mirror-source-removed", nodeId);
        }
    }

    /// <summary>
    /// Makes the next 15-second tick of ExecuteAsync start a round immediately instead of waiting
    /// out the five minutes.
    /// </summary>
    public void Kick() => _next = DateTime.MinValue;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Waits 8 seconds after start before the first round; cancellation during that wait ends
        // the service quietly.
        try { await Task.Delay(TimeSpan.FromSeconds(8), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            if (DateTime.Now >= _next && !_license.Expired)
            {
                _next = DateTime.Now.AddMinutes(5);   // mỗi 5 phút
                // Iterates a copy of the list so pairing or removal during the awaits below cannot
                // break the enumeration.
                foreach (var s in _rt.Config.MirrorSources.ToList())
                {
                    if (s.Peer.NodeId == _rt.Identity.NodeId) continue;   // không đồng bộ từ chính máy này
                    try
                    {
                        await SyncAsync(s, ct);
                        // LastSync moves only on success, so it records the last good sync that
                        // the 24-hour alert below measures from.
                        s.LastError = ""; s.LastSync = DateTime.Now;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception ex)
                    {
                        // An error text beginning with "401" is shown as waiting for confirmation
                        // on the main Center instead of the raw message.
                        var msg = ex.Message.StartsWith("401")
                            ? L.T("waiting for the main Center to confirm this standby (compare the 6-digit code there)", "chờ Center chính xác nhận máy dự phòng này (đối chiếu mã 6 số ở đó)")
                            : ex.Message;
                        if (s.LastError != msg)   // chỉ ghi nhật ký khi lỗi đổi
                            AppLog.Warn(L.F("Standby copy of {0}: {1}", "Bản dự phòng của {0}: {1}", s.Peer.Name, msg), "mirror");
                        s.LastError = msg;
                        // Một Center KHÁC kêu: Center chính mà chết cũng không kêu được.
                        // Không kêu khi chưa từng đồng bộ được lần nào.
                        if (s.LastSync is { } ok && (DateTime.Now - ok).TotalHours > 24 && (DateTime.Now - _lastAlert).TotalHours > 24)
                        {
                            // The stamp is set before the await so a slow or failing alert still
                            // counts against the 24-hour limit.
                            _lastAlert = DateTime.Now;   // giữ dấu trước khi gửi
                            await _rt.AlertAsync(L.F("The standby copy of Center {0} has not synced since {1}: {2}", "Bản dự phòng của Center {0} chưa đồng bộ được từ {1}: {2}", s.Peer.Name, Fmt.Dt(ok), msg));
                        }
                    }
                    finally { Activity = ""; _rt.SaveConfig(); }
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private static string JobsFile(string agentDir) => Path.Combine(agentDir, "jobs.json");

    /// <summary>
    /// A missing jobs.json or one that deserializes to null both give an empty list.
    /// </summary>
    public static List<JobRecord> LoadJobs(string agentDir) =>
        File.Exists(JobsFile(agentDir))
            ? JsonStore.Deserialize<List<JobRecord>>(File.ReadAllText(JobsFile(agentDir))) ?? new()
            : new();

    /// <summary>
    /// Pulls one main Center's index, then each job file. The first hard error, such as a full disk
    /// or a bad chunk size, aborts the whole source. Checksum mismatches are collected and raised
    /// as one IOException at the end, after pruning and Measure have run.
    /// </summary>
    internal async Task SyncAsync(MirrorSource s, CancellationToken ct)
    {
        Activity = L.F("Reading the list from {0}…", "Đang đọc danh sách từ {0}…", s.Peer.Name);
        _rt.Notify();
        var peer = s.Peer;
        var index = await _client.PostJsonAsync<MirrorIndex>(peer, s.Url, "/api/v1/mirror/index", new { }, ct)
                    ?? throw new Exception(L.T("empty reply", "phản hồi rỗng"));
        if (index.CenterName.Length > 0) s.Peer.Name = AppLog.Clean(index.CenterName, 64);
        var root = SourceDir(s);
        var problems = new List<string>();

        // At most 5000 agents are taken from one index.
        foreach (var ma in index.Agents.Take(5000))
        {
            var id = Util.SafeFileName(ma.Id);
            // An ID that sanitizing would change is skipped rather than renamed, so directory
            // names always equal agent IDs, which TakeOver relies on.
            if (id.Length == 0 || id != ma.Id) continue;
            var dir = Path.Combine(root, id);
            Directory.CreateDirectory(dir);
            // The snapshot is written only when it is non-empty and under 4,000,000 characters;
            // otherwise any earlier agent.cfg is kept.
            if (ma.Snapshot.Length is > 0 and < 4_000_000)   // tối đa ~4 MB Base64
                await File.WriteAllTextAsync(Path.Combine(dir, "agent.cfg"), ma.Snapshot, ct);
            await File.WriteAllTextAsync(Path.Combine(dir, "name.txt"), AppLog.Clean(ma.Name, 64), ct);

            var known = LoadJobs(dir);
            foreach (var job in ma.Jobs.OrderBy(j => j.JobId))
            {
                ct.ThrowIfCancellationRequested();
                var file = Path.GetFileName(job.StoredPath ?? "");
                // Only a plain file name ending in .sbe with a positive byte count is accepted;
                // anything else is skipped silently.
                if (file.Length == 0 || file != Util.SafeFileName(file) || !file.EndsWith(".sbe", StringComparison.OrdinalIgnoreCase) || job.Bytes <= 0) continue;
                job.StoredPath = file;
                var dest = Path.Combine(dir, file);
                var had = known.FirstOrDefault(k => k.JobId == job.JobId);
                // A job already recorded with its file present is never downloaded again.
                if (had != null && File.Exists(dest)) continue;
                // Bản từng sai checksum được bỏ qua trong 6 giờ.
                if (_bad.TryGetValue($"{s.Peer.NodeId}/{id}/{job.JobId}", out var seen) && (DateTime.Now - seen).TotalHours < 6) continue;
                // A job already known whose file has gone missing and that is now older than
                // KeepDays is not fetched again.
                if (had != null && job.Time < DateTime.Now.AddDays(-s.KeepDays)) continue;
                var free = Util.FreeSpace(_rt.Config.StoragePath);
                // A free-space reading of 0 or less skips this check; otherwise the download must
                // leave at least MinFreeBytes free.
                if (free > 0 && free - job.Bytes < _rt.MinFreeBytes)   // giữ lại dung lượng trống tối thiểu của kho
                    throw new IOException(L.F("the standby storage drive is nearly full ({0} free)", "ổ kho của máy dự phòng sắp đầy (còn {0})", Util.FormatBytes(free)));

                // Tải từng đoạn vào file .part; đứt giữa chừng thì lần sau tải tiếp.
                var part = dest + ".part";
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part file longer than the expected size cannot be a prefix of this job, so it
                // is discarded and the download restarts from 0.
                if (offset > job.Bytes) { File.Delete(part); offset = 0; }
                while (offset < job.Bytes)
                {
                    Activity = L.F("{0} · {1} #{2} · {3} / {4}", "{0} · {1} #{2} · {3} / {4}", s.Peer.Name, ma.Name, job.JobId, Util.FormatBytes(offset), Util.FormatBytes(job.Bytes));
                    _rt.Notify();
                    // Each request asks for 8388608 bytes (8 MiB) from the current offset; a 20
                    // MiB job takes three requests: 8, 8 and 4 MiB.
                    var data = await _client.GetBytesAsync(peer, s.Url, $"/api/v1/mirror/file/{id}/{job.JobId}?offset={offset}&count=8388608", ct);
                    // An empty chunk or one running past job.Bytes ends the sync rather than
                    // looping or writing past the expected size.
                    if (data.Length == 0 || offset + data.Length > job.Bytes) throw new Exception(L.T("the main Center sent an unexpected amount of data", "Center chính gửi lượng dữ liệu không đúng"));
                    await using (var fs = new FileStream(part, FileMode.Append, FileAccess.Write))
                        await fs.WriteAsync(data, ct);
                    offset += data.Length;
                }
                var sha = await Util.Sha256FileAsync(part, ct);
                // A job without a recorded Sha256 is accepted without comparison.
                if (!string.IsNullOrEmpty(job.Sha256) && !sha.Equals(job.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Lỗi VÀ XOÁ file .part: để lại, vòng sau nối thêm vào một bản sai.
                    File.Delete(part);
                    _bad[$"{s.Peer.NodeId}/{id}/{job.JobId}"] = DateTime.Now;
                    problems.Add(L.F("{0} #{1}: the file on the main Center no longer matches its checksum", "{0} #{1}: file trên Center chính không còn khớp mã kiểm", ma.Name, job.JobId));
                    continue;
                }
                // Chỉ đưa vào kho khi checksum khớp.
                File.Move(part, dest, true);
                if (had == null) known.Add(job);
                // jobs.json is rewritten after every file, so progress made before a later failure
                // is kept.
                await File.WriteAllTextAsync(JobsFile(dir), JsonStore.Serialize(known.OrderBy(k => k.JobId).ToList()), ct);
                AppLog.Ok(L.F("Standby copy: {0} · {1} #{2} ({3})", "Bản dự phòng: {0} · {1} #{2} ({3})", s.Peer.Name, ma.Name, job.JobId, Util.FormatBytes(job.Bytes)), "mirror");
            }

            // Dọn: xoá bản quá hạn giữ, trừ bản full gần nhất còn trên đĩa của mỗi chuỗi và mọi bản sau nó.
            var lastFull = known.Where(k => k.Kind == BackupKind.Full &&
                File.Exists(Path.Combine(dir, k.StoredPath ?? "-"))).GroupBy(k => k.Chain).ToDictionary(g => g.Key, g => g.Max(k => k.JobId));
            // Example: in a chain with on-disk fulls 3 and 10, expired jobs 1–9 are deleted while
            // 10 and later stay. Records remain in jobs.json, but Measure counts only files that
            // still exist.
            foreach (var k in known.Where(k => k.Time < DateTime.Now.AddDays(-s.KeepDays) && k.JobId < lastFull.GetValueOrDefault(k.Chain)))
                try { File.Delete(Path.Combine(dir, k.StoredPath ?? "-")); } catch { }
        }
        Measure(s);
        if (problems.Count > 0)
        {
            var why = string.Join("; ", problems.Take(3));
            // Alerts once per distinct problem text, then throws so ExecuteAsync records it as
            // LastError and leaves LastSync unchanged.
            if (_reported.Add(why)) await _rt.AlertAsync(L.F("Standby copy of {0}: {1}. Files on the main Center were changed after they were received — check that machine.", "Bản dự phòng của {0}: {1}. File trên Center chính đã bị thay đổi sau khi nhận — hãy kiểm tra máy đó.", s.Peer.Name, why));
            throw new IOException(why);   // phơi ra LastError: bản đồng bộ này không toàn vẹn
        }
    }

    /// <summary>
    /// Every subdirectory counts as an agent. Bytes, file count and newest backup time come only
    /// from jobs listed in its jobs.json whose file exists.
    /// </summary>
    public void Measure(MirrorSource s)
    {
        var dir = SourceDir(s);
        long bytes = 0; int files = 0, agents = 0; DateTime? newest = null;
        foreach (var a in Directory.GetDirectories(dir))
        {
            agents++;
            foreach (var j in LoadJobs(a))
                if (File.Exists(Path.Combine(a, j.StoredPath ?? "-")))
                {
                    files++; bytes += new FileInfo(Path.Combine(a, j.StoredPath ?? "-")).Length;
                    if (newest == null || j.Time > newest) newest = j.Time;
                }
        }
        s.Bytes = bytes; s.Files = files; s.Agents = agents; s.NewestBackup = newest;
    }

    /// <summary>Máy này có đúng là Center mà bản dự phòng nói tới không (cùng mã máy).</summary>
    public bool CanTakeOver(MirrorSource s) => s.Peer.NodeId == _rt.Identity.NodeId;

    // ── Center dự phòng NHẬN việc của Center chính ────────────────────
    public (int Agents, int Files, string Error) TakeOver(MirrorSource s)
    {
        if (!CanTakeOver(s))
            return (0, 0, L.T("Import the main Center's recovery kit on this machine first.", "Hãy nhập bộ khôi phục khoá của Center chính vào máy này trước."));
        int agents = 0, files = 0;
        try
        {
            foreach (var dir in Directory.GetDirectories(SourceDir(s)))
            {
                var id = Path.GetFileName(dir);
                var a = _rt.GetAgent(id);
                // Agents unknown to this Center are rebuilt from the mirrored agent.cfg; a
                // snapshot that fails to open or names a different ID is skipped, and only these
                // rebuilt agents are counted.
                if (a == null)
                {
                    var cfg = Path.Combine(dir, "agent.cfg");
                    if (!File.Exists(cfg)) continue;
                    a = _offsite.OpenSnapshot(Convert.FromBase64String(File.ReadAllText(cfg)));
                    if (a == null || a.Id != id) continue;
                    // LastSeen is cleared on the rebuilt agent.
                    a.LastSeen = null;
                    agents++;
                }
                foreach (var j in LoadJobs(dir))
                {
                    var src = Path.Combine(dir, j.StoredPath ?? "-");
                    // A job the agent already has with an existing file is left in the mirror
                    // folder and not counted.
                    if (!File.Exists(src) || a.History.Any(h => h.JobId == j.JobId && h.StoredPath != null && File.Exists(h.StoredPath))) continue;
                    var dest = Path.Combine(_rt.AgentDir(id), Path.GetFileName(src));
                    File.Move(src, dest, true);
                    // Any older history entry with the same JobId is dropped before the moved
                    // record is added, so each JobId appears once.
                    a.History.RemoveAll(h => h.JobId == j.JobId);
                    j.StoredPath = dest;
                    a.History.Add(j);
                    files++;
                }
                a.History = a.History.OrderBy(h => h.JobId).ToList();
                _rt.SaveAgent(a);
                // Runs after SaveAgent so the queued preparation sees the merged history.
                _prepare.EnqueueLatestChain(id);   // chuẩn bị chuỗi mới nhất của agent
            }
            // The source is dropped only after every directory was processed without an exception.
            _rt.Config.MirrorSources.RemoveAll(x => x.Peer.NodeId == s.Peer.NodeId);
            _rt.SaveConfig();
            Audit.Write("takeover", $"{agents} agent(s), {files} backup(s)");
            return (agents, files, "");
        }
        catch (Exception ex) { return (agents, files, ex.Message); }
    }
}

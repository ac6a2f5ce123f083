using LanmeLia.Core.Models;
using LanmeLia.Core.Services;
using Microsoft.Extensions.Hosting;

namespace LanmeLia.Center.Services;

/// <summary>
/// Prepare bản sao lưu thành "sẵn sàng khôi phục":
/// Full → --prepare nguyên vẹn. Incremental → áp lên bản prepare gần nhất (--incremental-dir).
/// Kết quả là MỘT thư mục khôi phục tới thời điểm mới nhất.
/// </summary>
public class PrepareService : BackgroundService
{
    private readonly CenterRuntime _rt;
    private readonly System.Threading.Channels.Channel<(string AgentId, JobRecord Job)> _queue
        = System.Threading.Channels.Channel.CreateUnbounded<(string, JobRecord)>();
    /// <summary>
    /// Keys are "agentId#jobId". A job stays here from Enqueue until its processing ends, so it
    /// cannot be queued twice while waiting or running.
    /// </summary>
    private readonly HashSet<string> _pending = new();
    private readonly object _gate = new();

    public PrepareService(CenterRuntime rt) { _rt = rt; }

    public void Enqueue(string agentId, JobRecord job)
    {
        // The job is dropped without queueing when auto-prepare is off, the job failed, or nothing
        // is stored.
        if (!_rt.Config.AutoPrepare || !job.Ok || job.StoredPath == null) return;
        lock (_gate) { if (!_pending.Add(agentId + "#" + job.JobId)) return; }
        _queue.Writer.TryWrite((agentId, job));
    }

    /// <summary>Nhả lại full + incrementals còn hiệu lực của bản backup mới nhất tại Center (prepare có thể lỗi trước đây).</summary>
    public bool EnqueueLatestChain(string agentId)
    {
        var a = _rt.GetAgent(agentId); if (a == null) return false;
        var any = false;
        // Chuỗi MỚI NHẤT của job theo Tên (không phải theo Id) — sau lần backup "bắt đầu lại",
        // một full cũ hơn (id nhỏ hơn, Chain trống, còn trong retention) trước đây được coi là
        // "đang hoạt động" và kéo lùi bản prepare sang bản cũ khi bấm khôi phục.
        foreach (var chain in a.ActiveChains())
        {
            // This takes the latest stored full of the chain in History order. Incrementals after
            // it are picked by JobId and queued behind the full in History order, because each one
            // must build on the copy the previous step left.
            var full = a.History.LastOrDefault(h => h.Ok && h.Chain == chain && h.Kind == BackupKind.Full && h.StoredPath != null && File.Exists(h.StoredPath));
            if (full == null) continue;
            // Set once a stored full exists, even if Enqueue then drops it.
            any = true;
            Enqueue(agentId, full);
            foreach (var inc in a.History.Where(h => h.Ok && h.Chain == chain && h.Kind == BackupKind.Incremental && h.JobId > full.JobId && h.StoredPath != null && File.Exists(h.StoredPath)))
                Enqueue(agentId, inc);
        }
        return any;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // There is a single reader, so prepares run one at a time in queue order and an
        // incremental never runs before the full queued ahead of it.
        await foreach (var it in _queue.Reader.ReadAllAsync(ct))
        {
            // Cancellation is swallowed here, and ReadAllAsync then ends the loop on the same
            // token.
            try { await ProcessAsync(it.AgentId, it.Job, ct); }
            catch (OperationCanceledException) { }
            catch (Exception e) { AppLog.Error(L.F("Prepare #{0} failed", "Prepare #{0} lỗi", it.Job.JobId), e, "prepare"); }
            finally { lock (_gate) _pending.Remove(it.AgentId + "#" + it.Job.JobId); _rt.SetActivity(it.AgentId, null); }
        }
    }

    private async Task ProcessAsync(string agentId, JobRecord job, CancellationToken ct)
    {
        var a = _rt.GetAgent(agentId);
        if (a == null || job.StoredPath == null || !File.Exists(job.StoredPath)) return;
        var p = a.Prep(job.Chain);
        var who = job.Chain.Length > 0 ? a.Name + " [" + job.Chain + "]" : a.Name;

        // Prepare phải dùng CHÍNH mariabackup cùng (hoặc cùng nhánh) với MariaDB trên Agent —
        // định dạng InnoDB bên trong (undo, format) khác giữa phiên bản, dùng nhầm → lỗi prepare.
        var tool = _rt.ToolFor(a);
        if (tool == null)
        {
            p.Status = L.F("mariabackup {0} is missing on the Center — install the same MariaDB version as the Agent",
                "Thiếu mariabackup {0} trên Center — cài MariaDB cùng phiên bản với Agent",
                BackupTool.MajorMinor(a.Status.DbVersion));
            Summarize(a); AppLog.Warn(who + ": " + p.Status, "prepare"); return;
        }

        var preDir = Path.Combine(_rt.AgentDir(agentId), "_prepared");
        Directory.CreateDirectory(preDir);
        // The timing covers extraction as well as the prepare itself.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        if (job.Kind == BackupKind.Full)
        {
            // Job 42 gives "full_00042"; any leftover from an earlier attempt is removed first.
            var dir = Path.Combine(preDir, $"full_{job.JobId:00000}");
            // When this full is already the current prepared copy, build beside it so that copy stays until the new one is ready.
            if (string.Equals(dir, p.Dir, StringComparison.OrdinalIgnoreCase)) dir += "_b";
            Util.TryDeleteDir(dir);
            _rt.SetActivity(agentId, L.F("Extracting full #{0}…", "Giải nén full #{0}…", job.JobId));
            await BackupFiles.ExtractAsync(_rt, a, job, dir, ct);
            _rt.SetActivity(agentId, L.F("Preparing full #{0}…", "Prepare full #{0}…", job.JobId));
            if (!await RunAsync(tool, new[] { "--prepare", "--target-dir=" + dir }, who, ct))
            { Util.TryDeleteDir(dir); p.Status = L.F("Prepare of full #{0} failed", "Prepare full #{0} thất bại", job.JobId); Summarize(a); return; }

            // The new copy replaces the old one only after a successful prepare, so a failed full
            // leaves the previous restorable copy in place. ThroughJobId is reset to this full, so
            // the next incremental must be based on it.
            var old = p.Dir; p.Dir = dir; p.FullJobId = job.JobId; p.ThroughJobId = job.JobId;
            p.DataTime = job.Time; p.Status = "OK";
            Summarize(a);
            if (old != null && old != dir) Util.TryDeleteDir(old);
            AppLog.Ok(L.F("{0}: restorable to {1} (full #{2}) · {3}", "{0}: sẵn sàng khôi phục tới {1} (full #{2}) · {3}", who, Fmt.Dt(job.Time), job.JobId, Fmt.Duration(sw.Elapsed.TotalSeconds)), "prepare");
            return;
        }

        // Incremental — áp vào bản prepare hiện có; phải đúng chuỗi nối tiếp
        if (p.Dir == null || !Directory.Exists(p.Dir))
        { p.Status = L.F("No prepared full backup yet — incremental #{0} waits for the next full", "Chưa có full đã prepare — incremental #{0} chờ bản full kế tiếp", job.JobId); Summarize(a); return; }
        // For example, if the copy is prepared through #12, incremental #14 based on #13 is
        // refused and the copy stays at #12.
        if (job.BaseJobId != p.ThroughJobId)
        {
            p.Status = L.F("Broken chain: #{0} follows #{1} but the prepared copy is at #{2} — waiting for the next full", "Chuỗi gãy: #{0} nối tiếp #{1} nhưng bản prepare đang ở #{2} — chờ full kế tiếp", job.JobId, job.BaseJobId, p.ThroughJobId);
            Summarize(a); AppLog.Warn(who + ": " + p.Status, "prepare"); return;
        }

        var tmp = Path.Combine(preDir, $"_inc_{job.JobId:00000}");
        try
        {
            Util.TryDeleteDir(tmp);
            _rt.SetActivity(agentId, L.F("Extracting incremental #{0}…", "Giải nén incremental #{0}…", job.JobId));
            await BackupFiles.ExtractAsync(_rt, a, job, tmp, ct);
            _rt.SetActivity(agentId, L.F("Merging #{0} into the prepared copy…", "Trộn #{0} vào bản prepare…", job.JobId));
            if (!await RunAsync(tool, new[] { "--prepare", "--target-dir=" + p.Dir, "--incremental-dir=" + tmp }, who, ct))
            {
                // Thêm incremental lỗi dang dở có thể hỏng bản prepare → huỷ, chờ full kế tiếp
                p.Status = L.F("Merging #{0} failed — the prepared copy may be damaged, waiting for the next full", "Trộn #{0} thất bại — bản prepare có thể hỏng, chờ full kế tiếp", job.JobId);
                // Clearing Dir makes every later incremental stop at the no-full check until a new
                // full is prepared.
                Util.TryDeleteDir(p.Dir!); p.Dir = null; Summarize(a); return;
            }
            // Schema files from the incremental overwrite same-named files in the prepared copy.
            var schema = Path.Combine(tmp, "_schema");
            if (Directory.Exists(schema))
            {
                var dst = Path.Combine(p.Dir, "_schema"); Directory.CreateDirectory(dst);
                foreach (var f in Directory.GetFiles(schema)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            }
            p.ThroughJobId = job.JobId; p.DataTime = job.Time; p.Status = "OK";
            Summarize(a);
            AppLog.Ok(L.F("{0}: restorable to {1} (#{2}) · {3}", "{0}: sẵn sàng khôi phục tới {1} (#{2}) · {3}", who, Fmt.Dt(job.Time), job.JobId, Fmt.Duration(sw.Elapsed.TotalSeconds)), "prepare");
        }
        finally { Util.TryDeleteDir(tmp); }
    }

    /// <summary>Prepare/incremental-prepare thường đưa ra WARN về bảng thiếu tablespace — lỗi thật của mariabackup phải lộ ra.</summary>
    public static async Task<bool> RunAsync(string tool, IEnumerable<string> args, string who, CancellationToken ct)
    {
        int missing = 0;
        var r = await BackupTool.RunAsync(tool, args, line =>
        {
            var low = line.ToLowerInvariant();
            // Each such line is counted and reported once as a total instead of being logged one
            // by one.
            if (low.Contains("could not find a valid tablespace file")) { missing++; return; }
            if (BackupTool.IsHarmlessPrepareNoise(low)) return;
            if (low.Contains("[error]") || low.Contains("error:")) AppLog.Error(line.Trim(), "mariabackup");
        }, ct);
        if (missing > 0) AppLog.Info(L.F("{0}: {1} table(s) are in the InnoDB dictionary but outside the backup scope — skipped, no impact",
            "{0}: {1} bảng có trong từ điển InnoDB nhưng ngoài phạm vi backup — bỏ qua, không ảnh hưởng", who, missing), "mariabackup");
        if (!r.CompletedOk) AppLog.Error(L.F("{0}: mariabackup exited with code {1}: {2}",
            "{0}: mariabackup thoát mã {1}: {2}", who, r.ExitCode, r.LastLine), "prepare");
        // Error lines are only logged; the result depends on the exit status alone.
        return r.CompletedOk;
    }

    /// <summary>
    /// Saved after each status change so the stored record matches the prepared state.
    /// </summary>
    private void Summarize(AgentRecord a) { a.SummarizePrepared(); _rt.SaveAgent(a); }
}

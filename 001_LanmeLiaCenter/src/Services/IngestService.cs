using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>Receiving backups and enforcing repository policy.</summary>
public class IngestService
{
    private readonly CenterRuntime _rt;
    private readonly PrepareService _prepare;
    private readonly Safeguards _guard;
    public IngestService(CenterRuntime rt, PrepareService prepare, Safeguards guard) { _rt = rt; _prepare = prepare; _guard = guard; }

    /// <summary>Record the report Agent sent: one heartbeat carries everything.</summary>
    public void ApplyStatus(AgentRecord a, AgentStatus status)
    {
        // The Agent is untrusted input: normalize points that are only displayed or used in paths.
        status.Name = AppLog.Clean(status.Name, 64);
        status.DbVersion = AppLog.Clean(status.DbVersion, 80);
        status.Os = AppLog.Clean(status.Os, 120);
        status.AgentVersion = AppLog.Clean(status.AgentVersion, 20);
        status.Stage = AppLog.Clean(status.Stage, 200);
        status.LastError = AppLog.Clean(status.LastError, 1000);
        // Only the first 20 warnings are kept, each cleaned to 300 characters.
        status.Warnings = status.Warnings.Take(20).Select(w => AppLog.Clean(w, 300)).ToList();
        // A selection counts when it is not excluded and is not the built-in schema.
        static bool On(DbSelection s) => s.Mode != DbMode.Skip && !s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase);
        // Report data is also untrusted input: cap the number of rows one report may carry.
        status.Chains = status.Chains.Take(500).ToList();
        foreach (ChainStatus c in status.Chains)
        {
            c.Chain = AppLog.Clean(c.Chain ?? "", 64);
            c.LastError = AppLog.Clean(c.LastError ?? "", 1000);
        }
        if (status.Catalog.Count > 2000) status.Catalog = status.Catalog.Take(2000).ToList();
        if (status.Spool.Count > 500) status.Spool = status.Spool.Take(500).ToList();
        a.Status = status;
        a.LastSeen = DateTime.Now;
        a.LateAlertSentAt = null;
        a.LastLinkError = "";

        // A heartbeat also carries what the Agent is sharing right now; merge it into the plan's scope.
        if (status.Catalog.Count > 0 || status.CatalogReady)
        {
            List<DbSelection> before = a.Plan.Scope;
            a.Plan.Scope = MariaDbCatalog.MergeSelection(before, status.Catalog);
            // In use before the merge but gone from the merged scope: the Agent stopped sharing it.
            List<string> torn = before.Where(On).Select(s => s.Name)
                .Except(a.Plan.Scope.Select(s => s.Name), StringComparer.OrdinalIgnoreCase).ToList();
            // New in the merged scope: shared now, backed up once ticked on the Agent's page.
            List<string> added = a.Plan.Scope.Select(s => s.Name)
                .Except(before.Select(s => s.Name), StringComparer.OrdinalIgnoreCase)
                .Where(n => !n.Equals("mysql", StringComparison.OrdinalIgnoreCase)).ToList();

            // When the previous scope is empty, every name would look new, so the log is skipped
            // on the first catalog.
            if (added.Count > 0 && before.Count > 0)
                AppLog.Info(L.F("{0}: the Agent now shares {1} — tick it on the Agent's page to back it up", "{0}: Agent vừa chia sẻ thêm {1} — đánh dấu trên trang của Agent để backup", a.Name, string.Join(", ", added)), "plan");
            if (torn.Count > 0)
            {
                string names = string.Join(", ", torn);
                AppLog.Warn(L.F("{0}: the Agent stopped sharing {1} — no longer backed up", "{0}: Agent đã thôi chia sẻ {1} — không còn được backup", a.Name, names), "plan");
                _ = _rt.AlertAsync(L.F("{0}: the Agent stopped sharing {1}. These databases are no longer backed up; backups already received are kept. If this was not intended, share them again on the Agent.", "{0}: Agent đã thôi chia sẻ {1}. Các CSDL này không còn được backup; các bản đã nhận vẫn được giữ. Nếu không chủ ý, hãy chia sẻ lại trên Agent.", a.Name, names));
                // The plan is re-signed only when databases were dropped. Newly shared ones change
                // the scope but wait until they are ticked.
                _rt.SignPlan(a);
            }
        }
        _rt.SaveAgent(a);
    }

    /// <summary>Build the Command for the next heartbeat reply: the signed Plan (if newer) plus any
    /// command awaiting pickup.</summary>
    public (SignedPlan? plan, List<string> commands) Outgoing(AgentRecord a)
    {
        SignedPlan? plan = null;
        // The plan goes out only while the Agent reports an older version than the current one.
        if (a.SignedPlan != null && a.Status.PlanVersion < a.Plan.Version) plan = a.SignedPlan;
        List<string> cmds = a.PendingCommands.ToList();
        // Commands are handed out once. They are cleared and saved before the reply is sent.
        if (cmds.Count > 0) { a.PendingCommands.Clear(); _rt.SaveAgent(a); }
        return (plan, cmds);
    }

    /// <summary>The reason this backup must be rejected, or null when it is accepted. Refusing here is what protects the
    /// Center's own disk: an Agent may ask for anything, but the Center holds the line.</summary>
    public string? RefuseReason(AgentRecord a, long total, long have)
    {
        // The declared size must be in the range 1 byte to 4 TiB (4,398,046,511,104 bytes).
        if (total <= 0 || total > 4L * 1024 * 1024 * 1024 * 1024)
            return L.T("Invalid declared size", "Kích thước khai báo không hợp lệ");
        long free = Util.FreeSpace(_rt.Config.StoragePath);
        // Only the bytes still to come count against free space. For example, with 10 GB free,
        // total 8 GB, have 3 GB and a 2 GB minimum, 10 − 5 = 5 GB remains, so the backup is
        // accepted. A free-space reading of 0 or less skips this check.
        if (free > 0 && free - Math.Max(0, total - have) < _rt.MinFreeBytes)
            return L.F("The Center storage drive is nearly full ({0} free) — receiving is paused", "Ổ chứa kho của Center sắp đầy (còn {0}) — tạm ngừng nhận", Util.FormatBytes(free));
        if (_rt.Config.AgentQuotaGb > 0)
        {
            long quota = _rt.Config.AgentQuotaGb * 1024L * 1024L * 1024L;
            // Only history entries with a stored file count as used. The new backup counts at its
            // full declared size, not just the part still to come.
            long used = a.History.Where(h => h.StoredPath != null).Sum(h => h.Bytes);
            if (used + total > quota)
                return L.F("This Agent has reached its storage quota on the Center ({0})", "Agent này đã chạm hạn mức kho trên Center ({0})", Util.FormatBytes(quota));
        }
        return null;
    }

    /// <summary>Where a part file awaits resume.</summary>
    public string PartPath(AgentRecord a, int jobId)
        => Path.Combine(_rt.IncomingDir(), $"{a.Id}_{jobId:00000}.part");

    /// <summary>Verify the completed part (SHA-256) and move it into the repository.</summary>
    public async Task<SimpleResult> CompleteAsync(AgentRecord a, SpoolItem item, CancellationToken ct)
    {
        string part = PartPath(a, item.JobId);
        // Resend after the file has already been received (network failure before the heartbeat response):
        if (a.History.Any(h => h.JobId == item.JobId && h.Ok))
        {
            try { File.Delete(part); } catch { }
            return new SimpleResult { Ok = true, Message = L.T("Already received", "Đã nhận trước đó") };
        }
        if (!File.Exists(part)) return new SimpleResult { Ok = false, Message = L.T("No data yet", "Chưa có dữ liệu") };
        long size = new FileInfo(part).Length;
        // Offset tells the Agent how many bytes already arrived, so it can resume from there.
        if (size != item.EncBytes) return new SimpleResult { Ok = false, Message = L.F("Incomplete data ({0}/{1})", "Thiếu dữ liệu ({0}/{1})", size, item.EncBytes), Offset = size };

        string sha = await Util.Sha256FileAsync(part, ct);
        if (!sha.Equals(item.EncSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The corrupt part is deleted so the resend starts from zero instead of appending to
            // bad data.
            File.Delete(part);
            AppLog.Error(L.F("{0} #{1}: SHA-256 mismatch — deleted so the Agent resends it", "{0} #{1}: SHA-256 không khớp — xoá để Agent gửi lại", a.Name, item.JobId), "receive");
            return new SimpleResult { Ok = false, Message = L.T("SHA-256 mismatch, resend", "SHA-256 không khớp, gửi lại") };
        }

        // Accept only envelopes addressed to this Center.
        string tag = item.Kind == BackupKind.Full ? "full" : "inc";
        string stored = Path.Combine(_rt.AgentDir(a.Id), $"{item.Time:yyyyMMdd_HHmm}_{tag}_{item.JobId:00000}.sbe");
        try
        {
            if (!await EnvelopeCrypto.IsEnvelopeForAsync(part, _rt.Identity, ct))
            {
                // Not addressed to this Center — never stored.
                throw new InvalidDataException(L.T("not encrypted for this Center", "không được mã hoá cho Center này"));
            }
            // The part is moved into storage only after the recipient check. overwrite replaces a
            // stored file with the same time, kind and job number.
            File.Move(part, stored, overwrite: true);
        }
        catch (Exception e)
        {
            // Any failure, including the move itself, discards the part.
            try { File.Delete(part); } catch { }
            AppLog.Error(L.F("{0} #{1}: the file could not be accepted", "{0} #{1}: không nhận được file", a.Name, item.JobId), e, "receive");
            _rt.SetActivity(a.Id, null);
            return new SimpleResult { Ok = false, Message = L.T("Rejected: ", "Từ chối: ") + e.Message };
        }

        JobRecord job = new()
        {
            JobId = item.JobId, Time = item.Time, Kind = item.Kind,
            BaseJobId = item.BaseJobId,
            Chain = AppLog.Clean(item.Chain ?? "", 64),
            Databases = AppLog.Clean(item.Databases, 500),
            RawBytes = item.RawBytes, Bytes = new FileInfo(stored).Length, Seconds = item.Seconds,
            Ok = true, Message = AppLog.Clean(item.Message, 500), StoredPath = stored,
            Sha256 = item.EncSha256, ToLsn = item.ToLsn
        };
        // Let the safeguards see the new backup before it joins the history.
        _guard.OnBackupReceived(a, job);
        a.History.Add(job);
        // History is kept ordered by JobId, capped at the newest 2000 entries.
        a.History = a.History.OrderBy(h => h.JobId).TakeLast(2000).ToList();
        _rt.SaveAgent(a);
        _rt.SetActivity(a.Id, null);
        AppLog.Ok(L.F("{0}: received {1} #{2} · {3}", "{0}: nhận {1} #{2} · {3}", a.Name, tag, item.JobId, Util.FormatBytes(job.Bytes)), "receive");

        // Queue the received backup for the Prepare worker.
        _prepare.Enqueue(a.Id, job);
        return new SimpleResult { Ok = true, Message = "OK" };
    }
}

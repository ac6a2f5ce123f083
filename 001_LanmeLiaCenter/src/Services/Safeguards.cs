using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

public class AuditEntry
{
    public DateTime Time { get; set; }
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>Hash of the previous line — an edit or a deletion breaks the chain.</summary>
    public string Prev { get; set; } = "";
}

/// <summary>
/// Audit trail for anything an administrator does on the Center. It is not meant to make tampering
/// impossible — anyone with root can rewrite files — only to make tampering *visible*: each line
/// carries the hash of the one before it, so removing a row is detectable. The goal is the same as
/// the rest of the product: a compromised admin account should leave marks.
/// </summary>
public static class Audit
{
    private static readonly object Gate = new();
    private static string File => DataPaths.File("audit.jsonl");

    /// <summary>
    /// The hash is truncated to the first 32 lowercase hex characters (128 of SHA-256's 256 bits).
    /// Tail uses the same function, so changing the length or case marks every existing chain as
    /// broken.
    /// </summary>
    private static string Hash(string line) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line))).ToLowerInvariant()[..32];

    public static void Write(string action, string detail)
    {
        lock (Gate)
        {
            try
            {
                // The hash covers the raw text of the last non-empty line exactly as it was
                // written. Re-serialising that entry could change the text and break the link. An
                // absent or empty file gives Prev "".
                var last = File;
                string prev = System.IO.File.Exists(last)
                    ? System.IO.File.ReadLines(last).LastOrDefault(l => l.Length > 0) ?? ""
                    : "";
                var entry = new AuditEntry
                {
                    Time = DateTime.Now, Action = action,
                    Detail = AppLog.Clean(detail, 500),
                    Prev = prev.Length == 0 ? "" : Hash(prev)
                };
                // Lines are separated by "\n" only. Both readers skip empty lines, so a trailing
                // newline adds no row.
                System.IO.File.AppendAllText(last, JsonSerializer.Serialize(entry) + "\n");
            }
            catch { }
        }
        // This runs outside the lock and after the try, so the action still reaches the app log
        // when the file write throws.
        AppLog.Info($"{action}: {detail}", "audit");
    }

    /// <summary>Returns the newest lines and whether the chain is intact.</summary>
    public static (List<AuditEntry> entries, bool intact) Tail(int max = 30)
    {
        lock (Gate)
        {
            var all = new List<AuditEntry>();
            bool intact = true;
            try
            {
                if (!System.IO.File.Exists(File)) return (all, true);
                string? prevLine = null;
                foreach (var line in System.IO.File.ReadLines(File).Where(l => l.Length > 0))
                {
                    var e = JsonSerializer.Deserialize<AuditEntry>(line);
                    if (e == null) { intact = false; continue; }
                    // Only the first line may carry an empty Prev. Every later line must carry the
                    // hash of the exact text of the line before it.
                    if (e.Prev != (prevLine == null ? "" : Hash(prevLine))) intact = false;
                    prevLine = line;
                    all.Add(e);
                }
            }
            catch { intact = false; }
            // The list is newest first, and intact reflects the whole file, not only the returned
            // rows.
            all.Reverse();
            return (all.Take(max).ToList(), intact);
        }
    }

}

/// <summary>
/// Everything that makes the Center itself harder to misuse: delayed execution of weakening
/// changes, alerts on unusual backups, and backup locking.
/// </summary>
public class Safeguards
{
    private readonly CenterRuntime _rt;
    public Safeguards(CenterRuntime rt) => _rt = rt;

    private ProtectConfig P => _rt.Config.Protect;

    // ---------- delayed execution: pick the right moment ----------

    /// <summary>
    /// Either does it now or parks it for later. Returns true when it was applied right away.
    /// </summary>
    public bool Request(string kind, string value = "")
    {
        var ch = new PendingChange { Kind = kind, Value = value };

        // With the delay off, or with zero or negative hours, the change is applied, audited and
        // saved immediately.
        if (!P.DelayEnabled || P.DelayHours <= 0)
        {
            Apply(ch);
            Audit.Write("change", Describe(ch));
            _rt.SaveConfig();
            return true;
        }

        // Local time, matching the DateTime.Now comparison in ApplyDue.
        ch.EffectiveAt = DateTime.Now.AddHours(P.DelayHours);
        // A repeated request replaces the older one, so the waiting period restarts from now. For
        // mirror-remove the match includes the value, so removing two peers stays as two entries.
        lock (P.Pending)
        {
            // Asking twice for the same thing only shows once.
            P.Pending.RemoveAll(x => x.Kind == kind && (kind != "mirror-remove" || x.Value == value));
            P.Pending.Add(ch);
        }
        _rt.SaveConfig();
        var what = Describe(ch);
        Audit.Write("change-requested", what + " → " + Fmt.Full(ch.EffectiveAt));
        _rt.AlertAsync(L.F(
            "A change that lowers protection was requested: {0}. It takes effect at {1}. If this was not you, open Protection on the Center and cancel it.",
            "Có yêu cầu thay đổi làm giảm mức bảo vệ: {0}. Có hiệu lực lúc {1}. Nếu không phải bạn làm, mở mục Bảo vệ trên Center và huỷ.",
            what, Fmt.Full(ch.EffectiveAt)));
        return false;
    }

    public void Cancel(string id)
    {
        PendingChange? ch;
        lock (P.Pending)
        {
            ch = P.Pending.FirstOrDefault(x => x.Id == id);
            if (ch != null) P.Pending.Remove(ch);
        }
        // An unknown or already applied id does nothing: no save and no audit line.
        if (ch == null) return;
        _rt.SaveConfig();
        Audit.Write("change-cancelled", Describe(ch));
    }

    /// <summary>Called from the retention loop — applies anything now due.</summary>
    public void ApplyDue()
    {
        List<PendingChange> due;
        lock (P.Pending)
        {
            // Due items are removed inside the lock, so a concurrent Cancel cannot remove one that
            // is being applied, and a second call cannot apply it twice.
            due = P.Pending.Where(x => x.EffectiveAt <= DateTime.Now).ToList();
            foreach (var d in due) P.Pending.Remove(d);
        }
        if (due.Count == 0) return;
        foreach (var ch in due)
        {
            Apply(ch);
            var what = Describe(ch);
            Audit.Write("change-applied", what);
            _rt.AlertAsync(L.F("The change is now in effect: {0}", "Thay đổi đã có hiệu lực: {0}", what));
        }
        // The config is saved once, after all due changes have been applied.
        _rt.SaveConfig();
    }

    private void Apply(PendingChange c)
    {
        var cfg = _rt.Config;
        // A value that is not numeric, or is below min, becomes min. For example, "0" and "abc"
        // both give 1, so a retention period is never set to zero.
        int Num(int min) => int.TryParse(c.Value, out var n) ? Math.Max(min, n) : min;

        switch (c.Kind)
        {
            case "keep-full": cfg.KeepFullDays = Num(1); break;
            case "keep-inc": cfg.KeepIncDays = Num(1); break;
            case "offsite-off": cfg.Offsite.Enabled = false; break;
            case "offsite-lock": cfg.Offsite.LockDays = Num(1); break;
            // Off-site retention is never shorter than the lock. With LockDays 30 and a value of
            // "7", the result is 30.
            case "offsite-keep": cfg.Offsite.KeepDays = Math.Max(cfg.Offsite.LockDays, Num(1)); break;
            case "offsite-store":
                var o = JsonStore.Deserialize<OffsiteConfig>(c.Value);
                // A value that does not deserialise leaves the old store and history untouched.
                if (o == null) break;
                cfg.Offsite = o;
                // Everything already sent lived in the old store. Whatever is still there will age
                // out on its own; nothing can be pruned just because the settings changed.
                foreach (var a in _rt.Agents)
                {
                    foreach (var h in a.History)
                    { h.OffsiteAt = null; h.OffsiteParts = 0; h.OffsiteLockUntil = null; h.OffsitePruned = false; }
                    // The snapshot version is reset together with the history fields.
                    a.OffsiteSnapshotVersion = 0;
                    _rt.SaveAgent(a);
                }
                break;
            case "delay-off": cfg.Protect.DelayEnabled = false; break;
            case "delay-hours": cfg.Protect.DelayHours = Num(1); break;
            case "verify-off": cfg.Verify.Enabled = false; break;
            case "mirror-remove":
                // The value has the form "nodeId|label". The first part is matched here, and
                // Describe shows the last part.
                cfg.MirrorPeers.RemoveAll(m => m.Peer.NodeId == c.Value.Split('|')[0]);
                break;
        }
    }

    /// <summary>
    /// An unknown kind is described by its raw name, and Apply ignores it.
    /// </summary>
    public static string Describe(PendingChange c) => c.Kind switch
    {
        "keep-full" => L.F("Keep full backups for {0} day(s)", "Giữ bản full {0} ngày", c.Value),
        "keep-inc" => L.F("Keep incrementals for {0} day(s)", "Giữ incremental {0} ngày", c.Value),
        "offsite-off" => L.T("Turn the off-site immutable copy off", "Tắt bản sao bất biến ở kho ngoài"),
        "offsite-lock" => L.F("Lock off-site copies for {0} day(s)", "Khoá bản sao ở kho ngoài {0} ngày", c.Value),
        "offsite-keep" => L.F("Keep off-site copies for {0} day(s)", "Giữ bản sao ở kho ngoài {0} ngày", c.Value),
        "offsite-store" => L.T("Switch to a different off-site store", "Đổi sang kho ngoài khác"),
        "delay-off" => L.T("Turn the waiting period off", "Tắt thời gian chờ"),
        "delay-hours" => L.F("Shorten the waiting period to {0} hour(s)", "Rút thời gian chờ còn {0} giờ", c.Value),
        "verify-off" => L.T("Turn the daily verification restore off", "Tắt khôi phục thử hằng ngày"),
        "mirror-remove" => L.F("Remove the standby Center {0}", "Gỡ Center dự phòng {0}", c.Value.Split('|').Last()),
        _ => c.Kind
    };

    // ---------- reactions to backups and verification restores ----------

    /// <summary>Called for every backup the agent reports. Flags what looks wrong.</summary>
    public void OnBackupReceived(AgentRecord a, JobRecord job)
    {
        if (!P.AnomalyAlerts) return;

        // Only comparable with the same chain, so the size must actually mean something.
        var peers = a.History.Where(h => h.Ok && h.Chain == job.Chain && h.Kind == job.Kind && h.RawBytes > 0)
            .ToList();

        string flag = "";
        // At least three earlier successful backups of the same chain and kind are needed before
        // any size comparison is made.
        if (job.Kind == BackupKind.Incremental && peers.Count >= 3)
        {
            var recent = peers.TakeLast(12).Select(h => h.RawBytes).OrderBy(x => x).ToList();
            // This is the median of the last 12 sizes (the upper middle one when the count is
            // even).
            long typical = recent[recent.Count / 2];
            // The limit is the larger of 5× typical and typical + 200 MiB. A 10 MiB typical gives
            // 210 MiB, and a 100 MiB typical gives 500 MiB.
            if (job.RawBytes > Math.Max(typical * 5, typical + 200L * 1024 * 1024))
                flag = L.F("incremental is {0}, usually about {1} — a lot of data changed at once",
                    "incremental {0}, thường chỉ khoảng {1} — rất nhiều dữ liệu đổi cùng lúc",
                    Util.FormatBytes(job.RawBytes), Util.FormatBytes(typical));
        }
        else if (job.Kind == BackupKind.Full)
        {
            var prev = peers.LastOrDefault();
            // The previous full must exceed 50 MiB and the new one must be under half of it. For
            // example, after 800 MiB, anything under 400 MiB is flagged. When Databases differs,
            // the check is skipped.
            if (prev != null && prev.RawBytes > 50L * 1024 * 1024 && job.RawBytes < prev.RawBytes / 2 && prev.Databases == job.Databases)
                flag = L.F("full backup is {0}, the previous one was {1} — much of the data is gone",
                    "bản full {0}, bản trước là {1} — nhiều dữ liệu đã biến mất",
                    Util.FormatBytes(job.RawBytes), Util.FormatBytes(prev.RawBytes));
        }
        if (flag.Length == 0) return;

        job.Flag = flag;
        AppLog.Warn(L.F("{0} #{1}: unusual backup — {2}", "{0} #{1}: bản backup bất thường — {2}", a.Name, job.JobId, flag), "guard");
        _rt.AlertAsync(L.F(
            "Unusual backup from {0} (#{1}): {2}. If nobody did this on purpose, the source database may be under attack — check it, and keep the last verified backup.",
            "Bản backup bất thường từ {0} (#{1}): {2}. Nếu không ai chủ động làm việc này, CSDL nguồn có thể đang bị tấn công — hãy kiểm tra và giữ lại bản sạch gần nhất.",
            a.Name, job.JobId, flag));
    }

    /// <summary>Called when a verification restore finishes.</summary>
    public void OnVerificationDone(AgentRecord a, RestoreRequest r, RestoreRecord rec)
    {
        // Ordinary restores neither mark anything verified nor trigger the shrink check.
        if (!r.Verification) return;

        // Record which version of the data has been proven openable. A planner restores on this,
        // so it never builds from a copy that was never shown to work.
        var src = a.History.FirstOrDefault(h => h.JobId == r.JobId);
        if (rec.Ok && src != null)
        {
            // Matching ignores case and adds no duplicates. VerifiedAt moves forward on every
            // passing check, even when the database was already listed.
            if (!src.VerifiedDbs.Contains(r.Database, StringComparer.OrdinalIgnoreCase)) src.VerifiedDbs.Add(r.Database);
            src.VerifiedAt = DateTime.Now;
        }

        // A failed verification marks nothing and raises no shrink alert.
        if (!rec.Ok || !P.AnomalyAlerts) return;

        // Data-poisoning signal: today's copy opens, but it is far smaller than yesterday's.
        // An attacker corrupts the source; the copy still *restores*, so a passing backup test
        // means nothing — unless someone is comparing sizes.
        var prev = a.RestoreHistory.LastOrDefault(x => !ReferenceEquals(x, rec)
            && x.Verification && x.Ok && Core(x.Database).Equals(Core(rec.Database), StringComparison.OrdinalIgnoreCase));
        // The first passing check for a database has nothing to compare against. Matching uses
        // Core, so dated restore copies of the same database are compared with each other.
        if (prev == null) return;

        string shrank = "";
        // A lost table is reported before rows are considered. Rows count only when the previous
        // check had at least 1,000 and the new one falls below 70%: after 10,000 rows, under 7,000
        // alerts.
        if (rec.Tables < prev.Tables)
            shrank = L.F("{0} table(s), the previous check had {1}", "{0} bảng, lần thử trước có {1}", rec.Tables, prev.Tables);
        else if (prev.Rows >= 1000 && rec.Rows < prev.Rows * 0.7)
            shrank = L.F("{0:N0} rows, the previous check had {1:N0}", "{0:N0} dòng, lần thử trước có {1:N0}", rec.Rows, prev.Rows);

        if (shrank.Length == 0) return;
        AppLog.Warn(L.F("{0} · {1}: the verification restore passed but the data shrank — {2}",
            "{0} · {1}: khôi phục thử đạt nhưng dữ liệu teo lại — {2}", a.Name, r.Database, shrank), "guard");
        _rt.AlertAsync(L.F("{0} · {1}: data shrank between two verification restores ({2}). If nobody deleted data on purpose, check the source database.",
            "{0} · {1}: dữ liệu teo lại giữa hai lần khôi phục thử ({2}). Nếu không ai chủ động xoá dữ liệu, hãy kiểm tra CSDL nguồn.",
            a.Name, r.Database, shrank));
    }

    /// <summary>The newest backup of a database that a verification restore has proven openable.</summary>
    public static JobRecord? LastClean(AgentRecord a, string database) =>
        a.History.LastOrDefault(h => h.VerifiedDbs.Contains(database, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// IDs of every backup that is safe to build from: the newest chain whose data a verification
    /// restore has proven openable, plus everything after it. Incremental files are cumulative, so
    /// taking a clean full *and* only the incrementals after it gives the version that was actually
    /// proven — never the ones between, which were never shown to open.
    /// </summary>
    public static HashSet<int> CleanChainJobs(AgentRecord a)
    {
        var proven = new HashSet<int>();
        // Only successful jobs count, and each chain is handled on its own.
        foreach (var chain in a.History.Where(h => h.Ok).GroupBy(h => h.Chain))
        {
            // `h.VerifiedDbs.Count > 0` is only true for databases that were actually checked, so
            // this finds the newest copy of anything that has been proven to open at all.
            var clean = chain.LastOrDefault(h => h.VerifiedDbs.Count > 0);
            if (clean == null) continue;
            // A chain with no full at or before the verified job contributes nothing.
            var full = chain.LastOrDefault(h => h.Kind == BackupKind.Full && h.JobId <= clean.JobId);
            if (full == null) continue;
            // The range runs from the full through the verified job, inclusive, by JobId. Jobs
            // after the verified one are not included.
            foreach (var j in chain.Where(h => h.JobId >= full.JobId && h.JobId <= clean.JobId)) proven.Add(j.JobId);
        }
        return proven;
    }

    /// <summary>"shop_20260321" → "shop", so restore sizes can be compared across days.</summary>
    private static readonly System.Text.RegularExpressions.Regex Dated =
        new(@"_\d{8}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Only a trailing underscore followed by exactly eight digits is removed. Other names are
    /// returned unchanged.
    /// </summary>
    internal static string Core(string name) => Dated.Replace(name, "");
}

/*
 * Holds the Agent's live state: configuration and persisted state loaded from JSON files, the node
 * identity, the spool, the database catalog, pairing codes, progress and queued commands from the
 * Center. Mutators end by calling Notify, which raises Changed so listeners can refresh. Plans
 * arrive signed, are checked against the paired Center's signing key and this node's id, and are
 * stored only when newer. CurrentPlan re-verifies the stored plan on every call. BuildStatus
 * combines spool, catalog, plan and chain state into the report sent out.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>Runtime state of the Agent shared between the UI, the HTTP server and the plan loop.</summary>
public class AgentRuntime
{
    public static string ConfigPath => DataPaths.File("agent.config.json");
    public static string StatePath => DataPaths.File("agent.state.json");

    public AgentConfig Config { get; private set; }
    public AgentState State { get; }
    public NodeIdentity Identity { get; }
    public Spool Spool { get; }

    /// <summary>
    /// Replaced as a whole by RefreshCatalogAsync rather than edited in place; a failed refresh
    /// leaves the previous list and timestamp untouched.
    /// </summary>
    public List<DbCatalog> Catalog { get; private set; } = new();
    public DateTime? CatalogAt { get; private set; }
    public string DbVersion { get; private set; } = "";
    public string CatalogError { get; private set; } = "";

    public bool Busy { get; private set; }
    public double Progress { get; private set; }
    public string Stage { get; private set; } = "";
    /// <summary>
    /// Concurrent queues, so commands can be enqueued on one thread and drained on another without
    /// extra locking; backup verbs and file-copy commands go to separate queues.
    /// </summary>
    public ConcurrentQueue<string> Commands { get; } = new();
    public ConcurrentQueue<string> FileCommandQueue { get; } = new();
    /// <summary>
    /// Work and spool directory paths, joined, as of the last hardening; lets HardenDirs skip work
    /// when the paths have not changed.
    /// </summary>
    private string _hardened = "";
    public string LinkError { get; set; } = "";

    public FileService? Files { get; set; }
    public UsageService? Usage { get; set; }

    /// <summary>Queues a command from the Center: a file-copy command (files-…) or full / inc,
    /// optionally followed by :chain.</summary>
    public void EnqueueCommand(string c)
    {
        // Any command with the files- prefix is logged and handed to FileCommandQueue, skipping
        // the verb and length checks below.
        if (c.StartsWith("files-"))
        {
            AppLog.Info(
                c.StartsWith("files-prune:")
                    ? L.T("Center requested a file-copy cleanup", "Center yêu cầu dọn dẹp copy file")
                    : L.F("Center requested file copy run ({0})", "Center yêu cầu chạy copy file ({0})", c["files-run:".Length..]),
                "link");
            FileCommandQueue.Enqueue(c);
            return;
        }
        // The verb is the text before the first colon: "full:nightly" gives "full", and "inc" with
        // no colon stays "inc".
        var verb = c.Contains(':') ? c[..c.IndexOf(':')] : c;
        // Rejects anything other than full or inc, and any command over 200 characters even with a
        // valid verb. For example, "purge" and a 300-character "full:…" are both dropped without a
        // log entry.
        if (verb != "full" && verb != "inc" || c.Length > 200) return;
        AppLog.Info(verb == "full"
            ? L.T("Center requested a full backup now", "Center yêu cầu chạy full ngay")
            : L.T("Center requested an incremental backup now", "Center yêu cầu chạy incremental ngay"), "link");
        Commands.Enqueue(c);
    }
    public event Action? Changed;
    private readonly object _gate = new();

    public AgentRuntime()
    {
        // Config is loaded first because the spool directory, UI port, language and hardened paths
        // all come from it.
        Config = JsonStore.Load<AgentConfig>(ConfigPath);
        State = JsonStore.Load<AgentState>(StatePath);
        Identity = NodeIdentity.LoadOrCreate(DataPaths.File("agent.identity.json"));
        Spool = new Spool(Config.EffectiveSpoolDir);
        DataPaths.WritePublicUi(Config.UiPort, Config.Language);
        HardenDirs();
    }

    /// <summary>
    /// Exceptions thrown by Changed subscribers are swallowed, so a failing listener cannot abort
    /// the save, progress or plan code that called Notify.
    /// </summary>
    public void Notify() { try { Changed?.Invoke(); } catch { } }

    public void ApplyNetLimits() => NetLimits.Apply(Config.NetLimitKBps, Config.NetLimitFrom, Config.NetLimitTo);

    public void SaveConfig()
    {
        // Only the file write is under _gate, the same lock SaveState uses, so config and state
        // saves never overlap.
        lock (_gate) JsonStore.Save(ConfigPath, Config);
        DataPaths.WritePublicUi(Config.UiPort, Config.Language);
        HardenDirs();
        Notify();
    }

    private void HardenDirs()
    {
        // Directories are restricted only when the work or spool path changes. Saving a config
        // with the same paths does not repeat the permission change.
        var sig = Config.EffectiveWorkDir + "|" + Config.EffectiveSpoolDir;
        if (sig == _hardened) return;
        _hardened = sig;
        Hardening.RestrictDirectory(Config.EffectiveWorkDir);
        Hardening.RestrictDirectory(Config.EffectiveSpoolDir);
    }
    public void SaveState() { lock (_gate) JsonStore.Save(StatePath, State); }

    /// <summary>
    /// Decrypted from the protected form on every read; the plain password is not stored on the
    /// object.
    /// </summary>
    public string DbPassword => Secret.Unprotect(Config.Db.PasswordProtected);

    public void SetProgress(bool busy, double pct, string stage)
    {
        Busy = busy;
        // Clamped to 0–100, so a caller passing 120 shows 100 and -5 shows 0.
        Progress = Math.Clamp(pct, 0, 100);
        Stage = stage;
        Notify();
    }

    /// <summary>Lets the Agent listen for pairing requests even without a Center.</summary>
    public bool InboundListening { get; set; }

    public string? ActiveCode { get; private set; }
    public DateTime ActiveCodeExpires { get; private set; }

    private int _wrongCodes;

    public void WrongPairCode()
    {
        // The increment is atomic, so concurrent wrong guesses are all counted. Attempts 1–4 only
        // count; the fifth and any later one cancel the code.
        if (Interlocked.Increment(ref _wrongCodes) < 5) return;
        ActiveCode = null;
        AppLog.Warn(L.F("The pairing code was cancelled after {0} wrong attempts — create a new one", "Mã ghép cặp đã bị huỷ sau {0} lần sai — hãy tạo mã mới", 5), "pair");
        Notify();
    }

    public string NewPairCode()
    {
        // Resetting the counter gives each new code a fresh budget of five wrong attempts.
        _wrongCodes = 0;
        ActiveCode = Pairing.NewCode();
        ActiveCodeExpires = DateTime.Now + Pairing.CodeLifetime;
        Notify();
        return ActiveCode;
    }

    /// <summary>
    /// Both conditions must hold, so a code is rejected after ClearCode, after cancellation, or
    /// once local time reaches the expiry.
    /// </summary>
    public bool CodeValid => ActiveCode is not null && DateTime.Now < ActiveCodeExpires;
    public void ClearCode() { ActiveCode = null; Notify(); }

    // ---------------- MariaDB catalog ----------------

    public async Task<string?> RefreshCatalogAsync(CancellationToken ct = default)
    {
        try
        {
            // The password is decrypted once and used for both queries. If the version query
            // succeeds and the catalog query throws, DbVersion is already updated while Catalog
            // keeps its old value.
            var pw = DbPassword;
            DbVersion = await MariaDbCatalog.GetVersionAsync(Config.Db, pw, ct);
            Catalog = await MariaDbCatalog.LoadAsync(Config.Db, pw, ct);
            CatalogAt = DateTime.Now;
            CatalogError = "";
            Notify();
            return null;
        }
        catch (Exception e)
        {
            CatalogError = e.Message;
            Notify();
            return e.Message;
        }
    }

    /// <summary>
    /// ShareAll overrides the list. Otherwise names match without regard to case, so "Shop" matches
    /// a shared "shop".
    /// </summary>
    public bool IsShared(string db) => Config.ShareAll || Config.SharedDatabases.Any(x => x.Equals(db, StringComparison.OrdinalIgnoreCase));

    public List<DbCatalog> SharedCatalog() => Catalog.Where(c => IsShared(c.Name)).ToList();

    // ---------------- plans ----------------

    /// <summary>Lịch hiện tại (<see cref="Plan"/>) của Node lưu trong <see cref="AgentState.Plan"/> — trả về <c>null</c> nếu Node chưa được ghép cặp với một Center
    /// (<see cref="AgentConfig.Center"/> bằng <c>null</c> hoặc ghép cặp chưa xác nhận) hoặc Node chưa có lịch hợp lệ từ Center. <seealso cref="PlanProblem"/> ghi lại lý do cụ thể cho UI.</summary>
    public Plan? CurrentPlan()
    {
        var sp = State.Plan;
        // The stored plan is re-verified on every call, so re-pairing with a Center whose key
        // differs makes the old plan invalid at once.
        if (sp is null || Config.Center is null || !Config.Center.Confirmed)
            return null;
        return VerifyPlan(sp, out _);
    }

    /// <summary>Why the server is not scheduled — shown in the UI so the Agent never silently does nothing.</summary>
    public string PlanProblem()
    {
        if (Config.Center is null) return L.T("this Agent is not paired with a Center yet", "Agent chưa ghép với Center");
        if (!Config.Center.Confirmed) return L.T("the pairing is waiting for the confirmation code to be confirmed on both sides", "ghép cặp đang chờ xác nhận mã ở cả hai bên");
        var sp = State.Plan;
        if (sp is null) return L.T("no schedule has been received from the Center yet", "chưa nhận được lịch nào từ Center");
        // An empty string means there is no problem: the Center is paired and confirmed, and the
        // stored plan verifies.
        return VerifyPlan(sp, out var why) is not null ? "" : L.F("the stored schedule is not accepted ({0}) — it must be re-sent by a Center running version {1}", "lịch đang lưu không được chấp nhận ({0}) — cần Center bản {1} gửi lại", why, "1.4.0");
    }

    public Plan? VerifyPlan(SignedPlan sp, out string error)
    {
        error = "";
        if (Config.Center is null) { error = L.T("not paired with a Center", "chưa ghép Center"); return null; }
        byte[] sig;
        // A signature that is not valid Base64 is rejected here, before any cryptographic check.
        try { sig = Convert.FromBase64String(sp.Signature); }
        catch { error = L.T("malformed signature", "chữ ký sai định dạng"); return null; }
        // The signature covers the exact UTF-8 bytes of PlanJson and is checked against the paired
        // Center's signing key before the JSON is parsed.
        if (!NodeIdentity.Verify(Config.Center.Peer.SignPub, Encoding.UTF8.GetBytes(sp.PlanJson), sig))
        {
            error = L.T("invalid plan signature", "chữ ký kế hoạch không hợp lệ");
            return null;
        }
        var plan = JsonStore.Deserialize<Plan>(sp.PlanJson);
        // A correctly signed plan is still refused if its AgentId differs from this node's id, so
        // a plan meant for another Agent cannot be replayed here.
        if (plan is null || plan.AgentId != Identity.NodeId)
        {
            error = L.T("the plan was issued for another Agent", "kế hoạch được lập cho Agent khác");
            return null;
        }
        return plan;
    }

    public bool AcceptPlan(SignedPlan sp)
    {
        var plan = VerifyPlan(sp, out var why);
        if (plan is null) { AppLog.Warn(L.F("Rejected plan from the Center: {0}", "Từ chối kế hoạch từ Center: {0}", why), "plan"); return false; }
        var current = CurrentPlan();
        // Versions only move forward. With v3 stored, an incoming v3 or v2 returns false without a
        // log entry; any version is accepted when no valid plan is stored.
        if (current is not null && plan.Version <= current.Version) return false;
        // The signed form is stored rather than the parsed plan, so CurrentPlan can verify it
        // again after a restart.
        State.Plan = sp;
        SaveState();
        // The lists below only build the log message. They show per-database schedules for
        // selections with chains, and name scoped databases that are not shared.
        var scope = plan.Scope.Where(s => s.Mode != DbMode.Skip).ToList();
        var skipped = scope.Where(s => !IsShared(s.Name)).Select(s => s.Name).ToList();
        var datasets = scope.Where(s => BackupChains.Of(s).Length > 0);
        AppLog.Info(L.F("Received plan v{0}: full at {1}, incremental every {2} min", "Nhận kế hoạch v{0}: full {1}, incremental mỗi {2} phút", plan.Version, plan.Schedule.FullAt, plan.Schedule.IncrementalEveryMinutes)
            + string.Concat(datasets.Select(s => L.F(" · {0}: full at {1}, every {2} min", " · {0}: full {1}, mỗi {2} phút", s.Name, s.OwnSchedule.FullAt, s.OwnSchedule.IncrementalEveryMinutes)))
            + (skipped.Count > 0 ? L.F(" · skipping databases that are not shared: {0}", " · bỏ qua DB không được chia sẻ: {0}", string.Join(", ", skipped)) : ""), "plan");
        Notify();
        return true;
    }

    /// <summary>The databases this Node actually backs up from a plan: the sub-set of the Center's scope whose
    /// database is shared with this Node.</summary>
    public List<DbSelection> EffectiveScope(Plan plan)
    {
        // Skipped selections and databases not shared with this node are dropped here, whatever
        // the Center asked for.
        var scope = plan.Scope.Where(s => s.Mode != DbMode.Skip && IsShared(s.Name)).ToList();
        // mysql holds the server's own metadata (users, grants); it is added whenever any database is backed up
        // and the server has it.
        if (scope.Count > 0 && !scope.Any(s => s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase))
            && Catalog.Any(c => c.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase)))
            scope.Add(new DbSelection { Name = "mysql", Mode = DbMode.All });
        return scope;
    }

    // ---------------- status ----------------

    public AgentStatus BuildStatus()
    {
        var warnings = new List<string>();
        var free = Util.FreeSpace(Config.EffectiveSpoolDir);
        // Warns only when the reported free space is positive and below the configured threshold.
        if (free > 0 && free < Config.SpoolWarnFreeBytes)
            warnings.Add(L.F("The drive holding the Agent spool has only {0} free", "Ổ chứa thư mục chờ trên Agent còn {0}", Util.FormatBytes(free)));
        if (CatalogError.Length > 0)
            warnings.Add(L.F("Cannot read the database: {0}", "Không đọc được CSDL: {0}", CatalogError));

        var plan = CurrentPlan();
        if (plan is not null)
        {
            // Warn only about the databases this Node actually backs up.
            var nonInnoDb = MariaDbCatalog.NonInnoDbTables(Catalog, EffectiveScope(plan).Where(s => !s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase)));
            if (nonInnoDb.Count > 0)
                warnings.Add(L.F("{0} tables are not InnoDB — writes are locked while these tables are copied", "{0} bảng không phải InnoDB — backup sẽ khoá ghi trong lúc chép các bảng này", nonInnoDb.Count));
        }

        var status = new AgentStatus
        {
            Name = Config.Name,
            Os = Util.OsDescription(),
            DbVersion = DbVersion,
            Catalog = SharedCatalog(),
            CatalogReady = CatalogError.Length == 0 && Catalog.Count > 0,
            PlanVersion = plan?.Version ?? 0,
            Busy = Busy,
            Progress = Progress,
            Stage = Stage,
            LastFullAt = State.LastFullAt,
            LastBackupAt = State.LastBackupAt,
            LastError = State.LastError,
            Spool = Spool.List(),
            SpoolFreeBytes = free,
            Warnings = warnings,
            Features = 1,
            // Mọi chuỗi đang chạy (gồm cả "" — chuỗi mặc định), mỗi chuỗi một mốc thời gian riêng.
            Chains = State.Chains.Select(kv => new ChainStatus
            {
                Chain = kv.Key == BackupChains.StoreKey("") ? "" : kv.Key,
                LastFullAt = kv.Value.LastFullAt,
                LastBackupAt = kv.Value.LastBackupAt,
                LastError = kv.Value.LastError,
            }).ToList(),
        };
        // Adds file-copy details only when a FileService has been attached; otherwise the status
        // is returned without them.
        Files?.FillStatus(status);
        return status;
    }
}

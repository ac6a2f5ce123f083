using System.Collections.Concurrent;
using System.Net.Http;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>Runtime state about the Agents. Everything that outlives a request lives here: the
/// configuration, the paired Agents, the active pairing code and per-Agent activity. Plans are signed here.</summary>
public class CenterRuntime
{
    public static string ConfigPath => DataPaths.File("center.config.json");
    public CenterConfig Config { get; }
    public NodeIdentity Identity { get; }

    public event Action? Changed;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, AgentRecord> _agents =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Live description per Agent ("importing inventory.sql", "resending 3")... shown in the dashboard.</summary>
    public ConcurrentDictionary<string, string> Activity { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? ActiveCode { get; private set; }
    public DateTime ActiveCodeExpires { get; private set; }

    public CenterRuntime()
    {
        Config = JsonStore.Load<CenterConfig>(ConfigPath);
        // An empty storage path falls back to the default directory, and the save below writes
        // that default back to the config file.
        if (string.IsNullOrWhiteSpace(Config.StoragePath)) Config.StoragePath = DataPaths.Dir("storage");
        SaveConfig();
        HardenStorage();

        Identity = NodeIdentity.LoadOrCreate(DataPaths.File("center.identity.json"));

        foreach (string f in Directory.GetFiles(DataPaths.Dir("agents"), "*.json"))
        {
            AgentRecord a = JsonStore.Load<AgentRecord>(f);
            // Records without a peer NodeId are skipped and never loaded into _agents.
            if (!string.IsNullOrEmpty(a.Peer.NodeId)) { a.Prep(""); _agents[a.Id] = a; }
        }

        // Re-sign every restored plan that is not yet bound to its own Agent.
        foreach (AgentRecord a in _agents.Values.Where(x => x.Plan.AgentId != x.Id).ToList()) SignPlan(a);
    }

    /// <summary>
    /// A failing subscriber must not break the caller that changed state, so exceptions from
    /// handlers are swallowed.
    /// </summary>
    public void Notify() { try { Changed?.Invoke(); } catch { } }

    /// <summary>Re-apply the upload speed limit, on boot and after the UI changes it.</summary>
    public void ApplyNetLimits()
        => NetLimits.Apply(Config.NetLimitKBps, Config.NetLimitFrom, Config.NetLimitTo);

    public void SaveConfig()
    {
        lock (_gate) JsonStore.Save(ConfigPath, Config);
        DataPaths.WritePublicUi(Config.UiPort, Config.Language);
        Notify();
    }

    /// <summary>Set once the pairing listener has actually bound a non-loopback address (Network in
    /// use). Shown on the dashboard so a pinned Center is not mistaken for an unreachable one.</summary>
    public bool ListeningOnNetwork { get; set; }

    private string? _hardened;

    /// <summary>Restrict the backup storage directory, whenever the storage path changes.</summary>
    public void HardenStorage()
    {
        string path = Config.StoragePath;
        // Remembers the last restricted path, so the restriction runs once per storage path even
        // though AgentDir and IncomingDir call this every time.
        if (string.IsNullOrWhiteSpace(path) || path == _hardened) return;
        _hardened = path;
        Hardening.RestrictDirectory(path);
    }

    public IReadOnlyList<AgentRecord> Agents =>
        _agents.Values.OrderBy(a => a.Name).ToList();

    public AgentRecord? GetAgent(string id) => _agents.TryGetValue(id, out AgentRecord? a) ? a : null;

    public string? SignPubOf(string nodeId) => GetAgent(nodeId)?.Peer.SignPub;

    public void SaveAgent(AgentRecord a)
    {
        lock (_gate)
        {
            _agents[a.Id] = a;
            JsonStore.Save(Path.Combine(DataPaths.Dir("agents"), a.Id + ".json"), a);
        }
        Notify();
    }

    public void RemoveAgent(string id)
    {
        lock (_gate)
        {
            _agents.TryRemove(id, out _);
            try { File.Delete(Path.Combine(DataPaths.Dir("agents"), id + ".json")); } catch { }
        }
        Notify();
    }

    /// <summary>Directory receiving an Agent's backups. The name is made filesystem-safe.</summary>
    public string AgentDir(string id)
    {
        HardenStorage();
        string d = Path.Combine(Config.StoragePath, Util.SafeFileName(id));
        Directory.CreateDirectory(d);
        return d;
    }

    public string IncomingDir()
    {
        HardenStorage();
        string d = Path.Combine(Config.StoragePath, "_incoming");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// A MinFreeGb below 1 counts as 1. For example, 5 gives 5 × 1,073,741,824 = 5,368,709,120
    /// bytes.
    /// </summary>
    public long MinFreeBytes => Math.Max(1, Config.MinFreeGb) * 1024L * 1024L * 1024L;

    private int _wrongCodes;

    /// <summary>A wrong pairing code was tried against the active one. After a few wrong guesses the
    /// code is cancelled rather than left open.</summary>
    public void WrongPairCode()
    {
        // Interlocked keeps concurrent wrong guesses from losing counts. The fifth wrong guess
        // cancels the code. The counter is reset only by NewPairCode, so later guesses keep it
        // cancelled.
        if (Interlocked.Increment(ref _wrongCodes) < 5) return;
        ActiveCode = null;
        AppLog.Warn(L.F("The pairing code was cancelled after {0} wrong attempts — create a new one", "Mã ghép cặp đã bị huỷ sau {0} lần sai — hãy tạo mã mới", 5), "pair");
        Notify();
    }

    public string NewPairCode()
    {
        // The counter is reset before the new code becomes active, so earlier wrong guesses do not
        // count against it.
        _wrongCodes = 0;
        ActiveCode = Pairing.NewCode();
        ActiveCodeExpires = DateTime.Now + Pairing.CodeLifetime;
        Notify();
        return ActiveCode;
    }

    /// <summary>
    /// The code is valid only when it is set and not yet expired, both checked against local time.
    /// </summary>
    public bool CodeValid => ActiveCode != null && DateTime.Now < ActiveCodeExpires;
    public void ClearCode() { ActiveCode = null; Notify(); }

    // ----------------------------------------------------------------- plan construction

    /// <summary>Sign the Plan (what the Center wants running, already resolved — never guessed by the Agent).</summary>
    public void SignPlan(AgentRecord a)
    {
        // AgentId is set before serializing so the signature binds the plan to this Agent. The
        // constructor's re-sign filter relies on this being set.
        a.Plan.AgentId = a.Id;
        // Version is the larger of the current UTC ticks and the previous version plus one, so it
        // rises even if the clock steps back. Outgoing sends the plan only while the Agent reports
        // an older version.
        a.Plan.Version = Math.Max(DateTime.UtcNow.Ticks, a.Plan.Version + 1);
        a.Plan.IssuedAt = DateTime.Now;
        a.SummarizePrepared();
        string planJson = JsonStore.Serialize(a.Plan);
        // The signature covers the exact UTF-8 bytes of planJson, and those bytes are shipped as
        // PlanJson. Any field changed on the Plan after this line is not covered until the plan is
        // signed again.
        byte[] sig = Identity.Sign(System.Text.Encoding.UTF8.GetBytes(planJson));
        a.SignedPlan = new SignedPlan { PlanJson = planJson, Signature = Convert.ToBase64String(sig) };
        SaveAgent(a);
        AppLog.Info(L.F("{0}: new plan v{1} signed", "{0}: lập kế hoạch mới v{1}", a.Name, a.Plan.Version), "plan");
    }

    public void SetActivity(string agentId, string? text)
    {
        // Null clears the Agent's activity entry instead of storing it.
        if (text == null) Activity.TryRemove(agentId, out _); else Activity[agentId] = text;
        Notify();
    }

    /// <summary>Telegram alert (Center → operator).</summary>
    public async Task AlertAsync(string text)
    {
        TelegramConfig t = Config.Telegram;
        if (!t.Enabled) return;
        await Telegram.SendAsync(Secret.Unprotect(t.BotTokenProtected), t.ChatId, "LanmeLia · " + Config.Name + "\n" + text);
    }

    /// <summary>Connection details of the local MariaDB, as seen by the Center.</summary>
    public DbConnectionInfo LocalDbInfo => new()
    {
        Host = Config.LocalDb.Host, Port = Config.LocalDb.Port,
        User = Config.LocalDb.User, PasswordProtected = Config.LocalDb.PasswordProtected
    };

    public string ToolFor(AgentRecord a) => BackupTool.Find(a.Status.DbVersion, Config.MariabackupPath);
}

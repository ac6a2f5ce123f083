using System.Text.Json.Serialization;

using LanmeLia.Core.Models;
using LanmeLia.Core.Services;
namespace LanmeLia.Agent.Services;

public class AgentConfig
{
    public string Name { get; set; } = Environment.MachineName;
    public DbConnectionInfo Db { get; set; } = new();
    public string BackupToolPath { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public string SpoolDir { get; set; } = "";
    public List<string> SharedDatabases { get; set; } = new();
    /// <summary>When true: share every database. Off = exactly SharedDatabases.</summary>
    public bool ShareAll { get; set; }
    public bool AllowInbound { get; set; }          // accept the Center (off until Center connection is enabled)
    public int InboundPort { get; set; } = 8731;
    public int UiPort { get; set; } = 8730;
    public int KeepLocalCopies { get; set; } = 2;       // Client local retention
    public bool SkipIfUnchanged { get; set; } = true;   // don't re-push an identical FULL
    /// <summary>Warn in the UI when the spool (local backup) drive has less free space than this; 0 = off.</summary>
    public long SpoolWarnFreeBytes { get; set; } = 5L * 1024 * 1024 * 1024;
    public string PinHash { get; set; } = "";
    public string Language { get; set; } = "en";     // "en" or "vi"
    public CenterLink? Center { get; set; }
    public bool SetupDone { get; set; }
    // File backup
    public string CloudUrl { get; set; } = "https://backup-cloud.example";
    public string CloudEmail { get; set; } = "";
    public string CloudTokenProtected { get; set; } = "";
    public bool CloudSignedIn => !string.IsNullOrEmpty(CloudTokenProtected);
    public List<Core.Files.FileSetConfig> FileSets { get; set; } = new();
    public List<Core.Files.FileSubscription> FileSubscriptions { get; set; } = new();
    // Sign-in + usage register
    public DateTime? UsageConsentAt { get; set; }

    /// <summary>
    /// Requires both a consent time and a non-empty email; either one alone does not count as
    /// registered.
    /// </summary>
    [JsonIgnore] public bool UsageRegistered => UsageConsentAt.HasValue && UsageEmail.Length > 0;
    /// <summary>True when the usage register holds OR a cloud account is signed in — either proves
    /// the customer has an account, which is the condition for sending a free copy.</summary>
    [JsonIgnore] 
    public bool FreeCopyAllowed => UsageRegistered || CloudSignedIn;
    public string UsageEmail { get; set; } = "";
    // Usage limits
    public int NetLimitKBps { get; set; }            // 0 = unlimited; KB per second total
    public string NetLimitFrom { get; set; } = "";   // "HH:mm" start of the speed window; empty = always
    public string NetLimitTo { get; set; } = "";     // "HH:mm" end of the window
    public int FileThreads { get; set; }             // parallel file uploads; 0 = Auto
    /// <summary>
    /// Auto follows the core count within 4..8, so 2 cores give 4 and 16 cores give 8. A set value
    /// is held to 1..64, so 100 becomes 64. Negative values mean Auto.
    /// </summary>
    [JsonIgnore] public int EffectiveFileThreads => FileThreads <= 0 ? Math.Clamp(Environment.ProcessorCount, 4, 8) : Math.Clamp(FileThreads, 1, 64);
    public int FileParallelJobs { get; set; } = 2;   // file sets backed up concurrently
    public int NetMaxOutageMinutes { get; set; } = 30; // abort after this long waiting on the network
    // Every relative data path is rooted at the dedicated service store, never the process CWD.
    public string EffectiveWorkDir => !string.IsNullOrWhiteSpace(WorkDir) ? WorkDir : DataPaths.Dir("work");
    public string EffectiveSpoolDir => !string.IsNullOrWhiteSpace(SpoolDir) ? SpoolDir : DataPaths.Dir("spool");
}

public class CenterLink
{
    public ConnectionMode Mode { get; set; }
    public string? CenterUrl { get; set; }             // Agent mode: where the Center lives
    public PeerInfo Peer { get; set; } = new();        // Center mode: the remote Agent
    public string ConfirmCode { get; set; } = "";      // two-sided pairing code (any mode)
    /// <summary>
    /// A stored link without this field reads back as confirmed.
    /// </summary>
    public bool Confirmed { get; set; } = true;        // pinned via a shared confirmation code
    public DateTime PairedAt { get; set; }
    public DateTime? LastContact { get; set; }
}

/// <summary>Per-backup-chain progress. One chain = one full+differential sequence.</summary>
public class ChainState
{
    public string ScopeKey { get; set; } = "";   // StoreKey of the databases this chain covers ("" = all)
    public string? LastFullDir { get; set; }
    public string? LastDir { get; set; }
    public int? LastJobId { get; set; }
    public string? LastToLsn { get; set; }
    public DateTime? LastFullAt { get; set; }
    public DateTime? LastBackupAt { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public string LastError { get; set; } = "";
}

public class AgentState
{
    /// <summary>The progress record for one chain ("" = the default all-databases chain).
    /// Migrates the legacy single-chain fields into the default chain on first touch.</summary>
    public ChainState Chain(string chain)
    {
        // Both the lookup and the stored key go through StoreKey, matching the key Summarize
        // compares against.
        var key = BackupChains.StoreKey(chain);
        if (Chains.TryGetValue(key, out var c)) return c;
        c = new ChainState();
        // Legacy flat fields are copied only into the default chain, and only while no chain
        // exists. Once any chain is stored, they are never copied again.
        if (chain.Length == 0 && Chains.Count == 0)
        {
            c.LastFullDir = LastFullDir; c.LastDir = LastDir; c.LastJobId = LastJobId; c.LastToLsn = LastToLsn;
            c.LastFullAt = LastFullAt; c.LastBackupAt = LastBackupAt; c.LastAttemptAt = LastAttemptAt; c.LastError = LastError;
        }
        // Stored before returning, so later calls hand back this same record and a caller's edits
        // stay in Chains.
        Chains[key] = c;
        return c;
    }

    /// <summary>Recompute the flat summary fields from every chain.</summary>
    public void Summarize()
    {
        // With no chains, the flat fields keep the values they were loaded with.
        if (Chains.Count == 0) return;
        // Max skips null times and yields null only when every chain lacks a value.
        LastBackupAt = Chains.Values.Max(c => c.LastBackupAt);
        LastFullAt = Chains.Values.Max(c => c.LastFullAt);
        LastAttemptAt = Chains.Values.Max(c => c.LastAttemptAt);
        // Prefixes appear only when there is more than one chain, and the default chain is passed
        // to Label as "". Two failing chains give "[label] err · [label] err", while a single
        // chain gives just its error.
        var errs = Chains.Where(kv => kv.Value.LastError.Length > 0)
                         .Select(kv => Chains.Count > 1
                             ? "[" + BackupChains.Label(kv.Key == BackupChains.StoreKey("") ? "" : kv.Key) + "] " + kv.Value.LastError
                             : kv.Value.LastError).ToList();
        LastError = string.Join(" · ", errs);
    }

    public SignedPlan? Plan { get; set; }            // latest plan Center sent
    public int JobCounter { get; set; }
    public List<JobRecord> History { get; set; } = new();
    // Per-chain progress; the flat fields below mirror the latest across chains.
    public Dictionary<string, ChainState> Chains { get; set; } = new();
    public string? LastFullDir { get; set; }
    public string? LastDir { get; set; }
    public int? LastJobId { get; set; }
    public string? LastToLsn { get; set; }
    public DateTime? LastFullAt { get; set; }
    public DateTime? LastBackupAt { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public string LastError { get; set; } = "";
}

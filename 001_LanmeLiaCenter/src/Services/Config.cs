using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanmeLia.Center.Services;

/// <summary>
/// The property initializers are the defaults a fresh config starts with.
/// </summary>
public class CenterConfig
{
    public string Name { get; set; } = Environment.MachineName;
    /// <summary>"en" or "vi".</summary>
    public string Language { get; set; } = "en";
    /// <summary>Port for the web UI. Agents never connect to this port.</summary>
    public int UiPort { get; set; } = 8720;
    /// <summary>Port Agents connect to. Speaks only the small backup API.</summary>
    public int AgentPort { get; set; } = 8721;
    /// <summary>When true, the UI port accepts network traffic instead of loopback only.</summary>
    public bool UiAllowNetwork { get; set; }
    public string PublicAddress { get; set; } = "";
    public string StoragePath { get; set; } = "";
    public string MariabackupPath { get; set; } = "";
    /// <summary>0 = unlimited per agent, otherwise GB.</summary>
    public int AgentQuotaGb { get; set; }
    /// <summary>KB/s, 0 = unlimited.</summary>
    public int NetLimitKBps { get; set; }
    /// <summary>When non-empty with <see cref="NetLimitTo"/>, restrict the bandwidth cap to a local time window.</summary>
    public string NetLimitFrom { get; set; } = "";
    /// <summary>End of the off-peak window (local HH:mm). The cap falls back to unlimited outside it.</summary>
    public string NetLimitTo { get; set; } = "";
    /// <summary>Agents downloaded at once. Parallel pulls use more of the link.</summary>
    public int PullParallel { get; set; } = 4;
    public bool AutoPrepare { get; set; } = true;
    public int KeepFullDays { get; set; } = 7;
    public int KeepIncDays { get; set; } = 3;
    public int LateAlertMinutes { get; set; } = 90;
    public LocalDbConfig LocalDb { get; set; } = new();
    public VerifyConfig Verify { get; set; } = new();
    public TelegramConfig Telegram { get; set; } = new();
    /// <summary>Web UI access PIN, hashed. Empty means no PIN is set yet.</summary>
    public string PinHash { get; set; } = "";
    /// <summary>Free space to keep on the storage drive.</summary>
    public int MinFreeGb { get; set; } = 5;
    public List<string> VerifyDatabases { get; set; } = new();

    /// <summary>License key and the signed license received from LanmeLia.</summary>
    public LicenseInfo License { get; set; } = new();

    /// <summary>One off-site copy of this estate's backups -- lanmelia cloud or your own bucket.</summary>
    public OffsiteConfig Offsite { get; set; } = new();

    public ProtectConfig Protect { get; set; } = new();

    /// <summary>Other one-way mirrors -- see <see cref="MirrorPeer"/>.</summary>
    public List<MirrorPeer> MirrorPeers { get; set; } = new();

    /// <summary>Mirrors pulled from -- see <see cref="MirrorSource"/>.</summary>
    public List<MirrorSource> MirrorSources { get; set; } = new();
}

/// <summary>
/// An off-site copy of this estate's backups -- lanmelia cloud, or the operator's own bucket.
/// </summary>
public class OffsiteConfig
{
    public bool Enabled { get; set; }

    /// <summary>True when the operator's own bucket is located in Vietnam.</summary>
    public bool InVietnam { get; set; }

    public DateTime? CheckedAt { get; set; }

    public DateTime? LastOkAt { get; set; }

    public bool PruneRefused { get; set; }

    public DateTime? LateAlertAt { get; set; }

    /// <summary>"saint" or "s3". "saint" is the lanmelia add-on's own R2 and needs no credentials here; "s3" is the operator's own bucket.</summary>
    public string Kind { get; set; } = "s3";

    /// <summary>S3 endpoint, e.g. https://&lt;account&gt;.r2.cloudflarestorage.com. Ignored for saint.</summary>
    public string Endpoint { get; set; } = "";
    public string Region { get; set; } = "auto";
    public string Bucket { get; set; } = "";
    public string AccessKey { get; set; } = "";
    /// <summary>DPAPI ciphertext -- this secret authorises the deletes the lock exists to refuse, so it does not sit in plaintext next to the data it guards.</summary>
    public string SecretProtected { get; set; } = "";
    public string Prefix { get; set; } = "";

    public int LockDays { get; set; } = 30;

    public int KeepDays { get; set; } = 30;

    /// <summary>What the last check found about the store's lock; "" before any check.</summary>
    public string LockState { get; set; } = "";

    public string LastError { get; set; } = "";

    [JsonIgnore]
    public bool Immutable => LockState is "object-lock" or "refuses-delete" or "server";

    [JsonIgnore]
    public string Label => Kind == "saint" ? "LanmeLia R2" : "S3 · " + Bucket;

    /// <summary>The store this configuration names: "saint", or s3|endpoint|bucket|prefix.</summary>
    public string StoreKey() => Kind == "saint"
        ? "saint"
        : $"s3|{Endpoint.Trim().TrimEnd('/')}|{Bucket.Trim()}|{Prefix.Trim().Trim('/')}";

    /// <summary>True when the copy may sit outside Vietnam: the saint store, or an own bucket not marked as in Vietnam.</summary>
    [JsonIgnore]
    public bool CrossBorder => Enabled && (Kind == "saint" || !InVietnam);
}

public class ProtectConfig
{
    public bool DelayEnabled { get; set; } = true;

    public int DelayHours { get; set; } = 72;

    /// <summary>Changes to safety settings that are waiting out their delay (see <see cref="PendingChange"/>).</summary>
    public List<PendingChange> Pending { get; set; } = new();

    public bool AnomalyAlerts { get; set; } = true;

    /// <summary>When the recovery kit was last exported. Null until somebody has exported one.</summary>
    public DateTime? KitExportedAt { get; set; }
}

/// <summary>
/// A change to a safety setting that waits out <see cref="ProtectConfig.DelayHours"/> before it lands.
/// </summary>
public class PendingChange
{
    /// <summary>
    /// The Id is the first eight hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Kind { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// CreatedAt is local time, so anything compared with it must also use local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime EffectiveAt { get; set; }
}

/// <summary>
/// The other side of a mirror this Center sends its backups to, seen from this end.
/// </summary>
public class MirrorPeer
{
    public bool Confirmed { get; set; }

    public PeerInfo Peer { get; set; } = new();

    /// <summary>Confirm code shown during pairing.</summary>
    public string ConfirmCode { get; set; } = "";

    public DateTime PairedAt { get; set; }

    public DateTime? LastSeen { get; set; }
}

/// <summary>
/// The other side of a mirror whose data this Center keeps.
/// </summary>
public class MirrorSource
{
    public bool Confirmed { get; set; }

    public PeerInfo Peer { get; set; } = new();

    public string Url { get; set; } = "";

    /// <summary>Confirm code given during pairing.</summary>
    public string ConfirmCode { get; set; } = "";

    public int KeepDays { get; set; } = 30;

    public DateTime PairedAt { get; set; }

    public DateTime? LastSync { get; set; }

    public long Bytes { get; set; }

    public int Files { get; set; }

    public int Agents { get; set; }

    public DateTime? NewestBackup { get; set; }

    public string LastError { get; set; } = "";
}

public class LicenseInfo
{
    public string Key { get; set; } = "";
    /// <summary>Server-signed license token (plan, limits, expiry).</summary>
    public string Token { get; set; } = "";
    public string Sig { get; set; } = "";
    public DateTime? ActivatedAt { get; set; }
    public DateTime? LastCheckAt { get; set; }
    public DateTime? LastStatsAt { get; set; }
    public string Email { get; set; } = "";
    public string LastMessage { get; set; } = "";
}

public class LocalDbConfig
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "root";
    /// <summary>Protected password.</summary>
    public string PasswordProtected { get; set; } = "";
}

public class VerifyConfig
{
    public bool Enabled { get; set; }
    public string At { get; set; } = "03:00";
    public int KeepDays { get; set; } = 3;
}

public class TelegramConfig
{
    public bool Enabled { get; set; }
    public string BotTokenProtected { get; set; } = "";
    public string ChatId { get; set; } = "";
}

/// <summary>The prepared copy of one backup chain.</summary>
public class PreparedState
{
    public string Dir { get; set; }
    public int? FullJobId { get; set; }
    public int? ThroughJobId { get; set; }
    public DateTime? DataTime { get; set; }
    public string Status { get; set; } = "";
}

/// One paired Agent (or pending pairing) as the Center sees it.
public class AgentRecord
{
    public PeerInfo Peer { get; set; } = new();
    public string ConfirmCode { get; set; } = "";
    /// <summary>False until the operator confirms the code shown during pairing.</summary>
    public bool Confirmed { get; set; } = true;
    public AgentStatus Status { get; set; } = new();
    public Plan Plan { get; set; } = new();
    public ConnectionMode Mode { get; set; }
    public string AgentUrl { get; set; }
    /// <summary>Push request that failed and is waiting for the agent online - drained on next heartbeat.</summary>
    public List<string> PendingCommands { get; set; } = new();
    public string LastLinkError { get; set; } = "";
    public DateTime PairedAt { get; set; }
    public DateTime? LastSeen { get; set; }
    public List<JobRecord> History { get; set; } = new();
    public SignedPlan SignedPlan { get; set; }
    public string PreparedDir { get; set; }
    /// Legacy prepared copy, moved into PreparedChains[""] on first use.
    public int? PreparedFullJobId { get; set; }
    public int? PreparedThroughJobId { get; set; }
    public string PrepareStatus { get; set; } = "";
    public DateTime? PreparedDataTime { get; set; }
    public DateTime? LateAlertSentAt { get; set; }
    public List<RestoreRecord> RestoreHistory { get; set; } = new();
    /// <summary>Center's classification of each safety setting an Agent reported.</summary>
    public Dictionary<string, int> RiskLevels { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>Prepared copy per backup chain, keyed by the chain's store key.</summary>
    public Dictionary<string, PreparedState> PreparedChains { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Bumped on every manifest/job change for this agent.
    /// The offsite worker skips agents whose version hasn't moved since the last pass instead of re-reading and re-diffing an unchanged manifest on a timer.</summary>
    public long OffsiteSnapshotVersion { get; set; }

    /// <summary>
    /// Returns the chain's prepared state, creating it if missing. For the unnamed chain, this also
    /// moves the legacy single-copy fields in on first use.
    /// </summary>
    public PreparedState Prep(string chain)
    {
        // Entries are keyed by StoreKey(chain), not by the raw name. PrepOrNull must look them up
        // the same way.
        var key = BackupChains.StoreKey(chain);
        // Background services and the UI can both reach this dictionary, and it is not
        // thread-safe, so every access locks it.
        lock (PreparedChains)
        {
            if (PreparedChains.TryGetValue(key, out var existing)) return existing;
            var p = new PreparedState();
            if (chain.Length == 0 && PreparedDir != null)
            {
                p.Dir = PreparedDir;
                p.FullJobId = PreparedFullJobId;
                p.ThroughJobId = PreparedThroughJobId;
                p.DataTime = PreparedDataTime;
                p.Status = PrepareStatus;
                // Clearing PreparedDir makes the migration run once only. PreparedDataTime and
                // PrepareStatus are left in place because SummarizePrepared rewrites them as the
                // summary across chains.
                PreparedDir = null;
                PreparedFullJobId = null;
                PreparedThroughJobId = null;
            }
            PreparedChains[key] = p;
            return p;
        }
    }
    public PreparedState PrepOrNull(string chain)
    {
        lock (PreparedChains)
            if (PreparedChains.TryGetValue(BackupChains.StoreKey(chain), out var p)) return p;
        // Returns null for a chain that was never prepared. The exception is the unnamed chain
        // with legacy data, which gets migrated on this read.
        return chain.Length == 0 && PreparedDir != null ? Prep(chain) : null;
    }

    /// <summary>The chains in the plan's scope, or the one unnamed chain when there are none.</summary>
    public List<string> ActiveChains()
    {
        var chains = BackupChains.InPlan(Plan.Scope);
        // The unnamed chain "" is the same key that legacy prepared data migrates into.
        return chains.Count > 0 ? chains : new List<string> { "" };
    }

    // Sums the prepared chains up into PreparedDataTime and PrepareStatus; a chain with a failed status wins.
    public void SummarizePrepared()
    {
        var pairs = ActiveChains().Select(c => (c, p: PrepOrNull(c))).ToList();
        // The summary time is the oldest across chains, and only when every chain has one;
        // otherwise it is null. For example, chains at 02:00 and 04:00 give 02:00.
        PreparedDataTime = pairs.All(x => x.p?.DataTime != null)
            ? pairs.Min(x => x.p.DataTime) : (DateTime?)null;
        // An empty status means the chain has no result yet and is ignored. The first chain with
        // any other non-OK status decides the summary.
        var bad = pairs.FirstOrDefault(x => x.p != null && x.p.Status.Length > 0 && x.p.Status != "OK");
        // The chain label is added only when there are several chains. The summary is "OK" only
        // when every chain is OK, and empty otherwise.
        PrepareStatus = bad.p != null
            ? (pairs.Count > 1 ? "[" + BackupChains.Label(bad.c) + "] " + bad.p.Status : bad.p.Status)
            : pairs.All(x => x.p?.Status == "OK") ? "OK" : "";
    }

    /// <summary>
    /// The Id is the peer's NodeId and does not change when the Agent renames itself.
    /// </summary>
    public string Id => Peer.NodeId;
    /// <summary>What the agent calls itself most recently; falls back to the peer's name.</summary>
    public string Name => string.IsNullOrWhiteSpace(Status.Name) ? Peer.Name : Status.Name;
}

/// <summary>
/// What a restore is asked to do.
/// </summary>
public class RestoreRequest
{
    public int JobId { get; set; }
    public string AgentId { get; set; } = "";
    public string Database { get; set; } = "";
    public List<string> Tables { get; set; }
    public string TargetName { get; set; } = "";
    public bool Verification { get; set; }
}

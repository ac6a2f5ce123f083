using System.Text.Json.Serialization;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Models;

/// <summary>
/// The defaults point at a local MySQL server on its standard port.
/// </summary>
public class DbConnectionInfo
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "sb_backup";
    public string PasswordProtected { get; set; } = "";  // DPAPI blob, base64
}

public class TableInfo
{
    public string Name { get; set; } = "";
    public long Rows { get; set; }
    public long Bytes { get; set; }   // data + indexes
    public string Engine { get; set; } = "";
}

public class DbCatalog
{
    public string Name { get; set; } = "";
    public List<TableInfo> Tables { get; set; } = new();
    /// <summary>
    /// Summed from Tables on every read. It is get-only, so deserialisation never sets it.
    /// </summary>
    public long Bytes => Tables.Sum(t => t.Bytes);
}

public class DbSelection
{
    public string Name { get; set; } = "";
    /// <summary>
    /// DbMode.Skip keeps the database out of BackupChains.InPlan.
    /// </summary>
    public DbMode Mode { get; set; }
    /// Set when the database runs its own schedule and so backs up on a chain of
    /// its own rather than with the common runs.
    public Schedule? OwnSchedule { get; set; }
    public List<TableSelection> Tables { get; set; } = new();
}

/// A chain is the line of backups a restore walks: the common plan writes
/// one, and every database with its own schedule writes its own, so a
/// database that backs up often carries only its own increments. Every
/// structure that remembers what a backup was built on is keyed by this, so a
/// chain's own full can never be named by a different chain's increment.
public static class BackupChains
{
    /// The common chain. Other ids are the name of a database with its own
    /// schedule.
    public const string Common = "";

    /// the system database is never split off into a schedule of its own, so
    /// an ownSchedule on it is stale config, not intent
    public static bool IsSystem(string db)
        => db.Equals("mysql", StringComparison.OrdinalIgnoreCase);

    /// the chain one selection's databases are backed up on
    public static string Of(DbSelection s)
        => s.OwnSchedule != null && !IsSystem(s.Name) ? s.Name : Common;

    /// the on-disk folder name for a chain's structures: "_common" is where
    /// the common plan keeps all of this
    public static string StoreKey(string chain)
        => chain.Length == 0 ? "_common" : chain;

    /// name shown on the dashboard and the failure log
    public static string Label(string chain) => chain.Length == 0 ? L.T("common schedule", "lịch chung") : chain;

    /// Every chain the plan's backed-up databases are written to, common
    /// first. Skipped databases are left out, and so is the system database:
    /// it rides the common chain, and an ownSchedule on it must not name a
    /// chain of its own.
    public static List<string> InPlan(IEnumerable<DbSelection> scope)
        => scope.Where(s => s.Mode != DbMode.Skip && !IsSystem(s.Name))
            .Select(Of).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c.Length > 0 ? 1 : 0).ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
}

public class TableSelection
{
    public bool Enabled { get; set; } = true;   // Selected = true, Skipped = false
    /// Captured by full backups only, not by increments.
    public bool FullOnly { get; set; }
    public string Name { get; set; } = "";
}

public class Schedule
{
    public bool Enabled { get; set; } = true;
    public string FullAt { get; set; } = "02:00";   // daily/weekly/monthly full
    public int IncrementalEveryMinutes { get; set; } = 30;
}

/// One backup attempt, as the job history keeps it.
public class JobRecord
{
    public int JobId { get; set; }              // msdb-style, per installation
    /// The chain this attempt belongs to (a BackupChains id, "" for the common
    /// one): the history is one place for every chain, and the badge tells them
    /// apart. Attempts from before chains existed are common, and the field
    /// absent from their JSON is the same thing.
    public string Chain { get; set; } = "";
    public DateTime Time { get; set; }
    public BackupKind Kind { get; set; }
    public int? BaseJobId { get; set; }         // diff: base; incr: parent
    public string Databases { get; set; } = ""; // "all" or CSV
    public long RawBytes { get; set; }
    public long Bytes { get; set; }             // compressed + encrypted, on disk
    public double Seconds { get; set; }
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// relative path of the stored archive
    public string? StoredPath { get; set; }
    /// sha256 of the file bytes as actually written (compression and encryption
    /// included); recovery rejects a file that does not reproduce it
    public string? Sha256 { get; set; }
    public string? ToLsn { get; set; }

    /// Remote copy the files were delivered to. A run whose configured remote
    /// was unreachable when this attempt was made left this empty.
    public DateTime? OffsiteAt { get; set; }
    public int OffsiteParts { get; set; }
    public DateTime? OffsiteLockUntil { get; set; }
    /// the offsite copy is gone, so OffsiteOk no longer holds
    public bool OffsitePruned { get; set; }
    /// last time the restore drill restored this attempt (not the manifest's
    /// hash re-check): a data page that rotted after upload stays green there
    /// until somebody actually reads it back
    public DateTime? VerifiedAt { get; set; }

    /// databases the restore drill verified from this attempt
    public List<string> VerifiedDbs { get; set; } = new();
    /// why this backup came out the way it did; empty for every ordinary run
    public string Flag { get; set; } = "";
    /// <summary>
    /// Derived from OffsiteAt and OffsitePruned, so it is never written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public bool OffsiteOk => OffsiteAt.HasValue && !OffsitePruned;
}

/// One entry per restore job, successful or not.
public class RestoreRecord
{
    public DateTime Time { get; set; }
    public int JobId { get; set; }
    /// a verification restore rather than a production one
    public bool Verification { get; set; }
    public int Tables { get; set; }
    public int Skipped { get; set; }
    public long Rows { get; set; }
    public double Seconds { get; set; }
    public bool Ok { get; set; }
    public string Database { get; set; } = "";
    public string Message { get; set; } = "";
}

public class PeerInfo
{
    public string NodeId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SignPub { get; set; } = "";   // base64 ECDSA P-256 (spki)
    public string DhPub { get; set; } = "";     // base64 ECDH P-256 (spki)
}

/// First half of pairing: both sides announce themselves, proving possession of the
/// shared pairing key. The 6-digit code is derived from the two nonces afterwards,
/// so both installations always display the same one for a given pair of nonces.
public class PairRequest
{
    public string Nonce { get; set; } = "";     // base64, 16 bytes
    public string Proof { get; set; } = "";     // base64 HMAC(pairingKey, nonce)
    public string Role { get; set; } = "";      // "center" or "agent"
    public PeerInfo Peer { get; set; } = new();
    /// app version, cosmetic (shown on both dashboards; not part of the HMAC)
    public string Version { get; set; } = "1.4.0";
    /// wire protocol the sender speaks; what gates version-specific behavior
    public int Protocol { get; set; } = 2;
}

public class PairResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public PeerInfo Peer { get; set; } = new();
    public string Nonce { get; set; } = "";
    public string Proof { get; set; } = "";
    public string ConfirmCode { get; set; } = "";
    /// <summary>
    /// Same default as PairRequest.Protocol, so an omitted field reads as 2.
    /// </summary>
    public int Protocol { get; set; } = 2;
}

/// The plan crosses the wire as its exact canonical bytes plus signature: the
/// same octets get verified here and executed by the recipient (AgentSession
/// verifies PlanJson itself and only then interprets it).
public class SignedPlan
{
    /// <summary>
    /// Kept as a string rather than a Plan, because re-serialising a parsed plan could change its
    /// bytes so they no longer match the signature.
    /// </summary>
    public string PlanJson { get; set; } = "";
    public string Signature { get; set; } = "";   // base64 of the center's signature over PlanJson
}

/// What the center asks one agent to back up, and when.
public class Plan
{
    public long Version { get; set; }           // monotonic
    public string AgentId { get; set; } = "";   // kind:nodeId, for audit
    public DateTime IssuedAt { get; set; }
    public Schedule Schedule { get; set; } = new();
    public List<DbSelection> Scope { get; set; } = new();
    /// <summary>
    /// The three values are the names of CompressionLevel members.
    /// </summary>
    public string Compression { get; set; } = "Fastest";   // Optimal / Fastest / NoCompression
}

/// One finished backup the agent still has to deliver to the center.
public class SpoolItem
{
    /// the agent's local id
    public int JobId { get; set; }
    /// chain the backup was written to (BackupChains.Common = the common one)
    public string Chain { get; set; } = "";
    public BackupKind Kind { get; set; }
    public int? BaseJobId { get; set; }
    public DateTime Time { get; set; }
    public long RawBytes { get; set; }
    public long EncBytes { get; set; }     // bytes on disk (post-encrypt), what offsite must hold
    public string Databases { get; set; } = "";
    public string EncSha256 { get; set; } = "";  // sha256 of the encrypted bytes at seal time
    public string Message { get; set; } = "";
    public string? ToLsn { get; set; }
    public double Seconds { get; set; }
}

public class AgentStatus
{
    public string Name { get; set; } = "";
    public string AgentVersion { get; set; } = "1.4.0";
    public string Os { get; set; } = "";
    public string DbVersion { get; set; } = "";
    public bool CatalogReady { get; set; }
    public List<DbCatalog> Catalog { get; set; } = new();
    public long PlanVersion { get; set; }
    public string Stage { get; set; } = "";
    public bool Busy { get; set; }
    /// <summary>
    /// This runs 0..1, whereas FileProgress.Percent runs 0..100: a job halfway through is 0.5 here.
    /// </summary>
    public double Progress { get; set; }        // 0..1 of current job
    public string LastError { get; set; } = "";
    public DateTime? LastFullAt { get; set; }   // the common chain's anchor (Chains has each one)
    public DateTime? LastBackupAt { get; set; } // the common chain (Chains has each one)
    /// The dashboard about each chain beyond the common one; an agent too old
    /// to send this is read as having set no own schedule.
    public List<ChainStatus> Chains { get; set; } = new();
    public long SpoolFreeBytes { get; set; }
    /// finished backups still waiting to be delivered
    public List<SpoolItem> Spool { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// what this agent's files service knows about its file sets
    public List<Files.FileSetSummary> FileSets { get; set; } = new();
    /// the files service's recent runs (live progress while one is running),
    /// merged onto the center record like the spool
    public List<Files.FileSyncSummary> FileSyncs { get; set; } = new();
    /// the files entitlement and quota as the agent last heard them
    public bool FilesEntitled { get; set; }
    public long FilesQuotaBytes { get; set; }
    public long FilesUsedBytes { get; set; }
    public string FilesAccount { get; set; } = "";
    /// feature bits the agent supports (Features.*), for capability-gated UI
    public int Features { get; set; }
}

/// One chain's bookkeeping on the dashboard. The whole of its history, as
/// JobRecords tagged with the chain, is what the job operates on.
public class ChainStatus
{
    public string Chain { get; set; } = "";
    public DateTime? LastFullAt { get; set; }
    public DateTime? LastBackupAt { get; set; }
    public string LastError { get; set; } = "";
}

public class AgentSyncRequest
{
    public AgentStatus Status { get; set; } = new();
}

public class AgentSyncResponse
{
    public SignedPlan? Plan { get; set; }       // null unless newer than what the agent has
    /// Commands the agent still owes a reply for, re-sent until one comes back.
    public List<string> Commands { get; set; } = new();
}

/// The center's side of a sync: an optional new plan and the commands to run.
public class CenterSyncRequest
{
    public SignedPlan? Plan { get; set; }
    public List<string> Commands { get; set; } = new();
}

public class CenterSyncResponse
{
    public AgentStatus Status { get; set; } = new();
}

public class SimpleResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// spool byte offset for chunked ship (ship_resume): where the center's
    /// partial is so the agent seeks and sends only the tail
    public long Offset { get; set; }
}

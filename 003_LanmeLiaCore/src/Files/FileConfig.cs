using System.Text.Json.Serialization;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>One folder set: a source folder copied to a store every IntervalMinutes.</summary>
public class FileSetConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string SourcePath { get; set; } = "";
    public StoreConfig Store { get; set; } = new();
    public int IntervalMinutes { get; set; } = 60;
    /// <summary>0 = keep all versions.</summary>
    public int KeepVersions { get; set; }
    /// <summary>Plain copies: days to keep replaced files, 0 = none.</summary>
    public int KeepOldDays { get; set; }
    public List<string> Excludes { get; set; } = new();
}

public class StoreConfig
{
    public StoreKind Kind { get; set; }
    /// <summary>S3.</summary>
    public string Endpoint { get; set; } = "";
    public string Region { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string AccessKey { get; set; } = "";
    /// <summary>Secret.Protect of the S3 secret key, or of the drive's refresh token.</summary>
    public string SecretProtected { get; set; } = "";
    /// <summary>Per-machine sub-folder inside the store.</summary>
    public string Prefix { get; set; } = "";
    /// <summary>Destination folder (Folder), or the folder under the app's root (drives).</summary>
    public string Path { get; set; } = "";
    /// <summary>The signed-in drive account.</summary>
    public string Account { get; set; } = "";

    /// <summary>Plain copies: files as they are, no repository.</summary>
    [JsonIgnore] public bool IsPlain => Kind is StoreKind.Folder or StoreKind.GoogleDrive or StoreKind.OneDrive;
    [JsonIgnore] public bool IsCloudDrive => Kind is StoreKind.GoogleDrive or StoreKind.OneDrive;

    [JsonIgnore]
    public string Label => Kind switch
    {
        StoreKind.S3 => $"S3 · {Bucket}" + (Prefix.Trim('/').Length > 0 ? "/" + Prefix.Trim('/') : ""),
        StoreKind.Folder => Path,
        StoreKind.GoogleDrive => "Google Drive" + (Account.Length > 0 ? $" ({Account})" : "") + " · " + Path,
        StoreKind.OneDrive => "OneDrive" + (Account.Length > 0 ? $" ({Account})" : "") + " · " + Path,
        _ => L.T("LanmeLia cloud", "Đám mây LanmeLia"),
    };
}

/// <summary>"Sync to this PC": follow a set in a store and bring its files into TargetPath.</summary>
public class FileSubscription
{
    public string Id { get; set; } = "";
    public string SetId { get; set; } = "";
    public string SetName { get; set; } = "";
    public StoreConfig Store { get; set; } = new();
    public string TargetPath { get; set; } = "";
    public int IntervalMinutes { get; set; } = 60;
    /// <summary>Also delete here what became Old at the source.</summary>
    public bool MirrorDeletes { get; set; }
}

/// <summary>The LanmeLia account's answer to /v1/files/info and /v1/files/activate.</summary>
public class FilesAccountInfo
{
    public bool Ok { get; set; }
    public bool Entitled { get; set; }
    public string Message { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool DbLicense { get; set; }
    public int AgentsUsed { get; set; }
    /// <summary>Below 0 = no limit.</summary>
    public int AgentsAllowed { get; set; }
    public int FreeAgents { get; set; }
    public int PaidSlots { get; set; }
    public long QuotaBytes { get; set; }
    public long UsedBytes { get; set; }
}

/// <summary>A folder set as the Agent reports it to the Center.</summary>
public class FileSetSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; }
    public DateTime? NextRunAt { get; set; }
    public string SourcePath { get; set; } = "";
    public string StoreLabel { get; set; } = "";
    public bool Running { get; set; }
    public string Stage { get; set; } = "";
    /// <summary>0..100.</summary>
    public double Percent { get; set; }
    public long FilesScanned { get; set; }
    public long FilesTotal { get; set; }
    public long BytesUploaded { get; set; }
    public long BytesToUpload { get; set; }
    public double BytesPerSecond { get; set; }
    public DateTime? LastRunAt { get; set; }
    public bool LastOk { get; set; }
    public string LastMessage { get; set; } = "";
    public int LastNew { get; set; }
    public int LastChanged { get; set; }
    public int LastDeleted { get; set; }
    public long LiveFiles { get; set; }
    public long LiveBytes { get; set; }
    public long OldFiles { get; set; }
    public long OldBytes { get; set; }
    public long OldVersions { get; set; }
    public long OldVersionBytes { get; set; }
    public long StoredBytes { get; set; }
    public PruneResult? LastPrune { get; set; }
}

/// <summary>A followed set ("sync to this PC") as the Agent reports it to the Center.</summary>
public class FileSyncSummary
{
    public string SetName { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public bool Running { get; set; }
    public double Percent { get; set; }
    public string Stage { get; set; } = "";
    public bool LastOk { get; set; }
    public DateTime? LastRunAt { get; set; }
    public string LastMessage { get; set; } = "";
    public DateTime? InSyncWith { get; set; }
}

using System;
using System.Text;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
///     Object layout for an agent's backups in a vault, below an optional prefix and a center id.
/// </summary>
public static class VaultLayout
{
    /// <summary>Size of one part of a split payload.</summary>
    public const int PartSize = 16 * 1024 * 1024;

    /// <summary>
    /// The prefix is trimmed of whitespace, then slashes. For example, " /bk/ " with "c1" gives
    /// "bk/c1/", and a null or blank prefix gives "c1/".
    /// </summary>
    public static string Root(string prefix, string centerId) =>
        (((prefix ?? "").Trim().Trim('/') is { Length: > 0 } p ? p + "/" : "")) + centerId + "/";

    public static string AgentDir(string root, string agentId) => root + "a/" + agentId + "/";

    /// <summary>Base object name for one backup job.</summary>
    public static string JobBase(string root, string agentId, JobRecord job) =>
        AgentDir(root, agentId) + job.Time.ToString("yyyyMMdd_HHmm") + "_" + (job.Kind == BackupKind.Full ? "full" : "inc") + "_" + job.JobId.ToString("00000") + ".sbe";

    /// <summary>
    /// Indexes are zero-padded to four digits, so 3 becomes ".0003". Values above 9999 just get
    /// longer.
    /// </summary>
    public static string Part(string jobBase, int index) => jobBase + "." + index.ToString("0000");
    public static string Index(string jobBase) => jobBase + ".idx";
    public static string Snapshot(string root, string agentId, System.DateTime utc) =>
        AgentDir(root, agentId) + "agent_" + utc.ToString("yyyyMMddHHmmss") + ".cfg";

    /// <summary>
    /// Ceiling division with a minimum of one part. 0 bytes gives 1 part, and 40 MiB gives 3 parts
    /// (16 + 16 + 8).
    /// </summary>
    public static int PartCount(long size) => (int)System.Math.Max(1, (size + PartSize - 1) / PartSize);
}

/// <summary>The per-backup index kept next to its .sbe parts.</summary>
public class VaultIndex
{
    public int V { get; set; } = 1;
    public string AgentId { get; set; } = "";
    public string AgentName { get; set; } = "";
    public JobRecord Job { get; set; } = new();
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// The part size is stored with each index, not only in the constant.
    /// </summary>
    public int PartSize { get; set; } = VaultLayout.PartSize;
    public int Parts { get; set; }
    public System.DateTime LockUntil { get; set; }
}

/// <summary>A blob plus its base64 signature over the raw blob bytes.</summary>
public class SignedBlob
{
    /// <summary>
    /// Data is base64 of the raw bytes. The signature covers those raw bytes, not the base64 text.
    /// </summary>
    public string Data { get; set; } = "";
    public string Sig { get; set; } = "";

    /// <summary>Sign the data and pack it with its signature as JSON.</summary>
    public static byte[] Pack(NodeIdentity me, byte[] data) => Encoding.UTF8.GetBytes(JsonStore.Serialize(new SignedBlob
    {
        Data = Convert.ToBase64String(data),
        Sig = Convert.ToBase64String(me.Sign(data)),
    }));

    /// <summary>Verify with the signer's public key and return the original data, or null.</summary>
    public static byte[] Open(string signPub, byte[] packed)
    {
        try
        {
            // Bad JSON, bad base64 or a failed signature all end as null rather than an exception.
            var sb = JsonStore.Deserialize<SignedBlob>(Encoding.UTF8.GetString(packed));
            if (sb == null)
            {
                return null;
            }
            var data = Convert.FromBase64String(sb.Data);
            // Data is returned only when the signature verifies under signPub.
            return NodeIdentity.Verify(signPub, data, Convert.FromBase64String(sb.Sig)) ? data : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Vault usage and quota as reported by the server.</summary>
public class VaultInfo
{
    public bool Ok { get; set; }
    public long UsedBytes { get; set; }
    public long QuotaBytes { get; set; }
    public int MaxLockDays { get; set; }
    public string Message { get; set; } = "";
}

using System.Text;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// Folder-set commands the Center queues for an Agent. A cleanup deletes data for good, so it
/// travels signed by the Center and the Agent checks it against the paired Center's key.
/// </summary>
public static class FileCommands
{
    public const string RunPrefix = "files-run:";
    public const string PrunePrefix = "files-prune:";

    public static string Run(string setId) => RunPrefix + setId;

    public static string Prune(PruneRequest req, NodeIdentity center) =>
        PrunePrefix + Convert.ToBase64String(SignedBlob.Pack(center, Encoding.UTF8.GetBytes(JsonStore.Serialize(req))));

    /// <summary>False for anything not signed by centerSignPub, or not a cleanup command at all.</summary>
    public static bool TryParsePrune(string cmd, string centerSignPub, out PruneRequest req)
    {
        req = new PruneRequest();
        if (!cmd.StartsWith(PrunePrefix, StringComparison.Ordinal) || string.IsNullOrEmpty(centerSignPub)) return false;
        try
        {
            var data = SignedBlob.Open(centerSignPub, Convert.FromBase64String(cmd[PrunePrefix.Length..]));
            if (data is null) return false;
            var r = JsonStore.Deserialize<PruneRequest>(Encoding.UTF8.GetString(data));
            if (r is null || r.SetId.Length == 0) return false;
            req = r;
            return true;
        }
        catch (FormatException) { return false; }
    }
}

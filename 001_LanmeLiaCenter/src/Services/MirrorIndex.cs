using System.Security.Cryptography;
using System.Text.Json;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>
/// Both properties start non-null: CenterName empty and Agents an empty list.
/// </summary>
public class MirrorIndex
{
    public string CenterName { get; set; } = "";
    public List<MirrorAgent> Agents { get; set; } = new();
}

/// <summary>One Agent in the index: its encrypted settings snapshot (base64) and the jobs
/// the main Center still holds, named by file only.</summary>
public class MirrorAgent
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Snapshot { get; set; } = "";
    public List<JobRecord> Jobs { get; set; } = new();
}

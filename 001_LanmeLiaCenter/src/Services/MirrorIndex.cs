using System.Security.Cryptography;
using System.Text.Json;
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

using System.Text.Json.Serialization;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Models;

/// <summary>
/// Numbering starts at 1, so a default 0 matches no mode.
/// </summary>
public enum ConnectionMode
{
    AgentCallsCenter = 1,
    CenterCallsAgent = 2,
    ViaCloud = 3,
}

public enum BackupKind { Full, Incremental }

/// <summary>
/// Databases in the bundle. All = every database; Selected = the listed
/// ones; Skip = none.
/// </summary>
public enum DbMode { All, Selected, Skip }

public static class ProtocolInfo
{
    public const string Version = "1.4.0";
    public const int FeatureChains = 1;
    public const int Protocol = 2;

    // HTTP headers
    public const string HeaderNode = "X-SB-Node";
    public const string HeaderTime = "X-SB-Time";
    public const string HeaderNonce = "X-SB-Nonce";
    public const string HeaderSig = "X-SB-Sig";
    public const string HeaderEnc = "X-SB-Enc";

    public const int MaxJsonBody = 16 * 1024 * 1024;     // 16 MB per request (data goes in chunks)
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, half of MaxJsonBody, leaving room under the request cap.
    /// </summary>
    public const int ChunkSize = 8 * 1024 * 1024;        // 8 MB chunks
}

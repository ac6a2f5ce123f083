using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

/// <summary>
/// Signs center-to-agent requests so the header can't be forged by anyone who knows the URL. v2 binds six fields:
///   SB2 \n METHOD \n PATH+QUERY \n TIME \n NONCE \n AUDIENCE \n SHA256(body)
/// The nonce is what stops a captured-but-valid request body being replayed — the sha binds the body, the nonce is
/// single-use (verifiers reject a reused nonce within the timestamp window).
/// </summary>
public static class RequestSigning
{
    /// <summary>
    /// Timestamps may differ from the local clock by at most ±300 seconds.
    /// </summary>
    public const int MaxSkewSeconds = 300;

    /// <summary>AUDIENCE names the receiving end, so a signed request captured in transit can't be replayed at a
    /// DIFFERENT machine, even inside the timestamp window.</summary>
    public static string Canonical(string method, string pathAndQuery, long unixTime, string nonce, string audience, string bodySha256)
        => $"SB2\n{method.ToUpperInvariant()}\n{pathAndQuery}\n{unixTime}\n{nonce}\n{audience}\n{bodySha256}";

    public static string NewNonce() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    /// <summary>Stamp the four signing headers on an outgoing request. Returns (time, nonce) so the caller can reuse
    /// them.</summary>
    public static (long time, string nonce) Apply(HttpRequestMessage req, NodeIdentity me, string audience, byte[] body)
    {
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var n = NewNonce();
        // PathAndQuery holds no scheme or host. The intended receiver is bound only through
        // audience.
        var pq = req.RequestUri!.PathAndQuery;
        var sig = me.Sign(System.Text.Encoding.UTF8.GetBytes(Canonical(req.Method.Method, pq, t, n, audience, Util.Sha256Hex(body))));
        // X-SB-Node is removed before being added, so a request stamped again carries a single
        // node value.
        req.Headers.Remove("X-SB-Node"); req.Headers.Add("X-SB-Node", me.NodeId);
        req.Headers.Add("X-SB-Time", t.ToString());
        req.Headers.Add("X-SB-Nonce", n);
        req.Headers.Add("X-SB-Sig", Convert.ToBase64String(sig));
        return (t, n);
    }

    /// <summary>Shape/size/format checks on the signing headers, BEFORE the body is read or a key is touched — so an
    /// unauthenticated request can't push a multi-megabyte body through SHA-256 (a CPU amplifier). Returns "" or a reason.</summary>
    public static string PreCheck(string? nodeHeader, string? timeHeader, string? nonceHeader, string? sigHeader, out long time)
    {
        time = 0;
        // A missing nonce gets its own message because it marks a peer on the older unsigned-nonce
        // protocol.
        if (string.IsNullOrEmpty(nodeHeader) || string.IsNullOrEmpty(timeHeader) || string.IsNullOrEmpty(sigHeader)) return L.T("missing signature", "thiếu chữ ký");
        if (string.IsNullOrEmpty(nonceHeader)) return L.T("old protocol (no nonce) — upgrade the Agent and the Center to the same version", "giao thức cũ (không có nonce) — nâng cấp Agent và Center lên cùng phiên bản");
        // Length limits come before parsing. A 16-byte nonce in base64 is 24 characters.
        if (nodeHeader.Length > 64 || nonceHeader.Length is < 16 or > 64 || sigHeader.Length > 256)
            return L.T("malformed signature headers", "tiêu đề chữ ký sai định dạng");
        if (!long.TryParse(timeHeader, out time)) return L.T("invalid timestamp format", "thời gian sai định dạng");
        // The absolute difference limits both past and future stamps. A stamp 301 seconds off is
        // refused.
        var skew = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time);
        if (skew > MaxSkewSeconds) return L.T($"clocks differ by {skew} seconds (max {MaxSkewSeconds})", $"đồng hồ hai máy lệch {skew} giây (tối đa {MaxSkewSeconds})");
        // This does not check nonce reuse. NonceCache does that.
        return "";
    }

    /// <summary>After PreCheck passes and the body is buffered: verify the signature against the expected public key.</summary>
    public static string VerifySignature(string method, string pathAndQuery, long time, string nonce, string audience,
        string sigHeader, byte[] body, string signPub)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(sigHeader); }
        catch { return L.T("invalid signature format", "chữ ký sai định dạng"); }
        var canonical = System.Text.Encoding.UTF8.GetBytes(Canonical(method, pathAndQuery, time, nonce, audience, Util.Sha256Hex(body)));
        if (!NodeIdentity.Verify(signPub, canonical, sig)) return L.T("invalid signature", "chữ ký không hợp lệ");
        return "";
    }
}

/// <summary>In-memory record of recently used (node, nonce) pairs. Each entry is kept for 600 seconds, so a replay
/// inside the timestamp window is refused; expired entries are pruned at most once a minute.</summary>
public sealed class NonceCache
{
    private long _lastPrune;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _seen = new();

    public bool TryUse(string node, string nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Pruning runs at most once a minute. The stamp is set before the scan, so most concurrent
        // callers skip it.
        if (now - System.Threading.Interlocked.Read(ref _lastPrune) > 60)
        {
            System.Threading.Interlocked.Exchange(ref _lastPrune, now);
            // ConcurrentDictionary allows removal while it is being enumerated.
            foreach (var kv in _seen)
                if (kv.Value < now) _seen.TryRemove(kv.Key, out _);
        }
        // Entries live 600 seconds, twice MaxSkewSeconds, so a nonce stays remembered for as long
        // as its timestamp can pass PreCheck. TryAdd returns false on a repeat.
        return _seen.TryAdd(node + "|" + nonce, now + 600);
    }
}

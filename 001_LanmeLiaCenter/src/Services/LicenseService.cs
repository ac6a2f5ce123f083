using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>License + trial + anonymous statistics, talking to lanmelia.com.
/// Every license state is a grant signed by the license server. It is verified here against the public key
/// built into the Center and is bound to this machine's node id. A license grant must name the stored key,
/// and a trial grant is only valid while no key is stored.</summary>
public class LicenseService
{
    // The license server's public key. A reply is accepted only when it carries a valid signature from it.
    private const string ServerPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9igXS0yNEALPr8Au/5Eth18t6ZKIKm29dIzccypYDWOO56jJEFpgnKbMUHRej2R/RAKAtg3QJzvFbPbkAmlFXw==";

    /// <summary>
    /// Used when LANMELIA_LICENSE_SERVER is unset or empty; a trailing slash is trimmed either way.
    /// </summary>
    private const string DefaultServer = "https://lanmelia.com";
    /// <summary>
    /// One client is shared by every call. A timeout after 15 seconds throws, and the callers'
    /// catch blocks treat that as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const string BadSignature = "The server's reply could not be verified (wrong signature). The license was not changed.";
    private const string BadSignatureVi = "Không kiểm được chữ ký trong câu trả lời của máy chủ. Giấy phép không thay đổi.";

    private readonly CenterRuntime _rt;
    private string? _cacheFor;
    private Grant? _cache;
    public LicenseService(CenterRuntime rt) { _rt = rt; }

    private static string Server =>
        (Environment.GetEnvironmentVariable("LANMELIA_LICENSE_SERVER") is { Length: > 0 } v ? v : DefaultServer).TrimEnd('/');

    private LicenseInfo Info => _rt.Config.License;

    // ---------------- signed state ----------------

    /// <summary>The stored grant, verified again only when the stored token, signature or key change.
    /// Null when nothing valid is stored.</summary>
    private Grant? Current
    {
        get
        {
            // Token, signature and key are all in the cache key, because a grant is only valid for
            // the stored key; changing any of them forces a new check.
            string state = Info.Token + "|" + Info.Sig + "|" + Info.Key;
            // A null result is cached too, so a bad stored grant is not verified again on every
            // read.
            if (state == _cacheFor) return _cache;
            _cacheFor = state;
            return _cache = Verify(Info.Token, Info.Sig);
        }
    }

    /// <summary>Checks the signature over the token bytes and returns the grant when it belongs to this
    /// machine and matches the stored key. Null on any mismatch or error.</summary>
    private Grant? Verify(string? token, string? sig)
    {
        // An empty token or signature means no grant.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(sig)) return null;
        try
        {
            // The signature covers these exact bytes, so it is checked before the JSON is parsed.
            // Bad base64 throws and lands in the catch below.
            byte[] bytes = Convert.FromBase64String(token);
            if (!NodeIdentity.Verify(ServerPublicKey, bytes, Convert.FromBase64String(sig))) return null;
            Grant? grant = JsonSerializer.Deserialize<Grant>(Encoding.UTF8.GetString(bytes), JsonStore.Options);
            // Only version 1 grants are accepted, and only for this machine's node id, ignoring
            // case.
            if (grant == null || grant.V != 1 || !string.Equals(grant.Machine, MachineId, StringComparison.OrdinalIgnoreCase)) return null;
            // A "license" grant needs a non-empty stored key equal to its own, ignoring case. Any
            // other kind must be "trial" with no key stored.
            bool mismatch = grant.Kind == "license"
                ? !string.Equals(grant.Key, Info.Key, StringComparison.OrdinalIgnoreCase) || Info.Key.Length == 0
                : grant.Kind != "trial" || Info.Key.Length != 0;
            if (mismatch) return null;
            return grant;
        }
        catch { return null; }
    }

    /// <summary>
    /// This depends only on the stored key, so it is also true when nothing valid is stored.
    /// </summary>
    public bool IsTrial => string.IsNullOrEmpty(Info.Key);
    public bool Unregistered => Current == null;
    public DateTime? ExpiresAt => Current?.ExpiresAt.ToLocalTime();

    /// <summary>How many Agents the license allows; at least 1.</summary>
    public int Slots => Math.Max(1, Current?.Slots ?? 1);
    /// <summary>
    /// No grant counts as expired. Expiry is compared in UTC against the wall clock on every read,
    /// so the cache never hides it.
    /// </summary>
    public bool Expired => Current == null || DateTime.UtcNow > Current.ExpiresAt.ToUniversalTime();
    /// <summary>
    /// Rounded up: 1.2 days left gives 2, 0.1 gives 1, and half a day past expiry gives 0.
    /// </summary>
    public int? DaysLeft => Current == null ? null
        : (int)Math.Ceiling((Current.ExpiresAt.ToUniversalTime() - DateTime.UtcNow).TotalDays);
    public bool CanAddAgent => !Expired && _rt.Agents.Count < Slots;

    /// <summary>This machine's identity, which the license server embeds in the signed grant.</summary>
    public string MachineId => _rt.Identity.NodeId;

    /// <summary>Posts to the license server and verifies the returned grant against the key it was requested
    /// for. The grant is null when the reply is missing, refused or not correctly signed.</summary>
    private async Task<(ServerReply? reply, Grant? grant)> CallAsync(string path, object body, string keyForCheck)
    {
        // The status code is not checked. A body that is not JSON throws to the caller.
        var resp = await Http.PostAsJsonAsync(Server + path, body);
        var reply = await resp.Content.ReadFromJsonAsync<ServerReply>(JsonStore.Options);
        if (reply == null || !reply.Ok) return (reply, null);
        // Verify compares against Info.Key, so the requested key is swapped in for the check. The
        // finally block restores the saved key even when Verify throws.
        string saved = Info.Key;
        Info.Key = keyForCheck;
        try { return (reply, Verify(reply.Token, reply.Sig)); }
        finally { Info.Key = saved; }
    }

    /// <summary>Activate a license key on THIS machine through lanmelia.com. On any refusal nothing is saved.</summary>
    public async Task<(bool ok, string message)> ActivateAsync(string key)
    {
        // Keys are stored upper-case and trimmed; the grant comparison ignores case anyway.
        key = key.Trim().ToUpperInvariant();
        try
        {
            var (reply, granted) = await CallAsync("/v1/activate", new { key, machine = MachineId, name = _rt.Config.Name }, key);
            if (reply == null || !reply.Ok)
                return (false, reply?.Message ?? L.T("The license server did not answer", "Máy chủ giấy phép không trả lời"));
            if (granted == null)
                return (false, L.T(BadSignature, BadSignatureVi));

            // Nothing is written until the reply's grant has passed verification against this key.
            Info.Key = key;
            Info.Token = reply.Token;
            Info.Sig = reply.Sig;
            Info.ActivatedAt = DateTime.Now;
            Info.LastCheckAt = DateTime.Now;
            Info.LastMessage = "";
            _rt.SaveConfig();
            AppLog.Ok(L.F("License activated: {0} Agent slots, expires {1}", "Kích hoạt giấy phép: {0} suất Agent, hết hạn {1}", granted.Slots, Fmt.D(granted.ExpiresAt.ToLocalTime())), "license");
            return (true, L.T("Activated", "Đã kích hoạt"));
        }
        catch (Exception e)
        {
            return (false, L.F("Cannot reach the license server: {0}. Activation needs internet access.", "Không kết nối được máy chủ giấy phép: {0}. Kích hoạt cần có mạng.", e.Message));
        }
    }

    /// <summary>Register or refresh the trial. lanmelia.com registers this machine and signs back a trial grant.</summary>
    public async Task<(bool ok, string message)> StartTrialAsync()
    {
        try
        {
            // The trial is checked against an empty key, matching the rule that a trial is valid
            // only while no key is stored.
            var (reply, granted) = await CallAsync("/v1/trial", new { machine = MachineId, name = _rt.Config.Name, email = Info.Email }, "");
            if (reply == null || !reply.Ok)
                return (false, reply?.Message ?? L.T("The license server did not answer", "Máy chủ giấy phép không trả lời"));
            if (granted == null)
                return (false, L.T(BadSignature, BadSignatureVi));

            // Read before the stored values are overwritten, so the log entry appears only when no
            // valid grant existed before.
            bool first = Current == null;
            // The key is cleared, otherwise the new trial grant would fail verification.
            Info.Key = "";
            Info.Token = reply.Token;
            Info.Sig = reply.Sig;
            Info.LastCheckAt = DateTime.Now;
            Info.LastMessage = reply.Message;
            _rt.SaveConfig();
            if (first)
                AppLog.Ok(L.F("Trial registered: 1 Agent, until {0}", "Đã đăng ký dùng thử: 1 Agent, tới {0}", Fmt.D(granted.ExpiresAt.ToLocalTime())), "license");
            return (true, L.F("Trial until {0}", "Dùng thử tới {0}", Fmt.D(granted.ExpiresAt.ToLocalTime())));
        }
        catch (Exception e)
        {
            return (false, L.F("Cannot reach lanmelia.com to register the trial: {0}. The Center needs internet access the first time it runs.", "Không kết nối được lanmelia.com để đăng ký dùng thử: {0}. Lần chạy đầu Center cần có mạng.", e.Message));
        }
    }

    /// <summary>Online check: a trial is refreshed via <see cref="StartTrialAsync"/>, a license via /v1/check.
    /// A refused license is cleared; an unreachable server leaves the saved license in place.</summary>
    public async Task CheckAsync()
    {
        if (IsTrial)
        {
            var (ok, message) = await StartTrialAsync();
            // A failed refresh is only reported when no valid grant remains; a saved trial that
            // still verifies stays in use silently.
            if (!ok && Current == null)
            {
                Info.LastMessage = message;
                AppLog.Warn(message, "license");
                _rt.Notify();
            }
            return;
        }
        try
        {
            var (reply, granted) = await CallAsync("/v1/check", new { key = Info.Key, machine = MachineId }, Info.Key);
            // No reply changes nothing, and LastCheckAt is not updated.
            if (reply == null) return;
            if (reply.Ok && granted != null)
            {
                Info.Token = reply.Token;
                Info.Sig = reply.Sig;
                Info.LastMessage = reply.Message;
            }
            else
            {
                // A signed-looking reply that fails verification keeps the stored grant, and
                // nothing is saved.
                if (reply.Ok)
                {
                    AppLog.Warn(L.T(BadSignature, BadSignatureVi), "license");
                    return;
                }
                // An explicit refusal clears the grant but keeps the key, so IsTrial stays false
                // and Unregistered becomes true.
                Info.Token = "";
                Info.Sig = "";
                Info.LastMessage = reply.Message;
                AppLog.Warn(L.F("License no longer valid: {0}", "Giấy phép hết hiệu lực: {0}", reply.Message), "license");
            }
            Info.LastCheckAt = DateTime.Now;
            _rt.SaveConfig();
        }
        catch (Exception e)
        {
            AppLog.Info(L.F("Could not check the license online ({0}) — continuing with the saved license", "Không kiểm tra được giấy phép online ({0}) — tiếp tục dùng giấy phép đã lưu", e.Message), "license");
        }
    }

    /// <summary>Anonymous usage report: counts and sizes of agents, databases, tables, backups and restores,
    /// version, OS and database engine versions, sent with the machine id and the license key.
    /// No job, database, file or path names are sent.</summary>
    public async Task SendStatsAsync()
    {
        try
        {
            var now = DateTime.Now;
            // Counts named "last", lastBytes and the restores cover only the past 24 hours. Stored
            // and bytes cover every successful job whose file is still recorded.
            var since = now.AddDays(-1);
            var jobs = _rt.Agents.SelectMany(a => a.History).ToList();
            var backups = jobs.Where(j => j.Ok && j.StoredPath != null).ToList();
            long bytes = backups.Sum(j => j.Bytes);
            var restorations = _rt.Agents.SelectMany(a => a.RestoreHistory).Where(r => r.Time >= since).ToList();
            string version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "1.0";
            string os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            int agents = _rt.Agents.Count;
            int dbs = _rt.Agents.Sum(a => a.Plan.Scope.Count(s => s.Mode != DbMode.Skip));
            int tables = _rt.Agents.Sum(a => a.Status.Catalog.Sum(c => c.Tables.Count));
            int stored = backups.Count;
            int last = jobs.Count(j => j.Ok && j.Time >= since);
            long lastBytes = jobs.Where(j => j.Ok && j.Time >= since).Sum(j => j.Bytes);
            int restores = restorations.Count(r => !r.Verification);
            int verified = restorations.Count(r => r.Verification && r.Ok);
            int verifyFailed = restorations.Count(r => r.Verification && !r.Ok);
            // With no successful job, DefaultIfEmpty yields null, so lastBackup is sent as null.
            string? lastBackup = (jobs.Where(j => j.Ok).Select(j => (DateTime?)j.Time).DefaultIfEmpty().Max())?.ToUniversalTime().ToString("o");
            string dbVersion = string.Join("; ", _rt.Agents.Where(a => a.Status.DbVersion.Length > 0)
                .GroupBy(a => a.Status.DbVersion).Select(g => $"{g.Key} ×{g.Count()}")); // "MariaDB 10.11 ×2" — engine versions, never names
            // Each entry is mode as an integer and its count, e.g. "0:2,1:1" for two Agents in
            // mode 0 and one in mode 1.
            string modes = string.Join(",", _rt.Agents.GroupBy(a => a.Mode).Select(g => $"{(int)g.Key}:{g.Count()}"));

            var stats = new
            {
                ver = version,
                os,
                agents,
                dbs,
                tables,
                stored,
                last,
                bytes,
                lastBytes,
                restores,
                verified,
                verifyFailed,
                lastBackup,
                dbVersion,
                modes,
            };
            // The response is ignored; only an exception prevents LastStatsAt from advancing.
            await Http.PostAsJsonAsync(Server + "/v1/stats", new
            {
                key = IsTrial ? "" : Info.Key,     // empty while on a trial
                machine = MachineId,
                stats,
            });
            Info.LastStatsAt = DateTime.Now;
            _rt.SaveConfig();
        }
        catch (Exception e) { AppLog.Info(L.F("Could not send usage statistics ({0})", "Không gửi được thống kê sử dụng ({0})", e.Message), "license"); }
    }

    /// <summary>
    /// Parsed from the signed token bytes; only V 1, a matching machine and a matching kind and key
    /// pass Verify.
    /// </summary>
    private sealed class Grant
    {
        public int V { get; set; }
        public int Slots { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime IssuedAt { get; set; }
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public string Machine { get; set; } = "";
    }

    /// <summary>
    /// Token and Sig default to empty, so a reply lacking them yields no grant.
    /// </summary>
    private class ServerReply
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public string Token { get; set; } = "";
        public string Sig { get; set; } = "";
    }
}

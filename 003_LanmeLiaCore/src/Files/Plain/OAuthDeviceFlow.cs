using System.Net;
using System.Net.Http;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

/// The OAuth "device flow" sign-in (RFC 8628): the app gets a short user code, the user signs in at
/// the provider's page in their own browser, and the app polls until the account is linked — no
/// embedded sign-in page is ever shown. The sign-in is linked once; the saved refresh token then
/// keeps working unattended until the person signs out.
public sealed record DeviceCode(string Device, string UserCode, string VerifyUrl, int IntervalSeconds, DateTime ExpiresAt);
public sealed record OAuthTokens(string Refresh, string Access, DateTime AccessExpiresAt);

/// The saved sign-in was refused (<c>invalid_grant</c>): the person has to sign in again.
/// `InvalidOperationException` so a plain catch of that type still matches.
public class SignInRequiredException : InvalidOperationException
{
    public SignInRequiredException(string message) : base(message) { }
}

/// The device flow itself: one sign-in for Google Drive and one for OneDrive, and the polling /
/// refresh steps both stores share.
public static class DeviceFlow
{
    public const string GoogleScope = "https://www.googleapis.com/auth/drive.file";
    public const string MicrosoftScope = "Files.ReadWrite.AppFolder offline_access";
    const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";

    public static string ProviderName(StoreKind kind) => kind == StoreKind.GoogleDrive ? "Google Drive" : "OneDrive";

    /// The token endpoint and the client form fields for whichever provider a sign-in is about —
    /// the identical step used while the sign-in waits and on every refresh.
    static (string Url, Dictionary<string, string> Fields) TokenCall(StoreKind kind, Dictionary<string, string> extra)
    {
        var apps = OAuthApps.Current;
        // Works on a copy, so the caller's dictionary is left unchanged.
        var form = new Dictionary<string, string>(extra);
        if (kind == StoreKind.GoogleDrive)
        {
            form["client_id"] = apps.GoogleClientId;
            form["client_secret"] = apps.GoogleClientSecret; // Google's desktop client carries one by design
            return (apps.GoogleAuthBase + "/token", form);
        }
        form["client_id"] = apps.MicrosoftClientId; // public app: the device flow sends no secret
        return (apps.MicrosoftAuthBase + "/token", form);
    }

    /// POST a form; the parsed JSON comes back whatever the status - providers report expected
    /// failures in the body.
    static async Task<(HttpStatusCode Status, JsonDocument Doc)> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        using var watch = new StallWatch(ct, TimeSpan.FromSeconds(30));
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        using var res = await ObjectStores.Client.SendAsync(req, watch.Token);
        var text = await res.Content.ReadAsStringAsync(watch.Token);
        JsonDocument doc;
        // An empty body parses as an empty object, so the field lookups return "" and the status
        // decides. A body that is not JSON becomes an HttpRequestException carrying the status and
        // at most 200 characters.
        try { doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text); }
        catch (JsonException) { throw new HttpRequestException($"{(int)res.StatusCode}: {(text.Length > 200 ? text[..200] : text)}"); }
        return (res.StatusCode, doc);
    }

    /// <summary>
    /// Gives "" for a missing field, a non-string value or a root that is not an object, so callers
    /// test Length and never null.
    /// </summary>
    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    static int Int(JsonElement e, string name, int fallback)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return fallback;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)) return n;
        // Also accepts a number sent as a string, such as "1800".
        if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out n)) return n;
        return fallback;
    }

    /// The provider's message in one short line (the friendly part rides after OUR words).
    static string ErrorText(JsonElement e)
    {
        var text = Str(e, "error_description");
        if (text.Length == 0) text = Str(e, "error");
        var cut = text.IndexOf('\n');
        // Keeps only the first line. A newline at index 0 leaves the text whole, so the result is
        // not emptied.
        if (cut > 0) text = text[..cut];
        return text.Length <= 200 ? text : text[..200];
    }

    /// The start of a sign-in: the code the person types at the provider's page, the address to
    /// open, and how long to wait between checks. Needs the build's OAuth app — `InvalidOperationException`
    /// when it does not have one.
    public static async Task<DeviceCode> StartAsync(StoreKind kind, CancellationToken ct)
    {
        var apps = OAuthApps.Current;
        if (!apps.Ready(kind))
            throw new InvalidOperationException(L.F("{0} is not set up in this build yet.", "Bản này chưa cài đặt {0}.", ProviderName(kind)));
        var (url, fields) = kind == StoreKind.GoogleDrive
            ? (apps.GoogleAuthBase + "/device/code",
               new Dictionary<string, string> { ["client_id"] = apps.GoogleClientId, ["scope"] = GoogleScope })
            : (apps.MicrosoftAuthBase + "/devicecode",
               new Dictionary<string, string> { ["client_id"] = apps.MicrosoftClientId, ["scope"] = MicrosoftScope });
        var (status, doc) = await PostFormAsync(url, fields, ct);
        using (doc)
        {
            var el = doc.RootElement;
            var device = Str(el, "device_code");
            var link = Str(el, "verification_url");
            // Google answers with verification_url, and other providers use verification_uri.
            if (link.Length == 0) link = Str(el, "verification_uri"); // the RFC name
            if ((int)status >= 400 || device.Length == 0 || link.Length == 0)
                throw new HttpRequestException(L.F("{0} did not start the sign-in: {1}", "{0} không cho bắt đầu đăng nhập: {1}", ProviderName(kind), ErrorText(el)));
            return new DeviceCode(device, Str(el, "user_code"), link,
                Math.Clamp(Int(el, "interval", 5), 2, 30), DateTime.UtcNow.AddSeconds(Math.Clamp(Int(el, "expires_in", 900), 60, 1800)));
        }
    }

    /// Waits for the person to finish at the provider’s page: the tokens come back once they have,
    /// `TimeoutException` when the code expires first, `InvalidOperationException` when they refuse.
    /// Cancelling just stops the waiting.
    public static async Task<OAuthTokens> WaitAsync(StoreKind kind, DeviceCode code, CancellationToken ct)
    {
        var interval = code.IntervalSeconds;
        while (true)
        {
            // The wait comes before every poll, including the first, and the expiry check runs
            // after it. A code that expires during the wait is never sent.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            if (DateTime.UtcNow >= code.ExpiresAt)
                throw new TimeoutException(L.T("The sign-in code expired. Start again.", "Mã đăng nhập đã hết hạn. Hãy bắt đầu lại."));
            var (url, fields) = TokenCall(kind, new Dictionary<string, string> { ["grant_type"] = DeviceGrant, ["device_code"] = code.Device });
            HttpStatusCode status;
            JsonDocument doc;
            try { (status, doc) = await PostFormAsync(url, fields, ct); }
            catch (Exception e) when (e is HttpRequestException or IOException || e is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // A cancellation while ct is still live came from the request's own watch, not the
                // caller, so it counts as a blip too.
                continue; // a blip on the way is not the answer: ask again next round
            }
            using (doc)
            {
                var el = doc.RootElement;
                var error = Str(el, "error");
                if (error.Length == 0 && (int)status < 400)
                {
                    var refresh = Str(el, "refresh_token");
                    var access = Str(el, "access_token");
                    if (refresh.Length == 0 || access.Length == 0)
                        throw new InvalidOperationException(L.F("{0} did not return a sign-in token.", "{0} không trả về mã đăng nhập.", ProviderName(kind)));
                    // Expires 120 s early so a token is not used right at its limit, with a floor
                    // of 60 s. An expires_in of 3600 gives 3480 s, 100 gives 60 s, and a missing
                    // value gives 3480 s.
                    return new OAuthTokens(refresh, access, DateTime.UtcNow.AddSeconds(Math.Max(60, Int(el, "expires_in", 3600) - 120)));
                }
                switch (error)
                {
                    case "slow_down":
                        // The provider asked to poll less often, so each slow_down adds 5 s,
                        // capped at 60 s: 5 → 10 → 15 … 60.
                        interval = Math.Min(60, interval + 5);
                        continue;
                    case "access_denied":
                    case "authorization_declined":
                        throw new InvalidOperationException(L.T("The sign-in was declined.", "Bạn đã từ chối đăng nhập."));
                    case "expired_token":
                    // A code the provider no longer knows is treated the same as an expired one,
                    // because the person must start again either way.
                    case "bad_verification_code":
                        throw new TimeoutException(L.T("The sign-in code expired. Start again.", "Mã đăng nhập đã hết hạn. Hãy bắt đầu lại."));
                    default:
                        // authorization_pending means the person has not finished yet, so keep
                        // polling. Any other unrecognised error ends the wait.
                        if (error != "authorization_pending")
                            throw new InvalidOperationException(L.F("{0} sign-in failed: {1}", "Đăng nhập {0} không thành công: {1}", ProviderName(kind), ErrorText(el)));
                        continue;
                }
            }
        }
    }

    /// Trades a saved sign-in for a fresh access token. Google keeps a refresh token alive for good;
    /// OneDrive may hand a newer one back, which the caller must save.
    /// `SignInRequiredException` when the saved sign-in is no longer accepted at all.
    public static async Task<OAuthTokens> RefreshAsync(StoreKind kind, string refresh, CancellationToken ct)
    {
        var form = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh };
        if (kind == StoreKind.OneDrive) form["scope"] = MicrosoftScope; // keep the tokens narrow
        var (url, fields) = TokenCall(kind, form);
        var (status, doc) = await PostFormAsync(url, fields, ct);
        using (doc)
        {
            var el = doc.RootElement;
            var error = Str(el, "error");
            // These errors are checked before the status code so they surface as
            // SignInRequiredException and not as a plain HTTP failure.
            if (error == "invalid_grant" || error == "interaction_required" || error == "invalid_client" || error == "unauthorized_client")
                throw new SignInRequiredException(L.F("Sign in to {0} again — the saved sign-in is no longer accepted.", "Hãy đăng nhập lại {0} — lần đăng nhập đã lưu không còn dùng được.", ProviderName(kind)));
            var access = Str(el, "access_token");
            if ((int)status >= 400 || access.Length == 0)
                throw new HttpRequestException($"{ProviderName(kind)} {(int)status}: {ErrorText(el)}");
            var refreshed = Str(el, "refresh_token");
            // When no new refresh token comes back, the one just used stays the saved sign-in.
            return new OAuthTokens(refreshed.Length > 0 ? refreshed : refresh, access,
                DateTime.UtcNow.AddSeconds(Math.Max(60, Int(el, "expires_in", 3600) - 120)));
        }
    }
}

/// One saved sign-in in use: hands out a valid access token, refreshing only when needed, and
/// tells its owner when the refresh token itself has turned over (OneDrive does) so the owner can
/// save the new one.
public sealed class OAuthSession
{
    private readonly StoreKind _kind;
    private readonly Action<string>? _onNewRefresh;
    private string _refresh;
    string _access = "";
    DateTime _expires = DateTime.MinValue;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public OAuthSession(StoreKind kind, string refresh, Action<string>? onNewRefresh = null)
    {
        _kind = kind;
        _refresh = refresh;
        _onNewRefresh = onNewRefresh;
    }

    public StoreKind Kind => _kind;

    /// A valid access token, refreshing first when it has run out (or right after Invalidate).
    public async Task<string> TokenAsync(CancellationToken ct)
    {
        // Concurrent callers wait for one refresh between them rather than each starting their own.
        var fast = _access; // read the field once for the common case
        // Checked without the lock so a still-valid token costs no wait. The same test runs again
        // under the lock, because another caller may have refreshed while this one waited.
        if (fast.Length > 0 && DateTime.UtcNow < _expires) return fast;
        await _lock.WaitAsync(ct);
        try
        {
            // Only the first caller through the lock refreshes. The rest find the new token here
            // and return it.
            if (_access.Length > 0 && DateTime.UtcNow < _expires) return _access;
            // With no saved refresh token there is nothing to trade, so the person must sign in.
            if (_refresh.Length == 0) throw new SignInRequiredException(L.F("Sign in to {0} first.", "Hãy đăng nhập {0} trước.", DeviceFlow.ProviderName(_kind)));
            var fresh = await DeviceFlow.RefreshAsync(_kind, _refresh, ct);
            // The owner is told only when the refresh token actually changed, so an unchanged one
            // is not saved again.
            if (fresh.Refresh != _refresh)
            {
                _refresh = fresh.Refresh;
                _onNewRefresh?.Invoke(fresh.Refresh); // lets the owner save the new sign-in too
            }
            _access = fresh.Access;
            _expires = fresh.AccessExpiresAt;
            return _access;
        }
        finally { _lock.Release(); }
    }

    /// The provider refused this token: make the next caller trade the sign-in for a new one.
    public void Invalidate(string usedToken)
    {
        // Only the current token is expired. If another caller has already swapped in a new token,
        // a refusal of the old one does not force a second refresh.
        if (_access == usedToken) _expires = DateTime.MinValue;
    }
}

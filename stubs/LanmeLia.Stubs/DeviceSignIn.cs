// Stands in for Google's and Microsoft's OAuth device sign-in (RFC 8628; OAuthDeviceFlow, pointed
// here by googleAuthBase / microsoftAuthBase in oauth.json): a device code, the page where the person
// types the user code and allows or denies it, and the token endpoint for polling and refresh. The
// access tokens it hands out are the ones the Drive and Graph stand-ins accept.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanmeLia.Stubs;

public sealed class DeviceSignIn
{
    private const int Interval = 2, CodeLife = 900, AccessLife = 3600;

    private sealed class Pending
    {
        public string Provider = "", ClientId = "", UserCode = "", State = "pending";
        public DateTime Expires;
    }

    private sealed record Grant(string Provider, string ClientId);

    private readonly StubOptions _o;
    private readonly string _refreshFile;
    private readonly ConcurrentDictionary<string, Pending> _codes = new();          // device code → sign-in
    private readonly ConcurrentDictionary<string, (string Provider, DateTime Expires)> _access = new();
    private readonly ConcurrentDictionary<string, Grant> _refresh;                  // kept on disk across restarts

    public DeviceSignIn(StubOptions o)
    {
        _o = o;
        _refreshFile = Path.Combine(o.Data, "oauth", "refresh.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_refreshFile)!);
        _refresh = File.Exists(_refreshFile)
            ? JsonSerializer.Deserialize<ConcurrentDictionary<string, Grant>>(File.ReadAllText(_refreshFile)) ?? new()
            : new();
    }

    /// <summary>True for a live access token this stand-in gave out for the provider.</summary>
    public bool Valid(string provider, string? token) =>
        token != null && _access.TryGetValue(token, out var a) && a.Provider == provider && a.Expires > DateTime.UtcNow;

    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static IResult Fail(int status, string error, string description = "") =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    public void Map(WebApplication app)
    {
        app.MapPost("/google/oauth/device/code", (HttpRequest r) => StartAsync(r, "google"));
        app.MapPost("/microsoft/oauth/devicecode", (HttpRequest r) => StartAsync(r, "microsoft"));
        foreach (var p in new[] { "google", "microsoft" })
        {
            app.MapPost($"/{p}/oauth/token", (HttpRequest r) => TokenAsync(r, p));
            // The page asks only for the user code and signs in as the configured email, with no
            // password or consent step, unlike the providers' real sign-in pages.
            app.MapGet($"/{p}/device", () => Results.Content(
                "<!doctype html><title>Sign in</title><form method=post>" +
                $"<p>Sign in as {WebUtility.HtmlEncode(_o.Email)}: type the code shown by the app.</p>" +
                "<input name=user_code autofocus> <button name=action value=allow>Allow</button> <button name=action value=deny>Deny</button></form>",
                "text/html"));
            app.MapPost($"/{p}/device", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                var code = form["user_code"].ToString().Trim().ToUpperInvariant();
                var hit = _codes.Values.FirstOrDefault(c => c.Provider == p && c.UserCode == code && c.State == "pending" && c.Expires > DateTime.UtcNow);
                if (hit == null) return Results.Content("That code is not known or has expired.", "text/plain", statusCode: 404);
                hit.State = form["action"] == "deny" ? "denied" : "allowed";
                return Results.Content(hit.State == "allowed" ? "Signed in. You can close this page." : "Sign-in declined.", "text/plain");
            });
        }
    }

    private async Task<IResult> StartAsync(HttpRequest r, string provider)
    {
        var form = await r.ReadFormAsync();
        // The scope field of the form is never read here. Google's device code endpoint requires a
        // scope and refuses a request without one.
        var client = form["client_id"].ToString();
        if (client.Length == 0) return Fail(401, "invalid_client", "client_id is required");
        var device = Random(24);
        var user = Random(4).ToUpperInvariant().Insert(4, "-");
        _codes[device] = new Pending { Provider = provider, ClientId = client, UserCode = user, Expires = DateTime.UtcNow.AddSeconds(CodeLife) };
        var page = StubServer.BaseOf(r) + "/" + provider + "/device";
        // Google names the page verification_url, Microsoft (like the RFC) verification_uri.
        return provider == "google"
            ? Results.Json(new { device_code = device, user_code = user, verification_url = page, expires_in = CodeLife, interval = Interval })
            : Results.Json(new { device_code = device, user_code = user, verification_uri = page, expires_in = CodeLife, interval = Interval,
                                 message = $"To sign in, open {page} and enter the code {user}." });
    }

    private async Task<IResult> TokenAsync(HttpRequest r, string provider)
    {
        var form = await r.ReadFormAsync();
        // Any non-empty client_id is accepted here, and for Google any non-empty client_secret.
        // The real Google and Microsoft token endpoints reject client ids and secrets they did not
        // issue with invalid_client.
        var client = form["client_id"].ToString();
        // Google's desktop clients carry a secret; Microsoft's public clients send none.
        if (client.Length == 0 || provider == "google" && form["client_secret"].ToString().Length == 0)
            return Fail(401, "invalid_client", "The client is not known.");
        switch (form["grant_type"].ToString())
        {
            case "urn:ietf:params:oauth:grant-type:device_code":
                if (!_codes.TryGetValue(form["device_code"].ToString(), out var c) || c.Provider != provider || c.ClientId != client)
                    return Fail(400, "invalid_grant", "The device code is not known.");
                if (c.Expires <= DateTime.UtcNow) { _codes.TryRemove(form["device_code"].ToString(), out _); return Fail(400, "expired_token"); }
                // Polls are never answered slow_down here, however often they come. RFC 8628 lets
                // a server answer slow_down to a client that polls faster than the interval it was
                // given.
                if (c.State == "pending") return Fail(400, "authorization_pending");
                _codes.TryRemove(form["device_code"].ToString(), out _);
                // Both providers get access_denied here. Microsoft's endpoint reports a declined
                // sign-in as authorization_declined instead.
                if (c.State == "denied") return Fail(400, "access_denied", "The user declined.");
                return Issue(provider, client, null);
            case "refresh_token":
                var refresh = form["refresh_token"].ToString();
                if (!_refresh.TryGetValue(refresh, out var g) || g.Provider != provider || g.ClientId != client)
                    return Fail(400, "invalid_grant", "The refresh token is not valid.");
                return Issue(provider, client, refresh);
            default:
                return Fail(400, "unsupported_grant_type");
        }
    }

    /// <summary>A new access token; a refresh token on first sign-in, and on every refresh for Microsoft, which turns them over.</summary>
    private IResult Issue(string provider, string client, string? usedRefresh)
    {
        var access = Random(24);
        _access[access] = (provider, DateTime.UtcNow.AddSeconds(AccessLife));
        string? refresh = null;
        if (usedRefresh == null || provider == "microsoft")
        {
            refresh = Random(24);
            _refresh[refresh] = new Grant(provider, client);
            lock (_refresh) File.WriteAllText(_refreshFile, JsonSerializer.Serialize(_refresh));
        }
        return refresh == null
            ? Results.Json(new { access_token = access, token_type = "Bearer", expires_in = AccessLife })
            : Results.Json(new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = AccessLife });
    }
}

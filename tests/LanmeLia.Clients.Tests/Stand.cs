using System.Net.Http.Json;
using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Stubs;

namespace LanmeLia.Clients.Tests;

/// <summary>
/// The stand-ins, started once in this process on a free loopback port, with the programs' own
/// settings (oauth.json through LANMELIA_OAUTH, LANMELIA_TELEGRAM_API) pointed at them. Listings
/// come one to a page so that every client walks its paging.
/// </summary>
public static class Stand
{
    public const string Email = "user@example.com", Password = "pw-for-tests";
    public static readonly HttpClient Http = new();
    private static readonly Lazy<Task<string>> Started = new(StartAsync);

    /// <summary>The stand-ins' base URL, e.g. http://127.0.0.1:41234.</summary>
    public static Task<string> BaseAsync() => Started.Value;

    private static async Task<string> StartAsync()
    {
        var dir = Directory.CreateTempSubdirectory("lanmelia-clients-").FullName;
        var app = StubServer.Build(["--port", "0", "--data", dir, "--account", Email + ":" + Password, "--page", "1"]);
        await app.StartAsync();
        var b = app.Urls.First().TrimEnd('/');
        var oauth = Path.Combine(dir, "oauth.json");
        File.WriteAllText(oauth, System.Text.Json.JsonSerializer.Serialize(new
        {
            googleClientId = "test-google", googleClientSecret = "test-secret", microsoftClientId = "test-microsoft",
            googleAuthBase = b + "/google/oauth", googleApiBase = b + "/google",
            microsoftAuthBase = b + "/microsoft/oauth", graphBase = b + "/microsoft/v1.0",
        }));
        Environment.SetEnvironmentVariable("LANMELIA_OAUTH", oauth);
        Environment.SetEnvironmentVariable("LANMELIA_TELEGRAM_API", b + "/telegram");
        OAuthApps.Reload();
        return b;
    }

    /// <summary>The test's own call that makes the account paid, or unpaid again.</summary>
    public static async Task EntitleAsync(bool on)
    {
        using var r = await Http.PostAsJsonAsync(await BaseAsync() + "/lanmelia/stub/entitle", new { entitled = on });
        r.EnsureSuccessStatusCode();
    }

    /// <summary>A device sign-in the way a person does it: start, type the code on the page, answer.</summary>
    public static async Task<OAuthTokens> SignInAsync(StoreKind kind, bool allow = true)
    {
        await BaseAsync();
        var code = await DeviceFlow.StartAsync(kind, CancellationToken.None);
        var wait = DeviceFlow.WaitAsync(kind, code, CancellationToken.None);
        using var page = await Http.PostAsync(code.VerifyUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = code.UserCode, ["action"] = allow ? "allow" : "deny",
        }));
        page.EnsureSuccessStatusCode();
        return await wait;
    }
}

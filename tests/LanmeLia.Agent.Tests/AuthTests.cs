/*
 * Checks the Agent UI's PIN gate on the shared AgentHost. With an empty PinHash every page
 * redirects to /login, which first sets a PIN (at least six characters, typed twice) and then lets
 * in the client that set it, while a client without its cookies stays locked out. A second test
 * runs the built Agent as its own dotnet process with --reset-pin against a separate LANMELIA_DATA
 * folder and checks that it clears the hash and exits with code 0.
 */
using System.Diagnostics;
using System.Net;

namespace LanmeLia.Agent.Tests;

[Collection("agent")]
public class AuthTests(AgentHost host)
{
    /// <summary>
    /// Posts a URL-encoded form and returns the response body as text, so the assertions can look
    /// for the page's messages.
    /// </summary>
    private static async Task<string> Post(HttpClient http, string url, string form) =>
        await (await http.PostAsync(url, new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"))).Content.ReadAsStringAsync();

    [Fact]
    public async Task Pin_IsSetOnFirstUseThenGuardsTheUi()
    {
        // An empty hash puts the Agent back into first-use mode, where the /login form sets a new
        // PIN.
        host.Rt.Config.PinHash = "";
        // Redirects are not followed so the redirect to /login can be asserted, and the cookie
        // container lets the later GET /database reuse whatever the PIN form set.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(host.Ui) };
        var r = await http.GetAsync("/database");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login", r.Headers.Location!.OriginalString);

        // "123" is three characters, under the six-character minimum, so the page answers with a
        // message instead of a redirect.
        Assert.Contains("at least 6 characters", await Post(http, "/login", "pin=123&pin2=123"));
        Assert.Contains("do not match", await Post(http, "/login", "pin=1234567&pin2=7654321"));
        // A matching seven-character pair is accepted: the reply is a redirect and the stored hash
        // is no longer empty.
        var set = await http.PostAsync("/login", new StringContent("pin=1234567&pin2=1234567", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"));
        Assert.Equal(HttpStatusCode.Redirect, set.StatusCode);
        Assert.NotEqual("", host.Rt.Config.PinHash);
        r = await http.GetAsync("/database");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("1. Database connection", await r.Content.ReadAsStringAsync());

        // A fresh client with no cookies gets an error note for a wrong PIN and is still
        // redirected from the home page, so the first client's access goes with its own session.
        using var other = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.Ui) };
        Assert.Contains("class=\"note err\"", await Post(other, "/login", "pin=wrong-pin"));
        Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/")).StatusCode);
    }

    [Fact]
    public void ResetPin_ClearsTheHashAndExitsWithoutOpeningAPort()
    {
        var data = Directory.CreateTempSubdirectory("lanmelia-reset-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(data, "agent"));
            var cfg = Path.Combine(data, "agent", "agent.config.json");
            // The UI port is taken, so a start that went on to open it would fail loudly.
            File.WriteAllText(cfg, $"{{\"pinHash\":\"v2.600000.x.y\",\"uiPort\":{host.UiPort}}}");
            // Runs the built Agent assembly under dotnet with --reset-pin, and LANMELIA_DATA
            // points it at the temp folder so the shared host's config is not touched.
            var psi = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --reset-pin") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["LANMELIA_DATA"] = data;
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            // Stdout is read to the end before waiting, so a full pipe cannot hold up the child,
            // and 60 seconds bounds a start that hangs.
            Assert.True(p.WaitForExit(60_000));
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("PIN cleared", output);
            // The rewritten config holds an empty pinHash in the indented JSON form the assertion
            // expects.
            Assert.Contains("\"pinHash\": \"\"", File.ReadAllText(cfg));
        }
        finally { Directory.Delete(data, true); }
    }
}

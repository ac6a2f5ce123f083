using System.Net;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Xunit;

namespace LanmeLia.Center.Tests;

public class ApiTests
{
    static HttpClient Plain() => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    [Fact]
    public async Task Login_is_served_and_the_refused_licence_keeps_every_page_on_license()
    {
        using var app = new CenterApp();
        using var http = Plain();
        var root = await http.GetAsync(app.Ui + "/");
        Assert.Equal("/login", root.Headers.Location?.ToString());
        Assert.Contains("Save PIN", await http.GetStringAsync(app.Ui + "/login"));

        // First PIN from loopback, then the session cookie.
        var set = await http.PostAsync(app.Ui + "/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["pin"] = "secret123", ["pin2"] = "secret123" }));
        var cookie = set.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        var req = new HttpRequestMessage(HttpMethod.Get, app.Ui + "/agents");
        req.Headers.Add("Cookie", cookie);
        var agents = await http.SendAsync(req);
        Assert.Equal("/license", agents.Headers.Location?.ToString());
        req = new HttpRequestMessage(HttpMethod.Get, app.Ui + "/license");
        req.Headers.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(req)).StatusCode);

        // The Agent port serves the API alone.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(app.Api + "/login")).StatusCode);
    }
}

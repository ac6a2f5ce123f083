using Bunit;
using LanmeLia.Center.Components.Pages;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Center.Tests;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Center.Offsite.Tests;

/// <summary>Two Centers on loopback: the main one is Program itself on its two ports; the standby
/// has its own statics and data folder (<see cref="Standby"/>). The standby's pulling waits on a
/// licence the stand-in never grants, so the test runs its sync step, the code behind that check.</summary>
public class MirrorTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private sealed record Pair(CenterApp Main, BunitContext Ctx, IRenderedComponent<Protection> Page, AgentRecord Agent,
        Standby Sb, dynamic Mirror, dynamic Source) : IDisposable
    {
        public void Dispose() { Ctx.Dispose(); Main.Dispose(); }

        /// <summary>"Codes match" on the main Center's Protection page.</summary>
        public async Task ConfirmAsync()
        {
            Page.WaitForAssertion(() => Assert.Contains("Codes match", Page.Markup));
            await Page.InvokeAsync(() => Page.FindAll("button").First(b => b.TextContent == "Codes match").Click());
        }
    }

    /// <summary>The main Center's Protection page makes a code and the standby pairs with it; the
    /// main then holds the standby, unconfirmed, with the same confirm code.</summary>
    private static async Task<Pair> PairAsync()
    {
        var main = new CenterApp(c => c.Name = "main-center");
        var agent = await World.BackupsAsync(main.Get<CenterRuntime>());
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        foreach (var t in new[] { typeof(CenterRuntime), typeof(LicenseService), typeof(Safeguards), typeof(OffsiteService), typeof(MirrorService) })
            ctx.Services.AddSingleton(t, main.Services.GetRequiredService(t));
        ctx.Services.AddSingleton<UiFeedback>();
        var page = ctx.Render<Protection>();
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Create a pairing code")).Click());
        var code = page.Find(".big-code").TextContent;

        var sb = new Standby();
        var sp = sb.Start();
        var mirror = sb.Get(sp, "MirrorService");
        Assert.True(sb.Get(sp, "LicenseService").Expired);
        var r = await mirror.PairWithCenterAsync(main.Api, code, 30, Ct);
        Assert.True(r.Item1, (string)r.Item2);
        var peer = main.Get<CenterRuntime>().Config.MirrorPeers.Single();
        Assert.Equal(((string)r.Item2, false), (peer.ConfirmCode, peer.Confirmed));
        return new Pair(main, ctx, page, agent, sb, mirror, sb.Get(sp, "CenterRuntime").Config.MirrorSources[0]);
    }

    /// <summary>GET /recovery-kit/{ticket} as the Center maps it, arriving on the given local port.</summary>
    private static async Task<(int, string)> KitAsync(CenterApp app, int port, string ticket)
    {
        var route = app.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == "/recovery-kit/{ticket}");
        var ctx = new DefaultHttpContext { RequestServices = app.Services };
        ctx.Connection.LocalPort = port;
        ctx.Request.Method = "GET";
        ctx.Request.RouteValues["ticket"] = ticket;
        var body = new MemoryStream();
        ctx.Response.Body = body;
        await route.RequestDelegate!(ctx);
        return (ctx.Response.StatusCode, System.Text.Encoding.UTF8.GetString(body.ToArray()));
    }

    [Fact]
    public async Task Standby_pairs_is_confirmed_then_pulls_the_index_and_files_checking_SHA256()
    {
        using var p = await PairAsync();
        var main = p.Main.Get<CenterRuntime>();
        // Not confirmed yet: the main Center refuses the index.
        var early = await Assert.ThrowsAnyAsync<Exception>(() => World.Step(p.Mirror, "SyncAsync", p.Source, Ct));
        Assert.StartsWith("401", early.Message);

        await p.ConfirmAsync();
        Assert.True(main.Config.MirrorPeers[0].Confirmed);
        // A file changed on the main Center after it was received is not taken.
        var inc = p.Agent.History[1].StoredPath!;
        var bytes = File.ReadAllBytes(inc);
        bytes[^1] ^= 1;
        File.WriteAllBytes(inc, bytes);
        var bad = await Assert.ThrowsAsync<IOException>(() => World.Step(p.Mirror, "SyncAsync", p.Source, Ct));
        Assert.Contains("no longer matches its checksum", bad.Message);

        var dir = Path.Combine((string)p.Mirror.SourceDir(p.Source), p.Agent.Id);
        Assert.Equal(p.Agent.History[0].Sha256, await Util.Sha256FileAsync(Path.Combine(dir, Path.GetFileName(p.Agent.History[0].StoredPath!))));
        Assert.False(File.Exists(Path.Combine(dir, Path.GetFileName(inc))));
        Assert.Empty(Directory.GetFiles(dir, "*.part"));
        Assert.Equal(p.Agent.Name, File.ReadAllText(Path.Combine(dir, "name.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "agent.cfg")));
        Assert.Equal(("main-center", 1, 1), ((string)p.Source.Peer.Name, (int)p.Source.Files, (int)p.Source.Agents));
        Assert.NotNull(main.Config.MirrorPeers[0].LastSeen);
    }

    [Fact]
    public async Task Recovery_kit_from_the_main_then_import_kit_lets_the_standby_take_over()
    {
        using var p = await PairAsync();
        var main = p.Main.Get<CenterRuntime>();
        await p.ConfirmAsync();
        await World.Step(p.Mirror, "SyncAsync", p.Source, Ct);
        Assert.StartsWith("Import the main Center's recovery kit", (string)p.Mirror.TakeOver(p.Source).Item3);

        // The kit, made on the main Center's Protection page and downloaded once from its UI port.
        var page = p.Page;
        await page.InvokeAsync(() => page.Find("#k1").Change("kit-password-1"));
        await page.InvokeAsync(() => page.Find("#k2").Change("kit-password-1"));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Create the recovery kit")).Click());
        var ticket = page.Find("a[download]").GetAttribute("href")!.Split('/')[^1];
        // The route sits behind the sign-in and the licence lock; the test calls the route itself.
        Assert.Equal((404, ""), await KitAsync(p.Main, p.Main.AgentPort, ticket));
        var (status, kit) = await KitAsync(p.Main, p.Main.UiPort, ticket);
        Assert.Equal(200, status);
        Assert.Equal((404, ""), await KitAsync(p.Main, p.Main.UiPort, ticket));   // once only
        await page.InvokeAsync(() => page.Find("a[download]").Click());
        Assert.NotNull(main.Config.Protect.KitExportedAt);

        // On the standby: --import-kit, then the service starts again as the main Center.
        var file = Path.Combine(p.Sb.Root, "main.sbkit");
        File.WriteAllText(file, kit);
        Environment.SetEnvironmentVariable("LANMELIA_KIT_PASSWORD", "kit-password-1");
        try { p.Sb.Main("--import-kit", file); }
        finally { Environment.SetEnvironmentVariable("LANMELIA_KIT_PASSWORD", null); }
        var sp = p.Sb.Start();
        var rt = p.Sb.Get(sp, "CenterRuntime");
        Assert.Equal(main.Identity.NodeId, (string)rt.Identity.NodeId);
        var r = p.Sb.Get(sp, "MirrorService").TakeOver(rt.Config.MirrorSources[0]);
        Assert.Equal((1, 2, ""), ((int)r.Item1, (int)r.Item2, (string)r.Item3));

        var a = rt.GetAgent(p.Agent.Id);
        Assert.Equal(0, (int)rt.Config.MirrorSources.Count);
        foreach (var h in a.History)
        {
            Assert.StartsWith((string)rt.Config.StoragePath, (string)h.StoredPath);
            Assert.True(await EnvelopeCrypto.IsEnvelopeForAsync((string)h.StoredPath, main.Identity, Ct));
        }
    }
}

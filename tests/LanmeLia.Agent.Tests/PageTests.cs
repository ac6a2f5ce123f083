/*
 * Renders the Agent's Blazor pages with bUnit against the shared AgentRuntime and checks both what
 * they show and what saving changes. Each test builds its own BunitContext with the runtime
 * registered, fills inputs found by element id and clicks buttons found by their text. Tests that
 * change shared runtime state restore it in finally blocks, since every test in the collection
 * sees the same runtime.
 */
using Bunit;
using LanmeLia.Agent.Components.Pages;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Tests;

[Collection("agent")]
public class PageTests(AgentHost host)
{
    /// <summary>
    /// Each test gets a new context, but the runtime is the one shared host instance, so the pages
    /// read and write its live config.
    /// </summary>
    private BunitContext Pages()
    {
        var ctx = new BunitContext();
        ctx.Services.AddSingleton(host.Rt);
        return ctx;
    }

    /// <summary>
    /// Clicks the first button whose text contains the fragment, so a fragment found in several
    /// buttons picks the first one in markup order.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        page.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

    [Fact]
    public void Home_ShowsChecklistKpisHistoryAndLinkTrouble()
    {
        var rt = host.Rt;
        // A mode-2 link gives the page a paired Center named "Test Center" to show.
        host.Link(ConnectionMode.CenterCallsAgent);
        // Job id 4242 tags this record so the finally block removes only it.
        rt.State.History.Add(new JobRecord { JobId = 4242, Time = DateTime.Now, Kind = BackupKind.Full, Ok = true, Databases = "shop", Message = "12 MB → 3 MB", Bytes = 3 << 20 });
        rt.LinkError = "connection refused";
        try
        {
            using var ctx = Pages();
            var page = ctx.Render<Home>();
            Assert.Contains("Connect database", page.Markup);
            Assert.Contains("Test Center", page.Markup);
            Assert.Contains("Mode 2 · Center calls in", page.Markup);
            Assert.Contains("Cannot reach the Center: connection refused", page.Markup);
            Assert.Contains("12 MB → 3 MB", page.Find("table").TextContent);

            // The page follows the runtime: a running backup shows its progress and stage.
            rt.SetProgress(true, 40, "Copying shop.orders");
            // WaitForAssertion retries until a re-render shows the new stage, because the change
            // comes from the runtime and not from the component's own events.
            page.WaitForAssertion(() => Assert.Contains("Copying shop.orders", page.Markup));
        }
        finally
        {
            // Restores the progress and the link error so later tests do not start with a running
            // backup or an error.
            rt.SetProgress(false, 0, "");
            rt.LinkError = "";
            rt.State.History.RemoveAll(j => j.JobId == 4242);
        }
    }

    [Fact]
    public void Database_TestThenSaveConnectsAndStoresTheAccount()
    {
        var db = host.Db;
        using var ctx = Pages();
        var page = ctx.Render<Database>();
        page.Find("#h").Change("127.0.0.1");
        page.Find("#p").Change(db.Port.ToString());
        page.Find("#u").Change(MariaDbServer.User);
        page.Find("#pw").Change(MariaDbServer.Password);
        Click(page, "Test connection");
        // The success text names a 10.x server version, and 20 seconds leaves time for the
        // connection and the tool checks.
        page.WaitForAssertion(() => Assert.Contains("Connected: 10.", page.Markup), TimeSpan.FromSeconds(20));
        Assert.Contains("Backup tool: /usr/bin/maria", page.Markup);

        // With SetupDone cleared, the save can be seen to set it again.
        host.Rt.Config.SetupDone = false;
        Click(page, "Save");
        page.WaitForAssertion(() => Assert.Contains("database(s) found", page.Markup), TimeSpan.FromSeconds(20));
        var cfg = host.Rt.Config;
        Assert.True(cfg.SetupDone);
        Assert.Equal(db.Port, cfg.Db.Port);
        // The config stores a protected form rather than the plain password, while DbPassword
        // gives back the original.
        Assert.NotEqual(MariaDbServer.Password, cfg.Db.PasswordProtected);
        Assert.Equal(MariaDbServer.Password, host.Rt.DbPassword);
        Assert.Contains(host.Rt.Catalog, c => c.Name == "shop");
    }

    [Fact]
    public void Database_TestNamesMissingPrivilegesWithAGrant()
    {
        var db = host.Db;
        // IF NOT EXISTS lets the test run again on the same server, and the account is given no
        // privileges, so the connection test has to name what is missing.
        db.Sql("CREATE USER IF NOT EXISTS 'weak'@'%' IDENTIFIED BY 'weak-pw'; CREATE USER IF NOT EXISTS 'weak'@'localhost' IDENTIFIED BY 'weak-pw';");
        using var ctx = Pages();
        var page = ctx.Render<Database>();
        page.Find("#h").Change("127.0.0.1");
        page.Find("#p").Change(db.Port.ToString());
        page.Find("#u").Change("weak");
        page.Find("#pw").Change("weak-pw");
        Click(page, "Test connection");
        page.WaitForAssertion(() => Assert.Contains("GRANT", page.Markup), TimeSpan.FromSeconds(20));
        // RELOAD is among the privileges the page names for the weak account.
        Assert.Contains("RELOAD", page.Markup);
    }

    [Fact]
    public async Task Share_SavesTheTickedDatabases()
    {
        var rt = host.Rt;
        rt.Config.Db = host.Db.Info;
        rt.Config.Db.PasswordProtected = Secret.Protect(MariaDbServer.Password);
        // The catalog is loaded first so the Share page has databases to list; a null result means
        // no error.
        Assert.Null(await rt.RefreshCatalogAsync());
        rt.Config.ShareAll = false;
        rt.Config.SharedDatabases = [];
        using var ctx = Pages();
        var page = ctx.Render<Share>();
        page.WaitForAssertion(() => Assert.Contains("shop", page.Markup));
        // Ticks the checkbox inside the label that mentions shop.
        page.FindAll("label.check").First(l => l.TextContent.Contains("shop")).QuerySelector("input")!.Change(true);
        Click(page, "Save");
        Assert.Equal(["shop"], rt.Config.SharedDatabases);
        // IsShared("SHOP") is true, so shared names match regardless of case.
        Assert.True(rt.IsShared("SHOP"));
        Assert.False(rt.IsShared("other"));
    }

    [Fact]
    public void Network_SaveAppliesTheLimitLive()
    {
        using var ctx = Pages();
        var page = ctx.Render<Network>();
        try
        {
            page.Find("#nl").Change("512");
            // "8:5" goes into the window start while the end is left empty.
            page.Find("#nf").Change("8:5");
            page.Find("#nt").Change("");
            Click(page, "Save");
            Assert.Equal(512, host.Rt.Config.NetLimitKBps);
            // A window needs both ends, so a half window means all day.
            Assert.Equal("", host.Rt.Config.NetLimitFrom);
            // Saving applies the limit at once: 512 KB/s becomes 524,288 bytes per second on the
            // upload limiter.
            Assert.True(NetLimits.Up.Active);
            Assert.Equal(512 * 1024, NetLimits.Up.BytesPerSecond);
        }
        finally
        {
            // A limit of zero followed by ApplyNetLimits switches the limiter off, which the final
            // assert checks.
            host.Rt.Config.NetLimitKBps = 0;
            host.Rt.ApplyNetLimits();
        }
        Assert.False(NetLimits.Up.Active);
    }

    [Fact]
    public void Log_ShowsNewLinesLive()
    {
        AppLog.Info("first marker line", "test");
        // The Log page renders without the runtime registered.
        using var ctx = new BunitContext();
        var page = ctx.Render<Log>();
        Assert.Contains("first marker line", page.Markup);
        AppLog.Warn("second marker line", "test");
        // New entries reach the open page on their own: a warning shows with the l-Warn class as
        // "[WARN] source · message".
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".l-Warn"), e => e.TextContent.Contains("[WARN] test · second marker line")));
    }
}

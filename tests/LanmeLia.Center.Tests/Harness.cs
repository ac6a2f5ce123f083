using System.Net;
using System.Net.Sockets;
using Bunit;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

// DataPaths, AppLog and L are process-wide: one test at a time, each with its own data folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLia.Center.Tests;

static class Harness
{
    static readonly Lazy<string> StubBase = new(() =>
    {
        var app = LanmeLia.Stubs.StubServer.Build(["--port", "0", "--data", Directory.CreateTempSubdirectory("lanmelia-ct-stubs-").FullName]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First().TrimEnd('/');
    });

    /// <summary>The stand-ins (stubs/), started once in this process on a free loopback port.</summary>
    public static string Stubs => StubBase.Value;

    /// <summary>A fresh data folder for this test; returns the Center's root in it.</summary>
    public static string NewData()
    {
        var d = Path.Combine(Path.GetTempPath(), "lanmelia-ct-" + Guid.NewGuid().ToString("N")[..10]);
        Environment.SetEnvironmentVariable("LANMELIA_DATA", d);
        // The licence stand-in always refuses; Telegram goes to its stand-in too.
        Environment.SetEnvironmentVariable("LANMELIA_LICENSE_SERVER", Stubs + "/lanmelia");
        Environment.SetEnvironmentVariable("LANMELIA_TELEGRAM_API", Stubs + "/telegram");
        L.Set("en");
        var root = DataPaths.Init("center");
        AppLog.Configure(DataPaths.Dir("logs"));
        return root;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>A paired Agent with its own key, as PairingService would store it.</summary>
    public static (AgentRecord rec, NodeIdentity id) Agent(CenterRuntime rt, ConnectionMode mode, string? url = null, bool confirmed = true)
    {
        var id = NodeIdentity.LoadOrCreate(Path.Combine(Path.GetTempPath(), "lanmelia-ct-id-" + Guid.NewGuid().ToString("N")));
        var a = new AgentRecord { Peer = id.ToPeer("db-" + id.NodeId[..4]), Mode = mode, AgentUrl = url!, Confirmed = confirmed, PairedAt = DateTime.Now };
        a.Status.Name = a.Peer.Name;
        a.Status.DbVersion = "10.11.6-MariaDB";
        a.Plan.Scope = [new DbSelection { Name = "shop", Mode = DbMode.All }, new DbSelection { Name = "crm", Mode = DbMode.Skip }];
        rt.SignPlan(a);
        return (a, id);
    }

    /// <summary>The Center's services as Program registers them, for rendering pages. UiFeedback is
    /// one per circuit there; a test is one circuit.</summary>
    public static BunitContext Pages(out CenterRuntime rt)
    {
        NewData();
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        rt = new CenterRuntime();
        var s = ctx.Services;
        s.AddSingleton(rt);
        s.AddSingleton<LicenseService>();
        s.AddSingleton<Safeguards>();
        s.AddSingleton<OffsiteService>();
        s.AddSingleton<UiFeedback>();
        s.AddSingleton<PrepareService>();
        s.AddSingleton<RestoreService>();
        s.AddSingleton<IngestService>();
        s.AddSingleton<PairingService>();
        s.AddSingleton<PullService>();
        s.AddSingleton<MirrorService>();
        return ctx;
    }

    /// <summary>Confirm the dialog the page opened and wait for its outcome, as the dialog's
    /// confirm button does.</summary>
    public static async Task<UiFeedback.Result> Confirm(BunitContext ctx)
    {
        var ui = ctx.Services.GetRequiredService<UiFeedback>();
        for (int i = 0; i < 100 && ui.Dialog is null; i++) await Task.Delay(50);
        if (ui.Dialog is null) throw new InvalidOperationException("the page opened no dialog");
        if (ui.Current == UiFeedback.Phase.Confirm) await ui.ConfirmAsync();
        for (int i = 0; i < 100 && ui.Outcome is null; i++) await Task.Delay(50);
        return ui.Outcome!;
    }
}

/// <summary>
/// The Center's own Program, started in this process on real loopback ports: the UI port and the
/// Agent port from its config, as Program binds them, but on 127.0.0.1 only.
/// </summary>
sealed class CenterApp : WebApplicationFactory<CenterRuntime>
{
    public readonly int UiPort = Harness.FreePort(), AgentPort = Harness.FreePort();
    public string Ui => $"http://127.0.0.1:{UiPort}";
    public string Api => $"http://127.0.0.1:{AgentPort}";

    public CenterApp(Action<CenterConfig>? setup = null)
    {
        var root = Harness.NewData();
        var cfg = new CenterConfig { UiPort = UiPort, AgentPort = AgentPort, Name = "test-center" };
        setup?.Invoke(cfg);
        JsonStore.Save(Path.Combine(root, "center.config.json"), cfg);
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_LANMELIA_CENTER", AppContext.BaseDirectory);
        UseKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, UiPort);
            k.Listen(IPAddress.Loopback, AgentPort);
            k.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
        });
        StartServer();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Program's own Kestrel setup listens on every address for the Agent port; the test
        // listens on loopback only (above), so that one setup is taken out.
        builder.ConfigureServices(s =>
        {
            foreach (var d in s.Where(d => d.ServiceType == typeof(IConfigureOptions<KestrelServerOptions>)
                         && d.ImplementationInstance is ConfigureNamedOptions<KestrelServerOptions> c
                         && c.Action?.Method.DeclaringType?.Assembly == typeof(CenterRuntime).Assembly).ToList())
                s.Remove(d);
        });
    }
}

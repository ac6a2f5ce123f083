using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LanmeLia.Agent.Services;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;
using LanmeLia.Agent.Tests;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MySqlConnector;

// DataPaths, AppLog and L are process-wide: one pair of programs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLia.EndToEnd.Tests;

/// <summary>
/// A Center and an Agent, each started through its own Program on loopback ports from its own
/// config, beside one throw-away MariaDB that serves as the Agent's source and the Center's
/// restore target. Both run in this process: each Program calls DataPaths.Init for its own folder
/// at start and loads its config, identity and records then; later writes of the Center's agent
/// records land in the folder of whichever started last, which neither program reads back.
/// </summary>
public sealed class Pair : IDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("lanmelia-e2e-").FullName;
    public MariaDbServer Db { get; }
    public App<CenterRuntime> Center { get; }
    public App<global::Program> Agent { get; }
    public int ApiPort { get; } = AgentHost.FreePort();
    public int InboundPort { get; } = AgentHost.FreePort();
    public string Api => $"http://127.0.0.1:{ApiPort}";
    public string Inbound => $"http://127.0.0.1:{InboundPort}";
    public CenterRuntime Crt => Center.Get<CenterRuntime>();
    public AgentRuntime Art => Agent.Get<AgentRuntime>();

    /// <param name="inbound">The Agent's inbound port is on (mode 2).</param>
    /// <param name="autoPrepare">The Center prepares each backup as it arrives; otherwise a restore
    /// builds its point from the chain itself.</param>
    public Pair(bool inbound, bool autoPrepare)
    {
        Environment.SetEnvironmentVariable("LANMELIA_DATA", Data);
        // Nothing answers there, so the licence stays refused.
        Environment.SetEnvironmentVariable("LANMELIA_LICENSE_SERVER", $"http://127.0.0.1:{AgentHost.FreePort()}");
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_LANMELIA_CENTER", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_LANMELIA_AGENT", AppContext.BaseDirectory);
        L.Set("en");
        var center = DataPaths.Init("center");
        Db = new MariaDbServer(Path.Combine(Data, "mariadb"));
        var pw = Secret.Protect(MariaDbServer.Password);
        int ui = AgentHost.FreePort();
        JsonStore.Save(Path.Combine(center, "center.config.json"), new CenterConfig
        {
            UiPort = ui, AgentPort = ApiPort, Name = "e2e-center", PublicAddress = "127.0.0.1", AutoPrepare = autoPrepare,
            LocalDb = new LocalDbConfig { Port = Db.Port, User = MariaDbServer.User, PasswordProtected = pw },
        });
        Center = new App<CenterRuntime>(16 << 20, ui, ApiPort);

        var agentUi = AgentHost.FreePort();
        var db = Db.Info;
        db.PasswordProtected = pw;
        Directory.CreateDirectory(Path.Combine(Data, "agent"));
        JsonStore.Save(Path.Combine(Data, "agent", "agent.config.json"), new AgentConfig
        {
            Name = "e2e-agent", UiPort = agentUi, InboundPort = InboundPort, AllowInbound = inbound,
            Db = db, SharedDatabases = ["shop"], SetupDone = true, Language = "en",
        });
        Agent = inbound ? new App<global::Program>(4 << 20, agentUi, InboundPort) : new App<global::Program>(4 << 20, agentUi);
    }

    public long Count(string db, string table)
    {
        using var c = new MySqlConnection($"Server=127.0.0.1;Port={Db.Port};User ID={MariaDbServer.User};Password={MariaDbServer.Password};Pooling=false");
        c.Open();
        return Convert.ToInt64(new MySqlCommand($"SELECT COUNT(*) FROM `{db}`.`{table}`", c).ExecuteScalar());
    }

    public List<string> Tables(string db)
    {
        using var c = new MySqlConnection($"Server=127.0.0.1;Port={Db.Port};User ID={MariaDbServer.User};Password={MariaDbServer.Password};Pooling=false");
        c.Open();
        var cmd = new MySqlCommand("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA=@d ORDER BY 1", c);
        cmd.Parameters.AddWithValue("@d", db);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Waits for <paramref name="done"/>, taking <paramref name="step"/> between looks.</summary>
    public static async Task Until(Func<bool> done, int seconds, Func<string> what, Func<Task>? step = null)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what());
            await Task.Delay(250);
            if (step != null) await step();
        }
    }

    public void Dispose()
    {
        Agent.Dispose();
        Center.Dispose();
        Db.Dispose();
        if (Environment.GetEnvironmentVariable("E2E_KEEP") == null) try { Directory.Delete(Data, true); } catch { }
    }
}

/// <summary>
/// A program started through its own Program on real Kestrel. Program listens on every address for
/// the Center's Agent port and the Agent's inbound port; here the same ports listen on loopback
/// only, so that one Kestrel setup of Program's is taken out.
/// </summary>
public sealed class App<T> : WebApplicationFactory<T> where T : class
{
    public App(long maxBody, params int[] ports)
    {
        UseKestrel(k =>
        {
            foreach (var p in ports) k.Listen(IPAddress.Loopback, p);
            k.Limits.MaxRequestBodySize = maxBody;
        });
        StartServer();
    }

    public TS Get<TS>() where TS : notnull => Services.GetRequiredService<TS>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureServices(s =>
        {
            foreach (var d in s.Where(d => d.ServiceType == typeof(IConfigureOptions<KestrelServerOptions>)
                         && d.ImplementationInstance is ConfigureNamedOptions<KestrelServerOptions> c
                         && c.Action?.Method.DeclaringType?.Assembly == typeof(T).Assembly).ToList())
                s.Remove(d);
        });
    }
}

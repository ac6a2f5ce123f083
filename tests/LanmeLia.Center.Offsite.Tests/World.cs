using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using LanmeLia.Center.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using LanmeLia.Center.Tests;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Center.Offsite.Tests;

/// <summary>
/// The outside world of these tests: moto_server (S3 with object lock, started once on a free
/// loopback port with the flask_cors stand-in on PYTHONPATH) and the stand-ins' vault, both
/// started once for the run.
/// </summary>
static class World
{
    public static readonly HttpClient Http = new();
    private static readonly Lazy<Task<string>> Moto = new(StartMotoAsync);
    private static readonly Lazy<Task<string>> Stubs = new(StartStubsAsync);

    private static async Task<string> StartMotoAsync()
    {
        var port = Harness.FreePort();
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "stubs", "flask_cors.py"))) repo = repo.Parent!;
        var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PYTHONPATH"] = Path.Combine(repo.FullName, "stubs");
        var moto = Process.Start(start)!;
        moto.OutputDataReceived += (_, _) => { };
        moto.ErrorDataReceived += (_, _) => { };
        moto.BeginOutputReadLine(); moto.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { moto.Kill(); } catch { } };
        var url = $"http://127.0.0.1:{port}";
        for (var i = 0; ; i++)
        {
            try { using var _ = await Http.GetAsync(url + "/"); return url; }
            catch (HttpRequestException) when (i < 100 && !moto.HasExited) { await Task.Delay(200); }
        }
    }

    private static async Task<string> StartStubsAsync()
    {
        var app = LanmeLia.Stubs.StubServer.Build(["--port", "0", "--data", Directory.CreateTempSubdirectory("lanmelia-ot-").FullName]);
        await app.StartAsync();
        return app.Urls.First().TrimEnd('/') + "/lanmelia";
    }

    /// <summary>A new moto bucket (the code never makes one), and the store settings that point at it.</summary>
    public static async Task<OffsiteConfig> S3Async(bool locked = true)
    {
        var url = await Moto.Value;
        var name = "b" + Guid.NewGuid().ToString("N")[..12];
        using var make = new HttpRequestMessage(HttpMethod.Put, url + "/" + name);
        if (locked) make.Headers.Add("x-amz-bucket-object-lock-enabled", "true");
        (await Http.SendAsync(make)).EnsureSuccessStatusCode();
        return new OffsiteConfig { Kind = "s3", Endpoint = url, Bucket = name, AccessKey = "test-key", SecretProtected = Secret.Protect("test-secret"), Prefix = "db" };
    }

    /// <summary>The vault stand-in, reached as the Center reaches it: LANMELIA_LICENSE_SERVER, whose
    /// licence routes refuse. The vault asks only that a grant "token.sig" is sent; these are no grant.</summary>
    public static async Task<OffsiteConfig> VaultAsync(CenterRuntime rt)
    {
        Environment.SetEnvironmentVariable("LANMELIA_LICENSE_SERVER", await Stubs.Value);
        rt.Config.License.Token = "not-a-grant"; rt.Config.License.Sig = "unsigned";
        return new OffsiteConfig { Kind = "saint" };
    }

    /// <summary>A paired Agent with backups received (a full and an incremental by default), encrypted for this Center
    /// as Agents send them. The full is just over one 16 MiB part when <paramref name="big"/>.</summary>
    public static async Task<AgentRecord> BackupsAsync(CenterRuntime rt, bool big = false, int days = 0, int count = 2)
    {
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        for (var id = 1; id <= count; id++)   // full, incremental, full, …
        {
            var job = new JobRecord { JobId = id, Time = DateTime.Now.AddDays(-days).AddMinutes(id), Kind = id % 2 == 1 ? BackupKind.Full : BackupKind.Incremental, BaseJobId = id % 2 == 1 ? null : id - 1, Ok = true };
            var plain = Path.Combine(rt.IncomingDir(), $"plain{id}");
            File.WriteAllBytes(plain, RandomNumberGenerator.GetBytes(id == 1 && big ? VaultLayout.PartSize + 4096 : 50_000));
            var dest = Path.Combine(rt.AgentDir(a.Id), Path.GetFileName(VaultLayout.JobBase("", a.Id, job)));
            await EnvelopeCrypto.EncryptFileAsync(plain, dest, rt.Identity.DhPub);
            File.Delete(plain);
            job.StoredPath = dest; job.Bytes = new FileInfo(dest).Length; job.Sha256 = await Util.Sha256FileAsync(dest);
            a.History.Add(job);
        }
        rt.SaveAgent(a);
        return a;
    }

    /// <summary>Runs a private step of a service: the tests start behind the licence check, at the code it guards.</summary>
    public static Task Step(object service, string name, params object[] args) =>
        (Task)service.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, args)!;
}

/// <summary>
/// A second Center in this process with statics of its own (DataPaths, AppLog, L, Audit): the
/// Center and Core assemblies are loaded again in their own load context and rooted in their own
/// LANMELIA_DATA folder. Its services are joined as Program joins them; it is driven through dynamic.
/// </summary>
sealed class Standby : AssemblyLoadContext
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lanmelia-sb-" + Guid.NewGuid().ToString("N")[..10]);

    public Standby() : base("standby") { }

    protected override Assembly? Load(AssemblyName n) => n.Name is "LanmeLia.Center" or "LanmeLia.Core"
        ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, n.Name + ".dll")) : null;

    public Type T(string name) =>
        LoadFromAssemblyName(new AssemblyName(name.StartsWith("LanmeLia.Core") ? "LanmeLia.Core" : "LanmeLia.Center")).GetType(name, true)!;

    /// <summary>Program's own start on this side: Main with these arguments, LANMELIA_DATA pointing here.</summary>
    public void Main(params string[] args)
    {
        var was = Environment.GetEnvironmentVariable("LANMELIA_DATA");
        Environment.SetEnvironmentVariable("LANMELIA_DATA", Root);
        try { T("LanmeLia.Center.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args]); }
        finally { Environment.SetEnvironmentVariable("LANMELIA_DATA", was); }
    }

    /// <summary>The Center's services on this side, registered as Program registers them (not started:
    /// the standby's own loop waits on a licence that is never granted).</summary>
    public IServiceProvider Start()
    {
        var was = Environment.GetEnvironmentVariable("LANMELIA_DATA");
        Environment.SetEnvironmentVariable("LANMELIA_DATA", Root);
        try
        {
            T("LanmeLia.Core.Services.DataPaths").GetMethod("Init")!.Invoke(null, ["center"]);
            var s = new ServiceCollection();
            s.AddSingleton(T("LanmeLia.Center.Services.CenterRuntime"), Activator.CreateInstance(T("LanmeLia.Center.Services.CenterRuntime"))!);
            foreach (var n in new[] { "LicenseService", "Safeguards", "OffsiteService", "PrepareService", "MirrorService" })
                s.AddSingleton(T("LanmeLia.Center.Services." + n));
            return s.BuildServiceProvider();
        }
        finally { Environment.SetEnvironmentVariable("LANMELIA_DATA", was); }
    }

    public dynamic Get(IServiceProvider sp, string name) => sp.GetRequiredService(T("LanmeLia.Center.Services." + name));
}

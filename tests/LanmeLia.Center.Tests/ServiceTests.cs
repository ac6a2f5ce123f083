using System.Diagnostics;
using LanmeLia.Center.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Xunit;

namespace LanmeLia.Center.Tests;

public class CommandLineTests
{
    static void Run(params string[] args) => typeof(CenterRuntime).Assembly.EntryPoint!.Invoke(null, [args]);

    [Fact]
    public void Reset_pin_clears_the_pin_and_exits()
    {
        var root = Harness.NewData();
        JsonStore.Save(Path.Combine(root, "center.config.json"), new CenterConfig { PinHash = "some-hash" });
        Run("--reset-pin");
        Assert.Equal("", JsonStore.Load<CenterConfig>(CenterRuntime.ConfigPath).PinHash);
    }

    [Fact]
    public void Import_kit_takes_over_the_kits_identity_and_needs_force_while_agents_are_on_record()
    {
        using var old = NodeIdentity.LoadOrCreate(Path.Combine(Path.GetTempPath(), "lanmelia-ct-kit-" + Guid.NewGuid().ToString("N")));
        var kit = Path.GetTempFileName();
        File.WriteAllText(kit, RecoveryKit.Export(old, "lost-center", "", "kit password 123"));
        Environment.SetEnvironmentVariable("LANMELIA_KIT_PASSWORD", "kit password 123");
        try
        {
            Harness.NewData();
            var rt = new CenterRuntime();
            Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
            Run("--import-kit", kit);
            Assert.NotEqual(old.NodeId, NodeIdentity.LoadOrCreate(DataPaths.File("center.identity.json")).NodeId);
            Run("--import-kit", kit, "--force");
            Assert.Equal(old.NodeId, NodeIdentity.LoadOrCreate(DataPaths.File("center.identity.json")).NodeId);
            Assert.Contains("kit-imported", File.ReadAllText(DataPaths.File("audit.jsonl")));
        }
        finally { Environment.SetEnvironmentVariable("LANMELIA_KIT_PASSWORD", null); }
    }
}

public class MaintenanceTests
{
    [Fact]
    public void Retention_keeps_the_newest_full_and_verification_restores_only_databases_backed_up()
    {
        Harness.NewData();
        var rt = new CenterRuntime();
        rt.Config.KeepFullDays = 7;
        rt.Config.KeepIncDays = 3;
        rt.Config.Verify = new VerifyConfig { Enabled = true, At = "00:00" };
        var restore = new RestoreService(rt, new Safeguards(rt));
        var maint = new MaintenanceService(rt, restore, new LicenseService(rt), new Safeguards(rt));
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        JobRecord Job(int id, BackupKind kind, int daysOld)
        {
            var path = Path.Combine(rt.AgentDir(a.Id), $"job{id}.sbe");
            File.WriteAllText(path, "x");
            return new JobRecord { JobId = id, Kind = kind, Ok = true, Time = DateTime.Now.AddDays(-daysOld), StoredPath = path };
        }
        a.History = [Job(1, BackupKind.Full, 10), Job(2, BackupKind.Incremental, 9), Job(3, BackupKind.Full, 8), Job(4, BackupKind.Incremental, 1)];
        a.Prep("").ThroughJobId = 4;
        rt.SaveAgent(a);

        maint.Retention();
        Assert.Equal([3, 4], a.History.Where(h => h.StoredPath != null).Select(h => h.JobId));
        Assert.False(File.Exists(Path.Combine(rt.AgentDir(a.Id), "job1.sbe")));

        // "crm" is skipped in the plan: only "shop" gets its daily verification restore.
        maint.ScheduleVerification();
        Assert.Equal(1, restore.Queued);
    }
}

/// <summary>moto_server (S3), started once on a free loopback port with the flask_cors stand-in
/// from stubs/ on PYTHONPATH; the code never makes buckets, so this makes one plain, one locked.</summary>
public sealed class Moto : IAsyncLifetime
{
    Process? _moto;
    public string Endpoint = "";
    static readonly HttpClient Http = new();

    public async Task InitializeAsync()
    {
        var port = Harness.FreePort();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "flask_cors.py"))) dir = dir.Parent!;
        var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PYTHONPATH"] = Path.Combine(dir.FullName, "stubs");
        _moto = Process.Start(start)!;
        _moto.BeginOutputReadLine();
        _moto.BeginErrorReadLine();
        Endpoint = $"http://127.0.0.1:{port}";
        for (var i = 0; ; i++)
        {
            try { using var _ = await Http.GetAsync(Endpoint + "/"); break; }
            catch (HttpRequestException) when (i < 100 && !_moto.HasExited) { await Task.Delay(200); }
        }
        using var a = await Http.PutAsync(Endpoint + "/plain", null);
        var locked = new HttpRequestMessage(HttpMethod.Put, Endpoint + "/locked");
        locked.Headers.Add("x-amz-bucket-object-lock-enabled", "true");
        using var b = await Http.SendAsync(locked);
    }

    public Task DisposeAsync()
    {
        if (_moto is { HasExited: false }) _moto.Kill();
        _moto?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>The off-site store half: what the store's lock does, and pruning.</summary>
public sealed class OffsiteTests(Moto moto) : IClassFixture<Moto>
{
    OffsiteConfig S3(string bucket) => new()
    {
        Kind = "s3", Endpoint = moto.Endpoint, Bucket = bucket, Region = "us-east-1", AccessKey = "test", SecretProtected = Secret.Protect("test"), KeepDays = 30,
    };

    [Fact]
    public async Task Check_finds_what_the_store_lets_happen_and_never_throws()
    {
        Harness.NewData();
        var rt = new CenterRuntime();
        var offsite = new OffsiteService(rt, new LicenseService(rt));
        var plain = S3("plain");
        var (ok, _) = await offsite.CheckAsync(plain);
        Assert.True(ok);
        Assert.Equal("deletable", plain.LockState);
        Assert.NotNull(plain.CheckedAt);

        var locked = S3("locked");
        Assert.True((await offsite.CheckAsync(locked)).ok);
        Assert.Equal("object-lock", locked.LockState);

        var gone = S3("plain");
        gone.Endpoint = "http://127.0.0.1:" + Harness.FreePort();
        var (bad, msg) = await offsite.CheckAsync(gone);
        Assert.False(bad);
        Assert.NotEmpty(msg);
        Assert.Equal("", gone.LockState);

        // LanmeLia R2 answers only a licensed Center.
        Assert.False((await offsite.CheckAsync(new OffsiteConfig { Kind = "saint" })).ok);
    }

    [Fact]
    public async Task Prune_deletes_old_unlocked_copies_but_keeps_each_chains_newest_full_and_what_follows()
    {
        Harness.NewData();
        var rt = new CenterRuntime();
        var offsite = new OffsiteService(rt, new LicenseService(rt));
        rt.Config.Offsite = S3("plain");
        var store = offsite.Open(rt.Config.Offsite);
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        var old = DateTime.Now.AddDays(-60);
        JobRecord Job(int id, BackupKind kind, DateTime time, DateTime? lockUntil = null) =>
            new() { JobId = id, Kind = kind, Time = time, Ok = true, OffsiteAt = time, OffsiteParts = 1, OffsiteLockUntil = lockUntil };
        a.History = [Job(1, BackupKind.Full, old), Job(2, BackupKind.Incremental, old.AddHours(1)), Job(3, BackupKind.Full, old.AddDays(1), DateTime.Now.AddDays(5)),
                     Job(4, BackupKind.Full, old.AddDays(2)), Job(5, BackupKind.Incremental, old.AddDays(3))];
        var root = VaultLayout.Root("", rt.Identity.NodeId);
        foreach (var j in a.History)
        {
            await store.PutAsync(VaultLayout.Part(VaultLayout.JobBase(root, a.Id, j), 0), [1, 2, 3], default);
            await store.PutAsync(VaultLayout.Index(VaultLayout.JobBase(root, a.Id, j)), [4], default);
        }
        rt.SaveAgent(a);

        await offsite.PruneAsync(store, rt.Config.Offsite, default);
        var pruned = rt.GetAgent(a.Id)!.History.Where(h => h.OffsitePruned).Select(h => h.JobId);
        Assert.Equal([1, 2], pruned);
        Assert.False(await store.ExistsAsync(VaultLayout.Part(VaultLayout.JobBase(root, a.Id, a.History[0]), 0), default));
        Assert.True(await store.ExistsAsync(VaultLayout.Part(VaultLayout.JobBase(root, a.Id, a.History[2]), 0), default));
        Assert.False(rt.Config.Offsite.PruneRefused);
    }

    [Fact]
    public async Task Copies_off_site_then_fetches_back_and_rebuilds_a_lost_agent_from_the_store()
    {
        Harness.NewData();
        var rt = new CenterRuntime();
        var offsite = new OffsiteService(rt, new LicenseService(rt));
        rt.Config.Offsite = S3("plain");
        rt.Config.Offsite.Enabled = true;
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        var src = Path.GetTempFileName();
        await File.WriteAllTextAsync(src, "a stored backup");
        var stored = Path.Combine(rt.AgentDir(a.Id), "20260101_0100_full_00001.sbe");
        await EnvelopeCrypto.EncryptFileAsync(src, stored, rt.Identity.DhPub);
        var sha = await Util.Sha256FileAsync(stored, default);
        a.History.Add(new JobRecord { JobId = 1, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now, StoredPath = stored, Sha256 = sha, Bytes = new FileInfo(stored).Length });
        rt.SaveAgent(a);

        await offsite.RunOnceAsync(default);
        Assert.Equal("deletable", rt.Config.Offsite.LockState);
        Assert.True(rt.GetAgent(a.Id)!.History[0].OffsiteOk);

        File.Delete(stored);
        Assert.Equal((true, "OK"), await offsite.FetchAsync(a.Id, 1));
        Assert.Equal(sha, await Util.Sha256FileAsync(rt.GetAgent(a.Id)!.History[0].StoredPath!, default));

        rt.RemoveAgent(a.Id);
        var (agents, backups, error) = await offsite.RebuildAsync();
        Assert.Equal((1, 1, ""), (agents, backups, error));
        Assert.Equal(1, Assert.Single(rt.GetAgent(a.Id)!.History).JobId);
    }
}

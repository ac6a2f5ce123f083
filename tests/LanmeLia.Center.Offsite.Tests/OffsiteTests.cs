using System.Text;
using Bunit;
using LanmeLia.Center.Components.Pages;
using LanmeLia.Center.Services;
using LanmeLia.Center.Tests;
using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Center.Offsite.Tests;

/// <summary>The off-site copy, on the Center's services as Program registers them. The licence
/// stand-in refuses, so the copy loop's own pass stays idle: each test starts at the pass itself.</summary>
public class OffsiteTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>A Center in a data folder of its own, with this key when given (as --import-kit leaves it).</summary>
    private static (CenterRuntime rt, OffsiteService off) Center(string? identity = null)
    {
        // The identity file is written into the new data folder before `CenterRuntime` is
        // constructed on the next line, which is how the rebuild test hands the old Center's key
        // to a new one.
        Harness.NewData();
        if (identity != null) File.WriteAllText(DataPaths.File("center.identity.json"), identity);
        var s = new ServiceCollection().AddSingleton(new CenterRuntime()).AddSingleton<LicenseService>()
            .AddSingleton<OffsiteService>().BuildServiceProvider();
        // An expired licence confirms that the service's own loop stays idle, so only the steps
        // the tests invoke run.
        Assert.True(s.GetRequiredService<LicenseService>().Expired);
        return (s.GetRequiredService<CenterRuntime>(), s.GetRequiredService<OffsiteService>());
    }

    /// <summary>The store as the Protection page saves it: checked, then on.</summary>
    private static async Task<OffsiteConfig> OnAsync(OffsiteService off, CenterRuntime rt, OffsiteConfig c, int keepDays = 30)
    {
        // A one-day lock keeps `OffsiteLockUntil` only just in the future; `KeepDays` decides what
        // cleanup may remove.
        c.LockDays = 1; c.KeepDays = keepDays; c.Enabled = true;
        // The config is put on `rt.Config` only after `CheckAsync` reports ok, as the page does.
        Assert.True((await off.CheckAsync(c)).ok);
        rt.Config.Offsite = c;
        return c;
    }

    [Fact]
    public async Task Protection_page_tests_a_plain_bucket_then_turns_on_a_locked_one()
    {
        using var ctx = Harness.Pages(out var rt);
        var plain = await World.S3Async(locked: false);
        var locked = await World.S3Async();
        var page = ctx.Render<Protection>();
        // The first round tests a bucket made without object lock. The test succeeds, but the copy
        // stays off.
        await page.InvokeAsync(() => page.Find("#oe").Change(plain.Endpoint));
        await page.InvokeAsync(() => page.Find("#ob").Change(plain.Bucket));
        await page.InvokeAsync(() => page.Find("#oa").Change("test-key"));
        await page.InvokeAsync(() => page.Find("#os").Change("test-secret"));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Test the store")).Click());
        var tested = await Harness.Confirm(ctx);
        Assert.Equal("Connected, but not locked", tested.Title);
        Assert.False(rt.Config.Offsite.Enabled);

        // Only the bucket changes. The endpoint and keys entered above stay in the form.
        await page.InvokeAsync(() => page.Find("#ob").Change(locked.Bucket));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Turn on")).Click());
        var saved = await Harness.Confirm(ctx);
        Assert.True(saved.Ok, saved.Detail);
        var o = rt.Config.Offsite;
        Assert.True(o.Enabled && o.Immutable);
        // The secret is kept only in protected form and unprotects back to what was typed.
        Assert.Equal(("object-lock", locked.Bucket, "test-secret"), (o.LockState, o.Bucket, Secret.Unprotect(o.SecretProtected)));
        page.WaitForAssertion(() => Assert.Contains("cannot be deleted (Object Lock)", page.Markup));
        Assert.Contains(Audit.Tail().entries, e => e.Action == "offsite-on");
    }

    [Fact]
    public async Task Protection_page_holds_turning_the_copy_off_until_cancelled_and_shows_an_altered_audit_trail()
    {
        using var ctx = Harness.Pages(out var rt);
        var a = await World.BackupsAsync(rt);
        // A risk level of 3 on one of the Agent's databases, together with an enabled moto store,
        // is what makes the page show the outside-Vietnam warning.
        a.RiskLevels["shop"] = 3;
        rt.SaveAgent(a);
        rt.Config.Offsite = await World.S3Async();   // not in Vietnam
        rt.Config.Offsite.Enabled = true;
        var page = ctx.Render<Protection>();
        Assert.Contains("level 3 or higher is being copied to a store outside Vietnam", page.Markup);

        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Turn off")).Click());
        // Turning off is not immediate: it becomes a pending change, so `Enabled` stays true until
        // the delay passes or the change is cancelled.
        Assert.Equal("Will turn off in 72 hours", (await Harness.Confirm(ctx)).Title);
        Assert.True(rt.Config.Offsite.Enabled);
        page.WaitForAssertion(() => Assert.Contains("Turn the off-site immutable copy off", page.Markup));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Cancel this change")).Click());
        // Cancelling removes the pending change entirely.
        Assert.Empty(rt.Config.Protect.Pending);
        Assert.Contains("unaltered", page.Markup);

        var log = DataPaths.File("audit.jsonl");
        // Rewriting one action in the audit file by hand is enough for a freshly rendered page to
        // report the trail as altered.
        File.WriteAllText(log, File.ReadAllText(log).Replace("change-requested", "change-cancelled"));
        Assert.Contains("ALTERED", ctx.Render<Protection>().Markup);
    }

    [Fact]
    public async Task Copy_pass_writes_locked_parts_a_signed_index_and_the_agent_snapshot()
    {
        var (rt, off) = Center();
        // With `big`, the full backup is `PartSize` + 4096 bytes, so it is stored as two parts,
        // .0000 and .0001, while the 50,000-byte incremental fits in one.
        var a = await World.BackupsAsync(rt, big: true);
        var c = await OnAsync(off, rt, await World.S3Async());
        await World.Step(off, "RunOnceAsync", Ct);

        var full = a.History[0];
        // Every job is marked copied, with a lock date still ahead from `LockDays` = 1.
        Assert.All(a.History, h => Assert.True(h.OffsiteOk && h.OffsiteLockUntil > DateTime.Now));
        Assert.Equal(2, full.OffsiteParts);
        var s3 = (S3Store)off.Open(c);
        var dir = VaultLayout.AgentDir(VaultLayout.Root("db", rt.Identity.NodeId), a.Id);
        // Keys are cut to the part after the Agent's folder prefix so they can be matched by file
        // name.
        var keys = (await s3.ListAsync(dir, Ct).ToListAsync()).Select(o => o.Key[dir.Length..]).ToList();
        var name = Path.GetFileName(full.StoredPath!);
        Assert.Contains(name + ".0000", keys);
        Assert.Contains(name + ".0001", keys);
        // The total of 3 is one .idx per job (two jobs) plus the single .cfg snapshot.
        Assert.Equal(3, keys.Count(k => k.EndsWith(".idx")) + keys.Count(k => k.EndsWith(".cfg")));

        // The index opens with this Center's key alone; the snapshot opens to the Agent.
        var blob = SignedBlob.Open(rt.Identity.SignPub, (await s3.GetAsync(dir + name + ".idx", Ct))!)!;
        var idx = JsonStore.Deserialize<VaultIndex>(Encoding.UTF8.GetString(blob))!;
        // The index carries the Agent, hash and part count, but `StoredPath` is null: the Center's
        // local path is not part of it.
        Assert.Equal((a.Id, full.Sha256, 2, (string?)null), (idx.AgentId, idx.Sha256, idx.Parts, idx.Job.StoredPath));
        var snap = off.OpenSnapshot((await s3.GetAsync(dir + keys.Single(k => k.EndsWith(".cfg")), Ct))!)!;
        // The snapshot holds the Agent's id and name with an empty history.
        Assert.Equal((a.Id, a.Name, 0), (snap.Id, snap.Name, snap.History.Count));

        // Locked in the store itself: moto, like S3, refuses to remove the version before its date.
        var v = (await s3.ListVersionsAsync(dir + name + ".0000", Ct)).Single();
        using var del = await World.Http.DeleteAsync($"{c.Endpoint}/{c.Bucket}/{dir}{name}.0000?versionId={v.VersionId}");
        Assert.False(del.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Cleanup_that_the_vault_refuses_sets_PruneRefused()
    {
        var (rt, off) = Center();
        // Three backups, 100 days old (full, incremental, full), with `keepDays`: 1 are all past
        // the keep period.
        var a = await World.BackupsAsync(rt, days: 100, count: 3);
        var c = await OnAsync(off, rt, await World.VaultAsync(rt), keepDays: 1);
        // The vault config reports its lock as held by the server, not as object-lock.
        Assert.Equal("server", c.LockState);
        await World.Step(off, "RunOnceAsync", Ct);
        Assert.All(a.History, h => Assert.True(h.OffsiteOk));

        // The Center's record says the lock ended; the vault still holds it and refuses.
        a.History[0].OffsiteLockUntil = DateTime.Now.AddMinutes(-1);
        // `PruneAsync` is given the store and config directly, as the copy pass would give them.
        await World.Step(off, "PruneAsync", off.Open(c), c, Ct);
        // The refusal is recorded on the config, and the job stays marked as copied because
        // nothing was removed.
        Assert.True(c.PruneRefused);
        Assert.True(a.History[0].OffsiteOk);
    }

    [Fact]
    public async Task Agent_history_fetches_back_one_backup_then_the_latest_chain_from_S3()
    {
        using var ctx = Harness.Pages(out var rt);
        var off = ctx.Services.GetRequiredService<OffsiteService>();
        var a = await World.BackupsAsync(rt);
        await OnAsync(off, rt, await World.S3Async());
        await World.Step(off, "RunOnceAsync", Ct);
        var paths = a.History.Select(h => h.StoredPath!).ToList();
        // Deleting the local files leaves the store as the only copy.
        paths.ForEach(File.Delete);

        var page = ctx.Render<AgentDetail>(p => p.Add(x => x.Id, a.Id));
        await page.InvokeAsync(() => page.FindAll("button[role=tab]").First(b => b.TextContent.Contains("History")).Click());
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent == "Fetch back").Click());   // the newest row: #2
        Assert.Equal("Backup #2 is back on the Center", (await Harness.Confirm(ctx)).Title);
        Assert.Equal(a.History[1].Sha256, await Util.Sha256FileAsync(paths[1]));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Fetch the latest backups")).Click());
        // Only one backup comes back, because #2 of the latest chain (full #1 plus incremental #2)
        // is already on the Center.
        Assert.Equal("1 backup(s) fetched", (await Harness.Confirm(ctx)).Title);
        Assert.Equal(a.History[0].Sha256, await Util.Sha256FileAsync(paths[0]));
        // The fetched job's message records that it came back from the store.
        Assert.Contains("fetched back", a.History[0].Message);
    }

    [Fact]
    public async Task Rebuild_a_lost_Center_from_the_vault_then_fetch_its_latest_chain()
    {
        var (rt, off) = Center();
        var a = await World.BackupsAsync(rt);
        var c = await OnAsync(off, rt, await World.VaultAsync(rt));
        await World.Step(off, "RunOnceAsync", Ct);
        Assert.All(a.History, h => Assert.True(h.OffsiteOk));
        // The identity file is what `--import-kit` would leave on a new machine; passing it to
        // `Center()` gives the new runtime the same key.
        var identity = File.ReadAllText(DataPaths.File("center.identity.json"));

        // A new machine: its own data folder, the old Center's key, the store entered again.
        var (rt2, off2) = Center(identity);
        // The store is checked and turned on again on the new Center before rebuilding.
        await OnAsync(off2, rt2, await World.VaultAsync(rt2));
        // The expected counts match this setup: one Agent and its two backups, with an empty
        // message.
        Assert.Equal((1, 2, ""), await off2.RebuildAsync());
        var b = rt2.GetAgent(a.Id)!;
        Assert.Equal((a.Name, a.Status.DbVersion), (b.Name, b.Status.DbVersion));
        // Rebuilt jobs are known to be in the store but have no local file yet.
        Assert.All(b.History, h => Assert.True(h.OffsiteOk && h.StoredPath == null));
        // Fetching the latest chain downloads both jobs, after which each file's hash matches the
        // original Agent's record.
        Assert.Equal((2, ""), await off2.FetchLatestAsync(a.Id));
        Assert.Equal(a.History.Select(h => h.Sha256), b.History.Select(h => Util.Sha256FileAsync(h.StoredPath!).Result));
    }
}

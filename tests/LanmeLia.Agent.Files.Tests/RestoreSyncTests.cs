using Bunit;
using LanmeLia.Agent.Components.Pages;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Files.Tests;

/// <summary>Browse and restore, cleanup, and "Sync to this PC" of encrypted sets.</summary>
[Collection("files")]
public class RestoreSyncTests(FilesHost host)
{
    private FileService Files => host.Files;
    private static readonly StoreConfig Vault = new() { Kind = StoreKind.Cloud };

    /// <summary>A vault set run three times: a.txt then changed, docs/b.txt then deleted (Old).</summary>
    private async Task<(FileSetConfig Set, string Src, DateTime FirstRun)> HistoryAsync()
    {
        // Unpaired, since a paired Agent refuses local cleanup, which the cleanup test needs.
        host.Rt.Config.Center = null;
        await host.PaidAccountAsync();
        var src = host.Source();
        var set = await host.AddAndRunAsync("History", src, Vault, "vault-password");
        // The time is taken after the first run and before the 50 ms pause, so the later runs'
        // versions fall after it.
        var first = DateTime.UtcNow;
        await Task.Delay(50);
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha 2");
        await host.RunAgainAsync(set.Id);
        File.Delete(Path.Combine(src, "docs", "b.txt"));
        await host.RunAgainAsync(set.Id);
        return (set, src, first);
    }

    [Fact]
    public async Task Browse_as_of_a_time_then_restore_a_file_a_version_and_a_ticked_folder()
    {
        var (set, _, firstRun) = await HistoryAsync();
        var cat = await Files.LoadCatalogAsync(set.Id);
        Assert.Equal(2, cat.Files["a.txt"].V.Count);

        // The view as of the first run shows version 1 of both files; now shows only a.txt v2
        // unless old files are included.
        var then = FileJobs.View(cat, firstRun, includeOld: false);
        Assert.Equal([("a.txt", 1), ("docs/b.txt", 1)], then.Select(i => (i.Path, i.Version.N)));
        var now = FileJobs.View(cat, null, includeOld: false);
        Assert.Equal([("a.txt", 2)], now.Select(i => (i.Path, i.Version.N)));
        var old = FileJobs.View(cat, null, includeOld: true).Single(i => i.Path == "docs/b.txt");
        Assert.True(old.IsOld);

        var target = host.Dir("restore");
        var a = cat.Files["a.txt"];
        // The latest a.txt restores under its own name, v1 under a versioned name, and the old
        // b.txt as it was.
        var (restored, skipped) = await Files.RestoreAsync(set.Id,
            [("a.txt", a.Latest!, true), ("a.txt", a.V[0], false), (old.Path, old.Version, old.IsLatest)], target);
        Assert.Equal((3, 0), (restored, skipped));
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, FileRepo.VersionedName("a.txt", 1))));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(target, "docs", "b.txt")));
        // The restore runs as the job "restore" and has ended by now.
        Assert.False(Files.IsRunning("restore"));
    }

    [Fact]
    public async Task Cleanup_previews_then_removes_old_versions_and_old_files()
    {
        var (set, _, _) = await HistoryAsync();
        // KeepVersions 1 drops a.txt v1; OldOlderThanDays 0 drops the deleted docs/b.txt at once.
        var req = new PruneRequest { SetId = set.Id, KeepVersions = 1, OldOlderThanDays = 0, DryRun = true };
        var preview = await Files.PruneAsync(req, "agent");
        Assert.Equal((1, 1), (preview.VersionsRemoved, preview.OldFilesRemoved));
        Assert.StartsWith("Preview", preview.Message);
        // The preview changed nothing; both files are still in the catalog.
        Assert.Equal(2, (await Files.LoadCatalogAsync(set.Id)).Files.Count);

        req.DryRun = false;
        var done = await Files.PruneAsync(req, "agent");
        Assert.True(done.ChunksDeleted > 0);
        Assert.Same(done, Files.Job(set.Id).LastPrune);
        var cat = await Files.LoadCatalogAsync(set.Id);
        Assert.Equal(["a.txt"], cat.Files.Keys);
        Assert.Single(cat.Files["a.txt"].V);
    }

    [Fact]
    public async Task A_second_Agent_follows_a_set_gets_its_files_sees_a_change_keeps_a_local_edit_then_stops()
    {
        // This PC's Agent copies a folder to the vault.
        await host.PaidAccountAsync();
        var src = host.Source();
        var set = await host.AddAndRunAsync("Shared", src, Vault, "vault-password");
        var pc2 = host.Dir("pc2");
        var mirror = Path.Combine(host.Dir("mirror"), "here");
        try
        {
            // Another PC's Agent, from its own data folder, signed in to the same account.
            host.Switch(pc2);
            Assert.DoesNotContain(host.Rt.Config.FileSets, s => s.Id == set.Id);
            await host.PaidAccountAsync();
            var found = (await Files.ListRemoteSetsAsync(Vault)).Single(s => s.SetId == set.Id);
            Assert.Equal("Shared", found.Name);
            var sub = new FileSubscription { SetId = found.SetId, Store = Vault, TargetPath = mirror };
            // A wrong vault password is refused with a message.
            Assert.NotNull(await Files.AddSubscriptionAsync(sub, "wrong password"));
            Assert.Null(await Files.AddSubscriptionAsync(sub, "vault-password"));
            Assert.Equal("Shared", sub.SetName);
            await AgentHost.Until(() => Files.Job(sub.Id).LastRunAt is not null && !Files.IsRunning(sub.Id), 60, "first sync");
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(mirror, "docs", "b.txt")));
            Assert.NotNull(Files.Job(sub.Id).InSyncWith);
            // This local edit must survive the next sync as a conflict copy.
            File.WriteAllText(Path.Combine(mirror, "docs", "b.txt"), "edited here");

            // The first PC changes both files and copies them again.
            host.Switch(host.Data);
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha 2");
            File.WriteAllText(Path.Combine(src, "docs", "b.txt"), "bravo from the source");
            await host.RunAgainAsync(set.Id);
            Assert.True(Files.Job(set.Id).LastOk, Files.Job(set.Id).LastMessage);

            // The second PC brings the change down and keeps its own edit as a conflict copy.
            host.Switch(pc2);
            await host.RunAgainAsync(sub.Id);
            Assert.True(Files.Job(sub.Id).LastOk, Files.Job(sub.Id).LastMessage);
            Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(mirror, "a.txt")));
            Assert.Equal("bravo from the source", File.ReadAllText(Path.Combine(mirror, "docs", "b.txt")));
            var conflict = Assert.Single(Directory.GetFiles(mirror, "*.conflict-*", SearchOption.AllDirectories));
            // The conflict copy keeps the extension after a stamp of eight digits, a dash and six
            // digits.
            Assert.Matches(@"b\.conflict-\d{8}-\d{6}\.txt$", conflict);
            Assert.Equal("edited here", File.ReadAllText(conflict));
            Assert.Contains(host.Rt.BuildStatus().FileSyncs, s => s.SetName == "Shared" && s.InSyncWith is not null);

            // Stop following from the /files/sync page, as a person does.
            using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddSingleton(host.Rt);
            ctx.Services.AddSingleton(Files);
            var page = ctx.Render<FilesSync>();
            page.FindAll("button").First(b => b.TextContent.Contains("Remove…")).Click();
            page.FindAll("button").First(b => b.TextContent.Contains("Stop following")).Click();
            Assert.DoesNotContain(host.Rt.Config.FileSubscriptions, s => s.Id == sub.Id);
            Assert.True(File.Exists(Path.Combine(mirror, "a.txt")));
        }
        finally { host.Switch(host.Data); }
    }
}

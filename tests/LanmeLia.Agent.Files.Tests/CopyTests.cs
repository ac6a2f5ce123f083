using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Files.Tests;

/// <summary>Folder sets to each kind of store, their settings, the account, and the Center's view and commands.</summary>
[Collection("files")]
public class CopyTests(FilesHost host)
{
    private FileService Files => host.Files;

    [Fact]
    public async Task Folder_set_copies_then_is_edited_paused_and_removed_keeping_the_copy()
    {
        // These are set the way a registered user would have them. PageTests clears both so it can
        // go through Register itself.
        host.Rt.Config.UsageEmail = "me@example.com";
        host.Rt.Config.UsageConsentAt = DateTime.UtcNow;
        var src = host.Source();
        var dest = host.Dir("dest");
        // AddAndRunAsync waits for the first run to end and fails the test unless that run ended
        // OK.
        var set = await host.AddAndRunAsync("Docs", src, new StoreConfig { Kind = StoreKind.Folder, Path = dest });
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(dest, "docs", "b.txt")));
        // The two new files are a.txt and docs/b.txt from Source().
        Assert.Equal(2, Files.Job(set.Id).LastNew);

        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha 2");
        File.Delete(Path.Combine(src, "docs", "b.txt"));
        await host.RunAgainAsync(set.Id);
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.True(File.Exists(Path.Combine(dest, "docs", "b.txt")));   // deleted at the source, kept here
        // The counts are (new, changed, deleted): a.txt changed and docs/b.txt deleted, nothing
        // new.
        Assert.Equal((0, 1, 1), (Files.Job(set.Id).LastNew, Files.Job(set.Id).LastChanged, Files.Job(set.Id).LastDeleted));

        set.Name = "Docs renamed"; set.IntervalMinutes = 1; set.Enabled = false;
        Files.UpdateSet(set);
        // This reads the config file on disk rather than the in-memory config, so it checks that
        // UpdateSet saved the change.
        var saved = JsonStore.Load<AgentConfig>(AgentRuntime.ConfigPath).FileSets.Single(s => s.Id == set.Id);
        Assert.Equal(("Docs renamed", false), (saved.Name, saved.Enabled));
        // A disabled set has no next run.
        Assert.Null(Files.NextRun(set));

        // Removing the set drops it from the config but leaves the copy already written at dest.
        Files.RemoveSet(set.Id);
        Assert.DoesNotContain(host.Rt.Config.FileSets, s => s.Id == set.Id);
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(dest, "a.txt")));
    }

    [Fact]
    public async Task Vault_set_needs_an_entitled_account_then_copies_encrypted()
    {
        // The account is shared by the whole collection and an earlier test may have left it paid,
        // so it is made unpaid first.
        await host.EntitleAsync(false);
        // LoginAsync gives null on success and a message on failure.
        if (!host.Rt.Config.CloudSignedIn) Assert.Null(await Files.LoginAsync(FilesHost.Email, FilesHost.Password));
        await Files.RefreshAccountAsync();
        var vault = new StoreConfig { Kind = StoreKind.Cloud };
        // AddSetsAsync answers with the refusal text, or null when the sets were added.
        var refused = await Files.AddSetsAsync([new FileSetConfig { Name = "Unpaid", SourcePath = host.Source(), Store = vault }], "vault-password");
        Assert.Contains("no paid plan", refused);
        Assert.NotNull(Files.BlockedReason());

        await host.PaidAccountAsync();
        Assert.Null(Files.BlockedReason());
        var set = await host.AddAndRunAsync("Vault docs", host.Source(), vault, "vault-password");
        var cat = await Files.LoadCatalogAsync(set.Id);
        // Catalog keys use '/' between folders.
        Assert.Equal(["a.txt", "docs/b.txt"], cat.Files.Keys.Order());
        Assert.Contains(set.Id, (await Files.ListRemoteSetsAsync(vault)).Select(s => s.SetId));
    }

    [Fact]
    public async Task S3_set_copies_encrypted_into_the_bucket()
    {
        await host.PaidAccountAsync();
        // The first call starts moto_server; every call makes a new bucket, so the listing below
        // holds only this set.
        var s3 = await host.BucketAsync();
        // Null means the store test found nothing to report.
        Assert.Null(await Files.TestStoreAsync(s3));
        var set = await host.AddAndRunAsync("S3 docs", host.Source(), s3, "vault-password");
        Assert.Equal(2, (await Files.LoadCatalogAsync(set.Id)).Files.Count);
        Assert.Equal(["S3 docs"], (await Files.ListRemoteSetsAsync(s3)).Select(s => s.Name));
    }

    [Theory]
    [InlineData(StoreKind.GoogleDrive)]
    [InlineData(StoreKind.OneDrive)]
    public async Task Drive_set_signs_in_by_device_code_and_copies_the_files(StoreKind kind)
    {
        host.Rt.Config.UsageEmail = "me@example.com";
        host.Rt.Config.UsageConsentAt = DateTime.UtcNow;
        var login = await host.SignInAsync(kind);
        Assert.Equal(FilesHost.Email, login.Account);
        var store = new StoreConfig { Kind = kind, SecretProtected = login.SecretProtected, Account = login.Account, Path = "docs " + Guid.NewGuid().ToString("N")[..6] };
        Assert.Null(await Files.TestStoreAsync(store));
        await host.AddAndRunAsync("Drive docs", host.Source(), store);

        // The store is read back through its own target, so the check does not rest on the set's
        // own record of what it wrote.
        var session = new OAuthSession(kind, Secret.Unprotect(store.SecretProtected));
        IPlainTarget target = kind == StoreKind.GoogleDrive ? new GoogleDriveTarget(session, store.Path) : new OneDriveTarget(session, store.Path);
        Assert.Equal(["a.txt", "docs/b.txt"], (await target.ListAsync(default).ToListAsync()).Select(r => r.Rel).Order());
    }

    [Fact]
    public async Task Account_signs_in_reports_entitlement_and_signs_out()
    {
        // Start signed out, whatever earlier tests left.
        if (host.Rt.Config.CloudSignedIn) await Files.LogoutAsync();
        // A wrong password gives a message and leaves the account signed out.
        Assert.NotNull(await Files.LoginAsync(FilesHost.Email, "wrong"));
        Assert.False(host.Rt.Config.CloudSignedIn);

        await host.EntitleAsync(true);
        Assert.Null(await Files.LoginAsync(FilesHost.Email, FilesHost.Password));
        Assert.Equal(FilesHost.Email, host.Rt.Config.CloudEmail);
        Assert.True((await Files.RefreshAccountAsync(discover: true))!.Entitled);
        Assert.True(host.Rt.BuildStatus().FilesEntitled);

        await Files.LogoutAsync();
        Assert.False(host.Rt.Config.CloudSignedIn);
        Assert.Null(Files.Account);
        Assert.NotNull(Files.BlockedReason());
    }

    [Fact]
    public async Task Center_sees_the_sets_and_its_run_command_and_signed_cleanup_reach_the_agent()
    {
        await host.PaidAccountAsync();
        var src = host.Source();
        var set = await host.AddAndRunAsync("Center docs", src, new StoreConfig { Kind = StoreKind.Cloud }, "vault-password");
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha 2");
        // The pairing is set by hand as already confirmed. The finally clears it, because a paired
        // Agent refuses local cleanup and every later test shares this Agent.
        host.Rt.Config.Center = new CenterLink { Mode = ConnectionMode.CenterCallsAgent, Peer = host.Center.ToPeer("Test Center"), Confirmed = true, PairedAt = DateTime.Now };
        try
        {
            var center = new SignedClient(host.Center);
            var me = host.Rt.Identity.ToPeer("agent");
            var url = $"http://127.0.0.1:{host.InboundPort}";
            // The time is kept so the wait below sees this run, not the first one.
            var before = Files.Job(set.Id).LastRunAt;
            var resp = await center.PostJsonAsync<CenterSyncResponse>(me, url, "/api/v1/center/sync",
                new CenterSyncRequest { Commands = [FileCommands.Run(set.Id)] }, default);
            var seen = resp.Status.FileSets.Single(s => s.Id == set.Id);
            // The two live files are a.txt and docs/b.txt.
            Assert.Equal(("Center docs", 2L, true), (seen.Name, seen.LiveFiles, seen.StoredBytes > 0));
            await AgentHost.Until(() => Files.Job(set.Id).LastRunAt != before && !Files.IsRunning(set.Id), 60, "run from the Center");
            // The one changed file is a.txt.
            Assert.Equal(1, Files.Job(set.Id).LastChanged);

            // Paired: the page may not clean up; a cleanup signed by another key is refused, the Center's runs.
            Assert.False(Files.CanPruneLocally);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Files.PruneAsync(new PruneRequest { SetId = set.Id, KeepVersions = 1 }, "agent"));
            var stranger = NodeIdentity.LoadOrCreate(Path.Combine(host.Dir("stranger"), "id.json"));
            // The stranger's cleanup goes straight onto the queue; only the Center's one, sent
            // below, may run.
            host.Rt.EnqueueCommand(FileCommands.Prune(new PruneRequest { SetId = set.Id, KeepVersions = 1 }, stranger));
            await center.PostJsonAsync<CenterSyncResponse>(me, url, "/api/v1/center/sync",
                new CenterSyncRequest { Commands = [FileCommands.Prune(new PruneRequest { SetId = set.Id, KeepVersions = 1 }, host.Center)] }, default);
            await AgentHost.Until(() => Files.Job(set.Id).LastPrune is not null, 60, "cleanup from the Center");
            // The extra wait gives a late handling of the stranger's command time to replace
            // LastPrune before By is checked.
            await Task.Delay(500);
            // a.txt had two versions; keeping 1 removes one.
            Assert.Equal(("center", 1), (Files.Job(set.Id).LastPrune!.By, Files.Job(set.Id).LastPrune!.VersionsRemoved));
        }
        finally { host.Rt.Config.Center = null; }
    }

    [Fact]
    public async Task Center_cleanup_of_a_plain_set_is_refused_and_the_refusal_goes_back_as_its_last_cleanup()
    {
        host.Rt.Config.UsageEmail = "me@example.com";
        host.Rt.Config.UsageConsentAt = DateTime.UtcNow;
        var set = await host.AddAndRunAsync("Plain", host.Source(), new StoreConfig { Kind = StoreKind.Folder, Path = host.Dir("dest") });
        host.Rt.Config.Center = new CenterLink { Mode = ConnectionMode.CenterCallsAgent, Peer = host.Center.ToPeer("Test Center"), Confirmed = true, PairedAt = DateTime.Now };
        try
        {
            // Even a dry run is refused for a plain set, and the refusal is kept as LastPrune with
            // By "center".
            host.Rt.EnqueueCommand(FileCommands.Prune(new PruneRequest { SetId = set.Id, KeepVersions = 1, OldOlderThanDays = 0, DryRun = true }, host.Center));
            await AgentHost.Until(() => Files.Job(set.Id).LastPrune is not null, 60, "the answer to the Center's cleanup");
            var last = Files.Job(set.Id).LastPrune!;
            Assert.Equal(("center", true, "A plain copy has no catalog."), (last.By, last.DryRun, last.Message));
            // The status sent to the Center carries the same object as the job.
            Assert.Same(last, host.Rt.BuildStatus().FileSets.Single(s => s.Id == set.Id).LastPrune);
        }
        finally { host.Rt.Config.Center = null; }
    }
}

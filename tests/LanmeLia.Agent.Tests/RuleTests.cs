/*
 * Every test here drives the single runtime `host.Rt` of the shared "agent" fixture, so each test
 * either sets up the state it needs or clears what it changes for the tests after it. Plans are
 * built with `host.Sign` and checked through `AcceptPlan`, `VerifyPlan` and `CurrentPlan`.
 * Commands go through `EnqueueCommand` into two queues. The backup scope comes from a catalog
 * refreshed against the test MariaDB server. Usage is read back from the state file it saves.
 */
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Tests;

/// <summary>The rules the backup jobs rest on: which plans are taken, which commands queue,
/// what the scope holds, and the usage register.</summary>
[Collection("agent")]
public class RuleTests(AgentHost host)
{
    [Fact]
    public void Plans_OnlyFromThePairedCenterForThisAgentAndNewer()
    {
        var rt = host.Rt;
        host.Link(ConnectionMode.CenterCallsAgent);
        // Version 5 is taken, but a correctly signed version 4 is then refused because it is older
        // than the plan already held.
        Assert.True(rt.AcceptPlan(host.Sign(new Plan { Version = 5 })));
        Assert.False(rt.AcceptPlan(host.Sign(new Plan { Version = 4 })));

        // The JSON is changed after signing (6 becomes 60), so the stored signature no longer
        // covers it and the plan fails verification.
        var forged = host.Sign(new Plan { Version = 6 });
        var changed = JsonStore.Deserialize<Plan>(forged.PlanJson)!;
        changed.Version = 60;
        forged.PlanJson = JsonStore.Serialize(changed);
        Assert.Null(rt.VerifyPlan(forged, out var why));
        Assert.Equal("invalid plan signature", why);
        // This plan is signed again with the Center's real key after its AgentId is changed, so
        // its signature is valid and its version 7 is newer. It is still refused because it names
        // another Agent.
        var other = host.Sign(new Plan { Version = 7 });
        var plan = JsonStore.Deserialize<Plan>(other.PlanJson)!;
        plan.AgentId = "0000000000000000";
        other.PlanJson = JsonStore.Serialize(plan);
        other.Signature = Convert.ToBase64String(host.Center.Sign(System.Text.Encoding.UTF8.GetBytes(other.PlanJson)));
        Assert.False(rt.AcceptPlan(other));
        // Neither refused plan replaced the one accepted first.
        Assert.Equal(5, rt.CurrentPlan()!.Version);

        // An unconfirmed pairing holds no plan, and says why.
        rt.Config.Center!.Confirmed = false;
        Assert.Null(rt.CurrentPlan());
        Assert.Contains("waiting for the confirmation code", rt.PlanProblem());
    }

    [Fact]
    public void Commands_QueueOnlyBackupVerbsAndFileCommandsApart()
    {
        var rt = host.Rt;
        // Unpaired, so the scheduler leaves the queue alone meanwhile.
        rt.Config.Center = null;
        rt.Commands.Clear();
        // Of these, only "full" and "inc:sales" reach `Commands`. "drop:all" and "fullx" are not
        // taken, and neither is "full:" with a 200-character argument. "files-run:s1" goes to
        // `FileCommandQueue` instead.
        foreach (var c in new[] { "full", "inc:sales", "drop:all", "fullx", "full:" + new string('x', 200), "files-run:s1" })
            rt.EnqueueCommand(c);
        Assert.Equal(["full", "inc:sales"], rt.Commands.ToArray());
        Assert.Contains("files-run:s1", rt.FileCommandQueue);
        // The queue is emptied again for the tests that follow on the shared host.
        rt.Commands.Clear();
    }

    [Fact]
    public async Task Scope_IsThePlanWithinTheSharingPlusMysql()
    {
        var rt = host.Rt;
        rt.Config.Db = host.Db.Info;
        rt.Config.Db.PasswordProtected = Secret.Protect(MariaDbServer.Password);
        // A null result means the catalog refresh succeeded with this connection and password.
        Assert.Null(await rt.RefreshCatalogAsync());
        rt.Config.ShareAll = false;
        rt.Config.SharedDatabases = ["shop"];
        // The plan names three databases, but only "shop" is shared: "hidden" is dropped as
        // unshared, and "SHOP2" is dropped as well. "mysql" is added although the plan does not
        // list it.
        var plan = new Plan { Scope = [new() { Name = "shop", Mode = DbMode.All }, new() { Name = "hidden", Mode = DbMode.All }, new() { Name = "SHOP2", Mode = DbMode.Skip }] };
        Assert.Equal(["shop", "mysql"], rt.EffectiveScope(plan).Select(s => s.Name));
        rt.Config.SharedDatabases = [];
        // With nothing shared, "mysql" is left out too, so it comes only alongside a shared
        // database.
        Assert.Empty(rt.EffectiveScope(plan));
    }

    [Fact]
    public void Usage_KeepsCountersErrorsAndTheRegister()
    {
        var usage = host.Factory.Services.GetRequiredService<UsageService>();
        Assert.Same(usage, host.Rt.Usage);
        var cfg = host.Rt.Config;
        // With the cloud token emptied, `FreeCopyAllowed` follows the registered email alone:
        // empty keeps it false, and an email turns it true.
        cfg.CloudTokenProtected = "";
        usage.Register("");
        Assert.False(cfg.FreeCopyAllowed);
        usage.Register(" owner@example.com ");
        Assert.True(cfg.FreeCopyAllowed);
        // The surrounding spaces are trimmed before the email is stored.
        Assert.Equal("owner@example.com", cfg.UsageEmail);

        usage.RecordRun(3, 300);
        // The loop records `KeepErrors` + 5 errors; only the last `KeepErrors` are saved, so the
        // newest one is "disk " + (`KeepErrors` + 4).
        for (var i = 0; i < UsageService.KeepErrors + 5; i++) usage.RecordError("copy", new IOException("disk " + i));
        var saved = JsonStore.Load<UsageState>(UsageService.StatePath);
        // Days are keyed by the UTC date in yyyy-MM-dd form.
        var today = saved.Days[DateTime.UtcNow.ToString("yyyy-MM-dd")];
        // The checks use >= because other tests on the shared host may already have recorded runs
        // today.
        Assert.True(today.Runs >= 1 && today.Bytes >= 300);
        Assert.Equal(UsageService.KeepErrors, saved.Errors.Count);
        Assert.Equal("disk " + (UsageService.KeepErrors + 4), saved.Errors[^1].Message);
        // Registration is cleared again so later tests start unregistered.
        usage.Register("");
    }
}

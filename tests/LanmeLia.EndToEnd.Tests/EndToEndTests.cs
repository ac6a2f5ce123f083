using System.Reflection;
using LanmeLia.Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using CenterPairing = LanmeLia.Center.Services.PairingService;
using AgentPairing = LanmeLia.Agent.Services.PairingService;

namespace LanmeLia.EndToEnd.Tests;

/// <summary>
/// A backup travels from the Agent to the Center and is restored there, once per connection mode:
/// pairing, confirmation on both sides, plan and "Run now" commands, a full and an incremental
/// made by the Agent's scheduler, the transfer, prepare (by PrepareService in mode 2, by the
/// restore itself from the chain in mode 1), and a restore into a new database whose
/// tables and rows match the source. The licence stays refused throughout: pairing, upload and
/// pulling are refused by it, and the test takes each of those up after the refusal.
/// </summary>
public class EndToEndTests
{
    /// <summary>What PairingService does with a pairing once its checks have passed.</summary>
    static AgentRecord NewRecord(CenterPairing p, PeerInfo peer, ConnectionMode mode, string? url, string code)
        => (AgentRecord)typeof(CenterPairing).GetMethod("NewRecord", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(p, [peer, mode, url, code])!;

    [Fact]
    public async Task Mode1_AgentPairsPushesAndTheCenterRestores()
    {
        using var s = new Pair(inbound: false, autoPrepare: false);
        var pairing = s.Center.Get<CenterPairing>();
        var code = s.Crt.NewPairCode();   // Add Agent → Create pairing code
        var agentPairing = s.Agent.Get<AgentPairing>();

        // The Center refuses a new Agent while its licence is refused; the code stays valid.
        var (ok, msg) = await agentPairing.PairWithCenterAsync(s.Api, code);
        Assert.False(ok);
        Assert.Contains("slots", msg);
        // Past that check: the record HandleIncoming keeps for a known Agent, then the Pair page again.
        NewRecord(pairing, s.Art.Identity.ToPeer(s.Art.Config.Name), ConnectionMode.AgentCallsCenter, null, "");
        (ok, msg) = await agentPairing.PairWithCenterAsync(s.Api, code);
        Assert.True(ok, msg);
        var a = s.Crt.GetAgent(s.Art.Identity.NodeId)!;
        Assert.Equal(a.ConfirmCode, msg);
        Assert.Equal(a.ConfirmCode, s.Art.Config.Center!.ConfirmCode);
        Assert.False(a.Confirmed || s.Art.Config.Center.Confirmed);
        pairing.Confirm(a.Id);
        agentPairing.Confirm();

        // The Agent checks in once a minute; the test has it check in at once.
        var link = s.Agent.Services.GetServices<IHostedService>().OfType<CenterLinkService>().Single();
        await Journey(s, a, verification: false, () => link.RunOnceAsync(default), async job =>
        {
            // The Agent's push is refused with 402 while the licence is refused.
            await link.RunOnceAsync(default);
            Assert.Contains("expired", s.Art.LinkError);
            var item = s.Art.Spool.List().Single(i => i.JobId == job);
            var bytes = await File.ReadAllBytesAsync(s.Art.Spool.DataPath(job));
            var ingest = s.Center.Get<IngestService>();
            var part = ingest.PartPath(a, job);
            // Past the refusal the route appends the slices; this push is cut off halfway.
            Assert.Null(ingest.RefuseReason(a, item.EncBytes, 0));
            await File.WriteAllBytesAsync(part, bytes[..(bytes.Length / 2)]);
            var cli = new SignedClient(s.Art.Identity);
            var center = s.Art.Config.Center!.Peer;
            var r = await cli.PostJsonAsync<SimpleResult>(center, s.Api, $"/api/v1/agent/complete/{job}", item, default);
            Assert.False(r.Ok);
            Assert.Equal(bytes.Length / 2, r.Offset);
            // Resumed where the Center stopped, then completed as CenterLinkService completes it.
            await using (var fs = new FileStream(part, FileMode.Append)) await fs.WriteAsync(bytes.AsMemory((int)r.Offset));
            r = await cli.PostJsonAsync<SimpleResult>(center, s.Api, $"/api/v1/agent/complete/{job}", item, default);
            Assert.True(r.Ok, r.Message);
            s.Art.Spool.Remove(job);
        });
    }

    [Fact]
    public async Task Mode2_CenterPairsPullsAndRestores()
    {
        using var s = new Pair(inbound: true, autoPrepare: true);
        var pairing = s.Center.Get<CenterPairing>();
        var pull = s.Center.Get<PullService>();
        var code = s.Art.NewPairCode();   // Pair page → Create code, inbound on

        var (ok, msg, _) = await pairing.PairWithAgentAsync(s.Inbound, code);
        Assert.False(ok);
        Assert.Contains("slots", msg);
        // Past the licence check, the rest of PairWithAgentAsync.
        var me = s.Crt.Identity.ToPeer(s.Crt.Config.Name);
        var nonce = Pairing.NewNonce();
        var key = Pairing.DeriveKey(code, nonce);
        var resp = await new SignedClient(s.Crt.Identity).PostPlainAsync<PairResponse>(s.Inbound, "/api/v1/pair",
            new PairRequest { Role = "center", Peer = me, Nonce = nonce, Proof = Pairing.RequestProof(key, "center", me, nonce) }, default);
        Assert.True(resp!.Ok, resp.Message);
        Assert.True(Pairing.ProofEquals(Pairing.ResponseProof(key, resp.Peer, resp.Nonce, me, nonce), resp.Proof));
        var a = NewRecord(pairing, resp.Peer, ConnectionMode.CenterCallsAgent, s.Inbound, Pairing.ConfirmCode(key, me, resp.Peer));
        Assert.Equal(a.ConfirmCode, s.Art.Config.Center!.ConfirmCode);
        Assert.False(s.Art.Config.Center.Confirmed);
        pairing.Confirm(a.Id);
        s.Agent.Get<AgentPairing>().Confirm();

        await Journey(s, a, verification: true, () => Task.CompletedTask, async job =>
        {
            await pull.SyncNowAsync(a.Id);
            Assert.Contains(a.Status.Spool, i => i.JobId == job);
            // An earlier pass was cut off after the first KiB; the next one resumes from there.
            var ingest = s.Center.Get<IngestService>();
            await File.WriteAllBytesAsync(ingest.PartPath(a, job), (await File.ReadAllBytesAsync(s.Art.Spool.DataPath(job)))[..1024]);
            // The loop pulls nothing while the licence is refused; past that check, one pass.
            await pull.PullSpoolAsync(a, default);
            Assert.Empty(s.Art.Spool.List());   // the ack dropped the Agent's copy
        });
    }

    /// <summary>From confirmed pairing to a restored database: the Center's plan, "Run now" full
    /// and incremental, each handed to <paramref name="deliver"/>, prepare, and a restore as the
    /// Restore page asks for it or as the daily verification does. <paramref name="checkIn"/> is
    /// the Agent's heartbeat in mode 1.</summary>
    static async Task Journey(Pair s, AgentRecord a, bool verification, Func<Task> checkIn, Func<int, Task> deliver)
    {
        var pull = s.Center.Get<PullService>();
        // AgentDetail's sync: mode 2 delivers at once, mode 1 returns and the heartbeat carries it.
        async Task Sync() { await pull.SyncNowAsync(a.Id); await checkIn(); }

        // Status and catalog arrive; the operator ticks "shop" and the signed plan goes down.
        await Sync();
        await Pair.Until(() => a.Plan.Scope.Any(d => d.Name == "shop"), 30, () => "no catalog", Sync);
        a.Plan.Scope.Single(d => d.Name == "shop").Mode = DbMode.All;
        a.Plan.Schedule.Enabled = false;
        s.Crt.SignPlan(a);
        s.Crt.SaveAgent(a);
        await Sync();
        await Pair.Until(() => s.Art.CurrentPlan()?.Version == a.Plan.Version, 30, () => "no plan: " + s.Art.PlanProblem(), Sync);

        s.Db.Sql("CREATE TABLE shop.notes (id INT PRIMARY KEY, body TEXT) ENGINE=InnoDB; INSERT INTO shop.orders VALUES (3,'salt'); INSERT INTO shop.notes VALUES (1,'a'),(2,'b');");
        int full = await RunNow(s, a, "full", BackupKind.Full, Sync, deliver);
        s.Db.Sql("INSERT INTO shop.orders VALUES (4,'fish'),(5,'milk'); INSERT INTO shop.notes VALUES (3,'c');");
        int inc = await RunNow(s, a, "inc", BackupKind.Incremental, Sync, deliver);
        Assert.Equal(full, a.History.Single(h => h.JobId == inc).BaseJobId);

        if (s.Crt.Config.AutoPrepare)
            await Pair.Until(() => a.PrepOrNull("") is { ThroughJobId: var t, Status: "OK" } && t == inc, 120, () => "not prepared: " + a.PrepOrNull("")?.Status);

        // The incremental's point in time into a new database.
        var target = verification ? $"shop_{DateTime.Today:yyyyMMdd}" : "shop_back";
        s.Center.Get<RestoreService>().Enqueue(new RestoreRequest { AgentId = a.Id, JobId = inc, Database = "shop", TargetName = target, Verification = verification });
        await Pair.Until(() => a.RestoreHistory.Count > 0, 120, () => "no restore");
        Assert.True(a.RestoreHistory[0].Ok, a.RestoreHistory[0].Message);
        Assert.Equal(s.Tables("shop"), s.Tables(target));
        Assert.Equal(5, s.Count(target, "orders"));
        Assert.Equal(3, s.Count(target, "notes"));
    }

    /// <summary>AgentDetail's "Run now": the command is queued, delivered, run by the scheduler,
    /// and the backup is delivered and recorded on the Center.</summary>
    static async Task<int> RunNow(Pair s, AgentRecord a, string cmd, BackupKind kind, Func<Task> sync, Func<int, Task> deliver)
    {
        a.PendingCommands.Add(cmd);
        s.Crt.SaveAgent(a);
        await sync();
        await Pair.Until(() => s.Art.Spool.List().Any(i => i.Kind == kind), 120,
            () => $"no {cmd}: {s.Art.Stage} {string.Join(" ", s.Art.State.Chains.Values.Select(c => c.LastError))}");
        var job = s.Art.Spool.List().Single(i => i.Kind == kind).JobId;
        await deliver(job);
        Assert.Contains(a.History, h => h.JobId == job && h.Ok && h.Kind == kind);
        return job;
    }
}

/*
 * Tests the Center's pull mode against AgentEnd, a small web app on a loopback port that stands in
 * for an Agent, checks each request with ApiGuard against the Center's peer info, and records what
 * it receives. CenterApp runs the real Center program; PullService.SyncNowAsync sends the signed
 * plan and pending commands and takes back the agent's status, and PullSpoolAsync then downloads
 * the spooled backup in ranges, resuming from a part file, before acknowledging it. The second
 * test checks that a failed sync throws and keeps commands, and that an AgentCallsCenter agent is
 * left as it was.
 */
using System.Net;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LanmeLia.Center.Tests;

/// <summary>The Agent's side of mode 2 (/api/v1/center/sync, spool, ack), on loopback, keeping
/// what the Center sent it.</summary>
sealed class AgentEnd : IAsyncDisposable
{
    /// <summary>
    /// Commands from every sync call, in arrival order.
    /// </summary>
    public readonly List<string> Commands = new();
    /// <summary>
    /// Offset of each spool range request, used to check resumption and range size.
    /// </summary>
    public readonly List<long> Offsets = new();
    public readonly List<int> Acked = new();
    /// <summary>
    /// Last plan received.
    /// </summary>
    public SignedPlan? Plan;
    public AgentStatus Status = new();
    /// <summary>
    /// Encrypted backup bytes served by the spool endpoint.
    /// </summary>
    public byte[] Spool = [];
    readonly WebApplication _app;
    public string Url { get; }

    public AgentEnd(NodeIdentity me, PeerInfo center)
    {
        var port = Harness.FreePort();
        Url = "http://127.0.0.1:" + port;
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        b.Logging.ClearProviders();
        _app = b.Build();
        // Only the Center's node id resolves to a peer; ApiGuard gets null for any other id.
        PeerInfo? PeerOf(string id) => id == center.NodeId ? center : null;
        _app.MapPost("/api/v1/center/sync", async (HttpContext ctx) =>
        {
            // ApiGuard reads the request as this agent's identity; when it fails, its ready-made
            // response is returned unchanged.
            var (req, fail) = await ApiGuard.ReadAsync(ctx, me, PeerOf);
            if (req is null) return fail!;
            var body = JsonStore.Deserialize<CenterSyncRequest>(System.Text.Encoding.UTF8.GetString(req.Body))!;
            // A sync that carries no plan keeps the one already held.
            Plan = body.Plan ?? Plan;
            Commands.AddRange(body.Commands);
            // The reply carries the Status the test set, which is how the Center learns the
            // agent's name and spool.
            return req.Json(new CenterSyncResponse { Status = Status });
        });
        _app.MapGet("/api/v1/center/spool/{jobId:int}", async (HttpContext ctx, int jobId, long offset, int count) =>
        {
            var (req, fail) = await ApiGuard.ReadAsync(ctx, me, PeerOf, 1024, false);
            if (req is null) return fail!;
            Offsets.Add(offset);
            // Skip and Take return fewer bytes than count when the range runs past the end.
            return Results.Bytes(Spool.Skip((int)offset).Take(count).ToArray());
        });
        _app.MapPost("/api/v1/center/spool/{jobId:int}/ack", async (HttpContext ctx, int jobId) =>
        {
            var (req, fail) = await ApiGuard.ReadAsync(ctx, me, PeerOf);
            if (req is null) return fail!;
            Acked.Add(jobId);
            return req.Json(new SimpleResult { Ok = true });
        });
        // Started synchronously so the port is listening before the constructor returns.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class PullTests
{
    [Fact]
    public async Task SyncNow_delivers_plan_and_commands_then_the_spool_is_pulled_in_resumable_ranges_and_acked()
    {
        using var app = new CenterApp(c => c.AutoPrepare = false);
        var rt = app.Get<CenterRuntime>();
        var ingest = app.Get<IngestService>();
        var pull = app.Get<PullService>();
        var (a, id) = Harness.Agent(rt, ConnectionMode.CenterCallsAgent);
        // Built with the agent's own identity and the Center's peer info, so each side can check
        // the other's requests.
        await using var agent = new AgentEnd(id, rt.Identity.ToPeer("c"));
        a.AgentUrl = agent.Url;
        a.PendingCommands.Add("inc");
        rt.SaveAgent(a);

        // A 9 MiB backup sealed for this Center: two ranges, the first half already on disk.
        var src = Path.GetTempFileName();
        // 9 << 20 is 9 MiB of random data.
        await File.WriteAllBytesAsync(src, System.Security.Cryptography.RandomNumberGenerator.GetBytes(9 << 20));
        var enc = src + ".e";
        // Sealed to the Center's DH public key.
        await EnvelopeCrypto.EncryptFileAsync(src, enc, rt.Identity.DhPub);
        agent.Spool = await File.ReadAllBytesAsync(enc);
        // Job 4 is advertised with the encrypted length and hash; the end of the test compares the
        // stored file against EncSha256.
        var item = new SpoolItem { JobId = 4, Kind = BackupKind.Full, Time = DateTime.Now, EncBytes = agent.Spool.Length, EncSha256 = Util.Sha256Hex(agent.Spool) };
        agent.Status = new AgentStatus { Name = "pulled-db", Spool = [item] };
        // 1000 bytes already in the part file make the pull start at offset 1000.
        await File.WriteAllBytesAsync(ingest.PartPath(a, 4), agent.Spool.Take(1000).ToArray());

        await pull.SyncNowAsync(a.Id);
        Assert.Equal(["inc"], agent.Commands);
        Assert.Equal(a.Plan.Version, JsonStore.Deserialize<Plan>(agent.Plan!.PlanJson)!.Version);
        // Delivered commands leave the queue, and the name comes from the agent's reported status.
        Assert.Empty(rt.GetAgent(a.Id)!.PendingCommands);
        Assert.Equal("pulled-db", rt.GetAgent(a.Id)!.Name);

        await pull.PullSpoolAsync(rt.GetAgent(a.Id)!, default);
        // Ranges of 8 MiB: the first asks from 1000, the second from 8389608; the encrypted file
        // is over 9 MiB, so two requests are needed.
        Assert.Equal([1000L, 1000L + (8 << 20)], agent.Offsets);
        Assert.Equal([4], agent.Acked);
        var job = Assert.Single(rt.GetAgent(a.Id)!.History);
        Assert.Equal(item.EncSha256, await Util.Sha256FileAsync(job.StoredPath!, default), ignoreCase: true);
    }

    [Fact]
    public async Task SyncNow_throws_for_an_unreachable_agent_keeping_its_commands_and_leaves_mode1_agents_alone()
    {
        using var app = new CenterApp();
        var rt = app.Get<CenterRuntime>();
        var pull = app.Get<PullService>();
        // A port just found free with nothing listening, so the sync cannot connect.
        var (a, _) = Harness.Agent(rt, ConnectionMode.CenterCallsAgent, "http://127.0.0.1:" + Harness.FreePort());
        a.PendingCommands.Add("full");
        rt.SaveAgent(a);
        await Assert.ThrowsAnyAsync<Exception>(() => pull.SyncNowAsync(a.Id));
        // The failed sync keeps the command queued and records a link error.
        Assert.Equal(["full"], rt.GetAgent(a.Id)!.PendingCommands);
        Assert.NotEmpty(rt.GetAgent(a.Id)!.LastLinkError);

        var (m1, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        m1.PendingCommands.Add("full");
        // For a mode-1 agent SyncNowAsync returns without error, and the command stays in the
        // record.
        await pull.SyncNowAsync(m1.Id);
        Assert.Equal(["full"], m1.PendingCommands);
    }
}

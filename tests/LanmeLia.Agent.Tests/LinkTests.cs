/*
 * Exercises both transfer paths on the shared AgentHost. For mode 1, a FakeCenter using
 * host.Center's keys is linked by URL, and a single CenterLinkService.RunOnceAsync pass has to
 * sync the status, accept the signed plan, log the queued command and push the spool, resuming
 * from the bytes the Center already holds. For mode 2, a SignedClient holding the Center's keys
 * calls the inbound port to sync, read the spool in ranges and acknowledge it. The last test
 * checks which link states and paths the inbound port refuses.
 */
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanmeLia.Agent.Tests;

/// <summary>Both ways a backup leaves the Agent: pushed by CenterLinkService (mode 1) and pulled
/// by the Center through the inbound API (mode 2).</summary>
[Collection("agent")]
public class LinkTests(AgentHost host)
{
    /// <summary>
    /// The link service is registered as a hosted service, so it is picked out of the
    /// IHostedService instances rather than resolved by its own type.
    /// </summary>
    private CenterLinkService Link => host.Factory.Services.GetServices<IHostedService>().OfType<CenterLinkService>().Single();

    /// <summary>A spooled backup of a given size: 9 MiB needs two slices.</summary>
    private SpoolItem Spool(int size)
    {
        // Empties the spool so each test sees only its own item, and the job id takes the next
        // JobCounter value so it follows every id handed out before.
        var spool = host.Rt.Spool;
        foreach (var old in spool.List()) spool.Remove(old.JobId);
        var id = ++host.Rt.State.JobCounter;
        // The file is filled with random bytes, and their SHA-256 and length go into the item that
        // the complete step compares against what arrived.
        var data = new byte[size];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(spool.DataPath(id), data);
        var item = new SpoolItem { JobId = id, Kind = BackupKind.Full, EncBytes = size, EncSha256 = Util.Sha256Hex(data), Time = DateTime.Now };
        spool.Add(item);
        return item;
    }

    /// <summary>
    /// A disabled schedule keeps the plan from starting any backup while the link is being tested.
    /// </summary>
    private static Plan Plan(long version) => new() { Version = version, Schedule = new Schedule { Enabled = false } };

    [Fact]
    public async Task Mode1_SyncsTakesThePlanAndPushesTheSpoolResuming()
    {
        await using var center = new FakeCenter(host.Center) { Agent = host.Rt.Identity.ToPeer("agent") };
        host.Link(ConnectionMode.AgentCallsCenter, center.Url);
        // 9 << 20 is 9 MiB, more than one 8 MiB slice.
        var item = Spool(9 << 20);
        var bytes = File.ReadAllBytes(host.Rt.Spool.DataPath(item.JobId));
        // The Center already holds the first MiB from an interrupted push.
        center.Parts[item.JobId] = new MemoryStream();
        // Storing 1 << 20 bytes sets the held length to 1 MiB, so any upload that does not start
        // at offset 1048576 gets a 409 naming that offset.
        center.Parts[item.JobId].Write(bytes, 0, 1 << 20);
        center.Reply = new AgentSyncResponse { Plan = host.Sign(Plan(7)), Commands = ["files-run:set1"] };

        // A single pass with no cancellation covers the sync, the plan and the upload, and the
        // asserts below check each of them.
        await Link.RunOnceAsync(default);

        Assert.Equal("", host.Rt.LinkError);
        Assert.Equal(host.Rt.Config.Name, center.LastStatus!.Name);
        Assert.Equal(7, host.Rt.CurrentPlan()!.Version);
        // FileService takes the queue every few seconds, so the log is where the command is seen to arrive.
        Assert.Contains(AppLog.Snapshot(200), e => e.Source == "link" && e.Message.EndsWith("(set1)"));
        Assert.NotNull(host.Rt.Config.Center!.LastContact);
        // Byte-for-byte equality shows the push added the remaining 8 MiB after the first MiB
        // without repeating it.
        Assert.Equal(bytes, center.Parts[item.JobId].ToArray());
        // After the Center accepts completion, the item is gone from the spool.
        Assert.Empty(host.Rt.Spool.List());
    }

    [Fact]
    public async Task Mode1_StopsOnARefusalAndStaysQuietUnlessConfirmedMode1()
    {
        // With 507 set, every upload is refused with the "No room left on the Center" message.
        await using var center = new FakeCenter(host.Center) { Agent = host.Rt.Identity.ToPeer("agent"), RefuseUploads = 507 };
        host.Link(ConnectionMode.AgentCallsCenter, center.Url);
        var item = Spool(1000);
        await Link.RunOnceAsync(default);
        Assert.Equal("No room left on the Center", host.Rt.LinkError);
        // A refused item stays in the spool for a later attempt.
        Assert.Single(host.Rt.Spool.List(), s => s.JobId == item.JobId);

        // With LastStatus cleared, the test can see whether either of the next two passes reaches
        // the Center at all.
        center.LastStatus = null;
        host.Link(ConnectionMode.AgentCallsCenter, center.Url, confirmed: false);
        await Link.RunOnceAsync(default);
        host.Link(ConnectionMode.CenterCallsAgent, center.Url);
        await Link.RunOnceAsync(default);
        // Neither an unconfirmed mode-1 link nor a mode-2 link leads to a sync call.
        Assert.Null(center.LastStatus);
    }

    [Fact]
    public async Task Mode2_CenterSyncsPullsAndAcks()
    {
        host.Link(ConnectionMode.CenterCallsAgent);
        var item = Spool(3000);
        var agent = host.Rt.Identity.ToPeer("agent");
        // SignedClient signs with the Center's identity, so the inbound API sees its paired
        // Center.
        var client = new SignedClient(host.Center);

        // The sync carries plan version 9 and a command, and the reply's status already reports
        // version 9 and the spooled item.
        var sync = await client.PostJsonAsync<CenterSyncResponse>(agent, host.Inbound, "/api/v1/center/sync",
            new CenterSyncRequest { Plan = host.Sign(Plan(9)), Commands = ["files-run:set2"] }, default);
        Assert.Equal(9, sync.Status.PlanVersion);
        Assert.Single(sync.Status.Spool, s => s.JobId == item.JobId);
        // FileService takes the queue every few seconds, so the log is where the command is seen to arrive.
        Assert.Contains(AppLog.Snapshot(200), e => e.Source == "link" && e.Message.EndsWith("(set2)"));

        // The file is read as two ranges, bytes 0 to 999 and then from 1000; the count of 8388608
        // is more than the 2000 bytes left, so the tail is the rest of the 3000-byte file.
        var head = await client.GetBytesAsync(agent, host.Inbound, $"/api/v1/center/spool/{item.JobId}?offset=0&count=1000", default);
        var tail = await client.GetBytesAsync(agent, host.Inbound, $"/api/v1/center/spool/{item.JobId}?offset=1000&count=8388608", default);
        // Hashing the two ranges joined shows they cover the whole file in order.
        Assert.Equal(item.EncSha256, Util.Sha256Hex([.. head, .. tail]));

        // The ack is what removes the item from the spool.
        var ack = await client.PostJsonAsync<SimpleResult>(agent, host.Inbound, $"/api/v1/center/spool/{item.JobId}/ack", new { }, default);
        Assert.True(ack.Ok);
        Assert.Empty(host.Rt.Spool.List());
    }

    [Fact]
    public async Task InboundApi_RefusesAnUnconfirmedOrMode1CenterAndAnythingButTheApi()
    {
        var agent = host.Rt.Identity.ToPeer("agent");
        var client = new SignedClient(host.Center);
        // Each case must be refused: a mode-2 link not yet confirmed, and a confirmed link in mode
        // 1, where the Agent is the one that calls out.
        foreach (var (mode, confirmed) in new[] { (ConnectionMode.CenterCallsAgent, false), (ConnectionMode.AgentCallsCenter, true) })
        {
            host.Link(mode, confirmed: confirmed);
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
                client.PostJsonAsync<CenterSyncResponse>(agent, host.Inbound, "/api/v1/center/sync", new CenterSyncRequest(), default));
            // The refusal surfaces as an HttpRequestException whose message starts with the status
            // code.
            Assert.StartsWith("401", ex.Message);
        }
        // The inbound port answers the API only: the UI stays on loopback's UI port.
        using var http = new HttpClient();
        // The inbound port answers /login with 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(host.Inbound + "/login")).StatusCode);
    }
}

/*
 * Each test starts its own `CenterApp`, which serves the UI on `app.Ui` and the Agent API on
 * `app.Api`, with the licence refused throughout. Agents are made paired in place with
 * `Harness.Agent`. Their requests go through `SignedClient` with their identity and the Center's
 * peer record, while unsigned browser-like calls use `Plain()`. Failed signed calls surface as
 * `HttpRequestException` whose message begins with the status code, which the tests match.
 */
using System.Net;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Xunit;

namespace LanmeLia.Center.Tests;

public class ApiTests
{
    /// <summary>
    /// Redirects are not followed, so tests can read the `Location` header. Cookies are not kept,
    /// so each request carries the session cookie by hand.
    /// </summary>
    static HttpClient Plain() => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    [Fact]
    public async Task Login_is_served_and_the_refused_licence_keeps_every_page_on_license_but_sign_out()
    {
        using var app = new CenterApp();
        using var http = Plain();
        var root = await http.GetAsync(app.Ui + "/");
        // With no session, the root redirects to the sign-in page, which on first run offers to
        // set a PIN.
        Assert.Equal("/login", root.Headers.Location?.ToString());
        Assert.Contains("Save PIN", await http.GetStringAsync(app.Ui + "/login"));

        // First PIN from loopback, then the session cookie.
        var set = await http.PostAsync(app.Ui + "/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["pin"] = "secret123", ["pin2"] = "secret123" }));
        // Only the name=value part of the first Set-Cookie header is kept as the session cookie.
        var cookie = set.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        var req = new HttpRequestMessage(HttpMethod.Get, app.Ui + "/agents");
        req.Headers.Add("Cookie", cookie);
        var agents = await http.SendAsync(req);
        // Signed in but unlicensed, an ordinary page redirects to /license, while /license itself
        // is served.
        Assert.Equal("/license", agents.Headers.Location?.ToString());
        req = new HttpRequestMessage(HttpMethod.Get, app.Ui + "/license");
        req.Headers.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(req)).StatusCode);

        // Sign out still works while locked: the same cookie then meets the sign-in page.
        foreach (var path in new[] { "/logout", "/settings" })
        {
            req = new HttpRequestMessage(HttpMethod.Get, app.Ui + path);
            req.Headers.Add("Cookie", cookie);
            // /logout ends the session, so the same cookie sent to /settings meets the sign-in
            // page rather than the licence page.
            Assert.Equal("/login", (await http.SendAsync(req)).Headers.Location?.ToString());
        }

        // The Agent port serves the API alone.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(app.Api + "/login")).StatusCode);
    }

    [Fact]
    public async Task Agent_heartbeat_records_status_and_hands_out_plan_and_commands_once()
    {
        using var app = new CenterApp();
        var rt = app.Get<CenterRuntime>();
        var (a, id) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        // A queued command and an old lost-contact alert are set before the first sync.
        a.PendingCommands.Add("full");
        a.LateAlertSentAt = DateTime.Now.AddHours(-3);
        rt.SaveAgent(a);
        var cli = new SignedClient(id);
        var center = rt.Identity.ToPeer("c");

        // The request reports no plan version, so the reply carries the plan along with the queued
        // command.
        var r = await cli.PostJsonAsync<AgentSyncResponse>(center, app.Api, "/api/v1/agent/sync",
            new AgentSyncRequest { Status = new AgentStatus { Name = "db-renamed" } }, default);
        Assert.Equal(a.Plan.Version, JsonStore.Deserialize<Plan>(r.Plan!.PlanJson)!.Version);
        Assert.Equal(["full"], r.Commands);
        // The status sent by the Agent updates its stored name.
        Assert.Equal("db-renamed", rt.GetAgent(a.Id)!.Name);
        Assert.NotNull(rt.GetAgent(a.Id)!.LastSeen);
        // Heard from again: the next silence raises a new lost-contact alert.
        Assert.Null(rt.GetAgent(a.Id)!.LateAlertSentAt);

        // Once the Agent reports the plan's version, neither plan nor commands come again.
        r = await cli.PostJsonAsync<AgentSyncResponse>(center, app.Api, "/api/v1/agent/sync",
            new AgentSyncRequest { Status = new AgentStatus { PlanVersion = a.Plan.Version } }, default);
        // Pending commands were cleared when they were handed out, so the second sync gets none.
        Assert.Null(r.Plan);
        Assert.Empty(r.Commands);
    }

    [Fact]
    public async Task Agent_routes_refuse_unpaired_unconfirmed_and_mode2_agents()
    {
        using var app = new CenterApp();
        var rt = app.Get<CenterRuntime>();
        var center = rt.Identity.ToPeer("c");
        using var http = Plain();
        // An unsigned request is refused before any Agent lookup.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync(app.Api + "/api/v1/agent/sync", new StringContent("{}"))).StatusCode);
        // Two Agents are refused: one using Agent-calls-Center that is not yet confirmed, and one
        // confirmed but paired as Center-calls-Agent, which may not use the sync route.
        foreach (var (mode, confirmed) in new[] { (ConnectionMode.AgentCallsCenter, false), (ConnectionMode.CenterCallsAgent, true) })
        {
            var (_, id) = Harness.Agent(rt, mode, confirmed: confirmed);
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => new SignedClient(id).PostJsonAsync<AgentSyncResponse>(
                center, app.Api, "/api/v1/agent/sync", new AgentSyncRequest(), default));
            Assert.StartsWith("401", e.Message);
        }
    }

    [Fact]
    public async Task Upload_is_refused_with_402_while_the_licence_is_refused()
    {
        using var app = new CenterApp();
        var rt = app.Get<CenterRuntime>();
        var (a, id) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => new SignedClient(id).PutBytesAsync(
            rt.Identity.ToPeer("c"), app.Api, "/api/v1/agent/upload/1?offset=0&total=4", new byte[4], 4, default));
        // 402 marks the refusal as a licence matter, and no part file is started.
        Assert.StartsWith("402", e.Message);
        Assert.False(File.Exists(app.Get<IngestService>().PartPath(a, 1)));
    }

    [Fact]
    public async Task Complete_stores_a_received_backup_addressed_to_this_center_and_refuses_a_foreign_one()
    {
        using var app = new CenterApp(c => c.AutoPrepare = false);
        var rt = app.Get<CenterRuntime>();
        var ingest = app.Get<IngestService>();
        var (a, id) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        var center = rt.Identity.ToPeer("c");
        var cli = new SignedClient(id);

        // The helper encrypts a small file straight into the path where uploads are assembled,
        // sealed for the given DH key. It returns the spool item the Agent would send, with the
        // encrypted size and hash.
        async Task<SpoolItem> Part(int job, string recipientDh)
        {
            var src = Path.GetTempFileName();
            await File.WriteAllTextAsync(src, "backup bytes " + job);
            await EnvelopeCrypto.EncryptFileAsync(src, ingest.PartPath(a, job), recipientDh);
            var part = ingest.PartPath(a, job);
            return new SpoolItem { JobId = job, Kind = BackupKind.Full, Time = DateTime.Now, EncBytes = new FileInfo(part).Length, EncSha256 = await Util.Sha256FileAsync(part, default) };
        }

        var ok = await cli.PostJsonAsync<SimpleResult>(center, app.Api, "/api/v1/agent/complete/7", await Part(7, rt.Identity.DhPub), default);
        Assert.True(ok.Ok, ok.Message);
        var job = Assert.Single(rt.GetAgent(a.Id)!.History);
        Assert.True(File.Exists(job.StoredPath));
        // The stored name carries the kind and the job number padded to five digits, here 7.
        Assert.EndsWith("_full_00007.sbe", job.StoredPath);

        // Sealed for another machine: never stored.
        var bad = await cli.PostJsonAsync<SimpleResult>(center, app.Api, "/api/v1/agent/complete/8", await Part(8, id.DhPub), default);
        // The part was sealed with the Agent's own DH key, so the Center refuses it and the
        // history still holds one job.
        Assert.False(bad.Ok);
        Assert.Single(rt.GetAgent(a.Id)!.History);
        // The job in the body must be the one in the route.
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => cli.PostJsonAsync<SimpleResult>(center, app.Api, "/api/v1/agent/complete/9", new SpoolItem { JobId = 10 }, default));
        Assert.StartsWith("400", wrong.Message);
    }

    [Fact]
    public async Task Pairing_route_checks_the_code_and_refuses_new_agents_without_a_free_slot()
    {
        using var app = new CenterApp(c => c.PublicAddress = "127.0.0.1");
        var rt = app.Get<CenterRuntime>();
        // The known Agent starts paired as Center-calls-Agent.
        var (known, knownId) = Harness.Agent(rt, ConnectionMode.CenterCallsAgent);
        var code = rt.NewPairCode();
        using var http = Plain();

        async Task<PairResponse> Pair(NodeIdentity who, string withCode)
        {
            var me = who.ToPeer("agent-x");
            // The proof is keyed by the pairing code combined with a fresh nonce, so a wrong code
            // yields a proof the Center rejects.
            var nonce = Pairing.NewNonce();
            var key = Pairing.DeriveKey(withCode, nonce);
            var req = new PairRequest { Role = "agent", Peer = me, Nonce = nonce, Proof = Pairing.RequestProof(key, "agent", me, nonce) };
            var res = await http.PostAsync(app.Api + "/api/v1/pair", new StringContent(JsonStore.Serialize(req), System.Text.Encoding.UTF8, "application/json"));
            return JsonStore.Deserialize<PairResponse>(await res.Content.ReadAsStringAsync())!;
        }

        var stranger = NodeIdentity.LoadOrCreate(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // A new identity with the right code is refused for lack of a free slot.
        Assert.Contains("slots", (await Pair(stranger, code)).Message);
        Assert.Equal("Wrong pairing code", (await Pair(knownId, "ABCDEFGH")).Message);
        // A known Agent pairs again with the right code: mode 1 now, waiting for confirmation.
        var ok = await Pair(knownId, code);
        Assert.True(ok.Ok, ok.Message);
        var rec = rt.GetAgent(known.Id)!;
        Assert.Equal(rec.ConfirmCode, ok.ConfirmCode);
        Assert.Equal(ConnectionMode.AgentCallsCenter, rec.Mode);
        Assert.False(rec.Confirmed);
        // After a successful pairing the code is no longer valid.
        Assert.False(rt.CodeValid);
    }

    [Fact]
    public async Task Recovery_kit_link_is_never_served_outside_a_signed_in_ui_session_and_is_single_use()
    {
        using var app = new CenterApp();
        var rt = app.Get<CenterRuntime>();
        var kit = RecoveryKit.Export(rt.Identity, rt.Config.Name, "", "long enough pw");
        // The ticket is stored in the Center's ticket table without going through the page.
        var t = Api.KitTickets.Put(kit);
        using var http = Plain();
        // The API port does not serve the link, and the UI port sends a caller without a session
        // to sign in.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(app.Api + "/recovery-kit/" + t)).StatusCode);
        Assert.Equal("/login", (await http.GetAsync(app.Ui + "/recovery-kit/" + t)).Headers.Location?.ToString());
        // Past the sign-in (and the licence), the ticket opens once.
        Assert.Equal(kit, Api.KitTickets.Take(t));
        // A ticket gives up its kit once; a second take finds nothing.
        Assert.Null(Api.KitTickets.Take(t));
    }
}

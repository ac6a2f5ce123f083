/*
 * Runs a minimal ASP.NET Core app on a free loopback port that plays the Center for a link the
 * Agent opens. The pair endpoint checks the Agent's proof against Code, records the Agent as its
 * single trusted peer and returns its own proof and ConfirmCode. The sync, upload and complete
 * endpoints answer only requests that ApiGuard accepts against that peer. Tests steer it through
 * Reply and RefuseUploads and read LastStatus and Parts afterwards; the server starts in the
 * constructor and stops in DisposeAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LanmeLia.Agent.Tests;

/// <summary>
/// Test stand-in for the Center's side of mode 1 (the Agent calls out): /api/v1/pair as the
/// Center's PairingService answers it, and agent/sync, upload and complete through Core's ApiGuard,
/// keeping what arrives in memory.
/// </summary>
public sealed class FakeCenter : IAsyncDisposable
{
    private readonly WebApplication _app;
    public NodeIdentity Me { get; }
    public string Url { get; }
    /// <summary>
    /// Each instance gets a fresh pairing code, which the Agent must be given to pair with it.
    /// </summary>
    public string Code { get; } = Pairing.NewCode();
    public string ConfirmCode { get; private set; } = "";
    /// <summary>The Agent this Center trusts; set by pairing or by the test.</summary>
    public PeerInfo? Agent { get; set; }
    public AgentSyncResponse Reply { get; set; } = new();
    public AgentStatus? LastStatus { get; set; }
    /// <summary>Non-zero: every upload is refused with this status (402, 507).</summary>
    public int RefuseUploads { get; set; }
    /// <summary>
    /// Received upload bytes keyed by job id; a test may fill an entry in advance to act as an
    /// earlier push that was cut off.
    /// </summary>
    public ConcurrentDictionary<int, MemoryStream> Parts { get; } = new();

    public FakeCenter(NodeIdentity me)
    {
        Me = me;
        var port = AgentHost.FreePort();
        Url = $"http://127.0.0.1:{port}";
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        _app = b.Build();
        // ApiGuard looks up the caller through this function, and any node id other than the
        // current Agent's gets no peer, including every request made before pairing.
        PeerInfo? PeerOf(string id) => Agent?.NodeId == id ? Agent : null;

        _app.MapPost("/api/v1/pair", async (HttpContext ctx) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<PairRequest>(JsonStore.Options);
            // The key comes from the shared code and the Agent's nonce, so a request made with
            // another code carries a proof that does not match.
            var key = Pairing.DeriveKey(Code, req!.Nonce);
            // A role other than "agent" and a bad proof get the same "Wrong pairing code" answer.
            if (req.Role != "agent" || !Pairing.ProofEquals(Pairing.RequestProof(key, req.Role, req.Peer, req.Nonce), req.Proof))
                return Results.Json(new PairResponse { Ok = false, Message = "Wrong pairing code" }, JsonStore.Options);
            var me = Me.ToPeer("Test Center");
            var nonce = Pairing.NewNonce();
            Agent = req.Peer;
            ConfirmCode = Pairing.ConfirmCode(key, me, req.Peer);
            return Results.Json(new PairResponse { Ok = true, Peer = me, Nonce = nonce, ConfirmCode = ConfirmCode,
                Proof = Pairing.ResponseProof(key, me, nonce, req.Peer, req.Nonce) }, JsonStore.Options);
        });
        _app.MapPost("/api/v1/agent/sync", async (HttpContext ctx) =>
        {
            // The sync body may be up to 4 MiB: 4L << 20 = 4,194,304 bytes.
            var (r, err) = await ApiGuard.ReadAsync(ctx, Me, PeerOf, 4L << 20);
            if (r is null) return err!;
            LastStatus = JsonStore.Deserialize<AgentSyncRequest>(Encoding.UTF8.GetString(r.Body))?.Status;
            return r.Json(Reply);
        });
        _app.MapPut("/api/v1/agent/upload/{jobId:int}", async (HttpContext ctx, int jobId, long offset, long total) =>
        {
            // The limit is one 8 MiB slice plus 4 KiB, and unlike the other guarded endpoints this
            // one is read with encrypted set to false.
            var (r, err) = await ApiGuard.ReadAsync(ctx, Me, PeerOf, 8 * 1024 * 1024 + 4096, encrypted: false);
            if (r is null) return err!;
            // A refusal echoes the caller's own offset, so nothing counts as stored.
            if (RefuseUploads != 0) return r.Json(new SimpleResult { Ok = false, Message = "No room left on the Center", Offset = offset }, RefuseUploads);
            var part = Parts.GetOrAdd(jobId, _ => new MemoryStream());
            // Each write must start exactly at the end of what is already held: with 1 MiB stored,
            // an upload at offset 0 gets a 409 with Offset 1048576, which tells the Agent where to
            // resume.
            if (offset != part.Length) return r.Json(new SimpleResult { Ok = false, Message = "Offset mismatch", Offset = part.Length }, 409);
            part.Write(r.Body);
            return r.Json(new SimpleResult { Ok = true, Offset = part.Length });
        });
        _app.MapPost("/api/v1/agent/complete/{jobId:int}", async (HttpContext ctx, int jobId) =>
        {
            var (r, err) = await ApiGuard.ReadAsync(ctx, Me, PeerOf, 64 * 1024);
            if (r is null) return err!;
            var item = JsonStore.Deserialize<SpoolItem>(Encoding.UTF8.GetString(r.Body))!;
            var have = Parts.TryGetValue(jobId, out var p) ? p.ToArray() : [];
            // Completion succeeds only when the gathered bytes match the item's EncBytes and
            // EncSha256; otherwise the reply reports how many bytes are held.
            return r.Json(have.Length == item.EncBytes && Util.Sha256Hex(have) == item.EncSha256
                ? new SimpleResult { Ok = true }
                : new SimpleResult { Ok = false, Message = "Incomplete data", Offset = have.Length });
        });
        // Blocks until the app is listening, so Url can be reached as soon as the constructor
        // returns.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

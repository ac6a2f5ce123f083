/*
 * Maps the Center's HTTP endpoints: open pairing for agents and mirrors, authenticated agent sync,
 * resumable chunked uploads and job completion, mirror index and ranged file reads, and a one-time
 * recovery kit download. Authenticated routes go through ApiGuard.ReadAsync with a peer lookup
 * that decides who may call, and each handler then uses the parsed peer, body and Json reply
 * helper. Uploads are append-only per agent and job: the agent sends offset and total, the handler
 * compares them with the bytes already on disk, and it replies with the offset it now holds so the
 * agent can resume. KitTickets keeps generated kits in a shared concurrent map between Put and a
 * single Take.
 */
using Microsoft.AspNetCore.Http;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Api;

public static class CenterApi
{
    public static void Map(WebApplication app)
    {
        // ---------- Pairing ----------
        app.MapPost("/api/v1/pair", async (HttpContext ctx, PairingService pairing) =>
        {
            // Bodies over 16384 bytes get 413 before any parsing, malformed JSON becomes 400
            // through the catch, and a literal null body also gives 400.
            if (!ApiGuard.LimitBody(ctx, 16384)) return Results.StatusCode(413);
            PairRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<PairRequest>(JsonStore.Options); }
            catch { return Results.BadRequest(); }
            if (req is null) return Results.BadRequest();
            var remote = ctx.Connection.RemoteIpAddress?.ToString();
            return Results.Json(pairing.HandleIncoming(req, remote), JsonStore.Options);
        }).DisableAntiforgery();

        // ---------- Agent API ----------
        app.MapPost("/api/v1/agent/sync", async (HttpContext ctx, CenterRuntime rt, IngestService ingest) =>
        {
            // When parsed is non-null, the node id has just passed PeerOf, so GetAgent is expected
            // to find a confirmed mode-1 agent, hence the "!".
            var (parsed, err) = await ApiGuard.ReadAsync(ctx, rt.Identity, id => PeerOf(rt, id));
            if (parsed is null) return err!;
            var agent = rt.GetAgent(parsed.Peer.NodeId)!;
            // A body that deserializes to null is treated as an empty sync request rather than
            // rejected.
            var sync = JsonStore.Deserialize<AgentSyncRequest>(System.Text.Encoding.UTF8.GetString(parsed.Body)) ?? new();
            ingest.ApplyStatus(agent, sync.Status);
            // Status is applied first, and then the agent's plan and pending commands are read and
            // returned in the same response.
            var (plan, commands) = ingest.Outgoing(agent);
            return parsed.Json(new AgentSyncResponse { Plan = plan, Commands = commands });
        }).DisableAntiforgery();

        app.MapPut("/api/v1/agent/upload/{jobId:int}",
            async (HttpContext ctx, CenterRuntime rt, IngestService ingest, LicenseService license, int jobId, long offset, long total) =>
            {
                // The raw body may be up to 8 MiB plus 4096 bytes and is read with encrypted set
                // to false.
                var (parsed, err) = await ApiGuard.ReadAsync(ctx, rt.Identity,
                    id => PeerOf(rt, id), maxBody: 8 * 1024 * 1024 + 4096, encrypted: false);
                if (parsed is null) return err!;
                var agent = rt.GetAgent(parsed.Peer.NodeId)!;
                // With an expired license the chunk is refused with 402 and the caller's offset is
                // echoed back unchanged.
                if (license.Expired)
                    return parsed.Json(new SimpleResult { Ok = false, Message = L.T("The Center license has expired", "Giấy phép Center đã hết hạn"), Offset = offset }, 402);
                // Path(jobId) đã gồm agentId — tránh agent giả mạo cộng dồn dung lượng của agent khác
                var path = ingest.PartPath(agent, jobId);
                long have = File.Exists(path) ? new FileInfo(path).Length : 0;
                // For example, a 120-byte part file with a declared total of 100 is deleted, and
                // the upload must restart from 0.
                if (have > total) { File.Delete(path); have = 0; }  // file lỗi > tổng khai → bắt đầu lại
                // Refuse the whole file if it would bust quota,
                // instead of letting one big file drip-feed for hours before failing.
                var refuse = ingest.RefuseReason(agent, total, have);
                if (refuse != null)
                {
                    AppLog.WarnLimited("quota:" + agent.Id, $"{agent.Name}: {refuse}", "receive");
                    return parsed.Json(new SimpleResult { Ok = false, Message = refuse, Offset = offset }, 507);
                }
                // Ghi nối-đuôi
                if (offset != have)
                    return parsed.Json(new SimpleResult { Ok = false, Message = L.T("Offset mismatch", "Lệch vị trí"), Offset = have }, 409);
                // For example, with have at 90 and total at 100, a 20-byte chunk at offset 90 is
                // rejected with 400 and nothing is written.
                if (have + parsed.Body.Length > total)
                    return parsed.Json(new SimpleResult { Ok = false, Message = L.T("More data than declared", "Dữ liệu nhiều hơn đã khai"), Offset = offset }, 400);
                // Append mode is correct here only because the offset was checked against the file
                // length above.
                await using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                    await fs.WriteAsync(parsed.Body, ctx.RequestAborted);
                have += parsed.Body.Length;
                // The activity text is cleared once the received bytes reach the total, and
                // otherwise it shows progress.
                rt.SetActivity(agent.Id, have >= total ? null : L.F("Receiving #{0} · {1} / {2}", "Nhận #{0} · {1} / {2}",
                    jobId, Util.FormatBytes(have), Util.FormatBytes(total)));
                // The returned Offset is the new file length, which the agent sends as its next
                // offset.
                return parsed.Json(new SimpleResult { Ok = true, Offset = have });
            }).DisableAntiforgery();

        app.MapPost("/api/v1/agent/complete/{jobId:int}",
            async (HttpContext ctx, CenterRuntime rt, IngestService ingest, int jobId) =>
            {
                var (parsed, err) = await ApiGuard.ReadAsync(ctx, rt.Identity,
                    id => PeerOf(rt, id), maxBody: 64 * 1024);
                if (parsed is null) return err!;
                var agent = rt.GetAgent(parsed.Peer.NodeId)!;
                var item = JsonStore.Deserialize<SpoolItem>(System.Text.Encoding.UTF8.GetString(parsed.Body));
                // The job id in the body must match the route's job id.
                if (item is null || item.JobId != jobId)
                    return parsed.Json(new SimpleResult { Ok = false, Message = "bad request" }, 400);
                var result = await ingest.CompleteAsync(agent, item, ctx.RequestAborted);
                return parsed.Json(result);
            }).DisableAntiforgery();

        // ---------- Mirror / Phase D ----------
        app.MapPost("/api/v1/mirror/pair", async (HttpContext ctx, MirrorService mirror) =>
        {
            if (!ApiGuard.LimitBody(ctx, 16384)) return Results.StatusCode(413);
            LanmeLia.Core.Models.PairRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<LanmeLia.Core.Models.PairRequest>(LanmeLia.Core.Services.JsonStore.Options); }
            catch { return Results.BadRequest(); }
            if (req is null) return Results.BadRequest();
            var remote = ctx.Connection.RemoteIpAddress?.ToString();
            return Results.Json(mirror.HandlePair(req, remote), LanmeLia.Core.Services.JsonStore.Options);
        }).DisableAntiforgery();

        app.MapPost("/api/v1/mirror/index", async (HttpContext ctx, CenterRuntime rt, MirrorService mirror) =>
        {
            // Mirror routes authenticate with MirrorService's own peer lookup instead of the agent
            // list.
            var (parsed, err) = await ApiGuard.ReadAsync(ctx, rt.Identity, mirror.PeerOf, maxBody: 64 * 1024);
            if (parsed is null) return err!;
            return parsed.Json(mirror.BuildIndex(parsed.Peer.NodeId));
        }).DisableAntiforgery();

        app.MapGet("/api/v1/mirror/file/{agentId}/{jobId:int}", async (HttpContext ctx, CenterRuntime rt, MirrorService mirror, string agentId, int jobId, long offset, int count) =>
        {
            var (parsed, err) = await ApiGuard.ReadAsync(ctx, rt.Identity, mirror.PeerOf, maxBody: 1024, encrypted: false);
            if (parsed is null) return err!;
            var path = mirror.FileOf(agentId, jobId);
            // An unknown file or a negative offset both give 404.
            if (path is null || offset < 0) return Results.NotFound();
            // For example, a count of 0 becomes 1, and a count of 20 MiB becomes 8 MiB.
            count = Math.Clamp(count, 1, 8 * 1024 * 1024);
            var buf = new byte[count];
            int got = 0;
            await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An offset equal to the file length reads nothing and returns an empty body,
                // while one past the end gives 404.
                if (offset > fs.Length) return Results.NotFound();
                fs.Position = offset;
                // The loop keeps reading until the buffer is full or the file ends, so near the
                // end got can be less than count.
                while (got < buf.Length)
                {
                    int n = await fs.ReadAsync(buf.AsMemory(got, buf.Length - got), ctx.RequestAborted);
                    if (n <= 0) break;
                    got += n;
                }
            }
            ctx.Response.ContentType = "application/octet-stream";
            // ContentLength is set to the bytes actually read, not the requested count.
            ctx.Response.ContentLength = got;
            // pace the exposing side of the link too (both ends have links)
            for (int off2 = 0; off2 < got;)
            {
                // Each slice waits on the upload limiter before it is written, so the total send
                // rate follows NetLimits.Up.
                var n = Math.Min(NetLimits.Up.SliceSize, got - off2);
                await NetLimits.Up.WaitAsync(n, ctx.RequestAborted);
                await ctx.Response.Body.WriteAsync(buf.AsMemory(off2, n), ctx.RequestAborted);
                off2 += n;
            }
            // The body has already been written directly, so an empty result is returned.
            return Results.Empty;
        });

        // Recovery Kit download (one-time ticket from KitTickets).
        // The backup password is part of the file — the ticket is single-use and
        // lives 5 minutes; additionally the listener must be the UI port, so the
        // password-bearing URL never exists on the public listener.
        app.MapGet("/recovery-kit/{ticket}", (HttpContext ctx, CenterRuntime rt, string ticket) =>
        {
            // Requests arriving on any listener other than the UI port get 404.
            if (ctx.Connection.LocalPort != rt.Config.UiPort) return Results.NotFound();
            // Take removes the ticket, so a second fetch of the same URL gets 404.
            var kit = KitTickets.Take(ticket);
            if (kit is null) return Results.NotFound();
            return Results.File(System.Text.Encoding.UTF8.GetBytes(kit), "application/octet-stream",
                $"lanmelia-recovery-{rt.Identity.NodeId}.sbkit");
        });
    }

    private static PeerInfo? PeerOf(CenterRuntime rt, string nodeId)
    {
        var a = rt.GetAgent(nodeId);
        // Only confirmed agents that call the Center (mode 1) authenticate. For anyone else the request is
        // rejected before a handler runs.
        return a is { Mode: ConnectionMode.AgentCallsCenter, Confirmed: true } ? a.Peer : null;
    }
}

/// <summary>Ticket of the generated Recovery Kit (carries the backup password) —
/// single-use, 5-minute lifetime, consumed on fetch.</summary>
public static class KitTickets
{
    /// <summary>
    /// Maps a ticket id to the kit text and its creation time, shared across all requests.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Kit, DateTime At)> Map = new();

    public static string Put(string kit)
    {
        // Expired entries are swept only when a new ticket is added, and Take checks age on its
        // own.
        foreach (var k in Map.Where(x => (DateTime.Now - x.Value.At).TotalMinutes > 5).Select(x => x.Key).ToList())
            Map.TryRemove(k, out _);
        // Sixteen random bytes give a 32-character lowercase hex ticket.
        string id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Map[id] = (kit, DateTime.Now);
        return id;
    }

    /// <summary>
    /// The entry is removed even when it has expired, so a stale ticket is dropped and yields null.
    /// </summary>
    public static string? Take(string id)
        => Map.TryRemove(id, out var v) && (DateTime.Now - v.At).TotalMinutes <= 5 ? v.Kit : null;
}

/*
 * Maps the agent's machine-to-machine endpoints: a pairing handshake, a sync call where the Center
 * pushes a plan and commands and gets status back, and spool endpoints for pulling a job's data in
 * chunks and then acknowledging it. Except pairing, each endpoint first calls ApiGuard.ReadAsync
 * with the agent identity, PeerOf as the id-to-peer resolver and a body size cap. When that call
 * yields no request, its failure result is returned as is.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Api;

/// <summary>
/// API máy-với-máy trên cổng dịch vụ. Tài liệu: docs/protocol.md (3.9).
/// </summary>
public static class AgentApi
{
    public static void Map(WebApplication app)
    {
        // ---- /api/v1/pair : bắt tay xác nhận mã ----
        app.MapPost("/api/v1/pair", async (HttpContext ctx, PairingService pairing) =>
        {
            // Bodies over 16 KiB get 413 before any JSON is read.
            if (!ApiGuard.LimitBody(ctx, 16 * 1024)) return Results.StatusCode(413);
            PairRequest? req;
            // Malformed JSON throws and becomes 400; a JSON null is rejected just below.
            try { req = await ctx.Request.ReadFromJsonAsync<PairRequest>(JsonStore.Options); }
            catch { return Results.BadRequest(); }
            if (req is null) return Results.BadRequest();
            var res = pairing.HandleIncoming(req, ctx.Connection.RemoteIpAddress?.ToString());
            return Results.Json(res, JsonStore.Options);
        }).DisableAntiforgery();

        // ---- /api/v1/center/sync : đồng bộ Trung tâm ----
        app.MapPost("/api/v1/center/sync", async (HttpContext ctx, AgentRuntime rt) =>
        {
            // Sync bodies may be up to 4L << 20 = 4,194,304 bytes.
            var (req, fail) = await ApiGuard.ReadAsync(ctx, rt.Identity, id => PeerOf(rt, id), 4L << 20, true);
            if (req is null) return fail!;
            // A payload that deserializes to null is treated as a request with no plan and no
            // commands.
            var body = JsonStore.Deserialize<CenterSyncRequest>(Encoding.UTF8.GetString(req.Body))
                       ?? new CenterSyncRequest();
            if (body.Plan is not null) rt.AcceptPlan(body.Plan);
            // Only the first 50 commands are queued; any beyond that are dropped.
            foreach (var c in body.Commands.Take(50)) rt.EnqueueCommand(c);
            rt.Config.Center.LastContact = DateTime.Now;
            return req.Json(new CenterSyncResponse { Status = rt.BuildStatus() });
        }).DisableAntiforgery();

        // ---- /api/v1/center/spool/{jobId} : Trung tâm kéo clone mã hóa ----
        app.MapGet("/api/v1/center/spool/{jobId:int}", async (HttpContext ctx, AgentRuntime rt,
                                                             int jobId, long offset, int count) =>
        {
            var (req, fail) = await ApiGuard.ReadAsync(ctx, rt.Identity, id => PeerOf(rt, id), 1024, false);
            if (req is null) return fail!;
            // A negative offset or an unknown job gives 404 before anything is read.
            if (offset < 0 || rt.Spool.Get(jobId) is null) return Results.NotFound();
            // count is clamped to 1..8 MiB, so 0 reads 1 byte and 20,000,000 reads 8,388,608.
            var data = await rt.Spool.ReadAsync(jobId, offset, Math.Clamp(count, 1, 8 << 20), ctx.RequestAborted);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = data.Length;
            int sent = 0;
            while (sent < data.Length)
            {
                // Writes go out in slices no larger than NetLimits.Up.SliceSize, and each slice
                // first waits on the upload limiter. ContentLength was already set to the full
                // length.
                int n = Math.Min(NetLimits.Up.SliceSize, data.Length - sent);
                await NetLimits.Up.WaitAsync(n, ctx.RequestAborted);
                await ctx.Response.Body.WriteAsync(data.AsMemory(sent, n), ctx.RequestAborted);
                sent += n;
            }
            return Results.Empty;
        });
        app.MapPost("/api/v1/center/spool/{jobId:int}/ack", async (HttpContext ctx, AgentRuntime rt, int jobId) =>
        {
            var (req, fail) = await ApiGuard.ReadAsync(ctx, rt.Identity, id => PeerOf(rt, id), 64 * 1024, true);
            if (req is null) return fail!;
            // The entry is fetched before removal so its encrypted size can be logged. An unknown
            // job still gets Ok = true, so a repeated ack is harmless.
            var removed = rt.Spool.Get(jobId);
            rt.Spool.Remove(jobId);
            if (removed is not null)
                AppLog.Ok(L.F("The Center received #{0} ({1})", "Center đã nhận #{0} ({1})", jobId, Util.FormatBytes(removed.EncBytes)), "link");
            return req.Json(new SimpleResult { Ok = true });
        }).DisableAntiforgery();
    }

    static PeerInfo? PeerOf(AgentRuntime rt, string id)
    {
        var c = rt.Config.Center;
        // The peer is returned only when the Center link is in CenterCallsAgent mode, is
        // confirmed, and has the caller's NodeId.
        return c is not null && c.Mode == ConnectionMode.CenterCallsAgent && c.Confirmed && c.Peer.NodeId == id
            ? c.Peer : null;
    }
}

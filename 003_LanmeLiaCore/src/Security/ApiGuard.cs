using System.Collections.Concurrent;
using LanmeLia.Core.Models;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace LanmeLia.Core.Security;

/// <summary>
/// A request the server accepted: signature valid, nonce fresh and (when the route is
/// encrypted) decrypted. Carries the peer it was verified against.
/// </summary>
public sealed class ApiRequest
{
    /// <summary>The request body (plaintext once <see cref="SecureChannel"/> has opened it).</summary>
    public required byte[] Body { get; init; }
    /// <summary>Body and response go through this pair.</summary>
    internal SecureChannel? Channel;
    internal long Time;
    /// <summary>The trusted peer the request was authenticated against — never trust a claimed node id.</summary>
    public required PeerInfo Peer { get; init; }
    public required HttpContext Http { get; init; }
    internal string Method = "", PathQuery = "", Nonce = "";

    /// <summary>Encrypts the response. A refusal (see <see cref="ApiGuard.Reject"/>) stays plaintext,
    /// so errors remain readable by a peer with no session key.</summary>
    public IResult Json(object value, int status = 200)
    {
        var json = JsonStore.Serialize(value);
        // The response AAD repeats the request's method, path, time and nonce plus the status, so
        // a sealed reply opens only for the request it answers. Channel is set by ReadAsync, so an
        // ApiRequest built without it throws here.
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(json), body = Channel!.Seal(plain,
            SecureChannel.ResponseAad(Method, PathQuery, Time, Nonce, status));
        // Set before the result runs so the header goes out ahead of the body, and the peer knows
        // to open it as ciphertext.
        Http.Response.Headers["X-SB-Enc"] = "1";
        return new StatusBytes(body, status);
    }

    // Results.Bytes takes a content type, not a status code — it has no status overload.
    // Results.Text would be wrong here: the peer opens the body as AEAD ciphertext.
    private sealed class StatusBytes(byte[] body, int status) : IResult
    {
        public async Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/octet-stream";
            // The sealed length is the plaintext length plus 28 bytes of nonce and tag.
            ctx.Response.ContentLength = body.Length;
            await ctx.Response.Body.WriteAsync(body);
        }
    }
}

/// <summary>Guards applied to the network listener's /api routes: caps + signature/nonce before trust.</summary>
public static class ApiGuard
{
    public static IResult Reject(int status, string message) =>
        Results.Json(new SimpleResult { Ok = false, Message = message }, JsonStore.Options, statusCode: status);

    /// <summary>Simultaneous requests per remote IP on the API port. Released in
    /// <see cref="UseApiPort"/> when the request ends.</summary>
    static readonly ConcurrentDictionary<string, int> InFlight = new();

    // Nonces are per-node, bounded, and windowed by the timestamp already in the signed headers.
    static readonly NonceCache Nonces = new();

    /// <summary>Verifies the request against the pinned peer and hands back the body plus that
    /// peer. The peer record travels with the verdict, so a taken-out-and-put-back record cannot
    /// be attributed to the wrong identity.</summary>
    public static async Task<(ApiRequest? Req, IResult? Err)> ReadAsync(
        HttpContext ctx, NodeIdentity me, Func<string, PeerInfo?> peerOf, long maxBody = ProtocolInfo.MaxJsonBody, bool encrypted = true)
    {
        var h = ctx.Request.Headers;
        string remote = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
        Task<IResult> Refuse(int status, string why)
        {
            AppLog.WarnLimited("api-reject:" + remote, L.F("Rejected request from {0}: {1}", "Từ chối request từ {0}: {1}", remote, why), "security", 5);
            return Task.FromResult(Reject(status, why));
        }
        // Checks headers only, before any peer lookup or body read. An empty string means pass,
        // and the parsed time is reused in the signature and both AADs.
        string bad = RequestSigning.PreCheck(
            h["X-SB-Node"].ToString(), (string?)h["X-SB-Time"], h["X-SB-Nonce"].ToString(), h["X-SB-Sig"].ToString(),
            out long time);
        if (bad.Length > 0)
            return (null, await Refuse(401, bad));

        var node = h["X-SB-Node"].ToString();
        // The claimed node id only chooses which pinned key checks the signature. An unknown id is
        // refused before the body is read.
        var peer = peerOf(node);
        if (peer is null) return (null, await Refuse(401, L.T("machine is not paired", "máy chưa ghép cặp")));

        // Reject oversized bodies BEFORE verifying signature/nonce. Running the signature check
        // over a multi-GB payload is an asymmetric CPU DoS. The nonce is still consumed only
        // after the signature is valid, so cheap size-based rejects do not open anything up.
        if (ctx.Request.ContentLength is long declared && declared > maxBody)
            return (null, await Refuse(413, L.T("request body too large", "thân request quá lớn")));
        // Makes the server stop reads past maxBody even when no Content-Length was sent. Once
        // reading has started the feature is read-only, and only the loop check applies.
        var feat = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feat is { IsReadOnly: false }) feat.MaxRequestBodySize = maxBody;
        byte[] body;
        try
        {
            using var ms = new MemoryStream(ctx.Request.ContentLength is > 0 ? (int)ctx.Request.ContentLength.Value : 0);
            var buf = new byte[81920];
            int n;
            // Reads are capped at the limiter's slice size so each chunk can be paced before the
            // next read.
            while ((n = await ctx.Request.Body.ReadAsync(buf.AsMemory(0, Math.Min(buf.Length, NetLimits.Down.SliceSize)), ctx.RequestAborted)) > 0)
            {
                // Checked before writing, so the buffer never exceeds maxBody even if the declared
                // length was absent or wrong.
                if (ms.Length + n > maxBody) return (null, await Refuse(413, L.T("request body too large", "thân request quá lớn")));
                ms.Write(buf, 0, n); // parsed below: one in-memory body, no disk path
                await NetLimits.Down.WaitAsync(n, ctx.RequestAborted);
            }
            body = ms.ToArray();
        }
        catch (Exception ex) when (ex is BadHttpRequestException or IOException or OperationCanceledException)
        {
            // An over-limit read, a dropped connection and an abort during pacing all land here
            // and get the same 413.
            return (null, await Refuse(413, L.T("request body too large or connection dropped", "thân request quá lớn hoặc đứt kết nối")));
        }

        string pathQuery = ctx.Request.Path + ctx.Request.QueryString;
        // The signature covers the receiving node id and the raw body (ciphertext on encrypted
        // routes). A request signed for another node therefore fails here.
        bad = RequestSigning.VerifySignature(
            ctx.Request.Method, pathQuery, time, h["X-SB-Nonce"].ToString(),
            me.NodeId, h["X-SB-Sig"].ToString(), body, peer.SignPub);
        if (bad.Length > 0) return (null, await Refuse(401, bad));

        // Nonce only after the signature is proven, so junk requests don't consume slots.
        if (!Nonces.TryUse(node, h["X-SB-Nonce"].ToString()))
            return (null, await Refuse(401, L.T("replayed request", "request bị gửi lại")));

        // The channel only opens a body sealed with the key shared with this peer.
        var channel = SecureChannel.For(me, peer);
        if (encrypted)
        {
            if (!h.ContainsKey("X-SB-Enc"))
                return (null, await Refuse(400, L.T("request body must be encrypted", "thân request phải được mã hoá")));
            // The nonce is already spent at this point, so a body that fails to open still burns
            // it.
            try { body = channel.Open(body, SecureChannel.RequestAad(ctx.Request.Method, pathQuery, time, h["X-SB-Nonce"].ToString())); }
            catch (System.Security.Cryptography.CryptographicException)
            { return (null, await Refuse(400, L.T("request body failed decryption", "thân request không giải mã được"))); }
        }
        return (new ApiRequest { Peer = peer, Body = body, Http = ctx, Channel = channel,
            Method = ctx.Request.Method, PathQuery = pathQuery, Time = time, Nonce = h["X-SB-Nonce"].ToString() }, null);
    }

    /// <summary>Lets a route that reads an oversized body itself refuse it cleanly (response-wire upload).</summary>
    public static bool LimitBody(HttpContext ctx, long maxBody)
    {
        // A false result means the declared length is over the cap. With no declared length, only
        // the server-side limit set below applies.
        if (ctx.Request.ContentLength is long n && n > maxBody) return false;
        var feat = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feat is { IsReadOnly: false }) feat.MaxRequestBodySize = maxBody;
        return true;
    }

    /// <summary>Front-gate the /api port with an in-flight cap per remote IP so one host cannot
    /// exhaust workers by opening many TCP connections. Other ports pass through uncapped.</summary>
    public static void UseApiPort(this WebApplication app, Func<int> apiPort, int maxPerIp = 64)
    {
        app.Use(async (ctx, next) =>
        {
            // The port is read per request, so a changed API port applies without registering
            // again.
            if (ctx.Connection.LocalPort != apiPort())
            {
                await next();
                return;
            }
            // The network listener serves only /api/v1; anything else gets a plain 404.
            if (!ctx.Request.Path.StartsWithSegments("/api/v1"))
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            string ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // Counted before the cap check. The finally block then releases refused requests too.
            // With 64 allowed, the 65th concurrent request gets 429.
            int now = InFlight.AddOrUpdate(ip, 1, (_, v) => v + 1);
            try
            {
                if (now > maxPerIp)
                {
                    AppLog.WarnLimited("api-busy:" + ip, L.F("Too many simultaneous requests from {0} — refused", "Quá nhiều request cùng lúc từ {0} — đã từ chối", ip), "security", 2);
                    ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                    return;
                }
                await next();
            }
            finally
            {
                // Removes the entry only if it still holds 0. A request that arrives between the
                // decrement and the removal keeps its count.
                if (InFlight.AddOrUpdate(ip, 0, (_, v) => v - 1) <= 0)
                    InFlight.TryRemove(new KeyValuePair<string, int>(ip, 0));
            }
        });
    }
}

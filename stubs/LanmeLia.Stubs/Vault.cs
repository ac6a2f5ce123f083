// Stands in for the LanmeLia vault, the Center's off-site store "saint" (VaultCloudStore, same base
// URL as the licence server): objects under /v1/vault/o/{key} kept on disk, each with the
// retain-until date its PUT carried; a delete before that date is refused, and so is a rewrite
// with other bytes. /v1/vault/list pages with a cursor, /v1/vault/info counts the bytes really held.
using System.Security.Cryptography;

namespace LanmeLia.Stubs;

public static class VaultServer
{
    private const int MaxLockDays = 3650;

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { ok = false, code, message }, statusCode: status);

    public static void Map(WebApplication app, StubOptions o)
    {
        var store = new ObjectDir(Path.Combine(o.Data, "lanmelia", "vault"), o.Quota);
        var g = app.MapGroup("/lanmelia/v1/vault");

        // The credential is the Center's grant "token.sig". Without the licence server's key this
        // stand-in can only ask that one is there, in its form.
        g.AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var cred = h.StartsWith("SBL ", StringComparison.Ordinal) ? h[4..].Split('.') : [];
            if (cred.Length != 2 || cred.Any(p => p.Length == 0))
                return Error(401, "unauthorized", "No licence credential.");
            return await next(ctx);
        });

        g.MapPut("/o/{**key}", async (string key, HttpRequest r) =>
        {
            if (!ObjectDir.ValidKey(key)) return Error(400, "bad_key", "Bad object key.");
            if (!long.TryParse(r.Headers["X-SB-Retain-Until"], out var until))
                return Error(400, "no_retention", "X-SB-Retain-Until (unix seconds) is required.");
            if (until > DateTimeOffset.UtcNow.AddDays(MaxLockDays).ToUnixTimeSeconds())
                return Error(400, "lock_too_long", $"Objects can be locked for at most {MaxLockDays} days.");
            var data = await StubServer.BodyAsync(r);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A locked object may be written again only with the same bytes (a retried upload), and
            // its date never moves earlier.
            if (long.TryParse(store.Note(key), out var held) && held > now)
            {
                if (!SHA256.HashData(store.Read(key) ?? []).AsSpan().SequenceEqual(SHA256.HashData(data)))
                    return Error(409, "locked", "The object is locked and cannot be replaced.");
                until = Math.Max(until, held);
            }
            return store.Write(key, data, until.ToString())
                ? Results.Json(new { ok = true, message = "" })
                : Error(507, "quota", "The vault is full.");
        });

        g.MapGet("/o/{**key}", (string key) =>
            store.Read(key) is { } data ? Results.Bytes(data, "application/octet-stream") : Error(404, "not_found", "No such object."));

        g.MapMethods("/o/{**key}", ["HEAD"], (string key, HttpResponse res) =>
        {
            if (store.Size(key) is not { } size) return Results.NotFound();
            res.ContentLength = size;
            return Results.Ok();
        });

        g.MapDelete("/o/{**key}", (string key) =>
        {
            if (long.TryParse(store.Note(key), out var until) && until > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Error(403, "locked", $"The object is locked until {DateTimeOffset.FromUnixTimeSeconds(until):u}.");
            return store.Delete(key) ? Results.NoContent() : Error(404, "not_found", "No such object.");
        });

        g.MapGet("/list", (string? prefix, string? cursor) =>
        {
            var (objects, next) = store.List(prefix ?? "", cursor ?? "", o.Page);
            return Results.Json(new { ok = true, cursor = next, objects = objects.Select(x => new { key = x.Key, size = x.Size }) });
        });

        g.MapGet("/info", () => Results.Json(new { ok = true, usedBytes = store.UsedBytes, quotaBytes = o.Quota, maxLockDays = MaxLockDays, message = "" }));
    }
}

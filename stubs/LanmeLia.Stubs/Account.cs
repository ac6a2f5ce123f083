// Stands in for the LanmeLia account and file store the Agent signs in to (AgentConfig.CloudUrl;
// CloudAccount and CloudFilesStore): /v1/device/login for the one account given at start, /v1/device/logout,
// /v1/files/info and /v1/files/activate, and the objects under /v1/files/o/{key} and /v1/files/list,
// kept on disk with the bytes used counted. The account is unpaid — not entitled, so writes are
// refused with 402 — until a test's own call to POST /stub/entitle says otherwise.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanmeLia.Stubs;

public static class AccountServer
{
    private sealed class Login { public string Email { get; set; } = ""; public string Password { get; set; } = ""; public string Machine { get; set; } = ""; }
    private sealed class Entitle { public bool Entitled { get; set; } = true; public int Seats { get; set; } = 1; }

    public static void Map(WebApplication app, StubOptions o)
    {
        var store = new ObjectDir(Path.Combine(o.Data, "lanmelia", "files"), o.Quota);
        var tokens = new ConcurrentDictionary<string, string>();   // device token → machine
        var seated = new ConcurrentDictionary<string, byte>();     // machines holding an Agent seat
        var entitled = false;
        var seats = 0;

        object Info()
        {
            return new
            {
                ok = true,
                entitled,
                message = "",
                reason = entitled ? "" : "This account has no paid plan for file copy: buy one on the account portal.",
                dbLicense = false,
                agentsUsed = seated.Count,
                agentsAllowed = seats,
                freeAgents = 0,
                paidSlots = seats,
                quotaBytes = entitled ? o.Quota : 0,
                usedBytes = store.UsedBytes,
            };
        }

        string? Machine(HttpRequest r) => StubServer.Bearer(r) is { } t && tokens.TryGetValue(t, out var m) ? m : null;
        IResult Error(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);
        IResult SignedOut() => Error(401, "Signed out.");

        app.MapPost("/lanmelia/v1/device/login", async (HttpRequest r) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Login>(r.Body, JsonSerializerOptions.Web);
            if (body == null || !string.Equals(body.Email, o.Email, StringComparison.OrdinalIgnoreCase) || body.Password != o.Password)
                return Results.Json(new { ok = false, message = "Wrong email or password." }, statusCode: 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = body.Machine;
            return Results.Json(new { ok = true, token, email = o.Email, message = "", info = Info() });
        });

        app.MapPost("/lanmelia/v1/device/logout", (HttpRequest r) =>
        {
            if (StubServer.Bearer(r) is { } t && tokens.TryRemove(t, out var m) && !tokens.Values.Contains(m)) seated.TryRemove(m, out _);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/lanmelia/v1/files/info", (HttpRequest r) => Machine(r) != null ? Results.Json(Info()) : SignedOut());

        // Activation takes an Agent seat for this machine while the account has one free.
        app.MapPost("/lanmelia/v1/files/activate", (HttpRequest r) =>
        {
            if (Machine(r) is not { } m) return SignedOut();
            if (entitled && seated.Count < seats) seated.TryAdd(m, 0);
            return Results.Json(Info());
        });

        // Stand-in only: the test's own call that makes the account paid (or unpaid again).
        app.MapPost("/lanmelia/stub/entitle", async (HttpRequest r) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Entitle>(r.Body, JsonSerializerOptions.Web) ?? new Entitle();
            entitled = body.Entitled;
            seats = body.Entitled ? Math.Max(1, body.Seats) : 0;
            if (!entitled) seated.Clear();
            return Results.Json(new { ok = true, entitled, seats });
        });

        var g = app.MapGroup("/lanmelia/v1/files");
        g.MapPut("/o/{**key}", async (string key, HttpRequest r) =>
        {
            if (Machine(r) == null) return SignedOut();
            if (!entitled) return Error(402, "This account has no paid plan for file copy.");
            if (!ObjectDir.ValidKey(key)) return Error(400, "Bad object key.");
            return store.Write(key, await StubServer.BodyAsync(r)) ? Results.Json(new { ok = true, message = "" }) : Error(507, "The account's storage is full.");
        });
        g.MapGet("/o/{**key}", (string key, HttpRequest r) =>
            Machine(r) == null ? SignedOut()
            : store.Read(key) is { } data ? Results.Bytes(data, "application/octet-stream") : Error(404, "No such object."));
        g.MapMethods("/o/{**key}", ["HEAD"], (string key, HttpRequest r, HttpResponse res) =>
        {
            if (Machine(r) == null) return Results.StatusCode(401);
            if (store.Size(key) is not { } size) return Results.NotFound();
            res.ContentLength = size;
            return Results.Ok();
        });
        g.MapDelete("/o/{**key}", (string key, HttpRequest r) =>
            Machine(r) == null ? SignedOut() : store.Delete(key) ? Results.NoContent() : Error(404, "No such object."));
        g.MapGet("/list", (string? prefix, string? cursor, HttpRequest r) =>
        {
            if (Machine(r) == null) return SignedOut();
            var (objects, next) = store.List(prefix ?? "", cursor ?? "", o.Page);
            return Results.Json(new { ok = true, message = "", cursor = next, objects = objects.Select(x => new { key = x.Key, size = x.Size }) });
        });
    }
}

// Stands in for the LanmeLia licence server (LANMELIA_LICENSE_SERVER, the Center's LicenseService):
// /v1/trial, /v1/activate and /v1/check always refuse — this stand-in holds no signing key and never
// signs a grant — while /v1/stats is accepted and kept, one JSON line per report.
using System.Text.Json;

namespace LanmeLia.Stubs;

public static class LicenceServer
{
    private const string Refused = "This is a stand-in licence server: it grants no trial and no licence.";

    public static void Map(WebApplication app, StubOptions o)
    {
        var dir = Path.Combine(o.Data, "lanmelia");
        Directory.CreateDirectory(dir);
        var gate = new object();

        foreach (var route in new[] { "/lanmelia/v1/trial", "/lanmelia/v1/activate", "/lanmelia/v1/check" })
            app.MapPost(route, () => Results.Json(new { ok = false, message = Refused, token = "", sig = "" }, statusCode: 403));

        app.MapPost("/lanmelia/v1/stats", async (HttpRequest r) =>
        {
            JsonElement report;
            try { report = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body); }
            catch (JsonException) { return Results.Json(new { ok = false, message = "The report is not JSON." }, statusCode: 400); }
            var line = JsonSerializer.Serialize(new { at = DateTime.UtcNow, report });
            lock (gate) File.AppendAllText(Path.Combine(dir, "stats.jsonl"), line + "\n");
            return Results.Json(new { ok = true, message = "" });
        });
    }
}

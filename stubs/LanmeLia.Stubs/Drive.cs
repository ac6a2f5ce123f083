// Stands in for the Google Drive v3 API (GoogleDriveTarget, pointed here by googleApiBase =
// {base}/google in oauth.json): folder listing by "'id' in parents", folder create, about, move
// between parents, delete, and uploads — multipart in one request and resumable in pieces — with the
// files kept for real on disk. Calls need an access token from the Google device sign-in stand-in.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace LanmeLia.Stubs;

public static class DriveServer
{
    private const string FolderMime = "application/vnd.google-apps.folder";

    private sealed class Meta
    {
        public string? Name { get; set; }
        public string? MimeType { get; set; }
        public List<string>? Parents { get; set; }
        public DateTime? ModifiedTime { get; set; }
    }

    private static IResult Error(int code, string reason, string message) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { domain = "global", reason, message } } } }, statusCode: code);

    /// <summary>
    /// Every field is always sent, and the fields query parameter is never read. Drive v3 returns
    /// only kind, id, name and mimeType unless fields asks for more.
    /// </summary>
    private static Dictionary<string, object?> Json(TreeItem it)
    {
        var d = new Dictionary<string, object?>
        {
            ["kind"] = "drive#file", ["id"] = it.Id, ["name"] = it.Name, ["mimeType"] = it.Folder ? FolderMime : it.Mime,
            ["modifiedTime"] = it.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["parents"] = new[] { it.Parent },
        };
        // Drive sends a file's size as a string, and none for a folder.
        if (!it.Folder) d["size"] = it.Size.ToString(CultureInfo.InvariantCulture);
        return d;
    }

    public static void Map(WebApplication app, StubOptions o, DeviceSignIn signIn)
    {
        var tree = new ItemTree(Path.Combine(o.Data, "google"));

        var api = app.MapGroup("/google");
        api.AddEndpointFilter(async (ctx, next) =>
            // Resumable pieces go to the session address with no token, as Google's do.
            ctx.HttpContext.Request.Method == "PUT" || signIn.Valid("google", StubServer.Bearer(ctx.HttpContext.Request))
                ? await next(ctx)
                : Error(401, "authError", "Invalid Credentials"));

        // The fields parameter is not required and not read here, and only user is returned. Drive
        // v3's about.get refuses a request that names no fields.
        api.MapGet("/drive/v3/about", () => Results.Json(new { user = new { emailAddress = o.Email, displayName = o.Email.Split('@')[0] } }));

        api.MapGet("/drive/v3/files", (string? q, int? pageSize, string? pageToken) =>
        {
            // Only this one query shape is matched, with these exact words and order, so any other
            // clause or ordering is refused. Drive's q accepts its full search language, including
            // other terms joined by and/or.
            var m = Regex.Match(q ?? "", @"^'([^']+)' in parents and trashed\s*=\s*false$");
            if (!m.Success) return Error(400, "invalidQuery", "Only \"'<id>' in parents and trashed=false\" is served here.");
            if (tree.Get(m.Groups[1].Value) is not { Folder: true }) return Error(404, "notFound", "File not found: " + m.Groups[1].Value);
            var size = Math.Clamp(pageSize ?? 100, 1, Math.Min(1000, o.Page));
            var skip = int.TryParse(pageToken, out var s) ? s : 0;
            var kids = tree.Children(m.Groups[1].Value);
            var page = kids.Skip(skip).Take(size).Select(Json).ToList();
            return skip + size < kids.Count
                ? Results.Json(new { nextPageToken = (skip + size).ToString(), files = page })
                : Results.Json(new { files = page });
        });

        // A metadata-only create: how folders are made.
        api.MapPost("/drive/v3/files", async (HttpRequest r) =>
        {
            var meta = await JsonSerializer.DeserializeAsync<Meta>(r.Body, JsonSerializerOptions.Web) ?? new Meta();
            var parent = meta.Parents?.FirstOrDefault() ?? ItemTree.Root;
            if (tree.Get(parent) is not { Folder: true }) return Error(404, "notFound", "File not found: " + parent);
            var it = tree.Add(parent, meta.Name ?? "Untitled", meta.MimeType == FolderMime, meta.MimeType ?? "application/octet-stream");
            if (!it.Folder) tree.SetContent(it, tree.TempFile([]));
            return Results.Json(Json(it));
        });

        api.MapMethods("/drive/v3/files/{id}", ["PATCH"], async (string id, string? addParents, string? removeParents, HttpRequest r) =>
        {
            if (tree.Get(id) is not { } it) return Error(404, "notFound", "File not found: " + id);
            var meta = await JsonSerializer.DeserializeAsync<Meta>(r.Body, JsonSerializerOptions.Web) ?? new Meta();
            if (addParents != null && tree.Get(addParents) is not { Folder: true }) return Error(404, "notFound", "File not found: " + addParents);
            // One parent per item here: removeParents must name the present one.
            if (addParents != null && removeParents != it.Parent) return Error(400, "cannotAddParent", "An item keeps a single parent here.");
            tree.Update(it, x =>
            {
                if (addParents != null) x.Parent = addParents;
                if (meta.Name != null) x.Name = meta.Name;
                if (meta.ModifiedTime != null) x.Modified = meta.ModifiedTime.Value.ToUniversalTime();
            });
            return Results.Json(Json(it));
        });

        api.MapDelete("/drive/v3/files/{id}", (string id) =>
        {
            if (id == ItemTree.Root || tree.Get(id) == null) return Error(404, "notFound", "File not found: " + id);
            tree.Delete(id);
            return Results.NoContent();
        });

        // Uploads: POST makes a file, PATCH /{id} replaces one.
        api.MapPost("/upload/drive/v3/files", (HttpRequest r) => UploadAsync(r, null));
        api.MapMethods("/upload/drive/v3/files/{id}", ["PATCH"], (string id, HttpRequest r) => UploadAsync(r, id));
        api.MapPut("/upload/drive/v3/files", async (HttpRequest r, HttpResponse res) =>
        {
            var (result, up) = await tree.PieceAsync(r.Query["upload_id"].ToString(), r);
            if (result != null) return result;
            // Google's "resume incomplete": 308 with the range it holds, and no Location to follow.
            res.Headers["Range"] = $"bytes=0-{up!.Done - 1}";
            return Results.StatusCode(308);
        });

        async Task<IResult> UploadAsync(HttpRequest r, string? id)
        {
            var existing = id == null ? null : tree.Get(id);
            if (id != null && existing is not { Folder: false }) return Error(404, "notFound", "File not found: " + id);
            var type = r.Query["uploadType"].ToString();
            if (type == "multipart")
            {
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).Value;
                if (string.IsNullOrEmpty(boundary)) return Error(400, "badContent", "multipart/related with a boundary is required.");
                var reader = new MultipartReader(boundary, r.Body);
                // Each part is read before the next is asked for, which would skip what is left of it.
                var metaPart = await reader.ReadNextSectionAsync();
                var meta = metaPart == null ? null : await JsonSerializer.DeserializeAsync<Meta>(metaPart.Body, JsonSerializerOptions.Web);
                var dataPart = await reader.ReadNextSectionAsync();
                if (meta == null || dataPart == null) return Error(400, "badContent", "Two parts are required: metadata and media.");
                using var ms = new MemoryStream();
                await dataPart.Body.CopyToAsync(ms);
                return Store(existing, meta, tree.TempFile(ms.ToArray()));
            }
            if (type == "resumable")
            {
                var meta = await JsonSerializer.DeserializeAsync<Meta>(r.Body, JsonSerializerOptions.Web) ?? new Meta();
                if (!long.TryParse(r.Headers["X-Upload-Content-Length"], out var total) || total <= 0)
                    return Error(400, "badContent", "X-Upload-Content-Length is required.");
                if (existing == null && tree.Get(meta.Parents?.FirstOrDefault() ?? ItemTree.Root) is not { Folder: true })
                    return Error(404, "notFound", "File not found: " + meta.Parents?.FirstOrDefault());
                var sid = tree.Open(total, up => Store(existing, meta, up.Path));
                return new Located(StubServer.BaseOf(r) + "/google/upload/drive/v3/files?uploadType=resumable&upload_id=" + sid);
            }
            return Error(400, "badRequest", "uploadType must be multipart or resumable.");
        }

        IResult Store(TreeItem? existing, Meta meta, string file)
        {
            var parent = meta.Parents?.FirstOrDefault() ?? ItemTree.Root;
            if (existing == null && tree.Get(parent) is not { Folder: true }) { File.Delete(file); return Error(404, "notFound", "File not found: " + parent); }
            var it = existing ?? tree.Add(parent, meta.Name ?? "Untitled", false, meta.MimeType ?? "application/octet-stream");
            tree.SetContent(it, file);
            tree.Update(it, x =>
            {
                if (existing != null && meta.Name != null) x.Name = meta.Name;
                if (meta.ModifiedTime != null) x.Modified = meta.ModifiedTime.Value.ToUniversalTime();
            });
            return Results.Json(Json(it));
        }
    }

    /// <summary>A 200 whose Location header is the upload session, as Drive answers a resumable start.</summary>
    private sealed class Located(string location) : IResult
    {
        public Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.Headers.Location = location;
            return Task.CompletedTask;
        }
    }
}

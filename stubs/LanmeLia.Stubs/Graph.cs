// Stands in for Microsoft Graph's OneDrive calls (OneDriveTarget, pointed here by graphBase =
// {base}/microsoft/v1.0 in oauth.json): the app folder addressed by path (approot:/a/b:), children
// of an item with paging, folder create, move, fileSystemInfo update, small PUT content, upload
// sessions in pieces, the drive's owner and delete, with the files kept for real on disk. Calls
// need an access token from the Microsoft device sign-in stand-in.
using System.Globalization;
using System.Text.Json;

namespace LanmeLia.Stubs;

/// <summary>
/// Serves a OneDrive-like API backed by an ItemTree on disk, with every /me call first passing a
/// bearer check against the device sign-in. Items under the app folder are found by path through
/// Find and ParentOf. Both a simple PUT and an upload session end in Written, which moves the
/// finished temp file into the tree. Upload pieces go to /upload/{id}, outside the token check, and
/// the session's finish callback runs once the last byte is in.
/// </summary>
public static class GraphServer
{
    private const string Prefix = "/microsoft/v1.0";

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static Dictionary<string, object?> Json(ItemTree tree, TreeItem it)
    {
        var d = new Dictionary<string, object?>
        {
            ["id"] = it.Id, ["name"] = it.Name, ["size"] = it.Size,
            ["fileSystemInfo"] = new { lastModifiedDateTime = Iso(it.Modified) },
            ["parentReference"] = new { id = it.Parent },
        };
        if (it.Folder) d["folder"] = new { childCount = tree.Children(it.Id).Count };
        else d["file"] = new { mimeType = "application/octet-stream" };
        return d;
    }

    private static DateTime? Modified(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("fileSystemInfo", out var f) && f.ValueKind == JsonValueKind.Object
        && f.TryGetProperty("lastModifiedDateTime", out var t) && t.TryGetDateTime(out var d) ? d.ToUniversalTime() : null;

    public static void Map(WebApplication app, StubOptions o, DeviceSignIn signIn)
    {
        var tree = new ItemTree(Path.Combine(o.Data, "microsoft"));

        var api = app.MapGroup(Prefix + "/me");
        api.AddEndpointFilter(async (ctx, next) =>
            signIn.Valid("microsoft", StubServer.Bearer(ctx.HttpContext.Request))
                ? await next(ctx)
                : Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid."));

        // The drive id is fixed and the display name is cut from the email, unlike Graph, which
        // gives the signed-in user's own drive and name.
        api.MapGet("/drive", () => Results.Json(new { id = "stub-drive", owner = new { user = new { email = o.Email, displayName = o.Email.Split('@')[0] } } }));

        api.MapGet("/drive/items/{id}/children", (string id, HttpRequest r) =>
        {
            if (tree.Get(id) is not { Folder: true }) return Error(404, "itemNotFound", "The resource could not be found.");
            var top = Math.Clamp(int.TryParse(r.Query["$top"], out var t) ? t : 200, 1, o.Page);
            // The skip token is a plain item offset in this stub, where Graph's is an opaque
            // value.
            var skip = int.TryParse(r.Query["$skiptoken"], out var s) ? s : 0;
            var kids = tree.Children(id);
            var body = new Dictionary<string, object?> { ["value"] = kids.Skip(skip).Take(top).Select(k => Json(tree, k)).ToList() };
            if (skip + top < kids.Count)
                body["@odata.nextLink"] = $"{StubServer.BaseOf(r)}{Prefix}/me/drive/items/{Uri.EscapeDataString(id)}/children?$top={top}&$skiptoken={skip + top}";
            return Results.Json(body);
        });

        api.MapPost("/drive/items/{id}/children", async (string id, HttpRequest r) =>
        {
            if (tree.Get(id) is not { Folder: true }) return Error(404, "itemNotFound", "The resource could not be found.");
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body);
            var name = body.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            if (name.Length == 0 || !body.TryGetProperty("folder", out _)) return Error(400, "invalidRequest", "A folder needs a name and a folder facet.");
            // Any @microsoft.graph.conflictBehavior in the body is ignored and a clash always
            // gives 409, whereas Graph can also rename or replace.
            if (tree.Child(id, name) != null) return Error(409, "nameAlreadyExists", "An item with the same name already exists.");
            return Results.Json(Json(tree, tree.Add(id, name, true)), statusCode: 201);
        });

        api.MapDelete("/drive/items/{id}", (string id) =>
        {
            if (id == ItemTree.Root || tree.Get(id) == null) return Error(404, "itemNotFound", "The resource could not be found.");
            tree.Delete(id);
            return Results.NoContent();
        });

        // Everything addressed from the app folder: approot, approot:/path:, and approot:/path:/content
        // or /createUploadSession. The path is read from the raw target, still escaped, so a ':' inside
        // a name (sent as %3A) is not taken for the delimiter.
        api.MapMethods("/drive/special/{**rest}", ["GET", "PATCH", "PUT", "POST"], async (HttpContext ctx) =>
        {
            var raw = StubServer.RawPath(ctx);
            var at = raw.IndexOf("/drive/special/approot", StringComparison.Ordinal);
            if (at < 0) return Error(404, "itemNotFound", "Only the app folder is served here.");
            var rest = raw[(at + "/drive/special/approot".Length)..];
            string path = "", action = "";
            if (rest.StartsWith(":/", StringComparison.Ordinal))
            {
                var end = rest.IndexOf(':', 2);
                if (end < 0) return Error(400, "invalidRequest", "The path must end with ':'.");
                path = string.Join('/', rest[2..end].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
                action = rest[(end + 1)..].TrimStart('/');
            }
            else action = rest.TrimStart('/');
            return await ItemAsync(ctx, path, action);
        });

        app.MapPut(Prefix + "/upload/{id}", async (string id, HttpRequest r) =>
        {
            var (result, up) = await tree.PieceAsync(id, r);
            return result ?? Results.Json(new { expirationDateTime = Iso(DateTime.UtcNow.AddDays(1)), nextExpectedRanges = new[] { $"{up!.Done}-" } }, statusCode: 202);
        });

        // The item at a path under the app folder, made of whole names; null if a step is missing.
        TreeItem? Find(string path)
        {
            var it = tree.Get(ItemTree.Root);
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((it = it is { Folder: true } ? tree.Child(it.Id, name) : null) == null) return null;
            return it;
        }

        (TreeItem? Parent, string Name) ParentOf(string path)
        {
            var cut = path.LastIndexOf('/');
            return (cut < 0 ? tree.Get(ItemTree.Root) : Find(path[..cut]), path[(cut + 1)..]);
        }

        IResult Written(TreeItem? parent, string name, string file, DateTime? modified)
        {
            if (parent is not { Folder: true }) { File.Delete(file); return Error(404, "itemNotFound", "The parent folder does not exist."); }
            var it = tree.Child(parent.Id, name);
            if (it is { Folder: true }) { File.Delete(file); return Error(409, "nameAlreadyExists", "A folder of that name is in the way."); }
            var made = it == null;
            it ??= tree.Add(parent.Id, name, false);
            tree.SetContent(it, file);
            if (modified != null) tree.Update(it, x => x.Modified = modified.Value);
            return Results.Json(Json(tree, it), statusCode: made ? 201 : 200);
        }

        async Task<IResult> ItemAsync(HttpContext ctx, string path, string action)
        {
            var r = ctx.Request;
            switch (r.Method, action)
            {
                case ("GET", ""):
                    return Find(path) is { } it ? Results.Json(Json(tree, it)) : Error(404, "itemNotFound", "The resource could not be found.");
                case ("PATCH", ""):
                {
                    if (path.Length == 0 || Find(path) is not { } item) return Error(404, "itemNotFound", "The resource could not be found.");
                    var body = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body);
                    if (body.TryGetProperty("parentReference", out var pr) && pr.TryGetProperty("id", out var pid))
                    {
                        if (tree.Get(pid.GetString() ?? "") is not { Folder: true } dest) return Error(404, "itemNotFound", "The destination does not exist.");
                        if (tree.Child(dest.Id, item.Name) != null) return Error(409, "nameAlreadyExists", "An item with the same name already exists.");
                        tree.Update(item, x => x.Parent = dest.Id);
                    }
                    // A new name in the PATCH body is ignored in this stub, while Graph renames
                    // the item.
                    if (Modified(body) is { } m) tree.Update(item, x => x.Modified = m);
                    return Results.Json(Json(tree, item));
                }
                case ("PUT", "content"):
                {
                    if (path.Length == 0) return Error(400, "invalidRequest", "A file name is required.");
                    var (parent, name) = ParentOf(path);
                    return Written(parent, name, tree.TempFile(await StubServer.BodyAsync(r)), null);
                }
                case ("POST", "createUploadSession"):
                {
                    if (path.Length == 0) return Error(400, "invalidRequest", "A file name is required.");
                    var body = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body);
                    var item = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("item", out var i) ? i : default;
                    var replace = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("@microsoft.graph.conflictBehavior", out var cb) && cb.GetString() == "replace";
                    var (parent, name) = ParentOf(path);
                    if (parent is not { Folder: true }) return Error(404, "itemNotFound", "The parent folder does not exist.");
                    if (!replace && tree.Child(parent.Id, name) != null) return Error(409, "nameAlreadyExists", "An item with the same name already exists.");
                    var modified = Modified(item);
                    // The session learns its size from the first piece's Content-Range.
                    var sid = tree.Open(-1, up => Written(parent, name, up.Path, modified));
                    return Results.Json(new { uploadUrl = $"{StubServer.BaseOf(r)}{Prefix}/upload/{sid}", expirationDateTime = Iso(DateTime.UtcNow.AddDays(1)) });
                }
                default:
                    return Error(400, "invalidRequest", $"{r.Method} {action} is not served here.");
            }
        }
    }
}

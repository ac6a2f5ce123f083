/*
 * Implements the object store and locking-store contracts over an HTTP vault service. Each request
 * is built fresh by Req, which calls the license callback for credentials. Every operation except
 * InfoAsync runs inside ObjectStores.RetryAsync, and a failed status is turned by ThrowFor into a
 * typed exception. Writes carry a retain-until time. Listing follows server cursors page by page.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

public sealed class VaultCloudStore : IObjectStore, ILockingStore
{
    private readonly string _base;
    private readonly Func<(string Email, string License)> _license;

    public VaultCloudStore(string baseUrl, Func<(string Email, string License)> license)
    {
        // Trimming the trailing slash lets the paths below, which all start with "/", be joined by
        // plain concatenation.
        _base = string.IsNullOrWhiteSpace(baseUrl) ? "https://vault.example" : baseUrl.TrimEnd('/');
        _license = license;
    }

    private HttpRequestMessage Req(HttpMethod m, string path)
    {
        // The callback runs on every request, so a changed license is used without building a new
        // store.
        var (email, key) = _license();
        // The credential is the email and key joined by a dot under the "SBL" scheme.
        var r = new HttpRequestMessage(m, _base + path) { Headers = { Authorization = new AuthenticationHeaderValue("SBL", email + "." + key) } };
        r.Headers.TryAddWithoutValidation("Accept-Language", L.Lang);
        return r;
    }

    /// <summary>
    /// Each segment is escaped on its own, so slashes stay path separators. For example, "a b/c"
    /// becomes "/v1/vault/o/a%20b/c".
    /// </summary>
    private static string Obj(string key) => "/v1/vault/o/" + string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// The body is read without ever failing. If it is JSON, its "message" and "code" are used;
    /// otherwise the raw text becomes the message. Status 507 maps to a quota error and 401 or 402
    /// to a not-entitled error. Every other status becomes a StoreHttpException that carries the
    /// server code.
    /// </summary>
    private static async Task ThrowFor(HttpResponseMessage res, CancellationToken ct)
    {
        var body = "";
        try { body = await res.Content.ReadAsStringAsync(ct); } catch { }
        var message = body;
        var code = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? body;
            if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
        }
        catch { }
        if (res.StatusCode == System.Net.HttpStatusCode.InsufficientStorage) throw new QuotaExceededException(message);
        if (res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.PaymentRequired)
            throw new NotEntitledException(message);
        throw new StoreHttpException(res.StatusCode, $"LanmeLia {(int)res.StatusCode}: {message}") { Code = code };
    }

    /// <summary>Plain Put: retention = always-on default when the caller does not care.</summary>
    public Task PutAsync(string key, byte[] data, CancellationToken ct)
        => PutLockedAsync(key, data, DateTime.UtcNow.AddDays(1), ct);

    /// <summary>
    /// Write one locked object: the due date travels as X-SB-Retain-Until (UTC unix seconds).
    /// </summary>
    public Task PutLockedAsync(string key, byte[] data, DateTime retainUntilUtc, CancellationToken ct)
        => ObjectStores.RetryAsync(async (w) =>
        {
            // The request and content are built inside the retry lambda, so each attempt sends a
            // new message.
            using var r = Req(HttpMethod.Put, Obj(key));
            r.Headers.TryAddWithoutValidation("X-SB-Retain-Until",
                new DateTimeOffset(retainUntilUtc.ToUniversalTime()).ToUnixTimeSeconds().ToString());
            r.Content = new ThrottledContent(data, NetLimits.Up, w);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var res = await ObjectStores.Client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, w.Token);
            if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
            return true;
        }, ct);

    public Task<byte[]?> GetAsync(string key, CancellationToken ct)
        => ObjectStores.RetryAsync(async (w) =>
        {
            using var r = Req(HttpMethod.Get, Obj(key));
            using var res = await ObjectStores.Client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, w.Token);
            // A missing object is reported as null rather than as an error.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
            if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
            return await NetIo.ReadAllAsync(res, NetLimits.Down, w, w.Token);
        }, ct);

    public Task<bool> ExistsAsync(string key, CancellationToken ct)
        => ObjectStores.RetryAsync(async (w) =>
        {
            using var r = Req(HttpMethod.Head, Obj(key));
            using var res = await ObjectStores.Client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, w.Token);
            // A HEAD request checks for the object without downloading it; 404 means false.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
            if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
            return true;
        }, ct);

    public Task DeleteAsync(string key, CancellationToken ct)
        => ObjectStores.RetryAsync(async (w) =>
        {
            using var r = Req(HttpMethod.Delete, Obj(key));
            using var res = await ObjectStores.Client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, w.Token);
            // A 404 counts as success, so deleting a missing key, or retrying a delete that
            // already went through, does not throw.
            if (!res.IsSuccessStatusCode && res.StatusCode != System.Net.HttpStatusCode.NotFound)
                await ThrowFor(res, w.Token);
            return true;
        }, ct);

    private sealed class ListPage { public string? Cursor { get; set; } public List<StoreObject> Objects { get; set; } = new(); }

    /// <summary>
    /// Objects are yielded after each page arrives, so the consumer sees the first page before the
    /// next request. Each page is retried on its own.
    /// </summary>
    public async IAsyncEnumerable<StoreObject> ListAsync(string prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        string? cursor = null;
        do
        {
            var path = "/v1/vault/list?prefix=" + Uri.EscapeDataString(prefix)
                     + (cursor != null ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
            ListPage page = await ObjectStores.RetryAsync(async (w) =>
            {
                using var r = Req(HttpMethod.Get, path);
                using var res = await ObjectStores.Client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, w.Token);
                if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
                var body = await res.Content.ReadAsStringAsync(w.Token);
                return JsonStore.Deserialize<ListPage>(body) ?? new ListPage();
            }, ct);

            foreach (var o in page.Objects) yield return o;
            // An empty or absent cursor ends the loop.
            cursor = string.IsNullOrEmpty(page.Cursor) ? null : page.Cursor;
        }
        while (cursor != null);
    }

    /// <summary>The account meter (GET /v1/vault/info). One attempt — the caller renders the message.</summary>
    public async Task<VaultInfo> InfoAsync(CancellationToken ct)
    {
        // This makes one attempt with no retry. Any failure except cancellation is returned as a
        // message instead of being thrown.
        try
        {
            using var r = Req(HttpMethod.Get, "/v1/vault/info");
            using var res = await ObjectStores.Client.SendAsync(r, ct);
            // The body is parsed even when the status is not a success. If it yields nothing, the
            // message shows only the status code.
            var info = JsonStore.Deserialize<VaultInfo>(await res.Content.ReadAsStringAsync(ct));
            return info ?? new VaultInfo { Message = $"HTTP {(int)res.StatusCode}" };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new VaultInfo { Message = L.F("Cannot reach {0}: {1}", "Không kết nối được {0}: {1}", _base, ex.Message) };
        }
    }
}

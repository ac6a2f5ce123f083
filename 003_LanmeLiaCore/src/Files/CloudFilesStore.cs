using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// Object store backed by LanmeLia Cloud (/v1/files/…). Every request carries the account token as a bearer
/// token, and a write refused for the plan's storage cap surfaces as a quota error.
/// </summary>
public sealed class CloudFilesStore : IObjectStore
{
    private readonly string _base;
    private readonly string _token;

    public CloudFilesStore(string baseUrl, string token)
    {
        // The trailing "/" is trimmed because every path appended to the base starts with "/".
        _base = string.IsNullOrWhiteSpace(baseUrl) ? "https://files-api.example" : baseUrl.TrimEnd('/');
        _token = token;
    }

    /// <summary>
    /// A new message is built for every call because an HttpRequestMessage cannot be sent twice;
    /// each retry attempt calls this again.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path) =>
        new(m, _base + path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) } };

    // Encodes each segment rather than the whole key, so the "/" between a key's parts stays a path separator.
    private static string Obj(string key) =>
        "/v1/files/o/" + string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    private static async Task ThrowFor(HttpResponseMessage res, CancellationToken ct)
    {
        string body = "";
        try { body = await res.Content.ReadAsStringAsync(ct); } catch { /* body is a nicety */ }

        // The worker answers a refused write with the reason in {message}; that is what the job should stop on.
        var why = body;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A null "message" falls back to the raw body; a non-JSON body is used as is.
            if (doc.RootElement.TryGetProperty("message", out var msg)) why = msg.GetString() ?? body;
        }
        catch { /* not JSON */ }

        if (res.StatusCode == HttpStatusCode.InsufficientStorage) throw new QuotaExceededException(why);   // the plan's cap was reached
        if (res.StatusCode == HttpStatusCode.Forbidden || res.StatusCode == HttpStatusCode.PaymentRequired)
            throw new NotEntitledException(why);                                                            // no uploading plan
        // The server's text is dropped here in favour of sign-in guidance in English and
        // Vietnamese.
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new NotEntitledException(L.T(
                "This Agent is not signed in to a LanmeLia account (or the sign-in has expired). Open \"LanmeLia account\" in the menu and sign in.",
                "Agent này chưa đăng nhập tài khoản LanmeLia (hoặc phiên đăng nhập đã hết hạn). Mở mục \"Tài khoản LanmeLia\" ở menu và đăng nhập."));
        // For example, a 500 with message "boom" reads "LanmeLia 500: boom".
        throw new StoreHttpException(res.StatusCode, $"LanmeLia {(int)res.StatusCode}: {why}");
    }

    public Task PutAsync(string key, byte[] data, CancellationToken ct) => ObjectStores.RetryAsync(async w =>
    {
        // Request and content are created inside the retry lambda so every attempt sends a fresh
        // body.
        using var req = Req(HttpMethod.Put, Obj(key));
        req.Content = new ThrottledContent(data, NetLimits.Up, w);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
        if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
        return true;
    }, ct, 5);

    public Task<byte[]> GetAsync(string key, CancellationToken ct) => ObjectStores.RetryAsync(async w =>
    {
        using var req = Req(HttpMethod.Get, Obj(key));
        using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
        // A missing object comes back as null rather than an error; callers must check for it.
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
        // 268435456 bytes is 256 MiB.
        return await NetIo.ReadAllAsync(res, NetLimits.Down, w, w.Token, 268435456L);
    }, ct, 5);

    public Task<bool> ExistsAsync(string key, CancellationToken ct) => ObjectStores.RetryAsync(async w =>
    {
        using var req = Req(HttpMethod.Head, Obj(key));
        using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
        if (res.StatusCode == HttpStatusCode.NotFound) return false;
        if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
        return true;
    }, ct, 5);

    public Task DeleteAsync(string key, CancellationToken ct) => ObjectStores.RetryAsync(async w =>
    {
        using var req = Req(HttpMethod.Delete, Obj(key));
        using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
        // A missing object counts as deleted, so a retry after a delete that already landed does
        // not fail.
        if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.NotFound) await ThrowFor(res, w.Token);
        return true;
    }, ct, 5);

    // Pages run until the cursor comes back empty; a page that fails is retried rather than ending the walk.
    public async IAsyncEnumerable<StoreObject> ListAsync(string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string cursor = null;
        do
        {
            // The prefix is escaped whole, so any "/" in it is sent as %2F, unlike object keys in
            // Obj.
            var path = "/v1/files/list?prefix=" + Uri.EscapeDataString(prefix)
                     + (cursor != null ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
            var page = await ObjectStores.RetryAsync(async w =>
            {
                using var req = Req(HttpMethod.Get, path);
                using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
                if (!res.IsSuccessStatusCode) await ThrowFor(res, w.Token);
                var text = await res.Content.ReadAsStringAsync(w.Token);
                // A null body becomes an empty page with no cursor, which ends the walk.
                return JsonStore.Deserialize<ListPage>(text) ?? new ListPage();
            }, ct, 5);

            foreach (var o in page.Objects) yield return o;
            // An empty cursor ends paging the same way a missing one does.
            cursor = string.IsNullOrEmpty(page.Cursor) ? null : page.Cursor;
        } while (cursor != null);
    }

    private class ListPage
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public List<StoreObject> Objects { get; set; } = new();
        public string Cursor { get; set; }
    }
}

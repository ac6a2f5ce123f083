using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;
using static LanmeLia.Core.Files.ObjectStores;

namespace LanmeLia.Core.Files.Plain;

// One subclass per vendor, all sharing the same shape: an OAuth token, a
// root folder, and the optional dated archive. The subclass owns the API —
// path resolution, listing, upload, rename — because they genuinely differ;
// the rest is common.
//
// A cloud target is one place the backup keeps on the user's own account,
// so it has a root folder, a dated archive that can be purged, and a
// signed-in account to verify.
public abstract class CloudTarget : IPlainTarget
{
    protected readonly OAuthSession Auth;
    protected readonly string Folder;           // cleaned, "" = account root

    // The OAuth client registration, read once when the target is built.
    protected readonly OAuthApps Apps = OAuthApps.Current;

    protected CloudTarget(OAuthSession auth, string folder)
    {
        Auth = auth;
        // Cleaned once here, so subclasses can join Folder without re-checking it.
        Folder = CleanFolder(folder);
    }

    protected string Provider => DeviceFlow.ProviderName(Auth.Kind);

    public abstract string Label { get; }

    // ---- the contract a vendor fills in -------------------------------

    // Make sure the folder exists and can be written to. Creates it.
    public abstract Task CheckAsync(CancellationToken ct);

    // Everything currently under the root folder — active and archived —
    // with the account's own ids carried in Tag for a copy to reuse.
    public abstract IAsyncEnumerable<PlainRemote> ListAsync(CancellationToken ct);

    // Publish one file. `rel` is where it ends up; the provider folder,
    // timestamps and the dated archive are the vendor's business.
    public abstract Task PutAsync(string rel, string localPath, DateTime mtimeUtc,
        string archiveDay, Action<int> onBytes, CancellationToken ct);

    public abstract Task<int> PurgeArchiveAsync(DateTime olderThan, CancellationToken ct);

    // e-mail / name for the Test button.
    public abstract Task<string> AccountAsync(CancellationToken ct);

    // ---- paths --------------------------------------------------------

    // Trim the pitfalls the settings screen can produce: a typed "/" or
    // "\", a double slash or a dot segment.
    public static string CleanFolder(string folder)
    {
        // Null becomes "", and " /a\\b/./c/ " becomes "a/b/c". A ".." is dropped rather than
        // resolved, so "a/../b" becomes "a/b".
        var parts = (folder ?? "").Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            // A "." or ".." would escape the folder on vendors that
            // resolve paths server-side (path-based ids), and be an
            // invalid segment on the rest — drop them rather than guess.
            .Where(p => p != "." && p != "..");
        return string.Join('/', parts);               // "" = account root
    }

    protected static string DirOf(string rel)
    {
        int i = rel.LastIndexOf('/');
        // "a/b/c.txt" gives "a/b"; a name with no slash gives "".
        return i < 0 ? "" : rel[..i];
    }

    protected static string NameOf(string rel)
    {
        int i = rel.LastIndexOf('/');
        // "a/b/c.txt" gives "c.txt"; a name with no slash is returned whole.
        return i < 0 ? rel : rel[(i + 1)..];
    }

    /// <summary>
    /// An empty side adds no slash: Join("", "x") is "x".
    /// </summary>
    protected static string Join(string a, string b) =>
        a.Length == 0 ? b : b.Length == 0 ? a : a + "/" + b;

    // ISO-8601 UTC with millisecond precision — the form every one of the
    // three apis accepts for "last modified"
    protected static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);

    // --- the dated archive, one place the three vendors agree on ---

    // <root>/_lanmelia_old/<yyyy-MM-dd>/<rel dir>
    protected static string ArchivePath(string day, string relDir) =>
        Join("_lanmelia_old/" + day, relDir);

    // The purge's whole job in one rule: days before the cutoff's date are
    // removed, anything that isn't a day folder is left alone.
    protected static bool OlderDay(string name, DateTime olderThan) =>
        DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) && d < olderThan.Date;

    // ---- shared json / date helpers over the three apis ---------------

    protected static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) &&
        p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    // numeric property, tolerating the vendors' habit of sending sizes and
    // timestamps as strings
    protected static long Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return 0;
        // A fractional number fails TryGetInt64 and is not a string, so it yields 0, the same as a
        // missing property.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n)) return n;
        return p.ValueKind == JsonValueKind.String &&
               long.TryParse(p.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
            ? n : 0;
    }

    /// <summary>
    /// Text without an offset is taken as UTC. Unparsable text gives DateTime.MinValue.
    /// </summary>
    protected static DateTime Time(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : DateTime.MinValue;

    // JSON request body. Serialised once; the factory runs per attempt so
    // a retry gets a fresh content (a request can be sent once).
    protected static Func<StallWatch, HttpContent?> JsonBody(object body)
    {
        // Serialised when JsonBody is called, not when the request is sent, so later changes to
        // `body` are not picked up.
        string json = JsonSerializer.Serialize(body);
        return _ => new StringContent(json, Encoding.UTF8, "application/json");
    }

    // One HTTP call with the auth and retry rules every vendor shares: a
    // 401 retries once with a fresh token, anything else goes through the
    // ladder's transient handling, and the statuses in `accept` count as
    // answers rather than failures.
    protected sealed class Resp : IDisposable
    {
        public HttpStatusCode Status { get; init; }
        public JsonDocument? Json { get; init; }
        public string Location { get; init; } = "";
        public JsonElement Root => Json?.RootElement ?? default;
        public void Dispose() => Json?.Dispose();
    }

    protected Task<Resp> CallAsync(HttpMethod method, string url, Func<StallWatch, HttpContent?>? body,
        CancellationToken ct, bool auth = true, int[]? accept = null,
        Action<HttpRequestMessage>? headers = null)
    {
        return RetryAsync(async w =>
        {
            for (int attempt = 0; ; attempt++)
            {
                // Fetched per attempt, so the retry after Invalidate picks up a new token.
                string sentWith = auth ? await Auth.TokenAsync(w.Token) : "";
                using var req = new HttpRequestMessage(method, url);
                // The factory runs per attempt, so the 401 retry and the ladder's retries each get
                // unsent content.
                req.Content = body?.Invoke(w);
                if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sentWith);
                headers?.Invoke(req);
                using var res = await Client.SendAsync(req, w.Token);
                w.Touch();
                string text = await res.Content.ReadAsStringAsync(w.Token);
                int code = (int)res.StatusCode;

                // Only the first 401 retries, with a fresh token. A second 401 goes to FailAsync
                // and becomes SignInRequiredException. With auth off, every 401 goes straight
                // there.
                if (code == 401 && auth && attempt == 0)
                {
                    // Passes the token this attempt actually sent rather than whatever is current.
                    Auth.Invalidate(sentWith);
                    continue;
                }
                if (res.IsSuccessStatusCode || (accept != null && Array.IndexOf(accept, code) >= 0))
                {
                    JsonDocument? json = null;
                    // A body that is empty, not JSON-typed or malformed leaves Json null. Root is
                    // then a default element, which Str and Num read as "" and 0.
                    if (text.Length > 0 &&
                        (res.Content.Headers.ContentType?.MediaType?.Contains(
                            "json", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        try { json = JsonDocument.Parse(text); } catch (JsonException) { }
                    }
                    return new Resp { Status = res.StatusCode, Json = json,
                                      Location = res.Headers.Location?.ToString() ?? "" };
                }

                throw await FailAsync(res, text, w);
            }
        }, ct, 5);
    }

    // Turn a failed response into the exception the ladder can act on.
    private async Task<Exception> FailAsync(HttpResponseMessage res, string text, StallWatch w)
    {
        int code = (int)res.StatusCode;

        string message = "";
        string reason = "";
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                message = Str(err, "message");
                reason = Str(err, "code");
                if (err.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array &&
                    errs.GetArrayLength() > 0)
                    reason = Str(errs[0], "reason");          // google
            }
        }
        catch (JsonException) { }
        // No JSON message: up to the first 200 characters of the raw body. A JSON message is
        // capped at 300.
        if (message.Length == 0) message = text.Length > 200 ? text[..200] : text;
        if (message.Length > 300) message = message[..300];

        // full -> a containable quota message rather than a wedge; retrying
        // can't fix it.
        bool full = reason is "storageQuotaExceeded" or "quotaLimitReached" or "insufficientStorage";
        // Checked before 401, so a quota answer is never mistaken for a sign-in problem.
        if (full || code == (int)HttpStatusCode.InsufficientStorage)
            return new QuotaExceededException(
                L.F("{0} is full. Free up space or buy more storage from the provider, then run again.",
                    "{0} đã đầy. Hãy dọn bớt hoặc mua thêm dung lượng của nhà cung cấp rồi chạy lại.", Provider));

        // expired/revoked access -> one sign-in link the client surfaces
        // rather than the same failure every run.
        if (code == (int)HttpStatusCode.Unauthorized)
            return new SignInRequiredException(
                L.F("Sign in to {0} again — the saved sign-in is no longer accepted.",
                    "Hãy đăng nhập lại {0} — lần đăng nhập đã lưu không còn dùng được.", Provider));

        // throttled / unavailable -> honour the provider's own wait, then
        // let the ladder retry. A provider that sends no Retry-After delta
        // gets 5s when throttled, 2s when unavailable, capped at 30s.
        bool throttled = code == 429 ||
                         reason is "rateLimitExceeded" or "userRateLimitExceeded" or "activityLimitReached";
        if (throttled || code == (int)HttpStatusCode.ServiceUnavailable)
        {
            // Delta is null when Retry-After is an absolute date, so that form also gets the 5s or
            // 2s default. A Retry-After of 120s is cut to 30s.
            TimeSpan wait = res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(throttled ? 5 : 2);
            if (wait > TimeSpan.FromSeconds(30)) wait = TimeSpan.FromSeconds(30);
            // Touching on both sides keeps the deliberate wait from counting as a stall. A zero
            // delta skips the wait.
            if (wait > TimeSpan.Zero) { w.Touch(); await Task.Delay(wait, w.Token); w.Touch(); }
            // A throttling reason under another status, such as 403 with rateLimitExceeded, is
            // reported as 429, so the ladder sees a single throttling status.
            return new StoreHttpException(throttled ? HttpStatusCode.TooManyRequests : res.StatusCode,
                $"{Provider} {code}: {message}");
        }

        return new StoreHttpException(res.StatusCode, $"{Provider} {code}: {message}");
    }

    // ---- chunked upload, shared by graph and gdrive --------------------

    // Cache of folder-path -> id, because every file of a run usually
    // targets one of a handful of folders and re-resolving each would cost
    // several round trips per file.
    protected sealed class FolderCache
    {
        private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _map =
            new(StringComparer.Ordinal);

        // Callers of the same path share one resolution through the cached
        // Lazy. A faulted task must not stay cached: that would turn one
        // blip into a permanent failure, so it's forgotten on the way out.
        public async Task<string> GetAsync(string path, Func<string, Task<string>> resolve)
        {
            // GetOrAdd can run its factory more than once under contention, but only one Lazy is
            // stored, so resolve runs once per path and concurrent callers await the same task.
            Lazy<Task<string>>? lazy = _map.GetOrAdd(path, p => new Lazy<Task<string>>(() => resolve(p)));
            try { return await lazy.Value; }
            catch { _map.TryRemove(new KeyValuePair<string, Lazy<Task<string>>>(path, lazy)); throw; }
        }

        // a folder known to exist without a lookup (the one we just made)
        public void Seed(string path, string id) => _map.TryAdd(path, new Lazy<Task<string>>(() => Task.FromResult(id)));
    }

    // Open the working file for a sequential, asynchronous read. Other
    // processes may still read, write or delete it meanwhile; a file that
    // shrinks under the reader is caught by the upload's read loop.
    protected static FileStream OpenSource(string localPath)
    {
        // A buffer size of 1 turns off FileStream's own buffering, so reads land directly in the
        // rented chunk buffer.
        return new FileStream(localPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    // Upload `size` bytes from `src` in chunkSize slices with
    // `Content-Range: bytes from-to/size`, one after another. Every chunk
    // but the last must be answered with `midStatus`; the last answer is
    // handed to the caller, who then owns it.
    protected async Task<Resp> UploadChunksAsync(string sessionUrl, Stream src, long size, int chunkSize,
        int midStatus, Action<int> onBytes, CancellationToken ct)
    {
        // Rented rather than allocated per upload, and returned in `finally`
        // so a faulted or cancelled run leaks nothing.
        byte[] buf = ArrayPool<byte>.Shared.Rent(chunkSize);
        Resp? last = null;
        try
        {
            for (long done = 0; done < size;)
            {
                // With a 10 MiB file and 4 MiB chunks, the slices are 4, 4 and 2 MiB. The first is
                // sent as bytes 0-4194303/10485760, since `to` is inclusive. Rent may return a
                // larger array, but never more than want bytes of it are used.
                int want = (int)Math.Min(chunkSize, size - done);

                // A read may return fewer bytes than asked; keep reading
                // until the slice is full. Hitting the end early means the
                // file got shorter than it was when the upload started.
                int got = 0;
                while (got < want)
                {
                    int n = await src.ReadAsync(buf.AsMemory(got, want - got), ct);
                    if (n == 0)
                        throw new InvalidDataException(
                            L.T("the file changed while it was being copied", "tệp bị thay đổi trong lúc đang copy"));
                    got += n;
                }
                long from = done, to = done + want - 1;

                // the content reports its progress to the attempt's stall
                // watch, so a slow but moving chunk isn't taken for a stall
                last?.Dispose();
                // Sent with auth off: no bearer header is added, and a 401 is not retried with a
                // fresh token.
                last = await CallAsync(HttpMethod.Put, sessionUrl,
                    w => new ThrottledContent(new ReadOnlyMemory<byte>(buf, 0, want), NetLimits.Up, w)
                    {
                        Headers =
                        {
                            ContentType = new MediaTypeHeaderValue("application/octet-stream"),
                            ContentRange = new ContentRangeHeaderValue(from, to, size)
                        }
                    }, ct, auth: false, accept: [midStatus]);

                // A chunk whose call throws leaves done unchanged, and onBytes is never told about
                // it.
                done += want;                              // only after the answer
                onBytes(want);
            }

            // An empty file (size 0) never enters the loop and fails here with BadRequest. A last
            // answer still equal to midStatus means the server did not accept the upload as
            // complete.
            if (last == null || (int)last.Status == midStatus)
                throw new StoreHttpException(last?.Status ?? HttpStatusCode.BadRequest,
                    L.F("{0} did not confirm the upload", "{0} không xác nhận đã nhận đủ tệp", Provider));
            var final = last;
            // Cleared so the finally block does not dispose the response being returned.
            last = null;                                   // caller owns it
            return final;
        }
        finally
        {
            last?.Dispose();
            ArrayPool<byte>.Shared.Return(buf);
        }
    }
}

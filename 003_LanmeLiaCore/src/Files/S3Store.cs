/*
 * Signs each HTTP request to an S3-compatible bucket with AWS Signature Version 4 and maps the
 * responses onto object-store operations: plain and retention-locked puts, reads, existence
 * checks, deletes, key listings and version listings. Every operation calls Build inside its
 * ObjectStores.RetryAsync lambda, so each attempt gets a new request with its own timestamp and
 * the attempt's watch. That request goes through the shared ObjectStores.Client. Non-success
 * responses go to Fail, which throws a StoreHttpException carrying the S3 error code where one can
 * be read. The listings page through XML results using markers or continuation tokens.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// S3-compatible object store with hand-rolled AWS Signature V4 (no SDK dependency, AOT-friendly).
/// Works with AWS S3, Cloudflare R2, Backblaze B2 (S3 API), MinIO, Wasabi…
/// </summary>
public sealed class S3Store : IObjectStore
{
    /// <summary>
    /// After the constructor this always ends in "/", so its AbsolutePath is "/" or a base path
    /// ending in "/", which Build trims before appending the bucket.
    /// </summary>
    private readonly Uri _endpoint;
    /// <summary>
    /// Used in both the credential scope and the signing-key derivation, so it must match the
    /// region the store expects.
    /// </summary>
    private readonly string _region;
    private readonly string _bucket;
    /// <summary>
    /// The access key is trimmed but the secret is kept as given; the secret only seeds the first
    /// HMAC key in Build.
    /// </summary>
    private readonly string _access, _secret;

    public S3Store(string endpoint, string region, string bucket, string accessKey, string secretKey)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) throw new ArgumentException(L.T("S3 endpoint is required", "Thiếu địa chỉ S3 (endpoint)"));
        if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase)) endpoint = "https://" + endpoint;
        _endpoint = new Uri(endpoint.TrimEnd('/') + "/");
        _region = string.IsNullOrWhiteSpace(region) ? "auto" : region.Trim();
        _bucket = bucket.Trim();
        _access = accessKey.Trim();
        _secret = secretKey;
    }

    /// <summary>
    /// Percent-encodes in the Signature V4 way, byte by byte over UTF-8. Unreserved characters
    /// (letters, digits, '-', '_', '.', '~') are kept, and everything else becomes %XX with
    /// uppercase hex. For example "é" (bytes C3 A9) becomes "%C3%A9" and a space becomes "%20". '/'
    /// is encoded too, which is why Build splits keys on '/' first.
    /// </summary>
    private static string Enc(string s)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            // Only ASCII bytes can match the allowed ranges, so every byte of 0x80 or above is
            // percent-encoded.
            char c = (char)b;
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c is '-' or '_' or '.' or '~') sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Signature V4 wants lowercase hex, while Convert.ToHexString returns uppercase.
    /// </summary>
    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    /// <summary>
    /// Produces the canonical request, the string to sign and the derived signing key, then returns
    /// a request whose path, query and headers are exactly the ones that were signed. The payload
    /// hash covers the whole body, or the empty-array hash when there is none. Headers passed in
    /// amz are lowercased, trimmed and signed, and they override a default of the same name.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod method, string key, SortedDictionary<string, string>? query, byte[]? body,
        StallWatch? watch = null, IDictionary<string, string>? amz = null)
    {
        // path-style URL: /bucket/key
        string canonUri = _endpoint.AbsolutePath.TrimEnd('/') + "/" + Enc(_bucket) +
            (key.Length > 0 ? "/" + string.Join('/', key.Split('/').Select(Enc)) : "");
        // The query is an ordinal SortedDictionary, so its pairs already come in the byte order
        // canonical queries need. An empty value yields "versions=", the canonical form of a bare
        // subresource.
        string canonQuery = query == null ? "" : string.Join('&', query.Select(kv => Enc(kv.Key) + "=" + Enc(kv.Value)));
        // Both date strings come from one timestamp, so the x-amz-date header and the scope date
        // cannot disagree across midnight.
        var now = DateTime.UtcNow;
        string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string payloadHash = Hex(SHA256.HashData(body ?? Array.Empty<byte>()));
        string host = _endpoint.IsDefaultPort ? _endpoint.Host : $"{_endpoint.Host}:{_endpoint.Port}";

        // Ordinal order on lowercase names gives the header order that both the canonical headers
        // and SignedHeaders require.
        var signed = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = host,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate,
        };
        if (amz != null)
            foreach (var kv in amz) signed[kv.Key.ToLowerInvariant()] = kv.Value.Trim();
        // Each header line ends in "\n", and the canonical request adds one more, which gives the
        // blank line the format expects before the signed-header list.
        string canonHeaders = string.Concat(signed.Select(kv => kv.Key + ":" + kv.Value + "\n"));
        string signedHeaders = string.Join(';', signed.Keys);

        string canonicalRequest = $"{method.Method}\n{canonUri}\n{canonQuery}\n{canonHeaders}\n{signedHeaders}\n{payloadHash}";
        string scope = dateStamp + "/" + _region + "/s3/aws4_request";
        string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" +
            Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        // The key chain runs the date through HMAC with "AWS4"+secret, then the region, "s3" and
        // "aws4_request". A wrong region or secret only shows up as a signature mismatch from the
        // server.
        byte[] kDate = Hmac(Encoding.UTF8.GetBytes("AWS4" + _secret), dateStamp);
        byte[] kRegion = Hmac(kDate, _region);
        byte[] kService = Hmac(kRegion, "s3");
        byte[] kSigning = Hmac(kService, "aws4_request");
        string signature = Hex(Hmac(kSigning, stringToSign));

        // The URL is built from the same host and canonical path strings, so what is sent matches
        // what was signed.
        string url = _endpoint.Scheme + "://" + host + canonUri + (canonQuery.Length > 0 ? "?" + canonQuery : "");
        var req = new HttpRequestMessage(method, url);
        // host is skipped because HttpClient sets the Host header itself from the URL, and that
        // value equals the signed one.
        foreach (var kv in signed)
            if (kv.Key != "host") req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        req.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={_access}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        // Only requests with a body get content, wrapped in ThrottledContent with NetLimits.Up and
        // the attempt's watch. Content-Type is not signed, so setting it after signing is allowed.
        if (body != null)
        {
            req.Content = new ThrottledContent(body, NetLimits.Up, watch);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }
        return req;
    }

    /// <summary>A non-2xx S3 response, with the S3 error code lifted out of the body so callers can
    /// tell a normal condition (eg a conditional-create conflict) from a real failure.</summary>
    private static async Task Fail(HttpResponseMessage res, CancellationToken ct)
    {
        string xml = "";
        // Reading or parsing may fail, as with an empty body or non-XML text. Both failures are
        // swallowed so that the status code alone still produces an exception, with an empty code.
        try { xml = await res.Content.ReadAsStringAsync(ct); } catch { }
        string code = "";
        try { code = XDocument.Parse(xml).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value ?? ""; }
        catch { }
        // A 403 gets a message about keys and permissions and leaves Code unset. Every other
        // status sets Code for callers to test.
        if (res.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new StoreHttpException(res.StatusCode, L.F(
                "S3 refused access ({0}) — check access key, secret key and bucket permissions",
                "S3 từ chối truy cập ({0}) — kiểm tra access key, secret key và quyền trên bucket", code));
        throw new StoreHttpException(res.StatusCode, $"S3 {(int)res.StatusCode} {code}") { Code = code };
    }

    /// <summary>One version of an object — S3-compatible <c>ListObjectVersions</c> row.</summary>
    public record ObjectVersion(string Key, string VersionId, bool DeleteMarker, DateTime Modified);

    /// <summary>Every version and delete marker of every object under <paramref name="prefix"/>,
    /// paging until the listing stops being truncated.
    ///
    /// An empty list means "this bucket can't be enumerated that way" (not a versioning listing,
    /// an S3 error, an unreadable response): the caller then keeps the entry rather than guess.</summary>
    public async Task<List<ObjectVersion>> ListVersionsAsync(string prefix, CancellationToken ct)
    {
        var found = new List<ObjectVersion>();
        string? keyMarker = null, verMarker = null;
        // Only StoreHttpException and XmlException are turned into an empty list. Cancellation and
        // any other exception reach the caller.
        try
        {
            do
            {
                var q = new SortedDictionary<string, string>(StringComparer.Ordinal)
                {
                    ["versions"] = "", ["prefix"] = prefix, ["max-keys"] = "1000",
                };
                if (keyMarker != null) q["key-marker"] = keyMarker;
                if (verMarker != null) q["version-id-marker"] = verMarker;
                // Each page gets up to three attempts. Parsing happens outside the retry, so a
                // malformed body is not retried and is caught below as an XmlException.
                XElement root = XDocument.Parse(await ObjectStores.RetryAsync(async w =>
                {
                    using var req = Build(HttpMethod.Get, "", q, null);
                    using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
                    if (!res.IsSuccessStatusCode) await Fail(res, w.Token);
                    return await res.Content.ReadAsStringAsync(w.Token);
                }, ct, attempts: 3)).Root!;
                // Returning a new list here also drops whatever earlier pages had collected.
                if (root.Name.LocalName != "ListVersionsResult") return new List<ObjectVersion>();   // not a versioning listing
                foreach (var v in root.Elements().Where(e => e.Name.LocalName is "Version" or "DeleteMarker"))
                {
                    string? key = ChildValue(v, "Key"), vid = ChildValue(v, "VersionId");
                    // Entries lacking a key or a version id are skipped, because they could not be
                    // fetched by version later.
                    if (key == null || string.IsNullOrEmpty(vid)) continue;
                    // A missing or unparsable LastModified leaves Modified at DateTime.MinValue
                    // instead of failing the listing.
                    DateTime.TryParse(ChildValue(v, "LastModified"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt);
                    found.Add(new ObjectVersion(key, vid, v.Name.LocalName == "DeleteMarker", dt));
                }
                // Paging stops when IsTruncated is not "true", or when it is but NextKeyMarker is
                // missing. A missing NextVersionIdMarker just leaves that parameter off the next
                // request.
                if (ChildValue(root, "IsTruncated") == "true")
                {
                    keyMarker = ChildValue(root, "NextKeyMarker");
                    verMarker = ChildValue(root, "NextVersionIdMarker");
                }
                else break;
            } while (!string.IsNullOrEmpty(keyMarker));
        }
        catch (Exception ex) when (ex is StoreHttpException or System.Xml.XmlException)
        {
            return new List<ObjectVersion>();   // unknown ≠ "nothing there" — caller keeps the entry
        }
        return found;
    }

    /// <summary>One specific retained version of an object — used to fetch the bytes of a version a
    /// plain read can no longer return.</summary>
    public Task<byte[]?> GetVersionAsync(string key, string versionId, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            // versionId goes into the signed query. A 404 maps to null, as in GetAsync.
            var q = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["versionId"] = versionId };
            using var req = Build(HttpMethod.Get, key, q, null);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            if (!res.IsSuccessStatusCode) await Fail(res, watch.Token);
            return await NetIo.ReadAllAsync(res, NetLimits.Down, watch, watch.Token);
        }, ct);

    /// <summary>
    /// A plain overwrite. Returning true only gives RetryAsync a result type; failures surface as
    /// exceptions from Fail.
    /// </summary>
    public Task PutAsync(string key, byte[] data, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            using var req = Build(HttpMethod.Put, key, null, data, watch);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (!res.IsSuccessStatusCode) await Fail(res, watch.Token);
            return true;
        }, ct);

    /// <summary>
    /// Both Object Lock headers are passed through Build's amz argument, so they are signed and
    /// sent. ToUniversalTime treats an Unspecified DateTime as local time before formatting.
    /// </summary>
    public Task PutLockedAsync(string key, byte[] data, DateTime retainUntilUtc, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            // ISO-8601 for the retain-until date is mandatory here (MinIO rejects legacy RFC 2822 with "malformed date").
            var headers = new Dictionary<string, string>
            {
                ["x-amz-object-lock-mode"] = "COMPLIANCE",
                ["x-amz-object-lock-retain-until-date"] =
                    retainUntilUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
            using var req = Build(HttpMethod.Put, key, null, data, watch, headers);
            // Content is never null here because data was passed as the body. Content-MD5 is added
            // after signing, so it is not in SignedHeaders, and it is computed from the same
            // bytes.
            req.Content!.Headers.ContentMD5 = MD5.HashData(data);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (!res.IsSuccessStatusCode) await Fail(res, watch.Token);
            return true;
        }, ct);

    /// <summary>Whether the bucket has Object Lock configured (scheme 4). S3-compatible stores that
    /// don't implement the config endpoint (e.g., R2) get <see cref="HttpStatusCode.NotFound"/> — treated
    /// as "not enabled" because those providers don't support Object Lock at all. Returns null when the
    /// config cannot be read at all (e.g., 403 from R2 API tokens that lack bucket-config read permission).</summary>
    public async Task<bool?> ObjectLockEnabledAsync(CancellationToken ct)
    {
        // Two attempts; any failure other than cancellation becomes null (unknown).
        try
        {
            return await ObjectStores.RetryAsync<bool?>(async w =>
            {
                var q = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["object-lock"] = "" };
                using var req = Build(HttpMethod.Get, "", q, null);
                using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
                // The body is read before the status checks because the 404 answer depends on its
                // text.
                var body = await res.Content.ReadAsStringAsync(w.Token);
                // S3-compatible providers without the Lock-config API return 404 +
                // ObjectLockConfigurationNotFound — that is the definitive answer there.
                if (res.StatusCode == HttpStatusCode.NotFound &&
                    body.Contains("ObjectLockConfigurationNotFound", StringComparison.Ordinal)) return false;
                if (!res.IsSuccessStatusCode) return null;   // 403 (token lacks config-read), store outage: unknown, not "off"
                try
                {
                    // The result is true only if some element anywhere is named ObjectLockEnabled
                    // with the exact value "Enabled". A 200 response without such an element
                    // yields false.
                    return XDocument.Parse(body).Descendants().Any(e =>
                        e.Name.LocalName == "ObjectLockEnabled" && e.Value == "Enabled");
                }
                catch { return null; }
            }, ct, attempts: 2);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Request failed after retries — unknown, not "off".
            return null;
        }
    }

    /// <summary>
    /// A 404 becomes null so callers can tell a missing key from a failure. Other statuses throw
    /// through Fail inside the retry.
    /// </summary>
    public Task<byte[]?> GetAsync(string key, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            using var req = Build(HttpMethod.Get, key, null, null);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            if (!res.IsSuccessStatusCode) await Fail(res, watch.Token);
            return await NetIo.ReadAllAsync(res, NetLimits.Down, watch, watch.Token);
        }, ct);

    /// <summary>
    /// HEAD responses carry no body, so Fail has no error code to report for them.
    /// </summary>
    public Task<bool> ExistsAsync(string key, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            using var req = Build(HttpMethod.Head, key, null, null);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            if (!res.IsSuccessStatusCode) await Fail(res, watch.Token);
            return true;
        }, ct);

    /// <summary>
    /// A 404 counts as success, so deleting a missing key, or repeating a delete whose first
    /// attempt succeeded, does not throw.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken ct) =>
        ObjectStores.RetryAsync(async watch =>
        {
            using var req = Build(HttpMethod.Delete, key, null, null);
            using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watch.Token);
            if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.NotFound) await Fail(res, watch.Token);
            return true;
        }, ct);

    /// <summary>
    /// Uses ListObjectsV2 ("list-type"="2") in pages of up to 1000 keys and yields objects as each
    /// page is parsed, so callers can stop early. Unlike ListVersionsAsync, HTTP and XML errors
    /// reach the caller.
    /// </summary>
    public async IAsyncEnumerable<StoreObject> ListAsync(string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? token = null;
        do
        {
            var q = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["list-type"] = "2", ["prefix"] = prefix, ["max-keys"] = "1000",
            };
            if (token != null) q["continuation-token"] = token;
            XElement root = XDocument.Parse(await ObjectStores.RetryAsync(async w =>
            {
                using var req = Build(HttpMethod.Get, "", q, null);
                using var res = await ObjectStores.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, w.Token);
                if (!res.IsSuccessStatusCode) await Fail(res, w.Token);
                return await res.Content.ReadAsStringAsync(w.Token);
            }, ct)).Root!;
            foreach (var c in root.Elements().Where(e => e.Name.LocalName == "Contents"))
            {
                string? key = c.Elements().FirstOrDefault(e => e.Name.LocalName == "Key")?.Value;
                string? size = c.Elements().FirstOrDefault(e => e.Name.LocalName == "Size")?.Value;
                // A Contents entry without a Key is skipped. A missing or unparsable Size is
                // reported as 0.
                if (key != null) yield return new StoreObject(key, long.TryParse(size, out var s) ? s : 0);
            }
            bool truncated = root.Elements().FirstOrDefault(e => e.Name.LocalName == "IsTruncated")?.Value == "true";
            token = root.Elements().FirstOrDefault(e => e.Name.LocalName == "NextContinuationToken")?.Value;
            // Stopping when a page is truncated but has no token prevents a request without a
            // token, which would start again from the first page.
            if (!truncated || string.IsNullOrEmpty(token)) break;
        } while (true);
    }

    /// <summary>
    /// Matches by local name so the S3 XML namespace does not matter. Returns the first direct
    /// child only, or null if there is none.
    /// </summary>
    internal static string? ChildValue(XElement e, string n) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value;
}

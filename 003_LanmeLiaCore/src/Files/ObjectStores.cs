using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanmeLia.Core.Net;
using static LanmeLia.Core.Services.L;
using static LanmeLia.Core.Net.NetIo;

namespace LanmeLia.Core.Files;

/// <summary>An object held in a remote store.</summary>
public record StoreObject(string Key, long Size);

/// <summary> The cloud's free-plan storage cap is hit; healthy until the user upgrades. </summary>
public class QuotaExceededException(string message) : Exception(message);

/// <summary> Not entitled to use the cloud bucket at all (free account / canceled) — a real failure. </summary>
public class NotEntitledException(string message) : Exception(message);

/// <summary> Object store factory and shared retry logic. </summary>
public static class ObjectStores
{
    /// <summary>
    /// No overall deadline, so long transfers aren't cut off; stalls are caught per attempt through
    /// StallWatch instead.
    /// </summary>
    static readonly HttpClient Http = new(NetIo.NewHandler()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);

    internal static HttpClient Client => Http;

    public static IObjectStore Create(StoreConfig cfg, string cloudBaseUrl, string cloudToken)
    {
        if (cfg.IsPlain) throw new InvalidOperationException("plain-copy destinations are not object stores");
        // Every kind other than S3 goes to the cloud store.
        IObjectStore s = cfg.Kind != StoreKind.S3
            ? new CloudFilesStore(cloudBaseUrl, cloudToken)
            : new S3Store(cfg.Endpoint, cfg.Region, cfg.Bucket, cfg.AccessKey, Services.Secret.Unprotect(cfg.SecretProtected));
        // " /pc1/ " becomes "pc1/"; an empty or slash-only prefix leaves the store unwrapped.
        string prefix = (cfg.Prefix ?? "").Trim().Trim('/');
        return prefix.Length > 0 ? new PrefixedStore(s, prefix + "/") : s;
    }

    internal static async Task<T> RetryAsync<T>(Func<StallWatch, Task<T>> op, CancellationToken ct, int attempts = 5)
    {
        for (int i = 1; ; i++)
        {
            // A fresh watch per attempt, so each retry gets the full stall budget.
            using var watch = new StallWatch(ct, StallTimeout);
            try { return await op(watch); }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                if (i >= attempts) throw new StoreUnreachableException(
                    ex is OperationCanceledException ? Services.L.T("the connection stalled", "kết nối đứng hình") : ex.Message, ex);
                // Jittered exponential backoff: the base is 1, 2, 4, 8 s for attempts 1–4, scaled
                // by 0.5–1.5, so attempt 2 waits 1–3 s. The 20 s cap only applies when more than
                // six attempts are allowed.
                var delay = TimeSpan.FromSeconds(Math.Min(20, Math.Pow(2, i - 1)) * (0.5 + Random.Shared.NextDouble()));
                await Task.Delay(delay, ct);
            }
        }
    }

    static bool IsTransient(Exception ex, CancellationToken ct)
    {
        // A caller cancellation is never retried or wrapped. An OperationCanceledException while
        // ct is still live comes from the stall watch and is retried.
        if (ct.IsCancellationRequested) return false;
        return ex is HttpRequestException or OperationCanceledException or IOException or System.Net.Sockets.SocketException
            || (ex is StoreHttpException sh && ((int)sh.Status >= 500 || sh.Status == HttpStatusCode.TooManyRequests || sh.Status == HttpStatusCode.RequestTimeout));
    }
}

/// <summary> A failed store call. <see cref="Status"/> is the HTTP code; <see cref="Code"/> lets callers
/// distinguish quota (healthy) from not-entitled (bad) — some servers answer both with 403. </summary>
public class StoreHttpException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public string Code { get; init; } = "";
}

/// <summary>Transparently namespaces an inner store under a key prefix (per-machine cloud folders).</summary>
internal sealed class PrefixedStore(IObjectStore inner, string prefix) : IObjectStore
{
    readonly IObjectStore _inner = inner;
    readonly string _prefix = prefix;

    public Task PutAsync(string key, byte[] data, CancellationToken ct) => _inner.PutAsync(_prefix + key, data, ct);
    public Task<byte[]?> GetAsync(string key, CancellationToken ct) => _inner.GetAsync(_prefix + key, ct);
    public Task<bool> ExistsAsync(string key, CancellationToken ct) => _inner.ExistsAsync(_prefix + key, ct);
    public Task DeleteAsync(string key, CancellationToken ct) => _inner.DeleteAsync(_prefix + key, ct);
    public async IAsyncEnumerable<StoreObject> ListAsync(string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var o in _inner.ListAsync(_prefix + prefix, ct))
            yield return o with { Key = o.Key.StartsWith(_prefix) ? o.Key[_prefix.Length..] : o.Key };
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace LanmeLia.Core.Net;

/// <summary>
/// A shared limiter for a whole transfer direction. Every stream takes its share
/// through Wait(), so the cap holds no matter how many workers are running,
/// which is what "upload speed for the network" actually means. Bursts of up
/// to a quarter second so small responses don't pay for the lock.
/// </summary>
public sealed class RateLimiter
{
    private readonly object _gate = new();
    /// <summary>
    /// Can go negative: a caller that takes more than is banked leaves a debt that later callers
    /// also wait out, which is how concurrent streams queue behind each other.
    /// </summary>
    private long _rate;             // bytes/second, 0 = unlimited
    private double _tokens;
    private long _last = Stopwatch.GetTimestamp();

    public long BytesPerSecond
    {
        // Read without the lock. The setter writes under _gate, and Interlocked makes this 64-bit
        // read atomic.
        get => Interlocked.Read(ref _rate);
        set
        {
            lock (_gate)
            {
                _rate = Math.Max(0, value);
                // Lowering the cap also shrinks what is banked. Going from 4 MiB/s to 100 KiB/s
                // cuts up to 1 MiB of saved tokens to 25,600, so the old burst can't leak through.
                _tokens = Math.Min(_tokens, Burst(_rate));
            }
        }
    }

    public bool Active => BytesPerSecond > 0;

    /// Slice for streams that write directly: about a tenth of a second of
    /// traffic, clamped.
    public int SliceSize
    {
        get
        {
            long r = BytesPerSecond;
            // At 1 MiB/s, r/10 is 104,857, which clamps to 65,536. At 100 KiB/s it is 10,240. It
            // is never above 64 KiB, the read buffer size in ReadAllAsync.
            return r > 0 ? (int)Math.Clamp(r / 10, 2 * 1024, 64 * 1024) : 64 * 1024;
        }
    }

    /// <summary>
    /// The burst is a quarter second of traffic and never under 4,096 bytes: 1 MiB/s allows 262,144
    /// bytes, and 8 KiB/s still allows 4,096.
    /// </summary>
    private static double Burst(long rate) => Math.Max(rate / 4.0, 4096);

    /// Takes bytes out of the bucket and waits out the overdraft. Granted in
    /// chunks by callers so a big stream doesn't monopolise the pipe.
    public ValueTask WaitAsync(int bytes, CancellationToken ct)
    {
        if (bytes <= 0) return ValueTask.CompletedTask;
        double wait;
        lock (_gate)
        {
            long rate = _rate;
            if (rate <= 0) return ValueTask.CompletedTask;
            long now = Stopwatch.GetTimestamp();
            // Refills by elapsed time at the current rate, capped at the burst, so an idle minute
            // banks no more than a quarter second.
            _tokens = Math.Min(Burst(rate),
                _tokens + (now - _last) * (double)rate / Stopwatch.Frequency);
            _last = now;
            _tokens -= bytes;
            // Seconds until the debt is repaid: 10,240 bytes owed at 102,400 bytes/s is a 0.1 s
            // wait.
            wait = _tokens >= 0 ? 0 : -_tokens / rate;
        }
        // Sleeps happen outside the lock. A wait under a millisecond isn't worth a timer. A single
        // wait stops at 30 s, and the rest of the debt stays on the bucket for the next caller.
        return wait > 0.001
            ? new ValueTask(Task.Delay(TimeSpan.FromSeconds(Math.Min(wait, 30)), ct))
            : ValueTask.CompletedTask;
    }
}

/// The two directions, shared by every transfer in the process.
public static class NetLimits
{
    public static readonly RateLimiter Up = new();
    public static readonly RateLimiter Down = new();

    /// kbps 0 = unlimited (and the schedule can't override that to something
    /// slower); non-zero applies only inside the window, which may wrap
    /// midnight, so a 22:00-06:00 cap keeps the evening backups honest.
    public static void Apply(int kbps, string from, string to)
    {
        // Multiplied as long so a large kbps can't overflow int: 500 kbps is 512,000 bytes/s.
        long bps = kbps <= 0 ? 0 : kbps * 1024L;
        // Outside the window the cap lifts entirely rather than dropping to some lower rate.
        if (bps > 0 && !InWindow(DateTime.Now.TimeOfDay, from, to)) bps = 0;
        // Written only on change, because the setter takes the lock and trims banked tokens.
        if (Up.BytesPerSecond != bps) Up.BytesPerSecond = bps;
        if (Down.BytesPerSecond != bps) Down.BytesPerSecond = bps;
    }

    public static bool InWindow(TimeSpan now, string from, string to)
    {
        if (!TimeSpan.TryParse(from, out var a) || !TimeSpan.TryParse(to, out var b)
            || a == b)
            return true;  // empty or degenerate window = always on
        // The end is exclusive. With 22:00-06:00, 23:00 and 05:59 are inside; 06:00 and 12:00 are
        // not.
        return a < b ? now >= a && now < b : now >= a || now < b;
    }
}

/// Cancels unless something arrives: a TCP link severed in the middle of a body
/// costs no CPU and no memory, so it would otherwise hold the run until an
/// outer timeout. Every received slice calls Touch().
public sealed class StallWatch : IDisposable
{
    private readonly CancellationTokenSource _cts;
    private readonly TimeSpan _idle;

    public StallWatch(CancellationToken outer, TimeSpan idle)
    {
        _idle = idle;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // The idle clock starts now, so a request that never gets its first byte is also
        // cancelled.
        _cts.CancelAfter(idle);
    }

    public CancellationToken Token => _cts.Token;

    public void Touch()
    {
        // Restarts the countdown. Touch may race Dispose, hence the swallowed exception. Once the
        // token has fired, a Touch does not revive it.
        try { _cts.CancelAfter(_idle); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => _cts.Dispose();
}

/// An upload body that trickles out slice by slice: the server reads at exactly
/// the cap, so kernel buffers never jump ahead of the limiter and the cap holds
/// even for large parts. Streams straight from the source memory; ToArray
/// would cost another copy per in-flight upload.
public sealed class ThrottledContent : HttpContent
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly RateLimiter _limiter;
    private readonly StallWatch? _watch;

    public ThrottledContent(ReadOnlyMemory<byte> data, RateLimiter limiter, StallWatch? watch = null)
    {
        _data = data;
        _limiter = limiter;
        _watch = watch;
        Headers.ContentLength = data.Length;  // real length even while paused
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
    {
        int sent = 0;
        while (sent < _data.Length)
        {
            // slice granularity also re-reads the limit, so an edit lands
            // inside the current part, not at the next one
            int n = Math.Min(_limiter.SliceSize, _data.Length - sent);
            // The share is taken before the write, so no slice leaves ahead of its budget.
            await _limiter.WaitAsync(n, ct);
            await stream.WriteAsync(_data.Slice(sent, n), ct);
            sent += n;
            // Progress, however slow, keeps the stall timer from firing.
            _watch?.Touch();
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _data.Length;
        // A known length lets the request go out with Content-Length rather than chunked encoding.
        return true;
    }
}

/// Shared transport plumbing. One SocketsHttpHandler per job: internally
/// synchronised for concurrent use, and one per part would mean a separate TLS
/// handshake for every chunk.
public static class NetIo
{
    /// Connects within 15 seconds, keeps up to 64 connections per server,
    /// drops idle ones after 30 seconds and recycles every connection after
    /// five minutes.
    public static SocketsHttpHandler NewHandler() => new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.None,
        MaxConnectionsPerServer = 64,
    };

    /// Throttled, stall-cancellable read of a response body. Reads count
    /// against the download cap; without it a restore drill saturates the link.
    public static async Task<byte[]> ReadAllAsync(HttpResponseMessage res,
        RateLimiter limiter, StallWatch? watch, CancellationToken ct,
        long maxBytes = 256 * 1024 * 1024)
    {
        // With no declared length the up-front check is skipped, and only the per-read check
        // applies.
        long? len = res.Content.Headers.ContentLength;
        // every caller parses the buffer afterwards; a bigger answer is a
        // broken or hostile server, not data, so cap it up front
        if (len > maxBytes) throw new IOException("response too large");
        await using var s = await res.Content.ReadAsStreamAsync(ct);
        // Presized from the declared length, so a body of exactly that length fills the buffer and
        // is returned without a copy.
        using var ms = new MemoryStream(len > 0 ? (int)len.Value : 0);
        var buf = new byte[65536];
        int n;
        // Reads at most one slice, which never exceeds the 64 KiB buffer.
        while ((n = await s.ReadAsync(buf.AsMemory(0, limiter.SliceSize), ct)) > 0)
        {
            // a body over its declared length (or any body with no declared
            // length) cannot grow the buffer without bound
            if (ms.Length + n > maxBytes) throw new IOException("response too large");
            ms.Write(buf, 0, n);
            watch?.Touch();
            // Charged after the bytes arrive; the pause holds back the next read.
            await limiter.WaitAsync(n, ct);
        }
        // hand back the buffer itself when it is exactly full, otherwise a
        // trimmed copy
        return ms.TryGetBuffer(out var b) && b.Count == b.Array!.Length
            ? b.Array : ms.ToArray();
    }
}

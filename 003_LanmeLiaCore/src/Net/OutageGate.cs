using LanmeLia.Core.Services;

namespace LanmeLia.Core.Net;

/// Actual connectivity loss (DNS, refused, route gone, timeout) does not mean
/// the storage is gone; ending the run there just forces waiting for the next
/// schedule, which on a laptop or a low-bandwidth link can be most of a day.
/// This gate is shared by all transfer paths of a run: the first connection-
/// level failure starts a probe loop under one budget, and every other path
/// pauses behind the same probe instead of failing on its own. Only true
/// connection loss is absorbed; other storage errors propagate and keep
/// working as before.
public sealed class OutageGate
{
    private readonly object _gate = new();
    private readonly Func<CancellationToken, Task> _probe;
    private readonly TimeSpan _max;
    private readonly Action<string>? _status;
    /// <summary>
    /// The probe loop of the outage in progress. Every path caught in that outage awaits this same
    /// task.
    /// </summary>
    private Task? _waiting;

    public OutageGate(Func<CancellationToken, Task> probe, TimeSpan maxOutage,
        Action<string>? status = null)
    {
        _probe = probe;
        _max = maxOutage;
        _status = status;
    }

    public int Outages { get; private set; }
    public TimeSpan TotalWaited { get; private set; }

    /// Awaitable by any number of paths. If an outage is already being waited
    /// out the caller simply shares it; a fresh outage after a healed one gets
    /// its own full budget.
    public Task WaitAsync(Exception cause, CancellationToken ct)
    {
        lock (_gate)
        {
            // A completed loop is not reused, whether it healed or ran out of budget. The next
            // failure starts a fresh loop with a fresh budget.
            if (_waiting is null || _waiting.IsCompleted)
            {
                // Counts probe loops started, not the paths that joined them.
                Outages++;
                // The loop runs under the first caller's token, so cancelling that caller ends the
                // wait for everyone sharing it.
                _waiting = ProbeLoopAsync(cause, ct);
            }
            // Each caller's own token only stops its own waiting.
            return _waiting.WaitAsync(ct);
        }
    }

    private async Task ProbeLoopAsync(Exception cause, CancellationToken ct)
    {
        DateTime started = DateTime.UtcNow;
        AppLog.Warn(L.F("Storage unreachable ({0}) — pausing all transfers and waiting for the network",
            "Không tới được kho ({0}) — tạm dừng mọi luồng truyền, chờ có mạng lại", Short(cause)), "net");
        try
        {
            // Probes come after 5, 10, 20 and 40 seconds, then every 60 seconds.
            int delay = 5;
            while (true)
            {
                var out_ = DateTime.UtcNow - started;
                // Checked before each sleep, so the real wait can overrun the budget by up to one
                // delay plus one probe.
                if (out_ > _max)
                    throw new StoreUnreachableException(L.F(
                        "No connection to the storage for {0} minutes — progress is saved, the next run continues from here",
                        "Mất kết nối tới kho {0} phút — tiến độ đã lưu, lượt sau chạy tiếp từ đây", (int)out_.TotalMinutes), cause);
                _status?.Invoke(L.F("Network lost — retrying in {0}s (waiting {1} min)",
                    "Mất kết nối — thử lại sau {0} giây (đã chờ {1} phút)", delay, (int)out_.TotalMinutes));
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                try
                {
                    await _probe(ct);
                    AppLog.Ok(L.F("Storage reachable again after {0}s — resuming",
                        "Đã tới được kho sau {0} giây — chạy tiếp", (int)(DateTime.UtcNow - started).TotalSeconds), "net");
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation is passed on, not counted as the network still being down.
                    throw;
                }
                catch (Exception)
                {
                    // still dark: back off up to a minute between probes so a
                    // day-long outage costs one DNS/TLS attempt a minute
                    delay = Math.Min(60, delay * 2);
                }
            }
        }
        finally
        {
            // Accrued in finally, so outages that ran out of budget or were cancelled also count.
            TotalWaited += DateTime.UtcNow - started;
        }
    }

    private static string Short(Exception e)
    {
        var m = (e.InnerException ?? e).Message;
        // Only the first 160 characters go into the log line.
        return m.Length <= 160 ? m : m[..160];
    }

    /// One whole attempt (a part archive, a manifest) runs under the gate: a
    /// mid-flight loss restarts the work from zero after the network recovers
    /// rather than failing the run. Payloads are immutable, so a half-uploaded
    /// part is simply overwritten.
    public async Task<T> RunAsync<T>(Func<Task<T>> op, CancellationToken ct)
    {
        while (true)
        {
            // op is re-run from the start each time. If the gate's budget runs out, its exception
            // is thrown from the catch block and leaves the loop.
            try { return await op(); }
            catch (StoreUnreachableException e) when (!ct.IsCancellationRequested)
            {
                await WaitAsync(e, ct);
            }
        }
    }
}

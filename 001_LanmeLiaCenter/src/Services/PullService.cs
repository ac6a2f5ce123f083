using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>
/// Mode 2 (the Center calls the Agent): every minute, and at once when the UI asks, hands each
/// confirmed Agent its plan and queued commands, takes its status back, then pulls the backups
/// waiting in its spool. Agents that call in (mode 1) are served by the heartbeat route instead.
/// </summary>
public class PullService : BackgroundService
{
    private const int Slice = 8 * 1024 * 1024;

    private readonly CenterRuntime _rt;
    private readonly IngestService _ingest;
    private readonly LicenseService _license;
    private readonly SignedClient _client;
    // The sync exchange and the spool pull each run once per Agent at a time; the UI's sync must
    // not wait behind a pull of several gigabytes.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _syncing = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _pulling = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _wake = new(0);

    public PullService(CenterRuntime rt, IngestService ingest, LicenseService license)
    {
        _rt = rt; _ingest = ingest; _license = license;
        _client = new SignedClient(rt.Identity, TimeSpan.FromSeconds(30));
    }

    private static bool Pulled(AgentRecord a) =>
        a is { Mode: ConnectionMode.CenterCallsAgent, Confirmed: true } && !string.IsNullOrEmpty(a.AgentUrl);

    /// <summary>Deliver the plan and queued commands now. Throws when the Agent cannot be reached;
    /// does nothing for an Agent that calls in, whose commands wait for its next heartbeat. The
    /// spool is pulled afterwards by the background loop.</summary>
    public async Task SyncNowAsync(string agentId, CancellationToken ct = default)
    {
        var a = _rt.GetAgent(agentId);
        if (a == null || !Pulled(a)) return;
        await SyncAsync(a, ct);
        _wake.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            var agents = _rt.Agents.Where(Pulled).ToList();
            try
            {
                await Parallel.ForEachAsync(agents,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(_rt.Config.PullParallel, 1, 32), CancellationToken = ct },
                    async (a, t) =>
                    {
                        var before = a.LastLinkError;
                        try
                        {
                            await SyncAsync(a, t);
                            // Same rule as the upload route, which answers 402: nothing is
                            // received while the licence has expired.
                            if (!_license.Expired) await PullSpoolAsync(a, t);
                        }
                        catch (Exception e) when (!t.IsCancellationRequested)
                        {
                            // Logged when the error changes; the Agent page shows it all the time.
                            if (before != e.Message)
                                AppLog.Warn(L.F("{0}: cannot reach the Agent: {1}", "{0}: không gọi được Agent: {1}", a.Name, e.Message), "link");
                            a.LastLinkError = e.Message;
                            _rt.SaveAgent(a);
                            _rt.SetActivity(a.Id, null);
                        }
                    });
            }
            catch (OperationCanceledException) { break; }
            // A minute between passes, or sooner when SyncNowAsync found something to do.
            try { await _wake.WaitAsync(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task SyncAsync(AgentRecord a, CancellationToken ct)
    {
        var gate = _syncing.GetOrAdd(a.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Outgoing clears the queued commands; they go back into the queue unless the Agent
            // answered, so nothing is lost to a dropped link.
            var (plan, cmds) = _ingest.Outgoing(a);
            CenterSyncResponse resp;
            try
            {
                resp = await _client.PostJsonAsync<CenterSyncResponse>(a.Peer, a.AgentUrl, "/api/v1/center/sync",
                           new CenterSyncRequest { Plan = plan, Commands = cmds }, ct)
                       ?? throw new HttpRequestException(L.T("empty reply", "phản hồi rỗng"));
            }
            catch (Exception e)
            {
                a.PendingCommands.InsertRange(0, cmds.Where(c => !a.PendingCommands.Contains(c)).ToList());
                a.LastLinkError = e is OperationCanceledException ? L.T("cancelled", "đã huỷ") : e.Message;
                _rt.SaveAgent(a);
                throw;
            }
            _ingest.ApplyStatus(a, resp.Status);
        }
        finally { gate.Release(); }
    }

    /// <summary>Download each spooled backup in resumable 8 MiB ranges, hand it to ingest, then
    /// let the Agent drop it.</summary>
    internal async Task PullSpoolAsync(AgentRecord a, CancellationToken ct)
    {
        var gate = _pulling.GetOrAdd(a.Id, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, ct)) return;
        try
        {
            foreach (var item in a.Status.Spool.OrderBy(s => s.JobId).ToList())
            {
                ct.ThrowIfCancellationRequested();
                var part = _ingest.PartPath(a, item.JobId);
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part longer than the declared size cannot be resumed.
                if (have > item.EncBytes) { File.Delete(part); have = 0; }
                if (_ingest.RefuseReason(a, item.EncBytes, have) is { } refuse)
                {
                    AppLog.WarnLimited("quota:" + a.Id, $"{a.Name}: {refuse}", "receive");
                    continue;
                }
                while (have < item.EncBytes)
                {
                    _rt.SetActivity(a.Id, L.F("Pulling #{0} · {1} / {2}", "Đang kéo #{0} · {1} / {2}",
                        item.JobId, Util.FormatBytes(have), Util.FormatBytes(item.EncBytes)));
                    var data = await _client.GetBytesAsync(a.Peer, a.AgentUrl, $"/api/v1/center/spool/{item.JobId}?offset={have}&count={Slice}", ct);
                    // An empty reply would spin forever; one past the declared size would grow the
                    // part beyond it.
                    if (data.Length == 0 || have + data.Length > item.EncBytes)
                        throw new IOException(L.T("the Agent sent an unexpected amount of data", "Agent gửi lượng dữ liệu không đúng"));
                    await using (var fs = new FileStream(part, FileMode.Append, FileAccess.Write))
                        await fs.WriteAsync(data, ct);
                    have += data.Length;
                }
                var result = await _ingest.CompleteAsync(a, item, ct);
                if (result.Ok)
                    await _client.PostJsonAsync<SimpleResult>(a.Peer, a.AgentUrl, $"/api/v1/center/spool/{item.JobId}/ack", new { }, ct);
                _rt.SetActivity(a.Id, null);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}

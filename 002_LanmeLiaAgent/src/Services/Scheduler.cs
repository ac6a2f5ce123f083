using System.Linq;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>
/// Runs backups automatically and handles commands from the Center:
/// every day at the chosen hour → full backup; other times → incremental.
/// If a slot was missed (e.g. the machine was off overnight), it is caught up on the next check.
/// Center commands: queue items like "full" or "inc" and the Agent does
/// the job as soon as possible without waiting for the schedule.
/// </summary>
public class Scheduler : BackgroundService
{
    private readonly AgentRuntime _rt;
    private readonly BackupEngine _engine;
    private DateTime _lastCatalog = DateTime.MinValue;

    public Scheduler(AgentRuntime rt)
    {
        _rt = rt;
        _engine = new BackupEngine(rt);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        AppLog.Info(L.F("LanmeLia Agent {0} started · machine id {1}", "LanmeLia Agent {0} khởi động · mã máy {1}", "1.4.0", _rt.Identity.NodeId), "agent");
        while (!ct.IsCancellationRequested)
        {
            // An exception from one tick is logged and the loop carries on, so a single failure
            // never stops the service. Only cancellation ends the loop.
            try { await TickAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLog.Error(L.T("Scheduler error", "Lịch chạy lỗi"), ex, "schedule"); }
            // Poll every 15 seconds. Schedule checks are therefore accurate to about 15 seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        _rt.ApplyNetLimits();
        if (_rt.Config.SetupDone && DateTime.Now - _lastCatalog >= TimeSpan.FromMinutes(10))
        {
            // The timestamp is set before the await, so a refresh that fails is not retried on
            // every tick but waits another 10 minutes.
            _lastCatalog = DateTime.Now;
            await _rt.RefreshCatalogAsync(ct);
        }
        var plan = _rt.CurrentPlan();
        if (plan == null || _rt.Config.Center == null) return;

        // The list of databases in the center plan is this machine's scope.
        // System databases are split off from the user databases; without any
        // user database there is nothing to run and pending commands are dropped.
        var scope = _rt.EffectiveScope(plan);
        var user = scope.Where(x => !BackupChains.IsSystem(x.Name)).ToList();
        // Dropping the queue here means commands that arrive while no user database is in scope
        // are lost, not deferred.
        if (user.Count == 0) { _rt.Commands.Clear(); return; }
        var system = scope.Where(x => BackupChains.IsSystem(x.Name)).ToList();

        // One ordered lane per commit chain: the shared lane (key "") first, then each
        // individually set chain. The shared lane uses the plan schedule; other lanes use
        // their own schedule when set. System databases are added to every lane.
        var chains = user.GroupBy(BackupChains.Of).OrderBy(g => g.Key.Length > 0 ? 1 : 0).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ChainRun(g.Key, g.Key.Length > 0 ? g.First().OwnSchedule ?? plan.Schedule : plan.Schedule, g.Concat(system).ToList()))
            .ToList();
        _rt.State.Chain("");   // the shared lane is always kept
        DropStaleChains(chains);

        // Queued commands (Center "back up now" button). A command with no
        // chain in it covers them all (legacy queues: "full"/"inc"); "full"
        // trumps "inc" for the same key.
        var commands = new Dictionary<string, BackupKind>(StringComparer.OrdinalIgnoreCase);
        while (_rt.Commands.TryDequeue(out var cmd))
        {
            // For example, "inc:abc" gives verb "inc" and key "abc", while a bare "full" gets key
            // "*", meaning all lanes. Unknown verbs are skipped.
            var colon = cmd.IndexOf(':');
            var verb = colon < 0 ? cmd : cmd[..colon];
            var key = colon < 0 ? "*" : cmd[(colon + 1)..];
            if (verb is not ("full" or "inc")) continue;
            // A "full" overwrites an earlier "inc" for the same key. An "inc" never replaces an
            // existing entry.
            if (verb == "full" || !commands.ContainsKey(key)) commands[key] = verb == "full" ? BackupKind.Full : BackupKind.Incremental;
        }

        foreach (var chain in chains)
        {
            ct.ThrowIfCancellationRequested();

            // Precedence: a command for this chain > a plan-wide command (a plan-wide full always wins) > the chain's schedule.
            BackupKind? kind = commands.TryGetValue(chain.Key, out var k1) ? k1 : null;
            // A plan-wide "inc" fills in only when this lane has no command of its own. A
            // plan-wide "full" replaces even a lane-specific "inc".
            if (commands.TryGetValue("*", out var k2) && (kind is null || k2 == BackupKind.Full)) kind = k2;
            // The plan's Enabled flag gates every lane, even one with its own schedule. Commands
            // bypass both the flag and the retry pause.
            if (kind is null && plan.Schedule.Enabled) kind = DueByTime(chain.Schedule, _rt.State.Chain(chain.Key));
            if (kind != null)
                await _engine.RunAsync(kind.Value, plan, chain, ct);
        }
    }

    /// <summary>
    /// Lanes may be retimed or removed in Center. Dropping a lane deletes
    /// its last backup folders unless a remaining lane still uses them.
    /// </summary>
    private void DropStaleChains(List<ChainRun> chains)
    {
        var st = _rt.State;
        var current = chains.Select(c => BackupChains.StoreKey(c.Key)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = st.Chains.Keys.Where(k => !current.Contains(k)).ToList();
        if (removed.Count == 0) return;
        // Folders still referenced by a surviving lane are collected first, so removing a lane
        // never deletes backups another lane depends on.
        var inUse = st.Chains.Where(kv => current.Contains(kv.Key))
            .SelectMany(kv => new[] { kv.Value.LastDir, kv.Value.LastFullDir }).Where(d => d != null).ToHashSet();
        foreach (var key in removed)
        {
            var chain = st.Chains[key];
            foreach (var dir in new[] { chain.LastDir, chain.LastFullDir })
                if (dir != null && !inUse.Contains(dir)) Util.TryDeleteDir(dir);
            st.Chains.Remove(key);
        }
        st.Summarize(); _rt.SaveState();
    }

    /// <summary>
    /// Service kept off for a few hours? The timer missed it → make up the time slot:
    /// past the time to do the full at → take the full; otherwise past the
    /// increment interval → catch up with the increment (restore needs a full chain,
    /// even when the hour arrived while the server was off).
    /// </summary>
    private static BackupKind? DueByTime(Schedule s, ChainState st)
    {
        var now = DateTime.Now;
        // Failed attempt (a missing Windows-auth login, a database disk that is full,
        // ...) → wait ten minutes before retrying, or the log fills up with the same error.
        if (st.LastAttemptAt != null && st.LastError.Length > 0 && (now - st.LastAttemptAt.Value).TotalMinutes < 10)
            return null;
        // If FullAt cannot be parsed, 02:00 is used.
        var fullTime = Util.ParseHm(s.FullAt) ?? TimeSpan.FromHours(2);
        var dueFull = now.Date + fullTime;
        // For example, with FullAt 02:00, at 01:30 the current slot is yesterday 02:00, and at
        // 03:00 it is today 02:00. A full is due if the last one is older than the slot.
        var fullSlot = now >= dueFull ? dueFull : dueFull.AddDays(-1);
        if (st.LastFullAt == null || st.LastFullAt.Value < fullSlot) return BackupKind.Full;
        // An interval of zero or less disables incrementals. With no earlier backup, MinValue
        // makes the incremental due at once.
        if (s.IncrementalEveryMinutes > 0 && (now - (st.LastBackupAt ?? DateTime.MinValue)).TotalMinutes >= s.IncrementalEveryMinutes)
            return BackupKind.Incremental;
        return null;
    }
}

public sealed record ChainRun(string Key, Schedule Schedule, List<DbSelection> Scope);

/*
 * Runs a background loop that wakes about once a minute until the host cancels it. Leftover
 * partial transfers are cleared once at start. Each pass then runs the license check and
 * statistics every 24 hours, retention every 6 hours, and, on every pass, due safeguards,
 * lost-contact alerts and the daily verification restores. An exception in a pass is logged and
 * the loop goes on. The timestamps that pace this live only in memory, so after a restart the
 * license check and retention run on the first pass.
 */
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>Background maintenance: daily license check and statistics, retention, safeguards,
/// alerts on Agents that have stopped contacting the Center, and scheduled verification restores.</summary>
public class MaintenanceService : BackgroundService
{
    private readonly CenterRuntime _rt;
    private readonly RestoreService _restore;
    private readonly LicenseService _license;
    private readonly Safeguards _guard;
    private DateTime _lastVerifyDay = DateTime.MinValue;
    private DateTime _lastCleanup = DateTime.MinValue;
    private DateTime _lastLicense = DateTime.MinValue;

    public MaintenanceService(CenterRuntime rt, RestoreService restore, LicenseService license, Safeguards guard)
    { _rt = rt; _restore = restore; _license = license; _guard = guard; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        CleanupIncoming();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if ((DateTime.Now - _lastLicense).TotalHours >= 24)
                {
                    // The stamp is set before the calls, so a throw from them is retried 24 hours
                    // later, not on the next minute.
                    _lastLicense = DateTime.Now;
                    await _license.CheckAsync();
                    await _license.SendStatsAsync();
                }

                if ((DateTime.Now - _lastCleanup).TotalHours >= 6)
                {
                    _lastCleanup = DateTime.Now;
                    Retention();
                }

                _guard.ApplyDue();
                await LateAlertsAsync();
                ScheduleVerification();
            }
            catch (Exception e) { AppLog.Error(L.T("Scheduled maintenance failed", "Bảo trì định kỳ lỗi"), e, "maint"); }

            // Cancellation during the wait ends the loop cleanly instead of surfacing as a logged
            // failure.
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal void Retention()
    {
        foreach (var a in _rt.Agents)
        {
            // Maps each chain to the highest JobId among its successful Full backups whose file
            // still exists. That JobId is the floor: only older entries in the chain may be
            // removed.
            var kept = a.History
                .Where(backup => backup.Ok
                              && backup.Kind == BackupKind.Full
                              && backup.StoredPath is { } path
                              && File.Exists(path))                 // a vanished Full is no floor
                .GroupBy(backup => backup.Chain)
                .ToDictionary(group => group.Key, group => group.Max(backup => backup.JobId));
            var depends = Safeguards.CleanChainJobs(a);
            int removed = 0;
            foreach (var entry in a.History)
            {
                if (entry is not { Ok: true, StoredPath: { } path }) continue;
                // A chain with no surviving Full gets floor 0, so none of its entries with
                // positive ids are removed. Example: Fulls 5 and 12 give floor 12, so incremental
                // 9, if older than KeepIncDays and not needed by a chain, is deleted. Full 12
                // itself is kept.
                int floor = kept.GetValueOrDefault(entry.Chain, 0), limit = entry.Kind == BackupKind.Full ? _rt.Config.KeepFullDays : _rt.Config.KeepIncDays;
                if (entry.JobId < floor && !depends.Contains(entry.JobId) && entry.Time < DateTime.Now.AddDays(-limit))
                {
                    // Delete errors are ignored, and the entry is marked as gone either way. Only
                    // files actually deleted are counted.
                    try { if (File.Exists(path)) { File.Delete(path); removed++; } } catch { }
                    entry.StoredPath = null;
                    entry.Message += L.T(" · deleted by retention policy", " · đã xoá theo chính sách lưu trữ");
                }
            }

            // Prepared chains that are no longer active and have no stored backup left are removed with their directory.
            var active = a.ActiveChains().Select(BackupChains.StoreKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string key in a.PreparedChains.Keys.Where(k => !active.Contains(k)).ToList())
            {
                // Converts the store key of the unnamed chain back to "" so it matches history
                // entries whose Chain is empty.
                string chain = key == BackupChains.StoreKey("") ? "" : key;
                if (a.History.Any(h => h.Chain == chain && h.StoredPath != null)) continue;
                if (a.PreparedChains[key].Dir is { } dir) Util.TryDeleteDir(dir);
                a.PreparedChains.Remove(key);
                // Counting removed chains too makes sure the agent is re-summarized and saved even
                // when no file was deleted.
                removed++;
            }

            if (removed > 0) { a.SummarizePrepared(); _rt.SaveAgent(a); AppLog.Info(L.F("{0}: deleted {1} old backup(s) by retention policy", "{0}: xoá {1} bản cũ theo chính sách lưu trữ", a.Name, removed), "retention"); }
        }
    }

    private async Task LateAlertsAsync()
    {
        foreach (var a in _rt.Agents)
        {
            // An Agent that has never reported is timed from when it was paired.
            DateTime last = a.LastSeen ?? a.PairedAt;
            if ((DateTime.Now - last).TotalMinutes < _rt.Config.LateAlertMinutes) continue;
            // Only while LateAlertSentAt is null; IngestService clears it when the Agent is heard
            // from again, so one silence raises one alert instead of one each minute.
            if (a.LateAlertSentAt == null)
            {
                a.LateAlertSentAt = DateTime.Now; _rt.SaveAgent(a);
                AppLog.Warn(L.F("{0}: no contact since {1}", "{0}: mất liên lạc từ {1}", a.Name, Fmt.Dt(last)), "alert");
                await _rt.AlertAsync(L.F("Lost contact with Agent {0} since {1}. The Agent keeps backing up on schedule and holds backups in its spool.",
                                     "Mất liên lạc với Agent {0} từ {1}. Agent vẫn tự backup và giữ bản chờ trên máy đó.", a.Name, Fmt.Dt(last)));
            }
        }
    }

    internal void ScheduleVerification()
    {
        var v = _rt.Config.Verify;
        if (!v.Enabled) return;
        TimeSpan at = Util.ParseHm(v.At) ?? TimeSpan.FromHours(3);
        // Runs at most once per calendar day, on the first pass at or after the configured time.
        // The default is 03:00 when that setting does not parse. A Center started later in the day
        // still runs that day's verification.
        if (DateTime.Now.TimeOfDay < at || _lastVerifyDay == DateTime.Today) return;
        _lastVerifyDay = DateTime.Today;
        foreach (var a in _rt.Agents)
        {
            // Skipped databases and any database named mysql, in any case, are skipped.
            foreach (var sel in a.Plan.Scope.Where(s => s.Mode != DbMode.Skip && !s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase)))
            {
                // The newest job the prepared chain reaches is used. Databases without a prepared
                // chain are skipped.
                int? through = a.PrepOrNull(BackupChains.Of(sel))?.ThroughJobId;
                if (through is not { } jobId) continue;
                // Each restore goes to a new database named after the source plus today's date as
                // yyyyMMdd, flagged as a verification so it is counted apart from real restores.
                _restore.Enqueue(new RestoreRequest
                {
                    AgentId = a.Id, JobId = jobId, Database = sel.Name, TargetName = $"{sel.Name}_{DateTime.Today:yyyyMMdd}", Verification = true,
                });
            }
        }
    }

    /// <summary>Remove residual partial transfers in storage.</summary>
    private void CleanupIncoming()
    {
        // Any error, such as a missing incoming directory, is ignored. Only .part files untouched
        // for more than 7 days are deleted.
        try
        {
            string incoming = _rt.IncomingDir();
            foreach (var f in Directory.GetFiles(incoming, "*.part"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)) File.Delete(f);
        }
        catch { }
    }
}

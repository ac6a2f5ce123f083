namespace LanmeLia.Center.Services;

using LanmeLia.Core.Files;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

/// <summary>The store-facing half: what the store's lock really does, and pruning what is past keeping.</summary>
public partial class OffsiteService
{
    /// <summary>Write a test object and find out whether the store lets it be deleted. Sets
    /// <see cref="OffsiteConfig.LockState"/> and <see cref="OffsiteConfig.CheckedAt"/> on the config
    /// it is given; returns the message for the operator and never throws.</summary>
    public async Task<(bool ok, string message)> CheckAsync(OffsiteConfig c, CancellationToken ct = default)
    {
        try
        {
            var store = Open(c);
            if (store is VaultCloudStore cloud)
            {
                // The server holds the lock itself; reaching the account is the whole check.
                var info = await cloud.InfoAsync(ct);
                if (!info.Ok) return (false, info.Message.Length > 0 ? info.Message : L.T("LanmeLia R2 refused this Center", "LanmeLia R2 từ chối Center này"));
                c.LockState = "server";
                c.CheckedAt = DateTime.Now;
                return (true, L.F("LanmeLia R2 · {0} of {1} used · copies cannot be deleted",
                    "LanmeLia R2 · đã dùng {0} / {1} · bản sao không xoá được", Util.FormatBytes(info.UsedBytes), Util.FormatBytes(info.QuotaBytes)));
            }

            var s3 = (S3Store)store;
            var key = VaultLayout.Root(c.Prefix, _rt.Identity.NodeId) + "check_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var data = System.Text.Encoding.UTF8.GetBytes("LanmeLia store check " + DateTime.UtcNow.ToString("O"));
            if (await s3.ObjectLockEnabledAsync(ct) == true)
            {
                // The shortest lock the copies ever get, so the test object costs one day at most.
                await s3.PutLockedAsync(key, data, DateTime.UtcNow.AddDays(1), ct);
                c.LockState = "object-lock";
                c.CheckedAt = DateTime.Now;
                return (true, L.T("Object Lock is on: copies cannot be deleted until their lock ends.", "Object Lock đang bật: bản sao không xoá được tới hết hạn khoá."));
            }

            await s3.PutAsync(key, data, ct);
            var back = await s3.GetAsync(key, ct);
            if (back == null || !back.AsSpan().SequenceEqual(data))
                return (false, L.T("The store did not return the test object it was given", "Kho không trả lại đúng đối tượng thử vừa ghi"));
            bool refused;
            try { await s3.DeleteAsync(key, ct); refused = await s3.ExistsAsync(key, ct); }
            catch (StoreHttpException) { refused = true; }
            c.LockState = refused ? "refuses-delete" : "deletable";
            c.CheckedAt = DateTime.Now;
            return (true, refused
                ? L.T("The store refuses deletes: copies cannot be removed from here.", "Kho từ chối xoá: từ đây không xoá được bản sao.")
                : L.T("Connected, but the store lets objects be deleted. Turn on Object Lock on the bucket to make copies immutable.",
                      "Kết nối được, nhưng kho vẫn cho xoá. Hãy bật Object Lock cho bucket để bản sao không bị xoá."));
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (false, e.Message);
        }
    }

    /// <summary>Delete off-site copies older than KeepDays whose lock has ended. In each chain the
    /// newest off-site full and everything after it stay, so the latest point is always restorable.</summary>
    internal async Task PruneAsync(IObjectStore store, OffsiteConfig c, CancellationToken ct)
    {
        var cutoff = DateTime.Now.AddDays(-c.KeepDays);
        int removed = 0;
        foreach (var a in _rt.Agents)
        {
            var changed = false;
            foreach (var chain in a.History.Where(h => h.OffsiteOk).GroupBy(h => h.Chain).ToList())
            {
                var full = chain.Where(h => h.Kind == BackupKind.Full).MaxBy(h => h.JobId);
                if (full == null) continue;
                foreach (var job in chain.Where(h => h.JobId < full.JobId && h.Time < cutoff
                                                     && (h.OffsiteLockUntil == null || h.OffsiteLockUntil < DateTime.Now)).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    var jobBase = VaultLayout.JobBase(Root, a.Id, job);
                    try
                    {
                        for (var i = 0; i < Math.Max(1, job.OffsiteParts); i++)
                            await store.DeleteAsync(VaultLayout.Part(jobBase, i), ct);
                        await store.DeleteAsync(VaultLayout.Index(jobBase), ct);
                    }
                    catch (Exception e) when (e is StoreHttpException or NotEntitledException)
                    {
                        // A store that keeps everything needs its own lifecycle rule; the page says so.
                        if (changed) _rt.SaveAgent(a);
                        if (!c.PruneRefused)
                            AppLog.Warn(L.F("Off-site store refuses deletes ({0}) — old copies stay until a lifecycle rule removes them", "Kho ngoài từ chối xoá ({0}) — bản cũ còn đó tới khi quy tắc vòng đời của kho xoá", e.Message), "offsite");
                        c.PruneRefused = true;
                        _rt.SaveConfig();
                        return;
                    }
                    job.OffsitePruned = true;
                    changed = true;
                    removed++;
                }
            }
            if (changed) _rt.SaveAgent(a);
        }
        if (removed > 0)
        {
            c.PruneRefused = false;
            _rt.SaveConfig();
            AppLog.Info(L.F("Off-site store: {0} old copy(ies) past {1} days removed", "Kho ngoài: đã xoá {0} bản cũ quá {1} ngày", removed, c.KeepDays), "offsite");
        }
    }
}

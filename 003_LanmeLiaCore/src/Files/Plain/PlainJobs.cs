using System.Collections.Concurrent;
using System.Globalization;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

// Backup for a Plain target: files are copied as they are. Change detection is
// size+mtime only, with the exclude list, a failed-file skip that never fails a
// run, and cancellation; the catalog records what the destination holds.
public static class PlainJobs
{
    /// <summary>
    /// Destination times match within 2 seconds either way, so 10:00:00 against 10:00:02 matches
    /// and 10:00:03 does not. This is used only when adopting files from the destination listing.
    /// </summary>
    static bool SameTime(DateTime a, DateTime b) => Math.Abs((a - b).Ticks) <= TimeSpan.TicksPerSecond * 2;

    /// <summary>
    /// One backup pass: scan the source, copy new and changed files, mark files
    /// deleted at the source and clean up old copies.
    /// </summary>
    public static async Task<RunResult> BackupAsync(IPlainTarget target, FileSetConfig set, PlainManifest manifest,
        FileProgress p, CancellationToken ct, TransferOptions? opt = null)
    {
        // With no options given, 4 parallel workers are used.
        opt ??= TransferOptions.Create(4);
        var res = new RunResult();
        if (!Directory.Exists(set.SourcePath))
            throw new DirectoryNotFoundException(L.F("Source folder not found: {0}", "Không thấy thư mục nguồn: {0}", set.SourcePath));
        var root = Path.GetFullPath(set.SourcePath);

        // outage handling: probe the destination, retry/wait out a blip.
        var outage = new LanmeLia.Core.Net.OutageGate(target.CheckAsync, opt.MaxOutage, p.Set);
        p.Set(L.T("Checking the destination", "Kiểm tra đích"));
        // The destination is probed before any scanning, so an unreachable target fails or waits
        // here rather than after a long walk.
        await outage.RunAsync(async () => { await target.CheckAsync(ct); return true; }, ct);

        // The destination's own file list — the safety net for "the catalog
        // says this file is missing but it's really already there" (a lost
        // local catalog). Fetched only on a first-ever or lost-catalog pass
        // (manifest empty AND no Existed flag), not every run: a plain target
        // can hold millions of files.
        Dictionary<string, PlainRemote>? dest = null;
        if (manifest.Count == 0 && !manifest.Existed)
        {
            p.Set(L.T("Reading the destination", "Đọc danh sách tệp ở đích"));
            dest = new Dictionary<string, PlainRemote>(StringComparer.Ordinal);
            await foreach (var f in target.ListAsync(ct))
                dest[f.Rel] = f;
        }

        // 1) scan — size+mtime change detection, no hashing.
        p.Set(L.T("Scanning files", "Quét tệp"));
        var ex = new ExcludeMatcher(set.Excludes);
        foreach (var r in manifest.All) r.Value.Seen = false;         // deletions = anything not seen on disk
        var uploads = new List<(FileJobs.WalkItem w, bool changed)>();
        var walkErrors = new List<string>();
        long scanned = 0, totBytes = 0;
        // Only the first 1000 walk errors keep their messages; later ones only bump res.Errors.
        // Adding walkErrors.Count afterwards makes the total cover every error.
        foreach (var w in FileJobs.Walk(root, ex, m => { if (walkErrors.Count < 1000) walkErrors.Add(m); else res.Errors++; }))
        {
            // 0x3FF masks the low 10 bits, so cancellation and progress are checked once every
            // 1024 files.
            if ((++scanned & 0x3FF) == 0) { ct.ThrowIfCancellationRequested(); p.FilesScanned = scanned; p.Notify(); }
            var known = manifest.TryGet(w.Rel, out var rec);
            if (known)
            {
                rec.Seen = true;
                // Exact tick equality works here because the catalog stores the disk's own ticks.
                if (rec.Size == w.Size && rec.MTicks == w.M.Ticks)
                {
                    if (rec.DelTicks != 0) { manifest.Set(w.Rel, w.Size, w.M.Ticks, 0); res.New++; }   // back after a deletion
                    continue;
                }
            }
            else if (dest != null && dest.TryGetValue(w.Rel, out var d) && d.Size == w.Size && SameTime(d.MUtc, w.M))
            {
                manifest.Set(w.Rel, w.Size, w.M.Ticks, 0);   // already at the destination (catalog lost) — adopt, no upload
                continue;
            }
            // A file counts as changed if the catalog or the destination already knows it.
            // PutAsync then gets the archive day, so the old copy can be kept.
            uploads.Add((w, known || (dest != null && dest.ContainsKey(w.Rel))));
            totBytes += w.Size;
        }
        p.FilesScanned = scanned;
        res.ScannedFiles = scanned;
        foreach (var m in walkErrors.Take(20)) AppLog.Warn(L.F("Cannot read folder {0}", "Không đọc được thư mục {0}", m), "files");
        res.Errors += walkErrors.Count;
        p.FilesTotal = uploads.Count; p.BytesTotal = totBytes;
        p.Set(uploads.Count == 0 ? L.T("No changes", "Không có thay đổi") : L.F("Copying {0} files", "Đang copy {0} tệp", uploads.Count));

        // This is the local date, not UTC. It is null when old copies are not kept, so no archive
        // day is ever passed.
        var day = set.KeepOldDays > 0 ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

        // 2) copy + manifest — N parallel workers copying into the target, each
        // riding out outages; the manifest is only updated on success, so the
        // next run re-sends whatever failed.
        var gate = new object();
        Exception? fatal = null;
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The first fatal error wins. A late worker may call this after the finally block has
        // disposed stop, hence the ObjectDisposedException catch.
        void Fatal(Exception e) { lock (gate) fatal ??= e; try { stop.Cancel(); } catch (ObjectDisposedException) { } }
        var failed = new ConcurrentQueue<string>();
        int failedCount = 0, added = 0, changed = 0;
        long copied = 0;

        async ValueTask DoOne((FileJobs.WalkItem w, bool changed) t, CancellationToken tok)
        {
            string full = Path.Combine(root, t.w.Rel.Replace('/', Path.DirectorySeparatorChar));
            await opt.Slots.WaitAsync(tok);
            try
            {
                long sent = 0;
                await outage.RunAsync(async () =>
                {
                    if (sent > 0) { p.AddBytes(-sent); sent = 0; }   // undo a failed attempt
                    await target.PutAsync(t.w.Rel, full, t.w.M, t.changed ? day : null,
                        n => { sent += n; p.AddBytes(n); }, tok);
                    return true;
                }, tok);
                // The catalog entry is written only after a successful put, so a failed file stays
                // unknown or unchanged and is retried next run.
                manifest.Set(t.w.Rel, t.w.Size, t.w.M.Ticks, 0);
                Interlocked.Add(ref copied, sent);
                if (t.changed) Interlocked.Increment(ref changed); else Interlocked.Increment(ref added);
            }
            catch (Exception e) when (e is LanmeLia.Core.Net.StoreUnreachableException or QuotaExceededException or SignInRequiredException)
            {
                // Lost destination, quota or sign-in errors stop every worker. Any other error
                // skips just this file.
                Fatal(e);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Messages are capped at 200, but the count is not.
                if (failed.Count < 200) failed.Enqueue(t.w.Rel + ": " + e.Message);
                Interlocked.Increment(ref failedCount);
            }
            finally { opt.Slots.Release(); }
            // This is not reached when cancellation rethrows, so FileDone counts completed and
            // skipped files only.
            p.FileDone();
        }
        try
        {
            try
            {
                await Parallel.ForEachAsync(uploads, new ParallelOptions { MaxDegreeOfParallelism = opt.Threads, CancellationToken = stop.Token }, DoOne);
            }
            catch (OperationCanceledException) when (fatal != null && !ct.IsCancellationRequested) { /* our own fail-fast */ }
            catch (OperationCanceledException)
            {
                manifest.Flush();   // don't lose what's already at the destination
                throw;
            }
            // New already holds files that came back after a deletion, counted during the scan,
            // hence += here.
            res.New += added; res.Changed = changed; res.UploadedBytes = copied;
            res.Errors += failedCount;
            foreach (var m in failed.Take(20)) AppLog.Warn(L.F("Skipped file {0}", "Bỏ qua tệp {0}", m), "files");

            manifest.Flush();
            if (fatal != null)
            {
                res.Stats = Stats(manifest);   // uploads done before the network died stay counted
                // On a fatal error, deletion marking and purging are skipped.
                throw fatal;
            }

            // 3) deletions: files gone from the source — mark them; the copy stays
            var now = DateTime.UtcNow.Ticks;
            // Only records not yet marked are stamped, so a deletion time is set once and never
            // refreshed by later runs. A folder that could not be read marks nothing.
            if (walkErrors.Count == 0)
                foreach (var r in manifest.All)
                    if (!r.Value.Seen && r.Value.DelTicks == 0) { manifest.Set(r.Key, r.Value.Size, r.Value.MTicks, now); res.Deleted++; }

            // 4) clean up old copies older than KeepOldDays
            if (set.KeepOldDays > 0)
            {
                // The cutoff is local time, for example KeepOldDays 30 purges copies older than 30
                // days. A failure here only logs a warning.
                try { await target.PurgeArchiveAsync(DateTime.Now.AddDays(-set.KeepOldDays), ct); }
                catch (Exception e) when (e is not OperationCanceledException) { AppLog.Warn(L.F("Old copies were not cleaned up ({0})", "Chưa dọn được bản cũ ({0})", e.Message), "files"); }
            }

            manifest.Compact();
            res.CatalogSaved = true;
            res.Stats = Stats(manifest);
            res.Message = L.F("{0} new · {1} changed · {2} deleted at source (kept at destination)", "{0} mới · {1} đổi nội dung · {2} đã xoá ở nguồn (đích vẫn giữ)", res.New, res.Changed, res.Deleted)
                        + (res.Errors > 0 ? L.F(" · {0} skipped", " · bỏ qua {0}", res.Errors) : "")
                        + (outage.Outages > 0 ? L.F(" · destination lost {0}×", " · mất kết nối tới đích {0} lần", outage.Outages) : "");
            return res;
        }
        finally { stop.Dispose(); }
    }

    /// <summary>Live and deleted-at-source totals from the catalog.</summary>
    public static CatalogStats Stats(PlainManifest m)
    {
        var s = new CatalogStats();
        foreach (var r in m.All) { if (r.Value.DelTicks != 0) { s.OldFiles++; s.OldBytes += r.Value.Size; } else { s.LiveFiles++; s.LiveBytes += r.Value.Size; } }
        return s;
    }
}

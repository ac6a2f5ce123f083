using System.Buffers;
using System.IO.Enumeration;
using LanmeLia.Core.Net;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files;

/// <summary>
/// Jobs for the File Backup mirror model: the source folder is mirrored file by file, chunked and
/// de-duplicated.
/// </summary>
public static class FileJobs
{
    // ---- find --------------------------------------------------------------------------------------

    /// <summary>One file found by <see cref="Walk"/>, with its path relative to the source.</summary>
    public readonly record struct WalkItem(string Rel, long Size, DateTime M);

    /// <summary>
    /// One row of the native enumeration. The transform turns <em>every</em> row into this small
    /// struct, so building them must allocate nothing and touch no I/O state.
    /// </summary>
    private readonly record struct RawEntry(string Name, bool IsDir, long Size, DateTime M);

    /// <summary>
    /// What the walker is told not to do: skip reparse points (junctions, symlinks, mounted volumes
    /// — following them loops forever or escapes the source), and NEVER swallow an I/O error
    /// (<c>IgnoreInaccessible</c> is off). When the enumerator hits a bad subtree it must
    /// <em>throw</em>, so the recursion can report it instead of carrying on with something
    /// silently missing.
    /// </summary>
    private static readonly EnumerationOptions WalkOptions = new()
    {
        RecurseSubdirectories = false,        // we recurse ourselves
        ReturnSpecialDirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Walk a source tree without materialising it: ONE folder at a time, and a file is handed over
    /// the instant the native enumerator yields it.
    ///
    /// Memory is bounded by the depth of the folder being scanned, not the size of the source.
    /// </summary>
    /// <param name="onError">
    /// Called instead of the walk aborting when a folder cannot be read. The source has to be walked
    /// without aborting at the first bad subtree (one system folder would lose the whole backup), but
    /// the bad subtree has to be <em>reported</em> — otherwise its "missing" files would be stamped
    /// Old as if the user had deleted them.
    /// </param>
    public static IEnumerable<WalkItem> Walk(string root, ExcludeMatcher ex, Action<string>? onError = null)
    {
        var baseFull = Path.GetFullPath(root);

        // (filesystem dir, path relative to source). Folders already skipped by an include/exclude
        // rule are never pushed, so pruning a big unwanted tree skips the *read* too.
        var stack = new Stack<(string Dir, string Rel)>();
        stack.Push((baseFull, ""));

        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();

            IEnumerator<RawEntry> it;
            try
            {
                it = new FileSystemEnumerable<RawEntry>(
                    dir,
                    static (ref FileSystemEntry e) => new RawEntry(
                        e.FileName.ToString(),
                        e.IsDirectory,
                        e.IsDirectory ? 0L : e.Length,
                        e.LastWriteTimeUtc.UtcDateTime),     // carries what the diff needs — no second stat per row
                    WalkOptions).GetEnumerator();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                onError?.Invoke($"{dir}: {e.Message}");
                continue;
            }

            using (it)
                while (true)
                {
                    RawEntry e;
                    string f;
                    try
                    {
                        // MoveNext is inside the try because an unreadable subfolder's enumerator
                        // can throw on the first or any later row, not only when it is created.
                        if (!it.MoveNext()) break;
                        e = it.Current;
                    }
                    catch (Exception err) when (err is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    {
                        // Bad subtree. IgnoreInaccessible is off so the enumerator THROWS rather than
                        // silently return a partial folder; the subtree is reported and its siblings
                        // still run.
                        onError?.Invoke($"{dir}: {err.Message}");
                        // Ends this folder only. Entries already yielded stay handed out, the
                        // remaining rows are lost, and folders already pushed on the stack still
                        // run.
                        break;
                    }

                    // Relative paths always use '/', whatever the platform, and files directly
                    // under the source have no leading separator. These strings are the catalog
                    // keys.
                    f = rel.Length == 0 ? e.Name : rel + "/" + e.Name;

                    if (e.IsDir)
                    {
                        // The folder is pushed instead of recursed into, so depth costs heap
                        // entries, not call frames. Yield order is depth-first and unsorted.
                        if (!ex.Folder(e.Name, f)) stack.Push((Path.Combine(dir, e.Name), f));
                    }
                    else if (!ex.File(e.Name, f))
                        yield return new WalkItem(f, e.Size, e.M);
                }
        }
    }

    // ---- backup ------------------------------------------------------------------------------------

    public static async Task<RunResult> BackupAsync(FileRepo repo, FileSetConfig set, ChunkCache cache,
                                                    FileProgress p, CancellationToken ct,
                                                    TransferOptions? opt = null)
    {
        opt ??= TransferOptions.Create(4);
        var res = new RunResult();
        if (!Directory.Exists(set.SourcePath))
            throw new DirectoryNotFoundException(L.F("Source folder not found: {0}", "Không thấy thư mục nguồn: {0}", set.SourcePath));

        // Reachability is probed by checking for the config object at the repo root.
        var outage = new OutageGate(async tok => await repo.Store.ExistsAsync(repo.Root + "config", tok),
                                    opt.MaxOutage, p.Set);
        p.Set(L.T("Reading catalog", "Đọc danh mục"));
        await outage.RunAsync(async () =>
        {
            await cache.EnsureAsync(repo, ct);
            return true;
        }, ct);
        // Never swallow a read failure here: the run must stop rather than start from an empty catalog.
        var cat = await outage.RunAsync(() => repo.LoadCatalogAsync(ct), ct);

        var now = DateTime.UtcNow;
        var root = Path.GetFullPath(set.SourcePath);
        p.Set(L.T("Scanning files", "Quét tệp"));

        var ex = new ExcludeMatcher(set.Excludes);

        foreach (var e in cat.Files.Values) e.Seen = false;
        var todo = new List<WalkItem>();
        var walkErrors = new List<string>();
        long scanned = 0, bytesTodo = 0;

        foreach (var (rel, size, mtime) in Walk(root, ex, m => { if (walkErrors.Count < 1000) walkErrors.Add(m); else res.Errors++; }))
        {
            // Cancellation and progress are checked once every 1024 files.
            if ((++scanned & 1023) == 0) { ct.ThrowIfCancellationRequested(); p.FilesScanned = scanned; p.Notify(); }

            if (cat.Files.TryGetValue(rel, out var old))
            {
                old.Seen = true;
                var v = old.Latest;
                // Unchanged means the same size and write time as the latest version. The content
                // is not read.
                if (v != null && v.Size == size && v.M == mtime)
                {
                    // A file that comes back unchanged after being marked Old gets Del cleared and
                    // counts as new.
                    if (old.IsOld) { old.Del = null; cat.Touch(rel); res.New++; /* back from Old */ }
                    continue;
                }
            }
            todo.Add(new WalkItem(rel, size, mtime));
            bytesTodo += size;
        }
        p.FilesScanned = scanned;
        res.ScannedFiles = scanned;
        foreach (var s in walkErrors.Take(20))
            AppLog.Warn(L.F("Cannot read folder {0}", "Không đọc được thư mục {0}", s), "files");
        // Do not call an unreadable source a clean run. If an included folder cannot be enumerated,
        // its missing entries must not be interpreted as deleted files.
        res.Errors += walkErrors.Count;

        p.FilesTotal = todo.Count; p.BytesTotal = bytesTodo;
        p.Set(todo.Count == 0 ? L.T("No changes", "Không có thay đổi")
                              : L.F("Uploading {0} files", "Đang tải lên {0} tệp", todo.Count));

        var gate = new object();
        Exception? fatal = null;
        var failed = new System.Collections.Concurrent.ConcurrentQueue<string>();
        int failedCount = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // A header chunk size of zero or less falls back to 4 MiB.
        int chunkSize = repo.Header.ChunkSize > 0 ? repo.Header.ChunkSize : 4 * 1024 * 1024;
        long uploaded = 0;
        int  rejects  = 0;
        var lastCheckpoint = DateTime.UtcNow;
        int  checkpointing = 0;                    // interlocked: only one checkpoint save at a time
        var pool = ArrayPool<byte>.Shared;

        // Latch the FIRST fatal cause and end the whole run.
        void Fail(Exception e)
        {
            lock (gate) fatal ??= e;
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        // Seal one chunk, hand its pooled buffer back, and upload it. Always releases the slot the
        // caller took for it.
        async Task UploadChunkAsync(byte[] buf, int n, string id, CancellationToken tok)
        {
            // held tracks buffer ownership. Once sealed, the buffer goes back to the pool at once,
            // and clearing held stops the finally from returning it twice.
            byte[]? held = buf;
            try
            {
                var blob = repo.Crypto.Seal(buf.AsSpan(0, n), id, true);
                pool.Return(buf);
                held = null;
                await outage.RunAsync(async () =>
                {
                    await repo.Store.PutAsync(repo.ChunkKey(id), blob, tok);
                    return true;
                }, tok);
                cache.Add(id, blob.Length);
                Interlocked.Add(ref uploaded, blob.Length);
                Volatile.Write(ref rejects, 0);
                p.AddBytes(n);
            }
            finally
            {
                if (held != null) pool.Return(held);
                opt.Slots.Release();
            }
        }

        // Save the catalog mid-run so an interrupted backup keeps what it already uploaded.
        async Task CheckpointAsync(CancellationToken tok)
        {
            // A second caller simply skips this checkpoint instead of waiting for the one in
            // progress.
            if (Interlocked.Exchange(ref checkpointing, 1) == 1) return;
            try
            {
                cache.Flush();
                await outage.RunAsync(async () =>
                {
                    // gate is the lock that also guards cat.Apply, handed along because workers
                    // keep changing the catalog during the save.
                    await repo.SaveCatalogAsync(cat, tok, gate, true);
                    return true;
                }, tok);
                res.CatalogSaved = true;
            }
            catch (Exception e) when (e is not OperationCanceledException and not StoreUnreachableException)
            {
                AppLog.Warn(L.F("Could not save progress mid-run ({0}) — continuing",
                                "Chưa lưu được tiến độ giữa chừng ({0}) — vẫn chạy tiếp", e.Message), "files");
            }
            finally
            {
                // Set even when the save failed, so a failing save is retried only after another
                // full interval.
                lastCheckpoint = DateTime.UtcNow;
                Interlocked.Exchange(ref checkpointing, 0);
            }
        }

        // Cut one changed/new file into chunks, upload the ones the store does not have yet, and
        // record the new version. An unreadable file aborts THIS file only.
        async ValueTask HandleAsync(WalkItem t, CancellationToken tok)
        {
            var abs = Path.Combine(root, t.Rel.Replace('/', Path.DirectorySeparatorChar));
            var ids = new List<string>();
            var pending = new List<Task>();
            long size = 0;
            string? err = null;
            try
            {
                await using var fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536,
                                                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                while (true)
                {
                    // Rent may return a larger array. Only the first chunkSize bytes are used, so
                    // chunk boundaries don't depend on the pool.
                    var buf = pool.Rent(chunkSize);
                    int n;
                    // ReadAtLeastAsync fills the whole chunk unless the file ends, so every chunk
                    // except the last is exactly chunkSize and the same content gives the same
                    // ids. For example, a 10 MiB file with 4 MiB chunks gives chunks of 4, 4 and 2
                    // MiB.
                    try { n = await fs.ReadAtLeastAsync(buf.AsMemory(0, chunkSize), chunkSize, throwOnEndOfStream: false, tok); }
                    catch { pool.Return(buf); throw; }
                    // An empty file leaves ids empty and size 0, and it is still recorded as a
                    // version.
                    if (n == 0) { pool.Return(buf); break; }
                    size += n;
                    var id = repo.Crypto.ChunkId(buf.AsSpan(0, n));
                    ids.Add(id);
                    // A cache hit is taken as already stored, so nothing is uploaded. The bytes
                    // still count toward progress.
                    if (cache.Contains(id)) { pool.Return(buf); p.AddBytes(n); continue; }
                    // The slot is taken before the upload starts, which bounds in-flight pooled
                    // buffers across all files. UploadChunkAsync releases it.
                    try { await opt.Slots.WaitAsync(tok); }
                    catch { pool.Return(buf); throw; }
                    pending.Add(UploadChunkAsync(buf, n, id, tok));
                    // Finished uploads are dropped. If one has failed or been cancelled, reading
                    // stops and WhenAll below rethrows its exception.
                    pending.RemoveAll(x => x.IsCompletedSuccessfully);
                    if (pending.Any(x => x.IsFaulted || x.IsCanceled)) break;
                }
                await Task.WhenAll(pending);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                err = e.Message;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Fail(e);
                return;
            }
            finally
            {
                // Runs on every exit path, so no upload task outlives its file handler.
                await Settle(pending);
            }

            if (err != null)
            {
                failed.Enqueue(err); Interlocked.Increment(ref failedCount);
                return;
            }

            // Every version written in one run carries the same run-start time.
            var ver = new CatVersion(t.M, size, ids, now);
            lock (gate)
            {
                cat.Apply(t.Rel, ver);
                // A single version after Apply means this path had no earlier history.
                if (cat.Files[t.Rel].V.Count == 1) res.New++; else res.Changed++;
            }
            p.FileDone();

            if (DateTime.UtcNow - lastCheckpoint >= opt.CheckpointEvery)
                await CheckpointAsync(tok);
        }

        try
        {
            await Parallel.ForEachAsync(todo,
                new ParallelOptions { MaxDegreeOfParallelism = opt.Threads, CancellationToken = stop.Token },
                HandleAsync);
        }
        catch (OperationCanceledException) when (fatal != null && !ct.IsCancellationRequested)
        {
            // A store failure cancelled the loop; its cause is rethrown below.
        }
        catch (OperationCanceledException)
        {
            // On caller cancellation the catalog is not saved here; only mid-run checkpoints
            // persist. The cache is flushed before rethrowing.
            cache.Flush();
            throw;
        }

        res.Errors += failedCount;
        foreach (var s in failed.Take(20)) AppLog.Warn(L.F("Skipped file {0}", "Bỏ qua tệp {0}", s), "files");
        res.UploadedBytes = uploaded;
        cache.Save();

        // With the store unreachable, the run throws without saving the catalog or marking
        // anything Old.
        if (fatal is StoreUnreachableException)
        {
            res.Stats = CatalogStats.Of(cat); throw fatal;
        }

        // Seen was reset before the walk, so any entry still unseen after it is stamped Old with
        // this run's time. This happens only when no fatal error was latched and every folder
        // could be read.
        if (fatal == null && walkErrors.Count == 0)
            foreach (var (rel, e) in cat.Files)
                if (!e.IsOld && !e.Seen) { e.Del = now; cat.Touch(rel); res.Deleted++; /* only became Old now */ }

        // Never rewrite the catalog on a run that found nothing — that would grow the history forever.
        if (res.New + res.Changed + res.Deleted > 0 || cat.Revision == 0 || todo.Count > 0)
        {
            p.Set(L.T("Saving catalog", "Lưu danh mục"));
            // No gate is passed because no workers are left running.
            await outage.RunAsync(async () => { await repo.SaveCatalogAsync(cat, ct, null, false); return true; }, ct);
            res.CatalogSaved = true;
        }
        res.Stats = CatalogStats.Of(cat);
        // A fatal error other than unreachability is rethrown only after the versions that
        // finished have been saved.
        if (fatal != null) throw fatal;
        res.Message = L.F("{0} new · {1} changed · {2} deleted (Old)",
                         "{0} mới · {1} đổi nội dung · {2} xoá (Old)", res.New, res.Changed, res.Deleted)
                     + (res.Errors > 0 ? L.F(" · {0} skipped", " · bỏ qua {0}", res.Errors) : "")
                     + (outage.Outages > 0 ? L.F(" · network lost {0}× ({1} min waited)",
                                                  " · mất mạng {0} lần (chờ {1} phút)",
                                                  outage.Outages, Math.Max(1, (int)outage.TotalWaited.TotalMinutes)) : "");
        return res;
    }

    /// <summary>
    /// Await every in-flight chunk upload, swallowing its OWN exception: the cause has already
    /// been recorded, and this exists only so a teardown partway through doesn't leave an orphaned
    /// task running.
    /// </summary>
    private static async Task Settle(List<Task> pending)
    {
        foreach (var t in pending)
            try { await t; } catch { }
    }

    // ---- prune -------------------------------------------------------------------------------------

    public static async Task<PruneResult> PruneAsync(FileRepo repo, ChunkCache cache, PruneRequest req,
                                                     string by, FileProgress p, CancellationToken ct,
                                                     TransferOptions? opt = null)
    {
        opt ??= TransferOptions.Create(4);
        var r = new PruneResult { DryRun = req.DryRun, By = by };

        p.Set(L.T("Reading catalog", "Đọc danh mục"));
        var cat = await repo.LoadCatalogAsync(ct);
        bool changed = false;

        if (req.KeepVersions is { } keep)
        {
            // RemoveRange(0, …) drops entries from the front and keeps the last keep versions.
            // With 5 versions and keep 2, three are removed.
            keep = Math.Max(1, keep); // never drop a file's only copy
            foreach (var e in cat.Files.Values)
                if (e.V.Count > keep) { r.VersionsRemoved += e.V.Count - keep; e.V.RemoveRange(0, e.V.Count - keep); changed = true; }
        }
        if (req.OldOlderThanDays is { } days)
        {
            // Negative days count as 0, so every entry whose Del is already in the past is
            // removed.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, days));
            foreach (var rel in cat.Files.Where(kv => kv.Value.Del is { } d && d < cutoff).Select(kv => kv.Key).ToList())
            {
                cat.Files.Remove(rel);                       // the file left the folder that long ago
                r.OldFilesRemoved++; changed = true;
            }
        }

        // Anything referenced by no remaining catalog is garbage.
        p.Set(L.T("Listing stored data blocks", "Liệt kê khối dữ liệu trong kho"));
        var stored = await repo.ListChunksAsync(ct);
        // Built after the removals above, so chunks used only by dropped versions or files become
        // orphans.
        var referenced = new HashSet<string>(cat.Files.Values.SelectMany(e => e.V).SelectMany(v => v.C), StringComparer.Ordinal);
        var orphans = stored.Where(kv => !referenced.Contains(kv.Key)).ToList();
        r.ChunksDeleted  = orphans.Count;
        r.BytesFreed     = orphans.Sum(kv => kv.Value);

        // The catalog is saved before any chunk is deleted, so if deletion is interrupted the
        // saved catalog doesn't reference deleted chunks.
        if (!req.DryRun)
        {
            if (changed)
            {
                p.Set(L.T("Saving catalog", "Lưu danh mục"));
                await repo.SaveCatalogAsync(cat, ct, null, false);
            }
            p.FilesTotal = orphans.Count;
            p.Set(L.F("Deleting {0} data blocks", "Đang xoá {0} khối dữ liệu", orphans.Count));
            await Parallel.ForEachAsync(orphans,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(4, opt.Threads), CancellationToken = ct },
                async (kv, tok) =>
                {
                    await repo.Store.DeleteAsync(repo.ChunkKey(kv.Key), tok);
                    cache.Remove(kv.Key);
                    p.FileDone();
                });

            // Every block still in use is known to be stored, so the next backup need not upload it.
            foreach (var id in stored.Keys.Where(referenced.Contains))
                if (!cache.Contains(id)) cache.Add(id, stored[id]);
            cache.Save();
            await repo.TrimCatalogsAsync(true, ct);
        }
        r.Message = (req.DryRun ? L.T("Preview: ", "Xem trước: ") : "")
            + L.F("{0} old versions · {1} Old files · {2} data blocks · {3} freed",
                  "{0} phiên bản cũ · {1} tệp Old · {2} khối dữ liệu · giải phóng {3}",
                  r.VersionsRemoved, r.OldFilesRemoved, r.ChunksDeleted, Util.FormatBytes(r.BytesFreed));
        return r;
    }

    // ---- browse / restore --------------------------------------------------------------------------

    /// <summary>
    /// What does the catalog look like at <paramref name="atUtc"/>? For each path: the newest version
    /// backed up at or before that moment. <paramref name="includeOld"/> brings back files the
    /// source folder no longer has as-of that time.
    /// </summary>
    public static List<BrowseItem> View(Catalog cat, DateTime? atUtc, bool includeOld)
    {
        bool NotDeletedYet(CatVersion v) => atUtc == null || v.At <= atUtc.Value;
        var list = new List<BrowseItem>();
        foreach (var (path, e) in cat.Files)
        {
            // With no time given, all versions count. Otherwise only versions with At at or before
            // atUtc are kept, in their catalog order.
            var versions = atUtc == null ? e.V : e.V.Where(NotDeletedYet).ToList();
            if (versions.Count == 0) continue;
            var v = versions[^1];
            // A file counts as old at atUtc only if its Del is at or before that moment.
            bool old = e.Del != null && (atUtc == null || e.Del.Value <= atUtc.Value);
            if (old && !includeOld) continue;
            // ReferenceEquals tells whether the version shown is the entry's latest one.
            list.Add(new BrowseItem(path, v, old, old ? e.Del : null, e.V.Count, ReferenceEquals(v, e.Latest)));
        }
        return list.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Write one (possibly old) version of a file to <paramref name="dest"/> by concatenating its
    /// chunks. Writes to a sibling temp file first and renames, so a failed/cancelled restore never
    /// leaves a truncated file under the real name. Sets the file time back to the version's time.
    /// </summary>
    public static async Task WriteFileAsync(FileRepo repo, CatVersion v, string dest, FileProgress p,
                                            CancellationToken ct, OutageGate? outage = null,
                                            SemaphoreSlim? slots = null)
    {
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = dest + ".sbpart";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
            foreach (var id in v.C)
            {
                // The slot covers only the fetch and is released before the disk write, so a slow
                // write never holds a network slot.
                if (slots != null) await slots.WaitAsync(ct);
                byte[] data;
                try
                {
                    data = outage == null ? await repo.GetChunkAsync(id, ct)
                                          : await outage.RunAsync(() => repo.GetChunkAsync(id, ct), ct);
                }
                finally { slots?.Release(); }
                await fs.WriteAsync(data, ct);
                p.AddBytes(data.Length);
            }
        File.Move(tmp, dest, overwrite: true);
        // A failure to set the time is ignored, because the content is already in place under the
        // real name.
        try { File.SetLastWriteTimeUtc(dest, v.M); } catch { }
    }

    /// <summary>
    /// Restore a set of catalog rows. <paramref name="targetRoot"/> is either a brand-new empty
    /// folder (rebuild the whole set — the disaster-recovery path) or the live source folder
    /// (subset restore: only what was deliberately selected). Paths are confined to the target.
    /// </summary>
    public static async Task<(int Restored, int Skipped)> RestoreAsync(FileRepo repo,
        IEnumerable<(string Rel, CatVersion V, bool AsLatest)> items, string targetRoot,
        FileProgress p, CancellationToken ct, TransferOptions? opt = null)
    {
        opt ??= TransferOptions.Create(4);
        var outage = new OutageGate(async tok =>
        {
            await repo.Store.ExistsAsync(repo.Root + "config", tok);
        }, opt.MaxOutage, p.Set);
        // Unsafe relative paths are dropped before counting and are not included in the skipped
        // total.
        var list = items.Where(i => FileRepo.SafeRelative(i.Rel)).ToList();
        var root = Path.GetFullPath(targetRoot);
        p.FilesTotal = list.Count; p.BytesTotal = list.Sum(i => i.V.Size);
        p.Set(L.F("Restoring {0} files", "Đang khôi phục {0} tệp", list.Count));

        int restored = 0, skipped = 0;
        await Parallel.ForEachAsync(list,
            new ParallelOptions { MaxDegreeOfParallelism = opt.Threads, CancellationToken = ct },
            async (i, tok) =>
        {
            string dest = Path.GetFullPath(Path.Combine(root, i.Rel.Replace('/', Path.DirectorySeparatorChar)));
            // Checked again after full resolution, because the combined path may still leave the
            // target.
            if (!SafeSql.IsInside(root, dest)) { Interlocked.Increment(ref skipped); return; }
            if (!i.AsLatest) dest = Path.Combine(Path.GetDirectoryName(dest)!,
                                                 FileRepo.VersionedName(Path.GetFileName(dest), i.V.N));
            var fi = new FileInfo(dest);
            // Already what we'd write → skip. Otherwise keep the one that is there and add a
            // versioned sibling instead of clobbering it.
            if (fi.Exists)
            {
                // Same size and write time is taken as identical content. Its bytes still count so
                // progress reaches the total.
                if (fi.Length == i.V.Size && fi.LastWriteTimeUtc == i.V.M) { Interlocked.Increment(ref skipped); p.AddBytes(i.V.Size); p.FileDone(); return; }
                dest = Path.Combine(Path.GetDirectoryName(dest)!, FileRepo.VersionedName(Path.GetFileName(dest), i.V.N));
                // An existing versioned sibling is never overwritten either, so that row is
                // skipped.
                if (File.Exists(dest)) { Interlocked.Increment(ref skipped); p.AddBytes(i.V.Size); p.FileDone(); return; }
            }
            await WriteFileAsync(repo, i.V, dest, p, tok, outage, opt.Slots);
            Interlocked.Increment(ref restored);
            p.FileDone();
        });
        return (restored, skipped);
    }

    /// <summary>
    /// Puts a finished temporary copy in place. The copy it replaces is moved into archiveDir
    /// (given a free name there), or overwritten when archiveDir is null.
    /// </summary>
    public static void PreserveAndSwap(string tmp, string dest, string? archiveDir)
    {
        if (archiveDir != null && File.Exists(dest))
        {
            Directory.CreateDirectory(archiveDir);
            var name = Path.GetFileNameWithoutExtension(dest);
            var ext = Path.GetExtension(dest);
            var target = Path.Combine(archiveDir, name + ext);
            for (int i = 1; File.Exists(target); i++) target = Path.Combine(archiveDir, $"{name} ({i}){ext}");
            File.Move(dest, target);
        }
        File.Move(tmp, dest, true);
    }

    public static void DeleteQuietly(string path)
    {
        try { File.Delete(path); } catch { }
    }
}

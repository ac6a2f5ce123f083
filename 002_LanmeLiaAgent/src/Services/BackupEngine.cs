/*
 * Produces one encrypted backup job for a chain. It checks pairing, database reachability and
 * server type, then picks Full or Incremental. It runs mariabackup with a short-lived credentials
 * file, adds a schema dump, compresses the copy, encrypts it into the spool with the Center's key
 * and hashes the result. Per-chain state (last folder, job id, LSN, scope key) decides whether an
 * Incremental can build on the previous run, and it moves forward only after a successful job. On
 * every path the finally block records the job in history, saves state and clears the progress
 * display, and a successful run then prunes old local backup folders.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>
/// Chuỗi backup một DB (Full hoặc Incremental):
///   mariabackup → ghi file cnf tạm (xoá ngay) · nén · mã hoá tệp bằng khoá DH của Center · SHA256
/// Backup VẬT LÝ toàn instance rồi chỉ ĐÓNG GÓI những DB đã chọn.
/// </summary>
public class BackupEngine
{
    /// <summary>
    /// Shared runtime that supplies the config, persisted state, catalog, credentials, spool and
    /// progress display.
    /// </summary>
    private readonly AgentRuntime _rt;
    public BackupEngine(AgentRuntime rt) => _rt = rt;

    /// <summary>
    /// Every progress update marks a job as running; only the finally block of RunAsync switches
    /// that off.
    /// </summary>
    private void Report(double pct, string stage) => _rt.SetProgress(true, pct, stage);

    /// <summary>
    /// Ordinary failures and cancellation do not escape: they become a JobRecord with Ok=false, so
    /// the caller always receives a record.
    /// </summary>
    public async Task<JobRecord> RunAsync(BackupKind kind, Plan plan, ChainRun run, CancellationToken ct)
    {
        var cfg = _rt.Config;
        var all = _rt.State;
        // Per-chain state looked up by run.Key; with an empty key the log tag below is empty.
        var st = all.Chain(run.Key);

        // The counter is bumped before any check, so even a job that fails at once uses up an id
        // and appears in history.
        var job = new JobRecord { Time = DateTime.Now, Kind = kind, JobId = ++all.JobCounter, Chain = run.Key };
        var chainTag = run.Key.Length > 0 ? $" [{run.Key}]" : "";
        var sw = Stopwatch.StartNew();
        // Each path stays null until its artifact exists; finally deletes the ones still set, so
        // setting one back to null marks it as kept.
        string? cnfPath = null, targetDir = null, zipPath = null;
        // Set before the try, so failed attempts also update the last attempt time.
        st.LastAttemptAt = DateTime.Now;
        try
        {
            var link = cfg.Center;
            // Without a confirmed Center there is no peer public key for the encryption step, so
            // the job stops before touching the database.
            if (link is not { Confirmed: true })
                throw new Exception(L.T("Not paired with a Center — there is no key to encrypt the backup", "Chưa ghép cặp với Center — chưa có khoá để mã hoá bản backup"));
            // A non-null result is an error message and aborts the job; the catalog and version
            // used below are read after this refresh.
            var cerr = await _rt.RefreshCatalogAsync(ct);
            if (cerr is not null) throw new Exception(L.F("Cannot connect to the database: {0}", "Không kết nối được CSDL: {0}", cerr));
            if (!MariaDbCatalog.IsMariaDb(_rt.DbVersion))
                throw new Exception(L.F("Version 1.0 supports MariaDB only (this server: {0}). MySQL support comes in a later version.", "Bản 1.0 mới hỗ trợ MariaDB (máy này: {0}). MySQL sẽ có ở bản sau.", _rt.DbVersion));

            // The tool must match the server's major.minor version; the configured path is passed
            // in and a null result aborts.
            var tool = BackupTool.Find(_rt.DbVersion, cfg.BackupToolPath)
                ?? throw new Exception(L.F("No mariabackup matching server version {0} was found. Install MariaDB {0} (only the bin folder is needed) or set the path in the settings.", "Không tìm thấy mariabackup cùng phiên bản {0} với server. Cài MariaDB {0} (chỉ cần thư mục bin) hoặc chỉ đường dẫn trong cài đặt.", BackupTool.MajorMinor(_rt.DbVersion)));

            var workDir = cfg.EffectiveWorkDir;
            Directory.CreateDirectory(workDir);

            var scope = run.Scope;

            // An Incremental needs a base folder still on disk and a previous job id; if either is
            // missing the run falls back to Full and the record is changed to match.
            if (kind == BackupKind.Incremental && (st.LastDir is null || !Directory.Exists(st.LastDir) || st.LastJobId is null))
            {
                AppLog.Warn(L.T("No base backup on this machine → switching to Full", "Chưa có bản gốc trên máy → chuyển sang Full"), "backup");
                kind = BackupKind.Full;
                job.Kind = kind;
            }

            // Example: databases Crm and shop, with shop in Selected mode and its table logs
            // disabled, give the key "Crm,shop|shop.logs"; ordering ignores case so the key does
            // not depend on scope order.
            var dbs = scope.Select(s => s.Name).ToList();
            // Danh sách CSDL hoặc bảng đổi → bản Inc cũ không dùng lại được, phải FULL làm nền mới. So cả
            // tên CSDL lẫn tập bảng đã tắt.
            var scopeKey = string.Join(",", dbs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase)) + "|" +
                           string.Join(",", scope.Where(s => s.Mode == DbMode.Selected)
                               .SelectMany(s => s.Tables.Where(t => !t.Enabled).Select(t => s.Name + "." + t.Name))
                               .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            // An empty stored key, meaning none was recorded yet, does not force a Full; only an
            // actual change does.
            if (kind == BackupKind.Incremental && st.ScopeKey.Length > 0 && st.ScopeKey != scopeKey)
            {
                AppLog.Info(L.F("The databases or tables to back up changed{0} → running a Full backup", "Danh sách CSDL hoặc bảng cần backup đã đổi{0} → chạy bản Full", chainTag), "backup");
                kind = BackupKind.Full;
                job.Kind = kind;
            }

            // Job Inc luôn nối liền sau bản trước đó của chuỗi.
            if (kind == BackupKind.Incremental)
                job.BaseJobId = st.LastJobId;

            // Checked after the fallbacks, so an empty scope fails whatever the kind.
            if (dbs.Count == 0)
                throw new Exception(L.T("The Center has not selected any database (or the selected databases are outside the Agent's sharing scope)", "Center chưa chọn DB nào (hoặc DB được chọn không nằm trong phạm vi Agent chia sẻ)"));

            // Bảng đã bỏ tick → loại khỏi backup; bảng chỉ-Full cũng bị loại khỏi bản Inc.
            var excluded = new List<string>();
            // Only Selected-mode databases carry per-table choices; disabled tables are always
            // excluded, FullOnly tables only from Incrementals, so they still appear in every
            // Full.
            foreach (var s in scope.Where(s => s.Mode == DbMode.Selected))
                foreach (var t in s.Tables)
                    if (!t.Enabled || (kind == BackupKind.Incremental && t.FullOnly)) excluded.Add(s.Name + "." + t.Name);
            job.Databases = string.Join(", ", dbs);

            // --no-lock chỉ an toàn khi mọi bảng đều là InnoDB → tự tắt --no-lock khi có bảng không phải InnoDB.
            var nonInnoDb = MariaDbCatalog.NonInnoDbTables(_rt.Catalog, scope.Where(s => !s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase)));
            // The mysql database is left out of this check; any other non-InnoDB table turns
            // --no-lock off for the whole run.
            var noLock = nonInnoDb.Count == 0;
            if (!noLock)
                AppLog.Info(L.F("{0} non-InnoDB table(s) (e.g. {1}) → no-lock disabled; MariaDB briefly blocks writes while copying these tables", "{0} bảng không phải InnoDB (vd. {1}) → tắt no-lock, MariaDB sẽ khoá ghi ngắn khi chép các bảng này", nonInnoDb.Count, nonInnoDb[0]), "backup");

            var tag = kind == BackupKind.Full ? "full" : "inc";
            // Gives names such as yyyyMMdd_HHmm_full_00042, with the job id padded to five digits;
            // the leading timestamp makes name order follow time, which PruneLocal relies on.
            var dirName = $"{DateTime.Now:yyyyMMdd_HHmm}_{tag}_{job.JobId:00000}";
            targetDir = Path.Combine(workDir, dirName);

            // File cấu hình tạm (có mật khẩu → ngoài thư mục backup, xoá ngay sau đó)
            cnfPath = Path.Combine(workDir, "." + dirName + ".cnf");
            var password = _rt.DbPassword;
            // Wraps the password in double quotes, escaping backslashes first and then quotes, so
            // a"b\c is written as "a\"b\\c".
            var cnfPassword = "\"" + password.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            var cnf = $"[mariabackup]\nhost={cfg.Db.Host}\nport={cfg.Db.Port}\nuser={cfg.Db.User}\npassword={cnfPassword}\n";
            await File.WriteAllTextAsync(cnfPath, cnf, ct);
            // On non-Windows systems the file is limited to owner read and write; it is deleted in
            // finally.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(cnfPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            // Credentials reach mariabackup only through the cnf file, never on the command line.
            var args = new List<string>
            {
                "--defaults-extra-file=" + cnfPath,
                "--backup",
                "--target-dir=" + targetDir,
                // Liệt kê đúng những DB đã chọn.
                "--databases=" + string.Join(" ", dbs),
            };
            if (noLock) args.Add("--no-lock");
            // The new copy is a delta against the chain's previous folder, which is why that
            // folder must still exist.
            if (kind == BackupKind.Incremental) args.Add("--incremental-basedir=" + st.LastDir);
            // Bỏ riêng từng BẢNG đã tắt. mariabackup dùng regex đầy đủ, từng bảng escape giữ đúng.
            if (excluded.Count > 0) args.Add("--tables-exclude=" + string.Join("|", excluded.Select(x => "^" + Regex.Escape(x) + "$")));

            AppLog.Info(L.F("Starting {0} #{1} · {2} DB", "Bắt đầu {0} #{1} · {2} DB", tag, job.JobId, dbs.Count) + chainTag +
                (excluded.Count > 0 ? L.F(" · {0} table(s) excluded", " · loại {0} bảng", excluded.Count) : "") + " · " + Path.GetFileName(tool), "backup");
            Report(1, kind == BackupKind.Full ? L.T("Starting mariabackup…", "Khởi động mariabackup…") : L.T("Scanning for changes…", "Quét thay đổi…"));

            // Ước lượng tổng để vẽ tiến độ thật (chỉ tính các DB đã chọn)
            var estTotal = Math.Max(1L, _rt.Catalog.Where(c => dbs.Contains(c.Name)).Sum(c => c.Bytes));
            long copied = 0; int filesSeen = 0;

            // Lỗi tạm thời (deadlock) → thử lại tối đa 3 lần, cách nhau 30 giây
            BackupTool.RunResult? res = null;
            // Each attempt starts from an empty target folder; only failures whose output tail
            // mentions a deadlock, or that end with the exit code checked below, are retried,
            // after a 30 second wait that cancellation can cut short.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                Util.TryDeleteDir(targetDir);
                // The callback parses each output line to drive progress and forwards error and
                // warning lines to the app log.
                res = await BackupTool.RunAsync(tool, args, line =>
                {
                    var low = line.ToLowerInvariant();
                    var idx = low.IndexOf("copying .", StringComparison.Ordinal);
                    if (idx >= 0)
                    {
                        // idx+8 lands on the dot of "copying .", so "[01] Copying
                        // ./shop/orders.ibd to ..." gives rest "./shop/orders.ibd to ...", rel
                        // "shop/orders.ibd" and parts shop and orders.ibd.
                        var rest = line[(idx + 8)..].TrimStart();
                        var sp = rest.IndexOf(' ');
                        var rel = (sp > 0 ? rest[..sp] : rest).Replace('\\', '/');
                        if (rel.StartsWith("./")) rel = rel[2..];
                        var parts = rel.Split('/');
                        // Only database/file paths are counted; paths with any other number of
                        // parts leave progress untouched.
                        if (parts.Length == 2)
                        {
                            var tbl = Path.GetFileNameWithoutExtension(parts[1]);
                            var ext = Path.GetExtension(parts[1]).ToLowerInvariant();
                            if (ext is ".ibd" or ".myd" or ".mad") // bỏ qua .frm/sdi
                            {
                                // Adds the table's catalog size rather than the file's real size,
                                // so the bar follows the estimate; unknown tables add 0.
                                copied += _rt.Catalog.FirstOrDefault(c => c.Name == parts[0])?.Tables.FirstOrDefault(t => t.Name == tbl)?.Bytes ?? 0;
                                filesSeen++;
                            }
                            // Copying maps onto 2–70%; for example, 250 MB of a 1000 MB estimate
                            // gives 2 + 68 × 0.25 = 19%, and Min caps it at 70 if the estimate is
                            // too low.
                            Report(2 + 68 * Math.Min(1.0, copied / (double)estTotal), L.F("Copying {0}.{1} · {2} / {3}", "Chép {0}.{1} · {2} / {3}", parts[0], tbl, Util.FormatBytes(copied), Util.FormatBytes(estTotal)));
                        }
                    }
                    else if (low.Contains("backup stage") || low.Contains("executing flush")) Report(70, L.T("Locking a consistent point…", "Chốt điểm nhất quán…"));
                    if (low.Contains("[error]") || low.Contains("error:")) AppLog.Error(line.Trim(), "mariabackup");
                    else if (low.Contains("[warning]")) AppLog.Warn(line.Trim(), "mariabackup");
                }, ct);

                if (res.CompletedOk) break;
                var deadlock = res.Tail.Any(x => x.Contains("Deadlock", StringComparison.OrdinalIgnoreCase)) || res.ExitCode == -1073741676;
                if (!deadlock || attempt == 3) break;
                AppLog.Warn(L.F("mariabackup transient error (attempt {0}) → retrying in 30 seconds", "mariabackup lỗi tạm thời (lần {0}) → thử lại sau 30 giây", attempt), "backup");
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
            // res is never null here because the loop body runs at least once.
            if (!res!.CompletedOk)
                throw new Exception(L.F("mariabackup exited with code {0}: {1}", "mariabackup thoát mã {0}: {1}", res.ExitCode, res.LastLine));

            // last_lsn is where the copied redo log ends, so it moves with every write. to_lsn is
            // only InnoDB's checkpoint, which can stay put for a long time after a write.
            var toLsn = BackupTool.ReadCheckpoint(targetDir, "last_lsn");
            // With SkipIfUnchanged, an Incremental whose last_lsn equals the previous one holds no
            // writes: its folder is dropped, no spool item is made, and LastDir and LastJobId stay
            // on the earlier base while the job still counts as a success.
            if (kind == BackupKind.Incremental && cfg.SkipIfUnchanged && toLsn is not null && toLsn == st.LastToLsn)
            {
                Util.TryDeleteDir(targetDir);
                job.Ok = true;
                job.Message = L.T("No changes, skipped", "Không có thay đổi, bỏ qua");
                st.LastBackupAt = DateTime.Now;
                st.LastError = "";
                st.ScopeKey = scopeKey;
                // finally still runs; Ok is true, so it does not try to delete the already removed
                // folder again.
                return job;
            }

            // Kèm cấu trúc CREATE TABLE của các DB đã chọn (trừ mysql).
            try
            {
                Report(70, L.T("Exporting table structure…", "Xuất cấu trúc bảng…"));
                // The schema dump is best effort: a failure is only logged and the backup goes on
                // without it.
                var nT = await SchemaDump.WriteAsync(cfg.Db, password, dbs.Where(d => d != "mysql"), targetDir, ct);
                AppLog.Info(L.F("Included the structure of {0} tables", "Kèm cấu trúc {0} bảng", nT), "backup");
            }
            catch (Exception ex) { AppLog.Warn(L.F("Could not export the table structure: {0}", "Không xuất được cấu trúc bảng: {0}", ex.Message), "backup"); }

            // Measured after the schema dump, so the raw size includes it.
            var raw = Util.DirectorySize(targetDir);

            zipPath = Path.Combine(workDir, dirName + ".zip");
            // Leaves two cores free within 2..16: 8 cores give 6 threads, 2 cores give 2, and 32
            // cores give 16.
            var threads = Math.Clamp(Environment.ProcessorCount - 2, 2, 16);
            // A missing or unknown plan value falls back to Fastest; matching ignores case.
            var level = (plan.Compression ?? "Fastest").ToLowerInvariant() switch
            {
                "optimal" => System.IO.Compression.CompressionLevel.Optimal,
                "none" => System.IO.Compression.CompressionLevel.NoCompression,
                _ => System.IO.Compression.CompressionLevel.Fastest,
            };
            Report(70, L.F("Compressing {0} ({1} threads)…", "Nén {0} ({1} luồng)…", Util.FormatBytes(raw), threads));
            // Compression progress counts bytes processed and maps them onto 70–88%.
            await ParallelZip.CreateAsync(targetDir, zipPath, level, threads,
                new Progress<long>(b => Report(70 + 18.0 * Math.Min(1, b / (double)Math.Max(1, raw)),
                    L.F("Compressing… {0} / {1}", "Nén… {0} / {1}", Util.FormatBytes(b), Util.FormatBytes(raw)))), ct);

            Report(88, L.T("Encrypting…", "Mã hoá…"));
            var spool = _rt.Spool;
            var encPath = spool.DataPath(job.JobId);
            // Writes to the spool's data path for this job id, using the Center's DH public key;
            // the progress fraction maps onto 88–98%.
            await EnvelopeCrypto.EncryptFileAsync(zipPath, encPath, cfg.Center!.Peer.DhPub!,
                new Progress<double>(f => Report(88 + 10 * f, L.T("Encrypting…", "Mã hoá…"))), ct);
            // Nulling zipPath keeps finally from trying to delete it again.
            File.Delete(zipPath); zipPath = null;

            var encBytes = new FileInfo(encPath).Length;
            // The hash is taken over the encrypted file, the one that stays in the spool.
            var sha = await Util.Sha256FileAsync(encPath, ct);

            // The spool entry holds what is needed to send and chain the job later: base job id,
            // LSN, sizes and hash.
            spool.Add(new SpoolItem
            {
                JobId = job.JobId, Kind = kind, BaseJobId = job.BaseJobId, Chain = run.Key, Time = job.Time, Databases = job.Databases,
                RawBytes = raw, EncBytes = encBytes, EncSha256 = sha, ToLsn = toLsn, Seconds = sw.Elapsed.TotalSeconds,
                Message = Util.FormatBytes(raw) + " → " + Util.FormatBytes(encBytes),
            });

            // Chain state moves forward only here, after the encrypted file is in the spool, so a
            // failed run leaves the chain's base as it was.
            st.LastDir = targetDir; st.LastJobId = job.JobId; st.LastToLsn = toLsn; st.LastBackupAt = DateTime.Now;
            // Vòng mới (Full) mở ra bằng một FULL độc lập: mọi Inc tới nối vào bản gốc này.
            if (kind == BackupKind.Full) { st.LastFullDir = targetDir; st.LastFullAt = DateTime.Now; }
            st.LastError = ""; st.ScopeKey = scopeKey;

            job.Ok = true; job.RawBytes = raw; job.Bytes = encBytes; job.ToLsn = toLsn; job.Sha256 = sha;
            job.Message = Util.FormatBytes(raw) + " → " + Util.FormatBytes(encBytes) + L.T(" · waiting to send", " · đang chờ gửi");
            AppLog.Ok(L.F("Finished {0} #{1} · {2} · {3}", "Xong {0} #{1} · {2} · {3}", tag, job.JobId, job.Message, Fmt.Duration(sw.Elapsed.TotalSeconds)), "backup");

            // Clearing targetDir marks the uncompressed folder as kept; it becomes the base for
            // the next Incremental.
            targetDir = null;
            // Pruning runs only after a successful job and catches its own errors.
            PruneLocal();
            return job;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves LastError untouched and logs nothing; the partly written folder
            // is still removed in finally.
            job.Ok = false; job.Message = L.T("Cancelled", "Đã huỷ");
            return job;
        }
        catch (Exception ex)
        {
            job.Ok = false; job.Message = ex.Message;
            // Only ordinary failures set LastError; the next successful run clears it.
            st.LastError = ex.Message;
            AppLog.Error(L.F("Backup #{0} failed", "Backup #{0} thất bại", job.JobId), ex, "backup");
            return job;
        }
        finally
        {
            // Runs on every path, including the skip return and cancellation.
            job.Seconds = sw.Elapsed.TotalSeconds;
            if (cnfPath is not null) try { File.Delete(cnfPath); } catch { }
            if (zipPath is not null) try { File.Delete(zipPath); } catch { }
            // A target folder is removed here only for failed jobs.
            if (!job.Ok && targetDir is not null) Util.TryDeleteDir(targetDir);

            // History is capped at 300 entries by dropping the oldest first.
            all.History.Add(job);
            while (all.History.Count > 300) all.History.RemoveAt(0);
            all.Summarize();
            // State is saved after every job, so the bumped job counter is kept even when the job
            // fails.
            _rt.SaveState();
            _rt.SetProgress(false, 0, "");
        }
    }

    /// <summary>
    /// Giữ N thư mục backup gần nhất cho mỗi chuỗi, cộng thư mục LastDir của mỗi chuỗi (bản nền cho Inc kế tiếp).
    /// </summary>
    private void PruneLocal()
    {
        try
        {
            // At least one copy is kept even if the setting is 0 or negative.
            var keep = Math.Max(1, _rt.Config.KeepLocalCopies);
            // Folders are sorted newest first by name, which starts with the timestamp written by
            // RunAsync.
            var dirs = Directory.GetDirectories(_rt.Config.EffectiveWorkDir)
                .Where(d => File.Exists(Path.Combine(d, "xtrabackup_checkpoints")) || File.Exists(Path.Combine(d, "mariadb_backup_checkpoints")))
                .OrderByDescending(d => Path.GetFileName(d)).ToList();
            var chains = _rt.State.Chains.Values.ToList();
            var keepDirs = new HashSet<string>(chains.SelectMany(c => new[] { c.LastDir }).Where(d => d is not null)!);
            // Keeps keep × number of chains of the newest folders in total, not per chain; for
            // example, keep 3 with 2 chains skips the 6 newest and deletes the older ones unless a
            // chain's LastDir points to them.
            foreach (var d in dirs.Skip(keep * Math.Max(1, chains.Count)))
                if (!keepDirs.Contains(d)) Util.TryDeleteDir(d); // chỉ thư mục có checkpoint; log/cnf không bị xoá nhầm
        }
        catch (Exception ex) { AppLog.Warn(L.F("Cleaning up old folders failed: {0}", "Dọn thư mục cũ lỗi: {0}", ex.Message), "backup"); }
    }
}

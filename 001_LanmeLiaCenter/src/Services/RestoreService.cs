/*
 * Runs restores of agent backups into the Center's local MariaDB, one queued request at a time.
 * For each request RunAsync rebuilds the backup state at the chosen job: BuildPointAsync extracts
 * the newest full backup and merges the incrementals after it, or copies a ready prepared copy.
 * RunAsync then runs mariabackup --prepare --export, and ImportDbAsync creates each database from
 * the _schema SQL files and attaches the table files. Progress lives in Current and is updated
 * through Step, and each Step calls the runtime's Notify. The outcome is added to the agent's
 * restore history, logged and sent as an alert, and verification databases are listed in the
 * Center config so later runs may replace them or age them out.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MySqlConnector;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>The restore that is running now, as the Restore page and the Overview show it.</summary>
public class RestoreProgress
{
    /// <summary>
    /// The queued request itself, assigned when RunAsync starts on it.
    /// </summary>
    public RestoreRequest Request { get; set; } = new();
    public string AgentName { get; set; } = "";
    /// <summary>0–100.</summary>
    public double Percent { get; set; }
    /// <summary>
    /// Text of the latest Step call, including the error text on failure; every step overwrites it,
    /// but only logged steps are added to Steps.
    /// </summary>
    public string Stage { get; set; } = "";
    /// <summary>Finished steps, oldest first.</summary>
    public List<string> Steps { get; set; } = new();
    /// <summary>
    /// Set when RunAsync creates this object right after finding the agent, so it marks the start
    /// of that restore in local time.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// Verification restore on the Center's local MariaDB.
/// Point-in-time: extract the chain of backups → mariabackup --prepare (merging increments) →
/// --prepare --export → CREATE the tables from the schema → DISCARD/IMPORT TABLESPACE.
/// An existing database is never overwritten, except a verification database this Center created itself.
/// In verification mode, dated verification databases (name_yyyyMMdd) that this Center created are
/// dropped once they are older than the keep-days window.
/// </summary>
public class RestoreService : BackgroundService
{
    /// <summary>
    /// Gives access to config, agent records, tool lookup, directories and Notify for page refresh.
    /// </summary>
    private readonly CenterRuntime _rt;
    /// <summary>
    /// Unbounded, so Enqueue never waits; ExecuteAsync is the only reader, which keeps restores
    /// strictly one after another.
    /// </summary>
    private readonly Channel<RestoreRequest> _queue = Channel.CreateUnbounded<RestoreRequest>();
    /// <summary>
    /// Requests written but not yet taken by ExecuteAsync; changed only through Interlocked because
    /// Enqueue and the reader can run concurrently.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Told about each finished restore in RunAsync's finally block, after the record is added to
    /// history and before the history is trimmed.
    /// </summary>
    private readonly Safeguards _guard;

    /// <summary>
    /// Null while idle; RunAsync sets it at the start of each request and ExecuteAsync resets it to
    /// null afterwards, whatever the outcome.
    /// </summary>
    public RestoreProgress? Current { get; private set; }
    public int Queued => _queued;

    public RestoreService(CenterRuntime rt, Safeguards guard) { _rt = rt; _guard = guard; }

    public void Enqueue(RestoreRequest r)
    {
        // Counted before the write, so the reader taking the item at once cannot push Queued below
        // zero.
        Interlocked.Increment(ref _queued);
        // On an unbounded channel TryWrite fails only once the writer is completed, and this class
        // never completes it.
        _queue.Writer.TryWrite(r);
        _rt.Notify();
    }

    /// <summary>
    /// A failing request is logged and the loop moves on to the next one, while cancellation ends
    /// the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await foreach (var r in _queue.Reader.ReadAllAsync(ct))
        {
            Interlocked.Decrement(ref _queued);
            // Exceptions thrown before RunAsync's own try, such as an unknown agent id, reach the
            // catch below; later ones are recorded by RunAsync itself.
            try { await RunAsync(r, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLog.Error(L.T("Restore failed", "Khôi phục lỗi"), ex, "restore"); }
            finally { Current = null; _rt.Notify(); }
        }
    }

    // ====================================================================
    private void Step(double pct, string text, bool log = false)
    {
        // Calls made between requests change nothing.
        if (Current == null) return;
        Current.Percent = pct; Current.Stage = text;
        // Only log=true calls add to the finished-steps list; the others just replace Percent and
        // Stage.
        if (log) Current.Steps.Add(text);
        _rt.Notify();
    }

    /// <summary>
    /// Uses the stored local-DB info with the unprotected password; db picks a default database,
    /// and null leaves none.
    /// </summary>
    private string ConnString(string? db = null)
        => MariaDbCatalog.BuildConnectionString(_rt.LocalDbInfo, Secret.Unprotect(_rt.Config.LocalDb.PasswordProtected), db);

    /// <summary>Test connection to the local MariaDB (returns version / data directory).</summary>
    public async Task<(bool ok, string message)> TestLocalDbAsync()
    {
        // Any failure, including a refused connection, becomes (false, message) instead of an
        // exception.
        try
        {
            await using var conn = new MySqlConnection(ConnString());
            await conn.OpenAsync();
            var ver = (await new MySqlCommand("SELECT VERSION()", conn).ExecuteScalarAsync())?.ToString();
            var dd  = (await new MySqlCommand("SELECT @@datadir", conn).ExecuteScalarAsync())?.ToString();
            var fpt = (await new MySqlCommand("SELECT @@innodb_file_per_table", conn).ExecuteScalarAsync())?.ToString();
            // innodb_file_per_table=0 is flagged because the import copies per-table .ibd files;
            // the warning is appended only when the variable reads "0".
            return (true, ver + " · datadir " + dd + (fpt == "0" ? L.T(" · WARNING: innodb_file_per_table=0, IMPORT TABLESPACE will not work", " · CẢNH BÁO: innodb_file_per_table=0, IMPORT TABLESPACE sẽ không chạy") : ""));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ====================================================================
    private async Task RunAsync(RestoreRequest r, CancellationToken ct)
    {
        // Thrown before the try below, so an unknown agent leaves no RestoreRecord and is only
        // logged by ExecuteAsync.
        var agent = _rt.GetAgent(r.AgentId) ?? throw new Exception(L.T("Agent not found", "Không thấy Agent"));
        Current = new RestoreProgress { Request = r, AgentName = agent.Name };
        // Filled in as the steps proceed and stored in the finally block whether the restore
        // passed or failed.
        var rec = new RestoreRecord { Time = DateTime.Now, JobId = r.JobId, Verification = r.Verification };
        var sw = Stopwatch.StartNew();

        // Timestamped to the second under the agent's _restore folder and deleted in finally;
        // incremental extraction uses sibling folders named after it plus _inc and the job id.
        var tmp = Path.Combine(_rt.AgentDir(agent.Id), "_restore", $"tmp_{DateTime.Now:yyyyMMddHHmmss}");
        try
        {
            // The error text names the MariaDB major.minor taken from the agent's reported
            // version.
            var tool = _rt.ToolFor(agent) ?? throw new Exception(L.F("mariabackup {0} is missing on the Center", "Thiếu mariabackup {0} trên Center", BackupTool.MajorMinor(agent.Status.DbVersion)));

            Step(2, L.T("Connecting to MariaDB on the Center…", "Kết nối MariaDB trên Center…"));
            string datadir;
            await using (var conn = new MySqlConnection(ConnString()))
            {
                await conn.OpenAsync(ct);
                // The data directory is needed later to copy table files next to the new database.
                datadir = (await new MySqlCommand("SELECT @@datadir", conn).ExecuteScalarAsync(ct))?.ToString() ?? "";
                // Old verification databases are dropped before this run creates its own.
                if (r.Verification) await DropOldVerificationDbsAsync(conn, ct);
            }
            if (datadir.Length == 0) throw new Exception(L.T("Could not read @@datadir of MariaDB on the Center", "Không đọc được @@datadir của MariaDB trên Center"));

            // Afterwards tmp holds a backup prepared up to the chosen job.
            await BuildPointAsync(agent, r.JobId, tool, tmp, ct);

            // export the table structures
            Step(40, L.T("Exporting tables (prepare --export)…", "Xuất bảng (prepare --export)…"), true);
            // The second prepare with --export writes the .cfg files that IMPORT TABLESPACE uses;
            // PrepareService.RunAsync reports failure as false, not as an exception.
            if (!await PrepareService.RunAsync(tool, new[] { "--prepare", "--export", "--target-dir=" + tmp }, agent.Name, ct))
                throw new Exception(L.T("mariabackup --prepare --export failed", "mariabackup --prepare --export thất bại"));

            // Holds one .sql file per database, each named after that database.
            var schemaDir = Path.Combine(tmp, "_schema");
            if (!Directory.Exists(schemaDir)) throw new Exception(L.T("The backup has no table structure (_schema)", "Bản backup không có cấu trúc bảng (_schema)"));
            // An empty r.Database selects every database; otherwise only the file whose name
            // matches case-insensitively.
            var files = Directory.GetFiles(schemaDir, "*.sql")
                .Where(f => r.Database.Length == 0 || Path.GetFileNameWithoutExtension(f).Equals(r.Database, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (files.Count == 0) throw new Exception(L.F("The backup does not contain database {0}", "Bản backup không có database {0}", r.Database));

            var names = new List<string>();
            var fileIdx = 0;
            foreach (var f in files)
            {
                var sourceDb = Path.GetFileNameWithoutExtension(f);
                // With TargetName "{db}_check" and source "shop" the target is "shop_check";
                // without the placeholder every database gets the same target.
                var target = r.TargetName.Replace("{db}", sourceDb);
                if (!SafeSql.IsSafeName(sourceDb) || !SafeSql.IsSafeName(target))
                    throw new Exception(L.F("Unsafe database name in the backup or target: {0} → {1}", "Tên database trong bản backup hoặc tên đích không an toàn: {0} → {1}", AppLog.Clean(sourceDb), AppLog.Clean(target)));
                names.Add(target);
                // Each database gets an equal share of 45–95%; with two files the first covers
                // 45–70 and the second 70–95.
                var (t, sk, rows) = await ImportDbAsync(tmp, sourceDb, target, f, datadir, r, 45 + 50.0 * fileIdx / Math.Max(1, files.Count), 50.0 / Math.Max(1, files.Count), ct);
                rec.Tables += t; rec.Skipped += sk; rec.Rows += rows;
                fileIdx++;
            }
            rec.Database = string.Join(", ", names);
            // One imported table in total is enough to pass; skipped tables only change the
            // message.
            rec.Ok = rec.Tables > 0;
            rec.Message = rec.Ok ? (rec.Skipped > 0 ? L.F("OK, {0} table(s) skipped", "OK, bỏ qua {0} bảng", rec.Skipped) : "OK") : L.T("No table could be imported", "Không nhập được bảng nào");
            Step(100, rec.Ok ? L.T("Done", "Xong") : rec.Message, true);
        }
        catch (Exception ex)
        {
            rec.Ok = false; rec.Message = ex.Message;
            AppLog.Error(L.F("{0}: restore of #{1} failed", "{0}: khôi phục #{1} thất bại", agent.Name, r.JobId), ex, "restore");
            // Keeps the last percent so the bar stays where the error happened.
            Step(Current?.Percent ?? 0, L.T("Error: ", "Lỗi: ") + ex.Message, true);
        }
        finally
        {
            rec.Seconds = sw.Elapsed.TotalSeconds;
            Util.TryDeleteDir(tmp);
            // Re-read by id; if the agent is gone, history and the guard are skipped, but the log
            // line and the alert still go out.
            agent = _rt.GetAgent(r.AgentId);
            if (agent != null)
            {
                agent.RestoreHistory.Add(rec);
                _guard.OnVerificationDone(agent, r, rec);
                while (agent.RestoreHistory.Count > 200) agent.RestoreHistory.RemoveAt(0);
                // Saved after the history is trimmed to its 200 newest entries, oldest first out.
                _rt.SaveAgent(agent);
            }
            var verb = r.Verification ? L.T("Verification restore", "Khôi phục thử") : L.T("Restore", "Khôi phục");
            if (rec.Ok) AppLog.Ok(L.F("{0} finished: {1} · {2} tables · {3}", "{0} xong: {1} · {2} bảng · {3}", verb, rec.Database, rec.Tables, Fmt.Duration(rec.Seconds)), "restore");
            // The alert task is discarded, so a slow or failing alert does not hold up the next
            // queued restore.
            _ = _rt.AlertAsync(rec.Ok
                ? L.F("{0} {1} → {2}: passed ({3} tables, {4})", "{0} {1} → {2}: đạt ({3} bảng, {4})", verb, agent?.Name, rec.Database, rec.Tables, Fmt.Duration(rec.Seconds))
                : L.F("{0} {1} FAILED: {2}", "{0} {1} THẤT BẠI: {2}", verb, agent?.Name, rec.Message));
        }
    }

    // ====================================================================
    private async Task BuildPointAsync(AgentRecord a, int jobId, string tool, string tmp, CancellationToken ct)
    {
        // Clears leftovers from an earlier run with the same folder name.
        Util.TryDeleteDir(tmp);
        // Only a successful record of that exact job; its Chain value groups the full and
        // incremental backups that can be combined.
        var backup = a.History.FirstOrDefault(h => h.JobId == jobId && h.Ok)
            ?? throw new Exception(L.F("Backup #{0} not found", "Không có bản #{0}", jobId));
        var chain = backup.Chain;

        var ready = a.PrepOrNull(chain);
        // A prepared copy is used only if it reaches exactly this job and its folder still exists.
        if (ready?.Dir is { } dir && ready.ThroughJobId == jobId && Directory.Exists(dir))
        {
            Step(10, L.T("Copying the prepared backup…", "Sao chép bản đã prepare sẵn…"), true);
            await Task.Run(() => CopyDirectory(dir, tmp), ct);
            // Extraction and merging are skipped, but RunAsync still runs the --export prepare on
            // the copy.
            return;
        }

        // The newest full backup in the chain at or before the job whose archive file is still
        // present.
        var full = a.History
            .Where(h => h.Ok && h.Chain == chain && h.Kind == BackupKind.Full && h.JobId <= jobId
                        && h.StoredPath != null && File.Exists(h.StoredPath))
            .OrderBy(h => h.JobId).LastOrDefault()
            ?? throw new Exception(L.T("No full backup left before this point in time", "Không còn bản full nào trước thời điểm này"));

        var inc = new List<JobRecord>();
        var need = full.JobId;
        foreach (var h in a.History
                     .Where(h => h.Ok && h.Chain == chain && h.Kind == BackupKind.Incremental && h.JobId > full.JobId && h.JobId <= jobId)
                     .OrderBy(h => h.JobId))
        {
            // Each incremental must be based on the previous link: full #10, #11 based on 10, #12
            // based on 11 reaches #12; a #12 based on 10 stops the walk here.
            if (h.BaseJobId != need || h.StoredPath == null || !File.Exists(h.StoredPath))
                throw new Exception(L.F("The backup chain is broken at #{0} — choose another point in time", "Chuỗi backup bị đứt ở #{0} — chọn thời điểm khác", h.JobId));
            inc.Add(h); need = h.JobId;
        }
        // The walk must end exactly on the chosen backup, full or incremental. Otherwise the
        // restored state would be older than the one requested.
        if (need != jobId)
            throw new Exception(L.T("The backup chain does not reach the selected point in time", "Chuỗi backup không tới được thời điểm đã chọn"));

        Step(5, L.F("Extracting full #{0}…", "Giải nén full #{0}…", full.JobId), true);
        // The full backup is extracted straight into tmp, then prepared in place.
        await BackupFiles.ExtractAsync(_rt, a, full, tmp, ct);
        Step(15, L.F("Preparing full #{0}…", "Prepare full #{0}…", full.JobId));
        if (!await PrepareService.RunAsync(tool, new[] { "--prepare", "--target-dir=" + tmp }, a.Name, ct))
            throw new Exception(L.T("Prepare of the full backup failed", "Prepare bản full thất bại"));

        var n = 0;
        foreach (var h in inc)
        {
            n++;
            // Merging spans 15–40%; with four incrementals the steps land at 21.25, 27.5, 33.75
            // and 40.
            Step(15 + 25.0 * n / Math.Max(1, inc.Count), L.F("Merging incremental {0}/{1} (#{2})…", "Trộn incremental {0}/{1} (#{2})…", n, inc.Count, h.JobId));
            var incDir = tmp + $"_inc{h.JobId}";
            try
            {
                Util.TryDeleteDir(incDir);
                await BackupFiles.ExtractAsync(_rt, a, h, incDir, ct);
                // Each incremental is applied onto tmp in job order, which the sorted list
                // guarantees.
                if (!await PrepareService.RunAsync(tool, new[] { "--prepare", "--target-dir=" + tmp, "--incremental-dir=" + incDir }, a.Name, ct))
                    throw new Exception(L.F("Merging #{0} failed", "Trộn #{0} thất bại", h.JobId));
                // carry across any newer structure _schema
                var schema = Path.Combine(incDir, "_schema");
                // Same-named files are overwritten, so _schema ends with the newest versions
                // carried by any incremental.
                if (Directory.Exists(schema)) CopyDirectory(schema, Path.Combine(tmp, "_schema"));
            }
            finally { Util.TryDeleteDir(incDir); }
        }
        if (inc.Count > 0) Current?.Steps.Add(L.F("Merged {0} incremental backup(s)", "Đã trộn {0} bản incremental", inc.Count));
    }

    /// <summary>Import a database: tables with partitions or an unsupported engine are skipped (never fatal).</summary>
    private async Task<(int tables, int skipped, long rows)> ImportDbAsync(string tmp, string db, string target, string sqlFile,
        string datadir, RestoreRequest r, double basePct, double spanPct, CancellationToken ct)
    {
        var tables = SchemaDump.Read(sqlFile);
        // Null means every table; otherwise a case-insensitive filter, and names absent from the
        // dump are ignored.
        if (r.Tables != null) tables = tables.Where(t => r.Tables.Contains(t.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        var dbDir = Path.Combine(tmp, db);                         // files from mariabackup
        var targetDir = Path.Combine(datadir.TrimEnd('\\', '/'), target); // data directory of the new database

        await using var conn = new MySqlConnection(ConnString());
        await conn.OpenAsync(ct);

        bool exists;
        // Parameterised, so the target name is never placed in this query text.
        await using (var ex = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@n", conn))
        {
            ex.Parameters.AddWithValue("@n", target);
            exists = Convert.ToInt32(await ex.ExecuteScalarAsync(ct)) > 0;
        }
        var tracked = _rt.Config.VerifyDatabases.Contains(target, StringComparer.OrdinalIgnoreCase);
        // An existing database is replaced only when this is a verification run and the name is on
        // the Center's verification list.
        if (exists && !(r.Verification && tracked))
            throw new Exception(L.F("Database `{0}` already exists on the Center — choose another name (no overwrite)", "Database `{0}` đã có trên Center — đặt tên khác (không ghi đè)", target));
        // Only reached for a listed verification database.
        if (exists) await Exec(conn, "DROP DATABASE " + SafeSql.Q(target), ct);
        await Exec(conn, "CREATE DATABASE " + SafeSql.Q(target), ct);
        // Recorded so a later run may replace it and DropOldVerificationDbsAsync may age it out.
        if (r.Verification && !tracked) { _rt.Config.VerifyDatabases.Add(target); _rt.SaveConfig(); }

        await Exec(conn, "USE " + SafeSql.Q(target), ct);
        // Session-wide, so CREATE statements can reference tables not created yet and tablespaces
        // can be discarded despite foreign keys.
        await Exec(conn, "SET FOREIGN_KEY_CHECKS=0", ct);
        await Exec(conn, "SET SESSION sql_mode=''", ct);

        Step(basePct, L.F("{0}: creating {1} tables…", "{0}: tạo {1} bảng…", target, tables.Count), true);
        int okT = 0, skT = 0; long rows = 0; var i = 0;
        foreach (var t in tables)
        {
            i++;
            ct.ThrowIfCancellationRequested();
            // Tables use 90% of this database's share, the last 10% is reached after counting;
            // with span 25 and 10 tables, table 5 reports basePct + 11.25.
            Step(basePct + spanPct * 0.9 * i / Math.Max(1, tables.Count), L.F("{0}: table {1}/{2} · {3}", "{0}: bảng {1}/{2} · {3}", target, i, tables.Count, t.Name));

            var inno = t.Engine.Equals("InnoDB", StringComparison.OrdinalIgnoreCase);
            var myisam = t.Engine.Equals("MyISAM", StringComparison.OrdinalIgnoreCase);
            var aria = t.Engine.Equals("Aria", StringComparison.OrdinalIgnoreCase);

            // safety: names and paths only inside their own directories
            if (!SafeSql.IsSafeName(t.Name) ||
                !SafeSql.IsInside(dbDir, Path.Combine(dbDir, t.Name + ".x")) ||
                !SafeSql.IsInside(targetDir, Path.Combine(targetDir, t.Name + ".x")))
            { skT++; AppLog.Warn(L.F("{0}: skipped a table with an unsafe name ({1})", "{0}: bỏ qua bảng có tên không an toàn ({1})", target, AppLog.Clean(t.Name)), "restore"); continue; }

            // MyISAM/Aria: copy directly from the backup
            if (myisam || aria)
            {
                // Table definition plus data and index files for each engine.
                var extras = myisam ? new[] { ".frm", ".MYD", ".MYI" } : new[] { ".frm", ".MAD", ".MAI" };
                // Without a .frm the table is counted as skipped, with no log line.
                if (!File.Exists(Path.Combine(dbDir, t.Name + ".frm"))) { skT++; continue; }
                Directory.CreateDirectory(targetDir);
                foreach (var ext in extras)
                {
                    var src = Path.Combine(dbDir, t.Name + ext);
                    // Missing data or index files are not copied, yet the table still counts as
                    // imported.
                    if (File.Exists(src)) File.Copy(src, Path.Combine(targetDir, t.Name + ext), true);
                }
                okT++; continue;
            }

            // InnoDB: IMPORT TABLESPACE
            var ibd = Path.Combine(dbDir, t.Name + ".ibd");
            // Non-InnoDB engines other than the two above, InnoDB tables without an .ibd and
            // partitioned tables are all skipped.
            if (!inno || !File.Exists(ibd) || t.CreateSql.Contains("PARTITION BY", StringComparison.OrdinalIgnoreCase))
            {
                skT++; AppLog.Warn(L.F("{0}: skipped `{1}` ({2})", "{0}: bỏ qua `{1}` ({2})", target, t.Name, inno ? L.T("no .ibd file or partitioned table", "không có .ibd hoặc bảng phân vùng") : t.Engine), "restore");
                continue;
            }
            // Check the CREATE statement before running it
            var why = SafeSql.CheckCreateTable(t.CreateSql, t.Name);
            // CheckCreateTable returns null to accept; any other value is the reason, logged with
            // the skip.
            if (why != null)
            {
                skT++; AppLog.Warn(L.F("{0}: skipped `{1}` — its CREATE TABLE statement was refused ({2})", "{0}: bỏ qua `{1}` — câu CREATE TABLE bị từ chối ({2})", target, t.Name, why), "restore");
                continue;
            }
            try
            {
                // Order matters: CREATE makes an empty table, DISCARD removes its tablespace so
                // the copied .ibd can replace it, and IMPORT attaches it, reading .cfg when
                // present.
                await Exec(conn, t.CreateSql, ct);
                await Exec(conn, "ALTER TABLE " + SafeSql.Q(t.Name) + " DISCARD TABLESPACE", ct);
                Directory.CreateDirectory(targetDir);
                File.Copy(ibd, Path.Combine(targetDir, t.Name + ".ibd"), true);
                var cfg = Path.Combine(dbDir, t.Name + ".cfg");
                if (File.Exists(cfg)) File.Copy(cfg, Path.Combine(targetDir, t.Name + ".cfg"), true);
                await Exec(conn, "ALTER TABLE " + SafeSql.Q(t.Name) + " IMPORT TABLESPACE", ct);
                okT++;
            }
            catch (Exception ex)
            {
                skT++; AppLog.Warn(L.F("{0}: table `{1}` failed: {2}", "{0}: lỗi bảng `{1}`: {2}", target, t.Name, ex.Message), "restore");
                // The half-made table is removed; errors from the drop itself are ignored.
                try { await Exec(conn, "DROP TABLE IF EXISTS " + SafeSql.Q(t.Name), ct); } catch { }
            }
        }

        try { await Exec(conn, "FLUSH TABLES", ct); } catch { }

        long total = 0;
        try
        {
            var names = new List<string>();
            // Only the five tables with the largest DATA_LENGTH are counted, so the returned rows
            // are not the whole database.
            await using (var cmd = new MySqlCommand(
                "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA=@n ORDER BY DATA_LENGTH DESC LIMIT 5", conn))
            {
                cmd.Parameters.AddWithValue("@n", target);
                await using var rd = await cmd.ExecuteReaderAsync(ct);
                while (await rd.ReadAsync(ct)) names.Add(rd.GetString(0));
            }
            foreach (var nm in names)
            {
                // One-hour timeout because COUNT(*) on a large table can be slow.
                await using var c2 = new MySqlCommand($"SELECT COUNT(*) FROM {SafeSql.Q(target)}.{SafeSql.Q(nm)}", conn) { CommandTimeout = 3600 };
                total += Convert.ToInt64(await c2.ExecuteScalarAsync(ct));
            }
        }
        catch (Exception ex) { AppLog.Warn(L.F("{0}: row count failed: {1}", "{0}: đếm dòng lỗi: {1}", target, ex.Message), "restore"); }

        // Ends exactly at this database's share, where the next database starts.
        Step(basePct + spanPct, L.F("{0}: imported {1} tables, skipped {2}, rows in the 5 largest tables = {3}", "{0}: nhập {1} bảng, bỏ qua {2}, đếm 5 bảng lớn nhất = {3} dòng", target, okT, skT, Fmt.Count(total)));
        return (okT, skT, total);
    }

    /// <summary>
    /// Verification mode: drop dated `base_yyyyMMdd` databases older than the keep-days window,
    /// but only those on this Center's own verification list. Entries whose database no longer
    /// exists are removed from the list; any other database is never dropped.
    /// </summary>
    private static readonly Regex DatedDb = new(@"^(?<base>.+)_(?<d>\d{8})$", RegexOptions.Compiled);
    private async Task DropOldVerificationDbsAsync(MySqlConnection conn, CancellationToken ct)
    {
        // KeepDays below 1 is treated as 1.
        var keep = Math.Max(1, _rt.Config.Verify.KeepDays);
        // With keep 3 the cutoff is two days before today: a database dated two days ago is kept,
        // one dated three days ago is dropped.
        var cutoff = DateTime.Today.AddDays(-(keep - 1));
        var dbs = new List<string>();
        await using (var c = new MySqlCommand("SHOW DATABASES", conn))
        await using (var rd = await c.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct)) dbs.Add(rd.GetString(0));

        // Only databases this Center has recorded as its own verification databases
        var existing = new HashSet<string>(dbs, StringComparer.OrdinalIgnoreCase);
        var changed = false;
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var d in _rt.Config.VerifyDatabases.ToList())
        {
            // Listed names that no longer exist are removed from the list.
            if (!existing.Contains(d)) { _rt.Config.VerifyDatabases.Remove(d); changed = true; continue; }
            var m = DatedDb.Match(d);
            // Names without the _yyyyMMdd ending, names failing IsSafeName, invalid dates and
            // dates on or after the cutoff are left alone.
            if (!m.Success || !SafeSql.IsSafeName(d) ||
                !DateTime.TryParseExact(m.Groups["d"].Value, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var dd) || dd >= cutoff)
                continue;
            await Exec(conn, "DROP DATABASE " + SafeSql.Q(d), ct);
            _rt.Config.VerifyDatabases.Remove(d); changed = true;
            AppLog.Info(L.F("Dropped old verification database `{0}` (keeping {1} days)", "Xoá DB khôi phục thử cũ `{0}` (giữ {1} ngày)", d, keep), "restore");
        }
        // The config is written once, only if the list changed.
        if (changed) _rt.SaveConfig();
    }

    private static async Task Exec(MySqlConnection conn, string sql, CancellationToken ct)
    {
        // One-hour timeout for long DDL such as IMPORT TABLESPACE on big files.
        await using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 3600 };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Mirrors the whole tree, overwriting existing files; target paths are made by replacing the
    /// src text in each path with dst.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(src, dst));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(src, dst), true);
    }
}

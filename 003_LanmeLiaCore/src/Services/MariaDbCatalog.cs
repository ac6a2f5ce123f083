/*
 * Lists a MySQL or MariaDB server's databases and tables, checks whether the login holds the
 * privileges needed for mysqldump, and reconciles a saved backup selection with a fresh catalog.
 * Each async method opens its own unpooled connection from BuildConnectionString and disposes it
 * on return. The only shared state is the static set of hidden schema names. LoadAsync returns the
 * catalog that MergeSelection and NonInnoDbTables compare against the user's selections. IsMariaDb
 * turns a version string into the flag that picks the privilege list in MissingPrivilegesAsync.
 */
using System.Data;
using MySqlConnector;
using LanmeLia.Core.Models;

namespace LanmeLia.Core.Services;

public static class MariaDbCatalog
{
    /// <summary>
    /// Case-insensitive, so a schema reported as "SYS" is hidden too. Both passes of LoadAsync
    /// filter against this set.
    /// </summary>
    static readonly HashSet<string> HiddenDbs = new(StringComparer.OrdinalIgnoreCase)
        { "sys", "performance_schema", "information_schema" };

    /// <summary>
    /// A null database becomes an empty string, so the connection has no default schema. Pooling is
    /// off, so disposing the connection really closes it. Connecting fails after 8 seconds, while
    /// commands may run for up to 3600 seconds.
    /// </summary>
    public static string BuildConnectionString(DbConnectionInfo c, string password, string? database = null)
    {
        var b = new MySqlConnectionStringBuilder
        {
            Server = c.Host, Port = (uint)c.Port, UserID = c.User, Password = password,
            Database = database ?? "", ConnectionTimeout = 8, DefaultCommandTimeout = 3600,
            AllowPublicKeyRetrieval = true, SslMode = MySqlSslMode.Preferred, Pooling = false,
        };
        return b.ConnectionString;
    }

    /// <summary>Sunucu sürümü (VERSION()) — örn. "11.8.5-MariaDB-...".</summary>
    public static async Task<string> GetVersionAsync(DbConnectionInfo c, string password, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(BuildConnectionString(c, password));
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand("SELECT VERSION()", conn);
        // A NULL scalar yields an empty string rather than null.
        return (await cmd.ExecuteScalarAsync(ct))?.ToString() ?? "";
    }

    /// <summary>MariaDB mi? Eksik ayrıcalık kontrolünde kullanılır: MySQL'de REPLICATION CLIENT,
    /// MariaDB'de BINLOG MONITOR aranır.</summary>
    public static bool IsMariaDb(string version) => version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tüm veritabanları + tabloları. Sistem şemaları (sys, performance_schema,
    /// information_schema) listeden elenir.</summary>
    public static async Task<List<DbCatalog>> LoadAsync(DbConnectionInfo c, string password,
        CancellationToken ct = default)
    {
        // Keyed case-insensitively by schema name, so the table pass merges into the entries
        // created by SHOW DATABASES instead of duplicating them.
        var result = new Dictionary<string, DbCatalog>(StringComparer.OrdinalIgnoreCase);
        await using var conn = new MySqlConnection(BuildConnectionString(c, password));
        await conn.OpenAsync(ct);

        // Önce tüm veritabanları — tablosu olmayanlar da listede görünsün.
        await using (var cmd = new MySqlCommand("SHOW DATABASES", conn))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct))
            {
                var name = rd.GetString(0);
                if (!HiddenDbs.Contains(name)) result[name] = new DbCatalog { Name = name };
            }

        // Tablolar
        await using (var cmd = new MySqlCommand(@"
SELECT TABLE_SCHEMA, TABLE_NAME, CAST(IFNULL(TABLE_ROWS,0) AS SIGNED), CAST(IFNULL(DATA_LENGTH,0)+IFNULL(INDEX_LENGTH,0) AS SIGNED), IFNULL(ENGINE,'')
FROM information_schema.TABLES WHERE TABLE_TYPE='BASE TABLE' ORDER BY TABLE_SCHEMA, TABLE_NAME", conn))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct))
            {
                // The IFNULL and CAST wrappers guarantee non-null integers and strings, so
                // GetInt64 and GetString never meet NULL. The BASE TABLE filter leaves views out.
                var db = rd.GetString(0);
                if (HiddenDbs.Contains(db)) continue;
                // A schema that appears in information_schema but was absent from SHOW DATABASES
                // still gets an entry here.
                if (!result.TryGetValue(db, out var dbc)) result[db] = dbc = new DbCatalog { Name = db };
                dbc.Tables.Add(new TableInfo
                {
                    Name = rd.GetString(1), Rows = rd.GetInt64(2), Bytes = rd.GetInt64(3), Engine = rd.GetString(4)
                });
            }
        // Databases that have no tables keep an empty Tables list.
        return result.Values.OrderBy(d => d.Name).ToList();
    }

    /// <summary>SHOW GRANTS — mysqldump için gerekli ayrıcalıklardan eksik olanlar.</summary>
    public static async Task<List<string>> MissingPrivilegesAsync(DbConnectionInfo c, string password,
        bool mariaDb, CancellationToken ct = default)
    {
        // --lock-tables aktif → LOCK TABLES gerekli; --flush-logs → RELOAD;
        // --source-data (log_position) → MySQL 8.3'te REPLICATION CLIENT, MariaDB 10.5+'ta BINLOG MONITOR.
        var required = mariaDb
            ? new[] { "RELOAD", "PROCESS", "LOCK TABLES", "BINLOG MONITOR", "SELECT" }
            : new[] { "RELOAD", "PROCESS", "LOCK TABLES", "REPLICATION CLIENT", "BACKUP_ADMIN", "SELECT" };

        var missing = new List<string>();
        await using var conn = new MySqlConnection(BuildConnectionString(c, password));
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand("SHOW GRANTS", conn);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        var grantLines = new List<string>();
        while (await rd.ReadAsync(ct)) grantLines.Add(rd.GetString(0).ToUpperInvariant());
        // Upper-casing before joining makes every later check case-insensitive. The checks are
        // plain substring tests over all grant lines, so a database-level grant also counts.
        var all = string.Join("\n", grantLines);

        // ALL PRIVILEGES genel olarak geçiyorsa her şeyi içerir.
        if (all.Contains("ALL PRIVILEGES ON *.*")) return missing;

        // For example, on MySQL a single line "GRANT RELOAD, PROCESS ON *.* TO ..." leaves LOCK
        // TABLES, REPLICATION CLIENT, BACKUP_ADMIN and SELECT missing, in that order.
        foreach (var p in required)
        {
            // MariaDB'de REPLICATION CLIENT de kabul et (BINLOG MONITOR'ün eski adı)
            if (p == "BINLOG MONITOR" && all.Contains("REPLICATION CLIENT")) continue;
            if (!all.Contains(p)) missing.Add(p);
        }
        // An empty list means no required privilege is missing.
        return missing;
    }

    /// <summary>Eksik ayrıcalıklar için kopyalanabilir bir GRANT komutu üretir.</summary>
    public static string GrantSql(string user, string host, IEnumerable<string> privileges)
        => $"GRANT {string.Join(", ", privileges)} ON *.* TO '{user?.Replace("'", "''")}'@'{host?.Replace("'", "''")}';";

    /// <summary>Yeni bir catalog'u mevcut seçimle uzlaştırır: yeni tablolar (geçici tablolar hariç
    /// seçili) eklenir, catalog'da olmayanlar elenir. Mevcut tablolardaki kullanıcı kararı korunur.</summary>
    public static List<DbSelection> MergeSelection(List<DbSelection> existing, List<DbCatalog> catalog)
    {
        // The result follows catalog order, so databases that are no longer in the catalog drop
        // out.
        var result = new List<DbSelection>();
        foreach (var db in catalog)
        {
            var ex = existing.FirstOrDefault(x => x.Name.Equals(db.Name, StringComparison.OrdinalIgnoreCase));
            var sel = new DbSelection
            {
                Name = db.Name,
                Mode = ex?.Mode ?? DbMode.Skip,
                OwnSchedule = ex?.OwnSchedule,
            };
            foreach (var t in db.Tables)
            {
                var prev = ex?.Tables.FirstOrDefault(x => x.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                // A known table keeps its previous TableSelection object unchanged; only a new
                // table gets a fresh one, disabled when IsLikelyTemp matches.
                sel.Tables.Add(prev ?? new TableSelection
                {
                    Name = t.Name, Enabled = !IsLikelyTemp(t), FullOnly = false,
                });
            }
            result.Add(sel);
        }
        return result;
    }

    /// <summary>Geçici/önbellek tablosu sezgisi: MEMORY motorlu tablolar + tmp_/temp_ öneki.</summary>
    public static bool IsLikelyTemp(TableInfo t)
        => t.Engine.Equals("MEMORY", StringComparison.OrdinalIgnoreCase)
        || t.Name.StartsWith("tmp_", StringComparison.OrdinalIgnoreCase)
        || t.Name.StartsWith("temp_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Seçili (Selected/Full) veritabanlarında InnoDB olmayan tablolar — mysqldump varsayılan
    /// ayarlarla bunları tam-tutarlı alamaz (--single-transaction). Uyarı amaçlı.</summary>
    public static List<string> NonInnoDbTables(IEnumerable<DbCatalog> catalog, IEnumerable<DbSelection> scope)
    {
        var list = new List<string>();
        // Databases in Skip mode never produce warnings.
        foreach (var sel in scope.Where(s => s.Mode != DbMode.Skip))
        {
            var cat = catalog.FirstOrDefault(c => c.Name.Equals(sel.Name, StringComparison.OrdinalIgnoreCase));
            if (cat is null) continue;
            foreach (var t in cat.Tables)
            {
                // Only in Selected mode are explicitly disabled tables ignored; a table with no
                // entry in sel.Tables is still checked.
                if (sel.Mode == DbMode.Selected && sel.Tables.FirstOrDefault(x => x.Name == t.Name) is { Enabled: false })
                    continue;
                // An empty engine, which LoadAsync stores when ENGINE is NULL, is not reported. A
                // MEMORY table named cache in shop yields "shop.cache (MEMORY)".
                if (t.Engine.Length > 0 && !t.Engine.Equals("InnoDB", StringComparison.OrdinalIgnoreCase))
                    list.Add($"{cat.Name}.{t.Name} ({t.Engine})");
            }
        }
        return list;
    }
}

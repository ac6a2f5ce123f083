using System.Text;
using MySqlConnector;
using LanmeLia.Core.Models;

namespace LanmeLia.Core.Services;

/// <summary>
/// Dumps the full table STRUCTURE (SHOW CREATE TABLE — indexes, constraints, partitions, comments…) of every
/// database into one .sql per database, each block delimited by a marker line (used by Inspect to find what is
/// missing). A structure dump needs no table locks, and the same delimited format is what the per-table restore
/// splitter already understands.
/// </summary>
public static class SchemaDump
{
    /// <summary>
    /// Starts with "-- " so SQL clients read the marker as a comment.
    /// </summary>
    public const string Separator = "-- ;;--";
    public const string FolderName = "_schema";
    public record TableDef(string Name, string Engine, string CreateSql);

    /// <summary>Write one structure .sql per database under <paramref name="targetDir"/>/_schema. Returns table count.</summary>
    public static async Task<int> WriteAsync(DbConnectionInfo c, string password, IEnumerable<string> databases,
        string targetDir, CancellationToken ct)
    {
        var dir = Path.Combine(targetDir, FolderName);
        Directory.CreateDirectory(dir);
        int count = 0;
        await using var conn = new MySqlConnection(MariaDbCatalog.BuildConnectionString(c, password));
        await conn.OpenAsync(ct);
        foreach (var db in databases)
        {
            var sb = new StringBuilder();
            // This header sits before the first marker and has no TABLE line, so Read drops its
            // block.
            sb.AppendLine($"-- LanmeLia schema dump · database `{db}` · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            var tables = new List<(string name, string engine)>();
            // Only base tables are listed; views are left out.
            await using (var cmd = new MySqlCommand("SELECT TABLE_NAME, IFNULL(ENGINE,'') FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_TYPE='BASE TABLE' ORDER BY TABLE_NAME", conn))
            {
                cmd.Parameters.AddWithValue("@db", db);
                await using var rd = await cmd.ExecuteReaderAsync(ct);
                while (await rd.ReadAsync(ct)) tables.Add((rd.GetString(0), rd.GetString(1)));
            }
            foreach (var (name, engine) in tables)
            {
                try
                {
                    // identifiers escaped by doubling the backtick
                    await using var cmd = new MySqlCommand($"SHOW CREATE TABLE `{db.Replace("`", "``")}`.`{name.Replace("`", "``")}`", conn);
                    await using var rd = await cmd.ExecuteReaderAsync(ct);
                    if (await rd.ReadAsync(ct))
                    {
                        sb.AppendLine($"-- TABLE: {name}");
                        sb.AppendLine($"-- ENGINE: {engine}");
                        // Column 1 of SHOW CREATE TABLE holds the DDL; the semicolon is stripped
                        // again by Read.
                        sb.AppendLine(rd.GetString(1) + ";");
                        sb.AppendLine(Separator);
                        count++;
                    }
                }
                catch (Exception ex) // view/unusable definition — skip, don't fail the whole dump
                {
                    // Newlines are flattened so the reason stays a single comment line that Read
                    // ignores.
                    sb.AppendLine($"-- SKIPPED: {name} · {ex.Message.Replace('\n', ' ')}");
                    AppLog.Warn(L.T($"Skipped table structure `{db}`.`{name}`: {ex.Message}", $"Bỏ qua cấu trúc bảng `{db}`.`{name}`: {ex.Message}"), "schema");
                }
            }
            // UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(Path.Combine(dir, Util.SafeFileName(db) + ".sql"), sb.ToString(), new UTF8Encoding(false), ct);
        }
        return count;
    }

    /// <summary>Parse the Separator-delimited structure file back into tables.</summary>
    public static List<TableDef> Read(string sqlPath)
    {
        var text = File.ReadAllText(sqlPath);
        var result = new List<TableDef>();
        // Empty pieces, such as the text after the last marker, are dropped.
        foreach (var block in text.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
        {
            string? name = null, engine = null;
            var lines = new List<string>();
            foreach (var raw in block.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // 10 and 11 are the lengths of the "-- TABLE: " and "-- ENGINE: " prefixes.
                if (line.StartsWith("-- TABLE: ")) name = line[10..].Trim();
                else if (line.StartsWith("-- ENGINE: ")) engine = line[11..].Trim();
                else if (line.StartsWith("-- ")) continue;
                else lines.Add(line);
            }
            var sql = string.Join("\n", lines).Trim().TrimEnd(';');
            // Blocks without a TABLE line or DDL, including SKIPPED notes, yield no entry.
            if (name != null && sql.Length > 0) result.Add(new TableDef(name, engine ?? "", sql));
        }
        return result;
    }
}

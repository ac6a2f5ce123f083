using System.Text;
using System.Text.RegularExpressions;

namespace LanmeLia.Core.Security;

public static class SafeSql
{
    /// <summary>A server-announced schema/table name we are about to turn into a LOCAL file path. The peer controls
    /// this string; without a whitelist a name of "../../Startup/x.bat" walks out of the layer directory and lands a
    /// file where Windows runs it at the next logon. '..' alone would not be enough (names are freeform), so ban
    /// separators, trailing dots/spaces and control characters too.</summary>
    public static bool IsSafeName(string? s)
    {
        // Names longer than 64 characters are refused.
        if (string.IsNullOrEmpty(s) || s.Length > 64) return false;
        if (s is "." or ".." || s.Contains("..")) return false;
        // Windows drops trailing dots and spaces from file names, so "x." would become "x".
        if (s[0] == ' ' || s[^1] == ' ' || s[^1] == '.') return false;
        if (s.IndexOfAny(BadNameChars) >= 0) return false;
        foreach (var c in s) if (char.IsControl(c)) return false;
        return true;
    }

    /// <summary>
    /// These are the characters invalid in Windows file names, plus backtick and NUL.
    /// </summary>
    private static readonly char[] BadNameChars = new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '`', '\0' };

    /// <summary>Quote a MySQL identifier for dynamic SQL, doubling any embedded backtick instead of trusting the
    /// sender to have matched the real name.</summary>
    public static string Q(string ident) => "`" + ident.Replace("`", "``") + "`";

    /// <summary>True when <paramref name="path"/> resolves INSIDE <paramref name="root"/>.</summary>
    public static bool IsInside(string root, string path)
    {
        // A trailing separator is appended so "/data/root2" is not counted as inside "/data/root".
        // The root itself is not counted as inside.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Case-insensitive on Windows, where paths differ only by case.
        return Path.GetFullPath(path).StartsWith(rootFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Validate the CREATE TABLE statement carried in a peer's message before it is executed:
    ///   * only ONE statement, for the ONE table it announced (else `CREATE TABLE pwned (...); DROP …` runs);
    ///   * no comments other than MySQL versioned comments, whose content is checked like the rest of the statement;
    ///   * what follows the identifier must be a column-definition parenthesis;
    ///   * no clause that reads data or names another table or a path — SELECT/UNION/INTO OUTFILE and friends,
    ///     {DATA|INDEX} DIRECTORY, CONNECTION=, TABLESPACE;
    ///   * and exactly one ENGINE value, looked up by keyword, which must be InnoDB.
    /// Returns null when it is safe, otherwise a short reason.
    /// </summary>
    public static string? CheckCreateTable(string sql, string table)
    {
        if (string.IsNullOrWhiteSpace(sql) || sql.Length > 512 * 1024) return "empty or too long";

        // Walk the whole statement once. String literals and backtick identifiers are collapsed to stable markers so a
        // semicolon, a comment or a keyword INSIDE them cannot be mistaken for real SQL; a '/' or '#' anywhere outside
        // a string can only start a comment, and comments are where 'CONNECTION="db2/t"' and friends hide.
        var plain = new System.Text.StringBuilder(sql.Length);
        string? name = null;
        int i = 0; int n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (c is '\'' or '"')
            {
                char quote = c; i++;
                while (true)
                {
                    if (i >= n) return "unterminated string";
                    // A backslash escapes the next character, so an escaped quote does not end the
                    // literal.
                    if (sql[i] == '\\') { i += 2; continue; }
                    // A doubled quote is an escaped quote, not the end of the string.
                    if (sql[i] == quote) { if (i + 1 < n && sql[i + 1] == quote) { i += 2; continue; } i++; break; }
                    i++;
                }
                plain.Append(" '' ");
            }
            else if (c == '`')
            {
                var id = new System.Text.StringBuilder();
                i++;
                while (true)
                {
                    if (i >= n) return "unterminated identifier";
                    if (sql[i] == '`') { if (i + 1 < n && sql[i + 1] == '`') { id.Append('`'); i += 2; continue; } i++; break; }
                    id.Append(sql[i]); i++;
                }
                if (name == null) { name = id.ToString(); plain.Append('\uE000'); }
                else plain.Append(" id ");
            }
            else if (c == ';') return "more than one statement";
            else if (c == '#') return "comment";
            else if (c == '-' && i + 1 < n && sql[i + 1] == '-') return "comment";
            else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) return "unterminated comment";
                var body = sql[(i + 2)..end];
                if (!VersionedComment.IsMatch(body)) return "comment";
                // MySQL runs everything after the version digits, so `/*!50001 PARTITION BY RANGE (x) (PARTITION p0
                // VALUES LESS THAN (0))*/` changes the shape of the statement. Its content is checked like the rest;
                // quotes, identifiers and comment markers inside it are refused outright.
                var inner = body[VersionedComment.Match(body).Length..];
                if (inner.IndexOfAny(new[] { '\'', '"', '`', ';', '/', '#' }) >= 0) return "comment";
                plain.Append(' ').Append(inner).Append(' ');
                i = end + 2;
            }
            else { plain.Append(c); i++; }
        }

        string s = plain.ToString();
        if (name == null || !Head.IsMatch(s)) return "not a CREATE TABLE statement";
        if (!string.Equals(name, table, StringComparison.Ordinal)) return "table name does not match";

        var clause = Banned.Match(s);
        if (clause.Success) return "forbidden clause " + clause.Value.Trim();

        var engines = Engine.Matches(s);
        // Exactly one ENGINE is required. A statement with none is refused, as is one that names
        // the engine twice.
        if (engines.Count != 1 || !engines[0].Groups[1].Value.Equals("InnoDB", StringComparison.OrdinalIgnoreCase)) return "engine is not InnoDB";
        return null;
    }

    static readonly Regex Head = new(@"^\s*CREATE\s+TABLE\s+(IF\s+NOT\s+EXISTS\s+)?\uE000\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Banned = new(@"\b(SELECT|UNION|HANDLER|LOAD|INTO|OUTFILE|DUMPFILE)\b|\bDATA\s+DIRECTORY\b|\bINDEX\s+DIRECTORY\b|\bCONNECTION\s*=|\bTABLESPACE\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Engine = new(@"\bENGINE\b\s*=?\s*(\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Five or six version digits then whitespace, with an optional M prefix.
    /// </summary>
    static readonly Regex VersionedComment = new(@"^M?!\d{5,6}\s", RegexOptions.Compiled);
}

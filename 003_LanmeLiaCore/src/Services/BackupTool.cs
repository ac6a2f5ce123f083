using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanmeLia.Core.Services;

/// <summary>
/// The mariabackup / mariadb-backup program. Its files only fit a server of the same major.minor
/// version, so the tool is chosen by the server's version.
/// </summary>
public static class BackupTool
{
    public class RunResult
    {
        public int ExitCode { get; set; }
        /// <summary>Exit 0 alone is not enough: mariabackup ends a good run with "completed OK!".</summary>
        public bool CompletedOk { get; set; }
        public List<string> Tail { get; set; } = new();
        public string LastLine { get; set; } = "";
    }

    static readonly string[] Names = { "mariabackup", "mariadb-backup" };

    /// <summary>"11.8.5-MariaDB-ubu2404" → "11.8"; text without a version stays as it is.</summary>
    public static string MajorMinor(string v)
    {
        var m = Regex.Match(v ?? "", @"(\d+)\.(\d+)");
        return m.Success ? m.Groups[1].Value + "." + m.Groups[2].Value : (v ?? "");
    }

    public static bool IsBackupToolName(string path) =>
        Names.Contains(Path.GetFileNameWithoutExtension(path.Trim()).ToLowerInvariant());

    /// <summary>
    /// A configured path that exists wins. Otherwise the usual install folders and PATH are searched
    /// for a tool whose version matches the server's major.minor; null when none does.
    /// </summary>
    public static string? Find(string dbVersion, string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath.Trim())) return configuredPath.Trim();
        var want = MajorMinor(dbVersion ?? "");
        foreach (var candidate in Candidates())
        {
            if (!File.Exists(candidate)) continue;
            if (want.Length == 0 || MajorMinor(VersionOf(candidate)) == want) return candidate;
        }
        return null;
    }

    static IEnumerable<string> Candidates()
    {
        var exe = OperatingSystem.IsWindows() ? ".exe" : "";
        var dirs = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (pf.Length > 0 && Directory.Exists(pf))
                    dirs.AddRange(Directory.GetDirectories(pf, "MariaDB*").OrderByDescending(d => d).Select(d => Path.Combine(d, "bin")));
        }
        else dirs.AddRange(new[] { "/usr/bin", "/usr/local/bin", "/usr/local/mysql/bin", "/opt/mariadb/bin" });
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var d in dirs.Distinct())
            foreach (var n in Names)
                yield return Path.Combine(d, n + exe);
    }

    /// <summary>"mariadb-backup based on MariaDB server 10.11.6-MariaDB …" → "10.11.6-MariaDB …".</summary>
    static string VersionOf(string tool)
    {
        try
        {
            var psi = new ProcessStartInfo(tool, "--version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(10000);
            var m = Regex.Match(text, @"server\s+(\S+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : text;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Lines that --prepare prints as errors although nothing is wrong: tables that were left out
    /// of a partial backup still stand in the InnoDB dictionary, and io_uring may be unavailable.
    /// </summary>
    public static bool IsHarmlessPrepareNoise(string lowerLine) =>
        lowerLine.Contains("operating system error number 2")
        || lowerLine.Contains("the error means the system cannot find the path specified")
        || lowerLine.Contains("cannot open datafile for read-only")
        || lowerLine.Contains("io_uring")
        || lowerLine.Contains("if you are installing innodb, remember that you must create directories yourself");

    /// <summary>
    /// Runs the tool and hands every output line to onLine (mariabackup writes its log on stderr).
    /// Cancelling kills the whole process tree.
    /// </summary>
    public static async Task<RunResult> RunAsync(string tool, IEnumerable<string> args, Action<string> onLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var res = new RunResult();
        var gate = new object();
        bool ok = false;
        void Line(string? s)
        {
            if (s is null) return;
            lock (gate)
            {
                if (s.Contains("completed OK!", StringComparison.Ordinal)) ok = true;
                res.Tail.Add(s);
                if (res.Tail.Count > 50) res.Tail.RemoveAt(0);
                if (s.Trim().Length > 0) res.LastLine = s.Trim();
                try { onLine(s); } catch { }
            }
        }
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => Line(e.Data);
        p.ErrorDataReceived += (_, e) => Line(e.Data);
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        p.WaitForExit();
        res.ExitCode = p.ExitCode;
        res.CompletedOk = p.ExitCode == 0 && ok;
        return res;
    }

    /// <summary>Reads "key = value" from the checkpoints file that mariabackup leaves in a backup.</summary>
    public static string? ReadCheckpoint(string dir, string key)
    {
        foreach (var name in new[] { "mariadb_backup_checkpoints", "xtrabackup_checkpoints" })
        {
            var f = Path.Combine(dir, name);
            if (!File.Exists(f)) continue;
            foreach (var line in File.ReadAllLines(f))
            {
                var i = line.IndexOf('=');
                if (i > 0 && line[..i].Trim() == key) return line[(i + 1)..].Trim();
            }
        }
        return null;
    }
}

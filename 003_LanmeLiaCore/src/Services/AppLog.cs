using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace LanmeLia.Core.Services;

public class LogEntry
{
    /// <summary>Local time.</summary>
    public DateTime Time { get; set; }
    public LogKind Level { get; set; }
    public string LevelText => Level switch { LogKind.Ok => "OK", LogKind.Warn => "WARN", LogKind.Error => "ERROR", _ => "INFO" };
    public string Source { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// The app log: one text file per day under the folder given to Configure (kept 30 days), and
/// the newest entries in memory for the Log page.
/// </summary>
public static class AppLog
{
    const int RingSize = 1000;
    const int KeepDays = 30;
    static readonly object Gate = new();
    static readonly LinkedList<LogEntry> Ring = new();
    static readonly ConcurrentDictionary<string, (DateTime Start, int Count)> Limits = new();
    static string? _dir;

    /// <summary>Raised for every entry, possibly off the UI thread.</summary>
    public static event Action<LogEntry>? Logged;

    public static string CurrentFile =>
        Path.Combine(_dir ?? Path.GetTempPath(), "lanmelia-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static void Configure(string logDir)
    {
        Directory.CreateDirectory(logDir);
        _dir = logDir;
        try
        {
            foreach (var f in Directory.GetFiles(logDir, "lanmelia-*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-KeepDays)) File.Delete(f);
        }
        catch { }
    }

    public static void Info(string msg, string category) => Write(LogKind.Info, msg, category);
    public static void Ok(string msg, string category) => Write(LogKind.Ok, msg, category);
    public static void Warn(string msg, string category) => Write(LogKind.Warn, msg, category);
    public static void Error(string msg, string category) => Write(LogKind.Error, msg, category);

    /// <summary>The screen gets the message; the file also gets the stack.</summary>
    public static void Error(string msg, Exception ex, string category) =>
        Write(LogKind.Error, $"{msg}: {ex.GetType().Name}: {ex.Message}", category, ex.ToString());

    /// <summary>
    /// At most <paramref name="n"/> warnings per key in ten minutes, so a flood of bad requests
    /// from one address can't fill the log.
    /// </summary>
    public static void WarnLimited(string key, string msg, string category, int n = 5)
    {
        var now = DateTime.UtcNow;
        var e = Limits.AddOrUpdate(key, _ => (now, 1),
            (_, old) => now - old.Start > TimeSpan.FromMinutes(10) ? (now, 1) : (old.Start, old.Count + 1));
        if (e.Count <= n) Warn(msg, category);
        if (Limits.Count > 10_000) Limits.Clear();
    }

    /// <summary>
    /// Text that a peer controls goes into one log line: no line breaks or control characters,
    /// and no longer than max.
    /// </summary>
    public static string Clean(string? s, int max = 200)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(Math.Min(s.Length, max));
        foreach (var c in s)
        {
            sb.Append(char.IsControl(c) ? ' ' : c);
            if (sb.Length >= max) break;
        }
        return sb.ToString().Trim();
    }

    public static List<LogEntry> Snapshot(int max)
    {
        lock (Gate) return Ring.Take(Math.Max(0, max)).ToList();
    }

    static void Write(LogKind kind, string msg, string category, string? detail = null)
    {
        var e = new LogEntry { Time = DateTime.Now, Level = kind, Source = category ?? "", Message = msg ?? "" };
        lock (Gate)
        {
            Ring.AddFirst(e);
            if (Ring.Count > RingSize) Ring.RemoveLast();
            if (_dir != null)
            {
                try
                {
                    File.AppendAllText(CurrentFile, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1,-5} [{2}] {3}{4}",
                        e.Time, e.LevelText, e.Source, e.Message.Replace("\r", " ").Replace("\n", " "), Environment.NewLine)
                        + (detail is null ? "" : detail + Environment.NewLine));
                }
                catch { }
            }
        }
        foreach (var h in Logged?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { ((Action<LogEntry>)h)(e); } catch { }
    }
}

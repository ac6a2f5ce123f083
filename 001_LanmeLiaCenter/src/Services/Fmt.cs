/*
 * Turns percentages, counts, byte rates, durations, schedule intervals and dates into short
 * display strings, choosing English or Vietnamese wording through L. Every numeric path goes
 * through Safe first, so a NaN or infinite input shows as 0, and percentages are clamped to 0–100
 * for both labels and CSS widths. Each nullable date overload shows a dash for null and otherwise
 * defers to its non-null twin.
 */
using System.Globalization;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>Formatting utilities shared by the pages. Numbers and dates are formatted with the
/// invariant culture ("2.4 GB", "3/312"); the Vietnamese UI uses dot thousand separators.</summary>
public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A value that may be NaN/Infinity becomes 0, so an empty (totalBytes=0) record
    /// cannot produce "NaN%" or a "width:NaN%" progress bar.</summary>
    private static double Safe(double v) => double.IsFinite(v) ? v : 0;
    /// <summary>
    /// Keeps up to two decimals for a style width, e.g. 150 becomes "100" and 33.333 becomes
    /// "33.33".
    /// </summary>
    public static string Css(double percent) => Math.Clamp(Safe(percent), 0, 100).ToString("0.##", Inv);
    public static string N(double v) => Safe(v).ToString("0.##", Inv);
    public static string Pct(double percent) => Math.Clamp(Safe(percent), 0, 100).ToString("0", Inv);
    public static string Count(long n)
    {
        string s = n.ToString("N0", Inv);
        // N0 groups with commas, e.g. 12345 gives "12,345", which becomes "12.345" in Vietnamese.
        return L.Vi ? s.Replace(',', '.') : s;   // the Vietnamese UI uses dot separators
    }

    public static string Dt(DateTime t) => t.ToString(L.DateTimeFmt, Inv);
    public static string Dt(DateTime? t) => t == null ? "—" : Dt(t.Value);
    public static string D(DateTime t) => t.ToString(L.DateFmt, Inv);
    public static string D(DateTime? t) => t == null ? "—" : D(t.Value);
    public static string Full(DateTime t) => t.ToString(L.DateFmt + " HH:mm", Inv);
    public static string Full(DateTime? t) => t == null ? "—" : Full(t.Value);
    public static string Hm(DateTime t) => t.ToString("HH:mm", Inv);
    public static string Hms(DateTime t) => t.ToString("HH:mm:ss", Inv);
    public static string Day(DateTime t) => t.ToString(L.Vi ? "dd/MM" : "MM-dd", Inv);

    /// <summary>
    /// A time from today shows only hours and minutes; any other day gets the full date and time.
    /// </summary>
    public static string Smart(DateTime t) => t.Date == DateTime.Today ? Hm(t) : Dt(t);
    public static string Smart(DateTime? t) => t == null ? "—" : Smart(t.Value);

    public static string Duration(double seconds)
    {
        // Negative or non-finite input counts as zero; the hour branch drops seconds, e.g. 3725 s
        // gives "1 h 2 min".
        seconds = Math.Max(0, Safe(seconds));
        TimeSpan t = TimeSpan.FromSeconds(seconds);
        if (seconds < 60) return L.F("{0} s", "{0} giây", Math.Round(seconds).ToString("0", Inv));
        if (t.TotalHours >= 1) return L.F("{0} h {1} min", "{0} giờ {1} phút", (int)t.TotalHours, t.Minutes);
        return L.F("{0} min {1} s", "{0} phút {1} giây", t.Minutes, t.Seconds);
    }

    public static string Ago(DateTime? t)
    {
        if (t == null) return L.T("never", "chưa có");
        // Each unit is truncated, not rounded, so 90 minutes ago shows "1 h ago".
        TimeSpan d = DateTime.Now - t.Value;
        if (d.TotalMinutes < 1) return L.T("just now", "vừa xong");
        if (d.TotalMinutes < 60) return L.F("{0} min ago", "{0} phút trước", (int)d.TotalMinutes);
        if (d.TotalHours < 24) return L.F("{0} h ago", "{0} giờ trước", (int)d.TotalHours);
        return L.F("{0} d ago", "{0} ngày trước", (int)d.TotalDays);
    }

    public static string Kind(BackupKind k) => k == BackupKind.Full ? "Full" : "Incremental";

    public static string Rate(double bytesPerSecond)
        => Util.FormatBytes((long)Math.Max(0, Safe(bytesPerSecond))) + "/s";

    public static string Every(int minutes)
    {
        if (minutes <= 0) return L.T("Manual only", "Chỉ chạy tay");
        // Whole days are tested before whole hours, so 2880 gives "Every 2 days", 120 gives "Every
        // 2 h" and 90 stays "Every 90 min".
        if (minutes % 1440 == 0) return minutes == 1440 ? L.T("Daily", "Hằng ngày") : L.F("Every {0} days", "Mỗi {0} ngày", minutes / 1440);
        if (minutes % 60 == 0) return minutes == 60 ? L.T("Hourly", "Mỗi giờ") : L.F("Every {0} h", "Mỗi {0} giờ", minutes / 60);
        return L.F("Every {0} min", "Mỗi {0} phút", minutes);
    }

    public static string Eta(long remainingBytes, double bytesPerSecond)
    {
        // The negated comparison also catches a NaN rate, so no estimate is shown instead of a
        // meaningless one.
        if (remainingBytes <= 0 || !(bytesPerSecond > 0)) return "";
        return L.F("about {0} left", "còn khoảng {0}", Duration(remainingBytes / bytesPerSecond));
    }
}

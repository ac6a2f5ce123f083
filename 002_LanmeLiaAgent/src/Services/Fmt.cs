using System.Globalization;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>Shared formatters. English first, then Vietnamese.</summary>
public static class Fmt
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // never let a NaN/Infinity leak into a CSS width or an inline style attribute
    static double Safe(double v) => double.IsFinite(v) ? v : 0;

    // culture-independent width for inline CSS like style="width:42,5%" — commas are invalid CSS
    public static string Css(double percent) => Math.Clamp(Safe(percent), 0, 100).ToString("0.##", Inv);

    /// <summary>number with dot decimals regardless of the Windows locale</summary>
    public static string N(double v) => Safe(v).ToString("0.##", Inv);

    // integer percent, culture-independent
    public static string Pct(double percent) => Math.Clamp(Safe(percent), 0, 100).ToString("0", Inv);

    // thousand separators that follow the English/Vietnamese toggle: Vietnamese uses "." (10.000),
    // English uses "," (10,000) — the invariant grouping separator is a comma, remapped to a dot
    public static string Count(long n)
    {
        // Invariant N0 always groups with commas, so 1234567 gives "1,234,567", and the Vietnamese
        // swap yields "1.234.567".
        var s = n.ToString("N0", Inv);
        return L.Vi ? s.Replace(',', '.') : s;
    }

    /// <summary>
    /// The pattern comes from the language setting. The invariant culture keeps separators and
    /// digits independent of the Windows locale.
    /// </summary>
    public static string Dt(DateTime t) => t.ToString(L.DateTimeFmt, Inv);
    public static string Dt(DateTime? t) => t is { } d ? Dt(d) : "—";
    public static string D(DateTime t) => t.ToString(L.DateFmt, Inv);
    public static string D(DateTime? t) => t is { } d ? D(d) : "—";
    public static string Full(DateTime t) => t.ToString(L.DateFmt + " HH:mm", Inv);
    public static string Full(DateTime? t) => t is { } d ? Full(d) : "—";
    public static string Hm(DateTime t) => t.ToString("HH:mm", Inv);
    public static string Hms(DateTime t) => t.ToString("HH:mm:ss", Inv);
    public static string Day(DateTime t) => t.ToString(L.Vi ? "dd/MM" : "MM-dd", Inv);

    /// <summary>today → time only; older → full date</summary>
    public static string Smart(DateTime t) => t.Date == DateTime.Today ? Hm(t) : Dt(t);
    public static string Smart(DateTime? t) => t is { } d ? Smart(d) : "—";

    public static string Duration(double seconds)
    {
        seconds = Math.Max(0, Safe(seconds));
        var ts = TimeSpan.FromSeconds(seconds);
        // Under a minute the rounded seconds are shown, so 59.6 gives "60 s" rather than switching
        // to minutes.
        if (seconds < 60) return L.F("{0} s", "{0} giây", Math.Round(seconds).ToString("0", Inv));
        // Uses TotalHours, not Hours, so days fold into hours: 90000 s gives "25 h 0 min", and
        // leftover seconds are dropped.
        if (ts.TotalHours >= 1) return L.F("{0} h {1} min", "{0} giờ {1} phút", (int)ts.TotalHours, ts.Minutes);
        return L.F("{0} min {1} s", "{0} phút {1} giây", ts.Minutes, ts.Seconds);
    }

    public static string Ago(DateTime? t)
    {
        if (t is null) return L.T("never", "chưa có");
        // A time in the future gives a negative span, which falls into "just now". Each unit
        // truncates, so 119 s is "1 min ago".
        var d = DateTime.Now - t.Value;
        if (d.TotalMinutes < 1) return L.T("just now", "vừa xong");
        if (d.TotalMinutes < 60) return L.F("{0} min ago", "{0} phút trước", (int)d.TotalMinutes);
        if (d.TotalHours < 24) return L.F("{0} h ago", "{0} giờ trước", (int)d.TotalHours);
        return L.F("{0} d ago", "{0} ngày trước", (int)d.TotalDays);
    }

    public static string Kind(BackupKind k) => k == BackupKind.Full ? "Full" : "Incremental";

    // transfer speed, e.g. "12.3 MB/s"
    public static string Rate(double bytesPerSecond) =>
        Util.FormatBytes((long)Math.Max(0, Safe(bytesPerSecond))) + "/s";

    // backup interval, e.g. 1440 -> "Daily", 60 -> "Hourly", 90 -> "Every 90 min"
    public static string Every(int minutes)
    {
        if (minutes <= 0) return L.T("Manual only", "Chỉ chạy tay");
        // Whole days are tested before whole hours: 2880 gives "Every 2 days" and 120 gives "Every
        // 2 h".
        if (minutes % (24 * 60) == 0) return minutes == 24 * 60 ? L.T("Daily", "Hằng ngày") : L.F("Every {0} days", "Mỗi {0} ngày", minutes / (24 * 60));
        if (minutes % 60 == 0) return minutes == 60 ? L.T("Hourly", "Mỗi giờ") : L.F("Every {0} h", "Mỗi {0} giờ", minutes / 60);
        return L.F("Every {0} min", "Mỗi {0} phút", minutes);
    }

    // rough time remaining, e.g. about "12 min left" / còn khoảng "12 phút"
    public static string Eta(long remainingBytes, double bytesPerSecond) =>
        remainingBytes <= 0 || !(bytesPerSecond > 0) ? "" : L.F("about {0} left", "còn khoảng {0}", Duration(remainingBytes / bytesPerSecond));
}

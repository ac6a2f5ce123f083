/*
 * Derives the dashboard's text, status tones, grouping and next-run times for an agent record,
 * reading the record without changing it. Status is the central classifier, and TileTone,
 * Attention and Group each map its tone string to a colour, a sort rank or a bucket, so adding a
 * tone means updating all three switches. Setup combines the plan, backup history, prepare state
 * and restore history into four ordered onboarding steps.
 */
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components;

public static class AgentView
{
    /// <summary>
    /// Online means seen within the last five minutes by the local clock. A null LastSeen always
    /// counts as offline.
    /// </summary>
    public static bool IsOnline(AgentRecord a) => a.LastSeen.HasValue && (DateTime.Now - a.LastSeen.Value).TotalMinutes < 5;
    /// <summary>
    /// Only history entries that have a stored path are counted. For example, entries of 100 and
    /// 200 bytes where only the first has a path give 100.
    /// </summary>
    public static long StoredBytes(AgentRecord a) => a.History.Where(h => h.StoredPath != null).Sum(h => h.Bytes);
    public static string ModeText(ConnectionMode m) =>
        m == ConnectionMode.AgentCallsCenter ? L.T("Mode 1 · Agent calls out", "Cách 1 · Agent gọi ra") : L.T("Mode 2 · Center calls in", "Cách 2 · Center gọi vào");

    /// <summary>
    /// An incremental interval of zero or less selects the full-only wording.
    /// </summary>
    public static string ScheduleText(Plan p) => p.Schedule.Enabled
        ? (p.Schedule.IncrementalEveryMinutes <= 0
            ? L.F("Full daily at {0}", "Full hằng ngày lúc {0}", p.Schedule.FullAt)
            : L.F("Full daily at {0} · incremental every {1} min", "Full hằng ngày lúc {0} · incremental mỗi {1} phút", p.Schedule.FullAt, p.Schedule.IncrementalEveryMinutes))
        : L.T("Schedule paused", "Lịch đang tạm dừng");

    public static string Scope(AgentRecord a) => string.Join(", ", a.Plan.Scope.Where(s => s.Mode != DbMode.Skip).Select(s => s.Name));

    /// <summary>
    /// The checks run in priority order and the first match wins. An unconfirmed agent reads as
    /// awaiting confirmation even when offline, and a busy agent shows Running even if LastError is
    /// set.
    /// </summary>
    public static (string Tone, string Text) Status(AgentRecord a) =>
        !a.Confirmed ? ("warn", L.T("Awaiting confirmation", "Chờ xác nhận"))
        : !IsOnline(a) ? ("warn", L.F("Offline {0}", "Mất liên lạc {0}", Fmt.Ago(a.LastSeen)))
        : a.Status.Busy ? ("blue", L.T("Running", "Đang chạy"))
        : a.Status.LastError.Length > 0 ? ("err", L.T("Error", "Lỗi"))
        : a.Status.Warnings.Count > 0 ? ("warn", L.T("Warnings", "Có cảnh báo"))
        : ("ok", L.T("Healthy", "Bình thường"));

    public static string TileTone(AgentRecord a) => Status(a).Tone switch
    {
        "ok" => "green", "warn" => "amber", "err" => "red", _ => "blue",
    };

    /// <summary>
    /// While busy, progress below 70 gives stage 0, 70 to 87 gives 1, and 88 or more gives 2, so
    /// progress 75 yields 1. When idle, a non-empty spool gives 3. Otherwise the result is 4 if the
    /// Center is active, or -1 for no stage.
    /// </summary>
    public static int StageIndex(AgentRecord a, bool centerActive)
    {
        if (a.Status.Busy) return a.Status.Progress < 70 ? 0 : a.Status.Progress < 88 ? 1 : 2;
        if (centerActive) return a.Status.Spool.Count > 0 ? 3 : 4;
        return a.Status.Spool.Count > 0 ? 3 : -1;
    }

    /// <summary>
    /// A lower rank means more urgent, so an ascending sort puts errors first.
    /// </summary>
    public static int Attention(AgentRecord a) => Status(a).Tone switch
    { "err" => 0, "warn" => 1, "blue" => 2, _ => 3 };

    /// <summary>
    /// Offline is checked before the tone, so an unconfirmed agent that is also offline lands in
    /// "off" rather than "warn".
    /// </summary>
    public static string Group(AgentRecord a) => !IsOnline(a) ? "off" : Status(a).Tone switch
    {
        "err" => "err", "warn" => "warn", "blue" => "run", _ => "ok",
    };

    public static DateTime? NextFull(AgentRecord a)
    {
        if (!a.Plan.Schedule.Enabled) return null;
        TimeSpan? t = Util.ParseHm(a.Plan.Schedule.FullAt);
        if (t == null) return null;
        DateTime next = DateTime.Today.Add(t.Value);
        // If today's time has already passed, the run rolls to tomorrow. For example, FullAt 02:00
        // checked at 09:00 returns tomorrow at 02:00.
        return next > DateTime.Now ? next : next.AddDays(1);
    }

    public static DateTime? NextIncremental(AgentRecord a)
    {
        int every = a.Plan.Schedule.IncrementalEveryMinutes;
        if (!a.Plan.Schedule.Enabled || every <= 0) return null;
        // The next run is the last backup plus the interval, pulled back to now when overdue. With
        // no backup yet, it is now plus the interval.
        DateTime next = (a.Status.LastBackupAt ?? DateTime.Now).AddMinutes(every);
        return next < DateTime.Now ? DateTime.Now : next;
    }

    /// <summary>Has any database other than mysql been put in scope?</summary>
    public static bool HasScope(AgentRecord a) => a.Plan.Scope.Any(s => s.Mode != DbMode.Skip && !s.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase));

    public record SetupStep(string Title, string Hint, bool Done, string Action);

    /// <summary>The four steps from "just installed" to "proven restorable", computed from what the Center actually knows.</summary>
    public static List<SetupStep> Setup(AgentRecord a, CenterConfig cfg)
    {
        bool planSent = HasScope(a);
        // The plan counts as held only when the Agent reports a version at least as new as a
        // saved, positive plan version.
        bool planHeld = planSent && a.Status.PlanVersion >= a.Plan.Version && a.Plan.Version > 0;
        bool backedUp = a.History.Any(h => h.Ok && h.Kind == BackupKind.Full);
        bool prepared = a.PreparedDataTime != null;
        bool testRestored = a.RestoreHistory.Any(r => r.Ok);
        return
        [
            new(L.T("Choose databases and schedule", "Chọn CSDL và lịch backup"),
                planHeld ? L.T("The Agent holds the latest plan.", "Agent đã nhận kế hoạch mới nhất.")
                : planSent ? L.T("Saved — waiting for the Agent to pick it up (within 1 minute).", "Đã lưu — chờ Agent nhận (tối đa 1 phút).")
                : L.T("Tick the databases to back up, set the times, then save.", "Đánh dấu các DB cần backup, đặt giờ rồi bấm lưu."),
                planHeld, "settings"),
            new(L.T("First full backup", "Bản full đầu tiên"),
                backedUp ? L.T("Received.", "Đã nhận.") : L.T("Runs at the scheduled time, or start it now.", "Chạy theo lịch, hoặc bấm chạy ngay."),
                backedUp, "full"),
            new(L.T("Ready to restore on this Center", "Sẵn sàng khôi phục trên Center"),
                prepared ? L.F("Restorable to {0}.", "Khôi phục được tới {0}.", Fmt.Dt(a.PreparedDataTime!.Value))
                : a.PrepareStatus.Length > 0 ? a.PrepareStatus : L.T("Prepared automatically after the first full backup arrives.", "Tự prepare sau khi nhận bản full đầu tiên."),
                prepared, ""),
            new(L.T("Test restore passed", "Khôi phục thử đạt"),
                testRestored ? L.T("Proven restorable.", "Đã chứng minh khôi phục được.")
                : cfg.Verify.Enabled ? L.F("Daily test restore runs at {0}.", "Khôi phục thử chạy hằng ngày lúc {0}.", cfg.Verify.At)
                : L.T("Run a test restore, or turn on the daily test in Settings.", "Chạy khôi phục thử, hoặc bật khôi phục thử hằng ngày trong Cài đặt."),
                testRestored, "restore"),
        ];
    }
}

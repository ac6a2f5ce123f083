/*
 * Renders the dashboard page at the application root from the current agents, configuration,
 * license and restore state and the application log. BuildRenderTree first derives the shared
 * aggregates: the 24-hour and 14-day job sets, today's verification restores, warning pairs,
 * online and warning counts, stored and free bytes, slot usage, chart bars and slices, and the
 * agents doing file copy. It then emits the markup top to bottom: header status, license and
 * warning notes, KPI cards, an optional restore card, the bar chart and donut, the agent table, a
 * recent-activity timeline and the disk file copy card. Every figure lives in locals, so each
 * render recomputes it from the state as it is at that moment. A few values used by only one card,
 * such as the verification label and the per-account file quotas, are computed next to the markup
 * that shows them.
 */
using Microsoft.AspNetCore.Components;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

/// <summary>
/// Served at the application root, so this page is what opens when no other path is requested.
/// </summary>
[Route("/")]
public class Overview : LiveComponent
{
    /// <summary>
    /// Only Current is read: when it is non-null the page adds a restore card with its agent name,
    /// percent and stage. The null! initialiser only quiets nullable warnings, since Blazor assigns
    /// [Inject] properties before the first render.
    /// </summary>
    [Inject] private RestoreService Restore { get; set; } = null!;
    /// <summary>
    /// Read for Slots (the slot bar's denominator and the unit text on the agents card), and for
    /// DaysLeft and IsTrial (the expiry note).
    /// </summary>
    [Inject] private LicenseService License { get; set; } = null!;

    /// <summary>
    /// The integer passed with each builder call is a sequence number that Blazor's diffing uses to
    /// match frames between renders. It stays fixed per code position, so numbers inside loops
    /// repeat on every iteration, as Blazor expects. Changing or reordering them changes how later
    /// renders are diffed against earlier ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Window start for the 24-hour figures, read from local time once so the job filter and
        // all twelve sparkline buckets share the same boundary.
        var since = DateTime.Now.AddHours(-24);
        // Every agent's history entries at or after the window start, failed runs included; the
        // backups card and the sparkline filter on Ok themselves.
        var jobs24 = Rt.Agents.SelectMany(a => a.History).Where(h => h.Time >= since).ToList();
        // Full history across agents for the 14-day chart, which filters by calendar date rather
        // than by the 24-hour window.
        var allJobs = Rt.Agents.SelectMany(a => a.History).ToList();
        // Keeps only verification restores whose date equals today's local date, so a run at 23:50
        // yesterday is left out even though it falls within the last 24 hours.
        var restores = Rt.Agents.SelectMany(a => a.RestoreHistory.Where(r => r.Verification && r.Time.Date == DateTime.Today)).ToList();
        // Latest of today's verification restores by Time, or null when none ran today; null
        // switches the card's note to the scheduled time.
        var lastRestore = restores.OrderBy(v => v.Time).LastOrDefault();
        // Flattens every warning into an (agent, text) pair, so an agent with three warnings
        // yields three separate notes.
        var alerts = Rt.Agents.SelectMany(a => a.Status.Warnings.Select(w => (a, w))).ToList();
        // Number of agents AgentView.IsOnline accepts; the agents card derives offline as the
        // total minus this.
        int online = Rt.Agents.Count(AgentView.IsOnline);
        // Agents whose status tone is warn or err. This count alone decides whether the header
        // reports all systems normal.
        int warn = Rt.Agents.Count(a => AgentView.Status(a).Item1 is "warn" or "err");
        // Total bytes stored across agents, used as the storage card value, the storage bar's
        // numerator and the donut's centre text.
        long stored = Rt.Agents.Sum(AgentView.StoredBytes);
        // Free space on the volume holding the configured storage path; together with stored it
        // forms the storage bar's denominator.
        long free = Util.FreeSpace(Rt.Config.StoragePath);
        // Share of licensed slots in use: 3 agents on 10 slots gives 30. Zero or negative Slots
        // gives 0 instead of dividing by zero, and 12 agents on 10 slots gives 120.
        double slotPct = License.Slots <= 0 ? 0 : 100.0 * Rt.Agents.Count / License.Slots;

        // 24h sparkline — bucket count.
        var spark = Enumerable.Range(0, 12).Select(i => (double)jobs24.Count(j => j.Ok
            && j.Time >= since.AddHours(2 * i) && j.Time < since.AddHours(2 * i + 2))).ToList();

        // 14-day stacked bars.
        var days = Enumerable.Range(0, 14).Select(i => DateTime.Today.AddDays(i - 13)).ToList();
        // days runs oldest first, from today minus 13 at index 0 to today at index 13. Each bar
        // gets the day label, the summed bytes of successful full jobs, the summed bytes of
        // successful incremental jobs and the count of failed jobs that day, in that order. A
        // successful job of any other kind is in neither byte sum.
        var bars = days.Select(day => new ChartBar(Fmt.Day(day),
            allJobs.Where(j => j.Ok && j.Time.Date == day && j.Kind == BackupKind.Full).Sum(j => (double)j.Bytes),
            allJobs.Where(j => j.Ok && j.Time.Date == day && j.Kind == BackupKind.Incremental).Sum(j => (double)j.Bytes),
            allJobs.Count(j => !j.Ok && j.Time.Date == day))).ToList();
        // Sum of A and B over all fourteen bars, shown as a byte size in the chart's accessible
        // label.
        double totalBytes = bars.Sum(b => b.A + b.B);

        // One slice per agent in list order. Colours cycle through the palette by index, so with a
        // six-colour palette the seventh agent reuses the first colour.
        var slices = Rt.Agents.Select((a, i) => new ChartSlice(a.Name, AgentView.StoredBytes(a),
            ChartMath.Palette[i % ChartMath.Palette.Length])).ToList();

        // Agents with at least one file set or file sync. Only these feed the disk file copy card,
        // and an empty list gives that card its empty state.
        var fileAgents = Rt.Agents.Where(a => a.Status.FileSets.Count > 0 || a.Status.FileSyncs.Count > 0).ToList();

        // ---------------------------------------------------------------------
        // Header
        // ---------------------------------------------------------------------
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "head");
        __builder.OpenElement(2, "div");
        __builder.OpenElement(3, "h1");
        __builder.AddContent(4, L.T("Overview", "Tổng quan"));
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\n        ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "desc");
        __builder.AddContent(8, Rt.Config.Name);
        __builder.AddMarkupContent(9, " · ");
        // The timestamp is the local clock at render time, not the time any agent data last
        // arrived.
        __builder.AddContent(10, L.F("updated {0}", "cập nhật {0}", Fmt.Hms(DateTime.Now)));
        __builder.AddMarkupContent(11, " ·\n");
        // Three exclusive states: no agents at all, no agent in warn or err, or the count of
        // agents that are.
        if (Rt.Agents.Count == 0)
        {
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "muted");
            __builder.AddContent(14, L.T("No Agents yet", "Chưa có Agent"));
            __builder.CloseElement();
        }
        else if (warn == 0)
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "t-ok strong");
            __builder.AddMarkupContent(17, "● ");
            __builder.AddContent(18, L.T("All systems normal", "Tất cả hệ thống bình thường"));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(19, "span");
            __builder.AddAttribute(20, "class", "t-warn strong");
            __builder.AddMarkupContent(21, "● ");
            __builder.AddContent(22, L.F("{0} Agent(s) need attention", "{0} Agent cần chú ý", warn));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n    ");
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "actions");
        __builder.OpenElement(26, "a");
        __builder.AddAttribute(27, "class", "btn");
        __builder.AddAttribute(28, "href", "ai");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(29);
        __builder.AddComponentParameter(30, "Name", (object?)("chat"));
        __builder.AddComponentParameter(31, "Size", (object?)(18));
        __builder.CloseComponent();
        __builder.AddContent(32, L.T("Ask AI", "Hỏi AI"));
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n        ");
        __builder.OpenElement(34, "a");
        __builder.AddAttribute(35, "class", "btn primary");
        __builder.AddAttribute(36, "href", "add");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(37);
        __builder.AddComponentParameter(38, "Name", (object?)("plus"));
        __builder.AddComponentParameter(39, "Size", (object?)(18));
        __builder.AddComponentParameter(40, "Stroke", (object?)(2.2));
        __builder.CloseComponent();
        __builder.AddContent(41, L.T("Add Agent", "Thêm Agent"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Shown only when DaysLeft has a value of 30 or less. A null value skips the note, while
        // zero or negative values still show it; IsTrial only picks the wording.
        if (License.DaysLeft is { } left and <= 30)
        {
            // ---------------------------------------------------------------------
            // Alerts
            // ---------------------------------------------------------------------
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "note warn");
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(44);
            __builder.AddComponentParameter(45, "Name", (object?)("key"));
            __builder.CloseComponent();
            __builder.OpenElement(46, "div");
            __builder.AddContent(47, License.IsTrial ? L.F("Trial: {0} day(s) left.", "Bản dùng thử còn {0} ngày.", left) : L.F("License: {0} day(s) left.", "Giấy phép còn {0} ngày.", left));
            __builder.AddContent(48, " ");
            __builder.OpenElement(49, "a");
            __builder.AddAttribute(50, "href", "license");
            __builder.AddContent(51, L.T("Renew", "Gia hạn"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // One note per warning pair collected above, in agent order, each with a link to the AI
        // page.
        foreach (var (a, w) in alerts)
        {
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "note warn");
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(54);
            __builder.AddComponentParameter(55, "Name", (object?)("warning"));
            __builder.CloseComponent();
            __builder.OpenElement(56, "div");
            __builder.OpenElement(57, "b");
            __builder.AddContent(58, a.Name);
            __builder.CloseElement();
            __builder.AddContent(59, ": ");
            __builder.AddContent(60, w);
            __builder.AddMarkupContent(61, " · ");
            __builder.OpenElement(62, "a");
            __builder.AddAttribute(63, "href", "ai");
            __builder.AddContent(64, L.T("Ask AI how to fix", "Hỏi AI cách xử lý"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ---------------------------------------------------------------------
        // KPI cards
        // ---------------------------------------------------------------------
        __builder.OpenElement(65, "div");
        __builder.AddAttribute(66, "class", "kpis");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(67);
        __builder.AddComponentParameter(68, "Icon", (object?)("server"));
        __builder.AddComponentParameter(69, "Tone", (object?)("blue"));
        __builder.AddComponentParameter(70, "Label", (object?)(L.T("Active Agents", "Agent đang hoạt động")));
        // The large number is the total agent count, and the unit beside it shows the licensed
        // slot count.
        __builder.AddComponentParameter(71, "Value", (object?)(Rt.Agents.Count.ToString()));
        __builder.AddComponentParameter(72, "Unit", (object?)(L.F("/ {0} slots", "/ {0} suất", License.Slots)));
        // Offline is the total minus online, so every agent counts in exactly one of the two
        // numbers.
        __builder.AddComponentParameter(73, "Note", (object?)(L.F("{0} online · {1} offline", "{0} online · {1} mất liên lạc", online, Rt.Agents.Count - online)));
        // ChildContent is a fragment that the Kpi component renders with its own builder, which
        // places the slot bar inside the card.
        __builder.AddComponentParameter(74, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(75);
            // Uses slotPct from the top of the method, with the percentage text hidden.
            __builder2.AddComponentParameter(76, "Value", (object?)(slotPct));
            __builder2.AddComponentParameter(77, "ShowPercent", (object?)(false));
            __builder2.AddComponentParameter(78, "AriaLabel", (object?)(L.T("Agent slots used", "Suất Agent đã dùng")));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(79, "\n    ");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(80);
        __builder.AddComponentParameter(81, "Icon", (object?)("download"));
        __builder.AddComponentParameter(82, "Tone", (object?)("green"));
        __builder.AddComponentParameter(83, "Label", (object?)(L.T("Backups received (24 h)", "Bản nhận 24 giờ")));
        // Counts only successful jobs in the 24-hour window, split by kind; failed jobs appear in
        // neither number.
        __builder.AddComponentParameter(84, "Note", (object?)(L.F("{0} full · {1} incremental", "{0} full · {1} incremental", jobs24.Count(j => j.Ok && j.Kind == BackupKind.Full), jobs24.Count(j => j.Ok && j.Kind == BackupKind.Incremental))));
        __builder.AddComponentParameter(85, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(86, "div");
            __builder2.AddAttribute(87, "class", "kpi-spark");
            __builder2.OpenElement(88, "div");
            __builder2.AddAttribute(89, "class", "kpi-value");
            // Headline is every successful job in the window, whatever its kind, so it can exceed
            // full plus incremental if other kinds occur.
            __builder2.AddContent(90, jobs24.Count(j => j.Ok));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(91, "\n            ");
            __builder2.OpenComponent<LanmeLia.Center.Components.Ui.Sparkline>(92);
            // Twelve two-hour buckets from the window start, each counting successful jobs at or
            // after its start and before its end. With the window starting at 08:00 yesterday,
            // bucket 0 covers 08:00 to 10:00 and bucket 11 covers 06:00 to 08:00 today. A job at
            // exactly 10:00 lands in bucket 1.
            __builder2.AddComponentParameter(93, "Values", (object?)(spark));
            __builder2.AddComponentParameter(94, "AriaLabel", (object?)(L.T("Backups received per 2 hours over the last 24 hours", "Số bản nhận mỗi 2 giờ trong 24 giờ qua")));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(95, "\n    ");
        // The verification card is plain markup rather than a Kpi component, with the ring beside
        // a stack of label, value and note.
        __builder.OpenElement(96, "div");
        __builder.AddAttribute(97, "class", "kpi row-kpi");
        // verifyLabel has four outcomes. With no runs today it says Not run yet or Disabled,
        // depending on Rt.Config.Verify.Enabled. Otherwise it says All n passed when every run is
        // Ok, or n of m passed, for example 3 of 4.
        var verifyOk = restores.Count(r => r.Ok);
        var verifyLabel = restores.Count == 0 ? (Rt.Config.Verify.Enabled ? L.T("Not run yet", "Chưa chạy") : L.T("Disabled", "Đang tắt"))
                                              : verifyOk == restores.Count ? L.F("All {0} passed", "Đạt cả {0}", verifyOk) : L.F("{0} of {1} passed", "Đạt {0}/{1}", verifyOk, restores.Count);
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Ring>(98);
        // Percent of today's runs that passed: 3 of 4 gives 75, and no runs gives 0 with a dash as
        // the ring text.
        __builder.AddComponentParameter(99, "Percent", (object?)(restores.Count == 0 ? 0 : 100.0 * verifyOk / restores.Count));
        __builder.AddComponentParameter(100, "Text", (object?)(restores.Count == 0 ? "—" : $"{verifyOk}/{restores.Count}"));
        // The colour pair compares passed with total. With no runs, 0 equals 0, so the ring uses
        // the passing colours while showing 0 percent and a dash.
        __builder.AddComponentParameter(101, "Color", (object?)(verifyOk == restores.Count ? "#15803D" : "#B91C1C"));
        __builder.AddComponentParameter(102, "Track", (object?)(verifyOk == restores.Count ? "#E7F6EC" : "#FDECEC"));
        __builder.AddComponentParameter(103, "AriaLabel", (object?)(L.F("Verification restores today: {0}", "Khôi phục thử hôm nay: {0}", verifyLabel)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(104, "\n        ");
        __builder.OpenElement(105, "div");
        __builder.AddAttribute(106, "class", "stack");
        __builder.AddAttribute(107, "style", "gap:6px;min-width:0");
        __builder.OpenElement(108, "div");
        __builder.AddAttribute(109, "class", "kpi-label");
        __builder.AddContent(110, L.T("Verification restore today", "Khôi phục thử hôm nay"));
        __builder.CloseElement();
        __builder.AddMarkupContent(111, "\n            ");
        __builder.OpenElement(112, "div");
        // The value's colour class is empty with no runs, ok when every run passed and err
        // otherwise, in step with the ring.
        __builder.AddAttribute(113, "class", "kpi-value md " + (restores.Count == 0 ? "" : verifyOk == restores.Count ? "t-ok" : "t-err"));
        __builder.AddContent(114, verifyLabel);
        __builder.CloseElement();
        __builder.AddMarkupContent(115, "\n            ");
        __builder.OpenElement(116, "div");
        __builder.AddAttribute(117, "class", "kpi-note");
        // Without a restore today the note shows the configured schedule time; otherwise it shows
        // the time and duration of the latest run.
        __builder.AddContent(118, lastRestore == null ? L.F("Scheduled at {0}", "Lịch chạy lúc {0}", Rt.Config.Verify.At) : L.F("Last at {0} · {1}", "Lần cuối {0} · {1}", Fmt.Hm(lastRestore.Time), Fmt.Duration(lastRestore.Seconds)));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(119, "\n    ");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(120);
        __builder.AddComponentParameter(121, "Icon", (object?)("database"));
        __builder.AddComponentParameter(122, "Tone", (object?)("amber"));
        __builder.AddComponentParameter(123, "Label", (object?)(L.T("Backup storage", "Dung lượng kho")));
        __builder.AddComponentParameter(124, "Value", (object?)(Util.FormatBytes(stored)));
        __builder.AddComponentParameter(125, "Note", (object?)(L.F("Free on disk: {0}", "Ổ còn trống {0}", Util.FormatBytes(free))));
        __builder.AddComponentParameter(126, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(127);
            // Share of the disk taken by backups, stored over stored plus free: 300 GB stored with
            // 700 GB free gives 30. When the sum is zero or less the bar shows 0 instead of
            // dividing.
            __builder2.AddComponentParameter(128, "Value", (object?)(stored + free <= 0 ? 0 : 100.0 * stored / (stored + free)));
            __builder2.AddComponentParameter(129, "Tone", (object?)("amber"));
            __builder2.AddComponentParameter(130, "ShowPercent", (object?)(false));
            __builder2.AddComponentParameter(131, "AriaLabel", (object?)(L.T("Share of the disk used by backups", "Phần ổ đĩa dùng cho backup")));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        // The restore card appears only while Restore.Current is non-null; its title, percent and
        // stage all come from that one object.
        if (Restore.Current is { } restore)
        {
            __builder.OpenElement(132, "section");
            __builder.AddAttribute(133, "class", "card stack");
            __builder.OpenElement(134, "div");
            __builder.AddAttribute(135, "class", "card-head");
            __builder.OpenElement(136, "h2");
            __builder.AddContent(137, L.F("Restoring · {0}", "Đang khôi phục · {0}", restore.AgentName));
            __builder.CloseElement();
            __builder.AddMarkupContent(138, "\n            ");
            __builder.OpenElement(139, "a");
            __builder.AddAttribute(140, "href", "restore");
            __builder.AddAttribute(141, "class", "strong");
            __builder.AddContent(142, L.T("Details", "Chi tiết"));
            __builder.AddMarkupContent(143, " →");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(144, "\n        ");
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(145);
            __builder.AddComponentParameter(146, "Value", (object?)(restore.Percent));
            __builder.AddComponentParameter(147, "Tone", (object?)("green"));
            __builder.AddComponentParameter(148, "Size", (object?)("md"));
            __builder.AddComponentParameter(149, "Label", (object?)(restore.Stage));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // ---------------------------------------------------------------------
        // Bar chart + donut
        // ---------------------------------------------------------------------
        __builder.OpenElement(150, "div");
        __builder.AddAttribute(151, "class", "split");
        __builder.OpenElement(152, "section");
        __builder.AddAttribute(153, "class", "card w2");
        __builder.OpenElement(154, "div");
        __builder.AddAttribute(155, "class", "card-head");
        __builder.OpenElement(156, "h2");
        __builder.AddContent(157, L.T("Data received, last 14 days", "Dung lượng nhận về 14 ngày"));
        __builder.CloseElement();
        __builder.AddMarkupContent(158, "\n            ");
        __builder.OpenElement(159, "div");
        __builder.AddAttribute(160, "class", "legend");
        __builder.AddMarkupContent(161, "<span class=\"li\"><span class=\"sw\" style=\"background:#12355B\"></span>Full</span>\n                ");
        __builder.AddMarkupContent(162, "<span class=\"li\"><span class=\"sw\" style=\"background:#60A5FA\"></span>Incremental</span>\n                ");
        __builder.OpenElement(163, "span");
        __builder.AddAttribute(164, "class", "li");
        __builder.AddMarkupContent(165, "<span class=\"sw round\" style=\"background:#B91C1C\"></span>");
        __builder.AddContent(166, L.T("Error", "Lỗi"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(167, "\n        ");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.BarChart>(168);
        // Bars arrive oldest day first. The legend above is static markup and is not derived from
        // the bars.
        __builder.AddComponentParameter(169, "Bars", (object?)(bars));
        // Values are cast to long before formatting, so any fractional part is dropped.
        __builder.AddComponentParameter(170, "Format", (Func<double, string>)((v) => Util.FormatBytes((long)v)));
        // The accessible label states the fourteen-day total computed before any markup was
        // emitted.
        __builder.AddComponentParameter(171, "AriaLabel", (object?)(L.F("Bar chart of backup data received per day over 14 days, {0} in total", "Biểu đồ cột dung lượng backup nhận mỗi ngày trong 14 ngày, tổng {0}", Util.FormatBytes((long)totalBytes))));
        __builder.AddComponentParameter(172, "EmptyText", (object?)(L.T("No backups received in the last 14 days", "Chưa nhận bản backup nào trong 14 ngày qua")));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(173, "\n    ");
        __builder.OpenElement(174, "section");
        __builder.AddAttribute(175, "class", "card stack");
        __builder.OpenElement(176, "h2");
        __builder.AddAttribute(177, "style", "margin:0");
        __builder.AddContent(178, L.T("Storage by Agent", "Kho theo Agent"));
        __builder.CloseElement();
        __builder.AddMarkupContent(179, "\n        ");
        __builder.OpenComponent<LanmeLia.Center.Components.Ui.Donut>(180);
        __builder.AddComponentParameter(181, "Slices", (object?)(slices));
        // Splits the formatted total at spaces into number and unit: if it reads 1.5 GB, the
        // centre shows 1.5 with GB beneath. Text with no space would put the whole string in both
        // places. With nothing stored both are null.
        __builder.AddComponentParameter(182, "CenterText", (object?)(stored > 0 ? Util.FormatBytes(stored).Split(' ')[0] : null));
        __builder.AddComponentParameter(183, "CenterSub", (object?)(stored > 0 ? Util.FormatBytes(stored).Split(' ').Last() : null));
        __builder.AddComponentParameter(184, "Format", (Func<double, string>)((v) => Util.FormatBytes((long)v)));
        __builder.AddComponentParameter(185, "EmptyText", (object?)(L.T("No backups stored yet", "Chưa lưu bản backup nào")));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(186, "\n\n");

        // ---------------------------------------------------------------------
        // Agent table
        // ---------------------------------------------------------------------
        __builder.OpenElement(187, "section");
        __builder.AddAttribute(188, "class", "card flush");
        __builder.OpenElement(189, "div");
        __builder.AddAttribute(190, "class", "card-head");
        __builder.AddMarkupContent(191, "<h2>Agent</h2>\n        ");
        __builder.OpenElement(192, "a");
        __builder.AddAttribute(193, "href", "agents");
        __builder.AddAttribute(194, "class", "strong");
        __builder.AddContent(195, L.T("View all", "Xem tất cả"));
        __builder.AddMarkupContent(196, " →");
        __builder.CloseElement();
        __builder.CloseElement();
        // With no agents the table is replaced by an empty state linking to the add page;
        // otherwise one row is rendered per agent.
        if (Rt.Agents.Count == 0)
        {
            __builder.OpenElement(197, "div");
            __builder.AddAttribute(198, "class", "card-body");
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.EmptyState>(199);
            __builder.AddComponentParameter(200, "Icon", (object?)("server"));
            __builder.AddComponentParameter(201, "Text", (object?)(L.T("No Agents yet.", "Chưa có Agent nào.")));
            __builder.AddComponentParameter(202, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(203, "a");
                __builder2.AddAttribute(204, "class", "btn primary sm");
                __builder2.AddAttribute(205, "href", "add");
                __builder2.AddContent(206, L.T("Add your first Agent", "Thêm Agent đầu tiên"));
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(207, "div");
            __builder.AddAttribute(208, "class", "tbl-wrap");
            __builder.OpenElement(209, "table");
            __builder.AddAttribute(210, "class", "t");
            __builder.AddAttribute(211, "style", "min-width:920px");
            __builder.OpenElement(212, "thead");
            __builder.OpenElement(213, "tr");
            __builder.AddMarkupContent(214, "<th>Agent</th>");
            __builder.OpenElement(215, "th");
            __builder.AddContent(216, L.T("Database", "CSDL"));
            __builder.CloseElement();
            __builder.OpenElement(217, "th");
            __builder.AddContent(218, L.T("Last backup", "Backup gần nhất"));
            __builder.CloseElement();
            __builder.OpenElement(219, "th");
            __builder.AddAttribute(220, "style", "width:260px");
            __builder.AddContent(221, L.T("Progress", "Tiến trình"));
            __builder.CloseElement();
            __builder.OpenElement(222, "th");
            __builder.AddContent(223, L.T("Restorable to", "Sẵn sàng khôi phục tới"));
            __builder.CloseElement();
            __builder.OpenElement(224, "th");
            __builder.AddContent(225, L.T("Status", "Trạng thái"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(226, "\n                ");
            __builder.OpenElement(227, "tbody");
            // Rows follow the order of Rt.Agents, and every row reuses the same sequence numbers.
            foreach (var a in Rt.Agents)
            {
                // Takes the last entry of History as stored, not the newest by Time. An empty
                // History makes the cell show None yet.
                var last = a.History.LastOrDefault();
                // Tone and text feed the status pill at the end of the row.
                var (tone, text) = AgentView.Status(a);
                // Sum of EncBytes over the agent's spool entries, used only by the spool bar in
                // the progress cell.
                var spoolBytes = a.Status.Spool.Sum(s => s.EncBytes);
                __builder.OpenElement(228, "tr");
                __builder.OpenElement(229, "td");
                __builder.OpenElement(230, "div");
                __builder.AddAttribute(231, "class", "cell-main");
                __builder.OpenElement(232, "span");
                __builder.AddAttribute(233, "class", "tile md tone-" + AgentView.TileTone(a));
                __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(234);
                __builder.AddComponentParameter(235, "Name", (object?)("server"));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(236, "\n                                    ");
                __builder.OpenElement(237, "div");
                __builder.AddAttribute(238, "style", "min-width:0");
                __builder.OpenElement(239, "a");
                __builder.AddAttribute(240, "class", "name");
                // Each name links to its detail page by agent Id.
                __builder.AddAttribute(241, "href", $"agents/{a.Id}");
                __builder.AddContent(242, a.Name);
                __builder.CloseElement();
                __builder.OpenElement(243, "div");
                __builder.AddAttribute(244, "class", "sub");
                __builder.AddContent(245, AgentView.ModeText(a.Mode));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(246, "\n                            ");
                __builder.OpenElement(247, "td");
                // An empty DbVersion is shown as a dash.
                __builder.AddContent(248, a.Status.DbVersion.Length > 0 ? a.Status.DbVersion : "—");
                __builder.OpenElement(249, "div");
                __builder.AddAttribute(250, "class", "sub");
                __builder.AddContent(251, AgentView.Scope(a));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(252, "\n                            ");
                __builder.OpenElement(253, "td");
                if (last != null)
                {
                    __builder.OpenElement(254, "span");
                    __builder.AddContent(255, Fmt.Smart(last.Time));
                    __builder.AddMarkupContent(256, " · ");
                    // Any kind other than Full is labelled incremental.
                    __builder.AddContent(257, last.Kind == BackupKind.Full ? "full" : "incremental");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(258, "\n                                    ");
                    __builder.OpenElement(259, "div");
                    __builder.AddAttribute(260, "class", "sub");
                    __builder.AddContent(261, Util.FormatBytes(last.Bytes));
                    __builder.AddMarkupContent(262, " · ");
                    __builder.AddContent(263, Fmt.Duration(last.Seconds));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(264, "span");
                    __builder.AddAttribute(265, "class", "muted");
                    __builder.AddContent(266, L.T("None yet", "Chưa có"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(267, "\n                            ");
                __builder.OpenElement(268, "td");
                // The progress cell takes the first case that holds. A busy agent shows its own
                // percent and stage. Failing that, an entry for its Id in Rt.Activity shows an
                // indeterminate bar with that text. Queued spool items show an amber fill bar.
                // Anything else gets a gray idle bar that reflects whether the plan's schedule is
                // enabled.
                if (a.Status.Busy)
                {
                    __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(269);
                    __builder.AddComponentParameter(270, "Value", (object?)(a.Status.Progress));
                    __builder.AddComponentParameter(271, "Label", (object?)(a.Status.Stage));
                    __builder.CloseComponent();
                }
                else if (Rt.Activity.TryGetValue(a.Id, out var act))
                {
                    __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(272);
                    __builder.AddComponentParameter(273, "Indeterminate", (object?)(true));
                    __builder.AddComponentParameter(274, "Label", (object?)(act));
                    __builder.AddComponentParameter(275, "ShowPercent", (object?)(false));
                    __builder.CloseComponent();
                }
                else if (a.Status.Spool.Count > 0)
                {
                    __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(276);
                    __builder.AddComponentParameter(277, "Tone", (object?)("amber"));
                    // Fill is the spooled share of spooled plus free bytes: 2 GB waiting with 6 GB
                    // free gives 25. A sum of zero or less gives 0.
                    __builder.AddComponentParameter(278, "Value", (object?)(spoolBytes + a.Status.SpoolFreeBytes <= 0 ? 0 : 100.0 * spoolBytes / (spoolBytes + a.Status.SpoolFreeBytes)));
                    __builder.AddComponentParameter(279, "Label", (object?)(L.T("Waiting in Agent spool", "Thư mục chờ trên Agent")));
                    __builder.AddComponentParameter(280, "Right", (object?)(L.F("{0} backup(s)", "{0} bản", a.Status.Spool.Count)));
                    __builder.AddComponentParameter(281, "Note", (object?)(L.F("{0} waiting · {1} free", "Chờ gửi {0} · còn trống {1}", Util.FormatBytes(spoolBytes), Util.FormatBytes(a.Status.SpoolFreeBytes))));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(282);
                    __builder.AddComponentParameter(283, "Tone", (object?)("gray"));
                    __builder.AddComponentParameter(284, "Value", (object?)(0.0));
                    // A disabled schedule reads as paused, and an enabled one as idle until the
                    // next run.
                    __builder.AddComponentParameter(285, "Label", (object?)(a.Plan.Schedule.Enabled ? L.T("Idle · waiting for next run", "Chờ lượt kế tiếp") : L.T("Schedule paused", "Lịch đang tạm dừng")));
                    __builder.AddComponentParameter(286, "Right", (object?)("—"));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(287, "\n                            ");
                __builder.OpenElement(288, "td");
                // PreparedDataTime fills the Restorable to column. Below it, a PrepareStatus of
                // exactly OK shows Prepared in the ok colour, any other non-empty text is shown as
                // a warning, and an empty status leaves the time alone.
                __builder.AddContent(289, Fmt.Smart(a.PreparedDataTime));
                if (a.PrepareStatus == "OK")
                {
                    __builder.OpenElement(290, "div");
                    __builder.AddAttribute(291, "class", "sub t-ok");
                    __builder.AddContent(292, L.T("Prepared", "Đã prepare"));
                    __builder.CloseElement();
                }
                else if (a.PrepareStatus.Length > 0)
                {
                    __builder.OpenElement(293, "div");
                    __builder.AddAttribute(294, "class", "sub t-warn");
                    __builder.AddContent(295, a.PrepareStatus);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(296, "\n                            ");
                __builder.OpenElement(297, "td");
                // Tone and text come from AgentView.Status, the same source the header's warn
                // count uses.
                __builder.OpenComponent<LanmeLia.Center.Components.Ui.Pill>(298);
                __builder.AddComponentParameter(299, "Tone", (object?)(tone));
                __builder.AddComponentParameter(300, "Text", (object?)(text));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(301, "\n\n");

        // ---------------------------------------------------------------------
        // Timeline + disk copy card
        // ---------------------------------------------------------------------
        __builder.OpenElement(302, "div");
        __builder.AddAttribute(303, "class", "split");
        __builder.OpenElement(304, "section");
        __builder.AddAttribute(305, "class", "card w2");
        __builder.OpenElement(306, "h2");
        __builder.AddAttribute(307, "style", "margin-bottom:12px");
        __builder.AddContent(308, L.T("Recent activity", "Hoạt động gần đây"));
        __builder.CloseElement();
        __builder.AddMarkupContent(309, "\n        ");
        __builder.OpenElement(310, "div");
        __builder.AddAttribute(311, "class", "timeline");
        // Draws the entries AppLog.Snapshot(8) returns, in the order it returns them, each with an
        // icon and tone chosen by level.
        foreach (var f in AppLog.Snapshot(8))
        {
            // Ok, Warn and Error each have their own icon and tone; any other level falls back to
            // info in blue.
            var (icon, tone) = f.Level switch
            {
                LogKind.Ok => ("check", "green"),
                LogKind.Warn => ("alert", "amber"),
                LogKind.Error => ("x", "red"),
                _ => ("info", "blue"),
            };
            __builder.OpenElement(312, "div");
            __builder.AddAttribute(313, "class", "tl-item");
            __builder.OpenElement(314, "span");
            __builder.AddAttribute(315, "class", "tile round tone-" + tone);
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(316);
            __builder.AddComponentParameter(317, "Name", (object?)(icon));
            __builder.AddComponentParameter(318, "Size", (object?)(16));
            __builder.AddComponentParameter(319, "Stroke", (object?)(2.5));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(320, "\n                    ");
            __builder.OpenElement(321, "div");
            __builder.AddAttribute(322, "class", "tl-body");
            // The source prefix and separator are added only when Source is non-empty.
            __builder.AddContent(323, f.Source.Length > 0 ? $"{f.Source} · " : "");
            __builder.AddContent(324, f.Message);
            __builder.CloseElement();
            __builder.AddMarkupContent(325, "\n                    ");
            __builder.OpenElement(326, "span");
            __builder.AddAttribute(327, "class", "tl-time");
            __builder.AddContent(328, Fmt.Smart(f.Time));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The empty message depends on a separate Snapshot(1) call returning no entries, not on
        // whether the loop above drew anything.
        if (AppLog.Snapshot(1).Count == 0)
        {
            __builder.OpenElement(329, "div");
            __builder.AddAttribute(330, "class", "muted");
            __builder.AddContent(331, L.T("No activity yet.", "Chưa có hoạt động."));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(332, "\n    ");
        __builder.OpenElement(333, "section");
        __builder.AddAttribute(334, "class", "card stack");
        __builder.OpenElement(335, "div");
        __builder.AddAttribute(336, "class", "card-head");
        __builder.OpenElement(337, "h2");
        __builder.AddContent(338, L.T("Disk file copy", "Copy file ổ cứng"));
        __builder.CloseElement();
        __builder.OpenElement(339, "a");
        __builder.AddAttribute(340, "href", "files");
        __builder.AddAttribute(341, "class", "strong");
        __builder.AddContent(342, L.T("Open", "Mở"));
        __builder.AddMarkupContent(343, " →");
        __builder.CloseElement();
        __builder.CloseElement();
        // With no agent doing file copy, the card shows only the empty state; otherwise it
        // summarises accounts, quota and file sets.
        if (fileAgents.Count == 0)
        {
            __builder.OpenComponent<LanmeLia.Center.Components.Ui.EmptyState>(344);
            __builder.AddComponentParameter(345, "Icon", (object?)("folder-up"));
            __builder.AddComponentParameter(346, "Text", (object?)(L.T("No Agent is copying folders yet. Set up Copy file in the Agent's web UI.", "Chưa có Agent nào sao chép thư mục. Cài đặt Copy file trong giao diện Agent.")));
            __builder.CloseComponent();
        }
        else
        {
            // One LanmeLia account may be shared by several Agents, so its quota is
            // counted once per account.
            var accounts = fileAgents.GroupBy(a => a.Status.FilesAccount.Length > 0 ? a.Status.FilesAccount : a.Id)
                .Select(g => (quota: g.Max(x => x.Status.FilesQuotaBytes), used: g.Max(x => x.Status.FilesUsedBytes))).ToList();
            // Two agents on one account reporting a 100 GB quota, with 40 GB and 42 GB used, form
            // a single group of quota 100 and used 42, not 200 and 82. Agents with an empty
            // FilesAccount group by their own Id, so each counts separately.
            long quotaTotal = accounts.Sum(x => x.quota), usedTotal = accounts.Sum(x => x.used);
            // All file sets across those agents; the stored, current, old-version and old-file
            // totals and the set count below are summed from this list.
            var allSets = fileAgents.SelectMany(a => a.Status.FileSets).ToList();
            // The set with the latest LastRunAt. Sets that never ran are skipped, and null leaves
            // out the last-run line.
            var lastSync = allSets.Where(s => s.LastRunAt.HasValue).OrderBy(s => s.LastRunAt).LastOrDefault();
            __builder.OpenElement(347, "div");
            __builder.AddAttribute(348, "class", "sub");
            __builder.AddAttribute(349, "style", "font-size:13px");
            // Lists each distinct non-empty account once, joined by a dot; if no agent has an
            // account, a single fallback text is shown instead.
            __builder.AddContent(350, string.Join(" · ", fileAgents.Select(a => a.Status.FilesAccount).Where(x => x.Length > 0).Distinct().DefaultIfEmpty(L.T("No LanmeLia account", "Chưa có tài khoản LanmeLia"))));
            __builder.CloseElement();
            // With a positive total quota the card shows used over quota as a bar, so 42 GB of 100
            // GB fills 42 percent. With no quota it shows the summed StoredBytes of all sets
            // instead.
            if (quotaTotal > 0)
            {
                __builder.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(351);
                __builder.AddComponentParameter(352, "Value", (object?)(100.0 * usedTotal / quotaTotal));
                __builder.AddComponentParameter(353, "Size", (object?)("md"));
                __builder.AddComponentParameter(354, "Tone", (object?)("navy"));
                __builder.AddComponentParameter(355, "Label", (object?)(Util.FormatBytes(usedTotal) + " / " + Util.FormatBytes(quotaTotal)));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(356, "div");
                __builder.OpenElement(357, "b");
                __builder.AddContent(358, Util.FormatBytes(allSets.Sum(s => s.StoredBytes)));
                __builder.CloseElement();
                __builder.AddContent(359, " ");
                __builder.OpenElement(360, "span");
                __builder.AddAttribute(361, "class", "muted");
                __builder.AddContent(362, L.T("stored", "đã lưu"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(363, "div");
            __builder.AddAttribute(364, "class", "legend");
            __builder.OpenElement(365, "span");
            __builder.AddAttribute(366, "class", "li");
            __builder.AddMarkupContent(367, "<span class=\"sw\" style=\"background:#12355B\"></span>");
            // Legend totals for current, old-version and old-file bytes, each summed over every
            // file set.
            __builder.AddContent(368, L.F("Current {0}", "Bản hiện tại {0}", Util.FormatBytes(allSets.Sum(s => s.LiveBytes))));
            __builder.CloseElement();
            __builder.AddMarkupContent(369, "\n                ");
            __builder.OpenElement(370, "span");
            __builder.AddAttribute(371, "class", "li");
            __builder.AddMarkupContent(372, "<span class=\"sw\" style=\"background:#60A5FA\"></span>");
            __builder.AddContent(373, L.F("Old versions {0}", "Phiên bản cũ {0}", Util.FormatBytes(allSets.Sum(s => s.OldVersionBytes))));
            __builder.CloseElement();
            __builder.AddMarkupContent(374, "\n                ");
            __builder.OpenElement(375, "span");
            __builder.AddAttribute(376, "class", "li");
            __builder.AddMarkupContent(377, "<span class=\"sw\" style=\"background:#94A3B8\"></span>");
            __builder.AddContent(378, L.F("Old files {0}", "Tệp Old {0}", Util.FormatBytes(allSets.Sum(s => s.OldBytes))));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(379, "\n            ");
            __builder.OpenElement(380, "div");
            __builder.AddAttribute(381, "style", "line-height:1.6");
            // Counts all file sets, but only those agents with at least one file sync.
            __builder.AddContent(382, L.F("{0} folder set(s) · {1} Agent(s) syncing to their disk", "{0} bộ thư mục · {1} Agent đang đồng bộ về máy", allSets.Count, fileAgents.Count(a => a.Status.FileSyncs.Count > 0)));
            __builder.AddMarkupContent(383, "<br>");
            // Colour and wording follow the LastOk flag of the most recently run set.
            if (lastSync != null)
            {
                __builder.OpenElement(384, "span");
                __builder.AddAttribute(385, "class", lastSync.LastOk ? "t-ok" : "t-err");
                __builder.AddMarkupContent(386, "● ");
                __builder.AddContent(387, lastSync.LastOk ? L.F("Last run {0}, no errors", "Lần cuối {0}, không lỗi", Fmt.Smart(lastSync.LastRunAt)) : L.F("Last run {0} failed", "Lần cuối {0} lỗi", Fmt.Smart(lastSync.LastRunAt)));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

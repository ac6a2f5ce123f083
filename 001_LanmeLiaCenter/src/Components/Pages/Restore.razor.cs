/*
 * Runs a four-step restore page: the user picks an Agent, then a database and a stored backup
 * point, then optional tables and a target name, and then confirms before a RestoreRequest is
 * queued on RestoreService. The fields agentId, database, jobId and targetName are the only page
 * state. Points, Selected, Dbs and Agent are recomputed from them on every access, so every change
 * cascades through the helpers. OnAgentChanged and OnDbChanged must run in the order database,
 * then point, then name, because Points filters by database and SuggestName reads Selected.
 * BuildRenderTree derives the highlighted step from that state, draws a timeline, and shows live
 * progress from Svc.Current beside the chosen Agent's restore history.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

/// <summary>Khôi phục một Agent — đúng 4 bước quy định trong UX_REFERENCE.</summary>
[Route("/restore")]
public class Restore : LiveComponent
{
    /// <summary>
    /// Supplies Enqueue for new requests, plus Current and Queued, which the right-hand panel reads
    /// on every render.
    /// </summary>
    [Inject] RestoreService Svc { get; set; } = default!;
    [Inject] UiFeedback Ui { get; set; } = default!;
    /// <summary>
    /// Read only in OnInitialized, where a non-empty value preselects that Agent and its defaults.
    /// </summary>
    [SupplyParameterFromQuery(Name = "agent")] public string? AgentQuery { get; set; }

    /// <summary>
    /// Empty means no Agent is chosen, which makes Agent null and leaves the page at step 1.
    /// </summary>
    string agentId = "";
    string database = "";   // "" = tất cả DB trong bản
    string tables = "";     // "" = cả DB
    /// <summary>
    /// May hold the literal placeholder {db}, which is required when database is empty and is
    /// allowed by Start's character check in every case.
    /// </summary>
    string targetName = "";
    /// <summary>
    /// Set to 0 by PickDefaultPoint when the Agent has no usable point, so Selected then finds
    /// nothing.
    /// </summary>
    int jobId;
    /// <summary>
    /// Shown in the step 3 card when non-null; Start clears it before validating again.
    /// </summary>
    string? error;

    /// <summary>
    /// Looked up through Rt.GetAgent on each access rather than cached, so every property built on
    /// it sees the runtime's current record.
    /// </summary>
    AgentRecord? Agent => string.IsNullOrEmpty(agentId) ? null : Rt.GetAgent(agentId);

    /// <summary>Mốc có thể dùng: chạy thành công, đã lưu và chứa DB đang chọn.</summary>
    IEnumerable<JobRecord> Points
        => Agent?.History.Where(h => h.Ok && h.StoredPath is not null && Holds(h, database))
             .OrderByDescending(h => h.JobId) ?? Enumerable.Empty<JobRecord>();

    /// <summary>Bản backup có chứa DB được chọn không.</summary>
    static bool Holds(JobRecord h, string db)
        => db.Length == 0
           || h.Databases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(x => x.Equals(db, StringComparison.OrdinalIgnoreCase));

    /// <summary>DB đang chọn có được lần chạy sạch xác nhận nội dung hay chưa.</summary>
    bool IsClean(JobRecord j)
        => database.Length > 0 && j.VerifiedDbs.Contains(database, StringComparer.OrdinalIgnoreCase);

    /// <summary>Mốc trùng bản đã prepare sẵn cho DB đang chọn.</summary>
    bool IsReady(JobRecord j) => Agent?.PrepOrNull(j.Chain)?.ThroughJobId == j.JobId;

    /// <summary>Ưu tiên mốc trùng bản đã prepare — chọn sẵn khi mở trang.</summary>
    void PickDefaultPoint()
    {
        // Materialized once so that the search for a ready point and the fallback read the same
        // snapshot; Points is sorted newest JobId first.
        var all = Points.ToList();
        // Prefers the prepared point, otherwise the newest one. Example: points #15, #14, #12 with
        // only #12 ready gives jobId 12; with none ready it gives 15; with no points it gives 0.
        jobId = (all.FirstOrDefault(IsReady) ?? all.FirstOrDefault())?.JobId ?? 0;
    }

    /// <summary>Chọn DB mới vẫn phải bám mốc còn chứa nó — KISS: mất thì chọn lại mới.</summary>
    void OnDbChanged()
    {
        // The old jobId is kept if that backup still holds the new database. Otherwise Selected is
        // null, and a new default is picked from the narrowed Points.
        if (Selected is null) PickDefaultPoint();
        // Always rebuilds the name, so a name the user typed is replaced whenever the database
        // changes.
        SuggestName();
    }

    /// <summary>
    /// Searches Points rather than the full history, so a jobId whose backup does not hold the
    /// chosen database, or whose run failed or was not stored, yields null.
    /// </summary>
    JobRecord? Selected => Points.FirstOrDefault(h => h.JobId == jobId);

    /// <summary>DB trong phạm vi kế hoạch của Agent, bỏ DB bị bỏ qua và DB hệ thống mysql.</summary>
    IEnumerable<string> Dbs => Agent?.Plan.Scope
        .Where(s => s.Mode is not DbMode.Skip)
        .Where(s => s.Name != "mysql")
        .Select(s => s.Name) ?? Enumerable.Empty<string>();

    /// <summary>
    /// Runs once when the component is first initialized; the base call comes first so
    /// LiveComponent's own setup happens before the page state is seeded.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Without the query value the page opens with nothing selected, and the user starts at
        // step 1.
        if (!string.IsNullOrEmpty(AgentQuery))
        {
            agentId = AgentQuery; // truy cập thẳng từ trang Agent
            // Performs the same reset as picking the Agent in the dropdown, so the database, point
            // and name defaults match that path.
            OnAgentChanged();
        }
    }

    void OnAgentChanged()
    {
        // Defaults to the first in-scope database instead of "all". The value is empty when Dbs
        // has nothing, which happens when the Agent is unknown or its plan skips every database
        // except mysql.
        database = Dbs.FirstOrDefault() ?? "";
        // Must follow the database assignment, because Points filters by database through Holds.
        PickDefaultPoint();
        // Must follow PickDefaultPoint, because the suggested name embeds the selected point's
        // time.
        SuggestName();
    }

    /// <summary>Gợi ý tên DB khôi phục: tên DB (hoặc <c>{db}</c> khi khôi phục tất cả) + giờ của mốc.</summary>
    void SuggestName()
    {
        // Uses the current local time when no point is selected, so the field is never left empty.
        var pit = Selected?.Time ?? DateTime.Now;
        // Example: database "shop" gives "shop_" followed by the point's time as yyyyMMdd_HHmm. An
        // empty database gives "{db}_" plus that time, which satisfies the placeholder check in
        // Start.
        targetName = (database.Length > 0 ? database : "{db}") + $"_{pit:yyyyMMdd_HHmm}";
    }

    /// <summary>
    /// Validates the inputs, then passes Ui.Run a confirmation spec together with a callback that
    /// queues the request and returns a success result.
    /// </summary>
    async Task Start()
    {
        // Cleared first so that a stale message disappears even when a later check returns early.
        error = null;
        // Returns silently when either is missing; the start button is already disabled when
        // Selected is null.
        if (Agent is not { } a || Selected is not { } job) return;
        // Trimmed before validation, and this trimmed form is what is shown and queued.
        var name = targetName.Trim();
        // Accepts 1 to 64 characters made of char.IsLetterOrDigit matches (which include non-ASCII
        // letters and digits), underscores, and the braces of {db}. Anything else sets the error
        // and stops.
        if (name.Length == 0 || name.Length > 64
            || name.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_' || ch == '{' || ch == '}')))
        { error = L.T("The database name may contain only letters, digits and underscores (max 64 characters)", "Tên DB chỉ gồm chữ, số, dấu gạch dưới (tối đa 64 ký tự)"); return; }
        // The placeholder is enforced only for the all-databases case; a specific database may use
        // any valid name.
        if (database.Length == 0 && !name.Contains("{db}"))
        { error = L.T("Restoring all databases requires {db} in the name", "Khôi phục tất cả DB cần có {db} trong tên"); return; }
        // Splits on commas, trims each entry and drops empties. Example: " orders, ,order_items "
        // becomes [orders, order_items], and an empty field becomes an empty list.
        var list = tables.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // The summary rows and the request callback capture the same locals a, job, name and list,
        // so the values shown for confirmation are the values that get queued.
        await Ui.Run(new UiFeedback.Spec
        {
            Title = L.T("Start this restore?", "Bắt đầu khôi phục?"),
            Body = L.T("The data is written into a NEW database on the Center's MariaDB. The original database on the Agent is not touched.", "Dữ liệu được ghi vào một CSDL MỚI trên MariaDB của Center. CSDL gốc trên Agent không bị đụng tới."),
            Icon = "restore",
            Tone = "green",
            ConfirmText = L.T("Start restore", "Bắt đầu khôi phục"),
            WorkingText = L.T("Queuing the restore…", "Đang xếp hàng khôi phục…"),
            Rows =
            {
                new("Agent", a.Name),
                new(L.T("Point in time", "Thời điểm"), $"#{job.JobId} · {Fmt.Dt(job.Time)}"),
                new(L.T("Database", "CSDL"), database.Length > 0 ? database : L.T("all", "tất cả")),
                new(L.T("Tables", "Bảng"), list.Count > 0 ? string.Join(", ", list) : L.T("all", "tất cả")),
                new(L.T("New database", "CSDL mới"), name),
            },
        }, () =>
        {
            // An empty Database means all databases in the backup. Tables is null rather than an
            // empty list when no tables were given.
            Svc.Enqueue(new RestoreRequest
            {
                AgentId = a.Id,
                JobId = job.JobId,
                Database = database,
                TargetName = name,
                Tables = list.Count > 0 ? list : null,
            });
            // Logged under the "restore" category with the Agent name, the job number and the
            // final target name.
            AppLog.Info(L.F("Restore requested: {0} #{1} → {2}", "Yêu cầu khôi phục {0} #{1} → {2}", a.Name, job.JobId, name), "restore");
            // Tells the user that progress appears in the right-hand panel, which renders from
            // Svc.Current.
            return UiFeedback.Result.Success(
                L.T("Restore started", "Đã bắt đầu khôi phục"),
                L.T("Follow the progress in the panel on the right. You can leave this page.", "Theo dõi tiến độ ở khung bên phải. Có thể rời trang này."));
        });
    }

    /// <summary>
    /// Builds the markup by hand with literal sequence numbers. Blazor's diffing matches frames by
    /// these numbers, so each number must stay unique and stable within its position, and loop
    /// bodies reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each flag is computed once per render, so all four step markers agree with one another.
        bool hasAgent = Agent is not null;
        bool hasPoint = Selected is not null;
        // A name only counts once a point is selected, so step 3 cannot appear finished before
        // step 2.
        bool hasName = hasPoint && targetName.Trim().Length > 0;
        // Example: an Agent is chosen but no point is selected, so step is 2; a point and a
        // non-blank name give 4.
        int step = !hasAgent ? 1 : !hasPoint ? 2 : !hasName ? 3 : 4;
        // Points is newest first, so Take(60) keeps the 60 newest points, and OrderBy then
        // re-sorts them oldest first for a left-to-right timeline.
        var timeline = Points.Take(60).OrderBy(j => j.Time).ToList();

        // Tiêu đề
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "head");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddContent(4, L.T("Restore", "Khôi phục"));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "desc");
        builder.AddContent(8, L.T("Version 1.0 restores into the MariaDB server running on this Center. Existing databases are never overwritten.", "Bản 1.0 khôi phục vào MariaDB chạy trên chính máy Center. Không ghi đè database đang có."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n\n");

        // Bốn bước
        builder.OpenElement(10, "ol");
        builder.AddAttribute(11, "class", "steps");
        builder.AddAttribute(12, "aria-label", L.T("Restore steps", "Các bước khôi phục"));

        builder.OpenElement(13, "li");
        // The first step is either current or done, never blank, since any later step implies an
        // Agent is chosen.
        builder.AddAttribute(14, "class", "step " + (step == 1 ? "cur" : "done"));
        // A null value makes Blazor omit aria-current entirely, so only the current step carries
        // it.
        builder.AddAttribute(15, "aria-current", step == 1 ? "step" : null);
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "n");
        // Completed steps show a check icon in place of their number.
        if (step > 1)
        {
            builder.OpenComponent<Icon>(18);
            builder.AddComponentParameter(19, "Name", "check");
            builder.AddComponentParameter(20, "Size", 14);
            builder.AddComponentParameter(21, "Stroke", 3d);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(22, "1");
        }
        builder.CloseElement();
        builder.AddContent(23, L.T("Choose Agent", "Chọn Agent"));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        builder.OpenElement(25, "li");
        builder.AddAttribute(26, "class", "step " + (step == 2 ? "cur" : step > 2 ? "done" : ""));
        builder.AddAttribute(27, "aria-current", step == 2 ? "step" : null);
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "n");
        if (step > 2)
        {
            builder.OpenComponent<Icon>(30);
            builder.AddComponentParameter(31, "Name", "check");
            builder.AddComponentParameter(32, "Size", 14);
            builder.AddComponentParameter(33, "Stroke", 3d);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(34, "2");
        }
        builder.CloseElement();
        builder.AddContent(35, L.T("Choose point in time", "Chọn thời điểm"));
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");

        builder.OpenElement(37, "li");
        builder.AddAttribute(38, "class", "step " + (step == 3 ? "cur" : step > 3 ? "done" : ""));
        builder.AddAttribute(39, "aria-current", step == 3 ? "step" : null);
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "n");
        if (step > 3)
        {
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "check");
            builder.AddComponentParameter(44, "Size", 14);
            builder.AddComponentParameter(45, "Stroke", 3d);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(46, "3");
        }
        builder.CloseElement();
        builder.AddContent(47, L.T("Restore target", "Đích khôi phục"));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n    ");

        builder.OpenElement(49, "li");
        builder.AddAttribute(50, "class", "step " + (step == 4 ? "cur" : ""));
        builder.AddAttribute(51, "aria-current", step == 4 ? "step" : null);
        // The last step never gets a check, because nothing follows confirmation on this page.
        builder.AddMarkupContent(52, "<span class=\"n\">4</span>");
        builder.AddContent(53, L.T("Confirm", "Xác nhận"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n\n");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "split top");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "w3 stack");
        builder.AddAttribute(59, "style", "gap:16px");

        // 1. Nguồn
        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "card");
        builder.OpenElement(62, "h2");
        builder.AddContent(63, L.T("1. Source", "1. Nguồn"));
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n            ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "form");
        builder.OpenElement(67, "div");
        builder.AddMarkupContent(68, "<label class=\"lbl\" for=\"ag\">Agent</label>\n                    ");
        builder.OpenElement(69, "select");
        builder.AddAttribute(70, "id", "ag");
        builder.AddAttribute(71, "class", "inp");
        // BindConverter formats agentId as the select's value, so an empty agentId selects the
        // placeholder option.
        builder.AddAttribute(72, "value", BindConverter.FormatValue(agentId));
        // The binder writes the new value and then runs OnAgentChanged, which resets the database,
        // point and name for the newly chosen Agent.
        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            agentId = value;
            OnAgentChanged();
        }, agentId));
        // Marks value as the attribute this onchange updates, so the renderer keeps the browser's
        // selection in step with the bound field.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(74, "option");
        // An empty value maps back to agentId "", which means no Agent and returns the page to
        // step 1.
        builder.AddAttribute(75, "value");
        builder.AddContent(76, L.T("— select —", "— chọn —"));
        builder.CloseElement();
        // Lists every Agent known to the runtime, in Rt.Agents order.
        foreach (var agent in Rt.Agents)
        {
            builder.OpenElement(77, "option");
            builder.AddAttribute(78, "value", agent.Id);
            builder.AddContent(79, agent.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n                ");
        builder.OpenElement(81, "div");
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "class", "lbl");
        builder.AddAttribute(84, "for", "db");
        builder.AddContent(85, L.T("Database", "Cơ sở dữ liệu"));
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n                    ");
        builder.OpenElement(87, "select");
        builder.AddAttribute(88, "id", "db");
        builder.AddAttribute(89, "class", "inp");
        builder.AddAttribute(90, "value", BindConverter.FormatValue(database));
        builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            database = value;
            // Runs after the assignment, so OnDbChanged checks the current point against the newly
            // chosen database.
            OnDbChanged();
        }, database));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(92, "option");
        // The empty value stands for all databases; Holds treats it as a match for every backup.
        builder.AddAttribute(93, "value");
        builder.AddContent(94, L.T("All databases in the backup", "Tất cả DB trong bản backup"));
        builder.CloseElement();
        // Offers only the databases from Dbs, which excludes Skip-mode entries and the mysql
        // system database.
        foreach (var db in Dbs)
        {
            builder.OpenElement(95, "option");
            builder.AddAttribute(96, "value", db);
            builder.AddContent(97, db);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n\n        ");

        // 2. Thời điểm
        builder.OpenElement(99, "section");
        builder.AddAttribute(100, "class", "card stack");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "card-head");
        builder.AddAttribute(103, "style", "align-items:baseline");
        builder.OpenElement(104, "h2");
        builder.AddContent(105, L.T("2. Point in time", "2. Thời điểm"));
        builder.CloseElement();
        // Shown only while the jobId still matches a point in Points for the current database.
        if (Selected is { } picked)
        {
            builder.OpenElement(106, "span");
            builder.AddContent(107, L.T("Selected:", "Đã chọn:"));
            builder.AddContent(108, " ");
            builder.OpenElement(109, "b");
            builder.AddAttribute(110, "class", "t-blue");
            builder.AddContent(111, Fmt.Full(picked.Time));
            builder.CloseElement();
            builder.AddContent(112, " (#");
            builder.AddContent(113, picked.JobId);
            builder.AddContent(114, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n            ");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "sub");
        builder.AddAttribute(118, "style", "font-size:13px;margin:0");
        builder.AddContent(119, L.T("The green point is the prepared backup — the fastest to restore. Other points are rebuilt from the full backup plus the incremental chain.", "Mốc xanh lá là bản đã prepare sẵn — khôi phục nhanh nhất. Mốc khác: dựng lại từ bản full + chuỗi incremental."));
        builder.CloseElement();
        // Three cases: no Agent, an Agent with no usable points, or a timeline and chip list.
        if (Agent is null)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "muted");
            builder.AddContent(122, L.T("Choose an Agent first.", "Chọn Agent trước."));
            builder.CloseElement();
        }
        else if (timeline.Count == 0)
        {
            builder.OpenComponent<EmptyState>(123);
            builder.AddComponentParameter(124, "Icon", "history");
            builder.AddComponentParameter(125, "Text", L.T("No restorable backups stored for this Agent.", "Agent này chưa có bản backup nào để khôi phục."));
            builder.CloseComponent();
        }
        else
        {
            // timeline is sorted oldest first, so index 0 is the earliest point and the last index
            // is the latest.
            var first = timeline[0].Time;
            var last = timeline[timeline.Count - 1].Time;
            // Floored at one second so that a single point, or several with the same time, never
            // divides by zero; all of them then map to x = 30.
            double span = Math.Max(1d, (last - first).TotalSeconds);

            builder.OpenElement(126, "figure");
            builder.AddAttribute(127, "class", "chart");
            builder.AddAttribute(128, "style", "margin:0");
            builder.OpenElement(129, "svg");
            builder.AddAttribute(130, "viewBox", "0 0 1000 110");
            builder.AddAttribute(131, "role", "img");
            builder.AddAttribute(132, "aria-label", L.F("Timeline of {0} restore points from {1} to {2}", "Trục thời gian {0} mốc khôi phục từ {1} đến {2}", timeline.Count, Fmt.Dt(first), Fmt.Dt(last)));
            builder.AddMarkupContent(133, "<rect x=\"20\" y=\"40\" width=\"960\" height=\"26\" rx=\"13\" fill=\"#E8F0FB\"></rect>");
            foreach (var p in timeline)
            {
                // Maps time linearly onto 30..970 inside the 20..980 track. Example: first at 0 s,
                // last at 3600 s, and a point at 1800 s give x = 30 + 940 × 0.5 = 500.
                double x = 30d + 940d * (p.Time - first).TotalSeconds / span;
                bool ready = IsReady(p);
                // A full backup is drawn as a tall dark bar. An incremental is a thin tick, green
                // when it is the prepared point and light blue otherwise.
                if (p.Kind == BackupKind.Full)
                {
                    builder.OpenElement(134, "rect");
                    // Offset by half the 10-unit width so the bar is centred on x.
                    builder.AddAttribute(135, "x", Fmt.N(x - 5d));
                    builder.AddAttribute(136, "y", "36");
                    builder.AddAttribute(137, "width", "10");
                    builder.AddAttribute(138, "height", "34");
                    builder.AddAttribute(139, "rx", "3");
                    builder.AddAttribute(140, "fill", "#12355B");
                    builder.OpenElement(141, "title");
                    builder.AddContent(142, "Full #");
                    builder.AddContent(143, p.JobId);
                    builder.AddMarkupContent(144, " · ");
                    builder.AddContent(145, Fmt.Dt(p.Time));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(146, "rect");
                    builder.AddAttribute(147, "x", Fmt.N(x - 1d));
                    builder.AddAttribute(148, "y", "47");
                    builder.AddAttribute(149, "width", "2");
                    builder.AddAttribute(150, "height", "12");
                    builder.AddAttribute(151, "fill", ready ? "#15803D" : "#60A5FA");
                    builder.OpenElement(152, "title");
                    builder.AddContent(153, "Inc #");
                    builder.AddContent(154, p.JobId);
                    builder.AddMarkupContent(155, " · ");
                    builder.AddContent(156, Fmt.Dt(p.Time));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Adds a green dot below any prepared point, whatever its kind, to match the green
                // point described in the help text.
                if (ready)
                {
                    builder.OpenElement(157, "circle");
                    builder.AddAttribute(158, "cx", Fmt.N(x));
                    builder.AddAttribute(159, "cy", "78");
                    builder.AddAttribute(160, "r", "4");
                    builder.AddAttribute(161, "fill", "#15803D");
                    builder.CloseElement();
                }
            }
            // Draws a vertical marker and a knob at the selected point, placed with the same
            // time-to-x formula as the bars.
            if (Selected is { } marked)
            {
                double x = 30d + 940d * (marked.Time - first).TotalSeconds / span;
                builder.OpenElement(162, "line");
                builder.AddAttribute(163, "x1", Fmt.N(x));
                builder.AddAttribute(164, "y1", "22");
                builder.AddAttribute(165, "x2", Fmt.N(x));
                builder.AddAttribute(166, "y2", "84");
                builder.AddAttribute(167, "stroke", "#1D4ED8");
                builder.AddAttribute(168, "stroke-width", "3");
                builder.CloseElement();
                builder.AddMarkupContent(169, "\n                            ");
                builder.OpenElement(170, "circle");
                builder.AddAttribute(171, "cx", Fmt.N(x));
                builder.AddAttribute(172, "cy", "22");
                builder.AddAttribute(173, "r", "7");
                builder.AddAttribute(174, "fill", "#1D4ED8");
                builder.CloseElement();
            }
            // Labels the two ends of the track with the earliest and latest times in the timeline.
            builder.OpenElement(175, "g");
            builder.AddAttribute(176, "font-size", "12");
            builder.AddAttribute(177, "fill", "#556274");
            builder.OpenElement(178, "text");
            builder.AddAttribute(179, "x", "20");
            builder.AddAttribute(180, "y", "102");
            builder.AddAttribute(181, "text-anchor", "start");
            builder.AddContent(182, Fmt.Dt(first));
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n                            ");
            builder.OpenElement(184, "text");
            builder.AddAttribute(185, "x", "980");
            builder.AddAttribute(186, "y", "102");
            builder.AddAttribute(187, "text-anchor", "end");
            builder.AddContent(188, Fmt.Dt(last));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(189, "\n                ");

            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "chips");
            builder.AddAttribute(192, "style", "max-height:220px;overflow:auto");
            // The chips use the same 60 newest points as the timeline, but keep the newest-first
            // order of Points.
            foreach (var j in Points.Take(60))
            {
                bool ready = IsReady(j);
                bool full = j.Kind == BackupKind.Full;
                bool on = j.JobId == jobId;
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "type", "button");
                // Combines the flags into CSS classes: full for full backups, last for the
                // prepared point, and on for the selected one.
                builder.AddAttribute(195, "class", "chip " + (full ? "full" : "") + " " + (ready ? "last" : "") + " " + (on ? "on" : ""));
                builder.AddAttribute(196, "aria-pressed", on ? "true" : "false");
                // A click selects this point and rebuilds the suggested name, replacing any name
                // the user typed.
                builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // j is a fresh variable on each foreach iteration, so every chip's handler
                    // captures its own job.
                    jobId = j.JobId;
                    SuggestName();
                }));
                builder.OpenElement(198, "b");
                builder.AddContent(199, Fmt.Dt(j.Time));
                builder.CloseElement();
                builder.OpenElement(200, "span");
                builder.AddContent(201, full ? "Full" : "Inc");
                builder.AddContent(202, " #");
                builder.AddContent(203, j.JobId);
                builder.AddContent(204, ready ? L.T(" · ready", " · sẵn") : "");
                // Appears only when a specific database is chosen and is listed in that job's
                // VerifiedDbs, compared case-insensitively.
                builder.AddContent(205, IsClean(j) ? L.T(" · clean", " · bản sạch") : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(206, "\n\n        ");

        // 3. Phạm vi và nơi khôi phục
        builder.OpenElement(207, "section");
        builder.AddAttribute(208, "class", "card");
        builder.OpenElement(209, "h2");
        builder.AddContent(210, L.T("3. Scope and target", "3. Phạm vi và nơi khôi phục"));
        builder.CloseElement();
        builder.AddMarkupContent(211, "\n            ");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "form");
        builder.OpenElement(214, "div");
        builder.OpenElement(215, "label");
        builder.AddAttribute(216, "class", "lbl");
        builder.AddAttribute(217, "for", "tb");
        builder.AddContent(218, L.T("Only these tables (empty = whole database; comma-separated)", "Chỉ các bảng (để trống = cả DB; cách nhau dấu phẩy)"));
        builder.CloseElement();
        builder.OpenElement(219, "input");
        builder.AddAttribute(220, "id", "tb");
        builder.AddAttribute(221, "class", "inp");
        builder.AddAttribute(222, "placeholder", "orders, order_items");
        builder.AddAttribute(223, "value", BindConverter.FormatValue(tables));
        // Stored as raw text; Start splits it on commas only when the restore is submitted.
        builder.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => tables = value, tables));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n                ");
        builder.OpenElement(226, "div");
        builder.OpenElement(227, "label");
        builder.AddAttribute(228, "class", "lbl");
        builder.AddAttribute(229, "for", "tn");
        builder.AddContent(230, L.T("New database name on the Center", "Tên DB mới trên Center"));
        builder.CloseElement();
        builder.OpenElement(231, "input");
        builder.AddAttribute(232, "id", "tn");
        builder.AddAttribute(233, "class", "inp");
        builder.AddAttribute(234, "value", BindConverter.FormatValue(targetName));
        // Edits made here survive until the next Agent, database or point change, each of which
        // calls SuggestName.
        builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => targetName = value, targetName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n            ");
        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "sub");
        builder.AddAttribute(239, "style", "margin-top:8px;font-size:13px");
        // Shows the host and port of the Center's local database, taken from Rt.Config.LocalDb.
        builder.AddContent(240, L.F("Target: MariaDB on the Center ({0}:{1} — change it in Settings). When restoring all databases, use {{db}} in the name, e.g. {{db}}_restored. Restoring back to the Agent or to R2/S3 comes after version 1.0.", "Đích: MariaDB trên Center ({0}:{1} — đổi ở Cài đặt). Khôi phục tất cả DB thì dùng {{db}} trong tên, vd. {{db}}_khoiphuc. Đẩy ngược về Agent hoặc R2/S3 sẽ có sau bản 1.0.", Rt.Config.LocalDb.Host, Rt.Config.LocalDb.Port));
        builder.CloseElement();
        // Rendered only after a failed check in Start, with role alert so assistive tools announce
        // it.
        if (error is not null)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "note err");
            builder.AddAttribute(243, "style", "margin-top:10px");
            builder.AddAttribute(244, "role", "alert");
            builder.OpenComponent<Icon>(245);
            builder.AddComponentParameter(246, "Name", "x-circle");
            builder.CloseComponent();
            builder.OpenElement(247, "div");
            builder.AddContent(248, error);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(249, "button");
        builder.AddAttribute(250, "type", "button");
        builder.AddAttribute(251, "class", "btn primary");
        builder.AddAttribute(252, "style", "margin-top:14px");
        // Disabled until a point is selected, matching the guard at the top of Start.
        builder.AddAttribute(253, "disabled", Selected is null);
        // Start is async; the callback awaits it, and Blazor re-renders once it completes.
        builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
        builder.OpenComponent<Icon>(255);
        builder.AddComponentParameter(256, "Name", "restore");
        builder.AddComponentParameter(257, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(258, L.T("Start restore", "Bắt đầu khôi phục"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(259, "\n\n    ");

        // Khung bên phải: tiến độ và lịch sử
        builder.OpenElement(260, "aside");
        builder.AddAttribute(261, "class", "w2 stack");
        builder.AddAttribute(262, "style", "gap:16px");
        builder.OpenElement(263, "section");
        builder.AddAttribute(264, "class", "card stack");
        // Read once per render, so the header, percent, steps and stage all describe the same
        // snapshot; null means nothing is running.
        var running = Svc.Current;
        if (running is not null)
        {
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "card-head");
            builder.AddAttribute(267, "style", "align-items:baseline");
            builder.OpenElement(268, "h2");
            // Verification requests get their own heading but otherwise show the same progress
            // layout.
            builder.AddContent(269, running.Request.Verification ? L.T("Verification restore", "Đang khôi phục thử") : L.T("Restoring", "Đang khôi phục"));
            builder.CloseElement();
            builder.AddMarkupContent(270, "\n                    ");
            builder.OpenElement(271, "b");
            builder.AddAttribute(272, "style", "font-size:20px");
            builder.AddContent(273, Fmt.Pct(running.Percent));
            builder.AddContent(274, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(275, "\n                ");
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "sub");
            builder.AddAttribute(278, "style", "margin:0");
            builder.AddContent(279, running.AgentName);
            builder.AddMarkupContent(280, " · #");
            builder.AddContent(281, running.Request.JobId);
            builder.AddMarkupContent(282, " → ");
            builder.AddContent(283, running.Request.TargetName);
            builder.CloseElement();
            builder.AddMarkupContent(284, "\n                ");
            builder.OpenComponent<ProgressBar>(285);
            // Cast to double for the ProgressBar's Value parameter; the percent text is hidden
            // there because it is already shown in the header.
            builder.AddComponentParameter(286, "Value", (double)running.Percent);
            builder.AddComponentParameter(287, "Tone", "green");
            builder.AddComponentParameter(288, "Size", "lg");
            builder.AddComponentParameter(289, "ShowPercent", false);
            builder.AddComponentParameter(290, "AriaLabel", L.T("Restore progress", "Tiến trình khôi phục"));
            builder.CloseComponent();
            builder.AddMarkupContent(291, "\n                ");
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "vsteps");
            // Finished steps are listed with a check, and running.Stage then follows as the single
            // current step.
            foreach (var done in running.Steps)
            {
                builder.OpenElement(294, "div");
                builder.AddAttribute(295, "class", "vs done");
                builder.OpenElement(296, "span");
                builder.AddAttribute(297, "class", "vd");
                builder.OpenComponent<Icon>(298);
                builder.AddComponentParameter(299, "Name", "check");
                builder.AddComponentParameter(300, "Size", 12);
                builder.AddComponentParameter(301, "Stroke", 3d);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddContent(302, done);
                builder.CloseElement();
            }
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "vs cur");
            builder.AddMarkupContent(305, "<span class=\"vd\"></span>");
            builder.AddContent(306, running.Stage);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n                ");
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "sub");
            builder.AddAttribute(310, "style", "margin:0");
            builder.AddContent(311, L.F("Started {0} · you can close this page; the result is sent to Telegram if enabled.", "Bắt đầu {0} · có thể đóng trang, kết quả gửi Telegram nếu đã bật.", Fmt.Hm(running.StartedAt)));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(312, "h2");
            builder.AddAttribute(313, "style", "margin:0");
            builder.AddContent(314, L.T("Queue", "Hàng đợi"));
            builder.CloseElement();
            builder.AddMarkupContent(315, "\n                ");
            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "class", "muted");
            // With nothing running, shows either the idle message or the number of waiting jobs
            // from Svc.Queued.
            builder.AddContent(318, Svc.Queued == 0 ? L.T("No restore is running.", "Không có việc khôi phục nào đang chạy.") : L.F("{0} job(s) waiting.", "{0} việc đang chờ.", Svc.Queued));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Restore history is shown only once an Agent is chosen, and only for that Agent.
        if (Agent is { } current)
        {
            builder.OpenElement(319, "section");
            builder.AddAttribute(320, "class", "card");
            builder.OpenElement(321, "h2");
            builder.AddContent(322, L.T("Restore history", "Lịch sử khôi phục"));
            builder.CloseElement();
            // Reverses RestoreHistory so that its last entries come first, and shows at most 8
            // rows.
            foreach (var r in current.RestoreHistory.AsEnumerable().Reverse().Take(8))
            {
                builder.OpenElement(323, "div");
                builder.AddAttribute(324, "class", "list-row");
                builder.OpenComponent<Pill>(325);
                builder.AddComponentParameter(326, "Tone", r.Ok ? "ok" : "err");
                builder.AddComponentParameter(327, "Text", r.Ok ? L.T("Passed", "Đạt") : L.T("Failed", "Lỗi"));
                builder.AddComponentParameter(328, "Dot", false);
                builder.CloseComponent();
                builder.AddMarkupContent(329, "\n                        ");
                builder.OpenElement(330, "span");
                builder.AddAttribute(331, "class", "grow");
                builder.AddContent(332, r.Verification ? L.T("Verification", "Khôi phục thử") : L.T("Manual", "Thủ công"));
                builder.AddMarkupContent(333, " · ");
                builder.AddContent(334, r.Database);
                builder.OpenElement(335, "span");
                builder.AddAttribute(336, "class", "sub");
                builder.AddAttribute(337, "style", "display:block");
                builder.AddContent(338, Fmt.Dt(r.Time));
                builder.AddMarkupContent(339, " · ");
                builder.AddContent(340, Fmt.Duration(r.Seconds));
                builder.AddMarkupContent(341, " · ");
                builder.AddContent(342, r.Message);
                builder.CloseElement();
                builder.CloseElement();
                // Only failed rows get the link; its relative href "ai" resolves against the
                // current page's base address.
                if (!r.Ok)
                {
                    builder.OpenElement(343, "a");
                    builder.AddAttribute(344, "href", "ai");
                    builder.AddAttribute(345, "class", "strong");
                    builder.AddAttribute(346, "style", "font-size:13px");
                    builder.AddContent(347, L.T("Ask AI how to fix", "Hỏi AI cách xử lý"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Checks the full history count, so the "none yet" note appears only when no rows were
            // rendered above.
            if (current.RestoreHistory.Count == 0)
            {
                builder.OpenElement(348, "div");
                builder.AddAttribute(349, "class", "muted");
                builder.AddContent(350, L.T("None yet.", "Chưa có."));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}

/*
 * Renders the /agents page: every paired Agent read from Rt.Agents, with a header count, filter
 * tabs, a search box and a table grouped into attention, running and healthy sections. Each render
 * recomputes everything from the current list and the two fields filter and search, which the tab
 * buttons and the search input set through event callbacks, so a click or keystroke leads to a
 * fresh filtered and sorted row set. AgentView supplies the group, status, tone and stored size
 * for each Agent, and Bucket turns the group into the section that orders the table rows and heads
 * them. When no Agents exist at all, only an empty-state prompt is drawn.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

[Route("/agents")]
public class Agents : LiveComponent
{
    /// <summary>
    /// Current tab key. The row filter recognises "attn", "run", "ok" and "off"; "all" or any other
    /// value shows every Agent.
    /// </summary>
    private string filter = "all";
    /// <summary>
    /// Raw text from the search box. It is trimmed only where it is used, so a search of only
    /// spaces matches every Agent.
    /// </summary>
    private string search = "";

    /// <summary>
    /// Section index used for sorting and for group headings: 0 for "err", "warn" or "off", 1 for
    /// "run", and 2 for every other group. For example, an Agent in group "ok" gets 2 and lands
    /// under the Healthy heading, after all attention and running rows.
    /// </summary>
    private static int Bucket(AgentRecord a) => AgentView.Group(a) switch
    {
        "err" or "warn" or "off" => 0,
        "run" => 1,
        _ => 2,
    };

    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Takes a snapshot of the Agents once, so the counts, the filter and the table all work
        // from the same list during this render.
        var all = Rt.Agents.ToList();
        // Uses the same three groups as the "attn" filter and bucket 0, so the header count, the
        // tab badge and the first section agree.
        var attn = all.Count(a => AgentView.Group(a) is "err" or "warn" or "off");
        var q = search.Trim();
        // Filters by tab, then by a search over name or DB version ignoring case. Then sorts by
        // section; within a section, online Agents sort by AgentView.Attention while offline ones
        // take the fixed key 1; finally rows sort by name ignoring case. Example: with search
        // "pg", an Agent named "db1" still matches if its DbVersion contains "PG".
        var rows = all
            .Where(a => filter switch
            {
                "attn" => AgentView.Group(a) is "err" or "warn" or "off",
                "run" => AgentView.Group(a) == "run",
                "ok" => AgentView.Group(a) == "ok",
                "off" => AgentView.Group(a) == "off",
                _ => true,
            })
            .Where(a => q.Length == 0 || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                      || a.Status.DbVersion.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(Bucket).ThenBy(a => AgentView.IsOnline(a) ? AgentView.Attention(a) : 1)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Remembers the section of the previous row so a heading row is emitted only when the
        // section changes. Because rows are sorted by Bucket first, each section appears as one
        // run and gets exactly one heading.
        int? lastBucket = null;

        // Page header
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "head");
        __builder.OpenElement(2, "div");
        __builder.AddMarkupContent(3, "<h1>Agent</h1>");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "desc");
        __builder.AddContent(6, L.F("{0} paired Agent(s)", "{0} Agent đã ghép", all.Count));
        // The attention note is added only when at least one Agent is in an attention group.
        if (attn > 0)
        {
            __builder.OpenElement(7, "span");
            __builder.AddMarkupContent(8, " · ");
            __builder.OpenElement(9, "b");
            __builder.AddAttribute(10, "class", "t-warn");
            __builder.AddContent(11, L.F("{0} need attention", "{0} cần xử lý", attn));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "actions");
        __builder.OpenElement(14, "a");
        __builder.AddAttribute(15, "class", "btn primary");
        // Relative link, resolved against the page's base address.
        __builder.AddAttribute(16, "href", "add");
        __builder.OpenComponent<Icon>(17);
        __builder.AddComponentParameter(18, "Name", "plus");
        __builder.AddComponentParameter(19, "Size", 18);
        __builder.AddComponentParameter(20, "Stroke", 2.2);
        __builder.CloseComponent();
        __builder.AddContent(21, L.T("Add Agent", "Thêm Agent"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // With no Agents at all, the page shows an empty state with an Add Agent link and returns
        // before the toolbar and table. The no-match message further down covers the other case,
        // where Agents exist but the filter hides all of them.
        if (all.Count == 0)
        {
            __builder.OpenComponent<EmptyState>(22);
            __builder.AddComponentParameter(23, "Icon", "server");
            __builder.AddComponentParameter(24, "Text", L.T("No Agents yet. Install the free Agent on a database server and pair it with this Center.", "Chưa có Agent nào. Cài Agent miễn phí trên máy chủ CSDL rồi ghép cặp với Center này."));
            __builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(child =>
            {
                child.OpenElement(26, "a");
                child.AddAttribute(27, "class", "btn primary sm");
                child.AddAttribute(28, "href", "add");
                child.AddContent(29, L.T("Add Agent", "Thêm Agent"));
                child.CloseElement();
            }));
            __builder.CloseComponent();
            return;
        }

        // Filter tabs and search
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "toolbar");
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "seg");
        __builder.AddAttribute(34, "role", "tablist");
        __builder.AddAttribute(35, "aria-label", L.T("Filter", "Lọc"));
        // Builds one tab per filter key, each with its count over the full list rather than the
        // filtered rows, so the counts stay put while switching tabs or searching.
        foreach (var (key, label, count) in new[]
        {
            ("all", L.T("All", "Tất cả"), all.Count),
            ("attn", L.T("Needs attention", "Cần xử lý"), attn),
            ("run", L.T("Running", "Đang chạy"), all.Count(a => AgentView.Group(a) == "run")),
            ("ok", L.T("Healthy", "Ổn định"), all.Count(a => AgentView.Group(a) == "ok")),
            ("off", L.T("Offline", "Mất liên lạc"), all.Count(a => AgentView.Group(a) == "off")),
        })
        {
            __builder.OpenElement(36, "button");
            __builder.AddAttribute(37, "type", "button");
            __builder.AddAttribute(38, "role", "tab");
            __builder.AddAttribute(39, "aria-selected", filter == key ? "true" : "false");
            // The lambda captures this iteration's key. Clicking sets filter, and the event
            // callback on this component leads to a re-render with the new row set.
            __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => filter = key));
            __builder.AddContent(41, label);
            __builder.AddContent(42, " ");
            __builder.OpenElement(43, "span");
            // Only the attention tab with a nonzero count gets the warn badge; the other badges
            // keep just the "badge " class.
            __builder.AddAttribute(44, "class", "badge " + (key == "attn" && count > 0 ? "warn" : ""));
            __builder.AddContent(45, count);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.OpenElement(46, "input");
        __builder.AddAttribute(47, "class", "inp search");
        __builder.AddAttribute(48, "type", "search");
        __builder.AddAttribute(49, "placeholder", L.T("Search name or DB version…", "Tìm theo tên, phiên bản DB…"));
        __builder.AddAttribute(50, "aria-label", L.T("Search Agents", "Tìm Agent"));
        __builder.AddAttribute(51, "value", BindConverter.FormatValue(search));
        // Binds on oninput, so search changes on each keystroke rather than when the box loses
        // focus. SetUpdatesAttributeName tells the renderer that this event updates the value
        // attribute, which keeps the DOM value and the field in step.
        __builder.AddAttribute(52, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();

        // Agent table
        __builder.OpenElement(53, "section");
        __builder.AddAttribute(54, "class", "card flush");
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "tbl-wrap");
        __builder.OpenElement(57, "table");
        __builder.AddAttribute(58, "class", "t agents-t");
        __builder.OpenElement(59, "thead");
        __builder.OpenElement(60, "tr");
        __builder.AddMarkupContent(61, "<th>Agent</th>");
        // Every header cell goes through HeaderCell with sequence 62; its region gives the inner
        // elements their own numbering.
        HeaderCell(__builder, 62, null, "width:150px", L.T("Status", "Trạng thái"));
        HeaderCell(__builder, 62, null, "width:240px", L.T("Activity", "Hoạt động"));
        HeaderCell(__builder, 62, null, "width:150px", L.T("Restorable to", "Khôi phục được tới"));
        HeaderCell(__builder, 62, null, "width:120px", L.T("Last contact", "Liên lạc"));
        HeaderCell(__builder, 62, "num", "width:110px", L.T("Stored", "Chiếm kho"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(63, "tbody");
        foreach (var a in rows)
        {
            var (statusTone, statusText) = AgentView.Status(a);
            // Rt.Activity may hold an entry for this Agent. That entry is shown only when the
            // Agent's own status is not busy.
            var staleProgress = Rt.Activity.TryGetValue(a.Id, out var activity);
            var bucket = Bucket(a);
            if (bucket != lastBucket)
            {
                lastBucket = bucket;
                var (gIcon, gLabel) = bucket switch
                {
                    0 => ("warning", L.T("Needs attention", "Cần chú ý")),
                    1 => ("refresh", L.T("Backing up", "Đang backup")),
                    _ => ("check", L.T("Healthy", "Ổn định")),
                };
                // Counts the section's rows within the filtered list, so the heading number
                // matches the rows shown below it.
                var gCount = rows.Count(x => Bucket(x) == bucket);
                __builder.OpenElement(64, "tr");
                __builder.AddAttribute(65, "class", "grp-h");
                __builder.OpenElement(66, "td");
                // Spans all six columns: the Agent column plus the five header cells.
                __builder.AddAttribute(67, "colspan", "6");
                __builder.OpenElement(68, "span");
                __builder.OpenComponent<Icon>(69);
                __builder.AddComponentParameter(70, "Name", gIcon);
                __builder.AddComponentParameter(71, "Size", 20);
                __builder.CloseComponent();
                __builder.AddContent(72, gLabel);
                __builder.AddContent(73, " ");
                __builder.OpenElement(74, "small");
                __builder.AddContent(75, gCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(76, "tr");
            __builder.AddAttribute(77, "class", "click");
            // Clicking anywhere on the row navigates to the Agent's detail page.
            __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"agents/{a.Id}")));

            // Name cell
            __builder.OpenElement(79, "td");
            __builder.OpenElement(80, "a");
            __builder.AddAttribute(81, "class", "cell-main");
            __builder.AddAttribute(82, "href", "agents/" + a.Id);
            // The name link stops click propagation, so a click on it follows the href alone
            // instead of also firing the row's NavigateTo.
            __builder.AddEventStopPropagationAttribute(83, "onclick", true);
            __builder.OpenElement(84, "span");
            __builder.AddAttribute(85, "class", "tile sm tone-" + AgentView.TileTone(a));
            __builder.OpenComponent<Icon>(86);
            __builder.AddComponentParameter(87, "Name", "server");
            __builder.AddComponentParameter(88, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(89, " ");
            __builder.OpenElement(90, "span");
            __builder.AddAttribute(91, "class", "ellip");
            __builder.OpenElement(92, "b");
            __builder.AddContent(93, a.Name);
            __builder.CloseElement();
            __builder.OpenElement(94, "span");
            __builder.AddAttribute(95, "class", "sub ellip");
            // An empty DbVersion is read as meaning no status has been received yet.
            __builder.AddContent(96, a.Status.DbVersion.Length > 0 ? a.Status.DbVersion : L.T("No status yet", "Chưa nhận trạng thái"));
            __builder.AddMarkupContent(97, " · ");
            __builder.AddContent(98, AgentView.ModeText(a.Mode));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // Status cell
            __builder.OpenElement(99, "td");
            __builder.OpenComponent<Pill>(100);
            __builder.AddComponentParameter(101, "Tone", statusTone);
            __builder.AddComponentParameter(102, "Text", statusText);
            __builder.CloseComponent();
            __builder.CloseElement();

            // Activity cell
            __builder.OpenElement(103, "td");
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "act-cell");
            // Picks one of three activity forms. A busy Agent shows its stage and a percentage
            // bar; otherwise an entry in Rt.Activity shows its text with an indeterminate bar;
            // otherwise the cell shows the time since the last backup, or a no-backup note, over
            // an empty gray bar.
            if (a.Status.Busy)
            {
                __builder.OpenElement(106, "div");
                __builder.AddAttribute(107, "class", "act-top");
                __builder.OpenElement(108, "span");
                __builder.AddAttribute(109, "class", "ellip");
                __builder.AddContent(110, a.Status.Stage);
                __builder.CloseElement();
                __builder.OpenElement(111, "b");
                __builder.AddAttribute(112, "class", "pct");
                __builder.AddContent(113, Fmt.Pct(a.Status.Progress));
                __builder.AddContent(114, "%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenComponent<ProgressBar>(115);
                __builder.AddComponentParameter(116, "Value", a.Status.Progress);
                __builder.AddComponentParameter(117, "Size", "xs");
                __builder.AddComponentParameter(118, "ShowPercent", false);
                __builder.AddComponentParameter(119, "AriaLabel", a.Status.Stage);
                __builder.CloseComponent();
            }
            else if (staleProgress)
            {
                __builder.OpenElement(120, "div");
                __builder.AddAttribute(121, "class", "act-top");
                __builder.OpenElement(122, "span");
                __builder.AddAttribute(123, "class", "ellip");
                __builder.AddContent(124, activity);
                __builder.CloseElement();
                // The empty percent element keeps the same cell structure as a busy row.
                __builder.AddMarkupContent(125, "<b class=\"pct\"></b>");
                __builder.CloseElement();
                __builder.OpenComponent<ProgressBar>(126);
                __builder.AddComponentParameter(127, "Value", 0d);
                __builder.AddComponentParameter(128, "Indeterminate", true);
                __builder.AddComponentParameter(129, "Size", "xs");
                __builder.AddComponentParameter(130, "ShowPercent", false);
                __builder.AddComponentParameter(131, "AriaLabel", activity);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(132, "div");
                __builder.AddAttribute(133, "class", "act-top");
                __builder.OpenElement(134, "span");
                __builder.AddAttribute(135, "class", "ellip sub");
                __builder.AddContent(136, a.Status.LastBackupAt is { } bt ? L.F("last backup {0}", "bản gần nhất {0}", Fmt.Ago(bt)) : L.T("no backup yet", "chưa có bản nào"));
                __builder.CloseElement();
                __builder.AddMarkupContent(137, "<b class=\"pct\"></b>");
                __builder.CloseElement();
                __builder.OpenComponent<ProgressBar>(138);
                __builder.AddComponentParameter(139, "Value", 0d);
                __builder.AddComponentParameter(140, "Tone", "gray");
                __builder.AddComponentParameter(141, "Size", "xs");
                __builder.AddComponentParameter(142, "ShowPercent", false);
                __builder.AddComponentParameter(143, "AriaLabel", L.T("Idle", "Đang nghỉ"));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // Restore point, last contact and storage cells
            __builder.OpenElement(144, "td");
            // Without a prepared data time the cell is muted; Fmt.Smart still receives the null
            // value.
            __builder.AddAttribute(145, "class", a.PreparedDataTime is null ? "muted" : "");
            __builder.AddContent(146, Fmt.Smart(a.PreparedDataTime));
            __builder.CloseElement();
            __builder.OpenElement(147, "td");
            // Last contact turns red (t-err) when AgentView.IsOnline reports the Agent as offline.
            __builder.AddAttribute(148, "class", AgentView.IsOnline(a) ? "" : "t-err");
            __builder.AddContent(149, Fmt.Ago(a.LastSeen));
            __builder.CloseElement();
            __builder.OpenElement(150, "td");
            __builder.AddAttribute(151, "class", "num");
            __builder.AddContent(152, Util.FormatBytes(AgentView.StoredBytes(a)));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Agents exist but none pass the filter and search, so the table keeps its header and this
        // message follows it inside the card.
        if (rows.Count == 0)
        {
            __builder.OpenElement(153, "div");
            __builder.AddAttribute(154, "class", "card-body muted");
            __builder.AddContent(155, L.T("No Agent matches this filter.", "Không có Agent nào khớp bộ lọc."));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Writes one th with an optional class, a style and a text. OpenRegion makes the sequence
    /// numbers 0 to 3 local to the region, so every call can reuse them and the caller supplies
    /// only one outer number. The class attribute is skipped entirely when cssClass is null.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder builder, int seq, string? cssClass, string style, string text)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "th");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }
        builder.AddAttribute(2, "style", style);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}

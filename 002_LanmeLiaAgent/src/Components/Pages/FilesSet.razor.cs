/*
 * Shows one configured entry, found by the route Id among the Agent's file sets or sync
 * subscriptions, and lets the user run it, browse its stored files, restore them, clean up storage
 * and edit settings. BuildRenderTree chooses one of three views on every render: a not-found note,
 * a plain-copy page (RenderPlain) for sets whose store IsPlain, or a catalog page (RenderCatalog,
 * which calls RenderBrowser and, for sets, RenderSetCards). OnInitializedAsync seeds the restore
 * target and exclude text, then loads the catalog for non-plain entries. LoadAsync, Refilter and
 * Go form a chain: the catalog is filtered into view by the as-of time and Old toggle, then view
 * is split into the folders and files of the current dir. The restore, prune, save and remove
 * handlers act through FileService and report back through the shared flash message.
 */
namespace LanmeLia.Agent.Components.Pages;

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

/// <summary>One Copy file set or sync task on this Agent — where the files came from, and everything the job
/// did with them: live and Old counts, the schedule, the version history, and restore.
/// Reached from the Copy files list or from Sync to this PC.</summary>
[Route("/files/set/{Id}")]
public class FilesSet : LiveComponent
{
    /// <summary>
    /// Used only by RemoveSet, to leave the page once the entry is gone.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Most reads of job state and every run, restore, prune, save and remove on this page go
    /// through this service, keyed by Id.
    /// </summary>
    [Inject] FileService Files { get; set; } = null!;
    /// <summary>
    /// Route value matched against both Rt.Config.FileSets and Rt.Config.FileSubscriptions; the
    /// same string is also the key for ProgressOf, IsRunning, RunNow, LoadCatalogAsync,
    /// RestoreAsync and the prune request.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";

    /// <summary>
    /// Stays null until LoadAsync succeeds and is reset to null when a load fails; RenderCatalog
    /// then shows either the error or a loading or reload prompt instead of the browser.
    /// </summary>
    Catalog? cat;
    /// <summary>
    /// error is set only by a failed catalog load; flash is one message slot shared by save,
    /// restore and prune, and flashOk picks its ok or err style.
    /// </summary>
    string? error, flash;
    bool loading, flashOk;
    /// <summary>
    /// Two-step confirmations: while one is true, its single danger button is replaced by a warning
    /// text with confirm and cancel buttons. PruneAsync resets confirmPrune itself; confirmRemove
    /// is reset only by the cancel button.
    /// </summary>
    bool confirmPrune, confirmRemove;
    /// <summary>
    /// Starts true, so Old (deleted) items are listed until the user unticks the box; passed to
    /// FileJobs.View together with at.
    /// </summary>
    bool showOld = true;
    /// <summary>
    /// The as-of moment for the browser; null means the current state. It holds the local time
    /// typed into the datetime-local input and is converted to UTC only in Refilter.
    /// </summary>
    DateTime? at;

    /// <summary>
    /// Current folder inside the catalog as a slash-separated relative path without leading or
    /// trailing slash; empty string is the root. Only Go assigns it.
    /// </summary>
    string dir = "";
    /// <summary>
    /// Direct child folder names of dir, already sorted by Go; rebuilt on each Go call.
    /// </summary>
    List<string> folders = new();
    /// <summary>
    /// Items whose path has no further slash after the dir prefix, i.e. files directly in dir.
    /// </summary>
    List<BrowseItem> filesHere = new();
    /// <summary>
    /// The whole filtered catalog from the last Refilter; Go slices it per folder and
    /// RestoreSelectedAsync resolves selections against it.
    /// </summary>
    List<BrowseItem> view = new();
    /// <summary>
    /// Full relative paths of ticked files. Go never clears it, so ticks survive folder changes and
    /// refiltering; only a successful restore clears it. Ordinal comparison matches the ordinal
    /// path checks in Go and RestoreSelectedAsync.
    /// </summary>
    readonly HashSet<string> selected = new(StringComparer.Ordinal);
    /// <summary>
    /// Full relative paths of ticked folders; RestoreSelectedAsync expands each one into every item
    /// in view beneath it, at any depth.
    /// </summary>
    readonly HashSet<string> selectedFolders = new(StringComparer.Ordinal);
    /// <summary>
    /// Path of the one file whose version list is expanded, or null; clicking its link again closes
    /// it, and Go closes it whenever the listing is rebuilt.
    /// </summary>
    string? openVersions;
    /// <summary>
    /// Restore destination folder. OnInitializedAsync seeds it with the set's source path or the
    /// subscription's target path, so by default restores go back to where the files live.
    /// </summary>
    string target = "";

    /// <summary>
    /// Resolves the entry from config on every render rather than caching it, so the page follows
    /// config changes. If the Id exists in both lists, the set wins here and in RenderCatalog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var set = Rt.Config.FileSets.FirstOrDefault(s => s.Id == Id);
        var task = Rt.Config.FileSubscriptions.FirstOrDefault(s => s.Id == Id);
        if (set is null && task is null)
        {
            // Sequence numbers throughout are fixed literals tied to their source position;
            // Blazor's diff matches frames by them across renders, so any new element needs a new
            // unused number rather than a renumbering of the existing ones.
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "note err");
            b.AddContent(2, L.T("This folder is not configured on this Agent.", "Agent này không có bộ thư mục này."));
            b.AddContent(3, " ");
            b.OpenElement(4, "a");
            b.AddAttribute(5, "href", "files");
            b.AddContent(6, L.T("Back", "Quay lại"));
            b.CloseElement();
            b.CloseElement();
            return;
        }
        // A plain store keeps files as ordinary copies with no catalog, so this view never loads
        // one; OnInitializedAsync skips LoadAsync for the same case.
        if (set is not null && set.Store.IsPlain)
        {
            RenderPlain(b, set);
            return;
        }
        // At least one of set and task is non-null here, which the task! dereferences in
        // RenderCatalog rely on when set is null.
        RenderCatalog(b, set, task);
    }

    /// <summary>
    /// Plain-copy page: header with the run button, flash, last-failure warning, live progress,
    /// four KPI tiles, a note on getting files back, and a settings form with save and two-step
    /// stop. The job and progress are read once at the top and reused for the whole render.
    /// </summary>
    void RenderPlain(RenderTreeBuilder b, FileSetConfig set)
    {
        var job = Files.Job(set.Id);
        var prog = Files.ProgressOf(Id);
        // A failure needs a recorded run: a job with LastRunAt null is never shown as failed,
        // whatever LastOk holds.
        var lastFailed = job.LastRunAt.HasValue && !job.LastOk;

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "head");
        b.OpenElement(9, "div");
        b.OpenElement(10, "a");
        b.AddAttribute(11, "class", "back");
        b.AddAttribute(12, "href", "files");
        b.OpenComponent<Icon>(13);
        b.AddComponentParameter(14, "Name", "arrow-left");
        b.AddComponentParameter(15, "Size", 16);
        b.CloseComponent();
        b.AddContent(16, L.T("Copy files", "Copy file"));
        b.CloseElement();
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "title-row");
        b.AddAttribute(20, "style", "margin-top:6px");
        b.OpenElement(21, "h1");
        b.AddContent(22, set.Name);
        b.CloseElement();
        b.OpenComponent<Pill>(23);
        b.AddComponentParameter(24, "Tone", "ok");
        b.AddComponentParameter(25, "Text", L.T("Plain copy · free", "Copy nguyên tệp · miễn phí"));
        b.AddComponentParameter(26, "Dot", false);
        b.CloseComponent();
        b.CloseElement();
        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "path");
        b.AddAttribute(30, "style", "margin-top:6px;font-size:13px");
        b.AddContent(31, set.SourcePath);
        b.AddContent(32, " ");
        b.OpenComponent<Icon>(33);
        b.AddComponentParameter(34, "Name", "arrow-right");
        b.AddComponentParameter(35, "Size", 14);
        b.CloseComponent();
        b.AddContent(36, " ");
        b.AddContent(37, set.Store.Label);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(39, "div");
        b.AddAttribute(40, "class", "actions");
        b.OpenElement(41, "button");
        b.AddAttribute(42, "type", "button");
        b.AddAttribute(43, "class", "btn primary");
        // Starts a run at once; the button is disabled while a progress record exists, and Blazor
        // omits the disabled attribute when the bool is false.
        b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Files.RunNow(Id)));
        b.AddAttribute(45, "disabled", prog is not null);
        b.OpenComponent<Icon>(46);
        b.AddComponentParameter(47, "Name", "play");
        b.AddComponentParameter(48, "Size", 18);
        b.CloseComponent();
        // A non-null progress record is taken as a copy in progress, both for the label and for
        // hiding the failure warning below.
        b.AddContent(49, prog is not null ? L.T("Copying…", "Đang copy…") : L.T("Copy now", "Copy ngay"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (flash is not null)
        {
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "note " + (flashOk ? "ok" : "err"));
            b.AddAttribute(52, "role", "status");
            b.OpenComponent<Icon>(53);
            b.AddComponentParameter(54, "Name", flashOk ? "check" : "x-circle");
            b.CloseComponent();
            b.OpenElement(55, "div");
            b.AddContent(56, flash);
            b.CloseElement();
            b.CloseElement();
        }

        // Hidden while a run is in progress so an earlier failure message does not sit next to the
        // progress of a new run.
        if (lastFailed && prog is null)
        {
            b.OpenElement(57, "div");
            b.AddAttribute(58, "class", "note warn");
            b.OpenComponent<Icon>(59);
            b.AddComponentParameter(60, "Name", "warning");
            b.CloseComponent();
            b.OpenElement(61, "div");
            b.OpenElement(62, "b");
            b.AddContent(63, L.T("The last run did not finish cleanly:", "Lần chạy gần nhất chưa trọn vẹn:"));
            b.CloseElement();
            b.AddContent(64, " ");
            b.AddContent(65, job.LastMessage);
            b.CloseElement();
            b.CloseElement();
        }

        if (prog is not null)
        {
            b.OpenElement(66, "section");
            b.AddAttribute(67, "class", "card stack");
            b.OpenElement(68, "div");
            b.AddAttribute(69, "class", "card-head");
            b.OpenElement(70, "div");
            b.AddAttribute(71, "class", "card-title");
            b.OpenElement(72, "span");
            b.AddAttribute(73, "class", "tile tone-blue");
            b.OpenComponent<Icon>(74);
            b.AddComponentParameter(75, "Name", "sync");
            b.CloseComponent();
            b.CloseElement();
            b.OpenElement(76, "h2");
            b.AddContent(77, prog.Stage);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenComponent<ProgressBar>(79);
            b.AddComponentParameter(80, "Value", prog.Percent);
            b.AddComponentParameter(81, "Size", "md");
            b.AddComponentParameter(82, "AriaLabel", set.Name);
            // The bar is indeterminate only while both totals are still 0, as during an early
            // scan; once either total is known, Percent drives it.
            b.AddComponentParameter(83, "Indeterminate", prog.FilesTotal == 0 && prog.BytesTotal == 0);
            b.CloseComponent();
            b.OpenElement(85, "div");
            b.AddAttribute(86, "class", "sub");
            // Each extra segment appears only when its figure is positive; e.g. FilesTotal 40 with
            // FilesDone 10 appends " · " plus the 10-of-40 text, while a zero BytesTotal leaves
            // the byte part out.
            b.AddContent(87, L.F("{0} files scanned", "Đã quét {0} tệp", Fmt.Count(prog.FilesScanned)));
            b.AddContent(88, prog.FilesTotal > 0
                ? " · " + L.F("{0} of {1} files", "{0}/{1} tệp", Fmt.Count(prog.FilesDone), Fmt.Count(prog.FilesTotal))
                : "");
            b.AddContent(89, prog.BytesTotal > 0
                ? " · " + Util.FormatBytes(prog.BytesDone) + " / " + Util.FormatBytes(prog.BytesTotal)
                : "");
            b.AddContent(90, prog.BytesPerSecond > 0 ? " · " + Fmt.Rate(prog.BytesPerSecond) : "");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(91, "div");
        b.AddAttribute(92, "class", "kpis");
        b.OpenComponent<Kpi>(93);
        b.AddComponentParameter(94, "Icon", "file");
        b.AddComponentParameter(95, "Tone", "green");
        b.AddComponentParameter(96, "Label", L.T("Files at the destination", "Tệp ở đích"));
        b.AddComponentParameter(97, "Value", Fmt.Count(job.Stats.LiveFiles));
        b.AddComponentParameter(98, "ValueClass", "md");
        b.AddComponentParameter(99, "Note", Util.FormatBytes(job.Stats.LiveBytes));
        b.CloseComponent();
        b.OpenComponent<Kpi>(101);
        b.AddComponentParameter(102, "Icon", lastFailed ? "warning" : "check");
        b.AddComponentParameter(103, "Tone", lastFailed ? "amber" : "green");
        b.AddComponentParameter(104, "Label", L.T("Last run", "Lần chạy gần nhất"));
        // A job that never ran shows a dash as value and the not-run text as note; otherwise the
        // note gives the new and changed counts of the last run.
        b.AddComponentParameter(105, "Value", !job.LastRunAt.HasValue ? "—" : Fmt.Ago(job.LastRunAt));
        b.AddComponentParameter(106, "ValueClass", "md");
        b.AddComponentParameter(107, "Note", !job.LastRunAt.HasValue
            ? L.T("Not run yet", "Chưa chạy")
            : L.F("{0} new · {1} changed", "{0} mới · {1} đổi nội dung", job.LastNew, job.LastChanged));
        b.CloseComponent();
        // A null next run is shown as Paused; the note still shows the interval from the set.
        var next = Files.NextRun(set);
        b.OpenComponent<Kpi>(109);
        b.AddComponentParameter(110, "Icon", "clock");
        b.AddComponentParameter(111, "Tone", "blue");
        b.AddComponentParameter(112, "Label", L.T("Next run", "Lần chạy tới"));
        b.AddComponentParameter(113, "Value", next is { } n ? Fmt.Smart(n) : L.T("Paused", "Tạm dừng"));
        b.AddComponentParameter(114, "ValueClass", "md");
        b.AddComponentParameter(115, "Note", Fmt.Every(set.IntervalMinutes));
        b.CloseComponent();
        b.OpenComponent<Kpi>(117);
        b.AddComponentParameter(118, "Icon", "history");
        b.AddComponentParameter(119, "Tone", "gray");
        b.AddComponentParameter(120, "Label", L.T("Deleted here, still kept", "Đã xoá ở đây, vẫn giữ"));
        b.AddComponentParameter(121, "Value", Fmt.Count(job.Stats.OldFiles));
        b.AddComponentParameter(122, "ValueClass", "md");
        b.AddComponentParameter(123, "Note", Util.FormatBytes(job.Stats.OldBytes));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(125, "div");
        b.AddAttribute(126, "class", "note info");
        b.OpenComponent<Icon>(127);
        b.AddComponentParameter(128, "Name", "restore");
        b.CloseComponent();
        b.OpenElement(129, "div");
        b.OpenElement(130, "b");
        b.AddContent(131, L.T("Getting files back", "Lấy lại tệp"));
        b.CloseElement();
        // AddMarkupContent writes raw markup and is given only constant strings here; names, paths
        // and messages go through AddContent, which is text-encoded.
        b.AddMarkupContent(132, "<br>\n        ");
        b.AddContent(133, L.T("Open the destination folder and copy what you need — the files are there as they are. A file that was overwritten is kept in the",
            "Mở thư mục đích rồi chép tệp cần dùng, tệp nằm nguyên ở đó. Tệp đã bị ghi đè được giữ trong thư mục"));
        b.AddMarkupContent(134, "\n        ");
        b.OpenElement(135, "span");
        b.AddAttribute(136, "class", "path");
        b.AddAttribute(137, "style", "color:var(--ink)");
        b.AddContent(138, "_lanmelia_old");
        b.CloseElement();
        b.AddMarkupContent(139, "\n        ");
        // Reads set.KeepOldDays, which the settings input below writes into directly, so the text
        // follows an edit before it is saved.
        b.AddContent(140, L.F("there, one folder per day, for {0} days.", "ở đích, mỗi ngày một thư mục, trong {0} ngày.", set.KeepOldDays));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(142, "section");
        b.AddAttribute(143, "class", "card stack");
        b.OpenElement(144, "div");
        b.AddAttribute(145, "class", "card-head");
        b.OpenElement(146, "h2");
        b.AddContent(147, L.T("Settings", "Cài đặt"));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(149, "div");
        b.AddAttribute(150, "class", "form");
        b.OpenElement(151, "div");
        b.OpenElement(152, "label");
        b.AddAttribute(153, "class", "lbl");
        b.AddAttribute(154, "for", "pn");
        b.AddContent(155, L.T("Name to show", "Tên hiển thị"));
        b.CloseElement();
        b.OpenElement(156, "input");
        b.AddAttribute(157, "id", "pn");
        b.AddAttribute(158, "class", "inp");
        // These bindings write straight into the FileSetConfig taken from Rt.Config, so edits
        // change that object on each change event; SaveSet only clamps the values and hands the
        // object to Files.UpdateSet.
        b.AddAttribute(159, "value", BindConverter.FormatValue(set.Name));
        b.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this, v => set.Name = v, set.Name));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(162, "div");
        b.OpenElement(163, "label");
        b.AddAttribute(164, "class", "lbl");
        b.AddAttribute(165, "for", "pi");
        b.AddContent(166, L.T("Run every (minutes)", "Chạy mỗi (phút)"));
        b.CloseElement();
        b.OpenElement(167, "input");
        b.AddAttribute(168, "id", "pi");
        b.AddAttribute(169, "class", "inp");
        b.AddAttribute(170, "type", "number");
        // The min attribute only guides the browser; SaveSet enforces the same floor of 5 minutes.
        b.AddAttribute(171, "min", "5");
        b.AddAttribute(172, "value", BindConverter.FormatValue(set.IntervalMinutes, CultureInfo.InvariantCulture));
        b.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this, v => set.IntervalMinutes = v, set.IntervalMinutes, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(175, "div");
        b.OpenElement(176, "label");
        b.AddAttribute(177, "class", "lbl");
        b.AddAttribute(178, "for", "pk");
        b.AddContent(179, L.T("Keep overwritten files for (days, 0 = do not keep)", "Giữ bản bị ghi đè (ngày, 0 = không giữ)"));
        b.CloseElement();
        b.OpenElement(180, "input");
        b.AddAttribute(181, "id", "pk");
        b.AddAttribute(182, "class", "inp");
        b.AddAttribute(183, "type", "number");
        // 0 means overwritten files are not kept; SaveSet clamps this value to 0 through 3650
        // days.
        b.AddAttribute(184, "min", "0");
        b.AddAttribute(185, "value", BindConverter.FormatValue(set.KeepOldDays, CultureInfo.InvariantCulture));
        b.AddAttribute(186, "onchange", EventCallback.Factory.CreateBinder(this, v => set.KeepOldDays = v, set.KeepOldDays, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(188, "label");
        b.AddAttribute(189, "class", "check plain");
        b.OpenElement(190, "input");
        b.AddAttribute(191, "type", "checkbox");
        b.AddAttribute(192, "checked", BindConverter.FormatValue(set.Enabled));
        b.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, v => set.Enabled = v, set.Enabled));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(194, " ");
        b.AddContent(195, L.T("Run by itself on this schedule", "Tự chạy theo lịch này"));
        b.CloseElement();
        b.OpenElement(197, "details");
        b.AddAttribute(198, "class", "more");
        b.OpenElement(199, "summary");
        b.AddContent(200, L.T("Files to skip", "Các tệp bỏ qua"));
        b.CloseElement();
        b.OpenElement(202, "label");
        b.AddAttribute(203, "class", "lbl");
        b.AddAttribute(204, "for", "px");
        b.AddContent(205, L.T("One pattern per line. End with / for a folder.", "Mỗi dòng một mẫu. Thêm / ở cuối cho thư mục."));
        b.CloseElement();
        b.OpenElement(207, "textarea");
        b.AddAttribute(208, "id", "px");
        b.AddAttribute(209, "class", "inp");
        b.AddAttribute(210, "rows", "5");
        // Unlike the other fields, the exclude list is edited in excludeText and copied into
        // set.Excludes only when Save is pressed.
        b.AddAttribute(211, "value", BindConverter.FormatValue(excludeText));
        b.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, v => excludeText = v, excludeText));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(214, "div");
        b.AddAttribute(215, "class", "row");
        b.OpenElement(216, "button");
        b.AddAttribute(217, "type", "button");
        b.AddAttribute(218, "class", "btn primary");
        b.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveSet(set)));
        b.OpenComponent<Icon>(220);
        b.AddComponentParameter(221, "Name", "check");
        b.AddComponentParameter(222, "Size", 18);
        b.CloseComponent();
        b.AddContent(223, L.T("Save", "Lưu"));
        b.CloseElement();
        b.AddMarkupContent(224, "<span style=\"flex:1\"></span>");
        // The first click only arms the confirmation; RemoveSet runs from the second button, and
        // the third disarms it.
        if (!confirmRemove)
        {
            b.OpenElement(225, "button");
            b.AddAttribute(226, "type", "button");
            b.AddAttribute(227, "class", "btn danger");
            b.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = true));
            b.OpenComponent<Icon>(229);
            b.AddComponentParameter(230, "Name", "trash");
            b.AddComponentParameter(231, "Size", 18);
            b.CloseComponent();
            b.AddContent(232, L.T("Stop copying this folder…", "Ngừng copy thư mục này…"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(233, "span");
            b.AddAttribute(234, "class", "muted");
            b.AddContent(235, L.T("Copying stops. Files already at the destination stay there.", "Sẽ ngừng copy. Tệp đã có ở đích vẫn nằm nguyên."));
            b.CloseElement();
            b.OpenElement(237, "button");
            b.AddAttribute(238, "type", "button");
            b.AddAttribute(239, "class", "btn danger-solid");
            b.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSet(set.Id)));
            b.AddContent(241, L.T("Stop copying", "Ngừng copy"));
            b.CloseElement();
            b.OpenElement(243, "button");
            b.AddAttribute(244, "type", "button");
            b.AddAttribute(245, "class", "btn");
            b.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = false));
            b.AddContent(247, L.T("Keep it", "Giữ lại"));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Catalog page for versioned sets and for sync subscriptions: header with reload and run
    /// buttons, flash, progress cards, the browse-and-restore card, and, for sets only, the cleanup
    /// and settings cards. For subscriptions the back link goes to the sync list.
    /// </summary>
    void RenderCatalog(RenderTreeBuilder b, FileSetConfig? set, FileSubscription? task)
    {
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(248, "div");
        b.AddAttribute(249, "class", "head");
        b.OpenElement(250, "div");
        b.OpenElement(251, "a");
        b.AddAttribute(252, "href", set is not null ? "files" : "files/sync");
        b.AddMarkupContent(253, "← ");
        b.AddContent(254, set is not null ? L.T("Copy files", "Copy file") : L.T("Sync to this PC", "Đồng bộ về máy này"));
        b.CloseElement();
        b.OpenElement(256, "h1");
        b.AddAttribute(257, "style", "margin-top:6px");
        // Set fields are preferred; a subscription shows its set name, its local target path in
        // place of a source path, and the set Id it follows.
        b.AddContent(258, set?.Name ?? task!.SetName);
        b.CloseElement();
        b.OpenElement(260, "div");
        b.AddAttribute(261, "class", "sub code");
        b.AddContent(262, set?.SourcePath ?? task!.TargetPath);
        b.AddMarkupContent(263, " · ");
        b.AddContent(264, (set?.Store ?? task!.Store).Label);
        b.AddMarkupContent(265, " · ID ");
        b.AddContent(266, set?.Id ?? task!.SetId);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(268, "div");
        b.AddAttribute(269, "class", "row");
        b.OpenElement(270, "button");
        b.AddAttribute(271, "type", "button");
        b.AddAttribute(272, "class", "btn");
        // Reload calls LoadAsync directly: the catalog is fetched again and refiltered while dir
        // and the selections stay as they were.
        b.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        b.AddAttribute(274, "disabled", loading);
        b.AddContent(275, loading ? L.T("Loading…", "Đang tải…") : L.T("Reload", "Tải lại"));
        b.CloseElement();
        b.OpenElement(277, "button");
        b.AddAttribute(278, "type", "button");
        b.AddAttribute(279, "class", "btn primary");
        b.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Files.RunNow(Id)));
        // Unlike the plain view, the run button here is disabled by IsRunning rather than by a
        // progress record being present.
        b.AddAttribute(281, "disabled", Files.IsRunning(Id));
        b.AddContent(282, set is not null ? L.T("Copy now", "Copy ngay") : L.T("Sync now", "Đồng bộ ngay"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (flash is not null)
        {
            b.OpenElement(283, "div");
            b.AddAttribute(284, "class", "note " + (flashOk ? "ok" : "err"));
            b.AddContent(285, flash);
            b.CloseElement();
        }

        // Shows a progress card for this job's own key and for the shared restore key, each only
        // while ProgressOf returns a record.
        foreach (var key in new[] { Id, "restore" })
        {
            var p = Files.ProgressOf(key);
            if (p is null) continue;
            b.OpenElement(286, "section");
            b.AddAttribute(287, "class", "card");
            // Both cards share the same sequence numbers, so the key keeps each card's identity
            // when the other one appears or disappears.
            b.SetKey(key);
            b.OpenElement(288, "h2");
            b.AddContent(289, Files.LabelOf(key));
            b.AddMarkupContent(290, " · ");
            // Invariant formats keep a dot as decimal separator in the CSS width; e.g. 42.57 gives
            // "43" in the heading and "42.6%" as the bar width.
            b.AddContent(291, p.Percent.ToString("0", inv));
            b.AddContent(292, "%");
            b.CloseElement();
            b.OpenElement(294, "div");
            b.AddAttribute(295, "class", "bar");
            b.OpenElement(296, "div");
            b.AddAttribute(297, "style", "width:" + p.Percent.ToString("0.#", inv) + "%");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(299, "div");
            b.AddAttribute(300, "class", "sub");
            b.AddAttribute(301, "style", "margin-top:6px");
            b.AddContent(302, p.Stage);
            b.AddContent(303, " ");
            b.AddContent(304, p.FilesTotal > 0 ? $" · {p.FilesDone}/{p.FilesTotal}" : "");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(305, "section");
        b.AddAttribute(306, "class", "card");
        b.OpenElement(307, "div");
        b.AddAttribute(308, "class", "row");
        b.AddAttribute(309, "style", "justify-content:space-between");
        b.OpenElement(310, "h2");
        b.AddAttribute(311, "style", "margin:0");
        b.AddContent(312, L.T("Browse and restore", "Duyệt và khôi phục"));
        b.CloseElement();
        b.OpenElement(314, "div");
        b.AddAttribute(315, "class", "row");
        b.OpenElement(316, "label");
        b.AddAttribute(317, "class", "row");
        b.AddAttribute(318, "for", "at");
        b.AddAttribute(319, "style", "gap:6px");
        b.AddContent(320, L.T("As of", "Thời điểm"));
        b.OpenElement(322, "input");
        b.AddAttribute(323, "id", "at");
        b.AddAttribute(324, "class", "inp");
        b.AddAttribute(325, "style", "width:auto");
        b.AddAttribute(326, "type", "datetime-local");
        // The datetime-local value is formatted and parsed back with the same pattern and
        // invariant culture; each change stores the new moment and refilters at once.
        b.AddAttribute(327, "value", BindConverter.FormatValue(at, "yyyy-MM-ddTHH:mm:ss", inv));
        b.AddAttribute(328, "onchange", EventCallback.Factory.CreateBinder(this, v => { at = v; Refilter(); }, at, "yyyy-MM-ddTHH:mm:ss", inv));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        // The Now button appears only while an as-of time is set and returns the browser to the
        // current state.
        if (at.HasValue)
        {
            b.OpenElement(329, "button");
            b.AddAttribute(330, "type", "button");
            b.AddAttribute(331, "class", "btn");
            b.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { at = null; Refilter(); }));
            b.AddContent(333, L.T("Now", "Hiện tại"));
            b.CloseElement();
        }
        b.OpenElement(334, "label");
        b.AddAttribute(335, "class", "check");
        b.AddAttribute(336, "style", "border:0");
        b.OpenElement(337, "input");
        b.AddAttribute(338, "type", "checkbox");
        b.AddAttribute(339, "checked", BindConverter.FormatValue(showOld));
        // Toggling Old visibility rebuilds view and the current folder listing immediately,
        // without reloading the catalog.
        b.AddAttribute(340, "onchange", EventCallback.Factory.CreateBinder(this, v => { showOld = v; Refilter(); }, showOld));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(341, " ");
        b.AddContent(342, L.T("Show Old files", "Hiện tệp Old"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // A load error takes precedence; with no error and no catalog, the text depends on whether
        // a load is still running.
        if (error is not null)
        {
            b.OpenElement(343, "div");
            b.AddAttribute(344, "class", "note err");
            b.AddAttribute(345, "style", "margin-top:10px");
            b.AddContent(346, error);
            b.CloseElement();
        }
        else if (cat is null)
        {
            b.OpenElement(347, "div");
            b.AddAttribute(348, "class", "sub");
            b.AddAttribute(349, "style", "margin-top:10px");
            b.AddContent(350, loading
                ? L.T("Loading the catalog…", "Đang tải danh mục…")
                : L.T("Click Reload to load the catalog.", "Bấm Tải lại để tải danh mục."));
            b.CloseElement();
        }
        else
        {
            RenderBrowser(b, cat);
        }
        b.CloseElement();

        // Cleanup and settings exist only for sets; a subscription gets browsing and restore only.
        if (set is not null) RenderSetCards(b, set);
    }

    /// <summary>
    /// Browser inside the catalog card: breadcrumb, a table of child folders followed by at most
    /// 500 files of dir, an optional version list under one file, then the restore target and the
    /// restore-selected button.
    /// </summary>
    void RenderBrowser(RenderTreeBuilder b, Catalog catalog)
    {
        b.OpenElement(351, "nav");
        b.AddAttribute(352, "class", "row");
        b.AddAttribute(353, "aria-label", L.T("Folder path", "Đường dẫn"));
        b.AddAttribute(354, "style", "margin:12px 0 6px;gap:4px");
        b.OpenElement(355, "a");
        // An empty href with preventDefault keeps the link focusable and styled while the click
        // only calls Go, with no page navigation.
        b.AddAttribute(356, "href", "");
        b.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(string.Empty)));
        b.AddEventPreventDefaultAttribute(358, "onclick", true);
        b.AddContent(359, L.T("(root)", "(gốc)"));
        b.CloseElement();
        // Builds cumulative crumbs; e.g. dir "a/b/c" gives links to "a", "a/b" and "a/b/c". crumb
        // copies sofar per iteration because sofar keeps changing after the lambda is created.
        var sofar = "";
        foreach (var part in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            sofar = sofar.Length == 0 ? part : sofar + "/" + part;
            var crumb = sofar;
            b.AddMarkupContent(360, "<span class=\"sub\">›</span>");
            b.OpenElement(361, "a");
            b.AddAttribute(362, "href", "");
            b.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(crumb)));
            b.AddEventPreventDefaultAttribute(364, "onclick", true);
            b.AddContent(365, part);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(367, "div");
        b.AddAttribute(368, "class", "scroll");
        b.OpenElement(369, "table");
        b.AddAttribute(370, "class", "t");
        b.AddAttribute(371, "style", "min-width:720px");
        b.OpenElement(372, "thead");
        b.OpenElement(373, "tr");
        b.AddMarkupContent(374, "<th style=\"width:32px\"><span class=\"sub\">✓</span></th>");
        b.OpenElement(375, "th");
        b.AddContent(376, L.T("Name", "Tên"));
        b.CloseElement();
        b.OpenElement(377, "th");
        b.AddContent(378, L.T("Size", "Kích thước"));
        b.CloseElement();
        b.OpenElement(379, "th");
        b.AddContent(380, L.T("Modified", "Sửa lần cuối"));
        b.CloseElement();
        b.OpenElement(381, "th");
        b.AddContent(382, L.T("Version", "Phiên bản"));
        b.CloseElement();
        b.AddMarkupContent(383, "<th></th>");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(385, "tbody");

        foreach (var name in folders)
        {
            // Full relative path of the child folder, used both as the selection key and as the Go
            // target.
            var path = dir.Length == 0 ? name : dir + "/" + name;
            b.OpenElement(386, "tr");
            b.OpenElement(387, "td");
            b.OpenElement(388, "input");
            b.AddAttribute(389, "type", "checkbox");
            b.AddAttribute(390, "aria-label", L.F("Select folder {0}", "Chọn thư mục {0}", name));
            b.AddAttribute(391, "checked", selectedFolders.Contains(path));
            // A checkbox change event carries a bool in e.Value, which Toggle uses to add or
            // remove the path.
            b.AddAttribute(392, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(selectedFolders, path, (bool)e.Value!)));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(394, "td");
            b.AddAttribute(395, "colspan", "4");
            b.OpenElement(396, "a");
            b.AddAttribute(397, "href", "");
            b.AddAttribute(398, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(path)));
            b.AddEventPreventDefaultAttribute(399, "onclick", true);
            b.AddAttribute(400, "style", "font-weight:600;display:inline-flex;align-items:center;gap:6px");
            b.AddMarkupContent(401, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"></path></svg>");
            b.AddContent(402, name);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(403, "<td></td>");
            b.CloseElement();
        }

        // Only the first 500 files are rendered; the note below reports the real count. Folder
        // selection still covers files beyond the cap, because RestoreSelectedAsync walks view,
        // not the rendered rows.
        foreach (var it in filesHere.Take(500))
        {
            // For a file at the root LastIndexOf returns -1, so the +1 gives index 0 and the whole
            // path is the name.
            var fileName = it.Path.Substring(it.Path.LastIndexOf('/') + 1);
            b.OpenElement(404, "tr");
            b.AddAttribute(405, "style", it.IsOld ? "background:#FAFBFC;color:var(--muted)" : "");
            b.OpenElement(406, "td");
            b.OpenElement(407, "input");
            b.AddAttribute(408, "type", "checkbox");
            b.AddAttribute(409, "aria-label", L.F("Select {0}", "Chọn {0}", fileName));
            b.AddAttribute(410, "checked", selected.Contains(it.Path));
            b.AddAttribute(411, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(selected, it.Path, (bool)e.Value!)));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(413, "td");
            b.OpenElement(414, "span");
            b.AddAttribute(415, "style", it.IsOld ? "text-decoration:line-through" : "");
            b.AddContent(416, fileName);
            b.CloseElement();
            if (it.IsOld)
            {
                b.OpenElement(417, "span");
                b.AddAttribute(418, "class", "pill mute");
                b.AddMarkupContent(419, "Old · ");
                // A null DeletedAt produces no date text after the Old label.
                b.AddContent(420, it.DeletedAt?.ToLocalTime().ToString(L.DateTimeFmt));
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(422, "td");
            b.AddContent(423, Util.FormatBytes(it.Version.Size));
            b.CloseElement();
            b.OpenElement(425, "td");
            b.AddContent(426, it.Version.M.ToLocalTime().ToString(L.DateTimeFmt));
            b.CloseElement();
            b.OpenElement(428, "td");
            b.OpenElement(429, "span");
            // The version pill turns to warn style and a versions link appears only when the file
            // has more than one version.
            b.AddAttribute(430, "class", "pill " + (it.VersionCount > 1 ? "warn" : "mute"));
            b.AddContent(431, "v");
            b.AddContent(432, it.Version.N);
            b.CloseElement();
            if (it.VersionCount > 1)
            {
                b.OpenElement(433, "a");
                b.AddAttribute(434, "href", "");
                b.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => { openVersions = openVersions == it.Path ? null : it.Path; }));
                b.AddEventPreventDefaultAttribute(436, "onclick", true);
                b.AddContent(437, L.F("{0} versions", "{0} phiên bản", it.VersionCount));
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(439, "td");
            b.OpenElement(440, "button");
            b.AddAttribute(441, "type", "button");
            b.AddAttribute(442, "class", "btn");
            // The row button restores exactly the version shown in this row, passing its IsLatest
            // flag so the service can tell current and older versions apart.
            b.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreOne(it.Path, it.Version, it.IsLatest)));
            b.AddContent(444, it.IsOld ? L.T("Restore", "Khôi phục") : L.T("Restore copy", "Khôi phục bản sao"));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // The expanded list reads the raw catalog entry rather than view, and is drawn only if
            // the path is still present in catalog.Files.
            if (openVersions == it.Path && catalog.Files.TryGetValue(it.Path, out var entry))
            {
                b.OpenElement(445, "tr");
                b.AddMarkupContent(446, "<td></td>");
                b.OpenElement(447, "td");
                b.AddAttribute(448, "colspan", "5");
                b.AddAttribute(449, "style", "background:#F8FAFD");
                b.OpenElement(450, "div");
                b.AddAttribute(451, "class", "sub");
                b.AddAttribute(452, "style", "margin-bottom:6px");
                b.AddContent(453, L.T("Restoring an older version writes it next to the file with a version suffix — the current file is never overwritten.",
                    "Khôi phục phiên bản cũ sẽ ghi thành tên có hậu tố phiên bản — không ghi đè tệp hiện tại."));
                b.CloseElement();
                // Lists the entry's stored versions in reverse of their stored order.
                foreach (var v in entry.V.AsEnumerable().Reverse())
                {
                    // Latest is decided by reference equality with entry.Latest, not by version
                    // number; the latest is shown under the plain file name and every other
                    // version under FileRepo.VersionedName, matching the note that older versions
                    // are restored beside the file with a suffix.
                    var isLatest = ReferenceEquals(v, entry.Latest);
                    b.OpenElement(454, "div");
                    b.AddAttribute(455, "class", "row");
                    b.AddAttribute(456, "style", "justify-content:space-between;padding:4px 0;border-bottom:1px solid var(--line2)");
                    b.OpenElement(457, "span");
                    b.AddAttribute(458, "class", "code");
                    b.AddContent(459, "v");
                    b.AddContent(460, v.N);
                    b.AddMarkupContent(461, " · ");
                    b.AddContent(462, isLatest ? fileName : FileRepo.VersionedName(fileName, v.N));
                    b.CloseElement();
                    b.OpenElement(464, "span");
                    b.AddAttribute(465, "class", "sub");
                    b.AddContent(466, v.At.ToLocalTime().ToString(L.DateTimeFmt));
                    b.AddMarkupContent(467, " · ");
                    b.AddContent(468, Util.FormatBytes(v.Size));
                    b.CloseElement();
                    b.OpenElement(470, "button");
                    b.AddAttribute(471, "type", "button");
                    b.AddAttribute(472, "class", "btn");
                    b.AddAttribute(473, "style", "min-height:32px");
                    // v and isLatest are per-iteration locals, so each button restores its own
                    // version.
                    b.AddAttribute(474, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreOne(it.Path, v, isLatest)));
                    b.AddContent(475, L.T("Restore", "Khôi phục"));
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (filesHere.Count > 500)
        {
            b.OpenElement(476, "div");
            b.AddAttribute(477, "class", "sub");
            b.AddContent(478, L.F("Showing 500 of {0} files in this folder.", "Đang hiện 500 / {0} tệp trong thư mục này.", filesHere.Count));
            b.CloseElement();
        }

        // A run of this job or any restore blocks restoring; the button is also disabled while
        // nothing is ticked.
        var busy = Files.IsRunning(Id) || Files.IsRunning("restore");
        b.OpenElement(479, "div");
        b.AddAttribute(480, "class", "form");
        b.AddAttribute(481, "style", "margin-top:14px");
        b.OpenElement(482, "div");
        b.OpenElement(483, "label");
        b.AddAttribute(484, "class", "lbl");
        b.AddAttribute(485, "for", "tgt");
        b.AddContent(486, L.T("Restore into folder", "Khôi phục vào thư mục"));
        b.CloseElement();
        b.OpenElement(487, "input");
        b.AddAttribute(488, "id", "tgt");
        b.AddAttribute(489, "class", "inp");
        b.AddAttribute(490, "value", BindConverter.FormatValue(target));
        b.AddAttribute(491, "onchange", EventCallback.Factory.CreateBinder(this, v => target = v, target));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(493, "div");
        b.AddAttribute(494, "class", "row");
        b.AddAttribute(495, "style", "margin-top:10px");
        b.OpenElement(496, "button");
        b.AddAttribute(497, "type", "button");
        b.AddAttribute(498, "class", "btn primary");
        b.AddAttribute(499, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreSelectedAsync));
        b.AddAttribute(500, "disabled", selected.Count + selectedFolders.Count == 0 || busy);
        // Counts come straight from the two selection sets, so ticks made in other folders or
        // hidden by the current filter are included in the label.
        b.AddContent(501, L.F("Restore selected ({0} files, {1} folders)", "Khôi phục mục đã chọn ({0} tệp, {1} thư mục)",
            selected.Count, selectedFolders.Count));
        b.CloseElement();
        b.OpenElement(503, "span");
        b.AddAttribute(504, "class", "sub");
        b.AddContent(505, L.T("Existing different files are kept; the restored copy gets a version suffix.",
            "Tệp đang có mà khác nội dung sẽ được giữ; bản khôi phục mang hậu tố phiên bản."));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Cleanup and settings cards for a versioned set. Cleanup controls appear only when
    /// Files.CanPruneLocally; otherwise an info note replaces them, and the versions-to-keep
    /// setting is hidden as well.
    /// </summary>
    void RenderSetCards(RenderTreeBuilder b, FileSetConfig set)
    {
        var busy = Files.IsRunning(Id) || Files.IsRunning("restore");

        b.OpenElement(506, "div");
        b.AddAttribute(507, "class", "grid2");
        b.OpenElement(508, "section");
        b.AddAttribute(509, "class", "card");
        b.OpenElement(510, "h2");
        b.AddContent(511, L.T("Cleanup", "Dọn dẹp"));
        b.CloseElement();
        if (!Files.CanPruneLocally)
        {
            b.OpenElement(512, "div");
            b.AddAttribute(513, "class", "note info");
            b.AddContent(514, L.T("This Agent is connected to a Center — cleanup can only be started from the Center.",
                "Agent đang nối với Center — chỉ Center mới được dọn dẹp."));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(515, "label");
            b.AddAttribute(516, "class", "check");
            b.OpenElement(517, "input");
            b.AddAttribute(518, "type", "checkbox");
            // The cleanup choices bind to page-local fields (pruneVersions, keepN, pruneOld,
            // oldDays), which are never saved with the set and reset to their defaults when the
            // page is created again.
            b.AddAttribute(519, "checked", BindConverter.FormatValue(pruneVersions));
            b.AddAttribute(520, "onchange", EventCallback.Factory.CreateBinder(this, v => pruneVersions = v, pruneVersions));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(521, " ");
            b.AddContent(522, L.T("1 · Remove older versions, keep", "1 · Dọn phiên bản cũ, giữ"));
            b.OpenElement(524, "input");
            b.AddAttribute(525, "class", "inp");
            b.AddAttribute(526, "style", "width:80px");
            b.AddAttribute(527, "type", "number");
            b.AddAttribute(528, "min", "1");
            b.AddAttribute(529, "aria-label", L.T("Versions to keep", "Số phiên bản giữ"));
            b.AddAttribute(530, "value", BindConverter.FormatValue(keepN, CultureInfo.InvariantCulture));
            b.AddAttribute(531, "onchange", EventCallback.Factory.CreateBinder(this, v => keepN = v, keepN, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddContent(532, " ");
            b.AddContent(533, L.T("most recent per file", "bản gần nhất mỗi tệp"));
            b.CloseElement();
            b.OpenElement(535, "label");
            b.AddAttribute(536, "class", "check");
            b.OpenElement(537, "input");
            b.AddAttribute(538, "type", "checkbox");
            b.AddAttribute(539, "checked", BindConverter.FormatValue(pruneOld));
            b.AddAttribute(540, "onchange", EventCallback.Factory.CreateBinder(this, v => pruneOld = v, pruneOld));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(541, " ");
            b.AddContent(542, L.T("2 · Remove Old files deleted more than", "2 · Dọn tệp Old đã xoá trên ổ quá"));
            b.OpenElement(544, "input");
            b.AddAttribute(545, "class", "inp");
            b.AddAttribute(546, "style", "width:80px");
            b.AddAttribute(547, "type", "number");
            b.AddAttribute(548, "min", "0");
            b.AddAttribute(549, "aria-label", L.T("Days", "Số ngày"));
            b.AddAttribute(550, "value", BindConverter.FormatValue(oldDays, CultureInfo.InvariantCulture));
            b.AddAttribute(551, "onchange", EventCallback.Factory.CreateBinder(this, v => oldDays = v, oldDays, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddContent(552, " ");
            b.AddContent(553, L.T("days ago", "ngày"));
            b.CloseElement();

            // The last prune result of this set's job, if any; a preview is shown in info style
            // and a real cleanup in ok style.
            var last = Files.Job(set.Id).LastPrune;
            if (last is not null)
            {
                b.OpenElement(554, "div");
                b.AddAttribute(555, "class", "note " + (last.DryRun ? "info" : "ok"));
                b.AddAttribute(556, "style", "margin-top:10px");
                b.AddContent(557, last.Time.ToString(L.DateTimeFmt));
                b.AddMarkupContent(558, " · ");
                b.AddContent(559, last.Message);
                b.CloseElement();
            }

            // With neither part ticked, both Preview and Clean up are disabled, as they are while
            // busy.
            var nothingPicked = !pruneVersions && !pruneOld;
            b.OpenElement(560, "div");
            b.AddAttribute(561, "class", "row");
            b.AddAttribute(562, "style", "margin-top:10px");
            b.OpenElement(563, "button");
            b.AddAttribute(564, "type", "button");
            b.AddAttribute(565, "class", "btn");
            // Preview runs at once as a dry run; only the real cleanup goes through the
            // confirmation step.
            b.AddAttribute(566, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PruneAsync(true)));
            b.AddAttribute(567, "disabled", nothingPicked || busy);
            b.AddContent(568, L.T("Preview", "Xem trước"));
            b.CloseElement();
            if (!confirmPrune)
            {
                b.OpenElement(569, "button");
                b.AddAttribute(570, "type", "button");
                b.AddAttribute(571, "class", "btn danger");
                b.AddAttribute(572, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmPrune = true));
                b.AddAttribute(573, "disabled", nothingPicked || busy);
                b.AddContent(574, L.T("Clean up…", "Dọn dẹp…"));
                b.CloseElement();
            }
            else
            {
                b.OpenElement(575, "span");
                b.AddAttribute(576, "class", "sub");
                b.AddContent(577, L.T("Data removed from storage cannot be recovered.", "Dữ liệu xoá khỏi kho không lấy lại được."));
                b.CloseElement();
                b.OpenElement(579, "button");
                b.AddAttribute(580, "type", "button");
                b.AddAttribute(581, "class", "btn danger");
                b.AddAttribute(582, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PruneAsync(false)));
                b.AddContent(583, L.T("Yes, delete", "Đồng ý xoá"));
                b.CloseElement();
                b.OpenElement(585, "button");
                b.AddAttribute(586, "type", "button");
                b.AddAttribute(587, "class", "btn");
                b.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmPrune = false));
                b.AddContent(589, L.T("Cancel", "Huỷ"));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(591, "section");
        b.AddAttribute(592, "class", "card");
        b.OpenElement(593, "h2");
        b.AddContent(594, L.T("Settings", "Cài đặt"));
        b.CloseElement();
        b.OpenElement(596, "div");
        b.AddAttribute(597, "class", "form");
        b.OpenElement(598, "div");
        b.OpenElement(599, "label");
        b.AddAttribute(600, "class", "lbl");
        b.AddAttribute(601, "for", "sn");
        b.AddContent(602, L.T("Name", "Tên"));
        b.CloseElement();
        b.OpenElement(603, "input");
        b.AddAttribute(604, "id", "sn");
        b.AddAttribute(605, "class", "inp");
        b.AddAttribute(606, "value", BindConverter.FormatValue(set.Name));
        b.AddAttribute(607, "onchange", EventCallback.Factory.CreateBinder(this, v => set.Name = v, set.Name));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(609, "div");
        b.OpenElement(610, "label");
        b.AddAttribute(611, "class", "lbl");
        b.AddAttribute(612, "for", "si");
        b.AddContent(613, L.T("Copy every (minutes)", "Chạy mỗi (phút)"));
        b.CloseElement();
        b.OpenElement(614, "input");
        b.AddAttribute(615, "id", "si");
        b.AddAttribute(616, "class", "inp");
        b.AddAttribute(617, "type", "number");
        b.AddAttribute(618, "min", "5");
        b.AddAttribute(619, "value", BindConverter.FormatValue(set.IntervalMinutes, CultureInfo.InvariantCulture));
        b.AddAttribute(620, "onchange", EventCallback.Factory.CreateBinder(this, v => set.IntervalMinutes = v, set.IntervalMinutes, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        // Versions to keep is editable here only where cleanup is allowed locally; SaveSet does
        // not clamp it.
        if (Files.CanPruneLocally)
        {
            b.OpenElement(621, "div");
            b.OpenElement(622, "label");
            b.AddAttribute(623, "class", "lbl");
            b.AddAttribute(624, "for", "sk");
            b.AddContent(625, L.T("Versions to keep (0 = all)", "Số phiên bản giữ (0 = tất cả)"));
            b.CloseElement();
            b.OpenElement(626, "input");
            b.AddAttribute(627, "id", "sk");
            b.AddAttribute(628, "class", "inp");
            b.AddAttribute(629, "type", "number");
            b.AddAttribute(630, "min", "0");
            b.AddAttribute(631, "value", BindConverter.FormatValue(set.KeepVersions, CultureInfo.InvariantCulture));
            b.AddAttribute(632, "onchange", EventCallback.Factory.CreateBinder(this, v => set.KeepVersions = v, set.KeepVersions, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(634, "label");
        b.AddAttribute(635, "class", "check");
        b.OpenElement(636, "input");
        b.AddAttribute(637, "type", "checkbox");
        b.AddAttribute(638, "checked", BindConverter.FormatValue(set.Enabled));
        b.AddAttribute(639, "onchange", EventCallback.Factory.CreateBinder(this, v => set.Enabled = v, set.Enabled));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(640, " ");
        b.AddContent(641, L.T("Run on schedule", "Chạy theo lịch"));
        b.CloseElement();
        b.OpenElement(643, "label");
        b.AddAttribute(644, "class", "lbl");
        b.AddAttribute(645, "for", "sx");
        b.AddAttribute(646, "style", "margin-top:8px");
        b.AddContent(647, L.T("Exclude patterns", "Mẫu bỏ qua"));
        b.CloseElement();
        b.OpenElement(649, "textarea");
        b.AddAttribute(650, "id", "sx");
        b.AddAttribute(651, "class", "inp");
        b.AddAttribute(652, "rows", "4");
        b.AddAttribute(653, "value", BindConverter.FormatValue(excludeText));
        b.AddAttribute(654, "onchange", EventCallback.Factory.CreateBinder(this, v => excludeText = v, excludeText));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(656, "div");
        b.AddAttribute(657, "class", "row");
        b.AddAttribute(658, "style", "margin-top:10px");
        b.OpenElement(659, "button");
        b.AddAttribute(660, "type", "button");
        b.AddAttribute(661, "class", "btn primary");
        b.AddAttribute(662, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveSet(set)));
        b.AddContent(663, L.T("Save", "Lưu"));
        b.CloseElement();
        if (!confirmRemove)
        {
            b.OpenElement(664, "button");
            b.AddAttribute(665, "type", "button");
            b.AddAttribute(666, "class", "btn danger");
            b.AddAttribute(667, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = true));
            b.AddContent(668, L.T("Remove from this Agent…", "Gỡ khỏi Agent…"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(669, "span");
            b.AddAttribute(670, "class", "sub");
            b.AddContent(671, L.T("Stops copying. Data already stored is kept.", "Ngừng copy. Dữ liệu đã lưu vẫn giữ."));
            b.CloseElement();
            b.OpenElement(673, "button");
            b.AddAttribute(674, "type", "button");
            b.AddAttribute(675, "class", "btn danger");
            b.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSet(set.Id)));
            b.AddContent(677, L.T("Remove", "Gỡ"));
            b.CloseElement();
            b.OpenElement(679, "button");
            b.AddAttribute(680, "type", "button");
            b.AddAttribute(681, "class", "btn");
            b.AddAttribute(682, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRemove = false));
            b.AddContent(683, L.T("Cancel", "Huỷ"));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Seeds target and excludeText from the entry, then starts the catalog load for non-plain
    /// entries. LoadAsync sets loading before its first await, so the first render already shows
    /// the loading text.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        var set = Rt.Config.FileSets.FirstOrDefault(s => s.Id == Id);
        var task = Rt.Config.FileSubscriptions.FirstOrDefault(s => s.Id == Id);
        if (set is not null || task is not null)
        {
            // Falls back from the set's source path to the subscription's target path, then to an
            // empty string.
            target = set?.SourcePath ?? task?.TargetPath ?? "";
            // Joined with newlines, the reverse of the split in SaveSet; subscriptions start with
            // an empty text.
            excludeText = set is null ? "" : string.Join("\n", set.Excludes);
            if (set is { Store: { IsPlain: true } }) return Task.CompletedTask;
            if (set is not null || task is not null) return LoadAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the catalog for Id and refilters it; on any exception the message goes to error and
    /// cat is cleared, and loading is reset on both paths.
    /// </summary>
    async Task LoadAsync()
    {
        loading = true;
        // Clearing error first lets a successful reload remove an earlier failure message.
        error = null;
        try
        {
            cat = await Files.LoadCatalogAsync(Id);
            Refilter();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            cat = null;
        }
        loading = false;
    }

    /// <summary>
    /// Rebuilds view from the catalog using the as-of time in UTC and the Old toggle, then
    /// re-slices at the same dir; a no-op before the first successful load.
    /// </summary>
    void Refilter()
    {
        if (cat is null) return;
        view = FileJobs.View(cat, at?.ToUniversalTime(), showOld);
        // Keeps the user in the current folder; if that folder has nothing left under the new
        // filter, the listing is simply empty.
        Go(dir);
    }

    /// <summary>
    /// Splits view into the folders and files directly under d. E.g. with view paths "docs/a.txt",
    /// "docs/sub/b.txt" and "c.txt" and d = "docs", the prefix is "docs/", a.txt goes to files,
    /// "sub" becomes a folder, and c.txt is skipped.
    /// </summary>
    void Go(string d)
    {
        dir = d;
        var prefix = d.Length == 0 ? "" : d + "/";
        // Folder names are deduplicated case-insensitively and kept sorted, so names that differ
        // only in case appear as one row, while the prefix test above stays ordinal.
        var subs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var here = new List<BrowseItem>();
        foreach (var v in view)
        {
            if (!v.Path.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = v.Path[prefix.Length..];
            var slash = rest.IndexOf('/');
            if (slash >= 0) subs.Add(rest[..slash]);
            else here.Add(v);
        }
        folders = subs.ToList();
        filesHere = here;
        // Closes any open version list, since its file may not be in the new listing.
        openVersions = null;
    }

    /// <summary>
    /// Adds or removes key; HashSet makes repeated adds and removals of a missing key no-ops.
    /// </summary>
    static void Toggle(HashSet<string> set, string key, bool on)
    {
        if (on) set.Add(key);
        else set.Remove(key);
    }

    /// <summary>
    /// Wraps one file and version into a one-item list so single restores share the target check
    /// and flash handling of DoRestoreAsync.
    /// </summary>
    async Task RestoreOne(string rel, CatVersion v, bool isLatest)
        => await DoRestoreAsync(new() { (rel, v, isLatest) });

    /// <summary>
    /// Builds the restore list from ticked files and folders, resolving each against the current
    /// view, so a ticked path no longer in view under the current filter is left out.
    /// </summary>
    async Task RestoreSelectedAsync()
    {
        var items = new List<(string, CatVersion, bool)>();
        var byPath = view.ToDictionary(v => v.Path, StringComparer.Ordinal);
        foreach (var p in selected)
            if (byPath.TryGetValue(p, out var it)) items.Add((p, it.Version, it.IsLatest));
        // A ticked folder adds every view item beneath it at any depth; items also ticked
        // individually are skipped here because the first loop already added them, e.g. folder
        // "docs" plus file "docs/a.txt" adds a.txt once.
        foreach (var dirP in selectedFolders)
            foreach (var it in view.Where(v => v.Path.StartsWith(dirP + "/", StringComparison.Ordinal)))
                if (!selected.Contains(it.Path)) items.Add((it.Path, it.Version, it.IsLatest));
        await DoRestoreAsync(items);
    }

    /// <summary>
    /// Restores items into target: an empty or whitespace target is rejected before the service is
    /// called, success reports the done and skipped counts and clears both selections, and a
    /// failure keeps the selections and shows the exception message.
    /// </summary>
    async Task DoRestoreAsync(List<(string Rel, CatVersion Version, bool IsLatest)> items)
    {
        flash = null;
        if (string.IsNullOrWhiteSpace(target))
        {
            flash = L.T("Choose a folder to restore into.", "Chọn thư mục để khôi phục vào.");
            flashOk = false;
            return;
        }
        try
        {
            var (done, skipped) = await Files.RestoreAsync(Id, items, target);
            flash = L.F("Restored {0} files into {1} ({2} were already there).",
                "Đã khôi phục {0} tệp vào {1} ({2} tệp đã có sẵn).", done, target, skipped);
            flashOk = true;
            selected.Clear();
            selectedFolders.Clear();
        }
        catch (Exception ex)
        {
            flash = ex.Message;
            flashOk = false;
        }
    }

    /// <summary>
    /// Cleanup form defaults: both parts ticked, keep 3 versions, remove Old files deleted more
    /// than 30 days ago.
    /// </summary>
    bool pruneVersions = true, pruneOld = true;
    int keepN = 3, oldDays = 30;

    /// <summary>
    /// Sends one prune request for this set, either as a preview or for real, and shows the result
    /// message. confirmPrune is cleared before the call so the confirm row closes whatever the
    /// outcome.
    /// </summary>
    async Task PruneAsync(bool dry)
    {
        flash = null;
        confirmPrune = false;
        try
        {
            // An unticked part is sent as null; ticked values are floored, so keepN 0 becomes 1
            // and oldDays -5 becomes 0.
            var result = await Files.PruneAsync(new PruneRequest
            {
                SetId = Id,
                KeepVersions = pruneVersions ? Math.Max(1, keepN) : null,
                OldOlderThanDays = pruneOld ? Math.Max(0, oldDays) : null,
                DryRun = dry
            }, "agent");
            flash = result.Message;
            flashOk = true;
            // Only a real cleanup reloads the catalog, so the browser stops listing removed
            // versions; a preview leaves it untouched.
            if (!dry) await LoadAsync();
        }
        catch (Exception ex)
        {
            flash = ex.Message;
            flashOk = false;
        }
    }

    /// <summary>
    /// Removes the entry through the service and goes back to the Copy files list; it is reached
    /// only from set pages, after the confirmation click.
    /// </summary>
    void RemoveSet(string id)
    {
        Files.RemoveSet(id);
        Nav.NavigateTo("files");
    }

    /// <summary>
    /// Exclude patterns as edited, one per line; shared by the plain and catalog settings forms and
    /// written to the set only by SaveSet.
    /// </summary>
    string excludeText = "";

    /// <summary>
    /// Normalises the edited set and hands it to Files.UpdateSet, then reports success in flash.
    /// IntervalMinutes is raised to at least 5 (2 becomes 5) and KeepOldDays clamped to 0 through
    /// 3650 (5000 becomes 3650).
    /// </summary>
    void SaveSet(FileSetConfig set)
    {
        set.IntervalMinutes = Math.Max(5, set.IntervalMinutes);
        set.KeepOldDays = Math.Clamp(set.KeepOldDays, 0, 3650);
        // Splits on newlines, trims each line and drops empty ones, so "a/", a blank line and "
        // *.tmp " give ["a/", "*.tmp"]; trimming also removes a trailing carriage return from CRLF
        // input.
        set.Excludes = excludeText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        Files.UpdateSet(set);
        flash = L.T("Saved.", "Đã lưu.");
        flashOk = true;
    }
}

/*
 * Shows a modal dialog for choosing one folder or, with Multi set, several, by browsing listings
 * from FileService.BrowseFolders. The component keeps three pieces of state: the current listing,
 * the list of picked paths, and the text in the path box. OnInitialized copies any prefilled
 * Selected paths and opens StartPath, or the drive list if that path is blank or missing.
 * Breadcrumbs, the Up button, row buttons and the typed path each replace the listing; checkboxes,
 * chips and "Select this whole folder" change the picked list through Toggle. Done sends the
 * picked paths in Multi mode or the open folder's path otherwise, while the backdrop, the close
 * button, Cancel and Escape all raise OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Services;

using static LanmeLia.Core.Services.L;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// Picks one folder (or, with <see cref="Multi"/>, several) to back up — in
/// plain words that match what a folder row actually is.
///
/// The picked row *is* the exact path that gets saved, so nothing can mismatch.
/// </summary>
public class FolderPicker : ComponentBase
{
    /// <summary>True: pick any number of folders. False: pick exactly one.</summary>
    [Parameter] public bool Multi { get; set; }

    /// <summary>What the dialog's header names the job (e.g. "Files for ThinkPad-Work").</summary>
    [Parameter] public string Title { get; set; } = "";

    /// <summary>Where to open; empty = the full drive list. The path bar takes anything.</summary>
    [Parameter] public string StartPath { get; set; } = "";

    /// <summary>Folders already chosen, prefilled when editing.</summary>
    [Parameter] public IEnumerable<string>? Selected { get; set; }

    /// <summary>
    /// Receives a fresh list: a copy of the picked paths in Multi mode, or a single-entry list
    /// holding the open folder's path in single mode.
    /// </summary>
    [Parameter] public EventCallback<List<string>> OnDone { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Empty placeholder so rendering code can read the listing without null checks; OnInitialized
    /// replaces it before the first render.
    /// </summary>
    FileService.FolderListing listing = new("", null, [], null);
    /// <summary>
    /// Paths in the order they were added; Contains on this list drives each row's highlight,
    /// aria-selected and checkbox state.
    /// </summary>
    readonly List<string> picked = [];
    /// <summary>
    /// Mirrors the path box through an onchange binder, so it updates when the browser commits the
    /// change, not on every keystroke.
    /// </summary>
    string typed = "";
    /// <summary>
    /// Captured reference to the dialog element, used by OnAfterRenderAsync to move focus into the
    /// dialog.
    /// </summary>
    ElementReference box;

    /// <summary>
    /// Sequence numbers are fixed per call site, and each helper keeps its own range (head 12–24,
    /// bar 26–49, goto 51–65, list 67–107, foot 109–187) so the diff can match frames between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "fp-backdrop");
        // A click on the dim backdrop cancels; the stop-propagation on the inner dialog keeps
        // clicks inside the dialog from reaching this handler.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "fp");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", Title);
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // A tabindex of -1 makes the div focusable from code without adding it to the Tab order,
        // so FocusAsync works and key presses reach OnKey.
        b.AddAttribute(10, "tabindex", "-1");
        b.AddElementReferenceCapture(11, r => box = r);

        RenderHead(b);
        b.AddMarkupContent(25, " ");
        RenderBar(b);
        b.AddMarkupContent(50, " ");
        RenderGoto(b);
        b.AddMarkupContent(66, " ");
        RenderList(b);
        b.AddMarkupContent(108, " ");
        RenderFoot(b);

        b.CloseElement();
        b.CloseElement();
    }

    void RenderHead(RenderTreeBuilder b)
    {
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "fp-head");
        b.OpenElement(14, "h2");
        b.AddContent(15, Title);
        b.CloseElement();
        b.AddMarkupContent(16, " ");
        b.OpenElement(17, "button");
        b.AddAttribute(18, "type", "button");
        b.AddAttribute(19, "class", "btn sm icon");
        b.AddAttribute(20, "aria-label", T("Close", "Đóng"));
        b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        AddIcon(b, 22, "x", 18);
        b.CloseElement();
        b.CloseElement();
    }

    void RenderBar(RenderTreeBuilder b)
    {
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "fp-bar");

        b.OpenElement(28, "button");
        b.AddAttribute(29, "type", "button");
        b.AddAttribute(30, "class", "btn sm icon");
        b.AddAttribute(31, "aria-label", T("Up one level", "Lên một cấp"));
        // The parent is null at the drive list, so Up is disabled there.
        b.AddAttribute(32, "disabled", listing.Parent is null);
        b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Up));
        AddIcon(b, 34, "arrow-left", 18);
        b.CloseElement();
        b.AddMarkupContent(37, " ");

        b.OpenElement(38, "nav");
        b.AddAttribute(39, "class", "fp-crumbs");
        b.AddAttribute(40, "aria-label", T("Current folder", "Thư mục hiện tại"));
        b.OpenElement(41, "button");
        b.AddAttribute(42, "type", "button");
        // The root crumb opens the empty path, which lists drives; on non-Windows systems it is
        // labelled "/" and Crumbs leaves out its own "/" entry to avoid a duplicate.
        b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("")));
        b.AddContent(44, OperatingSystem.IsWindows() ? T("This PC", "Máy này") : "/");
        b.CloseElement();
        foreach (var (name, path) in Crumbs())
        {
            b.AddMarkupContent(45, "<span aria-hidden=\"true\">›</span> ");
            b.OpenElement(46, "button");
            b.AddAttribute(47, "type", "button");
            b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(path)));
            b.AddContent(49, name);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    void RenderGoto(RenderTreeBuilder b)
    {
        b.OpenElement(51, "form");
        b.AddAttribute(52, "class", "fp-goto");
        b.AddAttribute(53, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GoTyped));
        b.AddEventPreventDefaultAttribute(54, "onsubmit", true);

        b.OpenElement(55, "input");
        b.AddAttribute(56, "class", "inp");
        b.AddAttribute(57, "aria-label", T("Type or paste a path", "Gõ hoặc dán đường dẫn"));
        b.AddAttribute(58, "placeholder", OperatingSystem.IsWindows()
            ? T("Type or paste a path, e.g. D:\\Documents or \\\\nas\\share", "Gõ hoặc dán đường dẫn, vd: D:\\TaiLieu hoặc \\\\nas\\share")
            : T("Type or paste a path, e.g. /srv/data", "Gõ hoặc dán đường dẫn, vd: /srv/data"));
        // These three calls do by hand what @bind does: they render the value, write it back
        // through a binder on change, and tell the diff that the element itself updates "value".
        b.AddAttribute(59, "value", BindConverter.FormatValue(typed));
        b.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => typed = v, typed));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(61, " ");

        b.OpenElement(62, "button");
        b.AddAttribute(63, "type", "submit");
        b.AddAttribute(64, "class", "btn sm");
        b.AddContent(65, T("Go", "Đi tới"));
        b.CloseElement();

        b.CloseElement();
    }

    void RenderList(RenderTreeBuilder b)
    {
        b.OpenElement(67, "div");
        b.AddAttribute(68, "class", "fp-list");
        b.AddAttribute(69, "role", "listbox");
        b.AddAttribute(70, "aria-multiselectable", Multi ? "true" : "false");

        // An error is shown above the rows, not in their place; after a failed typed path, the
        // previous folder's rows stay listed because only Error was replaced.
        if (listing.Error is not null)
        {
            b.OpenElement(71, "div");
            b.AddAttribute(72, "class", "fp-empty err");
            AddIcon(b, 73, "x-circle", 18);
            b.AddContent(76, listing.Error);
            b.CloseElement();
        }
        else if (listing.Folders.Count == 0)
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "fp-empty");
            b.AddContent(79, T("No folders inside this one.", "Bên trong không có thư mục con."));
            b.CloseElement();
        }

        // An empty path means the rows are drive roots, so they get the blue hdd tile instead of
        // the amber folder tile.
        var atDrives = listing.Path.Length == 0;
        foreach (var f in listing.Folders)
        {
            var on = picked.Contains(f.Path);
            b.OpenElement(80, "div");
            b.AddAttribute(81, "class", "fp-row " + (on ? "on" : ""));
            b.AddAttribute(82, "role", "option");
            b.AddAttribute(83, "aria-selected", on ? "true" : "false");
            // Keying rows by path lets the diff keep each row's element, including its checkbox,
            // when the list changes.
            b.SetKey(f.Path);

            if (Multi)
            {
                b.OpenElement(84, "input");
                b.AddAttribute(85, "type", "checkbox");
                b.AddAttribute(86, "checked", on);
                b.AddAttribute(87, "aria-label", F("Select {0}", "Chọn {0}", f.Name));
                // Ticking the checkbox only toggles the selection; opening the folder is done by
                // the separate row button.
                b.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(f.Path)));
                b.CloseElement();
            }

            b.OpenElement(89, "button");
            b.AddAttribute(90, "type", "button");
            b.AddAttribute(91, "class", "fp-open");
            b.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(f.Path)));
            b.AddAttribute(93, "title", T("Open this folder", "Mở thư mục này"));
            b.OpenElement(94, "span");
            b.AddAttribute(95, "class", "tile sm " + (atDrives ? "tone-blue" : "tone-amber"));
            AddIcon(b, 96, atDrives ? "hdd" : "folder", 18);
            b.CloseElement();
            b.AddMarkupContent(99, " ");
            b.OpenElement(100, "span");
            b.AddAttribute(101, "class", "fp-name");
            b.AddContent(102, f.Name);
            b.CloseElement();
            b.AddMarkupContent(103, " ");
            AddIcon(b, 104, "arrow-right", 16, "fp-chev");
            b.CloseElement();

            b.CloseElement();
        }

        b.CloseElement();
    }

    void RenderFoot(RenderTreeBuilder b)
    {
        b.OpenElement(109, "div");
        b.AddAttribute(110, "class", "fp-foot");
        if (Multi) RenderMultiFoot(b);
        else RenderSingleFoot(b);
        b.CloseElement();
    }

    void RenderMultiFoot(RenderTreeBuilder b)
    {
        b.OpenElement(111, "div");
        b.AddAttribute(112, "class", "fp-picked");
        if (picked.Count == 0)
        {
            b.OpenElement(113, "span");
            b.AddAttribute(114, "class", "muted");
            b.AddContent(115, T("Tick the folders you want, or open one and tick the folders inside.",
                "Đánh dấu các thư mục cần copy, hoặc mở một thư mục rồi đánh dấu bên trong."));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(116, "b");
            b.AddContent(117, F("{0} selected", "Đã chọn {0} thư mục", picked.Count));
            b.CloseElement();
            b.AddMarkupContent(118, " ");
            b.OpenElement(119, "div");
            b.AddAttribute(120, "class", "fp-chips");
            // Each chip's remove button calls Toggle on a path that is already picked, so the
            // click removes it.
            foreach (var p in picked)
            {
                b.OpenElement(121, "span");
                b.AddAttribute(122, "class", "fp-chip");
                b.AddAttribute(123, "title", p);
                b.OpenElement(124, "span");
                b.AddContent(125, p);
                b.CloseElement();
                b.OpenElement(126, "button");
                b.AddAttribute(127, "type", "button");
                b.AddAttribute(128, "aria-label", F("Remove {0}", "Bỏ {0}", p));
                b.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(p)));
                b.AddMarkupContent(130, "×");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(131, " ");

        b.OpenElement(132, "div");
        b.AddAttribute(133, "class", "fp-actions");
        // Offered only inside a real folder (not the drive list) that is not yet picked; the
        // lambda reads the listing at click time.
        if (listing.Path.Length > 0 && !picked.Contains(listing.Path))
        {
            b.OpenElement(134, "button");
            b.AddAttribute(135, "type", "button");
            b.AddAttribute(136, "class", "btn");
            b.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(listing.Path)));
            AddIcon(b, 138, "plus", 18);
            b.AddContent(141, T("Select this whole folder", "Chọn cả thư mục đang mở"));
            b.CloseElement();
        }
        b.OpenElement(142, "button");
        b.AddAttribute(143, "type", "button");
        b.AddAttribute(144, "class", "btn");
        b.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddContent(146, T("Cancel", "Huỷ"));
        b.CloseElement();
        b.AddMarkupContent(147, " ");
        b.OpenElement(148, "button");
        b.AddAttribute(149, "type", "button");
        b.AddAttribute(150, "class", "btn primary");
        // In Multi mode, confirming needs at least one picked path.
        b.AddAttribute(151, "disabled", picked.Count == 0);
        b.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
        AddIcon(b, 153, "check", 18);
        b.AddContent(156, T("Use these folders", "Dùng các thư mục này"));
        b.CloseElement();
        b.CloseElement();
    }

    void RenderSingleFoot(RenderTreeBuilder b)
    {
        b.OpenElement(157, "div");
        b.AddAttribute(158, "class", "fp-picked");
        // In single mode, the open folder itself is the answer, so the footer shows its exact
        // path, or a hint while at the drive list.
        if (listing.Path.Length == 0)
        {
            b.OpenElement(159, "span");
            b.AddAttribute(160, "class", "muted");
            b.AddContent(161, T("Open a drive, then the folder you want.", "Mở một ổ đĩa rồi tới thư mục bạn muốn."));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(162, "span");
            b.AddAttribute(163, "class", "muted");
            b.AddContent(164, T("Will use:", "Sẽ dùng:"));
            b.CloseElement();
            b.AddContent(165, " ");
            b.OpenElement(166, "span");
            b.AddAttribute(167, "class", "path");
            b.AddAttribute(168, "style", "color:var(--ink)");
            b.AddContent(169, listing.Path);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(170, " ");

        b.OpenElement(171, "div");
        b.AddAttribute(172, "class", "fp-actions");
        b.OpenElement(173, "button");
        b.AddAttribute(174, "type", "button");
        b.AddAttribute(175, "class", "btn");
        b.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddContent(177, T("Cancel", "Huỷ"));
        b.CloseElement();
        b.AddMarkupContent(178, " ");
        b.OpenElement(179, "button");
        b.AddAttribute(180, "type", "button");
        b.AddAttribute(181, "class", "btn primary");
        // Disabled at the drive list and while an error is showing, so a failed typed path blocks
        // confirmation until the user moves to another folder.
        b.AddAttribute(182, "disabled", listing.Path.Length == 0 || listing.Error is not null);
        b.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
        AddIcon(b, 184, "check", 18);
        b.AddContent(187, T("Use this folder", "Dùng thư mục này"));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses up to four sequence numbers (seq to seq+3, the last only when cls is given), which is
    /// why callers skip ahead, e.g. from 73 to 76.
    /// </summary>
    static void AddIcon(RenderTreeBuilder b, int seq, string name, int size, string? cls = null)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        if (cls is not null) b.AddComponentParameter(seq + 3, "Class", cls);
        b.CloseComponent();
    }

    /// <summary>
    /// Selected is copied once here, so later changes to that parameter do not reach the picked
    /// list. A StartPath that is blank after trimming, or that does not exist, falls back to the
    /// drive list.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Selected is not null) picked.AddRange(Selected);
        var start = StartPath.Trim();
        listing = FileService.BrowseFolders(start.Length > 0 && Directory.Exists(start) ? start : "");
    }

    /// <summary>
    /// Runs only after the first render, when the element reference is set; failures from JS
    /// interop, such as when it is unavailable, are swallowed so the dialog still works without
    /// focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Give the keyboard to the dialog so Escape closes it and Tab does not
        // fall through to the page behind it.
        try { await box.FocusAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.JSInterop.JSException) { }
    }

    /// <summary>
    /// If listing the path fails and the path matches the typed text, the current folder stays open
    /// and only the error is attached; otherwise the new listing, even one carrying an error,
    /// replaces the current one.
    /// </summary>
    void Go(string path)
    {
        var listed = FileService.BrowseFolders(path);
        listing = listed.Error is not null && path == typed.Trim()
            ? listing with { Error = listed.Error }
            : listed;
    }

    void Up()
    {
        if (listing.Parent is not null) Go(listing.Parent);
    }

    /// <summary>
    /// Blank input does nothing. On success the box is cleared so the next typed path starts fresh;
    /// on failure the typed text is kept so it can be corrected.
    /// </summary>
    void GoTyped()
    {
        var p = typed.Trim();
        if (p.Length == 0) return;
        var listed = FileService.BrowseFolders(p);
        if (listed.Error is null) { listing = listed; typed = ""; }
        else listing = listing with { Error = listed.Error };   // stay here, show why
    }

    /// <summary>
    /// Remove returns false when the path is absent, so one call flips its membership: with picked
    /// = [A], Toggle(A) gives [] and Toggle(B) gives [A, B].
    /// </summary>
    void Toggle(string path)
    {
        if (!picked.Remove(path)) picked.Add(path);
    }

    /// <summary>The open folder's own path, split into one button per level.</summary>
    IEnumerable<(string Name, string Path)> Crumbs()
    {
        // At the drive list there is no path to split, so only the root button is shown.
        if (listing.Path.Length == 0) yield break;
        // "C:\" names itself oddly; "/" perfectly well.
        var rev = new List<(string, string)>();
        try
        {
            // Walks from the open folder up through DirectoryInfo.Parent, collecting (label, full
            // path) pairs. A root has no parent, so its label is its FullName with separators
            // trimmed ("C:\" becomes "C:"), or "/" when trimming leaves nothing.
            for (var d = new DirectoryInfo(listing.Path); d != null; d = d.Parent)
                rev.Add((d.Parent is null ? d.FullName.TrimEnd('\\', '/') is { Length: > 0 } n ? n : "/" : d.Name, d.FullName));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { }
        // The walk runs child-first, so reversing puts it root-first. For example, "/srv/data"
        // gives [/, srv, data], and dropping "/" (already shown by the root button) leaves srv ›
        // data.
        rev.Reverse();
        foreach (var c in rev) if (c.Item1 != "/") yield return c;
    }

    /// <summary>
    /// Only Escape is handled; the returned task is discarded because a keyboard handler has
    /// nothing to await.
    /// </summary>
    void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") _ = Cancel();
    }

    Task Cancel() => OnCancel.InvokeAsync();

    /// <summary>
    /// Multi mode sends a copy of picked, so later toggles do not change the list the caller
    /// received.
    /// </summary>
    Task Done() => OnDone.InvokeAsync(Multi
        ? [.. picked]
        : [listing.Path]);
}

/*
 * Renders the Agent's "Copy file" page: a header whose button toggles the new-set form, then
 * either a register card or that form, then a table of the existing folder sets. The register card
 * stands in place of the form until Rt.Config.FreeCopyAllowed is true. Register records the e-mail
 * through UsageService and opens the form. The form keeps folders, a draft StoreConfig, password,
 * name, interval and skip patterns in fields. CreateAsync turns these into one FileSetConfig per
 * folder, hands them to FileService.AddSetsAsync and resets them on success. flash carries the
 * outcome of the last action.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

/// <summary>
/// "Copy file": this Agent's folder sets with their state and "run now", and the form that creates
/// new ones — folders, destination, vault password, name, interval, files to skip. Plain copies
/// open once the usage register holds an e-mail (or the account is signed in).
/// </summary>
[Route("/files")]
public class CopyFiles : LiveComponent
{
    [Inject] FileService Files { get; set; } = null!;
    [Inject] UsageService Usage { get; set; } = null!;

    /// <summary>
    /// adding shows the form, picking shows the FolderPicker, working disables the create button
    /// during AddSetsAsync, and flashOk picks the tone of the flash note.
    /// </summary>
    bool adding, picking, working, flashOk;
    string? flash;
    string registerEmail = "";
    List<string> picked = new();
    /// <summary>
    /// The draft destination that FilesStoreEditor works on. CreateAsync copies it once per set, so
    /// the draft itself is never stored.
    /// </summary>
    StoreConfig draft = new() { Kind = StoreKind.Folder };
    string password = "", password2 = "", setName = "", excludeText = "";
    /// <summary>
    /// In minutes. CreateAsync raises anything below 5 to 5.
    /// </summary>
    int interval = 60;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The form is open right away while there is nothing to list.
        adding = Rt.Config.FileSets.Count == 0;
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var inv = CultureInfo.InvariantCulture;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "head");
        b.OpenElement(2, "div");
        b.OpenElement(3, "h1");
        b.AddContent(4, L.T("Copy file", "Copy file"));
        b.CloseElement();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "desc");
        b.AddContent(7, L.T("Folders on this machine copied on a schedule to another drive, your own cloud drive or an encrypted vault.",
            "Các thư mục trên máy này được copy theo lịch sang ổ khác, cloud riêng của bạn hoặc két mã hoá."));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "actions");
        b.OpenElement(10, "a");
        b.AddAttribute(11, "class", "btn");
        b.AddAttribute(12, "href", "files/sync");
        b.AddContent(13, L.T("Sync to this PC", "Đồng bộ về máy này"));
        b.CloseElement();
        b.OpenElement(14, "button");
        b.AddAttribute(15, "type", "button");
        b.AddAttribute(16, "class", "btn primary");
        // This toggle flips adding even while the register card is showing. The form then appears
        // only after registration.
        b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { adding = !adding; }));
        b.AddContent(18, adding ? L.T("Close", "Đóng") : L.T("+ New folder set", "+ Thêm bộ thư mục"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // flash stays on screen until Register or CreateAsync replaces or clears it.
        if (flash is not null)
        {
            b.OpenElement(19, "div");
            b.AddAttribute(20, "class", "note " + (flashOk ? "ok" : "err"));
            b.AddAttribute(21, "role", "status");
            b.AddContent(22, flash);
            b.CloseElement();
        }

        // The list is rendered in every state, below either the register card or the form.
        if (!Rt.Config.FreeCopyAllowed) RenderRegister(b);
        else if (adding) RenderAdd(b);
        RenderList(b, inv);
    }

    /// <summary>The usage register: an e-mail and the consent of registering it.</summary>
    void RenderRegister(RenderTreeBuilder b)
    {
        b.OpenElement(30, "section");
        b.AddAttribute(31, "class", "card");
        b.AddAttribute(32, "style", "max-width:560px");
        b.OpenElement(33, "h2");
        b.AddContent(34, L.T("Register to copy files for free", "Đăng ký để copy file miễn phí"));
        b.CloseElement();
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "sub");
        b.AddContent(37, L.T("Copying to another folder, Google Drive or OneDrive is free. Give your e-mail once; this Agent then keeps usage counts under it.",
            "Copy sang thư mục khác, Google Drive hoặc OneDrive là miễn phí. Nhập e-mail một lần; Agent sẽ ghi số liệu sử dụng theo e-mail này."));
        b.AddContent(38, " ");
        b.OpenElement(39, "a");
        b.AddAttribute(40, "href", "account");
        b.AddContent(41, L.T("Or sign in to your LanmeLia account.", "Hoặc đăng nhập tài khoản LanmeLia."));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "row");
        b.AddAttribute(44, "style", "margin-top:12px");
        b.OpenElement(45, "input");
        b.AddAttribute(46, "class", "inp");
        b.AddAttribute(47, "type", "email");
        b.AddAttribute(48, "aria-label", "Email");
        b.AddAttribute(49, "placeholder", "name@example.com");
        b.AddAttribute(50, "value", BindConverter.FormatValue(registerEmail));
        b.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, v => registerEmail = v, registerEmail));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(52, "button");
        b.AddAttribute(53, "type", "button");
        b.AddAttribute(54, "class", "btn primary");
        b.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Register));
        b.AddContent(56, L.T("Register", "Đăng ký"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    void Register()
    {
        var e = registerEmail.Trim();
        // The only checks are at least three characters and an '@'. Anything else is passed to
        // Usage.Register as typed, after trimming.
        if (e.Length < 3 || !e.Contains('@')) { flash = L.T("Enter a valid e-mail.", "Hãy nhập e-mail hợp lệ."); flashOk = false; return; }
        Usage.Register(e);
        flash = L.T("Registered. You can now create folder sets.", "Đã đăng ký. Giờ bạn có thể tạo bộ thư mục."); flashOk = true;
        // Opens the form straight away, so the user lands on it once the register card is gone.
        adding = true;
    }

    void RenderAdd(RenderTreeBuilder b)
    {
        b.OpenElement(60, "section");
        b.AddAttribute(61, "class", "card stack");
        b.OpenElement(62, "h2");
        b.AddContent(63, L.T("New folder set", "Bộ thư mục mới"));
        b.CloseElement();

        // 1 · folders
        b.OpenElement(64, "div");
        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "lbl");
        b.AddContent(67, L.T("1 · Folders to copy", "1 · Thư mục cần copy"));
        b.CloseElement();
        // Blazor requires distinct keys among siblings, so each path may appear only once in
        // picked.
        foreach (var p in picked)
        {
            b.OpenElement(68, "div");
            b.AddAttribute(69, "class", "code");
            b.SetKey(p);
            b.AddContent(70, p);
            b.CloseElement();
        }
        b.OpenElement(71, "button");
        b.AddAttribute(72, "type", "button");
        b.AddAttribute(73, "class", "btn");
        b.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { picking = true; }));
        b.OpenComponent<Icon>(75);
        b.AddComponentParameter(76, "Name", "folder");
        b.AddComponentParameter(77, "Size", 18);
        b.CloseComponent();
        b.AddContent(78, picked.Count == 0 ? L.T("Choose folders…", "Chọn thư mục…") : L.T("Change…", "Đổi…"));
        b.CloseElement();
        b.CloseElement();
        if (picking)
        {
            b.OpenComponent<FolderPicker>(79);
            b.AddComponentParameter(80, "Multi", true);
            b.AddComponentParameter(81, "Title", L.T("Folders to copy", "Thư mục cần copy"));
            b.AddComponentParameter(82, "Selected", picked);
            // OnDone replaces picked with the picker's list as a whole rather than merging into
            // it.
            b.AddComponentParameter(83, "OnDone", EventCallback.Factory.Create<List<string>>(this, l => { picked = l; picking = false; }));
            b.AddComponentParameter(84, "OnCancel", EventCallback.Factory.Create(this, () => { picking = false; }));
            b.CloseComponent();
        }

        // 2 · destination
        b.OpenElement(85, "div");
        b.AddAttribute(86, "class", "lbl");
        b.AddContent(87, L.T("2 · Where to copy to", "2 · Copy tới đâu"));
        b.CloseElement();
        b.OpenComponent<FilesStoreEditor>(88);
        b.AddComponentParameter(89, "Store", draft);
        b.AddComponentParameter(90, "AllowPlain", true);
        // Tells the editor that several folders share this destination, which CreateAsync resolves
        // into per-folder sub-folders or folder names.
        b.AddComponentParameter(91, "Many", picked.Count > 1);
        b.AddComponentParameter(92, "DefaultFolderName", picked.Count > 0 ? FolderName(picked[0]) : "");
        // Clears both password fields when the destination kind changes, so a password typed for
        // one kind is not carried over to another.
        b.AddComponentParameter(93, "OnKindChanged", EventCallback.Factory.Create(this, () => { password = password2 = ""; }));
        b.CloseComponent();

        // 3 · vault password, for the encrypted kinds only
        if (!draft.IsPlain)
        {
            // The warning is shown above the password fields, which are still rendered beneath it.
            if (Files.BlockedReason() is { } why)
            {
                b.OpenElement(94, "div");
                b.AddAttribute(95, "class", "note warn");
                b.AddContent(96, why);
                b.AddContent(97, " ");
                b.OpenElement(98, "a");
                b.AddAttribute(99, "href", "account");
                b.AddContent(100, L.T("Open account", "Mở tài khoản"));
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(101, "div");
            b.AddAttribute(102, "class", "form");
            // PasswordField uses eleven sequence numbers after its start, so this one takes
            // 103–114 and the block continues at 117.
            PasswordField(b, 103, "vp1", L.T("Vault password (at least 8 characters)", "Mật khẩu két (ít nhất 8 ký tự)"), password, v => password = v);
            // Starting at 300 keeps this field's range 300–311 clear of 103–165 in this form and
            // 200–257 in the list.
            PasswordField(b, 300, "vp2", L.T("Repeat the password", "Nhập lại mật khẩu"), password2, v => password2 = v);
            b.CloseElement();
            b.OpenElement(117, "div");
            b.AddAttribute(118, "class", "sub");
            b.AddContent(119, L.T("Keep this password safe: without it nobody, not even LanmeLia, can open the copy.",
                "Hãy giữ kỹ mật khẩu này: không có nó thì không ai, kể cả LanmeLia, mở được bản sao."));
            b.CloseElement();
        }

        // 4 · name, schedule, files to skip
        b.OpenElement(120, "div");
        b.AddAttribute(121, "class", "form");
        // The name field only appears for zero or one folder. With several folders, each set is
        // named after its folder.
        if (picked.Count <= 1)
        {
            b.OpenElement(122, "div");
            b.OpenElement(123, "label");
            b.AddAttribute(124, "class", "lbl");
            b.AddAttribute(125, "for", "nn");
            b.AddContent(126, L.T("Name to show", "Tên hiển thị"));
            b.CloseElement();
            b.OpenElement(127, "input");
            b.AddAttribute(128, "id", "nn");
            b.AddAttribute(129, "class", "inp");
            // The placeholder shows the name CreateAsync will use if the field is left blank.
            b.AddAttribute(130, "placeholder", picked.Count > 0 ? FolderName(picked[0]) : "");
            b.AddAttribute(131, "value", BindConverter.FormatValue(setName));
            b.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, v => setName = v, setName));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(133, "div");
        b.OpenElement(134, "label");
        b.AddAttribute(135, "class", "lbl");
        b.AddAttribute(136, "for", "ni");
        b.AddContent(137, L.T("Copy every (minutes)", "Chạy mỗi (phút)"));
        b.CloseElement();
        b.OpenElement(138, "input");
        b.AddAttribute(139, "id", "ni");
        b.AddAttribute(140, "class", "inp");
        b.AddAttribute(141, "type", "number");
        // min only limits the browser's number input. CreateAsync applies the same floor of 5 on
        // its own.
        b.AddAttribute(142, "min", "5");
        b.AddAttribute(143, "value", BindConverter.FormatValue(interval, CultureInfo.InvariantCulture));
        b.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, v => interval = v, interval, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(145, "div");
        b.AddAttribute(146, "class", "full");
        b.OpenElement(147, "label");
        b.AddAttribute(148, "class", "lbl");
        b.AddAttribute(149, "for", "nx");
        b.AddContent(150, L.T("Files to skip — one pattern per line, end with / for a folder", "Các tệp bỏ qua — mỗi dòng một mẫu, thêm / ở cuối cho thư mục"));
        b.CloseElement();
        b.OpenElement(151, "textarea");
        b.AddAttribute(152, "id", "nx");
        b.AddAttribute(153, "class", "inp");
        b.AddAttribute(154, "rows", "3");
        b.AddAttribute(155, "placeholder", "*.tmp\nnode_modules/");
        b.AddAttribute(156, "value", BindConverter.FormatValue(excludeText));
        b.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, v => excludeText = v, excludeText));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(158, "div");
        b.AddAttribute(159, "class", "row");
        b.OpenElement(160, "button");
        b.AddAttribute(161, "type", "button");
        b.AddAttribute(162, "class", "btn primary");
        b.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        // Stays disabled until at least one folder is picked, and while a create is running.
        b.AddAttribute(164, "disabled", working || picked.Count == 0);
        b.AddContent(165, working ? L.T("Creating…", "Đang tạo…") : L.T("Start copying", "Bắt đầu copy"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders a labelled password input bound through set. It uses sequence numbers seq through
    /// seq + 11, so callers must leave that range free.
    /// </summary>
    void PasswordField(RenderTreeBuilder b, int seq, string id, string label, string value, Action<string> set)
    {
        b.OpenElement(seq, "div");
        b.OpenElement(seq + 1, "label");
        b.AddAttribute(seq + 2, "class", "lbl");
        b.AddAttribute(seq + 3, "for", id);
        b.AddContent(seq + 4, label);
        b.CloseElement();
        b.OpenElement(seq + 5, "input");
        b.AddAttribute(seq + 6, "id", id);
        b.AddAttribute(seq + 7, "class", "inp");
        b.AddAttribute(seq + 8, "type", "password");
        b.AddAttribute(seq + 9, "autocomplete", "new-password");
        b.AddAttribute(seq + 10, "value", value);
        // The binder writes the typed value through set on change, which is how password and
        // password2 get filled.
        b.AddAttribute(seq + 11, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    void RenderList(RenderTreeBuilder b, CultureInfo inv)
    {
        var sets = Rt.Config.FileSets;
        b.OpenElement(200, "section");
        b.AddAttribute(201, "class", "card flush");
        b.OpenElement(202, "div");
        b.AddAttribute(203, "class", "card-head");
        b.OpenElement(204, "h2");
        b.AddAttribute(205, "class", "card-title");
        b.AddContent(206, L.T("Folder sets on this Agent", "Bộ thư mục trên Agent này"));
        b.CloseElement();
        b.CloseElement();
        // This early return closes the section itself, because the closing calls at the end of the
        // method are skipped.
        if (sets.Count == 0)
        {
            b.OpenElement(207, "div");
            b.AddAttribute(208, "class", "card-body sub");
            b.AddContent(209, L.T("No folder set yet.", "Chưa có bộ thư mục nào."));
            b.CloseElement();
            b.CloseElement();
            return;
        }
        b.OpenElement(210, "div");
        b.AddAttribute(211, "class", "tbl-wrap");
        b.OpenElement(212, "table");
        b.AddAttribute(213, "class", "t");
        b.OpenElement(214, "thead");
        b.OpenElement(215, "tr");
        b.OpenElement(216, "th"); b.AddContent(217, L.T("Folder set", "Bộ thư mục")); b.CloseElement();
        b.OpenElement(218, "th"); b.AddContent(219, L.T("Status", "Trạng thái")); b.CloseElement();
        b.OpenElement(220, "th"); b.AddContent(221, L.T("Next run", "Lần chạy tới")); b.CloseElement();
        b.OpenElement(222, "th"); b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(223, "tbody");
        foreach (var s in sets)
        {
            // job supplies the last run and p the live progress. A non-null p means a copy is
            // running now.
            var job = Files.Job(s.Id);
            var p = Files.ProgressOf(s.Id);
            var next = Files.NextRun(s);
            b.OpenElement(224, "tr");
            // Keying rows by set Id keeps each row matched to its own set when sets are added.
            b.SetKey(s.Id);
            b.OpenElement(225, "td");
            b.OpenElement(226, "a");
            b.AddAttribute(227, "href", "files/set/" + s.Id);
            b.AddAttribute(228, "style", "font-weight:600");
            b.AddContent(229, s.Name);
            b.CloseElement();
            b.OpenElement(230, "div");
            b.AddAttribute(231, "class", "sub");
            b.AddContent(232, s.SourcePath + " → " + s.Store.Label);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(233, "td");
            // The status cell shows one of three things: live progress while running, "Not run
            // yet" before the first run, or the age and message of the last run.
            if (p is not null)
            {
                b.OpenElement(234, "div");
                b.AddAttribute(235, "class", "sub");
                // The "0" format rounds to a whole number, so 42.6 shows as "43%".
                b.AddContent(236, p.Stage + " · " + p.Percent.ToString("0", inv) + "%");
                b.CloseElement();
                b.OpenComponent<ProgressBar>(237);
                b.AddComponentParameter(238, "Value", p.Percent);
                b.AddComponentParameter(239, "AriaLabel", s.Name);
                b.CloseComponent();
            }
            else if (job.LastRunAt is null)
            {
                b.OpenElement(240, "span");
                b.AddAttribute(241, "class", "sub");
                b.AddContent(242, L.T("Not run yet", "Chưa chạy"));
                b.CloseElement();
            }
            else
            {
                b.OpenComponent<Pill>(243);
                b.AddComponentParameter(244, "Tone", job.LastOk ? "ok" : "err");
                b.AddComponentParameter(245, "Text", Fmt.Ago(job.LastRunAt));
                b.CloseComponent();
                b.OpenElement(246, "div");
                b.AddAttribute(247, "class", "sub");
                b.AddContent(248, job.LastMessage);
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(249, "td");
            // A null next run is shown as Paused.
            b.AddContent(250, next is { } n ? Fmt.Smart(n) : L.T("Paused", "Tạm dừng"));
            b.CloseElement();
            b.OpenElement(251, "td");
            b.OpenElement(252, "button");
            b.AddAttribute(253, "type", "button");
            b.AddAttribute(254, "class", "btn sm");
            b.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Files.RunNow(s.Id)));
            // Run now is disabled while the set is already running.
            b.AddAttribute(256, "disabled", p is not null);
            b.AddContent(257, L.T("Run now", "Chạy ngay"));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    static string FolderName(string path)
    {
        // Trailing separators are trimmed first, so "C:\Work\Docs\" yields "Docs". A path that is
        // empty, or made only of separators, falls back to "files".
        var n = Path.GetFileName(path.TrimEnd('/', '\\'));
        return n.Length > 0 ? n : "files";
    }

    /// <summary>
    /// One set per picked folder. With several folders each gets its own sub-folder (a folder
    /// destination) or its own folder name (a drive); encrypted sets share the store.
    /// </summary>
    async Task CreateAsync()
    {
        flash = null;
        // The passwords are compared only for encrypted kinds, since plain copies send no
        // password.
        if (draft.IsPlain is false && password != password2)
        {
            flash = L.T("The two passwords differ.", "Hai mật khẩu không khớp."); flashOk = false; return;
        }
        // A folder destination needs a path. Other kinds pass this step even with a blank path.
        if (draft.Kind == StoreKind.Folder && draft.Path.Trim().Length == 0)
        {
            flash = L.T("Choose the destination folder.", "Hãy chọn thư mục đích."); flashOk = false; return;
        }
        var many = picked.Count > 1;
        var sets = picked.Select(src =>
        {
            // The typed name applies only when a single folder is picked and the name is not
            // blank.
            var name = !many && setName.Trim().Length > 0 ? setName.Trim() : FolderName(src);
            // A JSON round-trip gives each set its own StoreConfig, so the path changes below
            // touch neither the draft nor the other sets.
            var store = JsonStore.Deserialize<StoreConfig>(JsonStore.Serialize(draft))!;
            // With draft path "D:\Backup" and folders "C:\Work\Docs" and "C:\Photos", the sets get
            // "D:\Backup\Docs" and "D:\Backup\Photos".
            if (many && store.Kind == StoreKind.Folder) store.Path = Path.Combine(draft.Path.Trim(), FolderName(src));
            else if (store.IsCloudDrive && (many || store.Path.Trim().Length == 0)) store.Path = FolderName(src);
            return new FileSetConfig
            {
                Name = name, SourcePath = src, Store = store, IntervalMinutes = Math.Max(5, interval),
                Excludes = excludeText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            };
        }).ToList();
        working = true;
        // Plain kinds pass a null password.
        var err = await Files.AddSetsAsync(sets, draft.IsPlain ? null : password);
        working = false;
        // On error the form keeps everything entered, so the user can correct it and try again.
        if (err is not null) { flash = err; flashOk = false; return; }
        flash = L.F("{0} folder set(s) added; the first copy starts now.", "Đã thêm {0} bộ thư mục; lần copy đầu bắt đầu ngay.", sets.Count);
        flashOk = true;
        adding = false;
        // Resets the fields after success, so the next opening of the form starts empty with a
        // Folder destination.
        picked = new();
        draft = new() { Kind = StoreKind.Folder };
        password = password2 = setName = excludeText = "";
    }
}

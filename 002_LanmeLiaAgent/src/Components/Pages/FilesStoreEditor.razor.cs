/*
 * Lets the user choose and set up where one file set is copied to: a radio group of destination
 * kinds, then the fields for the chosen kind, all written straight into the Store parameter
 * object. SetKind switches kinds. It resets every kind-specific field and can reuse a cloud-drive
 * sign-in already saved on another file set in Rt.Config.FileSets. A Google Drive or OneDrive
 * sign-in runs as a FileService device-code login. Its callback reaches LoginChanged through
 * InvokeAsync, and LoginChanged copies the sealed secret and account into Store and ends the
 * login. TestAsync seals any typed secret, asks FileService to test the store and keeps a message
 * in testResult, which the folder and connection views share. Most edits clear that message.
 */
using System.ComponentModel.DataAnnotations;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Core.Files.Plain;
using LanmeLia.Core.Services;
namespace LanmeLia.Agent.Components.Pages;

/// <summary>
/// Edits the Store object it is given in place rather than handing back a new value, so the parent
/// sees every change through that shared object. Only kind switches are announced, through
/// OnKindChanged. It is IDisposable so that a device-code login still running is disposed along
/// with the component.
/// </summary>
public class FilesStoreEditor : ComponentBase, IDisposable
{
    [Inject] private AgentRuntime Rt { get; set; } = default!;
    /// <summary>
    /// Supplies the store test (TestStoreAsync) and the cloud device-code login
    /// (StartCloudLoginAsync) that this editor drives.
    /// </summary>
    [Inject] private FileService Files { get; set; } = default!;

    /// <summary>
    /// Every field edit writes into this object directly. The default instance only keeps the
    /// property non-null before the parent sets it.
    /// </summary>
    [Parameter, EditorRequired] public StoreConfig Store { get; set; } = new();
    /// <summary>
    /// Serves as the placeholder of the cloud folder-name input and as the fallback in CloudWhere.
    /// TestAsync also copies it into Store.Path when a cloud-drive path is blank and Many is false.
    /// </summary>
    [Parameter] public string DefaultFolderName { get; set; } = "";

    /// <summary>A LanmeLia account is not required, so the local and
    /// own-cloud choices are offered as well.</summary>
    [Parameter] public bool AllowPlain { get; set; }
    /// <summary>Fires when the copy destination is switched.</summary>
    [Parameter] public EventCallback OnKindChanged { get; set; }

    /// <summary>
    /// The first six of the 32 hex digits from the "N" GUID format. It is appended to element ids
    /// such as "fp-" and "cf-" so that labels point at the right input when several editors are on
    /// one page.
    /// </summary>
    private readonly string _uid = Guid.NewGuid().ToString("N").Substring(0, 6);

    /// <summary>
    /// True while TestAsync is awaiting FileService. It disables the check button and switches
    /// texts to "Checking…".
    /// </summary>
    private bool testing;
    /// <summary>
    /// Chooses the ok or err styling and the check or x-circle icon for the shown testResult.
    /// </summary>
    private bool testOk;
    /// <summary>
    /// A null value hides the result line. Any other value is shown as the test outcome, success
    /// text or problem message alike.
    /// </summary>
    private string? testResult;

    /// <summary>
    /// Each entry becomes one tile in the radio group. The tile is clickable only when
    /// OAuthApps.Current.Ready(kind) is true; otherwise it is drawn greyed out with a "Soon" pill.
    /// </summary>
    private static readonly (StoreKind Kind, string Label, string InfoEn, string InfoVi)[] Clouds =
    {
        (StoreKind.GoogleDrive, "Google Drive", "Keep a copy in your own Google Drive.",
            "Giữ bản sao trên Google Drive của bạn."),
        (StoreKind.OneDrive, "OneDrive", "Keep a copy in your own OneDrive.",
            "Giữ bản sao trên OneDrive của bạn."),
    };
    /// <summary>This set backs up several folders, so one folder is no
    /// longer chosen here.</summary>
    [Parameter] public bool Many { get; set; }
    /// <summary>
    /// The folder named in the "Your files will be in" line. With Many it is a placeholder, since
    /// each backed-up folder gets its own. Otherwise it is CloudTarget.CleanFolder(Store.Path) when
    /// that gives a non-empty string, else DefaultFolderName.
    /// </summary>
    private string CloudWhere => Many
        ? L.T("<folder name>", "<tên từng thư mục>")
        : (CloudTarget.CleanFolder(Store.Path) is { Length: > 0 } f ? f : DefaultFolderName);

    /// <summary>
    /// While true, the FolderPicker is rendered. Browsed and the picker's OnCancel set it back to
    /// false.
    /// </summary>
    private bool browsing;
    /// <summary>
    /// FolderPicker's OnDone callback. Only the first picked path is used. An empty list just
    /// closes the picker and keeps the old path.
    /// </summary>
    private void Browsed(List<string> picked)
    {
        browsing = false;
        // The check is started without awaiting it (discarded task), so the callback returns at
        // once. AutoTestAsync re-renders on its own once the result is in.
        if (picked.Count > 0) { Store.Path = picked[0]; testResult = null; _ = AutoTestAsync(); }
    }

    /// <summary>Checks a local folder as soon as it is picked or typed.</summary>
    private async Task AutoTestAsync()
    {
        // Clearing first means a message for the previous path never survives, even when the check
        // below is skipped.
        testResult = null;
        // Only the local-folder kind is checked automatically, and a blank or whitespace-only path
        // is not checked at all.
        if (Store.Kind != StoreKind.Folder || Store.Path.Trim().Length == 0) return;
        await TestAsync();
        // Needed because, when started from Browsed, nobody awaits this task. The render Blazor
        // does after the event would come before the result and would not show it.
        StateHasChanged();
    }

    // Signing in to Google Drive or OneDrive uses a device code: the user
    // opens a page and enters the code shown here.
    private FileService.CloudLogin? login;
    /// <summary>
    /// Holds the message from a failed StartCloudLoginAsync or from login.Error. It is shown only
    /// in the sign-in box while no login is waiting.
    /// </summary>
    private string? loginError;
    /// <summary>
    /// True while StartCloudLoginAsync is pending. It disables the sign-in button and shows
    /// "Opening…".
    /// </summary>
    private bool starting;
    /// <summary>
    /// Any earlier login is disposed first, so at most one device-code session is held. The
    /// callback is wrapped in InvokeAsync so that LoginChanged runs on the component's dispatcher
    /// even if FileService raises it from another thread. An exception leaves login null and puts
    /// its message in loginError. Because the catch takes every exception, starting is always reset
    /// afterwards.
    /// </summary>
    private async Task StartLoginAsync()
    {
        starting = true;
        loginError = null;
        try
        {
            login?.Dispose();
            login = await Files.StartCloudLoginAsync(Store.Kind, () => InvokeAsync(LoginChanged));
        }
        catch (Exception ex) { loginError = ex.Message; login = null; }
        starting = false;
    }

    /// <summary>
    /// Any callback ends the session: whatever the login's state, it is disposed and cleared, then
    /// the view is re-rendered. Credentials are taken over only when the login is Done and still
    /// matches the current kind. Otherwise only an error message, if any, is kept.
    /// </summary>
    private void LoginChanged()
    {
        // CancelLogin and SetKind set login to null, so a callback arriving after a cancel or kind
        // switch does nothing here.
        if (login == null) return;
        // The kind check keeps a finished Google Drive login from writing its secret into a store
        // that has meanwhile become a different kind.
        if (login.Done && Store.Kind == login.Kind)
        {
            Store.SecretProtected = login.SecretProtected;
            Store.Account = login.Account;
            // Any earlier test result was made with other credentials, so it is dropped.
            testResult = null;
        }
        else if (login.Error is not null) loginError = login.Error;
        login.Dispose();
        login = null;
        StateHasChanged();
    }

    /// <summary>
    /// Does not re-render by itself. It is called from a button click or from SetKind, and Blazor
    /// re-renders after those handlers.
    /// </summary>
    private void CancelLogin()
    {
        login?.Dispose();
        login = null;
    }

    /// <summary>Forgets the account. The folder name is kept.</summary>
    private void SignOut()
    {
        // Because the sign-in box is chosen by SecretProtected being empty, clearing it switches
        // the view back to the sign-in button on the next render.
        Store.SecretProtected = "";
        Store.Account = "";
        testResult = null;
        loginError = null;
    }

    /// <summary>
    /// Only the pending cloud login holds anything that needs disposing.
    /// </summary>
    public void Dispose() => login?.Dispose();

    /// <summary>
    /// Example paths for the folder input's placeholder: a drive path and a network share on
    /// Windows, a mount path elsewhere.
    /// </summary>
    private static string FolderHint => OperatingSystem.IsWindows()
        ? @"E:\Backup\TaiLieu   ·   \\nas\backup\tailieu"
        : "/mnt/backup/tailieu";

    /// <summary>
    /// aria-checked needs the literal text "true" or "false", so the comparison is turned into a
    /// string.
    /// </summary>
    private string Checked(StoreKind k) => Store.Kind == k ? "true" : "false";

    private void ClearTest() => testResult = null;

    /// <summary>
    /// Clicking the kind that is already selected returns at once, so its settings are not wiped.
    /// Any other kind cancels a running login and clears path, secrets, account and messages. For
    /// Google Drive or OneDrive, it then borrows the secret and account of the first saved file set
    /// with the same kind and a non-empty secret, so the user need not sign in again. The path is
    /// never borrowed.
    /// </summary>
    private async Task SetKind(StoreKind k)
    {
        if (Store.Kind == k) return;
        CancelLogin();
        Store.Kind = k;
        testResult = null; loginError = null;
        // A folder path has no meaning for a cloud drive or a bucket, and neither does a cloud
        // folder name for a local folder, so the path starts empty.
        Store.Path = "";
        Store.SecretProtected = "";
        // The typed key must go too. Otherwise the next TestAsync would run ApplySecret and seal
        // an old S3 key into the new kind's SecretProtected.
        secret = "";
        Store.Account = "";
        if (Store.IsCloudDrive)
        {
            // Store's own secret was cleared a few lines up, so if Store is itself one of these
            // file sets it cannot match here.
            var existing = Rt.Config.FileSets.Select(x => x.Store)
                .FirstOrDefault(x => x.Kind == k && x.SecretProtected.Length > 0);
            if (existing != null)
            {
                Store.SecretProtected = existing.SecretProtected;
                Store.Account = existing.Account;
            }
        }
        // The parent is told only after Store has settled into the new kind with its borrowed
        // credentials.
        await OnKindChanged.InvokeAsync();
    }

    /// <summary>A typed secret is sealed as soon as it is entered and kept
    /// in <c>Store.SecretProtected</c>.</summary>
    private string secret = "";
    /// <summary>
    /// An empty input leaves the stored sealed secret as it is, which is why the key field says
    /// "(unchanged)". The plain text stays in secret afterwards, so each call seals it again.
    /// </summary>
    private void ApplySecret()
    {
        if (secret.Length > 0) Store.SecretProtected = Secret.Protect(secret);
    }

    private async Task TestAsync()
    {
        // Sealing first makes the test use a key that was typed but not yet committed through
        // onchange.
        ApplySecret();
        testing = true; testResult = null;
        // FileService returns null when the store works, and a problem message otherwise.
        var probl = await Files.TestStoreAsync(Store);
        testOk = probl == null;
        // Runs after the test whether or not it passed. The test therefore saw the blank path, and
        // the default folder name is written in only for the single-folder case.
        if (Store.IsCloudDrive && Store.Path.Trim().Length == 0 && !Many) Store.Path = DefaultFolderName;
        // On success the message depends on the kind: a usable-folder text for local folders, a
        // connected text for every other kind.
        testResult = probl ?? (Store.Kind == StoreKind.Folder
            ? L.T("This folder can be used", "Dùng được thư mục này")
            : L.T("Connected", "Kết nối được"));
        testing = false;
    }

    /// <summary>
    /// The render tree is built by hand. Each sequence number is fixed to one source position so
    /// Blazor's diff can match elements between renders. If and else branches use separate ranges,
    /// and the loop body reuses the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "choices");
        builder.AddAttribute(2, "role", "radiogroup");
        builder.AddAttribute(3, "aria-label", L.T("Where to copy to", "Copy tới đâu"));
        // The local-folder and own-cloud tiles appear only when no LanmeLia account is required.
        if (AllowPlain)
        {
            // The local-folder tile. Like the cloud-drive tiles in the loop below, it exists only
            // when AllowPlain is true.
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "choice");
            builder.AddAttribute(7, "role", "radio");
            builder.AddAttribute(8, "aria-checked", Checked(StoreKind.Folder));
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(StoreKind.Folder)));
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "tile tone-green");
            builder.OpenComponent<Icon>(12);
            builder.AddComponentParameter(13, "Name", "hdd");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n            ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "ct");
            builder.OpenElement(17, "b");
            builder.AddContent(18, L.T("Another folder", "Thư mục khác"));
            builder.CloseElement();
            builder.OpenElement(19, "span");
            builder.AddContent(20, L.T("Another drive, a USB disk or a network share. Open it and your files are there.",
                "Ổ đĩa khác, ổ USB hoặc ổ mạng. Mở ra là thấy tệp của bạn."));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n            ");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "pill ok");
            builder.AddContent(24, L.T("Free", "Miễn phí"));
            builder.CloseElement();
            builder.CloseElement();

            // One tile per Clouds entry, in table order. Each tile takes one of two branches
            // depending on whether its OAuth app is ready.
            foreach (var (kind, label, infoEn, infoVi) in Clouds)
            {
                if (OAuthApps.Current.Ready(kind))
                {
                    builder.OpenElement(25, "button");
                    builder.AddAttribute(26, "type", "button");
                    builder.AddAttribute(27, "class", "choice");
                    builder.AddAttribute(28, "role", "radio");
                    builder.AddAttribute(29, "aria-checked", Checked(kind));
                    // kind is the loop's own deconstructed variable, so each lambda captures the
                    // kind of its own tile.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(kind)));
                    builder.OpenElement(31, "span");
                    builder.AddAttribute(32, "class", "tile tone-green");
                    builder.OpenComponent<Icon>(33);
                    builder.AddComponentParameter(34, "Name", "cloud");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\n                    ");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "ct");
                    builder.OpenElement(38, "b");
                    builder.AddContent(39, label);
                    builder.CloseElement();
                    builder.OpenElement(40, "span");
                    builder.AddContent(41, L.T(infoEn, infoVi));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "\n                    ");
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "pill ok");
                    builder.AddContent(45, L.T("Free", "Miễn phí"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // The unavailable tile has no onclick handler. aria-disabled and tabindex -1
                    // take it out of keyboard use, and aria-checked is always "false" whatever
                    // Store.Kind holds.
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "choice");
                    builder.AddAttribute(49, "role", "radio");
                    builder.AddAttribute(50, "aria-checked", "false");
                    builder.AddAttribute(51, "aria-disabled", "true");
                    builder.AddAttribute(52, "tabindex", "-1");
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "tile tone-gray");
                    builder.OpenComponent<Icon>(55);
                    builder.AddComponentParameter(56, "Name", "cloud");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n                    ");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "ct");
                    builder.OpenElement(60, "b");
                    builder.AddContent(61, label);
                    builder.CloseElement();
                    builder.OpenElement(62, "span");
                    builder.AddContent(63, L.T(infoEn, infoVi));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(64, "\n                    ");
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "pill mute");
                    builder.AddContent(67, L.T("Soon", "Sắp có"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }

        // The LanmeLia cloud tile is always shown, whatever AllowPlain is.
        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "type", "button");
        builder.AddAttribute(70, "class", "choice");
        builder.AddAttribute(71, "role", "radio");
        builder.AddAttribute(72, "aria-checked", Checked(StoreKind.Cloud));
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(StoreKind.Cloud)));
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "tile tone-blue");
        builder.OpenComponent<Icon>(76);
        builder.AddComponentParameter(77, "Name", "lock");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n        ");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "ct");
        builder.OpenElement(81, "b");
        builder.AddContent(82, L.T("LanmeLia cloud", "Kho LanmeLia"));
        builder.CloseElement();
        builder.OpenElement(83, "span");
        builder.AddContent(84, L.T("Locked with your own password and keeps every version. Needs a LanmeLia account.",
            "Khoá bằng mật khẩu riêng của bạn, giữ mọi phiên bản. Cần tài khoản LanmeLia."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n        ");
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "class", "pill blue");
        builder.AddContent(88, L.T("10 GB free", "10 GB miễn phí"));
        builder.CloseElement();
        builder.CloseElement();

        // The S3 tile sits in the radio group when AllowPlain is false, or when S3 is already
        // chosen. Example: AllowPlain true and Kind Folder hides the tile and shows the link
        // below. Clicking the link sets Kind to S3, so the next render shows the tile checked and
        // hides the link.
        if (!AllowPlain || Store.Kind == StoreKind.S3)
        {
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "type", "button");
            builder.AddAttribute(91, "class", "choice");
            builder.AddAttribute(92, "role", "radio");
            builder.AddAttribute(93, "aria-checked", Checked(StoreKind.S3));
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(StoreKind.S3)));
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "tile tone-blue");
            builder.OpenComponent<Icon>(97);
            builder.AddComponentParameter(98, "Name", "database");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n            ");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "ct");
            builder.OpenElement(102, "b");
            builder.AddContent(103, L.T("My own R2 / S3", "R2 / S3 riêng của tôi"));
            builder.CloseElement();
            builder.OpenElement(104, "span");
            builder.AddContent(105, L.T("Encrypted vault in your own bucket. Needs a LanmeLia account.",
                "Kho mã hoá đặt trong bucket của bạn. Cần tài khoản LanmeLia."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the radiogroup div opened at the top. Everything after it is the settings area
        // for the chosen kind.
        builder.CloseElement();

        // Exactly the opposite condition of the S3 tile, so the S3 choice appears as either the
        // tile or this link, never both.
        if (AllowPlain && Store.Kind != StoreKind.S3)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "sub");
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "linkbtn");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKind(StoreKind.S3)));
            builder.AddContent(112, L.T("For technical users: use my own R2 / S3 bucket",
                "Dành cho người rành kỹ thuật: dùng bucket R2 / S3 riêng"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The local-folder settings: a path input with a Browse button, then a single status line.
        if (Store.Kind == StoreKind.Folder)
        {
            builder.OpenElement(113, "div");
            builder.OpenElement(114, "label");
            builder.AddAttribute(115, "class", "lbl");
            builder.AddAttribute(116, "for", "fp-" + _uid);
            builder.AddContent(117, L.T("Destination folder", "Thư mục đích"));
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n        ");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "row");
            builder.AddAttribute(121, "style", "flex-wrap:nowrap");
            builder.OpenElement(122, "input");
            builder.AddAttribute(123, "id", "fp-" + _uid);
            builder.AddAttribute(124, "class", "inp");
            builder.AddAttribute(125, "placeholder", FolderHint);
            builder.AddAttribute(126, "value", BindConverter.FormatValue(Store.Path));
            // The binder fires on the input's change event, not on each keystroke. Every committed
            // path is stored and then checked through AutoTestAsync.
            builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this,
                async (string v) => { Store.Path = v; await AutoTestAsync(); }, Store.Path));
            // Tells Blazor the binder updates the value attribute, so its diff keeps the typed
            // text and the field in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n            ");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "btn");
            builder.AddAttribute(132, "style", "white-space:nowrap");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { browsing = true; }));
            builder.OpenComponent<Icon>(134);
            builder.AddComponentParameter(135, "Name", "folder");
            builder.AddComponentParameter(136, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(137, L.T("Browse…", "Duyệt…"));
            builder.CloseElement();
            builder.CloseElement();
            // With Many, each chosen source folder gets its own sub-folder under this path, and
            // the hint says so.
            if (Many)
            {
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "field-msg");
                builder.OpenComponent<Icon>(140);
                builder.AddComponentParameter(141, "Name", "info");
                builder.AddComponentParameter(142, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(143, L.T("Each selected folder gets its own sub-folder here.",
                    "Mỗi thư mục đã chọn sẽ có một thư mục con riêng ở đây."));
                builder.CloseElement();
            }
            // The status line shows the test outcome when there is one. Otherwise it shows either
            // "Checking…" or the input hint.
            if (testResult != null)
            {
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "field-msg " + (testOk ? "ok" : "err"));
                builder.AddAttribute(146, "role", "status");
                builder.OpenComponent<Icon>(147);
                builder.AddComponentParameter(148, "Name", testOk ? "check" : "x-circle");
                builder.AddComponentParameter(149, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(150, testResult);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "field-msg");
                builder.AddContent(153, testing
                    ? L.T("Checking…", "Đang kiểm tra…")
                    : L.T("Choose a folder on another drive. For a network share, type it as \\\\server\\folder.",
                        "Chọn một thư mục ở ổ đĩa khác. Với ổ mạng, gõ dạng \\\\máy\\thư-mục."));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Rendered apart from the folder section, so only browsing decides whether the picker is
        // open. It starts at the current path.
        if (browsing)
        {
            builder.OpenComponent<FolderPicker>(154);
            builder.AddComponentParameter(155, "Title", L.T("Choose the destination folder", "Chọn thư mục đích"));
            builder.AddComponentParameter(156, "StartPath", Store.Path);
            builder.AddComponentParameter(157, "OnDone", EventCallback.Factory.Create<List<string>>(this, Browsed));
            builder.AddComponentParameter(158, "OnCancel", EventCallback.Factory.Create(this, () => { browsing = false; }));
            builder.CloseComponent();
        }

        // Google Drive and OneDrive have two states, chosen by whether SecretProtected is empty:
        // the sign-in box, or the connected row with folder details.
        if (Store.IsCloudDrive)
        {
            var provider = DeviceFlow.ProviderName(Store.Kind);
            if (Store.SecretProtected.Length == 0)
            {
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "signin-box");
                // The steps show only while a login exists and is waiting. A null login, or one
                // that has stopped waiting, shows the intro text and the sign-in button.
                if (login is { Waiting: true })
                {
                    builder.OpenElement(161, "ol");
                    builder.AddAttribute(162, "class", "signin-steps");
                    builder.OpenElement(163, "li");
                    builder.AddContent(164, L.T("Open this page on this computer or on your phone:",
                        "Mở trang này trên máy tính hoặc điện thoại:"));
                    builder.AddContent(165, " ");
                    builder.OpenElement(166, "a");
                    // The verification page opens in a new tab with rel noopener, so the opened
                    // page gets no handle back to this one.
                    builder.AddAttribute(167, "href", login.VerifyUrl);
                    builder.AddAttribute(168, "target", "_blank");
                    builder.AddAttribute(169, "rel", "noopener");
                    builder.OpenElement(170, "b");
                    builder.AddContent(171, login.VerifyUrl);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(172, "\n                    ");
                    builder.OpenElement(173, "li");
                    builder.AddContent(174, L.T("Enter this code:", "Nhập mã này:"));
                    builder.AddContent(175, " ");
                    builder.OpenElement(176, "span");
                    builder.AddAttribute(177, "class", "dev-code");
                    builder.AddAttribute(178, "aria-label", L.T("Sign-in code", "Mã đăng nhập"));
                    builder.AddContent(179, login.UserCode);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\n                    ");
                    builder.OpenElement(181, "li");
                    builder.AddContent(182, L.F("Choose your account and allow LanmeLia to use {0}.",
                        "Chọn tài khoản và cho phép LanmeLia dùng {0}.", provider));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(183, "\n                ");
                    builder.OpenElement(184, "div");
                    builder.AddAttribute(185, "class", "row");
                    builder.OpenElement(186, "span");
                    builder.AddAttribute(187, "class", "field-msg");
                    builder.AddAttribute(188, "style", "margin:0");
                    builder.AddAttribute(189, "role", "status");
                    builder.AddMarkupContent(190, "<span class=\"wait-dot\"></span>");
                    // The expiry is turned to local time in 24-hour form. A code expiring at 14:05
                    // local time is shown as "14:05".
                    builder.AddContent(191, L.F("Waiting for you to confirm… The code is valid until {0}.",
                        "Đang chờ bạn xác nhận… Mã dùng được tới {0}.",
                        login.ExpiresAt.ToLocalTime().ToString("HH:mm")));
                    builder.CloseElement();
                    builder.AddMarkupContent(192, "\n                    ");
                    builder.OpenElement(193, "button");
                    builder.AddAttribute(194, "type", "button");
                    builder.AddAttribute(195, "class", "btn sm");
                    builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelLogin));
                    builder.AddContent(197, L.T("Cancel", "Huỷ"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(198, "p");
                    builder.AddContent(199, Store.Kind == StoreKind.GoogleDrive
                        ? L.T("LanmeLia only asks for access to the files it creates itself. It cannot see anything else in your Google Drive.",
                            "LanmeLia chỉ xin quyền với các tệp do chính nó tạo ra. Nó không xem được bất cứ thứ gì khác trong Google Drive của bạn.")
                        : L.T("LanmeLia only asks for its own app folder. It cannot see anything else in your OneDrive.",
                            "LanmeLia chỉ xin quyền với thư mục riêng của ứng dụng. Nó không xem được bất cứ thứ gì khác trong OneDrive của bạn."));
                    builder.CloseElement();
                    builder.AddMarkupContent(200, "\n                ");
                    builder.OpenElement(201, "div");
                    builder.AddAttribute(202, "class", "row");
                    builder.OpenElement(203, "button");
                    builder.AddAttribute(204, "type", "button");
                    builder.AddAttribute(205, "class", "btn primary");
                    builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartLoginAsync));
                    // Blocks a second click from starting another login while the first one is
                    // still being opened.
                    builder.AddAttribute(207, "disabled", starting);
                    builder.OpenComponent<Icon>(208);
                    builder.AddComponentParameter(209, "Name", "user");
                    builder.AddComponentParameter(210, "Size", 18);
                    builder.CloseComponent();
                    builder.AddContent(211, starting
                        ? L.T("Opening…", "Đang mở…")
                        : L.F("Sign in to {0}", "Đăng nhập {0}", provider));
                    builder.CloseElement();
                    builder.CloseElement();
                    // Errors are shown only outside the waiting steps. A failed login sets
                    // loginError and clears login, which brings this branch back.
                    if (loginError != null)
                    {
                        builder.OpenElement(212, "div");
                        builder.AddAttribute(213, "class", "field-msg err");
                        builder.AddAttribute(214, "role", "alert");
                        builder.OpenComponent<Icon>(215);
                        builder.AddComponentParameter(216, "Name", "x-circle");
                        builder.AddComponentParameter(217, "Size", 16);
                        builder.CloseComponent();
                        builder.AddContent(218, loginError);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "row");
                builder.OpenElement(221, "span");
                builder.AddAttribute(222, "class", "field-msg ok");
                builder.AddAttribute(223, "style", "margin:0");
                builder.OpenComponent<Icon>(224);
                builder.AddComponentParameter(225, "Name", "check");
                builder.AddComponentParameter(226, "Size", 16);
                builder.CloseComponent();
                // The account name is added only when the login supplied one, so an empty Account
                // still gives a plain "Connected to" line.
                builder.AddContent(227, Store.Account.Length > 0
                    ? L.F("Connected to {0} as {1}", "Đã kết nối {0}: {1}", provider, Store.Account)
                    : L.F("Connected to {0}", "Đã kết nối {0}", provider));
                builder.CloseElement();
                builder.AddMarkupContent(228, "\n            ");
                builder.OpenElement(229, "button");
                builder.AddAttribute(230, "type", "button");
                builder.AddAttribute(231, "class", "btn sm");
                builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOut));
                builder.AddContent(233, L.T("Use another account", "Đổi tài khoản"));
                builder.CloseElement();
                builder.CloseElement();
                // With Many, no single folder name is asked for; CloudWhere shows the placeholder
                // instead.
                if (!Many)
                {
                    builder.OpenElement(234, "div");
                    builder.AddAttribute(235, "style", "max-width:420px");
                    builder.OpenElement(236, "label");
                    builder.AddAttribute(237, "class", "lbl");
                    builder.AddAttribute(238, "for", "cf-" + _uid);
                    builder.AddContent(239, L.F("Folder name in {0}", "Tên thư mục trên {0}", provider));
                    builder.CloseElement();
                    builder.AddMarkupContent(240, "\n                ");
                    builder.OpenElement(241, "input");
                    builder.AddAttribute(242, "id", "cf-" + _uid);
                    builder.AddAttribute(243, "class", "inp");
                    builder.AddAttribute(244, "placeholder", DefaultFolderName);
                    builder.AddAttribute(245, "value", BindConverter.FormatValue(Store.Path));
                    // A new folder name makes the last test result stale, so it is cleared. Unlike
                    // the local path, it is not tested again automatically.
                    builder.AddAttribute(246, "onchange", EventCallback.Factory.CreateBinder(this,
                        (string v) => { Store.Path = v; ClearTest(); }, Store.Path));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(247, "div");
                builder.AddAttribute(248, "class", "field-msg");
                builder.OpenComponent<Icon>(249);
                builder.AddComponentParameter(250, "Name", "info");
                builder.AddComponentParameter(251, "Size", 16);
                builder.CloseComponent();
                // Google Drive and OneDrive lay out their folders differently, so each gets its
                // own location line ending in CloudWhere.
                builder.AddContent(252, Store.Kind == StoreKind.GoogleDrive
                    ? L.F("Your files will be in: My Drive › LanmeLia › {0}",
                        "Tệp sẽ nằm ở: Drive của tôi › LanmeLia › {0}", CloudWhere)
                    : L.F("Your files will be in: OneDrive › Apps › LanmeLia › {0}",
                        "Tệp sẽ nằm ở: OneDrive › Ứng dụng › LanmeLia › {0}", CloudWhere));
                builder.CloseElement();
            }
        }

        // The S3-style bucket form. Each field is written into Store as soon as its input changes,
        // except the secret key, which goes through secret and ApplySecret.
        if (Store.Kind == StoreKind.S3)
        {
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "form");
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "full");
            builder.OpenElement(257, "label");
            builder.AddAttribute(258, "class", "lbl");
            builder.AddAttribute(259, "for", "ep-" + _uid);
            builder.AddContent(260, "Endpoint");
            builder.CloseElement();
            builder.AddMarkupContent(261, "\n            ");
            builder.OpenElement(262, "input");
            builder.AddAttribute(263, "id", "ep-" + _uid);
            builder.AddAttribute(264, "class", "inp");
            builder.AddAttribute(265, "placeholder", "https://<account-id>.r2.cloudflarestorage.com");
            builder.AddAttribute(266, "value", BindConverter.FormatValue(Store.Endpoint));
            builder.AddAttribute(267, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { Store.Endpoint = v; }, Store.Endpoint));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n        ");
            builder.OpenElement(269, "div");
            builder.OpenElement(270, "label");
            builder.AddAttribute(271, "class", "lbl");
            builder.AddAttribute(272, "for", "bk-" + _uid);
            builder.AddContent(273, "Bucket");
            builder.CloseElement();
            builder.OpenElement(274, "input");
            builder.AddAttribute(275, "id", "bk-" + _uid);
            builder.AddAttribute(276, "class", "inp");
            builder.AddAttribute(277, "value", BindConverter.FormatValue(Store.Bucket));
            builder.AddAttribute(278, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { Store.Bucket = v; }, Store.Bucket));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(279, "\n        ");
            builder.OpenElement(280, "div");
            builder.OpenElement(281, "label");
            builder.AddAttribute(282, "class", "lbl");
            builder.AddAttribute(283, "for", "rg-" + _uid);
            builder.AddContent(284, L.T("Region", "Vùng (region)"));
            builder.CloseElement();
            builder.OpenElement(285, "input");
            builder.AddAttribute(286, "id", "rg-" + _uid);
            builder.AddAttribute(287, "class", "inp");
            builder.AddAttribute(288, "placeholder", "auto");
            builder.AddAttribute(289, "value", BindConverter.FormatValue(Store.Region));
            builder.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { Store.Region = v; }, Store.Region));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n        ");
            builder.OpenElement(292, "div");
            builder.OpenElement(293, "label");
            builder.AddAttribute(294, "class", "lbl");
            builder.AddAttribute(295, "for", "ak-" + _uid);
            builder.AddContent(296, "Access key ID");
            builder.CloseElement();
            builder.OpenElement(297, "input");
            builder.AddAttribute(298, "id", "ak-" + _uid);
            builder.AddAttribute(299, "class", "inp");
            builder.AddAttribute(300, "autocomplete", "off");
            builder.AddAttribute(301, "value", BindConverter.FormatValue(Store.AccessKey));
            builder.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { Store.AccessKey = v; }, Store.AccessKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(303, "\n        ");
            builder.OpenElement(304, "div");
            builder.OpenElement(305, "label");
            builder.AddAttribute(306, "class", "lbl");
            builder.AddAttribute(307, "for", "sk-" + _uid);
            builder.AddContent(308, "Secret access key");
            builder.CloseElement();
            builder.AddMarkupContent(309, "\n            ");
            builder.OpenElement(310, "input");
            builder.AddAttribute(311, "id", "sk-" + _uid);
            builder.AddAttribute(312, "class", "inp");
            builder.AddAttribute(313, "type", "password");
            builder.AddAttribute(314, "autocomplete", "new-password");
            // The "(unchanged)" placeholder appears once a sealed secret exists. The input is
            // bound to the secret field, never to SecretProtected, so the sealed value is never
            // written back into the page.
            builder.AddAttribute(315, "placeholder", Store.SecretProtected.Length > 0 ? L.T("(unchanged)", "(giữ nguyên)") : "");
            builder.AddAttribute(316, "value", BindConverter.FormatValue(secret));
            // The key is sealed into Store.SecretProtected as soon as it is committed, so the
            // parent's copy of Store never carries the plain key in that property.
            builder.AddAttribute(317, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { secret = v; ApplySecret(); }, secret));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(318, "\n        ");
            builder.OpenElement(319, "div");
            builder.OpenElement(320, "label");
            builder.AddAttribute(321, "class", "lbl");
            builder.AddAttribute(322, "for", "pf-" + _uid);
            builder.AddContent(323, L.T("Key prefix (optional)", "Tiền tố khoá (tuỳ chọn)"));
            builder.CloseElement();
            builder.OpenElement(324, "input");
            builder.AddAttribute(325, "id", "pf-" + _uid);
            builder.AddAttribute(326, "class", "inp");
            builder.AddAttribute(327, "value", BindConverter.FormatValue(Store.Prefix));
            builder.AddAttribute(328, "onchange", EventCallback.Factory.CreateBinder(this,
                (string v) => { Store.Prefix = v; }, Store.Prefix));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(329, "\n    ");
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "class", "field-msg");
            builder.AddContent(332, L.T("Use an API token that can read, write, list and delete objects in this bucket only.",
                "Dùng API token chỉ có quyền đọc, ghi, liệt kê và xoá đối tượng trong bucket này."));
            builder.CloseElement();
        }

        // The connection check is offered for every kind except local folders, which are checked
        // automatically. For Google Drive or OneDrive it appears only once signed in. Example:
        // LanmeLia cloud and S3 always show it; OneDrive with an empty SecretProtected does not.
        if (Store.Kind != StoreKind.Folder && (!Store.IsCloudDrive || Store.SecretProtected.Length != 0))
        {
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "row");
            builder.OpenElement(335, "button");
            builder.AddAttribute(336, "type", "button");
            builder.AddAttribute(337, "class", "btn");
            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
            // Blocks a second test from starting while one is still awaiting FileService.
            builder.AddAttribute(339, "disabled", testing);
            builder.AddContent(340, testing
                ? L.T("Checking…", "Đang kiểm tra…")
                : L.T("Check connection", "Kiểm tra kết nối"));
            builder.CloseElement();
            // The same testResult as the folder view, placed inline next to the button in this
            // row.
            if (testResult != null)
            {
                builder.OpenElement(341, "span");
                builder.AddAttribute(342, "class", "field-msg " + (testOk ? "ok" : "err"));
                builder.AddAttribute(343, "style", "margin:0");
                builder.AddAttribute(344, "role", "status");
                builder.OpenComponent<Icon>(345);
                builder.AddComponentParameter(346, "Name", testOk ? "check" : "x-circle");
                builder.AddComponentParameter(347, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(348, testResult);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}

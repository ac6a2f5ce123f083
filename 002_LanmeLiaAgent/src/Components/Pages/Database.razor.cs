/*
 * Edits the MariaDB backup account for the /database page, building its markup by hand with
 * RenderTreeBuilder instead of Razor markup. OnInitialized copies the stored settings into private
 * fields, the inputs write edits back into those fields, and Draft turns them into a
 * DbConnectionInfo. TestAsync checks the draft against the server (version, privileges, a matching
 * mariabackup) without changing the config. SaveAsync writes the draft into Rt.Config, refreshes
 * the database catalog and persists the config. Both buttons are disabled while the working flag
 * is set.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

[Route("/database")]
public class Database : LiveComponent
{
    private int port;
    private bool working;
    private bool messageOk;
    /// <summary>
    /// Null hides the status note; TestAsync and SaveAsync set it together with messageOk, which
    /// picks the ok or err style.
    /// </summary>
    private string? message;
    /// <summary>
    /// Privileges reported missing by the last test; the grant card is drawn only while this list
    /// is non-empty.
    /// </summary>
    private List<string> missing = [];
    private string grantSql = "";
    /// <summary>
    /// Three states: null means no tool search result to show, an empty string means the search ran
    /// and found nothing, and any other value is the path that was found.
    /// </summary>
    private string? toolFound;
    private string testedVersion = "";
    private string host = "";
    private string user = "";
    /// <summary>
    /// Plain text typed by the user, never loaded from the config, so an empty value tells Draft to
    /// keep the stored protected password.
    /// </summary>
    private string password = "";
    private string name = "";
    private string toolPath = "";

    /// <summary>
    /// Sequence numbers are fixed per call site, as the diff algorithm expects. Each helper opens a
    /// region with the number it is given and restarts its own numbering at 0, so TextInput at 22
    /// and 24 can both use 0 to 11 inside without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "head");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddContent(4, L.T("1. Database connection", "1. Kết nối CSDL"));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "desc");
        builder.AddContent(7, L.T(
            "The account used for backups. The password is encrypted and can only be decrypted on this machine.",
            "Tài khoản dùng để backup. Mật khẩu được mã hoá, chỉ giải mã được trên chính máy này."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "card");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card-title");
        builder.AddAttribute(14, "style", "margin-bottom:14px");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "tile tone-blue");
        AddIcon(builder, 17, "database");
        builder.CloseElement();
        builder.AddMarkupContent(18, "<h2>MariaDB</h2>");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form");
        TextInput(builder, 22, "h", L.T("Host", "Máy chủ"), this.host, v => this.host = v);
        PortInput(builder, 23);
        TextInput(builder, 24, "u", L.T("User", "Tài khoản"), this.user, v => this.user = v);
        // The stored password is never shown, so the placeholder says "(unchanged)" when a
        // protected password already exists and is blank otherwise.
        TextInput(builder, 25, "pw", L.T("Password", "Mật khẩu"), this.password, v => this.password = v,
            type: "password",
            placeholder: Rt.Config.Db.PasswordProtected.Length > 0 ? L.T("(unchanged)", "(giữ nguyên)") : "");
        TextInput(builder, 26, "n", L.T("Display name of this machine", "Tên hiển thị của máy này"), this.name, v => this.name = v);
        TextInput(builder, 27, "t", L.T("mariabackup path (empty = find automatically)", "Đường dẫn mariabackup (để trống = tự tìm)"), this.toolPath, v => this.toolPath = v);
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "row");
        builder.AddAttribute(32, "style", "margin-top:16px");
        Button(builder, 33, "btn", "plug", L.T("Test connection and privileges", "Kiểm tra kết nối và quyền"), TestAsync);
        Button(builder, 34, "btn primary", "check", L.T("Save", "Lưu"), SaveAsync);
        builder.CloseElement();
        builder.CloseElement();

        if (this.message != null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "note " + (this.messageOk ? "ok" : "err"));
            builder.AddAttribute(42, "role", "status");
            AddIcon(builder, 43, this.messageOk ? "check" : "x-circle");
            builder.OpenElement(44, "div");
            builder.AddContent(45, this.message);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The GRANT text comes from the same test run that filled missing, so the statement lists
        // only the privileges still lacking.
        if (this.missing.Count > 0)
        {
            builder.OpenElement(50, "section");
            builder.AddAttribute(51, "class", "card");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "card-title");
            builder.AddAttribute(54, "style", "margin-bottom:6px");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "tile tone-amber");
            AddIcon(builder, 57, "key");
            builder.CloseElement();
            builder.OpenElement(58, "h2");
            builder.AddContent(59, L.T("The account is missing privileges", "Tài khoản còn thiếu quyền"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "muted");
            builder.AddContent(62, L.T(
                "Run this statement as an administrator (root) on the database, then test again:",
                "Chạy câu lệnh này bằng tài khoản quản trị (root) trên CSDL, rồi bấm kiểm tra lại:"));
            builder.CloseElement();
            builder.OpenElement(63, "pre");
            builder.AddAttribute(64, "class", "sql");
            builder.AddContent(65, this.grantSql);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (this.toolFound != null)
        {
            // An empty string means the search ran without a result. The warning then shows the
            // server version reduced by BackupTool.MajorMinor, using the version saved by the last
            // test.
            var found = this.toolFound.Length > 0;
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "note " + (found ? "ok" : "warn"));
            AddIcon(builder, 72, found ? "check" : "warning");
            builder.OpenElement(73, "div");
            builder.AddContent(74, found
                ? L.F("Backup tool: {0}", "Công cụ backup: {0}", this.toolFound)
                : L.F("No mariabackup matching server version {0} was found. Install the MariaDB {0} package on this machine (only the bin folder is needed) or enter the path above.",
                      "Chưa tìm thấy mariabackup cùng phiên bản {0} với server. Cài gói MariaDB {0} trên máy này (chỉ cần thư mục bin) hoặc nhập đường dẫn ở trên.",
                      BackupTool.MajorMinor(this.testedVersion)));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The region keeps the icon's internal sequence numbers apart from the caller's. Size is
    /// passed only when given; Button passes 18, and the other calls leave the Icon default.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string icon, int? size = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", icon);
        if (size is int s)
        {
            builder.AddComponentParameter(2, "Size", s);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void TextInput(RenderTreeBuilder builder, int sequence, string id, string label, string value, Action<string> set,
        string? type = null, string? placeholder = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "lbl");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "class", "inp");
        if (type is not null)
        {
            builder.AddAttribute(8, "type", type);
        }
        if (placeholder is not null)
        {
            builder.AddAttribute(9, "placeholder", placeholder);
        }
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value, (CultureInfo?)null));
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, set, value, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same binding pattern as TextInput, but for an int with invariant culture, so the number is
    /// formatted and parsed the same way whatever the machine's locale is.
    /// </summary>
    private void PortInput(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "lbl");
        builder.AddAttribute(3, "for", "p");
        builder.AddContent(4, L.T("Port", "Cổng"));
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "p");
        builder.AddAttribute(7, "class", "inp");
        builder.AddAttribute(8, "type", "number");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(this.port, CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, new Action<int>(v => this.port = v), this.port, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// type="button" keeps the click from acting as a form submit. The disabled attribute follows
    /// working, so a re-render during a test or save greys out both buttons.
    /// </summary>
    private void Button(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(4, "disabled", this.working);
        AddIcon(builder, 5, icon, 18);
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Password is left empty on purpose, so the stored secret is never decrypted into the page
    /// unless the user types a new one.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        var db = Rt.Config.Db;
        this.host = db.Host;
        this.port = db.Port;
        this.user = db.User;
        this.name = Rt.Config.Name;
        this.toolPath = Rt.Config.BackupToolPath;
    }

    /// <summary>
    /// Only host and user are trimmed; the password is protected exactly as typed.
    /// </summary>
    private DbConnectionInfo Draft() => new()
    {
        Host = this.host.Trim(),
        Port = this.port,
        User = this.user.Trim(),
        // Để trống mật khẩu = giữ nguyên mật khẩu cũ.
        PasswordProtected = this.password.Length > 0 ? Secret.Protect(this.password) : Rt.Config.Db.PasswordProtected,
    };

    /// <summary>
    /// Clearing message, missing and toolFound first keeps results from an earlier run from showing
    /// next to a new failure. The version is read first because IsMariaDb decides which privilege
    /// check MissingPrivilegesAsync runs. A failed connection lands in the catch before toolFound
    /// is set, so only the error note appears.
    /// </summary>
    private async Task TestAsync()
    {
        this.working = true;
        this.message = null;
        this.missing.Clear();
        this.toolFound = null;
        try
        {
            var db = Draft();
            var pw = Secret.Unprotect(db.PasswordProtected);
            var version = await MariaDbCatalog.GetVersionAsync(db, pw);
            var isMaria = MariaDbCatalog.IsMariaDb(version);
            this.missing = await MariaDbCatalog.MissingPrivilegesAsync(db, pw, isMaria);
            var host = db.Host is "127.0.0.1" or "::1" ? "localhost" : "%";
            this.grantSql = MariaDbCatalog.GrantSql(db.User, host, this.missing);
            this.message = L.F("Connected: {0}", "Kết nối được: {0}", version) + (isMaria ? "" : L.T(
                " — version 1.0 supports MariaDB only; MySQL comes in a later version",
                " — bản 1.0 mới hỗ trợ MariaDB, MySQL sẽ có ở bản sau"));
            // A reachable MySQL server still gets the error style, because success needs both
            // MariaDB and an empty missing list.
            this.messageOk = isMaria && this.missing.Count == 0;
            this.testedVersion = version;
            // A null from Find becomes "", so the warning note is shown instead of no note.
            this.toolFound = BackupTool.Find(version, this.toolPath)
                             ?? "";
        }
        catch (Exception ex)
        {
            this.message = L.F("Cannot connect: {0}", "Không kết nối được: {0}", ex.Message);
            this.messageOk = false;
        }
        this.working = false;
    }

    /// <summary>
    /// The draft is stored in the config before the connection is tried. A failed refresh still
    /// saves, but SetupDone stays false.
    /// </summary>
    private async Task SaveAsync()
    {
        Rt.Config.Db = Draft();
        // A blank display name falls back to the machine name, so the config never stores an empty
        // name from this page.
        Rt.Config.Name = string.IsNullOrWhiteSpace(this.name) ? Environment.MachineName : this.name.Trim();
        Rt.Config.BackupToolPath = this.toolPath.Trim();
        this.password = ""; // bỏ khỏi bộ nhớ sau khi đã mã hoá
        this.working = true;
        var err = await Rt.RefreshCatalogAsync(); // thử kết nối → danh sách database
        // Kết nối thất bại không chặn việc lưu (có thể chỉ sai tạm thời), nhưng không tính là đã thiết lập xong.
        Rt.Config.SetupDone = err is null;
        Rt.SaveConfig();
        this.working = false;
        // On success the message reports Rt.Catalog.Count, the number of databases found by the
        // refresh that just ran.
        this.message = err is null
            ? L.F("Saved · {0} database(s) found. Go to step 2 to choose what to share.", "Đã lưu · thấy {0} database. Sang bước 2 để chọn phạm vi chia sẻ.", Rt.Catalog.Count)
            : L.F("Saved, but the connection failed: {0}", "Đã lưu nhưng chưa kết nối được: {0}", err);
        this.messageOk = err is null;
    }
}

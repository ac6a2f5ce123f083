/*
 * Renders the sharing-scope step: it lists the databases in Rt.Catalog with table counts and
 * relative sizes, and lets the user either share all of them or tick individual ones.
 * OnInitializedAsync copies ShareAll and SharedDatabases into the page's own fields, so ticking
 * boxes changes only shareAll and selected until Save writes them back and calls Rt.SaveConfig.
 * The mysql database is always shown as included with its box locked, but Save strips it from the
 * stored list. An empty catalog cuts the render short to a warning, and the Reload button
 * refetches the catalog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

[Route("/share")]
public class Share : LiveComponent
{
    /// <summary>
    /// Working copy of Rt.Config.ShareAll. When true, every row shows as included and its checkbox
    /// is disabled, but selected is left untouched, so clearing it brings back the earlier
    /// individual picks.
    /// </summary>
    private bool shareAll;
    /// <summary>
    /// Names compare case-insensitively, so Shop and shop count as one entry. OnInitializedAsync
    /// replaces this with a copy of the configured list.
    /// </summary>
    private HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Controls the saved confirmation. Save sets it and Toggle clears it.
    /// </summary>
    private bool saved;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The largest size in the catalog is the 100 percent mark for every size bar.
        // DefaultIfEmpty(0) keeps Max from throwing when the catalog is empty.
        var largest = Rt.Catalog.Select(c => c.Bytes).DefaultIfEmpty(0L).Max();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "head");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddContent(4, L.T("2. Sharing scope", "2. Phạm vi chia sẻ"));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "desc");
        builder.AddContent(8, L.T("The Center can only see and back up the databases in this scope. Individual tables are chosen on the Center.",
            "Center chỉ thấy và chỉ backup được những DB nằm trong phạm vi này. Chọn bảng cụ thể làm ở Center."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "btn");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.OpenComponent<Icon>(16);
        builder.AddComponentParameter(17, "Name", "refresh");
        builder.AddComponentParameter(18, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(19, L.T("Reload list", "Đọc lại danh sách"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With no catalog, only the header and a warning render, then the method returns.
        // CatalogError is shown when non-empty; otherwise the hint to finish step 1 is shown.
        if (Rt.Catalog.Count == 0)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "note warn");
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "warning");
            builder.CloseComponent();
            builder.OpenElement(24, "div");
            builder.AddContent(25, L.T("Could not read the database list.", "Chưa đọc được danh sách database."));
            builder.AddContent(26, " ");
            builder.AddContent(27, Rt.CatalogError.Length > 0
                ? Rt.CatalogError
                : L.T("Complete step 1 first.", "Hoàn tất bước 1 trước."));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(28, "section");
        builder.AddAttribute(29, "class", "card");
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "check plain");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "type", "checkbox");
        builder.AddAttribute(34, "checked", shareAll);
        // Reads the checkbox value as a bool. The change shows on screen at once but is stored
        // only by Save.
        builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            shareAll = (bool)e.Value!;
        }));
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n            ");
        builder.OpenElement(37, "span");
        builder.OpenElement(38, "b");
        builder.AddContent(39, L.T("Share every database this account can read", "Chia sẻ mọi database tài khoản này đọc được"));
        builder.CloseElement();
        builder.AddMarkupContent(40, "<br>");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "sub");
        builder.AddContent(43, L.T("Databases created later are included automatically", "DB tạo mới sau này cũng tự vào phạm vi"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "card");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "card-head");
        builder.AddAttribute(48, "style", "margin-bottom:6px");
        builder.OpenElement(49, "h2");
        builder.AddContent(50, L.T("Databases", "Từng database"));
        builder.CloseElement();
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "sub");
        builder.AddContent(53, L.F("{0} database(s)", "{0} database", Rt.Catalog.Count));
        builder.CloseElement();
        builder.CloseElement();

        foreach (var db in Rt.Catalog)
        {
            // mysql is matched case-insensitively and treated as a system database: it is always
            // included and its checkbox is locked.
            var isSystem = db.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase);
            // Example: with shareAll off and selected holding only app, the app and mysql rows are
            // included, and every other row renders muted with a gray bar.
            var included = shareAll || isSystem || selected.Contains(db.Name);

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "stack");
            builder.AddAttribute(56, "style", "gap:6px;padding:10px 0;border-bottom:1px solid var(--line2)");
            builder.OpenElement(57, "label");
            builder.AddAttribute(58, "class", "check plain");
            builder.AddAttribute(59, "style", "padding:0");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "type", "checkbox");
            builder.AddAttribute(62, "disabled", shareAll || isSystem);
            builder.AddAttribute(63, "checked", included);
            builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // db is a fresh variable on each foreach iteration, so each row's handler toggles
                // its own name.
                Toggle(db.Name, (bool)e.Value!);
            }));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                    ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "style", "flex:1;min-width:0");
            builder.OpenElement(68, "b");
            builder.AddContent(69, db.Name);
            builder.CloseElement();
            builder.AddMarkupContent(70, " · ");
            builder.AddContent(71, L.F("{0} tables", "{0} bảng", db.Tables.Count));
            builder.CloseElement();
            if (isSystem)
            {
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "sub");
                builder.AddContent(74, L.T("Always included so restores work", "Luôn kèm để khôi phục được"));
                builder.CloseElement();
            }
            builder.OpenElement(75, "span");
            builder.AddAttribute(76, "class", included ? "" : "muted");
            builder.AddContent(77, Util.FormatBytes(db.Bytes));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                ");
            builder.OpenComponent<ProgressBar>(79);
            // The bar shows this database's share of the largest: with largest at 800 MB, a 200 MB
            // database gives 25. The largest <= 0 guard covers an all-zero catalog, where 0 times
            // 100 divided by 0 would be NaN.
            builder.AddComponentParameter(80, "Value", largest <= 0 ? 0d : 100d * db.Bytes / largest);
            builder.AddComponentParameter(81, "Tone", included ? "navy" : "gray");
            builder.AddComponentParameter(82, "Size", "xs");
            builder.AddComponentParameter(83, "ShowPercent", false);
            builder.AddComponentParameter(84, "AriaLabel", L.F("{0} size", "Dung lượng {0}", db.Name));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "row");
        builder.AddAttribute(87, "style", "margin-top:14px");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "btn primary");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(92);
        builder.AddComponentParameter(93, "Name", "check");
        builder.AddComponentParameter(94, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(95, L.T("Save scope", "Lưu phạm vi"));
        builder.CloseElement();
        // The confirmation stays visible after Save until the next Toggle.
        if (saved)
        {
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "t-ok strong");
            builder.AddAttribute(98, "role", "status");
            builder.AddContent(99, L.T("Saved. Go to step 3 to pair with the Center.", "Đã lưu. Sang bước 3 để ghép cặp với Center."));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Starts from the stored settings. The set is a new HashSet, so edits leave the config
        // list alone until Save.
        shareAll = Rt.Config.ShareAll;
        selected = new(Rt.Config.SharedDatabases, StringComparer.OrdinalIgnoreCase);
        // Fetches the catalog only when it is still empty and setup is marked done. This avoids a
        // refetch when entries are already loaded and skips the fetch before step 1 is finished.
        if (Rt.Catalog.Count == 0 && Rt.Config.SetupDone)
            await Rt.RefreshCatalogAsync();
    }

    /// <summary>
    /// After the awaited refresh, the EventCallback re-renders the page, showing the new list or
    /// CatalogError.
    /// </summary>
    private async Task ReloadAsync() => await Rt.RefreshCatalogAsync();

    /// <summary>
    /// Adds or removes one name; removing a name that is absent does nothing. Clears saved so the
    /// old confirmation disappears after an edit.
    /// </summary>
    private void Toggle(string db, bool on)
    {
        if (on) selected.Add(db); else selected.Remove(db);
        saved = false;
    }

    /// <summary>
    /// Writes both values even when shareAll is true, so the individual picks survive in config.
    /// mysql is filtered case-insensitively, so {shop, MySQL} is stored as [shop]. The list is
    /// sorted with the default string comparer before Rt.SaveConfig is called. The log entry,
    /// tagged share, names either all databases or the joined list.
    /// </summary>
    private void Save()
    {
        Rt.Config.ShareAll = shareAll;
        Rt.Config.SharedDatabases = selected.Where(x => !x.Equals("mysql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x).ToList();
        Rt.SaveConfig();
        AppLog.Info(shareAll
            ? L.T("Sharing scope: all databases", "Phạm vi chia sẻ: mọi database")
            : L.F("Sharing scope: {0}", "Phạm vi chia sẻ: {0}", string.Join(", ", Rt.Config.SharedDatabases)),
            "share");
        saved = true;
    }
}

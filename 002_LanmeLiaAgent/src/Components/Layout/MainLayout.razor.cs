/*
 * Builds the application shell by hand with a RenderTreeBuilder: a side navigation column with the
 * brand mark, a list of NavLink entries for the numbered setup steps and the other pages, a footer
 * card with the configured name and node ID, a language picker, and a main area that holds the
 * routed page Body. Labels come from two-string L.T calls. OnInitialized subscribes to the Changed
 * events of the injected AgentRuntime and of L, and Dispose removes both handlers. The pairing
 * badge, name and node ID are read from the runtime on each render, so a runtime change reaches
 * the sidebar through that subscription.
 */
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace LanmeLia.Agent.Components.Layout;

/// <summary>
/// Implements IDisposable so the event subscriptions made in OnInitialized are removed when the
/// renderer disposes the layout.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Injected runtime: its config supplies the pairing badge and footer name, its identity
    /// supplies the node ID, and its Changed event triggers re-rendering.
    /// </summary>
    [Inject] private AgentRuntime Rt { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals that rise through the whole method, including inside the
        // child fragments. The renderer's diff matches frames by these numbers, so a new element
        // needs its own unused literal rather than a computed or reused one, or updates may land
        // on the wrong frame.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell");

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "side");
        builder.AddAttribute(4, "aria-label", L.T("Main menu", "Menu chính"));
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "brand");
        builder.OpenComponent<BrandMark>(7);
        builder.AddComponentParameter(8, "Size", 36);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n            LanmeLia Agent\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nav-list");

        builder.OpenComponent<NavLink>(13);
        // The class value reaches NavLink as an extra attribute, and NavLink adds its active class
        // to it when the route matches.
        builder.AddComponentParameter(14, "class", "nav");
        builder.AddComponentParameter(15, "href", "");
        // Match All marks Status active only on the exact root. With the default prefix match, an
        // empty href is a prefix of every page, so Status would stay highlighted everywhere.
        builder.AddComponentParameter(16, "Match", NavLinkMatch.All);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(18);
            inner.AddComponentParameter(19, "Name", "dashboard");
            inner.CloseComponent();
            inner.AddContent(20, L.T("Status", "Trạng thái"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\n            ");

        builder.OpenComponent<NavLink>(22);
        builder.AddComponentParameter(23, "class", "nav");
        builder.AddComponentParameter(24, "href", "database");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(26);
            inner.AddComponentParameter(27, "Name", "database");
            inner.CloseComponent();
            inner.AddContent(28, L.T("1. Database connection", "1. Kết nối CSDL"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n            ");

        builder.OpenComponent<NavLink>(30);
        builder.AddComponentParameter(31, "class", "nav");
        builder.AddComponentParameter(32, "href", "share");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(34);
            inner.AddComponentParameter(35, "Name", "share");
            inner.CloseComponent();
            inner.AddContent(36, L.T("2. Sharing scope", "2. Phạm vi chia sẻ"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n            ");

        builder.OpenComponent<NavLink>(38);
        builder.AddComponentParameter(39, "class", "nav");
        builder.AddComponentParameter(40, "href", "pair");
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(42);
            inner.AddComponentParameter(43, "Name", "link");
            inner.CloseComponent();
            inner.AddMarkupContent(44, "\n                ");
            inner.OpenElement(45, "span");
            inner.AddContent(46, L.T("3. Pair with Center", "3. Ghép cặp Center"));
            inner.CloseElement();
            // The paired badge renders only when a Center is set in config. Its sequence numbers
            // 47 to 54 stay fixed whether or not it appears, so the diff adds or drops just this
            // span.
            if (Rt.Config.Center != null)
            {
                inner.OpenElement(47, "span");
                inner.AddAttribute(48, "class", "badge");
                inner.AddAttribute(49, "title", L.T("Paired", "Đã ghép"));
                inner.OpenComponent<Icon>(50);
                inner.AddComponentParameter(51, "Name", "check");
                inner.AddComponentParameter(52, "Size", 12);
                inner.AddComponentParameter(53, "Stroke", 3d);
                inner.AddComponentParameter(54, "Label", L.T("Paired", "Đã ghép"));
                inner.CloseComponent();
                inner.CloseElement();
            }
        }));
        builder.CloseComponent();
        // The separator is raw markup with role separator, dividing the three setup steps from the
        // file pages.
        builder.AddMarkupContent(55, "\n            <div class=\"sep\" role=\"separator\"></div>\n            ");

        builder.OpenComponent<NavLink>(56);
        builder.AddComponentParameter(57, "class", "nav");
        builder.AddComponentParameter(58, "href", "files");
        // Match All keeps Copy file from also lighting up on files/sync. A prefix match on files
        // would count files/sync as a match.
        builder.AddComponentParameter(59, "Match", NavLinkMatch.All);
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(61);
            inner.AddComponentParameter(62, "Name", "folder-up");
            inner.CloseComponent();
            inner.AddContent(63, L.T("Copy file", "Copy file"));
            inner.OpenElement(64, "span");
            inner.AddAttribute(65, "class", "badge new");
            inner.AddContent(66, L.T("New", "Mới"));
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(67, "\n            ");

        builder.OpenComponent<NavLink>(68);
        builder.AddComponentParameter(69, "class", "nav");
        builder.AddComponentParameter(70, "href", "files/sync");
        builder.AddAttribute(71, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(72);
            inner.AddComponentParameter(73, "Name", "monitor-down");
            inner.CloseComponent();
            inner.AddContent(74, L.T("Sync to this PC", "Đồng bộ về máy này"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\n            ");

        builder.OpenComponent<NavLink>(76);
        builder.AddComponentParameter(77, "class", "nav");
        builder.AddComponentParameter(78, "href", "account");
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(80);
            inner.AddComponentParameter(81, "Name", "user");
            inner.CloseComponent();
            inner.AddContent(82, L.T("LanmeLia account", "Tài khoản LanmeLia"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(83, "\n            <div class=\"sep\" role=\"separator\"></div>\n            ");

        builder.OpenComponent<NavLink>(84);
        builder.AddComponentParameter(85, "class", "nav");
        builder.AddComponentParameter(86, "href", "network");
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(88);
            inner.AddComponentParameter(89, "Name", "settings");
            inner.CloseComponent();
            inner.AddContent(90, L.T("Network & performance", "Mạng & hiệu năng"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(91, "\n            ");

        builder.OpenComponent<NavLink>(92);
        builder.AddComponentParameter(93, "class", "nav");
        builder.AddComponentParameter(94, "href", "log");
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Icon>(96);
            inner.AddComponentParameter(97, "Name", "list");
            inner.CloseComponent();
            inner.AddContent(98, "Log");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n        ");

        // Footer card shows the configured name, a fixed free-agent note and the machine ID in
        // code style, followed by the language picker.
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "side-foot");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "side-card");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "t");
        builder.OpenElement(106, "span");
        builder.AddContent(107, Rt.Config.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                ");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "style", "margin-top:4px");
        builder.AddContent(111, L.T("Free Agent · no key needed", "Agent miễn phí · không cần key"));
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                ");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "style", "margin-top:6px");
        builder.AddContent(115, L.T("Machine ID", "Mã máy"));
        builder.AddContent(116, " ");
        builder.OpenElement(117, "b");
        builder.AddAttribute(118, "class", "code");
        builder.AddContent(119, Rt.Identity.NodeId);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n            ");
        builder.OpenComponent<LanguagePicker>(121);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n    ");

        builder.OpenElement(123, "main");
        builder.AddAttribute(124, "class", "content");
        builder.AddAttribute(125, "id", "main");
        // Body is the routed page's content, placed inside the main element with id main.
        builder.AddContent(126, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Both sources share one handler, so the whole shell re-renders whenever either raises
        // Changed.
        Rt.Changed += OnChanged;
        L.Changed += OnChanged;
    }

    /// <summary>
    /// Changed may be raised off the renderer's synchronization context, so StateHasChanged is
    /// dispatched through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the same method-group handlers added in OnInitialized. Without this, the runtime and
    /// L would still reference the disposed layout and call into it on their next Changed event.
    /// </summary>
    public void Dispose()
    {
        Rt.Changed -= OnChanged;
        L.Changed -= OnChanged;
    }
}

/*
 * Renders the page for adding an Agent and drives both pairing flows from it. On each render,
 * BuildRenderTree draws everything from the fields, the injected services and Rt state: slot
 * usage, one ConfirmPairing per unconfirmed agent, and a panel chosen by tab. Mode 1 only displays
 * the address and code that the Agent must enter, and NewCode issues a fresh code through Rt. Mode
 * 2 collects agentUrl and code through bound inputs. PairAsync hands them to PairingService,
 * stores the outcome in result and resultOk for the next render, and on success navigates to the
 * new agent's page.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

/// <summary>Add an Agent — the gated entry point to pairing.
/// The page shows the Agent slot usage, any pairings still waiting for confirmation, how to install the Agent,
/// and three connection modes:
///   0. Same account (not available yet).
///   1. The Agent calls this Center, using the Center's address and a time-limited pairing code.
///   2. This Center calls the Agent, using the Agent's address and the code shown on the Agent.
/// A failed pairing shows its error in the status note under the Pair button.</summary>
[Route("/add")]
public class AddAgent : LiveComponent
{
    /// <summary>
    /// Values 0, 1 and 2 pick the panel rendered below the diagram. Any other value falls into the
    /// mode 2 branch, because the chain ends in a plain else. The field starts at 1, but
    /// OnInitialized may change it before the first render.
    /// </summary>
    private int tab = 1;              // the connection mode selector
    /// <summary>
    /// Bound to the Agent address input in mode 2. It is only checked for being blank and is passed
    /// to PairWithAgentAsync as typed; only the working text shows a trimmed copy.
    /// </summary>
    private string agentUrl = "";    // where this Center can reach the Agent (cross-network)
    /// <summary>
    /// Raw text as typed. PairAsync normalizes it before the length check and sends the normalized
    /// form, not this field.
    /// </summary>
    private string code = "";        // the eight-character pairing code shown on the Agent UI
    /// <summary>
    /// Set only around the Ui.Run call in PairAsync. While it is true, the Pair button renders
    /// disabled, so it can't be clicked again during the roundtrip.
    /// </summary>
    private bool working;            // the pairing roundtrip is in flight
    private bool resultOk;           // its outcome
    /// <summary>
    /// Null hides the status note. PairAsync clears it at the start of each attempt and fills it
    /// inside the run. It is rendered as a MarkupString, so any outside text put into it has to be
    /// HTML-encoded first, as PairAsync does.
    /// </summary>
    private string result;                  // the outcome message (HTML) shown under the Pair button

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UiFeedback Ui { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private PairingService Pairing { get; set; } = null!;

    /// <summary>
    /// The sequence numbers passed to the builder are fixed literals that Blazor uses to match
    /// nodes between renders. They must stay unique and rising in source order, so new elements
    /// need new numbers rather than reused ones. Content inside the foreach reuses the same numbers
    /// on every iteration, which the diffing allows for loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Page header with slot usage.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "head");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddContent(4, L.T("Add Agent", "Thêm Agent"));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "desc");
        // The used count is Rt.Agents.Count, which includes agents still waiting for confirmation,
        // shown against License.Slots.
        builder.AddContent(8, L.F("Using {0} of {1} Agent slots", "Đang dùng {0} / {1} suất Agent", Rt.Agents.Count, License.Slots));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The warning appears whenever CanAddAgent is false. The same flag disables the New code
        // and Pair buttons further down, while the rest of the page still renders.
        if (!License.CanAddAgent)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "note warn");
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Name", "key");
            builder.CloseComponent();
            builder.OpenElement(13, "div");
            // License.Expired only chooses which wording appears; both texts show License.Slots.
            var slotsText = License.Expired
                ? L.F("All {0} Agent slots are in use, or the license has expired.", "Đã dùng hết {0} suất Agent hoặc giấy phép đã hết hạn.", License.Slots)
                : L.F("All {0} Agent slots are in use.", "Đã dùng hết {0} suất Agent.", License.Slots);
            builder.AddContent(14, slotsText);
            builder.AddContent(15, " ");
            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "href", "license");
            builder.AddContent(18, L.T("Buy more slots", "Mua thêm suất"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Pairings that still wait for their confirmation code to be checked.
        foreach (var pending in Rt.Agents.Where(x => !x.Confirmed))
        {
            // One ConfirmPairing is rendered per unconfirmed agent and is passed the agent object
            // itself. The recent-pairing notice in mode 1 points the user back here while its
            // agent is still unconfirmed.
            builder.OpenComponent<ConfirmPairing>(19);
            builder.AddComponentParameter(20, "Agent", pending);
            builder.CloseComponent();
        }

        // Step 1: install.
        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "card");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "card-title");
        builder.AddAttribute(25, "style", "margin-bottom:8px");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "tile tone-blue");
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Name", "download");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(30, "h2");
        builder.AddContent(31, L.T("1. Install the Agent on the database server", "1. Cài Agent trên máy chủ CSDL"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "muted");
        builder.AddContent(35, L.T("The Agent is free and needs no key. After installing, open the Agent UI (http://localhost:8730) and complete 3 steps: connect the database → choose what to share → pair.",
                                   "Agent miễn phí, không cần key. Cài xong mở giao diện Agent (http://localhost:8730) làm 3 bước: kết nối CSDL → phạm vi chia sẻ → ghép cặp."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n");

        // Step 2: pair.
        builder.OpenElement(37, "section");
        builder.AddAttribute(38, "class", "card");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card-title");
        builder.AddAttribute(41, "style", "margin-bottom:12px");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "tile tone-blue");
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Name", "link");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(46, "h2");
        builder.AddContent(47, L.T("2. Pair", "2. Ghép cặp"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n    ");

        // Mode selector.
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "row");
        builder.AddAttribute(51, "role", "tablist");
        builder.AddAttribute(52, "aria-label", L.T("Connection mode", "Cách nối"));
        builder.AddAttribute(53, "style", "margin-bottom:16px");

        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "class", "btn " + (tab == 0 ? "sel" : ""));
        builder.AddAttribute(57, "role", "tab");
        builder.AddAttribute(58, "aria-selected", tab == 0 ? "true" : "false");
        // Each tab button only assigns tab. The callback is created with this as its receiver, so
        // Blazor re-renders the page after the click, and the sel class and aria-selected follow
        // the new value. The mode 0 button stays clickable and only shows an information note.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { tab = 0; }));
        builder.AddContent(60, L.T("Same account (coming soon)", "Cùng tài khoản (sắp có)"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n        ");

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "btn " + (tab == 1 ? "sel" : ""));
        builder.AddAttribute(65, "role", "tab");
        builder.AddAttribute(66, "aria-selected", tab == 1 ? "true" : "false");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { tab = 1; }));
        builder.AddContent(68, L.T("Agent calls the Center (mode 1)", "Agent gọi tới Center (cách 1)"));
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n        ");

        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "btn " + (tab == 2 ? "sel" : ""));
        builder.AddAttribute(73, "role", "tab");
        builder.AddAttribute(74, "aria-selected", tab == 2 ? "true" : "false");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { tab = 2; }));
        builder.AddContent(76, L.T("Center calls the Agent (mode 2)", "Center gọi vào Agent (cách 2)"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n\n    ");

        // The diagram gets the mode and two ports. CenterPort comes from Rt.Config.AgentPort, the
        // same port that AgentFacingAddress appends and that the no-address warning names.
        // AgentPort is a fixed 8731, matching the mode 2 address placeholder.
        builder.OpenComponent<PairDiagram>(78);
        builder.AddComponentParameter(79, "Mode", tab);
        builder.AddComponentParameter(80, "CenterPort", Rt.Config.AgentPort);
        builder.AddComponentParameter(81, "AgentPort", 8731);
        builder.CloseComponent();

        if (tab == 0)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "note info");
            builder.AddAttribute(84, "style", "margin-top:16px");
            builder.OpenComponent<Icon>(85);
            builder.AddComponentParameter(86, "Name", "info");
            builder.CloseComponent();
            builder.OpenElement(87, "div");
            builder.AddContent(88, L.T("This mode needs the LanmeLia relay service, which comes in version 1.2. For now use mode 1 or mode 2.",
                                       "Cách này cần dịch vụ relay của LanmeLia, có ở bản 1.2. Hiện tại anh/chị dùng cách 1 hoặc cách 2."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (tab == 1)
        {
            // Mode 1 needs a public address. If it is blank or whitespace, only the warning with
            // its Settings link is shown, and the address, code panel and New code button are not
            // rendered.
            if (string.IsNullOrWhiteSpace(Rt.Config.PublicAddress))
            {
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "note warn");
                builder.OpenComponent<Icon>(91);
                builder.AddComponentParameter(92, "Name", "warning");
                builder.CloseComponent();
                builder.OpenElement(93, "div");
                builder.AddContent(94, L.T("This Center has no fixed address, so Agents cannot reach it. Go to", "Center này chưa khai địa chỉ cố định nên Agent không gọi tới được. Vào"));
                builder.AddContent(95, " ");
                builder.OpenElement(96, "a");
                builder.AddAttribute(97, "href", "settings");
                builder.AddContent(98, L.T("Settings", "Cài đặt"));
                builder.CloseElement();
                builder.AddContent(99, " ");
                builder.AddContent(100, L.F("to enter an address (e.g. backup.company.com) and open port {0}, or use mode 2.",
                                            "nhập địa chỉ (vd. backup.congty.vn) và mở cổng {0}, hoặc dùng cách 2.", Rt.Config.AgentPort));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "muted");
                builder.AddContent(103, L.T("On the Agent, open “3. Pair with Center” → Mode 1 and enter:", "Trên Agent, mục “3. Ghép cặp Center” → Cách 1, nhập:"));
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n            ");

                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "grid");
                builder.AddAttribute(107, "style", "margin:14px 0");

                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "panel");
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "sub");
                builder.AddContent(112, L.T("Center address", "Địa chỉ Center"));
                builder.CloseElement();
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "code");
                builder.AddAttribute(115, "style", "font-size:18px;font-weight:700;word-break:break-all");
                builder.AddContent(116, AgentFacingAddress);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(117, "\n                ");

                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "panel");
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "sub");
                builder.AddContent(122, L.T("Pairing code", "Mã ghép cặp"));
                builder.CloseElement();
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "big-code");
                // Rt.ActiveCode is formatted only while Rt.CodeValid holds; otherwise a dash is
                // shown and the expiry line below is left out.
                builder.AddContent(125, Rt.CodeValid ? LanmeLia.Core.Security.Pairing.Format(Rt.ActiveCode) : "—");
                builder.CloseElement();
                if (Rt.CodeValid)
                {
                    builder.OpenElement(126, "div");
                    builder.AddAttribute(127, "class", "sub");
                    builder.AddContent(128, L.F("Expires at {0}", "Hết hạn lúc {0}", Fmt.Hm(Rt.ActiveCodeExpires)));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n            ");

                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "type", "button");
                builder.AddAttribute(132, "class", "btn primary");
                // Blazor drops a boolean attribute rendered with false, so the button is enabled
                // exactly when CanAddAgent is true.
                builder.AddAttribute(133, "disabled", !License.CanAddAgent);
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewCode));
                builder.OpenComponent<Icon>(135);
                builder.AddComponentParameter(136, "Name", "refresh");
                builder.AddComponentParameter(137, "Size", 18);
                builder.CloseComponent();
                // The label switches on Rt.CodeValid. With a live code, the same click replaces it
                // with a new one.
                builder.AddContent(138, Rt.CodeValid ? L.T("New code", "Tạo mã mới") : L.T("Create pairing code", "Tạo mã ghép cặp"));
                builder.CloseElement();

                // A recent pairing (within the last half hour) gets a short notice with a link to the Agent.
                var last = Pairing.LastPaired;
                // Pairing.LastPaired is a nullable tuple. Item1 is shown as the agent's label,
                // Item3 is the pairing time, and Item4 is the agent id used for the lookup and the
                // link. Age is measured against DateTime.Now, so a pairing at 10:00 keeps the
                // notice until just before 10:30, and it disappears on the first render after
                // that.
                if (last.HasValue && (DateTime.Now - last.Value.Item3).TotalMinutes < 30d)
                {
                    var paired = last.Value;
                    builder.OpenElement(139, "div");
                    builder.AddAttribute(140, "class", "note ok");
                    builder.AddAttribute(141, "style", "margin-top:12px");
                    builder.AddAttribute(142, "role", "status");
                    builder.OpenComponent<Icon>(143);
                    builder.AddComponentParameter(144, "Name", "check");
                    builder.CloseComponent();
                    builder.OpenElement(145, "div");
                    builder.AddContent(146, L.F("Agent {0} paired at {1}.", "Agent {0} vừa ghép lúc {1}.", paired.Item1, Fmt.Hm(paired.Item3)));
                    builder.AddContent(147, " ");
                    var agent = Rt.GetAgent(paired.Item4);
                    // Rt.GetAgent may return null, and then no hint is added. The hint appears
                    // only while that agent is still unconfirmed, pointing at the ConfirmPairing
                    // blocks rendered at the top.
                    builder.AddContent(148, agent != null && !agent.Confirmed ? L.T("Confirm its code at the top of this page.", "Hãy xác nhận mã ở đầu trang này.") : "");
                    builder.AddContent(149, " ");
                    builder.OpenElement(150, "a");
                    builder.AddAttribute(151, "href", "agents/" + paired.Item4);
                    builder.AddContent(152, L.T("Open the Agent", "Mở trang Agent"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        else
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "muted");
            builder.AddAttribute(155, "style", "margin-bottom:12px");
            builder.AddContent(156, L.T("On the Agent, enable “Allow the Center to connect in”, create a code, then enter the address and code here.",
                                        "Trên Agent bật “Cho phép Center kết nối vào”, tạo mã, rồi nhập địa chỉ và mã vào đây."));
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n        ");

            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "form");

            builder.OpenElement(160, "div");
            builder.OpenElement(161, "label");
            builder.AddAttribute(162, "class", "lbl");
            builder.AddAttribute(163, "for", "au");
            builder.AddContent(164, L.T("Agent address", "Địa chỉ Agent"));
            builder.CloseElement();
            builder.OpenElement(165, "input");
            builder.AddAttribute(166, "id", "au");
            builder.AddAttribute(167, "class", "inp");
            builder.AddAttribute(168, "placeholder", "10.0.0.5:8731");
            // BindConverter, the CreateBinder onchange handler and SetUpdatesAttributeName
            // together form a two-way binding. The field updates when the input fires change, not
            // on each keystroke, and the renderer knows this handler owns the value attribute.
            builder.AddAttribute(169, "value", BindConverter.FormatValue(agentUrl));
            builder.AddAttribute(170, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => agentUrl = value, agentUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n            ");

            builder.OpenElement(172, "div");
            builder.OpenElement(173, "label");
            builder.AddAttribute(174, "class", "lbl");
            builder.AddAttribute(175, "for", "ac");
            builder.AddContent(176, L.T("Code shown on the Agent", "Mã trên Agent"));
            builder.CloseElement();
            builder.OpenElement(177, "input");
            builder.AddAttribute(178, "id", "ac");
            builder.AddAttribute(179, "class", "inp code");
            builder.AddAttribute(180, "placeholder", "XXXX-XXXX");
            builder.AddAttribute(181, "value", BindConverter.FormatValue(code));
            builder.AddAttribute(182, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => code = value, code));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n        ");

            builder.OpenElement(184, "button");
            builder.AddAttribute(185, "type", "button");
            builder.AddAttribute(186, "class", "btn primary");
            builder.AddAttribute(187, "style", "margin-top:14px");
            // Disabled while a pairing roundtrip runs or when no Agent slot is free.
            builder.AddAttribute(188, "disabled", working || !License.CanAddAgent);
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PairAsync));
            builder.OpenComponent<Icon>(190);
            builder.AddComponentParameter(191, "Name", "link");
            builder.AddComponentParameter(192, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(193, L.T("Pair", "Ghép cặp"));
            builder.CloseElement();

            // Only mode 2 shows result, and the field survives tab switches, so a note from an
            // earlier attempt reappears when the user comes back to this tab.
            if (result != null)
            {
                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "note " + (resultOk ? "ok" : "err"));
                builder.AddAttribute(196, "style", "margin-top:12px");
                builder.AddAttribute(197, "role", "status");
                builder.OpenComponent<Icon>(198);
                builder.AddComponentParameter(199, "Name", resultOk ? "check" : "x-circle");
                builder.CloseComponent();
                builder.OpenElement(200, "div");
                // MarkupString inserts result as raw HTML, which is what lets the success message
                // carry its bold code and its link.
                builder.AddContent(201, new MarkupString(result));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // Closes the step 2 section opened before the mode selector. Every mode branch above must
        // leave its own elements balanced for this to close the right one.
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Mode 1 can't work without a public address, so the page opens on mode 2 instead. The
        // user may still switch tabs, and mode 1 then shows its warning.
        if (string.IsNullOrWhiteSpace(Rt.Config.PublicAddress)) tab = 2;
    }

    /// <summary>What the Agent should be given as this Center's address. PublicAddress may be just a hostname;
    /// the Agent needs host:port, so the configured AgentPort is appended when no port is present.</summary>
    private string AgentFacingAddress
    {
        // Only read from the mode 1 branch after PublicAddress was found non-blank, so Trim runs
        // on a real string there. Any colon counts as a port. For example, with AgentPort 8720,
        // "srv" becomes "srv:8720", while "srv:9000" is returned unchanged.
        get
        {
            var a = Rt.Config.PublicAddress.Trim();
            return a.Contains(':') ? a : $"{a}:{Rt.Config.AgentPort}";
        }
    }

    private void NewCode()
    {
        // NewPairCode has to run before the toast reads Rt.ActiveCodeExpires, so the time shown is
        // the new code's expiry. The method is wired only to the mode 1 button, which is disabled
        // when no slot is free.
        Rt.NewPairCode();
        Ui.Toast("ok", L.T("New pairing code created", "Đã tạo mã ghép cặp mới"),
            L.F("Valid until {0}. Enter it on the Agent.", "Hiệu lực tới {0}. Nhập mã này trên Agent.", Fmt.Hm(Rt.ActiveCodeExpires)));
    }

    private async Task PairAsync()
    {
        // Clearing result first removes the previous note, so an early return for missing input
        // leaves no stale message under the button.
        result = null;
        var normalized = LanmeLia.Core.Security.Pairing.Normalize(code);
        // The length test runs on the normalized code, not on the raw text. A blank address or any
        // other length stops here with a toast, before working is set, so bad input never leaves
        // the button disabled.
        if (string.IsNullOrWhiteSpace(agentUrl) || normalized.Length != 8)
        {
            Ui.Toast("warn", L.T("Missing information", "Thiếu thông tin"), L.T("Enter the Agent address and the 8-character code", "Nhập địa chỉ Agent và mã 8 ký tự"));
            return;
        }
        working = true;
        // Captured by the lambda below. It stays null unless the success branch runs, and that
        // alone decides the navigation after Ui.Run returns.
        string newId = null;
        // Ui.Run receives the Spec texts and the lambda. The Result the lambda returns carries the
        // failure or success title and text, while resultOk, result and newId are filled as side
        // effects that the page reads after the await.
        await Ui.Run(new UiFeedback.Spec { SkipConfirm = true, Icon = "link", AutoCloseMs = 2500,
            WorkingText = L.F("Connecting to {0}…", "Đang kết nối tới {0}…", agentUrl.Trim()),
            WorkingNote = L.T("Exchanging keys with the Agent. This usually takes a few seconds.", "Đang trao đổi khoá với Agent, thường mất vài giây."),
        }, async () =>
        {
            // The msg field means two things: on failure it is the error text, and on success it
            // is the confirmation code.
            var (ok, msg, agentId) = await Pairing.PairWithAgentAsync(agentUrl, normalized);
            resultOk = ok;
            if (!ok)
            {
                // Encoded because result is later rendered as raw markup.
                result = WebUtility.HtmlEncode(msg);   // shown in the status note under the Pair button
                return UiFeedback.Result.Fail(L.T("Pairing failed", "Ghép cặp không thành công"), msg);
            }
            // On success the message is the confirmation code; the Agent shows the same one.
            newId = agentId;
            // Both msg and agentId are encoded before going into the HTML template, because the
            // template itself has to stay raw for the bold code and the link.
            result = L.F("Paired. Confirmation code <b class=\"code\">{0}</b> — it must match the code on the Agent. <a href=\"agents/{1}\">Choose databases and schedule for this Agent</a>",
                         "Đã ghép. Mã xác nhận <b class=\"code\">{0}</b> — phải giống mã trên Agent. <a href=\"agents/{1}\">Chọn DB và lịch cho Agent này</a>",
                         WebUtility.HtmlEncode(msg), WebUtility.HtmlEncode(agentId));
            return UiFeedback.Result.Success(L.T("Keys exchanged — one step left", "Đã trao đổi khoá — còn một bước"),
                                             L.F("Confirmation code {0}. Check that the Agent shows the same code, then confirm on the next page.", "Mã xác nhận {0}. Kiểm tra Agent hiện đúng mã này rồi bấm xác nhận ở trang kế tiếp.", msg));
        });
        // Reset after Ui.Run returns, so the next render enables Pair again.
        working = false;
        if (newId != null)
        {
            // Go straight to the Agent's page, where the pairing is confirmed.
            Nav.NavigateTo($"agents/{newId}");
        }
    }
}

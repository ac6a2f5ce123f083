/*
 * Renders the license page: a header with today's date and the days left, then either a
 * trial-start card (unregistered) or an expiry alert (expired), a warning for any stored last
 * message, three KPI tiles, a details table, a serial-key activation form and a fixed price table.
 * StartTrial and Activate call LicenseService and report through UiFeedback.Run. Both set the
 * working flag, which disables both buttons while either one runs. Activate also stores its
 * outcome in ok and msg, so the form can show an inline status note after the dialog. All license
 * data is read again from LicenseService and Rt.Config on every render, so the page's fields hold
 * only form state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

[Route("/license")]
public class License : LiveComponent
{
    /// <summary>
    /// Supplies every license fact the page shows (Unregistered, Expired, IsTrial, Slots,
    /// ExpiresAt, DaysLeft, MachineId) and the trial and activation calls.
    /// </summary>
    [Inject] LicenseService Lic { get; set; } = default!;
    [Inject] UiFeedback Ui { get; set; } = default!;

    /// <summary>
    /// True while StartTrial or Activate is awaiting. It feeds the disabled attribute of both
    /// buttons, so neither action can be started again from this page until the running one
    /// finishes.
    /// </summary>
    bool working;
    /// <summary>
    /// Outcome of the last activation. It matters only while msg is non-null, and it picks the
    /// ok/err style and the icon of the status note.
    /// </summary>
    bool ok;
    /// <summary>
    /// Message from the last activation. While it is null the status note is hidden, and Activate
    /// resets it to null before each attempt.
    /// </summary>
    string? msg;
    /// <summary>
    /// Text of the serial-key input. It starts empty and is passed to ActivateAsync exactly as
    /// typed.
    /// </summary>
    string key = "";

    /// <summary>
    /// Unregistered is tested before Expired, so an unregistered install sees only the trial card
    /// and never the expired alert. The LastMessage warning, the KPIs and the cards below are
    /// rendered in every state.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "head");
__builder.OpenElement(2, "div");
__builder.OpenElement(3, "h1");
__builder.AddContent(4, L.T("License", "Giấy phép"));
__builder.CloseElement();
__builder.AddMarkupContent(5, "\n        ");
__builder.OpenElement(6, "div");
__builder.AddAttribute(7, "class", "desc");
__builder.AddContent(8, L.F("Today {0}", "Hôm nay {0}", Fmt.D(DateTime.Now)));
// A null DaysLeft appends nothing. A negative count is clamped, so 3 days past expiry reads "0
// day(s) left" rather than -3.
__builder.AddContent(9, 
            Lic.DaysLeft is {} d ? L.F(" · {0} day(s) left", " · còn {0} ngày", Math.Max(0, d)) : ""
        );
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
if (Lic.Unregistered)
        {
__builder.OpenElement(10, "section");
__builder.AddAttribute(11, "class", "card stack");
__builder.AddAttribute(12, "style", "border:2px solid var(--blue)");
__builder.OpenElement(13, "h2");
__builder.AddAttribute(14, "style", "margin:0");
__builder.AddContent(15, L.T("Start the 30-day trial", "Bắt đầu dùng thử 30 ngày"));
__builder.CloseElement();
__builder.AddMarkupContent(16, "\n        ");
__builder.OpenElement(17, "div");
__builder.AddAttribute(18, "class", "muted");
__builder.AddAttribute(19, "style", "font-size:14px");
__builder.AddContent(20, L.T("The trial (1 Agent) is registered once on lanmelia.com for this machine, so the Center needs internet access the first time. No payment details are needed.", "Bản dùng thử (1 Agent) được đăng ký một lần trên lanmelia.com cho máy này, nên lần đầu Center cần có mạng. Không cần thông tin thanh toán."));
__builder.CloseElement();
__builder.AddMarkupContent(21, "\n        ");
__builder.OpenElement(22, "div");
__builder.OpenElement(23, "label");
__builder.AddAttribute(24, "class", "lbl");
__builder.AddAttribute(25, "for", "te");
__builder.AddContent(26, L.T("Email (optional — for expiry reminders)", "Email (không bắt buộc — để nhận nhắc hết hạn)"));
__builder.CloseElement();
__builder.OpenElement(27, "input");
__builder.AddAttribute(28, "id", "te");
__builder.AddAttribute(29, "class", "inp");
__builder.AddAttribute(30, "type", "email");
__builder.AddAttribute(31, "style", "max-width:420px");
__builder.AddAttribute(32, "placeholder", "you@company.com");
__builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                                Rt.Config.License.Email));
// The typed email is written straight into Rt.Config.License.Email on the change event.
// StartTrialAsync takes no arguments, so this config value is the only way the email gets from
// this page to the trial registration.
__builder.AddAttribute(34, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Rt.Config.License.Email = __value, Rt.Config.License.Email));
__builder.SetUpdatesAttributeName("value");
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(35, "\n        ");
__builder.OpenElement(36, "div");
__builder.OpenElement(37, "button");
__builder.AddAttribute(38, "type", "button");
__builder.AddAttribute(39, "class", "btn primary");
__builder.AddAttribute(40, "disabled", working);
__builder.AddAttribute(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StartTrial));
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(42);
__builder.AddComponentParameter(43, "Name", "play");
__builder.AddComponentParameter(44, "Size", 18);
__builder.CloseComponent();
__builder.AddContent(45, L.T("Start trial", "Bắt đầu dùng thử"));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
        }
        else if (Lic.Expired)
        {
__builder.OpenElement(46, "div");
__builder.AddAttribute(47, "class", "note err");
__builder.AddAttribute(48, "role", "alert");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(49);
__builder.AddComponentParameter(50, "Name", "lock");
__builder.CloseComponent();
__builder.OpenElement(51, "div");
// The wording depends on IsTrial. The activation form further down stays enabled in this state, so
// a new key can still be entered.
__builder.AddContent(52, 
                    Lic.IsTrial
                        ? L.T("The trial has expired", "Bản dùng thử đã hết hạn")
                        : L.T("The license has expired", "Giấy phép đã hết hạn")
                );
__builder.AddMarkupContent(53, " — ");
__builder.AddContent(54, L.T("the Center has stopped accepting backups. Backup files on disk are not locked: you can still restore them manually by following the guide on the website. Enter a new key to continue.", "Center tạm ngừng nhận backup. Các file backup trên đĩa không bị khoá: vẫn tự khôi phục bằng tay được theo hướng dẫn trên website. Nhập key mới để dùng tiếp."));
__builder.CloseElement();
__builder.CloseElement();
        }

        // Shown whenever the stored LastMessage is non-empty, whatever the registration or expiry
        // state.
        if (Rt.Config.License.LastMessage.Length > 0)
        {
__builder.OpenElement(55, "div");
__builder.AddAttribute(56, "class", "note warn");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(57);
__builder.AddComponentParameter(58, "Name", "warning");
__builder.CloseComponent();
__builder.OpenElement(59, "div");
__builder.AddContent(60, Rt.Config.License.LastMessage);
__builder.CloseElement();
__builder.CloseElement();
        }
__builder.OpenElement(61, "div");
__builder.AddAttribute(62, "class", "kpis");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(63);
__builder.AddComponentParameter(64, "Icon", "key");
__builder.AddComponentParameter(65, "Tone", "blue");
__builder.AddComponentParameter(66, "Label", (string)(L.T("Plan", "Loại")));
__builder.AddComponentParameter(67, "Value", (string)(Lic.IsTrial ? L.T("1-month trial", "Dùng thử 1 tháng") : L.T("Purchased", "Đã mua")));
__builder.AddComponentParameter(68, "ValueClass", "md");
__builder.CloseComponent();
__builder.AddMarkupContent(69, "\n    ");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(70);
__builder.AddComponentParameter(71, "Icon", "server");
__builder.AddComponentParameter(72, "Tone", "green");
__builder.AddComponentParameter(73, "Label", (string)(L.T("Agent slots", "Suất Agent")));
// Agents currently known against the licensed slots, for example "3 / 5".
__builder.AddComponentParameter(74, "Value", (string)($"{Rt.Agents.Count} / {Lic.Slots}"));
__builder.AddComponentParameter(75, "ValueClass", "md");
__builder.AddComponentParameter(76, "Note", (string)(L.T("Includes the Center's own slot", "Đã gồm 1 suất của Center")));
__builder.AddAttribute(77, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenComponent<LanmeLia.Center.Components.Ui.ProgressBar>(78);
// Percent of slots in use: 3 agents with 5 slots gives 100.0 * 3 / 5 = 60. The Slots <= 0 guard
// returns 0 instead of dividing by zero, which in double arithmetic would produce infinity or NaN.
__builder2.AddComponentParameter(79, "Value", Lic.Slots <= 0 ? 0 : 100.0 * Rt.Agents.Count / Lic.Slots);
__builder2.AddComponentParameter(80, "Tone", "green");
__builder2.AddComponentParameter(81, "ShowPercent", false);
__builder2.AddComponentParameter(82, "AriaLabel", (string)(L.T("Agent slots used", "Suất Agent đã dùng")));
__builder2.CloseComponent();
}));
__builder.CloseComponent();
__builder.AddMarkupContent(83, "\n    ");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Kpi>(84);
__builder.AddComponentParameter(85, "Icon", "calendar");
// Red once the license has expired, amber otherwise.
__builder.AddComponentParameter(86, "Tone", Lic.Expired ? "red" : "amber");
__builder.AddComponentParameter(87, "Label", (string)(L.T("Expires", "Hết hạn")));
__builder.AddComponentParameter(88, "Value", (string)(Fmt.D(Lic.ExpiresAt)));
__builder.AddComponentParameter(89, "ValueClass", "md");
__builder.CloseComponent();
__builder.CloseElement();
__builder.AddMarkupContent(90, "\n\n");
__builder.OpenElement(91, "div");
__builder.AddAttribute(92, "class", "grid2");
__builder.OpenElement(93, "section");
__builder.AddAttribute(94, "class", "card");
__builder.OpenElement(95, "h2");
__builder.AddContent(96, L.T("Current license", "Giấy phép hiện tại"));
__builder.CloseElement();
__builder.AddMarkupContent(97, "\n        ");
__builder.OpenElement(98, "table");
__builder.AddAttribute(99, "class", "t compact kv");
__builder.OpenElement(100, "tr");
__builder.OpenElement(101, "td");
__builder.AddContent(102, L.T("Type", "Loại"));
__builder.CloseElement();
__builder.OpenElement(103, "td");
__builder.OpenElement(104, "b");
__builder.AddContent(105, Lic.IsTrial ? L.T("1-month trial", "Dùng thử 1 tháng") : L.T("Purchased", "Đã mua"));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(106, "\n            ");
__builder.OpenElement(107, "tr");
__builder.AddMarkupContent(108, "<td>Serial Key</td>");
__builder.OpenElement(109, "td");
__builder.AddAttribute(110, "class", "code");
// A trial has no key to show, so a dash takes its place. A purchased license shows the configured
// key through Mask.
__builder.AddContent(111, Lic.IsTrial ? "—" : Mask(Rt.Config.License.Key));
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(112, "\n            ");
__builder.OpenElement(113, "tr");
__builder.OpenElement(114, "td");
__builder.AddContent(115, L.T("Agent slots", "Suất Agent"));
__builder.CloseElement();
__builder.OpenElement(116, "td");
__builder.AddContent(117, L.F("{0} (includes the Center's slot) · {1} in use", "{0} (đã gồm 1 suất của Center) · đang dùng {1}", Lic.Slots, Rt.Agents.Count));
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(118, "\n            ");
__builder.OpenElement(119, "tr");
__builder.OpenElement(120, "td");
__builder.AddContent(121, L.T("Expires", "Hết hạn"));
__builder.CloseElement();
__builder.OpenElement(122, "td");
__builder.OpenElement(123, "b");
__builder.AddContent(124, Fmt.D(Lic.ExpiresAt));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(125, "\n            ");
__builder.OpenElement(126, "tr");
__builder.OpenElement(127, "td");
__builder.AddContent(128, L.T("Center machine ID", "Mã máy Center"));
__builder.CloseElement();
__builder.OpenElement(129, "td");
__builder.AddAttribute(130, "class", "code");
// break-all lets the machine ID wrap at any character instead of overflowing the card.
__builder.AddAttribute(131, "style", "word-break:break-all");
__builder.AddContent(132, Lic.MachineId);
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(133, "\n\n    ");
__builder.OpenElement(134, "section");
__builder.AddAttribute(135, "class", "card stack");
__builder.OpenElement(136, "h2");
__builder.AddAttribute(137, "style", "margin:0");
__builder.AddContent(138, L.T("Enter Serial Key", "Nhập Serial Key"));
__builder.CloseElement();
__builder.AddMarkupContent(139, "\n        ");
__builder.OpenElement(140, "div");
__builder.AddAttribute(141, "class", "muted");
__builder.AddAttribute(142, "style", "font-size:13px");
__builder.AddContent(143, L.T("Buy on the LanmeLia website (PayPal); the key is sent by email. The first activation needs internet access; after that the Center keeps working even offline or if the LanmeLia server is down.", "Mua trên website LanmeLia (thanh toán PayPal), key gửi qua email. Lần kích hoạt đầu cần có mạng; sau đó mất mạng hoặc server LanmeLia ngừng hoạt động thì Center vẫn chạy bình thường."));
__builder.CloseElement();
__builder.AddMarkupContent(144, "\n        ");
__builder.AddMarkupContent(145, "<label class=\"sr-only\" for=\"lk\">Serial Key</label>\n        ");
__builder.OpenElement(146, "input");
__builder.AddAttribute(147, "id", "lk");
__builder.AddAttribute(148, "class", "inp code");
__builder.AddAttribute(149, "placeholder", "SB-XXXX-XXXX-XXXX-XXXX");
__builder.AddAttribute(150, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
            key));
// key is updated only on the input's change event, not on every keystroke.
__builder.AddAttribute(151, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => key = __value, key));
__builder.SetUpdatesAttributeName("value");
__builder.CloseElement();
__builder.AddMarkupContent(152, "\n        ");
__builder.OpenElement(153, "div");
__builder.OpenElement(154, "button");
__builder.AddAttribute(155, "type", "button");
__builder.AddAttribute(156, "class", "btn primary");
__builder.AddAttribute(157, "disabled", working);
__builder.AddAttribute(158, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Activate));
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(159);
__builder.AddComponentParameter(160, "Name", "key");
__builder.AddComponentParameter(161, "Size", 18);
__builder.CloseComponent();
__builder.AddContent(162, L.T("Activate", "Kích hoạt"));
__builder.CloseElement();
__builder.CloseElement();

        // Appears only after Activate has set msg. StartTrial never writes msg, so trial results
        // appear only in the UiFeedback dialog.
        if (msg is not null)
        {
__builder.OpenElement(163, "div");
__builder.AddAttribute(164, "class", "note " + (ok ? "ok" : "err"));
__builder.AddAttribute(165, "role", "status");
__builder.OpenComponent<LanmeLia.Center.Components.Ui.Icon>(166);
__builder.AddComponentParameter(167, "Name", (string)(ok ? "check" : "x-circle"));
__builder.CloseComponent();
__builder.OpenElement(168, "div");
__builder.AddContent(169, msg);
__builder.CloseElement();
__builder.CloseElement();
        }
__builder.CloseElement();
__builder.AddMarkupContent(170, "\n\n    ");
__builder.OpenElement(171, "section");
__builder.AddAttribute(172, "class", "card");
__builder.OpenElement(173, "h2");
__builder.AddContent(174, L.T("Pricing", "Bảng giá"));
__builder.CloseElement();
__builder.AddMarkupContent(175, "\n        ");
__builder.OpenElement(176, "div");
__builder.AddAttribute(177, "class", "tbl-wrap");
__builder.OpenElement(178, "table");
__builder.AddAttribute(179, "class", "t compact price");
__builder.OpenElement(180, "thead");
__builder.OpenElement(181, "tr");
__builder.AddMarkupContent(182, "<th></th>");
__builder.OpenElement(183, "th");
__builder.AddContent(184, L.T("1 year", "1 năm"));
__builder.CloseElement();
__builder.OpenElement(185, "th");
__builder.AddContent(186, L.T("2 years", "2 năm"));
__builder.CloseElement();
__builder.OpenElement(187, "th");
__builder.AddContent(188, L.T("3 years", "3 năm"));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(189, "\n                ");
__builder.OpenElement(190, "tr");
__builder.OpenElement(191, "td");
__builder.AddContent(192, L.T("Center (includes 1 Agent)", "Center (gồm 1 Agent)"));
__builder.CloseElement();
// Prices are fixed markup and are not read from any service, so changing them means editing these
// cells.
__builder.AddMarkupContent(193, "<td>50 USD</td>");
__builder.AddMarkupContent(194, "<td>80 USD</td>");
__builder.AddMarkupContent(195, "<td>120 USD</td>");
__builder.CloseElement();
__builder.AddMarkupContent(196, "\n                ");
__builder.OpenElement(197, "tr");
__builder.OpenElement(198, "td");
__builder.AddContent(199, L.T("Each extra Agent slot", "Mỗi suất Agent thêm"));
__builder.CloseElement();
__builder.AddMarkupContent(200, "<td>30 USD</td>");
__builder.AddMarkupContent(201, "<td>60 USD</td>");
__builder.AddMarkupContent(202, "<td>90 USD</td>");
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(203, "\n        ");
__builder.OpenElement(204, "div");
__builder.AddAttribute(205, "class", "sub");
__builder.AddAttribute(206, "style", "margin-top:8px;font-size:13px");
__builder.AddContent(207, L.T("Adding slots mid-term: either extend the whole license to a full year, or pay only for the remaining months. The purchase page shows the price of both options.", "Mua thêm suất giữa kỳ: chọn gia hạn đồng bộ cả license lên đủ 1 năm, hoặc chỉ trả phần tháng còn lại. Trang mua hiện số tiền của cả hai cách để chọn."));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
    }

    /// <summary>
    /// Keeps the first 7 and last 4 characters and fills the middle with bullets, which keeps the
    /// length for keys of 11 or more characters. For example, "SB-ABCD-EFGH-IJKL-MNOP" (22 chars)
    /// becomes "SB-ABCD" + 11 bullets + "MNOP". Keys of 8 characters or fewer are returned
    /// unchanged.
    /// </summary>
    static string Mask(string k) =>
        k.Length > 8 ? k[..7] + new string('•', Math.Max(0, k.Length - 11)) + k[^4..] : k;

    /// <summary>
    /// The callback turns the (success, message) tuple from StartTrialAsync into a Success or Fail
    /// result, passing the service's message as the detail text.
    /// </summary>
    async Task StartTrial()
    {
        working = true;
        await Ui.Run(new UiFeedback.Spec
        {
            SkipConfirm = true,
            Icon = "play",
            AutoCloseMs = 0,
            WorkingText = L.T("Registering the trial with lanmelia.com…",
                              "Đang đăng ký dùng thử với lanmelia.com…")
        }, async () =>
        {
            var (good, message) = await Lic.StartTrialAsync();
            return good
                ? UiFeedback.Result.Success(L.T("Trial started", "Đã bắt đầu dùng thử"), message)
                : UiFeedback.Result.Fail(
                    L.T("Could not start the trial", "Chưa bắt đầu dùng thử được"), message);
        });
        // Reset after Run completes, which re-enables both buttons on the next render.
        working = false;
    }

    async Task Activate()
    {
        working = true;
        // Cleared first so the previous attempt's note disappears while this one runs.
        msg = null;
        await Ui.Run(new UiFeedback.Spec
        {
            SkipConfirm = true,
            Icon = "key",
            AutoCloseMs = 0,
            WorkingText = L.T("Activating with lanmelia.com…",
                              "Đang kích hoạt với lanmelia.com…")
        }, async () =>
        {
            (ok, msg) = await Lic.ActivateAsync(key);
            // ok and msg have just been assigned from ActivateAsync by deconstructing into the
            // fields themselves. The same outcome therefore feeds both the dialog result and the
            // inline status note rendered afterwards.
            return ok
                ? UiFeedback.Result.Success(
                    L.T("License activated", "Đã kích hoạt giấy phép"), msg)
                : UiFeedback.Result.Fail(
                    L.T("Activation failed", "Kích hoạt không thành công"), msg);
        });
        working = false;
    }
}

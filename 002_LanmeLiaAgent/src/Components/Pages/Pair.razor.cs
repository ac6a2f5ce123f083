/*
 * Renders the agent's pairing page and carries out its actions, picking one of three views from
 * the Center entry in the saved config (Rt.Config.Center): a pending-confirmation alert, a paired
 * status card, or the forms for a new pairing. Buttons call the injected PairingService to pair,
 * confirm or unpair, and call Rt, reached through the base class, to issue codes or save config.
 * Fields hold form input and UI flags between renders. OnInitialized copies the saved inbound
 * settings into local fields, and every render compares those fields with the config to decide
 * whether to offer a save-and-restart button.
 */
using LanmeLia.Agent.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

/// <summary>The Pair page.</summary>
[Route("/pair")]
public class Pair : LiveComponent
{
    /// <summary>
    /// Injected service behind the pair, confirm and unpair buttons. Inside this class the bare
    /// name Pairing means this property, so the static helpers in LanmeLia.Core.Security.Pairing
    /// are always written with their full namespace.
    /// </summary>
    [Inject] private PairingService Pairing { get; set; } = null!;
    /// <summary>
    /// Bound to the Center address input. It is updated on the input's change event, not on each
    /// keystroke, and PairAsync treats blank or whitespace as missing.
    /// </summary>
    private string centerUrl = "";
    /// <summary>
    /// Raw pairing code as typed. PairAsync normalizes it before checking its length and again
    /// before sending it.
    /// </summary>
    private string code = "";
    /// <summary>
    /// True while PairAsync is running. It disables the Pair button so a second click can't start a
    /// parallel pairing.
    /// </summary>
    private bool working;
    /// <summary>
    /// Picks the ok or err styling and icon for the result note. It only has meaning while result
    /// is non-null.
    /// </summary>
    private bool resultOk;
    /// <summary>
    /// First step of the two-step unpair in the paired view. The Unpair button sets it, and Cancel
    /// and Unpair both clear it.
    /// </summary>
    private bool confirmUnpair;

    // Inbound-listen setting is edited locally until the admin saves, so a half-filled port or a
    // checkbox flip never restarts the agent prematurely.
    private bool allowInbound;
    /// <summary>
    /// Local copy of the listen port, bound to the number input with the invariant culture. It is
    /// compared with Rt.Config.InboundPort on every render and only written back by
    /// SaveInboundAndRestart.
    /// </summary>
    private int inboundPort;
    /// <summary>
    /// Message from the last pairing attempt, or null to hide the note. PairAsync clears it at the
    /// start of each attempt.
    /// </summary>
    private string? result;

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. The integer passed to each call marks a
    /// fixed position in this method that Blazor's diffing uses to match old and new output, so
    /// each must stay unique and in ascending order. Reusing a number, or reordering them when
    /// editing, can make updates patch the wrong element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
            // Page header, shown in all three views. It closes fully before the branching below.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "head");
            __builder.OpenElement(2, "div");

            __builder.OpenElement(3, "h1");
            __builder.AddContent(4, LanmeLia.Core.Services.L.T("3. Pair with Center", "3. Ghép cặp Center"));
            __builder.CloseElement();

            __builder.AddMarkupContent(5, "\n        ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "desc");
            __builder.AddContent(8, LanmeLia.Core.Services.L.T("Once paired, the Center sends the schedule down and the Agent runs it on its own — even when the Center is turned off.", "Ghép xong, Center gửi lịch xuống và Agent tự chạy — kể cả khi Center tắt máy."));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();


        // A null Center means the agent is not paired. A non-null one is either awaiting
        // confirmation or confirmed, and the two checks below split those cases.
        var peer = Rt.Config.Center;
        // Matches only a non-null Center whose Confirmed is false, so the confirmed case falls
        // through to the next check.
        if (peer is { Confirmed: false })
        {

            __builder.OpenElement(9, "section");
            __builder.AddAttribute(10, "class", "card stack");
            __builder.AddAttribute(11, "style", "border:2px solid var(--amber);background:#FFFBEB");
            __builder.AddAttribute(12, "role", "alert");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "cell-main");
            __builder.AddAttribute(15, "style", "flex-wrap:wrap;gap:14px");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "tile md tone-amber");

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(18);
            __builder.AddComponentParameter(19, "Name", "shield");
            __builder.CloseComponent();

            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n            ");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "style", "flex:1;min-width:0");

            __builder.OpenElement(23, "h2");
            __builder.AddAttribute(24, "style", "margin:0");
            __builder.AddContent(25, LanmeLia.Core.Services.L.F("Confirm Center {0}", "Xác nhận Center {0}", peer.Peer.Name));
            __builder.CloseElement();

            __builder.AddMarkupContent(26, "\n                ");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "sub");
            __builder.AddContent(29, LanmeLia.Core.Services.L.T("Compare this code with the one shown on the Center (Add Agent, or the Agent's page). The Agent sends nothing to this Center until you confirm.", "So mã này với mã hiện trên Center (trang Thêm Agent hoặc trang của Agent). Agent chưa gửi gì cho Center này cho tới khi anh/chị xác nhận."));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(30, "\n            ");
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "big-code");
            __builder.AddAttribute(33, "style", "white-space:nowrap");
            // Shown in large type so the user can compare it by eye with the code on the Center.
            __builder.AddContent(34, peer.ConfirmCode);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(35, "\n        ");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "row");
            __builder.OpenElement(38, "button");
            __builder.AddAttribute(39, "type", "button");
            __builder.AddAttribute(40, "class", "btn primary");
            // Confirming goes straight to the service with no extra prompt. The service result is
            // not read here.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Pairing.Confirm()));

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(42);
            __builder.AddComponentParameter(43, "Name", "check");
            __builder.AddComponentParameter(44, "Size", ((int)(18)));
            __builder.CloseComponent();

            __builder.AddContent(45, LanmeLia.Core.Services.L.T("The codes match — confirm", "Hai mã giống nhau — xác nhận"));
            __builder.CloseElement();


            __builder.AddMarkupContent(46, "\n            ");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "type", "button");
            __builder.AddAttribute(49, "class", "btn danger");
            // In this pending state a mismatch cancels at once through Unpair, without the
            // two-step prompt used in the paired view.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Unpair));

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(51);
            __builder.AddComponentParameter(52, "Name", "x");
            __builder.AddComponentParameter(53, "Size", ((int)(16)));
            __builder.CloseComponent();

            __builder.AddContent(54, LanmeLia.Core.Services.L.T("They differ — cancel the pairing", "Khác nhau — huỷ ghép cặp"));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(55, "\n        ");
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "sub");
            __builder.AddAttribute(58, "style", "font-size:13px");
            __builder.AddContent(59, LanmeLia.Core.Services.L.T("Different codes mean someone may be sitting between the two machines. Cancel, then pair again on a network you trust.", "Hai mã khác nhau nghĩa là có thể có kẻ đứng giữa hai máy. Hãy huỷ rồi ghép lại trên mạng tin cậy."));
            __builder.CloseElement();
            __builder.CloseElement();
            // Returning here keeps both the status card and the pairing forms hidden until the
            // pending pairing is confirmed or cancelled.
            return;
        }

        // Reached only when Center exists and is confirmed, because the unconfirmed case returned
        // above.
        if (peer is not null)
        {

            __builder.OpenElement(60, "section");
            __builder.AddAttribute(61, "class", "card stack");

            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "cell-main");

            __builder.OpenElement(64, "span");
            __builder.AddAttribute(65, "class", "tile md tone-green");

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(66);
            __builder.AddComponentParameter(67, "Name", "link");
            __builder.CloseComponent();

            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\n            ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "style", "flex:1;min-width:0");

            __builder.OpenElement(71, "h2");
            __builder.AddAttribute(72, "style", "margin:0");
            __builder.AddContent(73, LanmeLia.Core.Services.L.F("Paired with {0}", "Đã ghép với {0}", peer.Peer.Name));
            __builder.CloseElement();

            __builder.OpenElement(74, "div");
            __builder.AddAttribute(75, "class", "sub");
            // Fmt.Full formats the pairing time.
            __builder.AddContent(76, LanmeLia.Core.Services.L.F("since {0}", "từ {0}", Fmt.Full(peer.PairedAt)));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(77, "\n            ");

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Pill>(78);
            __builder.AddComponentParameter(79, "Tone", "ok");
            __builder.AddComponentParameter(80, "Text", ((string)(LanmeLia.Core.Services.L.T("Paired", "Đã ghép"))));
            __builder.CloseComponent();
            __builder.CloseElement();


            __builder.AddMarkupContent(81, "\n        ");
            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "class", "facts");

            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "fact");

            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "k");
            __builder.AddContent(88, LanmeLia.Core.Services.L.T("Connection mode", "Cách nối"));
            __builder.CloseElement();

            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "v");
            // Any mode other than AgentCallsCenter is labelled as Mode 2.
            __builder.AddContent(91, peer.Mode == LanmeLia.Core.Models.ConnectionMode.AgentCallsCenter ? LanmeLia.Core.Services.L.T("Mode 1 · Agent calls the Center", "Cách 1 · Agent gọi ra Center") : LanmeLia.Core.Services.L.T("Mode 2 · Center calls the Agent", "Cách 2 · Center gọi vào Agent"));
            __builder.CloseElement();
            __builder.CloseElement();


            __builder.AddMarkupContent(92, "\n            ");
            __builder.OpenElement(93, "div");
            __builder.AddAttribute(94, "class", "fact");

            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "k");
            __builder.AddContent(97, LanmeLia.Core.Services.L.T("Center address", "Địa chỉ Center"));
            __builder.CloseElement();

            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "v");
            // A null CenterUrl shows a fixed note saying the Center connects in.
            __builder.AddContent(100, peer.CenterUrl ?? LanmeLia.Core.Services.L.T("The Center connects in", "Center tự gọi tới"));
            __builder.CloseElement();
            __builder.CloseElement();


            __builder.AddMarkupContent(101, "\n            ");
            __builder.OpenElement(102, "div");
            __builder.AddAttribute(103, "class", "fact");

            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "k");
            __builder.AddContent(106, LanmeLia.Core.Services.L.T("Confirmation code", "Mã xác nhận"));
            __builder.CloseElement();

            __builder.OpenElement(107, "div");
            __builder.AddAttribute(108, "class", "v code");
            // Same code as in the confirmation alert, kept visible so it can be checked again
            // later.
            __builder.AddContent(109, peer.ConfirmCode);
            __builder.CloseElement();
            __builder.CloseElement();


            __builder.AddMarkupContent(110, "\n            ");
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "fact");

            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "k");
            __builder.AddContent(115, LanmeLia.Core.Services.L.T("Last contact", "Liên lạc gần nhất"));
            __builder.CloseElement();

            __builder.OpenElement(116, "div");
            __builder.AddAttribute(117, "class", "v");
            // Fmt.Ago renders the last contact time.
            __builder.AddContent(118, Fmt.Ago(peer.LastContact));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();


            __builder.AddMarkupContent(119, "\n        ");
            __builder.OpenElement(120, "div");
            __builder.AddAttribute(121, "class", "note info");

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(122);
            __builder.AddComponentParameter(123, "Name", "shield");
            __builder.CloseComponent();

            __builder.OpenElement(124, "div");
            __builder.AddContent(125, LanmeLia.Core.Services.L.T("The confirmation code must be identical to the one shown on the Center. If they differ, unpair immediately.", "Mã xác nhận phải giống hệt mã hiện trên Center. Khác nhau thì gỡ ghép cặp ngay."));
            __builder.CloseElement();
            __builder.CloseElement();


            __builder.AddMarkupContent(126, "\n        ");
            __builder.OpenElement(127, "div");
            __builder.AddAttribute(128, "class", "row");


            // Two-step unpair. The first click only sets confirmUnpair, which replaces this button
            // with a warning and the real Unpair and Cancel buttons on the next render.
            if (!confirmUnpair)
            {

                __builder.OpenElement(129, "button");
                __builder.AddAttribute(130, "type", "button");
                __builder.AddAttribute(131, "class", "btn danger");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(132, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => confirmUnpair = true));

                __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(133);
                __builder.AddComponentParameter(134, "Name", "x");
                __builder.AddComponentParameter(135, "Size", ((int)(16)));
                __builder.CloseComponent();

                __builder.AddContent(136, LanmeLia.Core.Services.L.T("Unpair", "Gỡ ghép cặp"));
                __builder.CloseElement();
            }
            else
            {

                __builder.OpenElement(137, "span");
                __builder.AddContent(138, LanmeLia.Core.Services.L.T("After unpairing, the Agent stops backing up until it is paired again. Are you sure?", "Gỡ thì Agent ngừng backup cho tới khi ghép lại. Chắc chắn?"));
                __builder.CloseElement();

                __builder.AddMarkupContent(139, "\n                ");
                __builder.OpenElement(140, "button");
                __builder.AddAttribute(141, "type", "button");
                __builder.AddAttribute(142, "class", "btn danger-solid");
                // Unpair also resets confirmUnpair, so the prompt does not come back open if the
                // page returns to this view later.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(143, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Unpair));
                __builder.AddContent(144, LanmeLia.Core.Services.L.T("Unpair", "Gỡ"));
                __builder.CloseElement();

                __builder.AddMarkupContent(145, "\n                ");
                __builder.OpenElement(146, "button");
                __builder.AddAttribute(147, "type", "button");
                __builder.AddAttribute(148, "class", "btn");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(149, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => confirmUnpair = false));
                __builder.AddContent(150, LanmeLia.Core.Services.L.T("Cancel", "Thôi"));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Stops here so the pairing forms below are never drawn while a Center is paired.
            return;
        }


        // Unpaired view: the Mode 1 card, where the agent connects out to an address the user
        // enters.
        __builder.OpenElement(151, "section");
        __builder.AddAttribute(152, "class", "card");

        __builder.OpenElement(153, "div");
        __builder.AddAttribute(154, "class", "card-title");
        __builder.AddAttribute(155, "style", "margin-bottom:6px");

        __builder.OpenElement(156, "span");
        __builder.AddAttribute(157, "class", "tile tone-blue");

        __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(158);
        __builder.AddComponentParameter(159, "Name", "upload");
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.OpenElement(160, "h2");
        __builder.AddContent(161, LanmeLia.Core.Services.L.T("Mode 1 · The Center has a fixed address (recommended)", "Cách 1 · Center có địa chỉ cố định (khuyên dùng)"));
        __builder.CloseElement();
        __builder.CloseElement();


        __builder.AddMarkupContent(162, "\n        ");
        __builder.OpenElement(163, "div");
        __builder.AddAttribute(164, "class", "muted");
        __builder.AddAttribute(165, "style", "margin-bottom:14px");
        __builder.AddContent(166, LanmeLia.Core.Services.L.T("The Agent only makes outbound connections and opens no ports. On the Center, go to “Add Agent” to get the address and code.", "Agent chỉ kết nối ra ngoài, không mở cổng nào. Trên Center vào “Thêm Agent” để lấy địa chỉ và mã."));
        __builder.CloseElement();


        __builder.AddMarkupContent(167, "\n        ");
        __builder.OpenElement(168, "div");
        __builder.AddAttribute(169, "class", "form");

        __builder.OpenElement(170, "div");

        __builder.OpenElement(171, "label");
        __builder.AddAttribute(172, "class", "lbl");
        __builder.AddAttribute(173, "for", "cu");
        __builder.AddContent(174, LanmeLia.Core.Services.L.T("Center address", "Địa chỉ Center"));
        __builder.CloseElement();

        __builder.OpenElement(175, "input");
        __builder.AddAttribute(176, "id", "cu");
        __builder.AddAttribute(177, "class", "inp");
        __builder.AddAttribute(178, "placeholder", "backup.company.com:8721");
        // BindConverter formats the field for the value attribute. The change binder writes the
        // input back when the browser fires change.
        __builder.AddAttribute(179, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(centerUrl));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(180, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => centerUrl = __value, centerUrl));
        // Tells the renderer that this change event updates the value attribute, so the browser's
        // current text is matched against the field instead of being overwritten on re-render.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();


        __builder.AddMarkupContent(181, "\n            ");
        __builder.OpenElement(182, "div");

        __builder.OpenElement(183, "label");
        __builder.AddAttribute(184, "class", "lbl");
        __builder.AddAttribute(185, "for", "cc");
        __builder.AddContent(186, LanmeLia.Core.Services.L.T("Pairing code shown on the Center", "Mã ghép cặp trên Center"));
        __builder.CloseElement();

        __builder.OpenElement(187, "input");
        __builder.AddAttribute(188, "id", "cc");
        __builder.AddAttribute(189, "class", "inp code");
        __builder.AddAttribute(190, "placeholder", "XXXX-XXXX");
        __builder.AddAttribute(191, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(code));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(192, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => code = __value, code));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();


        __builder.AddMarkupContent(193, "\n        ");
        __builder.OpenElement(194, "div");
        __builder.AddAttribute(195, "class", "row");
        __builder.AddAttribute(196, "style", "margin-top:14px");

        __builder.OpenElement(197, "button");
        __builder.AddAttribute(198, "type", "button");
        __builder.AddAttribute(199, "class", "btn primary");
        // The handler is async. Blazor re-renders when it first awaits and again when it finishes,
        // so the disabled state and the cleared result show during the call.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(200, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PairAsync));
        // Disabled for as long as working is true.
        __builder.AddAttribute(201, "disabled", working);

        __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(202);
        __builder.AddComponentParameter(203, "Name", "link");
        __builder.AddComponentParameter(204, "Size", ((int)(18)));
        __builder.CloseComponent();

        __builder.AddContent(205, LanmeLia.Core.Services.L.T("Pair", "Ghép cặp"));
        __builder.CloseElement();
        __builder.CloseElement();


        // The note appears only after an attempt. The validation failure in PairAsync also fills
        // result, so it shows here in err style.
        if (result is not null)
        {

            __builder.OpenElement(206, "div");
            __builder.AddAttribute(207, "class", "note " + (resultOk ? "ok" : "err"));
            __builder.AddAttribute(208, "style", "margin-top:12px");
            __builder.AddAttribute(209, "role", "status");

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(210);
            __builder.AddComponentParameter(211, "Name", resultOk ? "check" : "x-circle");
            __builder.CloseComponent();

            __builder.OpenElement(212, "div");
            __builder.AddContent(213, result);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();


        // Mode 2 card, where the agent listens and the Center connects in. It is drawn only in the
        // unpaired view.
        __builder.OpenElement(214, "section");
        __builder.AddAttribute(215, "class", "card");

        __builder.OpenElement(216, "div");
        __builder.AddAttribute(217, "class", "card-title");
        __builder.AddAttribute(218, "style", "margin-bottom:6px");

        __builder.OpenElement(219, "span");
        __builder.AddAttribute(220, "class", "tile tone-amber");

        __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(221);
        __builder.AddComponentParameter(222, "Name", "download");
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.OpenElement(223, "h2");
        __builder.AddContent(224, LanmeLia.Core.Services.L.T("Mode 2 · Allow the Center to connect in", "Cách 2 · Cho phép Center kết nối vào"));
        __builder.CloseElement();
        __builder.CloseElement();


        __builder.AddMarkupContent(225, "\n        ");
        __builder.OpenElement(226, "div");
        __builder.AddAttribute(227, "class", "muted");
        __builder.AddAttribute(228, "style", "margin-bottom:12px");
        // The hint uses the saved port, not the edited inboundPort, so it keeps showing the
        // current setting until a save.
        __builder.AddContent(229, LanmeLia.Core.Services.L.F("Use this when the Center is a laptop or has no fixed address. This machine needs a fixed IP and port {0} open in the firewall.", "Dùng khi Center là laptop hoặc không có địa chỉ cố định. Máy này phải có IP cố định và mở cổng {0} trên tường lửa.", Rt.Config.InboundPort));
        __builder.CloseElement();


        __builder.AddMarkupContent(230, "\n        ");
        __builder.OpenElement(231, "div");
        __builder.AddAttribute(232, "class", "check plain");
        __builder.AddAttribute(233, "style", "flex-wrap:wrap");

        __builder.OpenElement(234, "input");
        __builder.AddAttribute(235, "type", "checkbox");
        __builder.AddAttribute(236, "id", "ai");
        __builder.AddAttribute(237, "checked", allowInbound);
        // The checkbox's change event carries a bool, which is cast and kept only in the local
        // field. Nothing is saved or restarted here.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(238, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) => allowInbound = (bool)e.Value!));
        __builder.CloseElement();


        __builder.AddMarkupContent(239, "\n            ");
        __builder.OpenElement(240, "label");
        __builder.AddAttribute(241, "for", "ai");
        __builder.AddContent(242, LanmeLia.Core.Services.L.T("Allow the Center to connect in on port", "Cho phép Center kết nối vào cổng"));
        __builder.CloseElement();


        __builder.AddMarkupContent(243, "\n            ");
        __builder.OpenElement(244, "input");
        __builder.AddAttribute(245, "class", "inp");
        __builder.AddAttribute(246, "type", "number");
        __builder.AddAttribute(247, "style", "width:110px");
        __builder.AddAttribute(248, "aria-label", LanmeLia.Core.Services.L.T("Inbound port", "Cổng vào"));
        // Formatting and parsing use the invariant culture, so the port is read the same way
        // whatever the server's locale.
        __builder.AddAttribute(249, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(inboundPort, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(250, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => inboundPort = __value, inboundPort, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();


        // Any unsaved difference in either field shows the save button instead of the code panel.
        // For example, a saved port of 9000 with the field edited to 9001 shows the button, and
        // editing it back to 9000 hides it again.
        if (allowInbound != Rt.Config.AllowInbound || inboundPort != Rt.Config.InboundPort)
        {

            __builder.OpenElement(251, "div");
            __builder.AddAttribute(252, "class", "row");
            __builder.AddAttribute(253, "style", "margin-top:8px");

            __builder.OpenElement(254, "button");
            __builder.AddAttribute(255, "type", "button");
            __builder.AddAttribute(256, "class", "btn primary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(257, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveInboundAndRestart));

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(258);
            __builder.AddComponentParameter(259, "Name", "refresh");
            __builder.AddComponentParameter(260, "Size", ((int)(18)));
            __builder.CloseComponent();

            __builder.AddContent(261, LanmeLia.Core.Services.L.T("Save and restart the Agent", "Lưu và khởi động lại Agent"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (Rt.InboundListening)
        {

            // The code and addresses are shown only while Rt reports the active code as valid. The
            // button below still appears without a valid code, with a different label.
            if (Rt.CodeValid)
            {

                __builder.OpenElement(262, "div");
                __builder.AddAttribute(263, "class", "panel");
                __builder.AddAttribute(264, "style", "margin-top:10px");

                __builder.OpenElement(265, "div");
                __builder.AddAttribute(266, "class", "sub");
                __builder.AddContent(267, LanmeLia.Core.Services.L.T("Enter on the Center (Add Agent → Center calls the Agent):", "Nhập vào Center (mục Thêm Agent → Center gọi vào Agent):"));
                __builder.CloseElement();

                __builder.AddMarkupContent(268, "\n                    ");
                __builder.OpenElement(269, "div");
                __builder.AddAttribute(270, "class", "big-code");
                // The static Core.Security helper formats the active code for display.
                __builder.AddContent(271, LanmeLia.Core.Security.Pairing.Format(Rt.ActiveCode));
                __builder.CloseElement();

                __builder.AddMarkupContent(272, "\n                    ");
                __builder.OpenElement(273, "div");
                __builder.AddAttribute(274, "class", "sub");
                __builder.AddContent(275, LanmeLia.Core.Services.L.F("This machine's address: {0} · code expires at {1}", "Địa chỉ máy này: {0} · mã hết hạn lúc {1}", string.Join(" · ", LocalAddresses().Select(a => (string)$"{a}:{Rt.Config.InboundPort}")), Fmt.Hm(Rt.ActiveCodeExpires)));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(276, "div");
            __builder.AddAttribute(277, "class", "row");
            __builder.AddAttribute(278, "style", "margin-top:10px");

            __builder.OpenElement(279, "button");
            __builder.AddAttribute(280, "type", "button");
            __builder.AddAttribute(281, "class", "btn");
            // Asks Rt to issue a code. The same call serves both labels below, whether or not a
            // code is already valid.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(282, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Rt.NewPairCode()));

            __builder.OpenComponent<LanmeLia.Agent.Components.Ui.Icon>(283);
            __builder.AddComponentParameter(284, "Name", "refresh");
            __builder.AddComponentParameter(285, "Size", ((int)(18)));
            __builder.CloseComponent();

            __builder.AddContent(286, Rt.CodeValid ? LanmeLia.Core.Services.L.T("New code", "Tạo mã mới") : LanmeLia.Core.Services.L.T("Create pairing code", "Tạo mã ghép cặp"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    /// <summary>
    /// Copies the saved inbound settings into the local fields once, when the component is created.
    /// The unsaved-changes check starts out equal, so no save button shows on first render.
    /// </summary>
    protected override void OnInitialized()
    {
        // The base class's own initialization runs before the fields are read from Rt.Config.
        base.OnInitialized();
        allowInbound = Rt.Config.AllowInbound;
        inboundPort = Rt.Config.InboundPort;
    }

    /// <summary>
    /// Checks the form, calls the pairing service, and turns its result into the message shown
    /// under the form. It sets working at the start and clears it on both return paths so the Pair
    /// button becomes usable again.
    /// </summary>
    private async Task PairAsync()
    {
        working = true;
        // Cleared so an earlier message doesn't stay on screen during a new attempt.
        result = null;

        // The length check applies to what Normalize returns, not to the raw text, so the
        // separators and spacing the user types are judged after normalization. A blank address
        // fails at once.
        if (string.IsNullOrWhiteSpace(centerUrl) || LanmeLia.Core.Security.Pairing.Normalize(code).Length != 8)
        {
            // Validation failure shows a fixed message in err style, and the service is not
            // called.
            result = L.T("Enter the Center address and the 8-character code", "Nhập địa chỉ Center và mã 8 ký tự");
            resultOk = false;
            working = false;
            return;
        }

        // The code is normalized again for sending, so the service gets the same form that passed
        // the length check. The service returns a success flag and a message.
        var (ok, msg) = await Pairing.PairWithCenterAsync(centerUrl, LanmeLia.Core.Security.Pairing.Normalize(code));
        resultOk = ok;
        // On success the message is treated as the confirmation code and put into a prompt to
        // compare it with the Center. On failure the service's message is shown as is.
        result = ok
            ? L.F("Keys exchanged. Confirmation code {0} — compare it with the Center's screen and confirm.", "Đã trao đổi khoá. Mã xác nhận {0} — đối chiếu với màn hình Center rồi bấm xác nhận.", msg)
            : msg;
        working = false;
    }

    /// <summary>
    /// Removes the pairing through the service and closes the unpair prompt. It is used by both the
    /// pending-confirmation cancel button and the final Unpair button.
    /// </summary>
    private void Unpair()
    {
        Pairing.Unpair();
        confirmUnpair = false;
    }

    // Persists the listen toggles, then exits so the agent is restarted with the new setting.
    private void SaveInboundAndRestart()
    {
        // Both local values are written to the config before SaveConfig, so the saved file holds
        // the pair that was on screen.
        Rt.Config.AllowInbound = allowInbound;
        Rt.Config.InboundPort = inboundPort;
        Rt.SaveConfig();
        // Logged under the "agent" category. The message names the port only when listening is
        // enabled.
        AppLog.Info(allowInbound ? L.F("Inbound connection setting changed: enabled, port {0} — restarting", "Đổi cấu hình cổng vào: bật, cổng {0} — khởi động lại", inboundPort) : L.T("Inbound connection setting changed: disabled — restarting", "Đổi cấu hình cổng vào: tắt — khởi động lại"), "agent");
        // The exit runs on a background continuation after 800 ms and the task is discarded, so
        // the click handler returns at once. The process then ends with exit code 1.
        _ = Task.Delay(800).ContinueWith(_ => Environment.Exit(1));
    }

    /// <summary>
    /// Lists the distinct IPv4 addresses of network interfaces that are up, leaving out loopback,
    /// as text for the Mode 2 hint.
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        // Any exception from querying the interfaces gives an empty list instead of breaking the
        // render.
        try
        {
            // ToList runs the whole query inside the try. A lazy query would run only when the
            // caller enumerates it, outside this catch.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToList();
        }
        catch { return []; }
    }
}

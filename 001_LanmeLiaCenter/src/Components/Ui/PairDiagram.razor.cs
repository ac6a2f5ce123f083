/*
 * Draws an SVG diagram of how the Agent and Center machines connect. Below it come a bold "when to
 * use" line and a numbered list of setup steps. Mode picks the layout: 0 sends both sides out to a
 * relay, 1 has the Agent dial the Center, and 2 (the last arm of every text switch) has the Center
 * dial the Agent. All captions and steps come from the private properties at the bottom, which
 * switch on Mode and pass their text to L.T or L.F, with the port parameters given to the strings
 * that mention them. The render method only places shapes and swaps their colours, arrowheads and
 * visibility by Mode.
 */
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

public class PairDiagram : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Layout selector read by every text property and every shape toggle. The text switches use
    /// their last arm for any value other than 0 or 1, while the badges and arrows test for 1 or 2
    /// directly.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public int Mode { get; set; } = 1;
    /// <summary>
    /// Shown only in Mode 1, in the right firewall caption (RightFw) and the first Mode 1 step.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public int CenterPort { get; set; } = 8721;
    /// <summary>
    /// Shown in the left firewall caption when Mode is 2 and in the first two steps of the last
    /// Steps arm.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public int AgentPort { get; set; } = 8731;

    /// <summary>
    /// Sequence numbers are literal and distinct per call site, which Blazor's diffing uses to
    /// match frames between renders. Keep existing numbers unchanged when editing and give any new
    /// element its own.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pair-guide");

        // The viewBox is 720 by 190 units, laid out left to right: Agent box (x 16-176), left
        // firewall bar (x 214-236), middle pill (x 280-440), right firewall bar (x 484-506) and
        // Center box (x 544-704). The style scales it to the container width, up to 820px.
        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "viewBox", "0 0 720 190");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", Title);
        builder.AddAttribute(6, "style", "width:100%;max-width:820px;height:auto;display:block;margin:0 auto");
        // The arrow marker uses orient auto-start-reverse, so the same marker used as marker-start
        // points back toward the line's start. The two connector lines rely on this to flip
        // direction by Mode.
        builder.AddMarkupContent(7, "<defs><marker id=\"pg-arrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"7\" markerHeight=\"7\" orient=\"auto-start-reverse\"><path d=\"M0 0 L10 5 L0 10 Z\" fill=\"#2563EB\"></path></marker></defs>\n\n        <rect x=\"16\" y=\"50\" width=\"160\" height=\"84\" rx=\"12\" fill=\"#EFF6FF\" stroke=\"#2563EB\" stroke-width=\"1.6\"></rect>\n        <path d=\"M58 70 a20 6 0 1 0 40 0 a20 6 0 1 0 -40 0 M58 70 v26 a20 6 0 0 0 40 0 v-26\" fill=\"none\" stroke=\"#2563EB\" stroke-width=\"2.4\" transform=\"translate(-2 0)\"></path>\n        ");
        builder.AddMarkupContent(8, "<text x=\"140\" y=\"86\" text-anchor=\"middle\" font-size=\"16\" font-weight=\"700\" fill=\"#0B2240\">Agent</text>\n        ");

        // Agent subtitle; AgentSub returns the same text in every Mode.
        builder.OpenElement(9, "text");
        builder.AddAttribute(10, "x", "96");
        builder.AddAttribute(11, "y", "124");
        builder.AddAttribute(12, "text-anchor", "middle");
        builder.AddAttribute(13, "font-size", "13");
        builder.AddAttribute(14, "fill", "#3D4A5C");
        builder.AddContent(15, AgentSub);
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n\n        <rect x=\"544\" y=\"50\" width=\"160\" height=\"84\" rx=\"12\" fill=\"#ECFDF5\" stroke=\"#15803D\" stroke-width=\"1.6\"></rect>\n        <path d=\"M588 64 l16 6 v12 c0 10 -7 17 -16 20 c-9 -3 -16 -10 -16 -20 v-12 z\" fill=\"none\" stroke=\"#15803D\" stroke-width=\"2.4\"></path>\n        ");
        builder.AddMarkupContent(17, "<text x=\"664\" y=\"86\" text-anchor=\"middle\" font-size=\"16\" font-weight=\"700\" fill=\"#0B2240\">Center</text>\n        ");

        // Center subtitle, which varies with Mode through CenterSub.
        builder.OpenElement(18, "text");
        builder.AddAttribute(19, "x", "624");
        builder.AddAttribute(20, "y", "124");
        builder.AddAttribute(21, "text-anchor", "middle");
        builder.AddAttribute(22, "font-size", "13");
        builder.AddAttribute(23, "fill", "#3D4A5C");
        builder.AddContent(24, CenterSub);
        builder.CloseElement();

        // Left firewall bar between the Agent and the middle pill. It is always drawn red; a green
        // badge is laid over it only when the Agent accepts inbound connections.
        builder.AddMarkupContent(25, "\n\n        <rect x=\"214\" y=\"40\" width=\"22\" height=\"104\" rx=\"4\" fill=\"#FEE2E2\" stroke=\"#DC2626\" stroke-width=\"1.4\"></rect>\n        ");

        // Green badge over the left bar, visible only in Mode 2, where the Agent opens AgentPort.
        // In other modes it stays in the tree with display none.
        builder.OpenElement(26, "rect");
        builder.AddAttribute(27, "x", "210");
        builder.AddAttribute(28, "y", "74");
        builder.AddAttribute(29, "width", "30");
        builder.AddAttribute(30, "height", "22");
        builder.AddAttribute(31, "rx", "5");
        builder.AddAttribute(32, "fill", "#15803D");
        builder.AddAttribute(33, "display", Mode == 2 ? "inline" : "none");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n        ");

        builder.OpenElement(35, "text");
        builder.AddAttribute(36, "x", "225");
        builder.AddAttribute(37, "y", "160");
        builder.AddAttribute(38, "text-anchor", "middle");
        builder.AddAttribute(39, "font-size", "13");
        builder.AddAttribute(40, "font-weight", "700");
        // Green when this side opens a port (Mode 2) and red otherwise, matching the LeftFw text.
        builder.AddAttribute(41, "fill", Mode == 2 ? "#15803D" : "#B91C1C");
        builder.AddContent(42, LeftFw);
        builder.CloseElement();

        builder.AddMarkupContent(43, "\n\n        <rect x=\"484\" y=\"40\" width=\"22\" height=\"104\" rx=\"4\" fill=\"#FEE2E2\" stroke=\"#DC2626\" stroke-width=\"1.4\"></rect>\n        ");

        // Mirror of the left badge: visible only in Mode 1, where the Center opens CenterPort.
        builder.OpenElement(44, "rect");
        builder.AddAttribute(45, "x", "480");
        builder.AddAttribute(46, "y", "74");
        builder.AddAttribute(47, "width", "30");
        builder.AddAttribute(48, "height", "22");
        builder.AddAttribute(49, "rx", "5");
        builder.AddAttribute(50, "fill", "#15803D");
        builder.AddAttribute(51, "display", Mode == 1 ? "inline" : "none");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n        ");

        builder.OpenElement(53, "text");
        builder.AddAttribute(54, "x", "495");
        builder.AddAttribute(55, "y", "160");
        builder.AddAttribute(56, "text-anchor", "middle");
        builder.AddAttribute(57, "font-size", "13");
        builder.AddAttribute(58, "font-weight", "700");
        // Green only in Mode 1, the one mode where RightFw shows an open port.
        builder.AddAttribute(59, "fill", Mode == 1 ? "#15803D" : "#B91C1C");
        builder.AddContent(60, RightFw);
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n\n        ");

        // Middle pill: the relay in Mode 0 (solid orange outline), the plain network path
        // otherwise (dashed grey outline).
        builder.OpenElement(62, "rect");
        builder.AddAttribute(63, "x", "280");
        builder.AddAttribute(64, "y", "56");
        builder.AddAttribute(65, "width", "160");
        builder.AddAttribute(66, "height", "62");
        builder.AddAttribute(67, "rx", "31");
        builder.AddAttribute(68, "fill", Mode == 0 ? "#FFF7ED" : "#F8FAFC");
        builder.AddAttribute(69, "stroke", Mode == 0 ? "#EA580C" : "#94A3B8");
        builder.AddAttribute(70, "stroke-width", "1.4");
        // An empty dasharray gives a solid stroke in Mode 0; "5 4" draws 5-unit dashes with 4-unit
        // gaps.
        builder.AddAttribute(71, "stroke-dasharray", Mode == 0 ? "" : "5 4");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n        ");

        builder.OpenElement(73, "text");
        builder.AddAttribute(74, "x", "360");
        builder.AddAttribute(75, "y", "84");
        builder.AddAttribute(76, "text-anchor", "middle");
        builder.AddAttribute(77, "font-size", "13");
        builder.AddAttribute(78, "font-weight", "700");
        builder.AddAttribute(79, "fill", "#0B2240");
        builder.AddContent(80, MiddleTitle);
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n        ");

        builder.OpenElement(82, "text");
        builder.AddAttribute(83, "x", "360");
        builder.AddAttribute(84, "y", "102");
        builder.AddAttribute(85, "text-anchor", "middle");
        builder.AddAttribute(86, "font-size", "12");
        builder.AddAttribute(87, "fill", "#3D4A5C");
        builder.AddContent(88, MiddleSub);
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n\n        ");

        // Left connector, from the Agent box to the pill. In Modes 0 and 1 the arrowhead sits at
        // the pill end, so traffic leaves the Agent. In Mode 2 the reversed marker-start points
        // into the Agent.
        builder.OpenElement(90, "line");
        builder.AddAttribute(91, "x1", "178");
        builder.AddAttribute(92, "y1", "85");
        builder.AddAttribute(93, "x2", "278");
        builder.AddAttribute(94, "y2", "85");
        builder.AddAttribute(95, "stroke", "#2563EB");
        builder.AddAttribute(96, "stroke-width", "2.6");
        builder.AddAttribute(97, "marker-end", Mode == 2 ? "" : "url(#pg-arrow)");
        builder.AddAttribute(98, "marker-start", Mode == 2 ? "url(#pg-arrow)" : "");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n        ");

        // Right connector, from the pill to the Center box. In Mode 1 the arrowhead sits at the
        // Center end. In Modes 0 and 2 marker-start points back at the pill, so in Mode 0 both
        // arrows converge on the relay, and in Mode 2 both point from the Center toward the Agent.
        builder.OpenElement(100, "line");
        builder.AddAttribute(101, "x1", "442");
        builder.AddAttribute(102, "y1", "85");
        builder.AddAttribute(103, "x2", "542");
        builder.AddAttribute(104, "y2", "85");
        builder.AddAttribute(105, "stroke", "#2563EB");
        builder.AddAttribute(106, "stroke-width", "2.6");
        builder.AddAttribute(107, "marker-end", Mode == 1 ? "url(#pg-arrow)" : "");
        builder.AddAttribute(108, "marker-start", Mode == 1 ? "" : "url(#pg-arrow)");
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n        ");

        // Caption above the pill stating the arrow direction for the current Mode.
        builder.OpenElement(110, "text");
        builder.AddAttribute(111, "x", "360");
        builder.AddAttribute(112, "y", "32");
        builder.AddAttribute(113, "text-anchor", "middle");
        builder.AddAttribute(114, "font-size", "14");
        builder.AddAttribute(115, "font-weight", "600");
        builder.AddAttribute(116, "fill", "#1E3A8A");
        builder.AddContent(117, ArrowLabel);
        builder.CloseElement();

        // Closes the svg; the setup text that follows is ordinary HTML.
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n\n    ");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "pair-steps");

        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "pair-when");
        builder.OpenElement(123, "b");
        // A bold fixed heading, then a space and the Mode-specific When text.
        builder.AddContent(124, L.T("When to use:", "Khi n\u00e0o d\u00f9ng:"));
        builder.CloseElement();
        builder.AddContent(125, " ");
        builder.AddContent(126, When);
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n        ");

        // One list item per Steps entry. Every pass reuses sequence numbers 129-130, which is how
        // Blazor expects content repeated in a loop.
        builder.OpenElement(128, "ol");
        foreach (var step in Steps)
        {
            builder.OpenElement(129, "li");
            builder.AddContent(130, step);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Closes pair-steps; the next call closes the outer pair-guide div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Used as the svg's aria-label, so screen readers get a one-sentence summary of the layout
    /// instead of the shapes.
    /// </summary>
    private string Title => Mode switch
    {
        0 => L.T("Both sides connect out to the LanmeLia relay; no ports are opened", "Hai b\u00ean c\u00f9ng k\u1ebft n\u1ed1i ra relay LanmeLia, kh\u00f4ng m\u1edf c\u1ed5ng n\u00e0o"),
        1 => L.T("The Agent connects to the Center; only the Center opens a port", "Agent k\u1ebft n\u1ed1i t\u1edbi Center, ch\u1ec9 Center m\u1edf c\u1ed5ng"),
        _ => L.T("The Center connects to the Agent; only the Agent opens a port", "Center k\u1ebft n\u1ed1i v\u00e0o Agent, ch\u1ec9 Agent m\u1edf c\u1ed5ng"),
    };

    private string AgentSub => L.T("database server", "m\u00e1y ch\u1ee7 CSDL");
    /// <summary>
    /// Hint under the Center box about where the Center can run in each layout.
    /// </summary>
    private string CenterSub => Mode switch
    {
        0 => L.T("anywhere", "\u1edf \u0111\u00e2u c\u0169ng \u0111\u01b0\u1ee3c"),
        1 => L.T("fixed address", "c\u00f3 \u0111\u1ecba ch\u1ec9 c\u1ed1 \u0111\u1ecbnh"),
        _ => L.T("laptop / office", "laptop / v\u0103n ph\u00f2ng"),
    };
    /// <summary>
    /// A side gets the "open :{0}" text with its port only in the mode where it accepts inbound
    /// traffic. For example, Mode 1 gives the left bar the outbound-only text and the right bar
    /// "open :{0}" with CenterPort.
    /// </summary>
    private string LeftFw => Mode == 2 ? L.F("open :{0}", "m\u1edf :{0}", AgentPort) : L.T("outbound only", "ch\u1ec9 \u0111i ra");
    private string RightFw => Mode == 1 ? L.F("open :{0}", "m\u1edf :{0}", CenterPort) : L.T("outbound only", "ch\u1ec9 \u0111i ra");

    /// <summary>
    /// Outside Mode 0 the title is a literal and is not passed to L.T.
    /// </summary>
    private string MiddleTitle => Mode == 0 ? L.T("LanmeLia relay", "Relay LanmeLia") : "Internet / LAN";
    private string MiddleSub => Mode == 0
        ? L.T("encrypted blocks only", "ch\u1ec9 th\u1ea5y kh\u1ed1i \u0111\u00e3 m\u00e3 ho\u00e1")
        : L.T("direct, no middleman", "n\u1ed1i th\u1eb3ng, kh\u00f4ng trung gian");

    /// <summary>
    /// Same three-way split as Title, shown as the visible caption above the arrows.
    /// </summary>
    private string ArrowLabel => Mode switch
    {
        0 => L.T("Both sides only connect outbound", "Hai b\u00ean ch\u1ec9 k\u1ebft n\u1ed1i ra ngo\u00e0i"),
        1 => L.T("The Agent opens the connection \u2192 Center", "Agent m\u1edf k\u1ebft n\u1ed1i \u2192 Center"),
        _ => L.T("The Center opens the connection \u2192 Agent", "Center m\u1edf k\u1ebft n\u1ed1i \u2192 Agent"),
    };

    /// <summary>
    /// Text placed after the bold heading, describing the network situation each layout suits.
    /// </summary>
    private string When => Mode switch
    {
        0 => L.T("neither side has a fixed address or you cannot open any port (coming in version 1.2).", "kh\u00f4ng b\u00ean n\u00e0o c\u00f3 \u0111\u1ecba ch\u1ec9 c\u1ed1 \u0111\u1ecbnh ho\u1eb7c kh\u00f4ng \u0111\u01b0\u1ee3c m\u1edf c\u1ed5ng (c\u00f3 \u1edf b\u1ea3n 1.2)."),
        1 => L.T("the Center has a fixed IP or domain (VPS, office server with a static IP). Most common choice.", "Center c\u00f3 IP ho\u1eb7c t\u00ean mi\u1ec1n c\u1ed1 \u0111\u1ecbnh (VPS, server v\u0103n ph\u00f2ng c\u00f3 IP t\u0129nh). C\u00e1ch ph\u1ed5 bi\u1ebfn nh\u1ea5t."),
        _ => L.T("the database server has a fixed IP, while the Center runs on a laptop or behind a network without a static IP.", "m\u00e1y ch\u1ee7 CSDL c\u00f3 IP c\u1ed1 \u0111\u1ecbnh, c\u00f2n Center ch\u1ea1y tr\u00ean laptop ho\u1eb7c m\u1ea1ng kh\u00f4ng c\u00f3 IP t\u0129nh."),
    };

    /// <summary>
    /// Mode 0 has three steps and the other arms have four. CenterPort is passed to L.F for the
    /// first Mode 1 step, and AgentPort for the first two steps of the last arm.
    /// </summary>
    private string[] Steps => Mode switch
    {
        0 => new[]
        {
            L.T("Sign in to the same lanmelia.com account on the Agent and on the Center.", "\u0110\u0103ng nh\u1eadp c\u00f9ng m\u1ed9t t\u00e0i kho\u1ea3n lanmelia.com tr\u00ean Agent v\u00e0 tr\u00ean Center."),
            L.T("The Agent appears here automatically; confirm it with one click.", "Agent t\u1ef1 hi\u1ec7n \u1edf \u0111\u00e2y, b\u1ea5m x\u00e1c nh\u1eadn l\u00e0 xong."),
            L.T("No firewall rule on either side. Data is encrypted on the Agent before it leaves.", "Kh\u00f4ng c\u1ea7n m\u1edf c\u1ed5ng b\u00ean n\u00e0o. D\u1eef li\u1ec7u \u0111\u01b0\u1ee3c m\u00e3 ho\u00e1 ngay tr\u00ean Agent tr\u01b0\u1edbc khi g\u1eedi \u0111i."),
        },
        1 => new[]
        {
            L.F("On the Center machine: open inbound port {0} on its firewall/router and enter the Center's public address in Settings.", "Tr\u00ean m\u00e1y Center: m\u1edf c\u1ed5ng v\u00e0o {0} tr\u00ean firewall/router v\u00e0 khai \u0111\u1ecba ch\u1ec9 c\u1ee7a Center trong C\u00e0i \u0111\u1eb7t.", CenterPort),
            L.T("Here: press \u201cCreate pairing code\u201d (valid 10 minutes).", "T\u1ea1i \u0111\u00e2y: b\u1ea5m \u201cT\u1ea1o m\u00e3 gh\u00e9p c\u1eb7p\u201d (hi\u1ec7u l\u1ef1c 10 ph\u00fat)."),
            L.T("On the Agent: \u201c3. Pair with Center\u201d \u2192 Mode 1, enter the Center address and the code.", "Tr\u00ean Agent: m\u1ee5c \u201c3. Gh\u00e9p c\u1eb7p Center\u201d \u2192 C\u00e1ch 1, nh\u1eadp \u0111\u1ecba ch\u1ec9 Center v\u00e0 m\u00e3."),
            L.T("Check that the confirmation code is identical on both screens. The Agent side needs no firewall rule.", "Ki\u1ec3m tra m\u00e3 x\u00e1c nh\u1eadn hai b\u00ean gi\u1ed1ng nhau. B\u00ean Agent kh\u00f4ng c\u1ea7n m\u1edf c\u1ed5ng."),
        },
        _ => new[]
        {
            L.F("On the Agent: \u201c3. Pair with Center\u201d \u2192 turn on \u201cAllow the Center to connect in\u201d (port {0}) and create a code.", "Tr\u00ean Agent: m\u1ee5c \u201c3. Gh\u00e9p c\u1eb7p Center\u201d \u2192 b\u1eadt \u201cCho ph\u00e9p Center k\u1ebft n\u1ed1i v\u00e0o\u201d (c\u1ed5ng {0}) v\u00e0 t\u1ea1o m\u00e3.", AgentPort),
            L.F("On the database server's firewall: open inbound port {0}, ideally only for the Center's IP.", "Tr\u00ean firewall c\u1ee7a m\u00e1y ch\u1ee7 CSDL: m\u1edf c\u1ed5ng v\u00e0o {0}, n\u00ean ch\u1ec9 cho IP c\u1ee7a Center.", AgentPort),
            L.T("Here: enter the Agent address (e.g. 10.0.0.5:8731) and the code, then press \u201cPair\u201d.", "T\u1ea1i \u0111\u00e2y: nh\u1eadp \u0111\u1ecba ch\u1ec9 Agent (vd. 10.0.0.5:8731) v\u00e0 m\u00e3, b\u1ea5m \u201cGh\u00e9p c\u1eb7p\u201d."),
            L.T("Check that the confirmation code is identical on both screens. The Center side needs no firewall rule.", "Ki\u1ec3m tra m\u00e3 x\u00e1c nh\u1eadn hai b\u00ean gi\u1ed1ng nhau. B\u00ean Center kh\u00f4ng c\u1ea7n m\u1edf c\u1ed5ng."),
        },
    };
}

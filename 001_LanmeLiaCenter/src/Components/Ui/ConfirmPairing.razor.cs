/*
 * Shows a pairing card for an agent that is not yet confirmed, with its ConfirmCode and two
 * buttons; it renders nothing once the agent is null or confirmed. The confirm button calls
 * PairingService.Confirm with the agent's Id and raises a success toast. The reject button opens a
 * danger dialog through UiFeedback.Run. That dialog's action removes the agent, logs a warning and
 * returns a success result. The parent's OnRemoved callback is raised only when Run's awaited
 * result is true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// Pairing prompt shown while an agent is not yet confirmed. Both sides print the SAME code; matching it
/// means nobody is sitting between the two machines. Until that match the Center accepts NOTHING from
/// the agent.
/// </summary>
public class ConfirmPairing : ComponentBase
{
    /// <summary>
    /// The agent whose code is compared; the card reads its Confirmed flag, Name, Id and
    /// ConfirmCode.
    /// </summary>
    [Parameter] public AgentRecord? Agent { get; set; }
    /// <summary>
    /// Raised after a rejected agent has been removed, so the parent can react to the agent being
    /// gone.
    /// </summary>
    [Parameter] public EventCallback OnRemoved { get; set; }
    [Inject] UiFeedback Ui { get; set; } = default!;
    [Inject] CenterRuntime Rt { get; set; } = default!;
    [Inject] PairingService Pairing { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var agent = Agent;
        // A missing parameter and a confirmed agent both produce an empty render tree, so the
        // parent can place this component unconditionally.
        if (agent is null || agent.Confirmed) return;

        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card confirm-pair");
        __builder.AddAttribute(2, "role", "alert");

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "cp-main");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "tile md tone-amber");
        __builder.OpenComponent<Icon>(7);
        __builder.AddComponentParameter(8, "Name", "shield");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n            ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "style", "flex:1;min-width:0");
        __builder.OpenElement(12, "h2");
        __builder.AddAttribute(13, "style", "margin:0");
        __builder.AddContent(14, L.F("Confirm Agent {0}", "Xác nhận Agent {0}", agent.Name));
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n                ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "sub");
        __builder.AddAttribute(18, "style", "margin-top:2px");
        __builder.AddContent(19, L.T("Compare this code with the one shown on the Agent's “Pair with Center” page. The Center accepts nothing from this Agent until you confirm.",
                                     "So mã này với mã hiện ở trang “Ghép cặp Center” của Agent. Center chưa nhận gì từ Agent này cho tới khi anh/chị xác nhận."));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n            ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "big-code");
        __builder.AddAttribute(23, "aria-label", L.T("Confirmation code", "Mã xác nhận"));
        // The code is written as plain content, not markup; it is the value the operator reads
        // against the agent's own screen.
        __builder.AddContent(24, agent.ConfirmCode);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(25, "\n        ");
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "row");
        __builder.AddAttribute(28, "style", "margin-top:14px");
        __builder.OpenElement(29, "button");
        __builder.AddAttribute(30, "type", "button");
        __builder.AddAttribute(31, "class", "btn primary");
        // Both handlers are bound through EventCallback.Factory with this component as receiver,
        // so Blazor re-renders it after the handler finishes.
        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        __builder.OpenComponent<Icon>(33);
        __builder.AddComponentParameter(34, "Name", "check");
        __builder.AddComponentParameter(35, "Size", 18);
        __builder.CloseComponent();
        __builder.AddContent(36, L.T("The codes match — confirm", "Hai mã giống nhau — xác nhận"));
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\n            ");
        __builder.OpenElement(38, "button");
        __builder.AddAttribute(39, "type", "button");
        __builder.AddAttribute(40, "class", "btn danger");
        __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reject));
        __builder.OpenComponent<Icon>(42);
        __builder.AddComponentParameter(43, "Name", "x");
        __builder.AddComponentParameter(44, "Size", 16);
        __builder.CloseComponent();
        __builder.AddContent(45, L.T("They differ — remove this Agent", "Khác nhau — gỡ Agent này"));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    void Confirm()
    {
        // Guards against the parameter having been cleared between render and click.
        if (Agent is null) return;
        Pairing.Confirm(Agent.Id);
        // Toast kind "ok" is the one FeedbackHost draws with a check icon.
        Ui.Toast("ok", L.F("{0} confirmed", "Đã xác nhận {0}", Agent.Name),
                 L.T("Next: choose databases and schedule.", "Bước tiếp: chọn CSDL và lịch."));
    }

    async Task Reject()
    {
        // The agent is copied into a local so the removal lambda and its log line use this same
        // record even if the Agent parameter changes while the dialog is open.
        var a = Agent; if (a is null) return;
        // Danger makes FeedbackHost paint the panel red and style the confirm button danger-solid.
        // AutoCloseMs of 1000 gives its auto-close bar a one-second animation after success.
        var spec = new UiFeedback.Spec
        {
            Title = L.F("Remove {0}?", "Gỡ {0}?", a.Name),
            Body = L.T("Different codes mean someone may be sitting between the two machines. Remove the pairing, then pair again on a network you trust.",
                      "Hai mã khác nhau nghĩa là có thể có kẻ đứng giữa hai máy. Hãy gỡ ghép cặp rồi ghép lại trên mạng tin cậy."),
            Icon = "trash", Danger = true,
            ConfirmText = L.T("Remove Agent", "Gỡ Agent"),
            AutoCloseMs = 1000,
        };
        // Run receives the spec and this action, and its awaited result decides whether OnRemoved
        // is raised. The action removes the agent by Id, logs under the "pair" tag and returns a
        // Success result with no detail text.
        if (await Ui.Run(spec, () =>
            {
                Rt.RemoveAgent(a.Id);
                AppLog.Warn(L.F("Agent {0} removed: confirmation codes did not match", "Đã gỡ Agent {0}: mã xác nhận không khớp", a.Name), "pair");
                return UiFeedback.Result.Success(L.F("{0} removed", "Đã gỡ {0}", a.Name), null);
            }))
            await OnRemoved.InvokeAsync();
    }
}

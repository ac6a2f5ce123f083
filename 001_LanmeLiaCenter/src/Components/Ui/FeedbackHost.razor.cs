/*
 * Renders the dialog and toasts held by the injected UiFeedback service, and re-renders whenever
 * the service raises Changed. The dialog shows only while UiFeedback.Dialog is set. Its icon,
 * heading, rows and buttons are picked by the current phase: Confirm, Working and Done each get
 * their own layout, and every other phase shares a fallback. Buttons call back into UiFeedback's
 * Cancel, ConfirmAsync, RetryAsync and Dismiss, so this component keeps no state beyond its event
 * subscription. The toast rail renders after the dialog whether or not a dialog is open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// One renderer for <see cref="UiFeedback"/> — a centred confirmation / progress / success / failure
/// panel over a dark backdrop, plus the toast rail.
///
/// <para>The primary action of each panel carries <c>data-autofocus</c> and the dismissing one
/// <c>data-cancel</c>; while <c>Working</c> the panel only offers a spinner and a disabled button.</para>
/// </summary>
public class FeedbackHost : ComponentBase, IDisposable
{
    /// <summary>
    /// Every render reads from this service; OnInitialized subscribes to its Changed event and
    /// Dispose unsubscribes.
    /// </summary>
    [Inject] UiFeedback Ui { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var spec = Ui.Dialog;
        if (spec is not null)
        {
            // The phase is read once so that every switch below renders against the same value in
            // this pass.
            var phase = Ui.Current;
            // Error and Done override any requested tone. Otherwise Danger forces red, and failing
            // that the spec's own Tone is used. ConfirmPairing's removal dialog, for example, is
            // red while confirming and green once Done.
            var tone = phase switch
            {
                UiFeedback.Phase.Error => "red",
                UiFeedback.Phase.Done => "green",
                _ => spec.Danger ? "red" : spec.Tone,
            };

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "dlg-backdrop");
            // Clicking the dark backdrop outside the panel calls Cancel, the same as the Cancel
            // and Close buttons.
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Cancel()));
            __builder.OpenElement(3, "div");
            // The class carries the lower-cased phase name, such as phase-working or phase-done,
            // for phase-specific styling.
            __builder.AddAttribute(4, "class", "dlg phase-" + phase.ToString().ToLowerInvariant());
            __builder.AddAttribute(5, "role", "dialog");
            __builder.AddAttribute(6, "aria-modal", "true");
            // Every phase branch below gives its h2 the id dlg-title, so this reference always
            // points at a heading.
            __builder.AddAttribute(7, "aria-labelledby", "dlg-title");
            // Stops clicks inside the panel from bubbling to the backdrop, where they would
            // trigger Cancel.
            __builder.AddEventStopPropagationAttribute(8, "onclick", true);

            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "dlg-icon tone-" + tone);
            // Shows a spinner while working, a check when done, an x-circle on error, and the
            // spec's own icon in every other phase.
            switch (phase)
            {
                case UiFeedback.Phase.Working:
                    __builder.AddMarkupContent(11, "<span class=\"dlg-spin\" aria-hidden=\"true\"></span>");
                    break;
                case UiFeedback.Phase.Done:
                    __builder.AddMarkupContent(12, "<svg class=\"dlg-check\" viewBox=\"0 0 52 52\" aria-hidden=\"true\"><circle cx=\"26\" cy=\"26\" r=\"23\"></circle><path d=\"M15 27 l8 8 l15 -17\"></path></svg>");
                    break;
                case UiFeedback.Phase.Error:
                    __builder.OpenComponent<Icon>(13);
                    __builder.AddComponentParameter(14, "Name", "x-circle");
                    __builder.AddComponentParameter(15, "Size", 30);
                    __builder.CloseComponent();
                    break;
                default:
                    __builder.OpenComponent<Icon>(16);
                    __builder.AddComponentParameter(17, "Name", spec.Icon);
                    __builder.AddComponentParameter(18, "Size", 28);
                    __builder.CloseComponent();
                    break;
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n\n            ");

            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "dlg-main");
            switch (phase)
            {
                case UiFeedback.Phase.Working:
                    __builder.OpenElement(22, "h2");
                    __builder.AddAttribute(23, "id", "dlg-title");
                    // An empty WorkingText falls back to a generic label. WorkingNote falls back
                    // only when it is null, so an empty note shows an empty body.
                    __builder.AddContent(24, spec.WorkingText.Length > 0 ? spec.WorkingText : L.T("Working…", "Đang xử lý…"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(25, "\n                        ");
                    __builder.OpenElement(26, "div");
                    __builder.AddAttribute(27, "class", "dlg-body");
                    __builder.AddContent(28, spec.WorkingNote ?? L.T("Please wait a moment, do not close this window.", "Vui lòng chờ trong giây lát."));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(29, "\n                        ");
                    // Static progress track markup; no progress value is bound to it.
                    __builder.AddMarkupContent(30, "<div class=\"dlg-track\"><span></span></div>");
                    break;
                case UiFeedback.Phase.Done:
                {
                    __builder.OpenElement(31, "h2");
                    __builder.AddAttribute(32, "id", "dlg-title");
                    // Done and Error headings come from UiFeedback.Outcome; a null Outcome leaves
                    // the heading empty rather than failing.
                    __builder.AddContent(33, Ui.Outcome?.Title);
                    __builder.CloseElement();
                    var detail = Ui.Outcome?.Detail;
                    if (!string.IsNullOrEmpty(detail))
                    {
                        __builder.OpenElement(34, "div");
                        __builder.AddAttribute(35, "class", "dlg-body");
                        __builder.AddContent(36, detail);
                        __builder.CloseElement();
                    }
                    break;
                }
                case UiFeedback.Phase.Error:
                {
                    __builder.OpenElement(37, "h2");
                    __builder.AddAttribute(38, "id", "dlg-title");
                    __builder.AddContent(39, Ui.Outcome?.Title);
                    __builder.CloseElement();
                    var detail = Ui.Outcome?.Detail;
                    if (!string.IsNullOrEmpty(detail))
                    {
                        __builder.OpenElement(40, "div");
                        // Same layout as Done, except the body gets an extra err class.
                        __builder.AddAttribute(41, "class", "dlg-body err");
                        __builder.AddContent(42, detail);
                        __builder.CloseElement();
                    }
                    break;
                }
                // Covers the Confirm phase and any other phase not matched above, showing the
                // spec's Title and its Body when that is non-empty.
                default:
                    __builder.OpenElement(43, "h2");
                    __builder.AddAttribute(44, "id", "dlg-title");
                    __builder.AddContent(45, spec.Title);
                    __builder.CloseElement();
                    if (!string.IsNullOrEmpty(spec.Body))
                    {
                        __builder.OpenElement(46, "div");
                        __builder.AddAttribute(47, "class", "dlg-body");
                        __builder.AddContent(48, spec.Body);
                        __builder.CloseElement();
                    }
                    break;
            }
            // Key/value rows stay visible while confirming, are dimmed while working and are
            // hidden once the action has succeeded.
            if (spec.Rows.Count > 0 && phase != UiFeedback.Phase.Done)
            {
                __builder.OpenElement(49, "dl");
                // Outside Working, the class ends in a trailing space, which has no effect on
                // matching.
                __builder.AddAttribute(50, "class", "dlg-rows " + (phase == UiFeedback.Phase.Working ? "dim" : ""));
                foreach (var row in spec.Rows)
                {
                    __builder.OpenElement(51, "dt");
                    __builder.AddContent(52, row.Key);
                    __builder.CloseElement();
                    __builder.OpenElement(53, "dd");
                    __builder.AddContent(54, row.Value);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n\n            ");

            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "dlg-actions");
            switch (phase)
            {
                // Only this phase offers the action itself, calling ConfirmAsync directly; a
                // Danger spec swaps the primary style for danger-solid.
                case UiFeedback.Phase.Confirm:
                    __builder.OpenElement(58, "button");
                    __builder.AddAttribute(59, "type", "button");
                    __builder.AddAttribute(60, "class", "btn");
                    __builder.AddAttribute(61, "data-cancel");
                    __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Cancel()));
                    __builder.AddContent(63, L.T("Cancel", "Huỷ"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(64, "\n                        ");
                    __builder.OpenElement(65, "button");
                    __builder.AddAttribute(66, "type", "button");
                    __builder.AddAttribute(67, "class", "btn " + (spec.Danger ? "danger-solid" : "primary"));
                    __builder.AddAttribute(68, "data-autofocus");
                    __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ConfirmAsync()));
                    __builder.AddContent(70, spec.ConfirmText);
                    __builder.CloseElement();
                    break;
                // While working, the only button is disabled and has no handler, so no button here
                // can start the action again; the backdrop click still calls Cancel.
                case UiFeedback.Phase.Working:
                    __builder.OpenElement(71, "button");
                    __builder.AddAttribute(72, "type", "button");
                    __builder.AddAttribute(73, "class", "btn");
                    __builder.AddAttribute(74, "disabled");
                    __builder.AddContent(75, L.T("Please wait…", "Đang xử lý…"));
                    __builder.CloseElement();
                    break;
                // After success, a single Close button both cancels and takes focus.
                case UiFeedback.Phase.Done:
                    __builder.OpenElement(76, "button");
                    __builder.AddAttribute(77, "type", "button");
                    __builder.AddAttribute(78, "class", "btn primary");
                    __builder.AddAttribute(79, "data-cancel");
                    __builder.AddAttribute(80, "data-autofocus");
                    __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Cancel()));
                    __builder.AddContent(82, L.T("Close", "Đóng"));
                    __builder.CloseElement();
                    break;
                // Reached in Error and any other unlisted phase, offering Close and a RetryAsync
                // button.
                default:
                    __builder.OpenElement(83, "button");
                    __builder.AddAttribute(84, "type", "button");
                    __builder.AddAttribute(85, "class", "btn");
                    __builder.AddAttribute(86, "data-cancel");
                    __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Cancel()));
                    __builder.AddContent(88, L.T("Close", "Đóng"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(89, "\n                        ");
                    __builder.OpenElement(90, "button");
                    __builder.AddAttribute(91, "type", "button");
                    __builder.AddAttribute(92, "class", "btn primary");
                    __builder.AddAttribute(93, "data-autofocus");
                    __builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.RetryAsync()));
                    __builder.OpenComponent<Icon>(95);
                    __builder.AddComponentParameter(96, "Name", "refresh");
                    __builder.AddComponentParameter(97, "Size", 16);
                    __builder.CloseComponent();
                    __builder.AddContent(98, L.T("Try again", "Thử lại"));
                    __builder.CloseElement();
                    break;
            }
            __builder.CloseElement();

            // A bar whose CSS animation lasts AutoCloseMs; for example, 1000 gives
            // animation-duration:1000ms. A zero or negative value shows no bar.
            if (phase == UiFeedback.Phase.Done && spec.AutoCloseMs > 0)
            {
                __builder.OpenElement(99, "div");
                __builder.AddAttribute(100, "class", "dlg-autoclose");
                __builder.AddAttribute(101, "style", "animation-duration:" + spec.AutoCloseMs + "ms");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The toast rail is a polite live region, so new toasts are announced without interrupting
        // what the user is doing.
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "toasts");
        __builder.AddAttribute(104, "role", "status");
        __builder.AddAttribute(105, "aria-live", "polite");
        foreach (var t in Ui.Toasts)
        {
            __builder.OpenElement(106, "div");
            __builder.AddAttribute(107, "class", "toast " + t.Kind);
            // Keying each toast by Id lets Blazor keep the right element when a toast in the
            // middle of the list is removed, instead of reusing elements by position.
            __builder.SetKey(t.Id);
            __builder.OpenComponent<Icon>(108);
            // Kinds ok, err and warn get matching icons; any other kind shows info. The raw Kind
            // is also appended to the toast's class.
            __builder.AddComponentParameter(109, "Name", t.Kind switch
            {
                "ok" => "check",
                "err" => "x-circle",
                "warn" => "warning",
                _ => "info",
            });
            __builder.AddComponentParameter(110, "Size", 18);
            __builder.CloseComponent();
            __builder.AddMarkupContent(111, "\n            ");
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "grow");
            __builder.OpenElement(114, "b");
            __builder.AddContent(115, t.Title);
            __builder.CloseElement();
            if (!string.IsNullOrEmpty(t.Text))
            {
                __builder.OpenElement(116, "span");
                __builder.AddContent(117, t.Text);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(118, "\n            ");
            __builder.OpenElement(119, "button");
            __builder.AddAttribute(120, "type", "button");
            __builder.AddAttribute(121, "class", "toast-x");
            __builder.AddAttribute(122, "aria-label", L.T("Dismiss", "Đóng"));
            // The lambda captures this iteration's toast, so each close button dismisses its own
            // Id.
            __builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Dismiss(t.Id)));
            __builder.AddMarkupContent(124, "×");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnInitialized() => Ui.Changed += OnChanged;
    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so StateHasChanged is
    /// routed through InvokeAsync; the returned task is discarded.
    /// </summary>
    void OnChanged() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removing the handler stops a disposed component from being asked to render when the service
    /// changes.
    /// </summary>
    public void Dispose() => Ui.Changed -= OnChanged;
}

/*
 * Renders an ordered list of stages, each styled by comparing its index with Current. Earlier
 * stages are done and show a check icon. The stage at Current shows an x icon if Error is set and
 * its number otherwise. Later stages show only their number. Each item also carries the step's
 * Title and, when it is not empty, its Sub line.
 */
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

public class StageStepper : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter] public System.Collections.Generic.IReadOnlyList<StageStep> Steps { get; set; } = System.Array.Empty<StageStep>();
    /// <summary>
    /// The default -1 marks no stage as current, so every step renders unstyled with its number. A
    /// value at or beyond Steps.Count marks every step done.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public int Current { get; set; } = -1;
    [Microsoft.AspNetCore.Components.Parameter] public bool Error { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? AriaLabel { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "stepper");
        builder.AddAttribute(2, "aria-label", AriaLabel ?? L.T("Stages", "C\u00e1c b\u01b0\u1edbc"));

        for (int i = 0; i < Steps.Count; i++)
        {
            var step = Steps[i];
            // Example: Current 2 without Error gives the classes done, done, cur, then empty for
            // the rest.
            var state = i < Current ? "done" : i == Current ? (Error ? "err" : "cur") : "";

            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", state);
            // Null omits aria-current, so only the current item is announced as the current step.
            builder.AddAttribute(5, "aria-current", i == Current ? "step" : null);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "sd");
            if (state == "done")
            {
                // Each branch uses its own sequence numbers, so Blazor can tell the check, the x
                // and the plain number apart when a step changes state.
                builder.OpenComponent<Icon>(8);
                builder.AddComponentParameter(9, "Name", "check");
                builder.AddComponentParameter(10, "Size", 16);
                builder.AddComponentParameter(11, "Stroke", 3d);
                builder.CloseComponent();
            }
            else if (state == "err")
            {
                builder.OpenComponent<Icon>(12);
                builder.AddComponentParameter(13, "Name", "x");
                builder.AddComponentParameter(14, "Size", 16);
                builder.AddComponentParameter(15, "Stroke", 3d);
                builder.CloseComponent();
            }
            else
            {
                // Displayed numbers are 1-based.
                builder.AddContent(16, i + 1);
            }
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n            ");

            builder.OpenElement(18, "b");
            builder.AddContent(19, step.Title);
            builder.CloseElement();

            if (!string.IsNullOrEmpty(step.Sub))
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "ss");
                builder.AddContent(22, step.Sub);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

/*
 * Renders a placeholder block: an Icon component at size 28, the Text message beneath it, then any
 * ChildContent for extra detail, all inside a div with class empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>An icon + a short message for a list/table with nothing in it (optionally a bit of detail below).</summary>
public class EmptyState : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "chart";
    [Parameter] public string Text { get; set; } = "";
    [Parameter] public string? Style { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "empty");
        // Style lets callers adjust spacing, as BarChart does with a top margin, while Donut
        // passes none.
        __builder.AddAttribute(2, "style", Style);
        __builder.OpenComponent<Icon>(3);
        __builder.AddComponentParameter(4, "Name", Icon);
        __builder.AddComponentParameter(5, "Size", 28);
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\n    ");
        __builder.OpenElement(7, "div");
        __builder.AddContent(8, Text);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        // ChildContent is optional and is placed last, after the message.
        __builder.AddContent(10, ChildContent);
        __builder.CloseElement();
    }
}

/*
 * Renders a placeholder block with a 28-pixel icon, a line of text and any child content; Donut,
 * for example, uses it when it has no positive values.
 */
using Microsoft.AspNetCore.Components;

namespace LanmeLia.Center.Components.Ui;

public class EmptyState : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "chart";
    [Parameter] public string Text { get; set; } = "";
    [Parameter] public string? Style { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "empty");
        // A null Style leaves the attribute out of the rendered element.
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
        // A null ChildContent adds nothing after the text.
        __builder.AddContent(10, ChildContent);
        __builder.CloseElement();
    }
}

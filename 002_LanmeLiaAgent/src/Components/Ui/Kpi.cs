using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// One figure card of a "kpis" row: a toned icon tile, a label, the value and an optional note.
/// ChildContent (e.g. a ProgressBar) goes under the value.
/// </summary>
public class Kpi : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "chart";
    /// <summary>blue / green / amber / gray, as the tone-* classes.</summary>
    [Parameter] public string Tone { get; set; } = "blue";
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";
    /// <summary>md / sm shrink long values.</summary>
    [Parameter] public string? ValueClass { get; set; }
    [Parameter] public string? Note { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card kpi");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "kpi-top");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "tile sm tone-" + Tone);
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", Icon);
        __builder.AddComponentParameter(8, "Size", 16);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "sub");
        __builder.AddContent(11, Label);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", string.IsNullOrEmpty(ValueClass) ? "v" : "v " + ValueClass);
        __builder.AddContent(14, Value);
        __builder.CloseElement();
        __builder.AddContent(15, ChildContent);
        // A null or empty note renders nothing, so cards without one keep the same height rules.
        if (!string.IsNullOrEmpty(Note))
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "sub");
            __builder.AddContent(18, Note);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

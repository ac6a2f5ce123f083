using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// One figure card: a toned icon tile and label, then the value with its unit, any extra content
/// (a bar, or the whole value block when Value is null) and a note underneath.
/// </summary>
public class Kpi : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "chart";
    /// <summary>Names a tone-* class: blue, green, amber, red, gray.</summary>
    [Parameter] public string Tone { get; set; } = "blue";
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string? Value { get; set; }
    [Parameter] public string? Unit { get; set; }
    [Parameter] public string? Note { get; set; }
    /// <summary>Extra class on the value, e.g. "md" for a text value instead of a number.</summary>
    [Parameter] public string? ValueClass { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kpi");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kpi-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "tile tone-" + Tone);
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", Icon);
        builder.AddComponentParameter(8, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "kpi-label");
        builder.AddContent(11, Label);
        builder.CloseElement();
        builder.CloseElement();
        if (Value is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", ("kpi-value " + ValueClass).Trim());
            builder.AddContent(14, Value);
            if (!string.IsNullOrEmpty(Unit))
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "kpi-unit");
                builder.AddContent(17, " " + Unit);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddContent(18, ChildContent);
        if (!string.IsNullOrEmpty(Note))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "kpi-note");
            builder.AddContent(21, Note);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/*
 * Renders a span with class "pill" plus the Tone class, holding Text and, unless Dot is false, a
 * leading dot span hidden from screen readers, so only the text is read out.
 */
namespace LanmeLia.Agent.Components.Ui;

public class Pill : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter] public string Tone { get; set; } = "mute";
    [Microsoft.AspNetCore.Components.Parameter] public string Text { get; set; } = "";
    [Microsoft.AspNetCore.Components.Parameter] public bool Dot { get; set; } = true;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "pill " + Tone);
        if (Dot)
        {
            builder.AddMarkupContent(2, "<span class=\"dot\" aria-hidden=\"true\"></span>");
        }
        builder.AddContent(3, Text);
        builder.CloseElement();
    }
}

/*
 * Renders a progress block: an optional header row with a label and a right-hand figure, a meter
 * carrying progressbar ARIA values and a fill span sized by Value, and an optional note below.
 * Tone picks both the track and the fill classes. Indeterminate replaces the percentage with a
 * fixed 35% fill, adds the indeterminate class and leaves out the current value.
 */
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Ui;

public class ProgressBar : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>Gi\u00e1 tr\u1ecb 0-100.</summary>
    [Microsoft.AspNetCore.Components.Parameter] public double Value { get; set; }

    /// <summary>blue / green / amber / red</summary>
    [Microsoft.AspNetCore.Components.Parameter] public string Tone { get; set; } = "blue";

    [Microsoft.AspNetCore.Components.Parameter] public string Size { get; set; } = "";

    [Microsoft.AspNetCore.Components.Parameter] public string? Label { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? Right { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? Note { get; set; }

    [Microsoft.AspNetCore.Components.Parameter] public bool ShowPercent { get; set; } = true;
    [Microsoft.AspNetCore.Components.Parameter] public bool Indeterminate { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? AriaLabel { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string? Class { get; set; }

    /// <summary>
    /// Track knows four tones and gives any other an empty class, while FillClass knows more and
    /// falls back to fill-blue. Tone "gray" gives no track class and fill-gray; an unknown "purple"
    /// gives none and fill-blue.
    /// </summary>
    private string Track => Tone switch { "blue" => "blue", "green" => "green", "amber" => "amber", "red" => "red", _ => "" };
    private string FillClass => Tone switch
    {
        "green" => "fill-green", "amber" => "fill-amber", "red" => "fill-red",
        "gray" => "fill-gray", "navy" => "fill-navy", "blue-lt" => "fill-blue-lt", _ => "fill-blue",
    };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "progress " + Tone + " " + Class);

        // ShowPercent defaults to true, so the header row is left out only when it is false and
        // both Label and Right are null.
        if (Label != null || Right != null || ShowPercent)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "progress-top");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "lbl-t");
            builder.AddContent(6, Label);
            builder.CloseElement();
            builder.OpenElement(7, "b");
            // Right replaces the percentage. An indeterminate bar with no Right shows an empty
            // figure instead of a percent.
            builder.AddContent(8, Right ?? (ShowPercent && !Indeterminate ? Fmt.Pct(Value) + "%" : ""));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "meter " + Track + " " + Size + " " + (Indeterminate ? "indeterminate" : ""));
        builder.AddAttribute(11, "role", "progressbar");
        builder.AddAttribute(12, "aria-valuemin", "0");
        builder.AddAttribute(13, "aria-valuemax", "100");
        // A null value drops aria-valuenow, which tells screen readers the bar is indeterminate.
        builder.AddAttribute(14, "aria-valuenow", Indeterminate ? null : Fmt.Pct(Value));
        builder.AddAttribute(15, "aria-label", AriaLabel ?? Label ?? L.T("Progress", "Ti\u1ebfn tr\u00ecnh"));
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", FillClass);
        builder.AddAttribute(18, "style", "width:" + (Indeterminate ? "35" : Fmt.Css(Value)) + "%");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Note))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "progress-note");
            builder.AddContent(21, Note);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

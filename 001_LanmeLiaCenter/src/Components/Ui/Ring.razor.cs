/*
 * Draws a circular gauge in a 36-unit SVG scaled to Size pixels. It has a full track circle, a
 * coloured arc whose dash length is proportional to Percent, and Text centred on top. The arc is
 * drawn after the track so it paints over it.
 */
using LanmeLia.Center.Services;

namespace LanmeLia.Center.Components.Ui;

public class Ring : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter] public double Percent { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string Text { get; set; } = "";
    [Microsoft.AspNetCore.Components.Parameter] public string Color { get; set; } = "#15803D";
    [Microsoft.AspNetCore.Components.Parameter] public string Track { get; set; } = "#E7F6EC";
    [Microsoft.AspNetCore.Components.Parameter] public int Size { get; set; } = 78;
    [Microsoft.AspNetCore.Components.Parameter] public string AriaLabel { get; set; } = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "width", Size);
        builder.AddAttribute(2, "height", Size);
        builder.AddAttribute(3, "viewBox", "0 0 36 36");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", AriaLabel);

        builder.OpenElement(6, "circle");
        builder.AddAttribute(7, "cx", "18");
        builder.AddAttribute(8, "cy", "18");
        builder.AddAttribute(9, "r", "15");
        builder.AddAttribute(10, "fill", "none");
        builder.AddAttribute(11, "stroke", Track);
        builder.AddAttribute(12, "stroke-width", "4");
        builder.CloseElement();

        // Zero or negative Percent skips the arc, leaving only the track.
        if (Percent > 0)
        {
            // 94.25 is the circumference of the r=15 circle (2π·15). Percent is clamped to 0-100,
            // so 50 gives a 47.125 dash and anything above 100 gives a full ring.
            var dash = 94.25 * System.Math.Clamp(Percent, 0d, 100d) / 100d;
            builder.OpenElement(13, "circle");
            builder.AddAttribute(14, "cx", "18");
            builder.AddAttribute(15, "cy", "18");
            builder.AddAttribute(16, "r", "15");
            builder.AddAttribute(17, "fill", "none");
            builder.AddAttribute(18, "stroke", Color);
            builder.AddAttribute(19, "stroke-width", "4");
            // The gap equals a full circumference, so the arc is drawn once and never repeats
            // around the circle.
            builder.AddAttribute(20, "stroke-dasharray", Fmt.N(dash) + " 94.25");
            // Rotating by -90 degrees moves the start of the stroke from the 3 o'clock point to
            // the top.
            builder.AddAttribute(21, "transform", "rotate(-90 18 18)");
            builder.AddAttribute(22, "stroke-linecap", "round");
            builder.CloseElement();
        }

        builder.OpenElement(23, "text");
        builder.AddAttribute(24, "x", "18");
        builder.AddAttribute(25, "y", "21");
        builder.AddAttribute(26, "text-anchor", "middle");
        // Longer text gets a smaller font: "100%" (4 characters) uses 9 and "12.5%" (5 characters)
        // uses 7.
        builder.AddAttribute(27, "font-size", Text.Length > 4 ? "7" : "9");
        builder.AddAttribute(28, "font-weight", "700");
        builder.AddAttribute(29, "fill", "#0F172A");
        builder.AddContent(30, Text);
        builder.CloseElement();

        builder.CloseElement();
    }
}

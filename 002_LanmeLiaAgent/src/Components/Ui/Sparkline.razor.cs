/*
 * Draws Values as an SVG polyline scaled to fit Width × Height, and renders nothing at all when
 * there are fewer than two points.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Agent.Services;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// Đường xu hướng tải lên (Mockup Docker.html .chanrow chart).
/// </summary>
public class Sparkline : ComponentBase
{
    [Parameter] public IReadOnlyList<double> Values { get; set; } = [];
    [Parameter] public int Width { get; set; } = 110;
    [Parameter] public int Height { get; set; } = 34;
    [Parameter] public string Color { get; set; } = "#15803D";
    [Parameter] public string AriaLabel { get; set; } = "";

    string Points
    {
        get
        {
            // Callers reach this only through BuildRenderTree, after it has checked that there are
            // at least two values, so Max, Min and the Count − 1 divisor are all safe.
            double max = Values.Max();
            double min = Values.Min();
            double range = max - min;
            // Equal values would give a zero range; 1 is used instead, so the line is flat at the
            // bottom.
            if (range <= 0) range = 1;
            var pts = new List<string>();
            for (int i = 0; i < Values.Count; i++)
            {
                double x = Width * i / (Values.Count - 1.0);
                // Min maps to Height − 4 and max to 4, leaving 4px padding. With Height 34, Width
                // 110 and values [2,5,8], the points are (0,30), (55,17) and (110,4).
                double y = Height - 4 - (Height - 8) * (Values[i] - min) / range;
                pts.Add($"{Fmt.N(x)},{Fmt.N(y)}");
            }
            return string.Join(" ", pts);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Values.Count < 2) return;
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "width", Width);
        __builder.AddAttribute(2, "height", Height);
        __builder.AddAttribute(3, "viewBox", $"0 0 {Width} {Height}");
        __builder.AddAttribute(4, "role", "img");
        __builder.AddAttribute(5, "aria-label", AriaLabel);
        __builder.OpenElement(6, "polyline");
        __builder.AddAttribute(7, "points", Points);
        __builder.AddAttribute(8, "fill", "none");
        __builder.AddAttribute(9, "stroke", Color);
        __builder.AddAttribute(10, "stroke-width", "2.5");
        __builder.AddAttribute(11, "stroke-linecap", "round");
        __builder.AddAttribute(12, "stroke-linejoin", "round");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

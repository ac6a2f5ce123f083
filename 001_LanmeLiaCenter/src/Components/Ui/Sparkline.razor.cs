/*
 * Draws a small line chart of Values as one SVG polyline. The series is stretched evenly across
 * Width, and its min-max range is scaled into Height with 4 units of padding at top and bottom.
 */
using LanmeLia.Center.Services;

namespace LanmeLia.Center.Components.Ui;

public class Sparkline : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter] public System.Collections.Generic.IReadOnlyList<double> Values { get; set; } = System.Array.Empty<double>();
    [Microsoft.AspNetCore.Components.Parameter] public int Width { get; set; } = 110;
    [Microsoft.AspNetCore.Components.Parameter] public int Height { get; set; } = 34;
    [Microsoft.AspNetCore.Components.Parameter] public string Color { get; set; } = "#15803D";
    [Microsoft.AspNetCore.Components.Parameter] public string AriaLabel { get; set; } = "";

    /// <summary>
    /// Index i maps to x = Width·i/(Count-1) and value v to y = Height-4-(Height-8)·(v-lo)/range.
    /// Example with the defaults and [2,5,8]: range is 6 and the points are (0,30), (55,17),
    /// (110,4). A flat series forces range to 1, so every point sits at y = Height-4.
    /// </summary>
    private string Points
    {
        get
        {
            var lo = System.Linq.Enumerable.Min(Values);
            var hi = System.Linq.Enumerable.Max(Values);
            var range = hi - lo; if (range <= 0) range = 1;
            var pts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < Values.Count; i++)
            {
                var x = (double)Width * i / (Values.Count - 1);
                var y = Height - 4 - (Height - 8) * (Values[i] - lo) / range;
                pts.Add(Fmt.N(x) + "," + Fmt.N(y));
            }
            return string.Join(" ", pts);
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Fewer than two values renders nothing. This also keeps Points from calling Min or Max on
        // an empty list and from dividing by Count-1 = 0.
        if (Values.Count < 2) return;

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "width", Width);
        builder.AddAttribute(2, "height", Height);
        builder.AddAttribute(3, "viewBox", "0 0 " + Width + " " + Height);
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", AriaLabel);
        builder.OpenElement(6, "polyline");
        builder.AddAttribute(7, "points", Points);
        builder.AddAttribute(8, "fill", "none");
        builder.AddAttribute(9, "stroke", Color);
        builder.AddAttribute(10, "stroke-width", "2.5");
        builder.AddAttribute(11, "stroke-linecap", "round");
        builder.AddAttribute(12, "stroke-linejoin", "round");
        builder.CloseElement();
        builder.CloseElement();
    }
}

/*
 * Plots a time series as an SVG polyline with a dot per point, five horizontal gridlines with
 * value labels, and date labels at both ends. Points are sorted by time first. Fewer than two
 * points render an EmptyState card instead of a chart. The local functions X and Y map times and
 * values into the fixed plot area, and Label formats values with Format or Fmt.N.
 */
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// A line over time with dots at each point, on the same 700×222 plot as BarChart (x 56..696,
/// y 16..196). The y axis starts at zero and tops out at a nice number; x is spaced by time, not by
/// index, so a gap between backups shows as a longer segment.
/// </summary>
public class LineChart : ComponentBase
{
    [Parameter] public IReadOnlyList<ChartPoint> Points { get; set; } = Array.Empty<ChartPoint>();
    [Parameter] public Func<double, string>? Format { get; set; }
    [Parameter] public string AriaLabel { get; set; } = "";
    [Parameter] public string? EmptyText { get; set; }
    [Parameter] public string Color { get; set; } = "#12355B";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sorting makes the polyline run left to right even when Points arrive in any order. It
        // also makes pts[0] and pts[^1] the earliest and latest points, which t0, span and the end
        // labels rely on.
        var pts = Points.OrderBy(p => p.X).ToList();
        // A single point has no time span to spread over and no segment to draw, so zero or one
        // point counts as empty.
        if (pts.Count < 2)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Icon", "chart");
            builder.AddComponentParameter(2, "Text", EmptyText ?? L.T("No data yet", "Chưa có dữ liệu"));
            builder.AddComponentParameter(3, "Style", "margin-top:14px");
            builder.CloseComponent();
            return;
        }

        // The top gridline is 4 × step, so the four bands between the five gridlines share the
        // range up to the largest value. The Y function clamps at that value.
        double step = ChartMath.Nice(pts.Max(p => p.Y) / 4);
        double top = step * 4;
        // Flooring span at one tick avoids dividing by zero when every point has the same time. In
        // that case X puts all dots at 56.
        double t0 = pts[0].X.Ticks, span = Math.Max(1, pts[^1].X.Ticks - t0);
        // Maps the earliest time to x 56 and the latest to 696. A point halfway in time lands at
        // 56 + 640 × 0.5 = 376.
        double X(ChartPoint p) => 56 + 640 * (p.X.Ticks - t0) / span;
        // Maps 0 to y 196 and top to 16, and clamps negative values to the baseline. With top 40,
        // a value of 10 gives 196 − 180 × 10/40 = 151.
        double Y(double v) => 196 - 180 * Math.Max(0, v) / top;
        string Label(double v) => Format is null ? Fmt.N(v) : Format(v);

        builder.OpenElement(4, "figure");
        builder.AddAttribute(5, "class", "chart");
        builder.OpenElement(6, "svg");
        builder.AddAttribute(7, "viewBox", "0 0 700 222");
        builder.AddAttribute(8, "role", "img");
        builder.AddAttribute(9, "aria-label", AriaLabel);
        // Gridline g sits at value step × g. g == 0 is the baseline, drawn in the darker stroke.
        for (int g = 0; g <= 4; g++)
        {
            double gy = Y(step * g);
            builder.OpenElement(10, "line");
            builder.AddAttribute(11, "x1", "56");
            builder.AddAttribute(12, "y1", Fmt.N(gy));
            builder.AddAttribute(13, "x2", "696");
            builder.AddAttribute(14, "y2", Fmt.N(gy));
            builder.AddAttribute(15, "stroke", g == 0 ? "#CBD5E1" : "#EEF1F5");
            builder.CloseElement();
            builder.OpenElement(16, "text");
            // With text-anchor end at x 50, the value labels are right-aligned 6 units left of the
            // plot's left edge.
            builder.AddAttribute(17, "x", "50");
            // Shifting the 11-unit text 4 down roughly centres it on its gridline.
            builder.AddAttribute(18, "y", Fmt.N(gy + 4));
            builder.AddAttribute(19, "font-size", "11");
            builder.AddAttribute(20, "fill", "#556274");
            builder.AddAttribute(21, "text-anchor", "end");
            builder.AddContent(22, Label(step * g));
            builder.CloseElement();
        }
        builder.OpenElement(23, "polyline");
        // SVG points takes space-separated "x,y" pairs in sorted order. Fmt.N supplies each
        // coordinate.
        builder.AddAttribute(24, "points", string.Join(" ", pts.Select(p => Fmt.N(X(p)) + "," + Fmt.N(Y(p.Y)))));
        builder.AddAttribute(25, "fill", "none");
        builder.AddAttribute(26, "stroke", Color);
        builder.AddAttribute(27, "stroke-width", "2.5");
        builder.AddAttribute(28, "stroke-linejoin", "round");
        builder.CloseElement();
        foreach (var p in pts)
        {
            builder.OpenElement(29, "circle");
            builder.AddAttribute(30, "cx", Fmt.N(X(p)));
            builder.AddAttribute(31, "cy", Fmt.N(Y(p.Y)));
            builder.AddAttribute(32, "r", "3.5");
            builder.AddAttribute(33, "fill", Color);
            builder.OpenElement(34, "title");
            // An SVG title child is shown as the dot's hover tooltip and gives each point its date
            // and value.
            builder.AddContent(35, Fmt.D(p.X) + ": " + Label(p.Y));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Only the first and last dates are labelled; the dots carry the rest in their titles.
        builder.OpenElement(36, "text");
        builder.AddAttribute(37, "x", "56");
        // y 214 lies below the plot bottom at 196, inside the 222-high viewBox.
        builder.AddAttribute(38, "y", "214");
        builder.AddAttribute(39, "font-size", "11");
        builder.AddAttribute(40, "fill", "#556274");
        builder.AddContent(41, Fmt.D(pts[0].X));
        builder.CloseElement();
        builder.OpenElement(42, "text");
        builder.AddAttribute(43, "x", "696");
        builder.AddAttribute(44, "y", "214");
        builder.AddAttribute(45, "font-size", "11");
        builder.AddAttribute(46, "fill", "#556274");
        builder.AddAttribute(47, "text-anchor", "end");
        builder.AddContent(48, Fmt.D(pts[^1].X));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

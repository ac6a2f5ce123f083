/*
 * Renders a stacked bar chart as SVG inside a figure, or an EmptyState panel when there is nothing
 * positive to plot. Every render recomputes the layout from Bars. The tallest stack sets a rounded
 * axis with four equal steps, and each group gets an equal horizontal slot. The A and B parts are
 * stacked bottom to top, with a red dot above any group that reports errors. Format, when given,
 * replaces Fmt.N for both the y-axis labels and the tooltips, so both show the same units.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// A little analytics chart, drawn as plain SVG: one stacked bar per group with an auto-scaled axis and
/// an optional failure marker.
/// </summary>
public class BarChart : ComponentBase
{
    [Parameter] public IReadOnlyList<ChartBar> Bars { get; set; } = Array.Empty<ChartBar>();
    /// <summary>Number formatter for tooltips and the y-axis labels.</summary>
    [Parameter] public Func<double, string>? Format { get; set; }
    [Parameter] public string ColorA { get; set; } = "#12355B";
    [Parameter] public string ColorB { get; set; } = "#60A5FA";
    [Parameter] public string AriaLabel { get; set; } = "";
    [Parameter] public string? EmptyText { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        int n = Bars.Count;
        // This is the height of the tallest stack, because the chart scales against A + B rather
        // than against either part alone.
        double max = n == 0 ? 0 : Bars.Max(b => b.A + b.B);
        // All-zero data shows the empty panel instead of a chart with flat bars, and returning
        // here skips the figure entirely.
        if (n == 0 || max <= 0)
        {
            __builder.OpenComponent<EmptyState>(0);
            __builder.AddComponentParameter(1, "Icon", "chart");
            __builder.AddComponentParameter(2, "Text", EmptyText ?? L.T("No data yet", "Chưa có dữ liệu"));
            __builder.AddComponentParameter(3, "Style", "margin-top:14px");
            __builder.CloseComponent();
            return;
        }

        // These are viewBox units: the plot spans x 56 to 696 and y 16 to 196 (baseline minus
        // height), and the x labels sit below it at y 214 inside the 700 × 222 viewBox.
        const double Left = 56, PlotW = 640, Axis = 196, PlotH = 180;
        // Nice rounds up, so axisMax is never below max and the top gridline clears the tallest
        // bar; for example, max 730 gives 182.5, then step 200 and an axis from 0 to 800.
        double step = ChartMath.Nice(max / 4);
        double axisMax = step * 4;
        double slot = PlotW / n;
        // Each bar takes 62% of its slot, capped at 34 units: 5 bars give slot 128 and width 34,
        // while 12 bars give slot 53.3 and width about 33.1.
        double bw = Math.Min(34, slot * 0.62);
        int every = n > 10 ? 2 : 1;                 // thin the axis labels once a year of months crams them

        __builder.OpenElement(4, "figure");
        __builder.AddAttribute(5, "class", "chart");
        __builder.OpenElement(6, "svg");
        __builder.AddAttribute(7, "viewBox", "0 0 700 222");
        __builder.AddAttribute(8, "role", "img");
        __builder.AddAttribute(9, "aria-label", AriaLabel);

        // gridlines + y-axis labels
        __builder.OpenElement(10, "g");
        __builder.AddAttribute(11, "stroke", "#EEF1F5");
        __builder.AddAttribute(12, "stroke-width", "1");
        // Gridlines start at i = 1 because the baseline at i = 0 is drawn separately in a darker
        // stroke; with PlotH 180 they fall at y 151, 106, 61 and 16.
        for (int i = 1; i <= 4; i++)
        {
            double y = Axis - PlotH * i / 4;
            __builder.OpenElement(13, "line");
            __builder.AddAttribute(14, "x1", Fmt.N(Left));
            __builder.AddAttribute(15, "y1", Fmt.N(y));
            __builder.AddAttribute(16, "x2", Fmt.N(Left + PlotW));
            __builder.AddAttribute(17, "y2", Fmt.N(y));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n            ");
        __builder.OpenElement(19, "g");
        __builder.AddAttribute(20, "font-size", "11");
        __builder.AddAttribute(21, "fill", "#556274");
        __builder.AddAttribute(22, "text-anchor", "end");
        for (int i = 0; i <= 4; i++)
        {
            double y = Axis - PlotH * i / 4;
            __builder.OpenElement(23, "g");
            __builder.OpenElement(24, "text");
            __builder.AddAttribute(25, "x", Fmt.N(Left - 6));
            // The +4 shifts the right-aligned text down so its middle, not its baseline, lines up
            // with the gridline.
            __builder.AddAttribute(26, "y", Fmt.N(y + 4));
            __builder.AddContent(27, Format != null ? Format(step * i) : Fmt.N(step * i));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n            ");
        // baseline
        __builder.OpenElement(29, "line");
        __builder.AddAttribute(30, "x1", Fmt.N(Left));
        __builder.AddAttribute(31, "y1", Fmt.N(Axis));
        __builder.AddAttribute(32, "x2", Fmt.N(Left + PlotW));
        __builder.AddAttribute(33, "y2", Fmt.N(Axis));
        __builder.AddAttribute(34, "stroke", "#CBD5E1");
        __builder.CloseElement();

        // Each iteration reuses the same builder sequence numbers, which is how Blazor matches
        // repeated frames between renders, so they must stay literal constants.
        for (int i = 0; i < n; i++)
        {
            var bar = Bars[i];
            double cx = Left + slot * i + slot / 2;
            string tip = bar.Label + ": " + (Format != null ? Format(bar.A + bar.B) : Fmt.N(bar.A + bar.B))
                       + (bar.Errors > 0 ? " · " + L.F("{0} errors", "{0} lỗi", bar.Errors) : "");

            __builder.OpenElement(35, "g");
            // A title as the first child of the group is shown by browsers as the hover tooltip
            // for the whole stack.
            __builder.OpenElement(36, "title"); __builder.AddContent(37, tip); __builder.CloseElement();

            double ha = PlotH * bar.A / axisMax;
            if (ha > 0)
            {
                __builder.OpenElement(38, "rect");
                __builder.AddAttribute(39, "x", Fmt.N(cx - bw / 2));
                __builder.AddAttribute(40, "y", Fmt.N(Axis - ha));
                __builder.AddAttribute(41, "width", Fmt.N(bw));
                // A non-zero part is kept at least one unit tall so that tiny values stay visible.
                __builder.AddAttribute(42, "height", Fmt.N(Math.Max(1, ha)));
                __builder.AddAttribute(43, "rx", "3");
                __builder.AddAttribute(44, "fill", ColorA);
                __builder.CloseElement();
            }
            double hb = PlotH * bar.B / axisMax;
            if (hb > 0)
            {
                __builder.OpenElement(45, "rect");
                __builder.AddAttribute(46, "x", Fmt.N(cx - bw / 2));
                __builder.AddAttribute(47, "y", Fmt.N(Axis - ha - hb));
                __builder.AddAttribute(48, "width", Fmt.N(bw));
                __builder.AddAttribute(49, "height", Fmt.N(Math.Max(1, hb)));
                __builder.AddAttribute(50, "rx", "3");
                __builder.AddAttribute(51, "fill", ColorB);
                __builder.CloseElement();
            }
            if (bar.Errors > 0)
            {
                __builder.OpenElement(52, "circle");
                __builder.AddAttribute(53, "cx", Fmt.N(cx));
                // The dot floats 12 units above the stack but is clamped at y 22 so the radius-5
                // circle stays inside the viewBox; a full-height bar would otherwise put it at y
                // 4.
                __builder.AddAttribute(54, "cy", Fmt.N(Math.Max(22, Axis - ha - hb - 12)));
                __builder.AddAttribute(55, "r", "5");
                __builder.AddAttribute(56, "fill", "#B91C1C");
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // With every = 2, this labels the indices that share the last index's parity: for 12
            // bars that is indices 1, 3 … 11, so the final bar is always labelled.
            if (i % every == (n - 1) % every) // keep the last label
            {
                __builder.OpenElement(57, "g");
                __builder.OpenElement(58, "text");
                __builder.AddAttribute(59, "x", Fmt.N(cx));
                __builder.AddAttribute(60, "y", "214");
                __builder.AddAttribute(61, "font-size", "11");
                __builder.AddAttribute(62, "fill", "#556274");
                __builder.AddAttribute(63, "text-anchor", "middle");
                __builder.AddContent(64, bar.Label);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

/*
 * Renders a donut chart of proportional shares as SVG, followed by an optional legend, or an
 * EmptyState panel when no slice has a positive value. Slices are filtered once, and the same
 * filtered list drives the ring, the default accessible label and the legend, so all three agree.
 * Each slice is a stroked circle whose dash pattern covers its share of the ring. The running
 * total of earlier shares rotates each arc to start where the previous one ended.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// A donut of <see cref="Slices"/> by share, with the total (or a caption) in the middle and an
/// optional legend — e.g. “which machine is using the repository?” or “what happened during the last
/// backups?”.
/// </summary>
public class Donut : ComponentBase
{
    [Parameter] public IReadOnlyList<ChartSlice> Slices { get; set; } = Array.Empty<ChartSlice>();
    /// <summary>The number drawn in the middle (e.g. the total size).</summary>
    [Parameter] public string? CenterText { get; set; }
    [Parameter] public string? CenterSub { get; set; }
    [Parameter] public int Size { get; set; } = 140;
    [Parameter] public bool ShowLegend { get; set; } = true;
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? EmptyText { get; set; }
    /// <summary>How to format each slice's value in the legend.</summary>
    [Parameter] public Func<double, string>? Format { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Zero and negative slices are dropped here, so they never appear in the ring or the
        // legend and cannot skew the total.
        var slices = Slices.Where(s => s.Value > 0).ToList();
        double total = slices.Sum(s => s.Value);
        if (total <= 0)
        {
            __builder.OpenComponent<EmptyState>(0);
            __builder.AddComponentParameter(1, "Icon", "database");
            __builder.AddComponentParameter(2, "Text", EmptyText ?? L.T("No data yet", "Chưa có dữ liệu"));
            __builder.CloseComponent();
            return;
        }

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "donut-wrap");
        __builder.OpenElement(5, "svg");
        __builder.AddAttribute(6, "width", Size);
        __builder.AddAttribute(7, "height", Size);
        __builder.AddAttribute(8, "viewBox", "0 0 42 42");
        __builder.AddAttribute(9, "role", "img");
        // Without AriaLabel, the label lists each slice followed by its share through Fmt.Pct; for
        // example, values 3 and 1 pass 75 and 25.
        __builder.AddAttribute(10, "aria-label", AriaLabel ??
            string.Join(", ", slices.Select(s => s.Label + " " + Fmt.Pct(100.0 * s.Value / total) + "%")));

        // The track, then one stroked arc per slice starting at 12 o'clock (stroke-dashoffset = 25 - sum).
        __builder.AddMarkupContent(11, "<circle cx=\"21\" cy=\"21\" r=\"15.9155\" fill=\"none\" stroke=\"#EEF1F5\" stroke-width=\"6\"></circle>");
        // This is the running sum of earlier percentages, which moves each new arc past the ones
        // already drawn.
        double offset = 0;
        foreach (var s in slices)
        {
            double pct = 100.0 * s.Value / total;
            double gap = 25 - offset;
            offset += pct;
            __builder.OpenElement(12, "circle");
            __builder.AddAttribute(13, "cx", "21");
            __builder.AddAttribute(14, "cy", "21");
            // A radius of 15.9155 gives a circumference of about 100, so dash lengths can be
            // written directly in percent.
            __builder.AddAttribute(15, "r", "15.9155");
            __builder.AddAttribute(16, "fill", "none");
            __builder.AddAttribute(17, "stroke", s.Color);
            __builder.AddAttribute(18, "stroke-width", "6");
            // A dash of pct and then a gap of 100 − pct leaves exactly one visible arc per circle;
            // for example, slices 60 and 40 give dasharray 60 40 with offset 25, then 40 60 with
            // offset −35.
            __builder.AddAttribute(19, "stroke-dasharray", Fmt.N(pct) + " " + Fmt.N(100 - pct));
            __builder.AddAttribute(20, "stroke-dashoffset", Fmt.N(gap));
            __builder.CloseElement();
        }

        if (CenterText != null)
        {
            __builder.OpenElement(21, "g");
            __builder.OpenElement(22, "text");
            __builder.AddAttribute(23, "x", "21");
            // The main text sits at 22.5 when it stands alone so it looks centred, and rises to 20
            // to make room for the sub line at 26.
            __builder.AddAttribute(24, "y", CenterSub == null ? "22.5" : "20");
            __builder.AddAttribute(25, "text-anchor", "middle");
            __builder.AddAttribute(26, "font-size", "6");
            __builder.AddAttribute(27, "font-weight", "700");
            __builder.AddAttribute(28, "fill", "#0F172A");
            __builder.AddContent(29, CenterText);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (CenterSub != null)
        {
            __builder.OpenElement(30, "g");
            __builder.OpenElement(31, "text");
            __builder.AddAttribute(32, "x", "21");
            __builder.AddAttribute(33, "y", "26");
            __builder.AddAttribute(34, "text-anchor", "middle");
            __builder.AddAttribute(35, "font-size", "3.6");
            __builder.AddAttribute(36, "fill", "#556274");
            __builder.AddContent(37, CenterSub);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement(); // svg

        if (ShowLegend)
        {
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "donut-legend");
            foreach (var s in slices)
            {
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "li");
                __builder.OpenElement(42, "span");
                __builder.AddAttribute(43, "class", "sw");
                // The swatch repeats the slice colour and is aria-hidden because the label beside
                // it carries the meaning.
                __builder.AddAttribute(44, "style", "background:" + s.Color);
                __builder.AddAttribute(45, "aria-hidden", "true");
                __builder.CloseElement();
                __builder.OpenElement(46, "span");
                __builder.AddAttribute(47, "class", "n");
                // The title repeats the label so the full name is available on hover.
                __builder.AddAttribute(48, "title", s.Label);
                __builder.AddContent(49, s.Label);
                __builder.CloseElement();
                __builder.OpenElement(50, "b");
                // The legend shows each raw value, while the ring uses each value's share of the
                // total.
                __builder.AddContent(51, Format != null ? Format(s.Value) : Fmt.N(s.Value));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement(); // .donut-wrap
    }
}

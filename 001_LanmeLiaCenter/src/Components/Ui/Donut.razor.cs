/*
 * Draws a donut chart as inline SVG from the positive-valued slices, with optional centre text and
 * a legend; when nothing positive remains it shows an EmptyState instead. Each slice is a circle
 * of radius 15.9155, whose circumference is about 100, so dash lengths can be given directly as
 * percentages of the total. A running offset places each slice after the previous one. The legend
 * walks the same filtered list, so its colours and labels line up with the rings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// Donut offset pattern: each slice is a circle whose dash covers its share, shifted with
/// stroke-dashoffset so the slices follow each other from 12 o'clock. No JS.
/// </summary>
public class Donut : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array, so an unset parameter renders the empty state instead of
    /// throwing.
    /// </summary>
    [Parameter] public IReadOnlyList<ChartSlice> Slices { get; set; } = Array.Empty<ChartSlice>();
    [Parameter] public string? CenterText { get; set; }
    [Parameter] public string? CenterSub { get; set; }
    /// <summary>
    /// Pixel width and height of the SVG; the viewBox stays 0 0 42 42, so the drawing scales to
    /// this size.
    /// </summary>
    [Parameter] public int Size { get; set; } = 140;
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? EmptyText { get; set; }
    [Parameter] public bool ShowLegend { get; set; } = true;
    /// <summary>
    /// Formats legend values; when null, the legend falls back to Fmt.N.
    /// </summary>
    [Parameter] public Func<double, string>? Format { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Zero and negative values are dropped, so they take no arc space and appear in neither
        // the legend nor the aria label.
        var slices = Slices.Where(s => s.Value > 0).ToList();
        var total = slices.Sum(s => s.Value);
        // With every slice filtered out, total is 0 and only the empty state renders, which also
        // keeps the percentage maths below from dividing by zero.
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
            __builder.AddAttribute(6, "width", Size); __builder.AddAttribute(7, "height", Size);
            __builder.AddAttribute(8, "viewBox", "0 0 42 42");
            __builder.AddAttribute(9, "role", "img");
            // Without an AriaLabel, screen readers get each label with its share. For example,
            // values 30 and 70 read as their labels with 30% and 70%, as formatted by Fmt.Pct.
            __builder.AddAttribute(10, "aria-label", AriaLabel
                ?? string.Join(", ", slices.Select(s => $"{s.Label} {Fmt.Pct(100 * s.Value / total)}%")));
            // A grey full ring is drawn first, under the slices, as the track.
            __builder.AddMarkupContent(11, "<circle cx=\"21\" cy=\"21\" r=\"15.9155\" fill=\"none\" stroke=\"#EEF1F5\" stroke-width=\"6\"></circle>");
            double offset = 0;
            foreach (var s in slices)
                { 
                    double pct = 100 * s.Value / total;
                    // SVG circle strokes start at 3 o'clock. An offset of 25, a quarter of the
                    // 100-unit circumference, moves the start to 12 o'clock, and subtracting the
                    // share already drawn moves each later slice further round. For values 30 and
                    // 70, the first slice gets dasharray 30 70 with offset 25, and the second gets
                    // 70 30 with offset 25 − 30 = −5.
                    double dashOffset = 25 - offset;
                    offset += pct;
                    __builder.OpenElement(12, "circle");
                    __builder.AddAttribute(13, "cx", "21"); __builder.AddAttribute(14, "cy", "21"); __builder.AddAttribute(15, "r", "15.9155");
                    __builder.AddAttribute(16, "fill", "none"); __builder.AddAttribute(17, "stroke", s.Color); __builder.AddAttribute(18, "stroke-width", "6");
                    
                    // The dash covers the slice's share and the gap covers the rest, so the
                    // pattern spans exactly one circumference.
                    __builder.AddAttribute(19, "stroke-dasharray", Fmt.N(pct) + " " + Fmt.N(100 - pct));
                    __builder.AddAttribute(20, "stroke-dashoffset", Fmt.N(dashOffset));
                    __builder.CloseElement();
                }
                if (CenterText is not null) 
                {
                    __builder.OpenElement(21, "g");
                    __builder.OpenElement(22, "text");
                        // The main text sits at 22.5 when alone and rises to 20 to leave room for
                        // the subtitle at 26.
                        __builder.AddAttribute(23, "x", "21"); __builder.AddAttribute(24, "y", CenterSub is null ? "22.5" : "20");
                        __builder.AddAttribute(25, "text-anchor", "middle"); __builder.AddAttribute(26, "font-size", "6"); __builder.AddAttribute(27, "font-weight", "700");
                        __builder.AddAttribute(28, "fill", "#0F172A"); __builder.AddContent(29, CenterText);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Rendered independently of CenterText, so a subtitle can appear without a main
                // value.
                if (CenterSub is not null) 
                {
                    __builder.OpenElement(30, "g");
                    __builder.OpenElement(31, "text");
                        __builder.AddAttribute(32, "x", "21"); __builder.AddAttribute(33, "y", "26");
                        __builder.AddAttribute(34, "text-anchor", "middle"); __builder.AddAttribute(35, "font-size", "3.6");
                        __builder.AddAttribute(36, "fill", "#556274"); __builder.AddContent(37, CenterSub);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            __builder.CloseElement();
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
                __builder.AddAttribute(44, "style", "background:" + s.Color);
                __builder.AddAttribute(45, "aria-hidden", "true");
                __builder.CloseElement();
                __builder.OpenElement(46, "span");
                __builder.AddAttribute(47, "class", "n");
                __builder.AddAttribute(48, "title", s.Label);
                __builder.AddContent(49, s.Label);
                __builder.CloseElement();
                __builder.OpenElement(50, "b");
                __builder.AddContent(51, Format is null ? Fmt.N(s.Value) : Format(s.Value));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

/*
 * Renders a stacked two-part SVG bar chart, or an empty-state panel when there are no bars or no
 * positive stacked total. Four gridline steps come from ChartMath.Nice applied to a quarter of the
 * largest A+B total. Each bar gets an equal horizontal slot in the plot area, which spans x 56 to
 * 696 and y 16 to 196 inside a 700×222 viewBox. In each slot, segment A sits on the baseline, B is
 * stacked above it, and an optional error dot goes on top.
 */
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Center.Components.Ui;

public class BarChart : ComponentBase
{
    /// <summary>
    /// A and B are stacked in each bar, and the tooltip shows their sum; an Errors count above zero
    /// adds a red dot and extra tooltip text.
    /// </summary>
    [Parameter] public IReadOnlyList<ChartBar> Bars { get; set; } = Array.Empty<ChartBar>();
    /// <summary>Định dạng số trên trục và trong tooltip.</summary>
    [Parameter] public Func<double, string>? Format { get; set; }
    /// <summary>
    /// When null, a localized default message is shown instead.
    /// </summary>
    [Parameter] public string? EmptyText { get; set; }
    [Parameter] public string ColorA { get; set; } = "#12355B";
    [Parameter] public string ColorB { get; set; } = "#60A5FA";
    /// <summary>Nhãn truy cập.</summary>
    [Parameter] public string AriaLabel { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        int n = Bars.Count;
        // The n == 0 guard is needed because Max throws on an empty sequence.
        double max = n == 0 ? 0 : Bars.Max(b => b.A + b.B);
        // A non-positive max also takes the empty path, since the scale would otherwise be zero or
        // negative.
        if (n == 0 || max <= 0)
        {
            __builder.OpenComponent<EmptyState>(0);
            __builder.AddComponentParameter(1, "Icon", "chart");
            __builder.AddComponentParameter(2, "Text", EmptyText ?? L.T("No data yet", "Chưa có dữ liệu"));

            __builder.AddComponentParameter(3, "Style", "margin-top:14px");
            __builder.CloseComponent();
            return;
        }

        // top is the value at the highest gridline, and every height is scaled against it.
        double step = ChartMath.Nice(max / 4);
        double top = step * 4;
        // For example, 8 bars give slot 80 and bw = min(34, 49.6) = 34, while 40 bars give slot 16
        // and bw 9.92.
        double slot = 640.0 / n;
        double bw = Math.Min(34, slot * 0.62);
        // With more than 10 bars, only every second bar gets a label so the labels don't overlap.
        int every = n > 10 ? 2 : 1;

        __builder.OpenElement(4, "figure");
        __builder.AddAttribute(5, "class", "chart");
        __builder.OpenElement(6, "svg");
        __builder.AddAttribute(7, "viewBox", "0 0 700 222");
        __builder.AddAttribute(8, "role", "img");
        __builder.AddAttribute(9, "aria-label", AriaLabel);
        __builder.OpenElement(10, "g");
        __builder.AddAttribute(11, "stroke", "#EEF1F5");
        __builder.AddAttribute(12, "stroke-width", "1");
        for (int g = 1; g <= 4; g++)
        {
            // Each gridline step is 45 px: g = 1 gives y 151, and g = 4 gives y 16, the top of the
            // plot.
            double gy = 196 - 180.0 * g / 4;
            __builder.OpenElement(13, "line");
            __builder.AddAttribute(14, "x1", Fmt.N(56));
            __builder.AddAttribute(15, "y1", Fmt.N(gy));
            __builder.AddAttribute(16, "x2", Fmt.N(696));
            __builder.AddAttribute(17, "y2", Fmt.N(gy));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n            ");
        __builder.OpenElement(19, "g");
        __builder.AddAttribute(20, "font-size", "11");
        __builder.AddAttribute(21, "fill", "#556274");
        __builder.AddAttribute(22, "text-anchor", "end");
        // This loop starts at 0 so the baseline also gets a value label; each label is
        // right-aligned at x 50 and shifted 4 px down to sit level with its line.
        for (int g = 0; g <= 4; g++)
        {
            double gy = 196 - 180.0 * g / 4;
            __builder.OpenElement(23, "g");
            __builder.OpenElement(24, "text");
            __builder.AddAttribute(25, "x", Fmt.N(50));
            __builder.AddAttribute(26, "y", Fmt.N(gy + 4));
            __builder.AddContent(27, Format is null ? Fmt.N(step * g) : Format(step * g));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n            ");

        __builder.OpenElement(29, "line");
        __builder.AddAttribute(30, "x1", Fmt.N(56));
        __builder.AddAttribute(31, "y1", Fmt.N(196));
        __builder.AddAttribute(32, "x2", Fmt.N(696));
        __builder.AddAttribute(33, "y2", Fmt.N(196));
        __builder.AddAttribute(34, "stroke", "#CBD5E1");
        __builder.CloseElement();

        for (int i = 0; i < n; i++)
        {
            var b = Bars[i];
            // With slot 80, bar 0 is centred at 56 + 0 + 40 = 96.
            double cx = 56 + slot * i + slot / 2;
            double ha = 180 * b.A / top, hb = 180 * b.B / top;
            string tip = b.Label + ": " + (Format is null ? Fmt.N(b.A + b.B) : Format(b.A + b.B))
                + (b.Errors > 0 ? " · " + L.F("{0} errors", "{0} lỗi", b.Errors) : "");

            __builder.OpenElement(35, "g");
            __builder.OpenElement(36, "title");
            __builder.AddContent(37, tip);
            __builder.CloseElement();
            // A zero or negative A value draws no rectangle; any positive value is drawn at least
            // 1 px tall so it stays visible.
            if (ha > 0) { __builder.OpenElement(38, "rect"); __builder.AddAttribute(39, "x", Fmt.N(cx - bw / 2)); __builder.AddAttribute(40, "y", Fmt.N(196 - ha)); __builder.AddAttribute(41, "width", Fmt.N(bw)); __builder.AddAttribute(42, "height", Fmt.N(Math.Max(1, ha))); __builder.AddAttribute(43, "rx", "3"); __builder.AddAttribute(44, "fill", ColorA); __builder.CloseElement(); }
            // B starts where A ends, so its top edge is at 196 - ha - hb.
            if (hb > 0) { __builder.OpenElement(45, "rect"); __builder.AddAttribute(46, "x", Fmt.N(cx - bw / 2)); __builder.AddAttribute(47, "y", Fmt.N(196 - ha - hb)); __builder.AddAttribute(48, "width", Fmt.N(bw)); __builder.AddAttribute(49, "height", Fmt.N(Math.Max(1, hb))); __builder.AddAttribute(50, "rx", "3"); __builder.AddAttribute(51, "fill", ColorB); __builder.CloseElement(); }
            if (b.Errors > 0)
            {
                __builder.OpenElement(52, "circle");
                __builder.AddAttribute(53, "cx", Fmt.N(cx));
                // The dot sits 12 px above the stack but never above y 22, which keeps it inside
                // the viewBox for full-height bars.
                __builder.AddAttribute(54, "cy", Fmt.N(Math.Max(22, 196 - ha - hb - 12)));
                __builder.AddAttribute(55, "r", "5");
                __builder.AddAttribute(56, "fill", "#B91C1C");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // This test always labels the last bar: with 12 bars, (n - 1) % 2 is 1, so bars 1, 3,
            // …, 11 are labelled.
            if (i % every == (n - 1) % every)
            {
                __builder.OpenElement(57, "g");
                __builder.OpenElement(58, "text");
                __builder.AddAttribute(59, "x", Fmt.N(cx));
                __builder.AddAttribute(60, "y", "214");
                __builder.AddAttribute(61, "font-size", "11");
                __builder.AddAttribute(62, "fill", "#556274");
                __builder.AddAttribute(63, "text-anchor", "middle");
                __builder.AddContent(64, b.Label);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

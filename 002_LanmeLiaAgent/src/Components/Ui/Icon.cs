/*
 * Renders a single inline SVG icon. The Name picks an outline from a fixed table of 24×24
 * drawings, and the other parameters set the outer svg element's size, stroke width, extra classes
 * and accessibility attributes. The shape is drawn with a stroke in currentColor and no fill, so
 * it takes the colour of the surrounding text. Rendering is written by hand in BuildRenderTree
 * rather than in Razor markup.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// A line icon drawn inline as SVG in the text colour. Without a Label it is decoration and hidden
/// from screen readers; with one it is read out.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Looked up case-sensitively in Shapes, so "Check" misses and draws the fallback circle, as
    /// the default empty string does. A null Name would make the dictionary lookup throw.
    /// </summary>
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Written to both width and height. The 24-unit viewBox scales the outline, so Size 16 draws
    /// it at two thirds of its designed size.
    /// </summary>
    [Parameter] public int Size { get; set; } = 20;
    /// <summary>Callers pass doubles (3d), so an int here would fail when the parameter is set.</summary>
    [Parameter] public double Stroke { get; set; } = 2;
    /// <summary>
    /// Null is what switches between decorative and labelled; an empty string still counts as a
    /// label.
    /// </summary>
    [Parameter] public string? Label { get; set; }
    /// <summary>
    /// Appended after the base class "ic", e.g. Class "spin" gives class="ic spin".
    /// </summary>
    [Parameter] public string? Class { get; set; }

    // 24×24 outlines; an unknown name draws an empty circle rather than nothing, so a typo shows.
    private static readonly Dictionary<string, string> Shapes = new()
    {
        ["arrow-left"] = "<path d=\"M19 12H5M12 19l-7-7 7-7\"/>",
        ["arrow-right"] = "<path d=\"M5 12h14M12 5l7 7-7 7\"/>",
        ["chart"] = "<path d=\"M3 3v18h18\"/><path d=\"M7 15v3M12 10v8M17 6v12\"/>",
        ["check"] = "<path d=\"M20 6L9 17l-5-5\"/>",
        ["clock"] = "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 7v5l3 2\"/>",
        ["cloud"] = "<path d=\"M18 10h-1.3A7 7 0 1 0 9 19h9a4.5 4.5 0 0 0 0-9z\"/>",
        ["dashboard"] = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"9\"/><rect x=\"14\" y=\"3\" width=\"7\" height=\"5\"/><rect x=\"14\" y=\"12\" width=\"7\" height=\"9\"/><rect x=\"3\" y=\"16\" width=\"7\" height=\"5\"/>",
        ["database"] = "<ellipse cx=\"12\" cy=\"5\" rx=\"8\" ry=\"3\"/><path d=\"M4 5v14c0 1.7 3.6 3 8 3s8-1.3 8-3V5M4 12c0 1.7 3.6 3 8 3s8-1.3 8-3\"/>",
        ["download"] = "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4M7 10l5 5 5-5M12 15V3\"/>",
        ["file"] = "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"/><path d=\"M14 2v6h6\"/>",
        ["folder"] = "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"/>",
        ["folder-up"] = "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"/><path d=\"M12 17v-6M9 14l3-3 3 3\"/>",
        ["hdd"] = "<path d=\"M22 12H2M5.5 5.1L2 12v6a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-6l-3.5-6.9A2 2 0 0 0 16.8 4H7.2a2 2 0 0 0-1.7 1.1z\"/><path d=\"M6 16h.01M10 16h.01\"/>",
        ["history"] = "<path d=\"M3 12a9 9 0 1 0 3-6.7L3 8\"/><path d=\"M3 3v5h5M12 7v5l4 2\"/>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 16v-4M12 8h.01\"/>",
        ["key"] = "<circle cx=\"7.5\" cy=\"15.5\" r=\"4.5\"/><path d=\"M10.7 12.3L21 2M16 7l3 3M19 4l2 2\"/>",
        ["link"] = "<path d=\"M10 13a5 5 0 0 0 7.5.5l3-3a5 5 0 0 0-7-7l-1.7 1.7\"/><path d=\"M14 11a5 5 0 0 0-7.5-.5l-3 3a5 5 0 0 0 7 7l1.7-1.7\"/>",
        ["list"] = "<path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"/>",
        ["lock"] = "<rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"/><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"/>",
        ["monitor-down"] = "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"/><path d=\"M8 21h8M12 17v4M12 6v6M9 9l3 3 3-3\"/>",
        ["play"] = "<path d=\"M6 3l14 9-14 9z\"/>",
        ["plug"] = "<path d=\"M12 22v-5M9 8V2M15 8V2M18 8v5a6 6 0 0 1-12 0V8z\"/>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"/>",
        ["refresh"] = "<path d=\"M23 4v6h-6M1 20v-6h6\"/><path d=\"M3.5 9a9 9 0 0 1 14.9-3.4L23 10M1 14l4.6 4.4A9 9 0 0 0 20.5 15\"/>",
        ["restore"] = "<path d=\"M3 12a9 9 0 1 0 9-9 9.7 9.7 0 0 0-6.7 2.7L3 8\"/><path d=\"M3 3v5h5M12 8v8M8 12l4 4 4-4\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 2v3M12 19v3M4.9 4.9l2.1 2.1M17 17l2.1 2.1M2 12h3M19 12h3M4.9 19.1L7 17M17 7l2.1-2.1\"/>",
        ["share"] = "<circle cx=\"18\" cy=\"5\" r=\"3\"/><circle cx=\"6\" cy=\"12\" r=\"3\"/><circle cx=\"18\" cy=\"19\" r=\"3\"/><path d=\"M8.6 13.5l6.8 4M15.4 6.5l-6.8 4\"/>",
        ["shield"] = "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"/>",
        ["sync"] = "<path d=\"M21 12a9 9 0 0 1-15.5 6.2L3 16M3 12a9 9 0 0 1 15.5-6.2L21 8\"/><path d=\"M21 3v5h-5M3 21v-5h5\"/>",
        ["trash"] = "<path d=\"M3 6h18M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6M10 11v6M14 11v6\"/>",
        ["upload"] = "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4M17 8l-5-5-5 5M12 3v12\"/>",
        ["user"] = "<path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2\"/><circle cx=\"12\" cy=\"7\" r=\"4\"/>",
        ["warning"] = "<path d=\"M10.3 3.9L1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"/><path d=\"M12 9v4M12 17h.01\"/>",
        ["x"] = "<path d=\"M18 6L6 18M6 6l12 12\"/>",
        ["x-circle"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M15 9l-6 6M9 9l6 6\"/>",
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M2 12h20M12 2a15 15 0 0 1 0 20M12 2a15 15 0 0 0 0 20\"/>",
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 13 are fixed per call site so the Blazor diff can match attributes
        // between renders; they must stay constant literals and not be computed.
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "ic" : "ic " + Class);
        __builder.AddAttribute(2, "width", Size);
        __builder.AddAttribute(3, "height", Size);
        __builder.AddAttribute(4, "viewBox", "0 0 24 24");
        __builder.AddAttribute(5, "fill", "none");
        __builder.AddAttribute(6, "stroke", "currentColor");
        // stroke-width is in viewBox units, so it scales with Size: Stroke 2 at Size 16 is drawn
        // about 1.3 pixels wide. InvariantCulture keeps a point as the decimal mark, because under
        // a culture such as Vietnamese 1.5 would format as "1,5", which SVG does not parse.
        __builder.AddAttribute(7, "stroke-width", Stroke.ToString(CultureInfo.InvariantCulture));
        __builder.AddAttribute(8, "stroke-linecap", "round");
        __builder.AddAttribute(9, "stroke-linejoin", "round");
        // A null value leaves the attribute out, so a labelled icon has role/aria-label and no
        // aria-hidden, and an unlabelled one the reverse.
        __builder.AddAttribute(10, "aria-hidden", Label is null ? "true" : null);
        // role="img" makes assistive technology treat the whole svg as one picture named by
        // aria-label instead of walking its paths.
        __builder.AddAttribute(11, "role", Label is null ? null : "img");
        __builder.AddAttribute(12, "aria-label", Label);
        // Name only chooses a key. The markup inserted raw comes from the fixed table, so the
        // caller's string never becomes SVG markup itself.
        __builder.AddMarkupContent(13, Shapes.TryGetValue(Name, out var shape) ? shape : "<circle cx=\"12\" cy=\"12\" r=\"9\"/>");
        __builder.CloseElement();
    }
}

/*
 * Draws a named icon as an inline svg element. Markup comes from a fixed table of path snippets
 * keyed by name, and the parameters only set the svg attributes around it. The svg is built by
 * hand in BuildRenderTree, with no Razor template.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Center.Components.Ui;

/// <summary>
/// Inline 24×24 stroke icon drawn in currentColor unless Color is given. It is decorative: the
/// text beside it carries the meaning, so it is hidden from screen readers. An unknown name draws
/// an empty box of the same size, so the layout never shifts.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Matched case-sensitively against the Paths keys, so "Check" does not find "check". An empty
    /// or unknown name gives no inner markup.
    /// </summary>
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Written to both width and height while the viewBox stays 24 units, so every path scales by
    /// Size/24. For example, Size 18 draws the icon at 0.75 scale.
    /// </summary>
    [Parameter] public int Size { get; set; } = 20;
    /// <summary>
    /// Stroke is in viewBox units and scales with Size. At the default Size 20 and Stroke 2, the
    /// drawn line is 2 × 20/24 ≈ 1.67 px wide.
    /// </summary>
    [Parameter] public double Stroke { get; set; } = 2;
    [Parameter] public string? Color { get; set; }

    /// <summary>
    /// Each value is raw SVG child markup in 0..24 coordinates. AddMarkupContent inserts it without
    /// escaping, so every entry must be well-formed SVG on its own. New icons are added here under
    /// a new key.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal)
    {
        ["alert"] = "<path d=\"M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9\"/><path d=\"M10.3 21a1.9 1.9 0 0 0 3.4 0\"/>",
        ["arrow-left"] = "<path d=\"M19 12H5\"/><path d=\"M12 19l-7-7 7-7\"/>",
        ["calendar"] = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"18\" rx=\"2\"/><path d=\"M16 2v4M8 2v4M3 10h18\"/>",
        ["chart"] = "<path d=\"M3 3v18h18\"/><path d=\"M18 17V9M13 17V5M8 17v-3\"/>",
        ["chat"] = "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"/>",
        ["check"] = "<path d=\"M20 6L9 17l-5-5\"/>",
        ["clock"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 6v6l4 2\"/>",
        ["cloud"] = "<path d=\"M17.5 19H9a7 7 0 1 1 6.7-9h1.8a4.5 4.5 0 1 1 0 9z\"/>",
        ["dashboard"] = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"9\" rx=\"1\"/><rect x=\"14\" y=\"3\" width=\"7\" height=\"5\" rx=\"1\"/><rect x=\"14\" y=\"12\" width=\"7\" height=\"9\" rx=\"1\"/><rect x=\"3\" y=\"16\" width=\"7\" height=\"5\" rx=\"1\"/>",
        ["database"] = "<ellipse cx=\"12\" cy=\"5\" rx=\"9\" ry=\"3\"/><path d=\"M3 5v14c0 1.7 4 3 9 3s9-1.3 9-3V5\"/><path d=\"M3 12c0 1.7 4 3 9 3s9-1.3 9-3\"/>",
        ["download"] = "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"/><path d=\"M7 10l5 5 5-5M12 15V3\"/>",
        ["eye"] = "<path d=\"M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7S2 12 2 12z\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>",
        ["file"] = "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"/><path d=\"M14 2v6h6\"/>",
        ["folder"] = "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"/>",
        ["folder-up"] = "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"/><path d=\"M12 17v-6M9 14l3-3 3 3\"/>",
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M2 12h20\"/><path d=\"M12 2a15 15 0 0 1 0 20a15 15 0 0 1 0-20z\"/>",
        ["history"] = "<path d=\"M3 12a9 9 0 1 0 3-6.7L3 8\"/><path d=\"M3 3v5h5\"/><path d=\"M12 7v5l4 2\"/>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 16v-4M12 8h.01\"/>",
        ["key"] = "<circle cx=\"7.5\" cy=\"15.5\" r=\"5.5\"/><path d=\"M11.5 11.5L21 2M16 7l3 3M18 5l2 2\"/>",
        ["link"] = "<path d=\"M10 13a5 5 0 0 0 7.5.5l3-3a5 5 0 0 0-7-7l-1.7 1.7\"/><path d=\"M14 11a5 5 0 0 0-7.5-.5l-3 3a5 5 0 0 0 7 7l1.7-1.7\"/>",
        ["list"] = "<path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"/>",
        ["lock"] = "<rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"/><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"/>",
        ["monitor-down"] = "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"/><path d=\"M8 21h8M12 17v4M12 6v7M9 10l3 3 3-3\"/>",
        ["pause"] = "<rect x=\"6\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"/><rect x=\"14\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"/>",
        ["play"] = "<path d=\"M6 3l14 9-14 9z\"/>",
        ["plug"] = "<path d=\"M9 2v6M15 2v6M6 8h12v4a6 6 0 0 1-12 0z\"/><path d=\"M12 18v4\"/>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"/>",
        ["plus-circle"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M12 8v8M8 12h8\"/>",
        ["refresh"] = "<path d=\"M21 12a9 9 0 0 1-15.5 6.2L3 16\"/><path d=\"M3 12a9 9 0 0 1 15.5-6.2L21 8\"/><path d=\"M21 3v5h-5M3 21v-5h5\"/>",
        ["restore"] = "<path d=\"M3 12a9 9 0 1 0 3-6.7L3 8\"/><path d=\"M3 3v5h5\"/><path d=\"M12 16V8M9 11l3-3 3 3\"/>",
        ["server"] = "<rect x=\"2\" y=\"3\" width=\"20\" height=\"8\" rx=\"2\"/><rect x=\"2\" y=\"13\" width=\"20\" height=\"8\" rx=\"2\"/><path d=\"M6 7h.01M6 17h.01\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 2v3M12 19v3M4.9 4.9l2.1 2.1M17 17l2.1 2.1M2 12h3M19 12h3M4.9 19.1L7 17M17 7l2.1-2.1\"/>",
        ["shield"] = "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"/>",
        ["sync"] = "<path d=\"M17 1l4 4-4 4\"/><path d=\"M3 11V9a4 4 0 0 1 4-4h14\"/><path d=\"M7 23l-4-4 4-4\"/><path d=\"M21 13v2a4 4 0 0 1-4 4H3\"/>",
        ["trash"] = "<path d=\"M3 6h18M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"/><path d=\"M10 11v6M14 11v6\"/>",
        ["warning"] = "<path d=\"M10.3 3.9L1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z\"/><path d=\"M12 9v4M12 17h.01\"/>",
        ["x"] = "<path d=\"M18 6L6 18M6 6l12 12\"/>",
        ["x-circle"] = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><path d=\"M15 9l-6 6M9 9l6 6\"/>",
    };

    /// <summary>
    /// Sequence numbers 0–12 are constants, as the Blazor diff expects. The element and attribute
    /// order never varies between renders, so the svg is patched in place rather than rebuilt.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "ic");
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        // A null Color falls back to the surrounding text colour, so the icon follows the colour
        // of whatever contains it.
        builder.AddAttribute(6, "stroke", Color ?? "currentColor");
        // Invariant culture keeps the decimal point, so Stroke 1.5 is written "1.5" and not "1,5"
        // under a culture with a comma separator. A comma would not be read as a number.
        builder.AddAttribute(7, "stroke-width", Stroke.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        builder.AddAttribute(10, "aria-hidden", "true");
        // The SVG focusable attribute keeps the icon out of keyboard focus in browsers that would
        // otherwise tab into svg elements.
        builder.AddAttribute(11, "focusable", "false");
        // An unknown name adds an empty string, so the svg still occupies Size × Size with nothing
        // inside it.
        builder.AddMarkupContent(12, Paths.GetValueOrDefault(Name, ""));
        builder.CloseElement();
    }
}

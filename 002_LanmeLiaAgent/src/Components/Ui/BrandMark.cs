/*
 * Draws the brand mark as one inline SVG whose shapes are hard-coded markup in a 120 × 120
 * coordinate space. Size sets only the rendered width and height, so the viewBox scales the whole
 * mark uniformly to any square size, 32 by default.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// The brand mark, drawn inline as an SVG component.
/// </summary>
public class BrandMark : ComponentBase
{
    [Parameter] public int Size { get; set; } = 32;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "width", Size);
        __builder.AddAttribute(2, "height", Size);
        __builder.AddAttribute(3, "viewBox", "0 0 120 120");
        __builder.AddAttribute(4, "role", "img");
        // The label is constant, so every instance announces the same name to screen readers
        // whatever the context.
        __builder.AddAttribute(5, "aria-label", "LanmeLia");
        // flex:none keeps the mark from being stretched or shrunk when it sits inside a flex
        // container.
        __builder.AddAttribute(6, "style", "flex:none");
        // The shapes are added as raw markup in two blocks, so Blazor treats each block as a
        // single frame and does not diff its children.
        __builder.AddMarkupContent(7, "<path d=\"M60 4 L108 20 V58 C108 88 88 108 60 117 C32 108 12 88 12 58 V20 Z\" fill=\"#12355B\"></path><path d=\"M60 4 L108 20 V58 C108 88 88 108 60 117 C32 108 12 88 12 58 V20 Z\" fill=\"none\" stroke=\"#FFFFFF\" stroke-opacity=\".55\" stroke-width=\"3\"></path><path d=\"M60 11 L101 25 V58 C101 84 84 101 60 109 C36 101 19 84 19 58 V25 Z\" fill=\"none\" stroke=\"#C9A227\" stroke-width=\"2\"></path>");
        __builder.AddMarkupContent(8, "<g transform=\"translate(18 18) scale(.7)\" fill=\"#FFFFFF\"><circle cx=\"60\" cy=\"21\" r=\"12\" fill=\"none\" stroke=\"#E2C25B\" stroke-width=\"3.5\"></circle><path d=\"M53 38 C40 22 23 11 8 10 C11 30 16 54 31 68 C38 60 46 52 53 46 Z\"></path><path d=\"M67 38 C80 22 97 11 112 10 C109 30 104 54 89 68 C82 60 74 52 67 46 Z\"></path><path d=\"M20 22 C30 30 40 38 48 44 M16 36 C26 44 36 50 44 54 M100 22 C90 30 80 38 72 44 M104 36 C94 44 84 50 76 54\" fill=\"none\" stroke=\"#12355B\" stroke-width=\"2\" stroke-linecap=\"round\"></path><circle cx=\"60\" cy=\"24\" r=\"7.5\"></circle><path d=\"M51 34 C46 42 43 66 38 110 H82 C77 66 74 42 69 34 C64 31 56 31 51 34 Z\"></path><path d=\"M86 30 V114\" stroke=\"#E2C25B\" stroke-width=\"4\" stroke-linecap=\"round\"></path></g>");
        __builder.CloseElement();
    }
}

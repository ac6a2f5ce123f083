/*
 * Renders steps as an ordered list whose CSS class is derived from each step's position relative
 * to Current. Steps before Current are done, the step at Current is current or failed depending on
 * Error, and later steps are unmarked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Ui;
using static L;

/// <summary>
/// Trục bước mã hóa → tải lên → kiểm tra (Mockup Docker.html .stepper).
/// Tái dùng cho tiến trình sao lưu, chi tiết thiết bị và chi tiết điều khiển.
/// </summary>
public class StageStepper : ComponentBase
{
    [Parameter] public IReadOnlyList<StageStep> Steps { get; set; } = [];
    /// <summary>Chỉ số bước đang chạy (−1: chưa bắt đầu, ≥ Steps.Count: mọi bước đã xong).</summary>
    [Parameter] public int Current { get; set; } = -1;
    [Parameter] public bool Error { get; set; }
    [Parameter] public string? AriaLabel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "ol");
        __builder.AddAttribute(1, "class", "stepper");
        // Falls back to the T call when the caller gives no label.
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? T("Stages", "Các bước"));
        for (int i = 0; i < Steps.Count; i++)
        {
            var st = Steps[i];
            // With three steps, Current = 1 and Error = true, the classes are done, err, "".
            // Current = −1 leaves every step unmarked, and Current ≥ Count marks them all done.
            string cls = i < Current ? "done" : i == Current ? (Error ? "err" : "cur") : "";
            __builder.OpenElement(3, "li");
            __builder.AddAttribute(4, "class", cls);
            // A null value omits the attribute, so only the step at Current carries aria-current.
            __builder.AddAttribute(5, "aria-current", i == Current ? "step" : null);
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "sd");
            // The circle shows a check for done steps, an x for a failed step, and otherwise the
            // 1-based step number.
            if (cls == "done")
            {
                __builder.OpenComponent<Icon>(8);
                __builder.AddComponentParameter(9, "Name", "check");
                __builder.AddComponentParameter(10, "Size", 16);
                __builder.AddComponentParameter(11, "Stroke", 3d);
                __builder.CloseComponent();
            }
            else if (cls == "err")
            {
                __builder.OpenComponent<Icon>(12);
                __builder.AddComponentParameter(13, "Name", "x");
                __builder.AddComponentParameter(14, "Size", 16);
                __builder.AddComponentParameter(15, "Stroke", 3d);
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(16, i + 1);
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n            ");
            __builder.OpenElement(18, "b");
            __builder.AddContent(19, st.Title);
            __builder.CloseElement();
            // The subtitle span is emitted only when Sub is non-empty.
            if (!string.IsNullOrEmpty(st.Sub))
            {
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "ss");
                __builder.AddContent(22, st.Sub);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

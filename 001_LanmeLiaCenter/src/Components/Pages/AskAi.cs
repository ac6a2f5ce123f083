/*
 * Renders the /ai page as a fixed notice. It shows a header saying the AI assistant arrives in a
 * later version, a card describing what the assistant will read and what it will never send, and a
 * pointer to the Log page. The page holds no state of its own and handles no events, and each text
 * is passed to L.T or L.F in both English and Vietnamese.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

[Route("/ai")]
public class AskAi : LiveComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Page header
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "head");
        __builder.OpenElement(2, "div");
        __builder.OpenElement(3, "h1");
        __builder.AddContent(4, L.T("Ask AI", "Hỏi AI"));
        __builder.CloseElement();
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "desc");
        __builder.AddContent(7, L.T("AI troubleshooting assistant — coming in version 1.1", "Trợ lý AI xử lý sự cố — có từ bản 1.1"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(8, "section");
        __builder.AddAttribute(9, "class", "card stack");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "card-title");
        __builder.OpenElement(12, "span");
        // The tile's blue tone comes only from the CSS class; the Icon gets a name but no size or
        // stroke, so it uses the component's defaults.
        __builder.AddAttribute(13, "class", "tile tone-blue");
        __builder.OpenComponent<Icon>(14);
        __builder.AddComponentParameter(15, "Name", "chat");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.OpenElement(16, "h2");
        __builder.AddContent(17, L.T("Coming soon", "Sắp có"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(18, "p");
        __builder.AddAttribute(19, "style", "margin:0");
        __builder.AddContent(20, L.T("The AI assistant will read logs, versions and configuration (with passwords, keys and IP addresses removed) to explain errors and give step-by-step fix commands in your language. Every change is only proposed — you confirm each command. Table data and backup files are never sent.", "Trợ lý AI sẽ đọc log, phiên bản và cấu hình (đã xoá mật khẩu, khoá, IP) để giải thích lỗi và đưa câu lệnh sửa từng bước, bằng ngôn ngữ của bạn. Mọi thay đổi chỉ được đề xuất — bạn bấm xác nhận từng lệnh. Không bao giờ gửi dữ liệu trong bảng hay file backup."));
        __builder.CloseElement();
        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, "class", "muted");
        __builder.AddAttribute(23, "style", "margin:0");
        __builder.AddContent(24, L.T("Meanwhile, see the", "Trong lúc chờ: xem trang"));
        __builder.AddContent(25, " ");
        // The link is raw markup with a relative href to the log page, and its text "Log" is not
        // passed through L.T, unlike the sentence around it. The trailing space inside the markup
        // separates it from the next text.
        __builder.AddMarkupContent(26, "<a href=\"log\">Log</a> ");
        __builder.AddContent(27, L.T("page — every error seen during testing comes with a note on how to fix it.", "— mỗi lỗi đã gặp ở bản thử nghiệm đều có ghi chú cách xử lý."));
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

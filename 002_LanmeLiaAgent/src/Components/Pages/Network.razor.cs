/*
 * Edits the bandwidth limit and file-copy concurrency settings stored on Rt.Config. OnInitialized
 * copies six config values into local fields, and the form inputs are bound to those fields. Edits
 * change only the fields until Save clamps and normalizes them into the config, calls
 * Rt.SaveConfig and then Rt.ApplyNetLimits, and reloads the fields from the stored values. The KPI
 * cards read live values from NetLimits.Up, Rt.Config.EffectiveFileThreads and Rt.Files each time
 * the page renders.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Agent.Components.Ui;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

[Route("/network")]
public class Network : LiveComponent
{
    /// <summary>
    /// These fields buffer unsaved form values; Rt.Config changes only when Save runs.
    /// </summary>
    private int limit, threads, jobs, outage;
    private string from = "", to = "";
    /// <summary>
    /// Once Save sets this, the component never clears it, so the "Saved." note stays visible after
    /// later edits.
    /// </summary>
    private bool saved;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Invariant culture for the numeric binders means the value attribute and the parsing of
        // typed numbers do not depend on the server's culture settings.
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "head");
        b.OpenElement(2, "div");
        b.OpenElement(3, "h1");
        b.AddContent(4, L.T("Network & performance", "Mạng & hiệu năng"));
        b.CloseElement();
        b.AddMarkupContent(5, "\n        ");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "desc");
        b.AddContent(8, L.T("How much bandwidth and how many parallel streams this Agent may use. Changes apply right away, no restart needed.",
            "Agent được dùng bao nhiêu băng thông và bao nhiêu luồng song song. Thay đổi có hiệu lực ngay, không cần khởi động lại."));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (saved)
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "note ok");
            b.AddAttribute(11, "role", "status");
            b.OpenComponent<Icon>(12);
            b.AddComponentParameter(13, "Name", "check");
            b.CloseComponent();
            b.OpenElement(14, "div");
            b.AddContent(15, L.T("Saved.", "Đã lưu."));
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "kpis");
        b.OpenComponent<Kpi>(18);
        b.AddComponentParameter(19, "Icon", "upload");
        // The card turns amber when NetLimits.Up.Active is true and shows its BytesPerSecond
        // through Util.FormatBytes with "/s" appended; otherwise it is green and reads
        // "Unlimited".
        b.AddComponentParameter(20, "Tone", NetLimits.Up.Active ? "amber" : "green");
        b.AddComponentParameter(21, "Label", L.T("Bandwidth limit right now", "Giới hạn băng thông lúc này"));
        b.AddComponentParameter(22, "Value", NetLimits.Up.Active
            ? Util.FormatBytes(NetLimits.Up.BytesPerSecond) + "/s"
            : L.T("Unlimited", "Không giới hạn"));
        b.AddComponentParameter(23, "ValueClass", "md");
        b.AddComponentParameter(24, "Note", L.T("Applies to sending to the Center, file copy and downloads together",
            "Tính chung cho gửi lên Center, copy file và tải về"));
        b.CloseComponent();
        b.AddMarkupContent(25, "\n    ");
        b.OpenComponent<Kpi>(26);
        b.AddComponentParameter(27, "Icon", "settings");
        b.AddComponentParameter(28, "Tone", "blue");
        b.AddComponentParameter(29, "Label", L.T("Transfer streams", "Số luồng truyền"));
        // Shows EffectiveFileThreads, which is a separate property from the FileThreads value that
        // the streams input edits.
        b.AddComponentParameter(30, "Value", Rt.Config.EffectiveFileThreads.ToString());
        b.AddComponentParameter(31, "ValueClass", "md");
        b.AddComponentParameter(32, "Note", L.F("{0} CPU core(s) on this machine", "Máy này có {0} nhân CPU", Environment.ProcessorCount));
        b.CloseComponent();
        b.AddMarkupContent(33, "\n    ");
        b.OpenComponent<Kpi>(34);
        b.AddComponentParameter(35, "Icon", "folder-up");
        b.AddComponentParameter(36, "Tone", "blue");
        b.AddComponentParameter(37, "Label", L.T("File jobs running", "Việc copy file đang chạy"));
        // When Rt.Files is null the null-conditional chain yields null, and the card shows "0".
        b.AddComponentParameter(38, "Value", Rt.Files?.RunningJobs.Count.ToString() ?? "0");
        b.AddComponentParameter(39, "ValueClass", "md");
        // Uses the same 1–16 clamp as Save, so a stored value of 0 shows "Up to 1", which is the
        // value Save would keep.
        b.AddComponentParameter(40, "Note", L.F("Up to {0} at the same time", "Tối đa {0} việc cùng lúc",
            Math.Clamp(Rt.Config.FileParallelJobs, 1, 16)));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(41, "\n\n");

        b.OpenElement(42, "section");
        b.AddAttribute(43, "class", "card");
        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "card-head");
        b.OpenElement(46, "h2");
        b.AddContent(47, L.T("Bandwidth", "Băng thông"));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(48, "\n    ");
        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "form");

        b.OpenElement(51, "div");
        b.OpenElement(52, "label");
        b.AddAttribute(53, "class", "lbl");
        b.AddAttribute(54, "for", "nl");
        b.AddContent(55, L.T("Limit (KB/s, 0 = unlimited)", "Giới hạn (KB/s, 0 = không giới hạn)"));
        b.CloseElement();
        b.OpenElement(56, "input");
        b.AddAttribute(57, "id", "nl");
        b.AddAttribute(58, "class", "inp");
        b.AddAttribute(59, "type", "number");
        b.AddAttribute(60, "min", "0");
        // This is the hand-written form of an @bind on onchange: the field is formatted into the
        // value attribute, and the binder writes the parsed input back only when the change event
        // fires, not on each keystroke.
        b.AddAttribute(61, "value", BindConverter.FormatValue(limit, inv));
        b.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => limit = v, limit, inv));
        // Tells the renderer that the browser updates the value attribute itself, so the next diff
        // compares against what the user typed.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(63, "\n        ");

        b.OpenElement(64, "div");
        b.OpenElement(65, "label");
        b.AddAttribute(66, "class", "lbl");
        b.AddAttribute(67, "for", "nf");
        b.AddContent(68, L.T("Only between (HH:mm, empty = all day)", "Chỉ áp dụng từ (HH:mm, để trống = cả ngày)"));
        b.CloseElement();
        b.OpenElement(69, "input");
        b.AddAttribute(70, "id", "nf");
        b.AddAttribute(71, "class", "inp");
        b.AddAttribute(72, "placeholder", "08:00");
        b.AddAttribute(73, "value", BindConverter.FormatValue(from));
        // The time inputs take raw text with no format check at input time; Hm validates it during
        // Save.
        b.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => from = v, from));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(75, "\n        ");

        b.OpenElement(76, "div");
        b.OpenElement(77, "label");
        b.AddAttribute(78, "class", "lbl");
        b.AddAttribute(79, "for", "nt");
        b.AddContent(80, L.T("and (HH:mm)", "đến (HH:mm)"));
        b.CloseElement();
        b.OpenElement(81, "input");
        b.AddAttribute(82, "id", "nt");
        b.AddAttribute(83, "class", "inp");
        b.AddAttribute(84, "placeholder", "18:00");
        b.AddAttribute(85, "value", BindConverter.FormatValue(to));
        b.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => to = v, to));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(87, "\n    ");

        b.OpenElement(88, "div");
        b.AddAttribute(89, "class", "sub");
        b.AddAttribute(90, "style", "margin-top:8px");
        b.AddContent(91, L.T("Example: 2048 KB/s from 08:00 to 18:00 keeps the office line free during working hours and lets backups run at full speed at night. 1024 KB/s is about 8 Mbps.",
            "Ví dụ: 2048 KB/s từ 08:00 đến 18:00 để giờ làm việc không chiếm đường truyền văn phòng, ban đêm chạy hết tốc độ. 1024 KB/s tương đương khoảng 8 Mbps."));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(92, "\n\n");

        b.OpenElement(93, "section");
        b.AddAttribute(94, "class", "card");
        b.OpenElement(95, "div");
        b.AddAttribute(96, "class", "card-head");
        b.OpenElement(97, "h2");
        b.AddContent(98, L.T("File copy performance", "Hiệu năng copy file"));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(99, "\n    ");
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "form");

        b.OpenElement(102, "div");
        b.OpenElement(103, "label");
        b.AddAttribute(104, "class", "lbl");
        b.AddAttribute(105, "for", "ft");
        // The min and max attributes are only browser hints. Typed values can still fall outside
        // them, and Save clamps the value again.
        b.AddContent(106, L.T("Transfer streams (1–10, 0 = automatic)", "Số luồng truyền (1–10, 0 = tự chọn)"));
        b.CloseElement();
        b.OpenElement(107, "input");
        b.AddAttribute(108, "id", "ft");
        b.AddAttribute(109, "class", "inp");
        b.AddAttribute(110, "type", "number");
        b.AddAttribute(111, "min", "0");
        b.AddAttribute(112, "max", "10");
        b.AddAttribute(113, "value", BindConverter.FormatValue(threads, inv));
        b.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => threads = v, threads, inv));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(115, "\n        ");

        b.OpenElement(116, "div");
        b.OpenElement(117, "label");
        b.AddAttribute(118, "class", "lbl");
        b.AddAttribute(119, "for", "fj");
        b.AddContent(120, L.T("Folder sets running at the same time (1–16)", "Số bộ thư mục chạy cùng lúc (1–16)"));
        b.CloseElement();
        b.OpenElement(121, "input");
        b.AddAttribute(122, "id", "fj");
        b.AddAttribute(123, "class", "inp");
        b.AddAttribute(124, "type", "number");
        b.AddAttribute(125, "min", "1");
        b.AddAttribute(126, "max", "16");
        b.AddAttribute(127, "value", BindConverter.FormatValue(jobs, inv));
        b.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => jobs = v, jobs, inv));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(129, "\n        ");

        b.OpenElement(130, "div");
        b.OpenElement(131, "label");
        b.AddAttribute(132, "class", "lbl");
        b.AddAttribute(133, "for", "fo");
        b.AddContent(134, L.T("Give up a run after the network is down for (minutes)", "Kết thúc lượt khi mất mạng quá (phút)"));
        b.CloseElement();
        b.OpenElement(135, "input");
        b.AddAttribute(136, "id", "fo");
        b.AddAttribute(137, "class", "inp");
        b.AddAttribute(138, "type", "number");
        b.AddAttribute(139, "min", "1");
        b.AddAttribute(140, "max", "1440");
        b.AddAttribute(141, "value", BindConverter.FormatValue(outage, inv));
        b.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => outage = v, outage, inv));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(143, "\n    ");

        b.OpenElement(144, "div");
        b.AddAttribute(145, "class", "sub");
        b.AddAttribute(146, "style", "margin-top:8px");
        b.AddContent(147, L.T("Streams are shared by all running sets: many small files are sent in parallel, and one large file is split into blocks that are also sent in parallel. Each stream holds about 8 MB of memory. When the network drops, all streams pause and continue from the same place once it is back; progress is saved every 10 minutes.",
            "Số luồng dùng chung cho mọi bộ đang chạy: nhiều tệp nhỏ được gửi song song, một tệp lớn cũng được chia khối để gửi song song. Mỗi luồng giữ khoảng 8 MB bộ nhớ. Khi rớt mạng, mọi luồng tạm dừng rồi chạy tiếp đúng chỗ dở khi có mạng lại; tiến độ được lưu mỗi 10 phút."));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(148, "\n\n");

        b.OpenElement(149, "div");
        b.AddAttribute(150, "class", "row");
        b.OpenElement(151, "button");
        b.AddAttribute(152, "type", "button");
        b.AddAttribute(153, "class", "btn primary");
        // The EventCallback re-renders the component after the synchronous Save returns; that
        // re-render is what shows the reloaded fields and the "Saved." note.
        b.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.OpenComponent<Icon>(155);
        b.AddComponentParameter(156, "Name", "check");
        b.AddComponentParameter(157, "Size", 18);
        b.CloseComponent();
        b.AddContent(158, L.T("Save", "Lưu"));
        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Calling the base first keeps the base class's initialization, which overriding would
        // otherwise skip.
        base.OnInitialized();
        var c = Rt.Config;
        // Values are copied here only once, so changes made to the config elsewhere do not appear
        // until the component initializes again.
        limit = c.NetLimitKBps;
        from = c.NetLimitFrom;
        to = c.NetLimitTo;
        threads = c.FileThreads;
        jobs = c.FileParallelJobs;
        outage = c.NetMaxOutageMinutes;
    }

    /// <summary>
    /// Turns the input into a canonical "hh:mm" string, or returns "" for anything unusable. The
    /// text is trimmed and parsed with TimeSpan.TryParse, and values below zero or of one day and
    /// more are rejected. For example, "8:30" becomes "08:30", "08:30:45" drops its seconds to
    /// "08:30", "1.02:00" parses to 26 hours and gives "", and empty text fails the parse and gives
    /// "".
    /// </summary>
    private static string Hm(string s)
    {
        if (!TimeSpan.TryParse(s.Trim(), out var t) || t < TimeSpan.Zero || t >= TimeSpan.FromDays(1)) return "";
        return t.ToString(@"hh\:mm");
    }

    private void Save()
    {
        var c = Rt.Config;
        // A negative entry becomes 0, which the label defines as unlimited; the upper bound is
        // 10,000,000 KB/s.
        c.NetLimitKBps = Math.Clamp(limit, 0, 10_000_000);
        c.NetLimitFrom = Hm(from);
        c.NetLimitTo = Hm(to);
        // The window is kept only when both ends are valid. For example, from "08:00" with an
        // empty or invalid "to" clears both ends, which per the label means the limit applies all
        // day.
        if (c.NetLimitFrom.Length == 0 || c.NetLimitTo.Length == 0) { c.NetLimitFrom = ""; c.NetLimitTo = ""; }
        // These bounds match the labels: 0–10 streams with 0 meaning automatic, 1–16 parallel
        // sets, and 1–1440 minutes, which is one day.
        c.FileThreads = Math.Clamp(threads, 0, 10);
        c.FileParallelJobs = Math.Clamp(jobs, 1, 16);
        c.NetMaxOutageMinutes = Math.Clamp(outage, 1, 1440);
        // The config is fully updated before it is persisted, and only then is ApplyNetLimits
        // called, so the stored values and the applied values come from the same state.
        Rt.SaveConfig();
        Rt.ApplyNetLimits();
        // Đồng bộ lại theo giá trị thật
        limit = c.NetLimitKBps;
        from = c.NetLimitFrom;
        to = c.NetLimitTo;
        // For example, entering 25 streams stores 10, and after this reload the input shows 10.
        threads = c.FileThreads;
        jobs = c.FileParallelJobs;
        outage = c.NetMaxOutageMinutes;
        // The time range is appended only when NetLimitFrom is non-empty, and after the
        // both-or-none rule above that also means NetLimitTo is set. The stream count logged is
        // EffectiveFileThreads, not the raw FileThreads setting, and the entry is tagged with the
        // source "net".
        AppLog.Info(L.F("Network settings: limit {0} KB/s{1}, {2} stream(s), {3} set(s) at a time",
            "Cài đặt mạng: giới hạn {0} KB/s{1}, {2} luồng, {3} bộ cùng lúc",
            c.NetLimitKBps, c.NetLimitFrom.Length > 0 ? $" ({c.NetLimitFrom}–{c.NetLimitTo})" : "",
            c.EffectiveFileThreads, c.FileParallelJobs), "net");
        // This is set only after the save and apply calls return, so the note appears only when
        // neither of them threw.
        saved = true;
    }
}

/*
 * Shows the newest 500 AppLog entries as one styled row each, with a placeholder when there are
 * none. The list is re-read from AppLog.Snapshot when the page initializes and again on every
 * AppLog.Logged event, and the page re-renders when L.Changed fires. Both handlers are attached in
 * OnInitialized and detached in Dispose.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

[Route("/log")]
public class Log : ComponentBase, IDisposable
{
    /// <summary>
    /// Each snapshot replaces this list as a whole; rendering simply iterates whichever list is
    /// current.
    /// </summary>
    private List<LogEntry> entries = new();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "head");
        b.OpenElement(2, "div");
        b.AddMarkupContent(3, "<h1>Log</h1>\n        ");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "desc");
        b.AddContent(6, L.F("Latest 500 lines · full file: {0} (kept 30 days)",
            "500 dòng gần nhất · file đầy đủ: {0} (giữ 30 ngày)", AppLog.CurrentFile));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(7, "\n\n");

        b.OpenElement(8, "section");
        b.AddAttribute(9, "class", "card log");
        foreach (var entry in entries)
        {
            b.OpenElement(10, "div");
            // The row class is "l-" plus the level's string form, so stylesheet selectors must
            // match each level name.
            b.AddAttribute(11, "class", "l-" + entry.Level);
            b.OpenElement(12, "span");
            b.AddAttribute(13, "class", "lt");
            b.AddContent(14, entry.Time.ToString(L.DateTimeFmt + ":ss", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.AddContent(15, " [");
            b.AddContent(16, entry.LevelText);
            b.AddContent(17, "] ");
            // An empty source adds nothing, so the row reads "time [LEVEL] message".
            b.AddContent(18, entry.Source.Length > 0 ? entry.Source + " · " : "");
            b.AddContent(19, entry.Message);
            b.CloseElement();
        }
        if (entries.Count == 0)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "muted");
            b.AddContent(22, L.T("No log entries yet.", "Chưa có dòng log nào."));
            b.CloseElement();
        }
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        entries = AppLog.Snapshot(500);
        AppLog.Logged += OnLogged;
        L.Changed += OnLanguageChanged;
    }

    /// <summary>
    /// InvokeAsync moves the work onto the component's dispatcher, since the event may be raised
    /// from another thread. The whole snapshot is re-read rather than appending e, which keeps the
    /// list capped at 500.
    /// </summary>
    private void OnLogged(LogEntry e) => InvokeAsync(() =>
    {
        entries = AppLog.Snapshot(500);
        StateHasChanged();
    });

    private void OnLanguageChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without removing both handlers, the event sources would keep referencing this page after it
    /// goes away and keep calling into it.
    /// </summary>
    public void Dispose()
    {
        AppLog.Logged -= OnLogged;
        L.Changed -= OnLanguageChanged;
    }
}

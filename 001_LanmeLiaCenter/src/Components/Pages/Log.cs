/*
 * Shows the most recent 500 application log entries, one line each with time, level, optional
 * source and message, and a CSS class per level. OnInitialized takes a snapshot and subscribes to
 * AppLog.Logged and L.Changed. Each new entry replaces the list with a fresh snapshot and
 * re-renders the page, and Dispose removes both handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

[Route("/log")]
public class Log : ComponentBase, IDisposable
{
    List<LogEntry> entries = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "head");
__builder.OpenElement(2, "div");
__builder.AddMarkupContent(3, "<h1>Log</h1>\n        ");
__builder.OpenElement(4, "div");
__builder.AddAttribute(5, "class", "desc");
__builder.AddContent(6, L.F("Latest 500 lines · full file: {0} (kept 30 days)",
            "500 dòng gần nhất · file đầy đủ: {0} (giữ 30 ngày)",
            AppLog.CurrentFile));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(7, "\n\n");
__builder.OpenElement(8, "section");
__builder.AddAttribute(9, "class", "card log");

        foreach (var e in entries)
        {
__builder.OpenElement(10, "div");
__builder.AddAttribute(11, "class", "l-" + e.Level);
__builder.OpenElement(12, "span");
__builder.AddAttribute(13, "class", "lt");
__builder.AddContent(14, e.Time.ToString(L.DateTimeFmt + ":ss", CultureInfo.InvariantCulture));
__builder.CloseElement();
__builder.AddContent(15, " [");
__builder.AddContent(16, e.LevelText);
__builder.AddContent(17, "] ");
// Source and its separator are left out when Source is empty.
__builder.AddContent(18, e.Source.Length > 0 ? e.Source + " · " : "");
__builder.AddContent(19, e.Message);
__builder.CloseElement();
        }

        if (entries.Count == 0)
        {
__builder.OpenElement(20, "div");
__builder.AddAttribute(21, "class", "muted");
__builder.AddContent(22, L.T("No log entries yet.", "Chưa có dòng log nào."));
__builder.CloseElement();
        }
__builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        entries = AppLog.Snapshot(500);
        AppLog.Logged += OnLogged;
        L.Changed += OnLanguageChanged;
    }

    /// <summary>
    /// Logged may fire from whatever thread writes the log, so the update runs through InvokeAsync
    /// on the component's dispatcher. A full snapshot replaces the list instead of appending e,
    /// which keeps it capped at 500.
    /// </summary>
    void OnLogged(LogEntry e) => InvokeAsync(() =>
    {
        entries = AppLog.Snapshot(500);
        StateHasChanged();
    });

    void OnLanguageChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops later log entries and language changes from calling this page's handlers
    /// after the page is removed.
    /// </summary>
    public void Dispose()
    {
        AppLog.Logged -= OnLogged;
        L.Changed -= OnLanguageChanged;
    }
}

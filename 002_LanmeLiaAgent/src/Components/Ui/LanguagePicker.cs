/*
 * Renders a label that wraps a globe icon, a caption and a select listing every language in
 * L.Supported, with the current L.Lang selected. Choosing another option sets the language in L,
 * copies the result into the runtime config, saves it and logs the change in the new language.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// Language switch in the side bar. The choice is saved to the Agent's config, so it survives a
/// restart and the login page follows it.
/// </summary>
public class LanguagePicker : ComponentBase
{
    [Inject] private AgentRuntime Rt { get; set; } = null!;
    [Parameter] public bool Inline { get; set; }
    /// <summary>
    /// Used for both the label's for and the select's id. Two pickers on one page need different
    /// Ids so each label points at its own select.
    /// </summary>
    [Parameter] public string Id { get; set; } = "lang-picker";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "label");
        __builder.AddAttribute(1, "class", Inline ? "inline-field" : "lang");
        __builder.AddAttribute(2, "for", Id);
        __builder.OpenComponent<Icon>(3);
        __builder.AddComponentParameter(4, "Name", "globe");
        __builder.AddComponentParameter(5, "Size", 18);
        __builder.CloseComponent();
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", Inline ? "" : "sr-only");
        __builder.AddContent(8, L.T("Language", "Ngôn ngữ"));
        __builder.CloseElement();
        __builder.OpenElement(9, "select");
        __builder.AddAttribute(10, "id", Id);
        __builder.AddAttribute(11, "class", Inline ? "inp" : "");
        __builder.AddAttribute(12, "value", L.Lang);
        __builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Change));
        foreach (string code in L.Supported)
        {
            __builder.OpenElement(14, "option");
            __builder.AddAttribute(15, "value", code);
            __builder.AddAttribute(16, "selected", code == L.Lang);
            __builder.AddContent(17, L.Name(code));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private void Change(ChangeEventArgs e)
    {
        // A missing value falls back to "en". The config then stores L.Lang as read back after
        // Set, not the raw option value. The log line runs last, so it is worded in the language
        // just chosen.
        L.Set(e.Value?.ToString() ?? "en");
        Rt.Config.Language = L.Lang;
        Rt.SaveConfig();
        AppLog.Info(L.F("Interface language: {0}", "Ngôn ngữ giao diện: {0}", L.Name(L.Lang)), "agent");
    }
}

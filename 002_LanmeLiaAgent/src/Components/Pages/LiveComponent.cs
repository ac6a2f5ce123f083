using Microsoft.AspNetCore.Components;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

/// <summary>Base for every page: injects the runtime and re-renders on Changed, coalesced so a burst of progress updates cannot flood the circuit.</summary>
public abstract class LiveComponent : ComponentBase, IDisposable
{
    [Inject] protected AgentRuntime Rt { get; set; } = null!;
    private DateTime _last = DateTime.MinValue;
    /// <summary>
    /// This is 1 while a deferred repaint is queued. Interlocked.Exchange lets only the first event
    /// in a window queue it.
    /// </summary>
    private int _pending;

    protected override void OnInitialized()
    {
        Rt.Changed += OnChanged;
        L.Changed += OnLanguageChanged;
    }

    private void OnChanged()
    {
        // Repaints directly at most once per 250 ms.
        if ((DateTime.Now - _last).TotalMilliseconds >= 250)
        {
            _last = DateTime.Now;
            InvokeAsync(StateHasChanged);
        }
        // Inside the window one deferred repaint is queued, so the last change of a burst (a
        // backup finishing) still reaches the screen.
        else if (Interlocked.Exchange(ref _pending, 1) == 0)
            _ = Task.Delay(300).ContinueWith(_ => { _pending = 0; _last = DateTime.Now; return InvokeAsync(StateHasChanged); });
    }

    private void OnLanguageChanged() => InvokeAsync(StateHasChanged);

    public virtual void Dispose()
    {
        // L.Changed is static and holds its handlers, so without this the disposed component stays
        // referenced.
        Rt.Changed -= OnChanged;
        L.Changed -= OnLanguageChanged;
    }
}

using Microsoft.AspNetCore.Components;
using LanmeLia.Center.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Layout;

public partial class MainLayout : IDisposable
{
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] LicenseService License { get; set; } = default!;
    [Inject] CenterRuntime Rt { get; set; } = default!;

    /// <summary>count of protection items still needing setup, shown as the badge on the nav</summary>
    int GuardGaps =>
        (Rt.Config.Offsite.Enabled && Rt.Config.Offsite.Immutable && Rt.Config.Offsite.LastError.Length == 0
            ? 0 : 1)
        + (Rt.Config.Protect.KitExportedAt is null ? 1 : 0)
        + Rt.Config.Protect.Pending.Count;

    /// <summary>
    /// Zero slots yields 0 instead of dividing by zero; 3 agents on 4 slots gives 75.
    /// </summary>
    double SlotPct => License.Slots > 0 ? 100d * Rt.Agents.Count / License.Slots : 0;

    protected override void OnInitialized()
    {
        Rt.Changed += OnChanged;
        L.Changed += OnChanged;
    }

    /// <summary>
    /// Events may arrive off the render thread, hence InvokeAsync.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Pages under /license are exempt, or each navigation there would redirect again.
    /// </summary>
    protected override void OnParametersSet()
    {
        // if the license has expired, send the admin to the license page (still let them see why)
        if (License.Expired && !Nav.Uri.Contains("/license"))
            Nav.NavigateTo("license");
    }

    public void Dispose()
    {
        Rt.Changed -= OnChanged;
        L.Changed -= OnChanged;
    }
}

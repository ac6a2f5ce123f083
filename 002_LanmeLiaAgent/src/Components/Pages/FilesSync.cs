/*
 * Blazor page for following remote folder sets: FindAsync lists the sets in the draft's store,
 * AddAsync checks the draft and submits it with the password through the file service, and Remove
 * drops a subscription. Each action reports through flash, with flashOk marking success or
 * failure.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using LanmeLia.Agent.Services;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

/// <summary>
/// Follow a copied folder from another machine and keep a mirror of it here.
/// </summary>
public partial class FilesSync : LiveComponent
{
    [Inject] private FileService Files { get; set; } = null!;

    private bool adding;
    private bool working;
    private bool finding;
    private bool flashOk;
    private string? flash;
    private string? removing;
    private string password = "";
    private FileSubscription draft = new();
    private List<SetListing>? remote;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The add form starts open only when no subscriptions exist yet.
        adding = Rt.Config.FileSubscriptions.Count == 0;
    }

    private async Task FindAsync()
    {
        finding = true;
        flash = null;
        // On failure the previous listing is cleared so stale sets are not shown beside the error.
        try { remote = await Files.ListRemoteSetsAsync(draft.Store); }
        catch (Exception ex) { flash = ex.Message; flashOk = false; remote = null; }
        finally { finding = false; }
    }

    private async Task AddAsync()
    {
        flash = null;
        if (string.IsNullOrWhiteSpace(draft.SetId))
        {
            flash = L.T("Choose a folder or enter its ID.", "Chọn thư mục hoặc nhập mã thư mục.");
            flashOk = false;
            return;
        }
        working = true;
        // Raises the interval to at least five minutes; for example 2 becomes 5, while 30 stays
        // 30.
        draft.IntervalMinutes = Math.Max(5, draft.IntervalMinutes);
        var err = await Files.AddSubscriptionAsync(draft, password);
        working = false;
        // A non-null result is an error message; the draft and password are kept so the user can
        // retry.
        if (err != null) { flash = err; flashOk = false; return; }
        flash = L.F("Now following \"{0}\".", "Đang theo dõi \"{0}\".", draft.SetName);
        flashOk = true;
        draft = new FileSubscription();
        password = "";
        remote = null;
        adding = false;
    }

    private void Remove(string id)
    {
        Files.RemoveSubscription(id);
        removing = null;
        flash = L.T("Stopped following. Files already on this machine were kept.",
                    "Đã ngừng theo dõi. Tệp đã có trên máy vẫn được giữ.");
        flashOk = true;
    }
}

/*
 * Backs an account page that signs in to the cloud service, refreshes or signs out the account,
 * and stores the cloud address in the runtime config. Each action sets a flash message, and
 * flashOk marks whether it reads as success.
 */
using Microsoft.AspNetCore.Components;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Components.Pages;

public partial class Account : LiveComponent {
    private string email = "", password = "", cloudUrl = ""; private bool working, flashOk, confirm;
    private string? flash;

    [Inject] private FileService Files { get; set; } = default!;

    protected override void OnInitialized() { base.OnInitialized(); email = Rt.Config.CloudEmail; cloudUrl = Rt.Config.CloudUrl; }

    private async Task LoginAsync() {
        working = true; flash = null;
        var err = await Files.LoginAsync(email, password);
        // The password is cleared whether or not login worked; a null error means success.
        password = ""; working = false;
        flash = err ?? L.T("Signed in.", "Đã đăng nhập."); flashOk = err == null;
    }
    private async Task RefreshAsync() {
        working = true;
        // Discovery is requested only when at least one file set or subscription exists.
        var hasReg = Rt.Config.FileSets.Count + Rt.Config.FileSubscriptions.Count > 0;
        var info = await Files.RefreshAccountAsync(discover: hasReg);
        working = false;
        flash = info == null ? L.T("Cannot reach lanmelia.com right now — the last known status is used.", "Hiện không kết nối được lanmelia.com — dùng trạng thái lần trước.") : null;
        flashOk = false;
    }
    private async Task LogoutAsync() { confirm = false; await Files.LogoutAsync(); flash = L.T("Signed out.", "Đã đăng xuất."); flashOk = true; }

    private void SaveUrl() {
        Rt.Config.CloudUrl = string.IsNullOrWhiteSpace(cloudUrl) ? "https://lanmelia.com" : cloudUrl.Trim().TrimEnd('/');
        Rt.SaveConfig(); flash = L.T("Saved.", "Đã lưu."); flashOk = true;
    }
}

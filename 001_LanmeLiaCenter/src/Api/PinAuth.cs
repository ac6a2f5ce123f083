using System.Globalization;
using Microsoft.AspNetCore.Builder;
using LanmeLia.Center.Services;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Api;

/// <summary>
/// Gate the Center's web UI behind PINs — thin wrapper over <see cref="UiAuth"/>. When the license has
/// lapsed, a read-only license page is served in place of the dashboard.
/// </summary>
public static class PinAuth
{
    /// <summary>
    /// Each option is a lambda over rt or license, so name, PIN hash, port, network toggle and
    /// license state are read when UiAuth calls them rather than fixed here.
    /// </summary>
    public static void Use(WebApplication app, CenterRuntime rt, LicenseService license)
    {
        // SetHash saves the config straight after storing the hash, so a new PIN survives a
        // restart. A null ExpiresAt shows as "—". RedirectAfterAuth returns null to let a request
        // through.
        UiAuth.Use(app, new UiAuthOptions
        {
            AppName     = "LanmeLia Center",
            MachineName = () => rt.Config.Name,
            GetHash     = () => rt.Config.PinHash,
            SetHash     = h => { rt.Config.PinHash = h; rt.SaveConfig(); },
            UiPort = () => rt.Config.UiPort,
            LoopbackOnly = () => !rt.ListeningOnNetwork,          // reflects the LIVE Settings toggle, not boot config
            Footer = () => (license.IsTrial ? L.F("Trial · expires {0}", "Dùng thử · hết hạn {0}", license.ExpiresAt?.ToString(L.DateFmt, CultureInfo.InvariantCulture) ?? "—")
                                            : L.F("License · {0} Agent slots · expires {1}", "Giấy phép · {0} suất Agent · hết hạn {1}", license.Slots, license.ExpiresAt?.ToString(L.DateFmt, CultureInfo.InvariantCulture) ?? "—"))
                + L.T(" · Forgot the PIN? Run reset-pin-center.cmd as administrator on this machine.", " · Quên PIN? Chạy reset-pin-center.cmd bằng quyền quản trị trên máy này."),
            // Lapsed trial/license: lock the UI and serve only a read-only license page (plus the static
            // assets the page loads, so it renders styled). Sign-out stays open: it unlocks nothing.
            RedirectAfterAuth = path => license.Expired
                && !path.StartsWithSegments("/license") && !path.StartsWithSegments("/logout")
                && !path.StartsWithSegments("/_blazor") && !path.StartsWithSegments("/_framework") && !path.StartsWithSegments("/app.js")
                ? "/license" : null,
        });
    }
}

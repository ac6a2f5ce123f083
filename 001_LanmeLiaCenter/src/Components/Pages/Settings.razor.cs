/*
 * Lets the user edit the center's settings on a deep copy of the live config and writes that copy
 * back into the live config only when a check passes. Apply copies each field across, with bounds
 * on the numbers. Changes that lower protection (shorter retention, turning daily verification
 * off) go to Safeguards as delayed requests instead of taking effect at once. Save, TestDb and
 * TestTelegram each run inside UiFeedback.Run, refuse on the first failed check, then call Apply
 * before their own work, so a test always uses what was just saved.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

using Rt = LanmeLia.Center.Services.CenterRuntime;
namespace LanmeLia.Center.Components.Pages;

public partial class Settings
{
    /// <summary>
    /// Form working copy; the live config is Rt.Config.
    /// </summary>
    private CenterConfig c = new();
    /// <summary>
    /// Left empty, the stored protected password is kept; only a typed value replaces it.
    /// </summary>
    private string localPw = "";
    private string? msg, dbMsg;
    private bool msgOk, dbOk;
    private string botToken = "";
    /// <summary>
    /// Labels of protection-lowering changes that did not take effect; rebuilt on every Apply.
    /// </summary>
    private readonly List<string> waiting = new();

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The serialize/deserialize round trip makes a deep copy, so form edits stay off the live
        // config until Apply.
        c = JsonStore.Deserialize<CenterConfig>(JsonStore.Serialize(Rt.Config)) ?? new CenterConfig();
    }

    /// <summary>
    /// Normalizes a time of day to hh:mm, or returns "" when invalid: " 7:5 " gives "07:05", while
    /// "1.02:00" (a day and two hours) and "-01:00" give "".
    /// </summary>
    private static string Hm(string s)
    {
        return System.TimeSpan.TryParse((s ?? "").Trim(), out var t)
            && t >= System.TimeSpan.Zero && t < System.TimeSpan.FromDays(1)
            ? t.ToString(@"hh\:mm") : "";
    }

    private void Apply()
    {
        // Secrets are protected as they are copied into the form object and travel to the live
        // config with the LocalDb and Telegram copies below.
        if (localPw.Length > 0) c.LocalDb.PasswordProtected = Secret.Protect(localPw);
        if (botToken.Length > 0) c.Telegram.BotTokenProtected = Secret.Protect(botToken);

        var saved = Rt.Config;
        // Computed before the live fields are overwritten; comparing afterwards would never
        // differ.
        bool restart = saved.UiPort != c.UiPort || saved.AgentPort != c.AgentPort
            || saved.PublicAddress != c.PublicAddress || saved.UiAllowNetwork != c.UiAllowNetwork;
        saved.Name = c.Name;
        saved.PublicAddress = c.PublicAddress.Trim();
        saved.AgentPort = c.AgentPort;
        saved.UiPort = c.UiPort;
        saved.UiAllowNetwork = c.UiAllowNetwork;
        saved.StoragePath = c.StoragePath.Trim();

        waiting.Clear();
        // Retention days are floored at 1, so 0 or negatives become 1.
        int kf = System.Math.Max(1, c.KeepFullDays), ki = System.Math.Max(1, c.KeepIncDays);
        // Any pending shortening is cancelled once the value is set back up.
        lock (saved.Protect.Pending)
            saved.Protect.Pending.RemoveAll(x =>
                (x.Kind == "keep-full" && kf >= saved.KeepFullDays)
                || (x.Kind == "keep-inc" && ki >= saved.KeepIncDays)
                || (x.Kind == "verify-off" && c.Verify.Enabled));

        // An equal or longer value applies at once; a shorter one is not written here but passed
        // to Guard.Request, and a false result lists it in waiting.
        if (kf >= saved.KeepFullDays) saved.KeepFullDays = kf;
        else if (!Guard.Request("keep-full", kf.ToString()))
            waiting.Add(L.F("full backups kept {0} days", "giữ bản full {0} ngày", kf));
        if (ki >= saved.KeepIncDays) saved.KeepIncDays = ki;
        else if (!Guard.Request("keep-inc", ki.ToString()))
            waiting.Add(L.F("incrementals kept {0} days", "giữ incremental {0} ngày", ki));

        // Turning verification off needs the guard too; when it returns false, the form flag is
        // forced back on so the Verify copy below keeps it enabled.
        if (saved.Verify.Enabled && !c.Verify.Enabled && !Guard.Request("verify-off", ""))
        {
            c.Verify.Enabled = true; // keep it on
            waiting.Add(L.T("daily verification off", "tắt khôi phục thử hằng ngày"));
        }
        // The form takes back the live retention values, so a shorter value still waiting is not
        // shown as applied.
        c.KeepFullDays = saved.KeepFullDays;
        c.KeepIncDays = saved.KeepIncDays;
        saved.MariabackupPath = c.MariabackupPath.Trim();
        saved.AutoPrepare = c.AutoPrepare;
        saved.AgentQuotaGb = System.Math.Max(0, c.AgentQuotaGb);
        saved.MinFreeGb = System.Math.Max(1, c.MinFreeGb);
        // Bandwidth limit is clamped to 0..10,000,000 KB/s and parallel pulls to 1..32.
        saved.NetLimitKBps = System.Math.Clamp(c.NetLimitKBps, 0, 10_000_000);
        saved.PullParallel = System.Math.Clamp(c.PullParallel, 1, 32);
        saved.NetLimitFrom = Hm(c.NetLimitFrom);
        saved.NetLimitTo = Hm(c.NetLimitTo);
        // The limit window needs both ends; if either time was invalid, both are cleared.
        if (saved.NetLimitFrom.Length == 0 || saved.NetLimitTo.Length == 0)
            { saved.NetLimitFrom = ""; saved.NetLimitTo = ""; }
        // Called after the new limit and window are in place, so the values read are the ones just
        // set.
        Rt.ApplyNetLimits();
        // Stored as copies so later form edits do not reach the live config before Apply.
        var copy = JsonStore.Deserialize<CenterConfig>(JsonStore.Serialize(c))!;
        saved.LocalDb = copy.LocalDb;
        saved.Verify = copy.Verify;
        saved.Telegram = copy.Telegram;
        // Late alerts fire no sooner than 10 minutes, so a value of 3 is stored as 10.
        saved.LateAlertMinutes = System.Math.Max(10, c.LateAlertMinutes);
        Rt.SaveConfig();
        // The delay message takes priority over the restart notice when both apply.
        if (waiting.Count > 0)
        {
            msg = L.F("Saved. These lower protection, so they take effect in {0} hours (cancel under Protection): {1}.", "Đã lưu. Các thay đổi sau làm giảm bảo vệ nên {0} giờ nữa mới có hiệu lực (huỷ được ở mục Bảo vệ): {1}.", saved.Protect.DelayHours, string.Join("; ", waiting));
            msgOk = true;
        }
        else
        {
            msg = restart
                ? L.T("Saved. Restart the LanmeLia Center service to apply the new port/address.", "Đã lưu. Khởi động lại dịch vụ LanmeLia Center để áp dụng cổng/địa chỉ mới.")
                : L.T("Saved.", "Đã lưu.");
            msgOk = true;
        }
    }

    [Inject] private Safeguards Guard { get; set; } = default!;
    [Inject] private UiFeedback Ui { get; set; } = default!;
    [Inject] private RestoreService Restore { get; set; } = default!;

    /// <summary>
    /// The checks that run before Save and the test buttons apply the form. The first failed check
    /// is shown under the form and given back as the failed result; null when all pass.
    /// </summary>
    private UiFeedback.Result? Refused()
    {
        // Also sets the inline message red, so the reason stays visible after the feedback closes.
        var bad = Invalid();
        if (bad == null) return null;
        msg = bad;
        msgOk = false;
        return UiFeedback.Result.Fail(L.T("Not saved", "Chưa lưu được"), bad);
    }

    private string? Invalid()
    {
        if (Util.ParseHm(c.Verify.At) == null)
            return L.T("The verification time must be HH:mm", "Giờ khôi phục thử phải dạng HH:mm");
        // Creating the folder is itself the check; a folder that already exists passes.
        try { System.IO.Directory.CreateDirectory(c.StoragePath); }
        catch (System.Exception ex)
        {
            return L.T("Could not create the storage folder: ", "Không tạo được thư mục kho: ") + ex.Message;
        }
        // An empty path passes; any other path must name the backup tool.
        if (c.MariabackupPath.Trim().Length > 0 && !BackupTool.IsBackupToolName(c.MariabackupPath.Trim()))
            return L.T("The mariabackup path must point to mariabackup or mariadb-backup", "Đường dẫn mariabackup phải trỏ tới file mariabackup hoặc mariadb-backup");
        return null;
    }

    private Task Save() => Ui.Run(new()
    {
        SkipConfirm = true,
        Icon = "check",
        AutoCloseMs = 1100,
        WorkingText = L.T("Saving settings…", "Đang lưu cài đặt…"),
    }, () =>
    {
        // The result detail is null for a plain "Saved.", so only the delay or restart text is
        // shown as detail.
        if (Refused() is { } refused) return refused;
        Apply();
        return UiFeedback.Result.Success(L.T("Settings saved", "Đã lưu cài đặt"),
            msg == L.T("Saved.", "Đã lưu.") ? null : msg);
    });

    private Task TestDb() => Ui.Run(new()
    {
        SkipConfirm = true,
        Icon = "plug",
        AutoCloseMs = 0,
        WorkingText = L.T("Testing the database connection…", "Đang kiểm tra kết nối CSDL…"),
        WorkingNote = $"{c.LocalDb.Host}:{c.LocalDb.Port}",
    }, async () =>
    {
        if (Refused() is { } refused) return refused;
        Apply();
        (dbOk, dbMsg) = await Restore.TestLocalDbAsync();
        // The test outcome stays in dbOk/dbMsg for the page as well as in the returned result.
        return dbOk
            ? UiFeedback.Result.Success(L.T("Connected", "Kết nối được"), dbMsg)
            : UiFeedback.Result.Fail(L.T("Cannot connect", "Không kết nối được"), dbMsg);
    });

    private Task TestTelegram() => Ui.Run(new()
    {
        SkipConfirm = true,
        Icon = "chat",
        AutoCloseMs = 0,
        WorkingText = L.T("Sending a test message…", "Đang gửi tin thử…"),
    }, async () =>
    {
        if (Refused() is { } refused) return refused;
        Apply();
        // Reads the token and chat ID from the live config after Apply, so a token typed just now
        // is used.
        var ok = await Telegram.SendAsync(Secret.Unprotect(Rt.Config.Telegram.BotTokenProtected),
            Rt.Config.Telegram.ChatId, L.F("LanmeLia · {0}: test message OK", "LanmeLia · {0}: gửi thử OK", Rt.Config.Name));
        // Clears the inline message; the test outcome is shown only in the feedback result.
        msg = null;
        return ok
            ? UiFeedback.Result.Success(L.T("Test message sent", "Đã gửi tin thử"),
                L.T("Check Telegram for the message.", "Mở Telegram để kiểm tra tin nhắn."))
            : UiFeedback.Result.Fail(L.T("Sending failed", "Gửi không được"),
                L.T("Check the bot token and Chat ID.", "Kiểm tra token bot và Chat ID."));
    });
}

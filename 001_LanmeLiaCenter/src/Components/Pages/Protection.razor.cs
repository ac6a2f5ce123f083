/*
 * Backs the protection page, where an operator sets up the off-site copy, exports a recovery kit,
 * tunes the waiting period and pairs standby Centers. Store edits go into a draft copy, `d`, taken
 * from the live config by a JSON round-trip, so typing never touches live settings. Draft() then
 * normalises the draft and Missing() checks it before Offsite.CheckAsync tests the store. Changes
 * that raise protection are written to the live config and saved at once. Changes that lower it go
 * to Guard.Request, and a false result is reported as held for the waiting period. Those held
 * changes are listed through Pending and can be cancelled, and most actions end with LoadAudit so
 * the audit list shows what was just done.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using LanmeLia.Center.Components.Ui;
using LanmeLia.Center.Services;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

// Cách giữ bản backup còn nguyên khi Center bị xâm phạm.
// Four layers, in the order an operator should read them: the copy that cannot be
// deleted, the key saved off this machine, the daily restore test, and the brake
// on who can change the first two. A fifth, optional, is a standby Center on another
// box, for the owner who refuses to put data in any cloud.
[Route("/protection")]
public partial class Protection : LiveComponent
{
    [Inject] private UiFeedback Ui { get; set; } = default!;
    [Inject] private Safeguards Guard { get; set; } = default!;
    [Inject] private MirrorService Mirror { get; set; } = default!;
    [Inject] private OffsiteService Offsite { get; set; } = default!;

    /// <summary>
    /// Replaced from the live config after each save or cancel, so the form then shows the settings
    /// actually in force.
    /// </summary>
    private OffsiteConfig d = new();                         // draft store
    /// <summary>
    /// Plain secret key as typed. A blank field keeps the secret already stored, and the field is
    /// cleared after a successful save.
    /// </summary>
    private string secret = "";
    /// <summary>
    /// Both kit passwords must match and have at least 10 characters, and both are cleared once a
    /// kit is made.
    /// </summary>
    private string kitPw = "";
    private string kitPw2 = "";
    private string? testMsg;
    private string? kitMsg;
    private string? kitLink;                                 // one-time download path for the kit just made
    /// <summary>
    /// Lock state reported by the last store check, turned into words by LockText.
    /// </summary>
    private string? testLock;
    private bool testOk;
    private bool kitOk;
    // Add-a-main-Center form.
    private string mUrl = "";
    private string mCode = "";
    /// <summary>
    /// Sent with the address and code when pairing, and kept after pairing while the other two
    /// fields are cleared.
    /// </summary>
    private int mKeep = 30;

    /// <summary>
    /// Integrity flag returned alongside the audit entries by Audit.Tail.
    /// </summary>
    private bool auditIntact = true;
    private List<AuditEntry> audit = new();
    private OffsiteConfig O => Rt.Config.Offsite;
    private ProtectConfig P => Rt.Config.Protect;
    private List<PendingChange> Pending
    {
        // Copies the list while holding the same lock the removals in this page take, so rendering
        // works on a snapshot sorted earliest-effective first.
        get { lock (P.Pending) return P.Pending.OrderBy(x => x.EffectiveAt).ToList(); }
    }
    /// <summary>
    /// Copying into a store that still allows deletes does not count as protected, and neither does
    /// any recorded error.
    /// </summary>
    private bool OffOk => O.Enabled && O.Immutable && O.LastError.Length == 0;
    private bool KitOk => P.KitExportedAt is not null;
    /// <summary>
    /// Needs at least one confirmed peer seen within the last two days of local time. A peer last
    /// seen 49 hours ago does not count.
    /// </summary>
    private bool MirrorOk => Rt.Config.MirrorPeers.Any(m => m.Confirmed && m.LastSeen is not null
                                                            && DateTime.Now - m.LastSeen.Value < TimeSpan.FromDays(2));
    /// <summary>
    /// Checks the state in this order: off, on with an error, on and locked, then on but deletable.
    /// </summary>
    private string OffLine => O.Enabled
        ? (O.LastError.Length > 0 ? L.F("On, but failing: {0}", "Đang bật nhưng lỗi: {0}", O.LastError)
           : O.Immutable ? L.F("{0} backups in {1}, locked for {2} days each.", "{0} bản ở {1}, mỗi bản khoá {2} ngày.", Offsite.StoredCount, O.Label, O.LockDays)
           : L.F("Copying to {0}, but the store still allows deletes.", "Đang chép sang {0}, nhưng kho vẫn cho xoá.", O.Label))
        : L.T("Off. If this machine is encrypted, every backup on it is lost.", "Đang tắt. Nếu máy này bị mã hoá, mọi bản backup trên máy đều mất.");
    /// <summary>
    /// When peers exist but none is healthy and this machine mirrors no source, the line still
    /// reads "None".
    /// </summary>
    private string MirrorLine => MirrorOk
        ? L.F("{0} standby Center(s) copying from this one.", "{0} Center dự phòng đang chép từ máy này.", Rt.Config.MirrorPeers.Count(m => m.Confirmed))
        : Rt.Config.MirrorSources.Count > 0
            ? L.F("This machine is a standby for {0} Center(s).", "Máy này đang làm dự phòng cho {0} Center.", Rt.Config.MirrorSources.Count)
            : L.T("None. Useful when you want a second copy without any cloud.", "Chưa có. Hữu ích khi muốn có bản thứ hai mà không dùng cloud.");

    /// <summary>
    /// "server" and "refuses-delete" give the same wording. Any state not listed, including an
    /// empty one, reads as not checked yet.
    /// </summary>
    private static string LockText(string s) => s switch
    {
        "object-lock"    => L.T("cannot be deleted (Object Lock)", "không xoá được (Object Lock)"),
        "refuses-delete" => L.T("cannot be deleted", "không xoá được"),
        "server"         => L.T("cannot be deleted", "không xoá được"),
        "deletable"      => L.T("can still be deleted", "vẫn xoá được"),
        _                => L.T("not checked yet", "chưa kiểm tra"),
    };

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The JSON round-trip gives an independent copy of the live settings. A null result falls
        // back to a fresh default config.
        d = JsonStore.Deserialize<OffsiteConfig>(JsonStore.Serialize(O)) ?? new();
        LoadAudit();
    }

    private void LoadAudit()
    {
        (audit, auditIntact) = Services.Audit.Tail(30);
    }

    /// <summary>
    /// Clears the test message, since it described the previously chosen kind.
    /// </summary>
    private void PickS3() { d.Kind = "s3"; testMsg = null; }
    private void PickSaint() { d.Kind = "saint"; testMsg = null; }

    private OffsiteConfig Draft()
    {
        // Works on a further copy so that trimming and clamping never change what the form shows.
        var c = JsonStore.Deserialize<OffsiteConfig>(JsonStore.Serialize(d))!;
        // Only a newly typed secret replaces the protected one carried over from the live config.
        if (secret.Length > 0) c.SecretProtected = Secret.Protect(secret);
        c.Endpoint = c.Endpoint.Trim();
        c.Bucket = c.Bucket.Trim();
        c.AccessKey = c.AccessKey.Trim();
        // A prefix of " /backups/ " becomes "backups".
        c.Prefix = c.Prefix.Trim().Trim('/');
        c.LockDays = Math.Clamp(c.LockDays, 1, 3650);
        // Keep is raised to at least Lock. With Lock 30 and Keep 7, Keep becomes 30; with both at
        // 0, Lock becomes 1 and Keep becomes 1.
        c.KeepDays = Math.Clamp(Math.Max(c.KeepDays, c.LockDays), 1, 3650);
        return c;
    }

    private string? Missing(OffsiteConfig c)
    {
        // Only the "s3" kind needs these fields, so "saint" passes with all of them empty.
        if (c.Kind == "s3" && (c.Endpoint.Length == 0 || c.Bucket.Length == 0
            || c.AccessKey.Length == 0 || c.SecretProtected.Length == 0))
            return L.T("Fill in the endpoint, bucket, access key and secret key.", "Hãy điền endpoint, bucket, access key và secret key.");
        return null;
    }

    private Task TestStore() => Ui.Run(new UiFeedback.Spec
    {
        SkipConfirm = true, Icon = "plug", AutoCloseMs = 0,
        WorkingText = L.T("Writing a test object to the store…", "Đang ghi thử vào kho…"),
    }, async () =>
    {
        var c = Draft();
        if (Missing(c) is { } miss) { testOk = false; testMsg = miss; return UiFeedback.Result.Fail(L.T("Not tested", "Chưa kiểm tra được"), miss); }
        (testOk, testMsg) = await Offsite.CheckAsync(c);
        // Read after the await, so any lock state the check wrote onto the draft is the one shown.
        testLock = c.LockState;
        // A reachable store that still allows deletes counts as success, but gets a warning title.
        return testOk
            ? UiFeedback.Result.Success(c.LockState == "deletable" ? L.T("Connected, but not locked", "Kết nối được, nhưng chưa khoá") : L.T("Store is ready", "Kho dùng được"), testMsg)
            : UiFeedback.Result.Fail(L.T("Cannot use this store", "Không dùng được kho này"), testMsg);
    });

    private Task SaveStore() => Ui.Run(new UiFeedback.Spec
    {
        SkipConfirm = true, Icon = "check", AutoCloseMs = 0,
        WorkingText = L.T("Checking the store, then saving…", "Đang kiểm tra kho rồi lưu…"),
    }, async () =>
    {
        var c = Draft();
        // Saving repeats the full check and stops if the store cannot be used.
        if (Missing(c) is { } miss) { testOk = false; testMsg = miss; return UiFeedback.Result.Fail(L.T("Not saved", "Chưa lưu được"), miss); }
        (testOk, testMsg) = await Offsite.CheckAsync(c);
        testLock = c.LockState;
        if (!testOk) return UiFeedback.Result.Fail(L.T("Not saved", "Chưa lưu được"), testMsg);

        var o = O;
        var arg = new List<string>();
        // A different store while copying is on is handed over whole, as serialized JSON, and the
        // live config is left alone here.
        if (o.Enabled && o.StoreKey() != c.StoreKey())
        {
            // Switching to a different store is handed to the safeguards, which may hold it
            // for the waiting period like the other changes that lower protection.
            c.Enabled = true;
            // These status fields are reset so the requested store starts without the old store's
            // history.
            c.LastError = "";
            c.LastOkAt = null;
            c.PruneRefused = false;
            if (!Guard.Request("offsite-store", JsonStore.Serialize(c)))
                arg.Add(L.T("switching to the new store", "đổi sang kho mới"));
        }
        else
        {
            // A shorter lock is requested through the guard, then the draft is set back to the
            // current value so the direct copy below cannot shorten it.
            if (o.Enabled && c.LockDays < o.LockDays)
            {
                if (!Guard.Request("offsite-lock", c.LockDays.ToString()))
                    arg.Add(L.T("the shorter lock", "thời gian khoá ngắn hơn"));
                c.LockDays = o.LockDays;
            }
            if (o.Enabled && c.KeepDays < o.KeepDays)
            {
                if (!Guard.Request("offsite-keep", c.KeepDays.ToString()))
                    arg.Add(L.T("the shorter keep period", "thời gian giữ ngắn hơn"));
                // Keep is restored without ever dropping below the lock just settled.
                c.KeepDays = Math.Max(o.KeepDays, c.LockDays);
            }
            o.Kind = c.Kind;
            o.Endpoint = c.Endpoint;
            o.Region = c.Region;
            o.Bucket = c.Bucket;
            o.AccessKey = c.AccessKey;
            o.SecretProtected = c.SecretProtected;
            o.Prefix = c.Prefix;
            // The InVietnam flag is kept only for the "s3" kind.
            o.InVietnam = c.Kind == "s3" && c.InVietnam;
            // While copying is on, these never go down. Lock 30 with a draft of 60 gives 60. When
            // copying was off, an old 90 with a draft of 14 gives 14.
            o.LockDays = Math.Max(o.Enabled ? o.LockDays : 0, c.LockDays);
            o.KeepDays = Math.Max(o.Enabled ? o.KeepDays : 0, c.KeepDays);
            o.LockState = c.LockState;
            o.CheckedAt = c.CheckedAt;
            o.LastError = "";
            // The audit entry is written only when copying turns on, not on every save.
            if (!o.Enabled) { o.Enabled = true; Services.Audit.Write("offsite-on", o.Label); }
            // Saving a working store cancels any turn-off request still waiting.
            lock (P.Pending) P.Pending.RemoveAll(x => x.Kind == "offsite-off");
            Rt.SaveConfig();
            Offsite.Kick();
        }
        secret = "";
        // Reloads the draft from the live config, so parts held by the guard disappear from the
        // form until they apply.
        d = JsonStore.Deserialize<OffsiteConfig>(JsonStore.Serialize(O)) ?? new();
        LoadAudit();
        // Lists the held parts with the delay hours; when nothing is held, it shows the check's
        // message instead.
        var extra = arg.Count > 0 ? L.F("Waiting {0} hours before applying: {1}.", "Chờ {0} giờ rồi mới áp dụng: {1}.", P.DelayHours, string.Join(", ", arg)) : testMsg;
        return UiFeedback.Result.Success(L.T("Off-site copy is on", "Đã bật bản sao ở kho ngoài"), extra);
    });

    private Task TurnOff() => Ui.Run(new UiFeedback.Spec
    {
        Title = L.T("Turn the off-site copy off?", "Tắt bản sao ở kho ngoài?"),
        Body = P.DelayEnabled
            ? L.F("It keeps copying for {0} more hours, then stops. Copies already in the store stay there until their lock ends.", "Việc chép vẫn tiếp tục thêm {0} giờ rồi mới dừng. Các bản đã ở kho vẫn nằm đó tới hết thời hạn khoá.", P.DelayHours)
            : L.T("Copying stops now. Copies already in the store stay there until their lock ends.", "Việc chép dừng ngay. Các bản đã ở kho vẫn nằm đó tới hết thời hạn khoá."),
        Icon = "pause", Danger = true, ConfirmText = L.T("Turn off", "Tắt"),
        WorkingText = L.T("Saving…", "Đang lưu…"), AutoCloseMs = 0,
    }, () =>
    {
        // A true result means copying stopped now; otherwise a pending change is shown for
        // cancelling.
        var immediate = Guard.Request("offsite-off");
        LoadAudit();
        return Task.FromResult(UiFeedback.Result.Success(immediate ? L.T("Off-site copy is off", "Đã tắt bản sao ở kho ngoài") : L.F("Will turn off in {0} hours", "Sẽ tắt sau {0} giờ", P.DelayHours),
            immediate ? null : L.T("You can cancel this at the top of the page.", "Bạn có thể huỷ ở đầu trang.")));
    });

    private Task Rebuild() => Ui.Run(new UiFeedback.Spec
    {
        Title = L.T("Read the list of Agents and backups back from the store?", "Đọc lại danh sách Agent và bản backup từ kho?"),
        Body = L.T("Only entries signed by this Center's key are accepted. Nothing on this machine is deleted.", "Chỉ nhận các mục có chữ ký của khoá Center này. Không xoá gì trên máy này."),
        Icon = "history", ConfirmText = L.T("Read back", "Đọc lại"),
        WorkingText = L.T("Reading the store…", "Đang đọc kho…"), AutoCloseMs = 0,
    }, async () =>
    {
        // A non-empty error string is treated as failure, and the counts are used only when it is
        // empty.
        var (nodes, backups, error) = await Offsite.RebuildAsync();
        LoadAudit();
        return error.Length > 0
            ? UiFeedback.Result.Fail(L.T("Could not read the store", "Không đọc được kho"), error)
            : UiFeedback.Result.Success(L.F("{0} Agent(s) and {1} backup(s) added", "Đã thêm {0} Agent và {1} bản backup", nodes, backups),
                L.T("Open an Agent to fetch its latest backups, or restore from any point.", "Mở một Agent để lấy về các bản mới nhất, hoặc khôi phục từ bất kỳ thời điểm nào."));
    });

    private void MakeKit()
    {
        kitLink = null;
        // Each check leaves the typed passwords in place, so the operator can correct them.
        if (kitPw.Length < 10) { kitOk = false; kitMsg = L.T("The password needs at least 10 characters.", "Mật khẩu cần ít nhất 10 ký tự."); return; }
        if (kitPw != kitPw2) { kitOk = false; kitMsg = L.T("The two passwords are different.", "Hai lần gõ mật khẩu không giống nhau."); return; }
        // The note names the store in the kit: a fixed label for "saint", endpoint, bucket and
        // prefix for "s3", and empty when copying is off.
        var note = O.Enabled ? O.Kind == "saint" ? "LanmeLia R2" : $"{O.Endpoint} · {O.Bucket} · {O.Prefix}" : "";
        var json = RecoveryKit.Export(Rt.Identity, Rt.Config.Name, note, kitPw);
        // The kit JSON is held under a ticket, and the page only gets a path that includes it.
        kitLink = "/recovery-kit/" + Api.KitTickets.Put(json);
        kitPw = kitPw2 = "";
        kitOk = true;
        kitMsg = L.T("The kit is ready. Download it now (the link works once, for 5 minutes) and move it off this machine.",
                     "Bộ khôi phục đã sẵn sàng. Tải về ngay (đường dẫn dùng một lần, trong 5 phút) rồi chuyển ra khỏi máy này.");
    }

    // Called when the link is clicked; the browser does the download, so the page can't tell it worked.
    private void KitTaken()
    {
        // Sets the timestamp that KitOk reads, and the record is written on the click because the
        // download's success cannot be seen from here.
        P.KitExportedAt = DateTime.Now;
        Rt.SaveConfig();
        Services.Audit.Write("kit-exported", Rt.Identity.NodeId);
        kitLink = null;
        LoadAudit();
    }

    private void CancelChange(string id)
    {
        Guard.Cancel(id);
        // A cancelled change may have involved the off-site store, so the draft is refreshed from
        // the live config.
        d = JsonStore.Deserialize<OffsiteConfig>(JsonStore.Serialize(O)) ?? new();
        LoadAudit();
    }

    private void ToggleDelay(ChangeEventArgs e)
    {
        // The checkbox value arrives as a boxed boolean, and only true counts as on.
        if (e.Value is true)
        {
            // Turning the waiting period back on lowers nothing, so it applies at once and
            // drops any request to turn it off that is still waiting.
            P.DelayEnabled = true;
            lock (P.Pending) P.Pending.RemoveAll(x => x.Kind == "delay-off");
            Rt.SaveConfig();
            Services.Audit.Write("change", L.T("Waiting period on", "Bật thời gian chờ"));
        }
        else
        {
            // Turning the waiting period off lowers protection, so it goes through the
            // safeguards like the other changes that do.
            Guard.Request("delay-off");
        }
        LoadAudit();
    }

    private void SetDelayHours(ChangeEventArgs e)
    {
        // Input that is not a number is ignored.
        if (!int.TryParse(e.Value?.ToString(), out var h)) return;
        h = Math.Clamp(h, 1, 720);
        // Raising the hours, or any change while the waiting period is off, applies now. Going
        // from 48 to 24 with it on is requested through the guard, while 24 to 48 applies at once.
        if (h >= P.DelayHours || !P.DelayEnabled) { P.DelayHours = h; Rt.SaveConfig(); }
        else Guard.Request("delay-hours", h.ToString());
        LoadAudit();
    }

    private void ToggleAnomaly(ChangeEventArgs e)
    {
        // Turning an alert off is fine; nothing else is at risk.
        P.AnomalyAlerts = e.Value is true;
        // Saved directly, with no audit entry and no guard.
        Rt.SaveConfig();
    }

    private void NewMirrorCode()
    {
        Mirror.NewCode();
    }

    private void ConfirmMirror(MirrorPeer m)
    {
        Mirror.Confirm(m.Peer.NodeId);
        LoadAudit();
    }

    private void RemoveMirror(MirrorPeer m)
    {
        // A confirmed peer's removal waits, and the request carries "id|name".
        if (m.Confirmed)
        {
            // Removing the only path to the copy is the same as losing it, so it has to wait out
            // the hold like the other things that destroy protection.
            Guard.Request("mirror-remove", m.Peer.NodeId + "|" + m.Peer.Name);
            LoadAudit();
            return;
        }
        // An unconfirmed peer holds no copy yet, so it is dropped and saved at once.
        Rt.Config.MirrorPeers.Remove(m);
        Rt.SaveConfig();
    }

    private void SyncMirror() => Mirror.Kick();

    private void RemoveSource(MirrorSource s)
    {
        Mirror.RemoveSource(s.Peer.NodeId);
        LoadAudit();
    }

    private Task PairMirror() => Ui.Run(new UiFeedback.Spec
    {
        SkipConfirm = true, Icon = "link", AutoCloseMs = 0,
        WorkingText = L.T("Calling the main Center…", "Đang gọi Center chính…"), WorkingNote = mUrl,
    }, async () =>
    {
        // Both fields must hold more than spaces, though the values are passed on as typed.
        if (mUrl.Trim().Length == 0 || mCode.Trim().Length == 0)
            return UiFeedback.Result.Fail(L.T("Not paired", "Chưa ghép được"), L.T("Enter the address and the code.", "Hãy nhập địa chỉ và mã."));
        var (ok, code) = await Mirror.PairWithCenterAsync(mUrl, mCode, mKeep, CancellationToken.None);
        // On failure the second value carries the error text, and the form keeps what was entered.
        if (!ok) return UiFeedback.Result.Fail(L.T("Not paired", "Chưa ghép được"), code);
        mUrl = mCode = "";
        LoadAudit();
        // Starts a copy right after pairing instead of waiting.
        Mirror.Kick();
        return UiFeedback.Result.Success(L.F("Paired — code {0}", "Đã ghép — mã {0}", code),
            L.T("On the main Center, open Protection and press \"Codes match\" if it shows the same code.",
                "Trên Center chính, mở mục Bảo vệ và bấm \"Mã khớp\" nếu ở đó hiện đúng mã này."));
    });

    private Task TakeOver(MirrorSource s) => Ui.Run(new UiFeedback.Spec
    {
        Title = L.F("Make this machine the main Center for {0}?", "Đưa máy này lên làm Center chính của {0}?", s.Peer.Name),
        Body = L.T("The copies kept here become this Center's backups and its Agents appear in the list. Do this only when the old main Center is gone.",
                   "Các bản đang giữ ở đây trở thành kho backup của Center này và các Agent hiện trong danh sách. Chỉ làm khi Center chính cũ không còn nữa."),
        Icon = "restore", ConfirmText = L.T("Take over", "Tiếp quản"),
        WorkingText = L.T("Moving the backups…", "Đang chuyển các bản backup…"), AutoCloseMs = 0,
    }, () =>
    {
        // Runs synchronously, so its result is wrapped in a completed task for Ui.Run.
        var (nodes, files, error) = Mirror.TakeOver(s);
        LoadAudit();
        return Task.FromResult(error.Length > 0
            ? UiFeedback.Result.Fail(L.T("Take-over stopped", "Tiếp quản bị dừng"), error)
            : UiFeedback.Result.Success(L.F("{0} Agent(s), {1} backup(s) taken over", "Đã tiếp quản {0} Agent, {1} bản backup", nodes, files),
                L.T("Agents that call the Center need the old address to point to this machine.", "Các Agent tự gọi về Center cần địa chỉ cũ trỏ sang máy này.")));
    });
}
